namespace LanmeRia.Wire;

/// <summary>A device as usbmux reports it: a number the server gives it and how it is reached.</summary>
public sealed record MuxDevice(int Id, string ConnectionType, string Serial, int? ProductId)
{
    /// <summary>Whether it is cabled: only those can carry LanmeRia's traffic.</summary>
    public bool IsUsb =>
        ConnectionType == "USB";
}
