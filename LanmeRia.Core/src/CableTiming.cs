/*
 * Immutable cable timing intervals, overridden per field with init; Standard keeps every default.
 */
using LanmeRia.Wire;

namespace LanmeRia.Core;

public sealed record CableTiming
{
    public TimeSpan BeatEvery { get; init; } = UsbTiming.BeatEvery;
    public TimeSpan DeadAfter { get; init; } = UsbTiming.DeadAfter;
    public TimeSpan HelloWithin { get; init; } = UsbTiming.HelloWithin;
    /// <summary>
    /// Both retry delays are fixed here rather than taken from UsbTiming; by default DeclinedRetry
    /// is ten times RetryDelay.
    /// </summary>
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan DeclinedRetry { get; init; } = TimeSpan.FromSeconds(20);

    public static readonly CableTiming Standard = new();
}
