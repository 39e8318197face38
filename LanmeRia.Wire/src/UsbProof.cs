/*
 * Builds the exact bytes that a USB hello's Ed25519 signature covers, and checks such a signature.
 * IsValid rebuilds the message from the nonce and hello, then verifies it against the public key
 * the hello itself carries.
 */
using System.Text;
using NSec.Cryptography;

namespace LanmeRia.Wire;

public static class UsbProof
{
    public const int NonceBytes = 32;

    private static ReadOnlySpan<byte> Label => "lanmeria-usb-proof-v1"u8;

    public static bool IsValid(byte[] signature, byte[] nonce, UsbMessage.Hello hello)
        => PublicKeyOf(hello.Key) is { } key
            && Message(nonce, hello) is { } message
            && SignatureAlgorithm.Ed25519.Verify(key, message, signature);

    internal static byte[]? Message(byte[] nonce, UsbMessage.Hello hello)
    {
        if (nonce.Length != NonceBytes || PairingToken.FromHex(hello.Key) is not { } key)
        {
            return null;
        }
        var id = Encoding.UTF8.GetBytes(hello.Id);
        // The id's length goes out as two bytes, so a longer id cannot be encoded.
        if (id.Length > ushort.MaxValue)
        {
            return null;
        }
        var message = new List<byte>();
        foreach (var b in Label) message.Add(b);
        message.Add(0);
        message.AddRange(nonce);
        foreach (var b in key.Span) message.Add(b);
        // Big-endian length: a 300-byte id gives 0x01 then 0x2C.
        message.Add((byte)(id.Length >> 8));
        message.Add((byte)id.Length);
        message.AddRange(id);
        // The name needs no length prefix because it runs to the end of the message.
        message.AddRange(Encoding.UTF8.GetBytes(hello.Name));
        return [.. message];
    }

    /// <summary>
    /// The hex must equal key.Hex exactly under ordinal comparison, so any other spelling of the
    /// same bytes is refused.
    /// </summary>
    private static PublicKey? PublicKeyOf(string hex)
        => PairingToken.FromHex(hex) is not { } key
            || !string.Equals(key.Hex, hex, StringComparison.Ordinal)
            || !PublicKey.TryImport(SignatureAlgorithm.Ed25519, key.Span, KeyBlobFormat.RawPublicKey, out var imported)
                ? null
                : imported;
}
