using LanmeRia.Core;
using Microsoft.Win32;

namespace LanmeRia.Host;

/// <summary>What a device LanmeRia feeds is doing; the zero value is "not installed".</summary>
public enum DeviceState
{
    NotInstalled,
    Idle,
    InUse,
}

/// <summary>A device whose use the window shows.</summary>
public interface IDeviceUse
{
    DeviceState State { get; }
}

/// <summary>The one thing the window advises about first; None (zero) when all is well.</summary>
public enum Advice
{
    None,
    PublicNetwork,
    NoNetwork,
    CameraPrivacyOff,
    NoAppleDevices,
}

/// <summary>The four questions <see cref="NetworkAdvice"/> asks of the machine.</summary>
public interface IAdviceProbe
{
    bool NetworkIsPublic();
    bool OnNetwork();
    bool CameraAllowed();
    bool AppleDevicesPresent();
}

/// <summary>The network list manager's categories, as <c>INetwork.GetCategory</c> answers.</summary>
public enum NetworkCategory
{
    NLM_NETWORK_CATEGORY_PUBLIC = 0,
    NLM_NETWORK_CATEGORY_PRIVATE = 1,
    NLM_NETWORK_CATEGORY_DOMAIN_AUTHENTICATED = 2,
}

/// <summary>The registry reads the advice makes: a string value, or null.</summary>
public interface IRegistryValues
{
    string? Read(RegistryHive hive, string key, string name);
}

/// <summary>The window's main page.</summary>
public enum Page
{
    Pairing,
    Advice,
    Connected,
}

/// <summary>The Studio row: none, a button that opens Studio (more than one seat), or the plain
/// "Duo or Studio shows them together".</summary>
public enum StudioRow
{
    None,
    OpenStudio,
    NeedsPlan,
}

/// <summary>The installer's steps, one a run.</summary>
public enum InstallerStep
{
    InstallCamera,
    FinishCamera,
    UndoInstallCamera,
    RemoveCamera,
    InstallVbCable,
    StartForUser,
    Quit,
}

/// <summary>The render endpoints LanmeRia plays the phone's microphone into.</summary>
internal interface IMicEndpoints : IDisposable
{
    /// <summary>Raised when an endpoint is added, removed or changes state.</summary>
    event Action? Changed;

    /// <summary>Whether CABLE Input is there.</summary>
    bool Find();

    /// <summary>The found device, for the log.</summary>
    string Describe();

    /// <summary>Whether some process records CABLE Output.</summary>
    bool Captured();

    /// <summary>The ids of the processes recording CABLE Output.</summary>
    IReadOnlyList<uint> Capturers { get; }

    /// <summary>A render stream on CABLE Input.</summary>
    IMicStream Open();
}

/// <summary>A shared-mode, event-driven render stream.</summary>
internal interface IMicStream : IDisposable
{
    MixFormat Format { get; }

    void Start();

    /// <summary>Set when the device wants more frames.</summary>
    WaitHandle Ready { get; }

    /// <summary>The frames that fit now.</summary>
    int Room();

    /// <summary>Where the next <paramref name="frames"/> frames are written.</summary>
    Span<byte> Buffer(int frames);

    /// <summary>Hands the written frames to the device.</summary>
    void Commit(int frames);
}
