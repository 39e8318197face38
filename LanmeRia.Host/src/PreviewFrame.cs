namespace LanmeRia.Host;

/// <summary>One copied preview picture, the mount it came from and its
/// running number.</summary>
public sealed record PreviewFrame(
    byte[] Jpeg,
    string Mount,
    long Number);
