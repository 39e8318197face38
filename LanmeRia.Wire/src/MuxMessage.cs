namespace LanmeRia.Wire;

/// <summary>The messages the usbmux server sends to a listener.</summary>
public abstract record MuxMessage
{
    /// <summary>
    /// The private constructor closes the hierarchy: only the nested records can derive, so a
    /// switch over these five cases covers every message.
    /// </summary>
    private MuxMessage()
    {
    }

    /// <summary>
    /// The outcome of an Attach or Listen request: <c>Code</c> is <c>0</c> when it worked,
    /// anything else when it did not.
    /// </summary>
    public sealed record Result(int Code) : MuxMessage;

    /// <summary>A cable (or network) device appeared.</summary>
    public sealed record Attached(MuxDevice Device) : MuxMessage;

    /// <summary>A device went away; only its number survives.</summary>
    public sealed record Detached(int Id) : MuxMessage;

    /// <summary>A full device list.</summary>
    public sealed record DeviceList(
        IReadOnlyList<MuxDevice> Devices) : MuxMessage;

    /// <summary>
    /// A message we do not act on, kept by its type so it can be reported rather than
    /// thrown.
    /// </summary>
    public sealed record Other(string Type) : MuxMessage;
}
