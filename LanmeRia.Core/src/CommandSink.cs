namespace LanmeRia.Core;

/// <summary>What the commands listener hands to its sink.</summary>
/// <remarks>
/// <see cref="PhoneId"/> is the device that sent the command, or <c>null</c> when
/// none is known. Sinks that do not keep per-device state may ignore it.
/// </remarks>
public readonly record struct CommandRequest(string Method, string Path, string? PhoneId, ReadOnlyMemory<byte> Body);

public interface ICommandSink
{
    void MicOn();
    void MicOff();
    void NextMount();
    int AudioDelayMs { get; set; }
    string? LaunchId { get; }
    /// <summary>Per-device mic switch; by default the same as without a device.</summary>
    void MicOn(string? phoneId) => MicOn();
    void MicOff(string? phoneId) => MicOff();
}
