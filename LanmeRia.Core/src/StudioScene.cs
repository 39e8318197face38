namespace LanmeRia.Core;

/// <summary>
/// What a studio is composing right now: the source set and the layout. A change of layout about
/// the same cameras is a new frame still.
/// </summary>
public sealed record StudioScene
{
    private readonly IReadOnlyList<string> cameras = [];

    public LayoutKind Layout { get; init; } = LayoutKind.SideBySide;
    /// <summary>
    /// The list is copied on init, so a caller changing its own list later cannot alter a scene
    /// already compared or stored.
    /// </summary>
    public IReadOnlyList<string> Cameras { get => cameras; init => cameras = [.. value]; }
    public string? Main { get; init; }
    public Corner Corner { get; init; } = Corner.BottomRight;

    public string? Cut { get; init; }

    /// <summary>Two scenes are the same scene only if they ask for the same frame.</summary>
    public bool Equals(StudioScene? other)
        => ReferenceEquals(this, other) || (other is not null
            && Layout == other.Layout
            && Cameras.SequenceEqual(other.Cameras, StringComparer.Ordinal)
            && string.Equals(Main, other.Main, StringComparison.Ordinal)
            && Corner == other.Corner
            && string.Equals(Cut, other.Cut, StringComparison.Ordinal));

    public override int GetHashCode()
    {
        var code = new HashCode();
        code.Add(Layout);
        // The count is hashed with the cameras so that hashing agrees with the sequence equality
        // above.
        code.Add(Cameras.Count);
        foreach (var camera in Cameras) code.Add(camera, StringComparer.Ordinal);
        code.Add(Main, StringComparer.Ordinal);
        code.Add(Corner);
        code.Add(Cut, StringComparer.Ordinal);
        return code.ToHashCode();
    }
}

public readonly record struct StudioRect(int X, int Y, int W, int H)
{
    public static StudioRect Zero => default;
}
