namespace LanmeRia.Core;

/// <summary>One decoded audio interval: its session and sequence number, the signed-16
/// samples, and the device it came from.</summary>
public sealed record AudioChunk(uint Session, uint Seq, ReadOnlyMemory<short> Samples, string Device = "");
