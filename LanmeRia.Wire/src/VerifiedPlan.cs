namespace LanmeRia.Wire;

/// <summary>
/// What a verified subscription entitles this device to: which plan, how many devices that
/// plan pays for, when it expires, and the original transaction it stems from.
/// </summary>
public sealed record VerifiedPlan(
    string ProductId,
    int Devices,
    DateTimeOffset Expires,
    string OriginalTransactionId);
