namespace LanmeRia.Core;

/// <summary>The receive path's counters: packets, dropped chunks, stales, refusals, the
/// connection counts, and the last packet's sender and sequence together with the packet
/// byte total, smallest and largest size, and packets per second.</summary>
public sealed record AudioCounters
{
    /// <summary>
    /// All properties are init-only, so updating counters means building a new record, for example
    /// with a with-expression.
    /// </summary>
    public int Packets { get; init; }
    public int Dropped { get; init; }
    public int Stale { get; init; }
    public int Refused { get; init; }
    public int Full { get; init; }
    public int Conns { get; init; }
    /// <summary>
    /// Empty until set.
    /// </summary>
    public string Sender { get; init; } = "";
    public uint Seq { get; init; }
    public int PktBytes { get; init; }
    public int PktMin { get; init; }
    public int PktMax { get; init; }
    public int PktsPerSec { get; init; }
}
