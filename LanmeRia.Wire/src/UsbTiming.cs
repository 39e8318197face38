namespace LanmeRia.Wire;

/// What the USB plane promises, so that what the phone shows matches what the
/// computer must believe — and so proof-by-behaviour is reproducible.
public static class UsbTiming
{
    public static readonly TimeSpan BeatEvery = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Four beats at one second each may go missing before the link counts as dead.
    /// </summary>
    public static readonly TimeSpan DeadAfter = TimeSpan.FromSeconds(4);
    public static readonly TimeSpan HelloWithin = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan FrameAckWithin = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Twice the hello and frame-ack windows.
    /// </summary>
    public static readonly TimeSpan ReplyWithin = TimeSpan.FromSeconds(6);
}
