using System.Security.Cryptography;
using System.Text;

namespace LanmeRia.Wire;

/// <summary>LanmeRia's address-proof protocol: HMAC of a fresh nonce under the pinned fingerprint.</summary>
public static class AddressProof
{
  /// <summary>
  /// The domain-separated message, or null unless both the nonce and the address parse.
  /// </summary>
  internal static byte[] Message(string nonce, string localIp, string name)
  {
    var token = PairingToken.FromHex(nonce);
    if (token is null) return null;
    var ip = IpCanon.Canonical(localIp);
    if (ip is null) return null;
    // Fields are joined by newlines after the nonce and address are normalised, so a host and a
    // joiner that spell the same nonce or IP differently still HMAC identical bytes.
    return Encoding.UTF8.GetBytes($"lanmeria-address-proof-v1\n{token.Hex}\n{ip}\n{name}");
  }

  /// <summary>A fresh random nonce in hex.</summary>
  public static string MakeNonce()
    => PairingToken.Random().Hex;

  /// <summary>
  /// The host's reply to a nonce: the message's HMAC keyed with the fingerprint.
  /// </summary>
  public static ProofReply Reply(string fingerprint, string nonce, string localIp, string name)
  {
    var message = Message(nonce, localIp, name);
    // A nonce or address that does not parse yields no reply rather than a proof over raw input.
    if (message is null) return null;
    var key = Encoding.UTF8.GetBytes(fingerprint);
    // The fingerprint's UTF-8 text is the key, so both sides must hold the exact same fingerprint
    // string, case included.
    var hex = Convert.ToHexStringLower(HMACSHA256.HashData(key, message));
    return new ProofReply(hex, name);
  }
}

/// <param name="Proof">The HMAC in lowercase hex.</param>
/// <param name="Name">The host's name.</param>
public sealed record ProofReply(string Proof, string Name)
{
  /// <summary>The JSON body carrying the name and the proof.</summary>
  public byte[] Body()
  {
    return WireJson.Write(w =>
    {
      w.WriteString("name", Name);
      w.WriteString("proof", Proof);
    });
  }
}
