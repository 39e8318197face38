/*
 * Shared enums and one constant for the core: audio verdicts, sample formats, layouts and tile
 * fits, link routes, HTTP head parse results and QR error levels, none carrying behaviour.
 */
using System;

namespace LanmeRia.Core;

public enum AudioVerdict
{
    Play,
    Stale,
    Refused,
    Full,
}

public enum SampleType
{
    Float,
    Int,
}

/// <summary>
/// Writes floats into the caller's span and returns an int.
/// </summary>
internal delegate int PullFloats(Span<float> into);

public enum CodeAsker
{
    MainWindow,
    StudioWindow,
}

public enum Corner
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}

public enum LayoutKind
{
    Full,
    SideBySide,
    PictureInPicture,
    Grid,
    MainStrip,
}

public enum TileFit
{
    Fill,
    Fit,
}

public enum LinkRoute
{
    WiFi,
    Cable,
}

public enum HttpHeadResult
{
    NeedMore,
    Head,
    Malformed,
    TooLarge,
}

public enum QrErrorCorrection
{
    Low,
    Medium,
    Quartile,
    High,
}

public static class DeviceIdentity
{
    public const string Loopback = "loopback";
}
