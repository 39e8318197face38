namespace LanmeRia.Core;

/// <summary>
/// The studio settings' names for the layouts and corners, and the order the layouts are
/// offered in. One place that knows both the enums and their names.
/// </summary>
public static class StudioNames
{
    /// <summary>The layouts in the order they are offered.</summary>
    public static IReadOnlyList<LayoutKind> Layouts { get; } = new[]
    {
        LayoutKind.Full, LayoutKind.SideBySide, LayoutKind.PictureInPicture,
        LayoutKind.Grid, LayoutKind.MainStrip,
    };

    /// <summary>The name a layout is stored under.</summary>
    public static string Of(LayoutKind layout) => layout switch
    {
        LayoutKind.Full => "full",
        LayoutKind.SideBySide => "sideBySide",
        LayoutKind.PictureInPicture => "pictureInPicture",
        LayoutKind.Grid => "grid",
        LayoutKind.MainStrip => "mainStrip",
        _ => throw new ArgumentOutOfRangeException(nameof(layout), layout, "not a layout"),
    };

    /// <summary>The name a corner is stored under.</summary>
    public static string Of(Corner corner) => corner switch
    {
        Corner.TopLeft => "topLeft",
        Corner.TopRight => "topRight",
        Corner.BottomLeft => "bottomLeft",
        Corner.BottomRight => "bottomRight",
        _ => throw new ArgumentOutOfRangeException(nameof(corner), corner, "not a corner"),
    };

    /// <summary>The layout a stored name means, if it does.</summary>
    public static LayoutKind? Layout(string name) => name switch
    {
        "full" => LayoutKind.Full,
        "sideBySide" => LayoutKind.SideBySide,
        "pictureInPicture" => LayoutKind.PictureInPicture,
        "grid" => LayoutKind.Grid,
        "mainStrip" => LayoutKind.MainStrip,
        _ => null,
    };

    /// <summary>The corner a stored name means, if it does.</summary>
    public static Corner? CornerNamed(string name) => name switch
    {
        "topLeft" => Corner.TopLeft,
        "topRight" => Corner.TopRight,
        "bottomLeft" => Corner.BottomLeft,
        "bottomRight" => Corner.BottomRight,
        _ => null,
    };
}
