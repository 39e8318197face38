using NSec.Cryptography;

namespace LanmeRia.Wire;

/// The phone's identity. The pair token is one direction's share of the secret and is
/// never this: what reaches the wire is the public half and a signature over a nonce,
/// so the bytes that enter Session are the computer's own.
public sealed class UsbSigner
{
    private static readonly SignatureAlgorithm Ed25519 = SignatureAlgorithm.Ed25519;

    private readonly Key key;
    private UsbSigner(Key key) { this.key = key; }

    /// Exportable, so the identity can be kept: an identity that dies with the service
    /// re-pairs the phone on every reconnect, which the computer refuses as an
    /// impersonation.
    public static UsbSigner Create() => new(Key.Create(Ed25519, Exportable()));

    /// <summary>
    /// Anything but exactly 32 bytes yields null before import is tried.
    /// </summary>
    public static UsbSigner? FromPrivate(byte[] raw32) =>
        raw32.Length != 32
            ? null
            : Key.TryImport(Ed25519, raw32, KeyBlobFormat.RawPrivateKey, out var key, Exportable()) && key is not null
                ? new UsbSigner(key)
                : null;

    public string PublicKeyHex => Convert.ToHexStringLower(key.PublicKey.Export(KeyBlobFormat.RawPublicKey));

    public byte[] PrivateRaw => key.Export(KeyBlobFormat.RawPrivateKey);

    /// <summary>
    /// Signs the same bytes UsbProof.IsValid checks, so both ends build the message in one place.
    /// </summary>
    public byte[] Sign(byte[] nonce, UsbMessage.Hello hello) =>
        Ed25519.Sign(key, UsbProof.Message(nonce, hello)
            ?? throw new ArgumentException("not a challenge: the nonce must be 32 bytes and the hello must carry a key"));

    /// <summary>
    /// Plaintext export is what lets PrivateRaw hand out the key so it can be stored.
    /// </summary>
    private static KeyCreationParameters Exportable() => new() { ExportPolicy = KeyExportPolicies.AllowPlaintextExport };
}
