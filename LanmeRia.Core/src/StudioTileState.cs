using LanmeRia.Wire;

namespace LanmeRia.Core;

/// <summary>One picture part and what it says, for the panel to draw.</summary>
/// <param name="Device">Its control id.</param>
/// <param name="Key">The key that picks it.</param>
/// <param name="Name">What to call it.</param>
/// <param name="Route">Its route, when the host can still see it.</param>
/// <param name="CameraOn">Whether its camera is on.</param>
/// <param name="OnProgram">Whether it is in the picture.</param>
/// <param name="Sending">Whether it is actually sending.</param>
/// <param name="MicOn">Whether its microphone is on.</param>
/// <param name="LevelDb">Its level on the meter, in dB.</param>
/// <param name="DelayMs">How far its mic is held back, in milliseconds.</param>
/// <param name="AutoDelay">Whether that delay is the device's own measurement.</param>
public sealed record StudioTileState(
    string Device,
    int Key,
    string Name,
    LinkRoute? Route,
    bool CameraOn,
    bool OnProgram,
    bool Sending,
    bool MicOn,
    double LevelDb,
    int DelayMs,
    bool AutoDelay);
