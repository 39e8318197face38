namespace LanmeRia.Core;

/// <summary>
/// One paired phone: its id, its name, and the fingerprint of the token it
/// was given.
/// </summary>
public sealed record PairedPhone(string PhoneId, string PhoneName, string TokenFingerprint);
