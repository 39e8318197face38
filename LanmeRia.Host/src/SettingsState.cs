/*
 * Immutable settings-screen state: start-with-Windows, mirroring, the forget plan, the version,
 * and an optional error and device list. The explicit constructor and Deconstruct take their
 * parameters in the same order, so positional construction, `with` copies and deconstruction all
 * line up.
 */
using System.Text.Json;
using LanmeRia.Core;

namespace LanmeRia.Host;

/// <summary>LanmeRia's open surface: what it says, what it remembers, and nothing else.</summary>
public sealed record SettingsState
{
    public SettingsState(bool StartWithWindows, bool Mirror, ForgetPlan Forget, string Version,
        string? Error = null, IReadOnlyList<ForgetPlan>? Devices = null)
    {
        this.StartWithWindows = StartWithWindows;
        this.Mirror = Mirror;
        this.Forget = Forget;
        this.Version = Version;
        this.Error = Error;
        this.Devices = Devices;
    }

    public bool StartWithWindows { get; init; }
    public bool Mirror { get; init; }
    public ForgetPlan Forget { get; init; }
    public string Version { get; init; }
    public string? Error { get; init; }
    public IReadOnlyList<ForgetPlan>? Devices { get; init; }

    /// <summary>
    /// Outputs keep the constructor's parameter order, so changing one signature requires changing
    /// the other.
    /// </summary>
    public void Deconstruct(out bool StartWithWindows, out bool Mirror, out ForgetPlan Forget, out string Version,
        out string? Error, out IReadOnlyList<ForgetPlan>? Devices)
    {
        StartWithWindows = this.StartWithWindows;
        Mirror = this.Mirror;
        Forget = this.Forget;
        Version = this.Version;
        Error = this.Error;
        Devices = this.Devices;
    }
}
