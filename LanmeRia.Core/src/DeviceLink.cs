namespace LanmeRia.Core
{
    /// <summary>How one device is reached right now, and its name.</summary>
    public sealed record DeviceLink(string Device, LinkRoute Route, string Name);
}
