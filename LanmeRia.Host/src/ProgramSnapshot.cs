namespace LanmeRia.Host;

/// <summary>
/// A snapshot's BGRA pixels, their size and the snapshot's number.
/// </summary>
public sealed record ProgramSnapshot(
    byte[] Bgra,
    int Width,
    int Height,
    long Number);
