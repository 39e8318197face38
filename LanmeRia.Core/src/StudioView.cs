using System.Collections.Immutable;

namespace LanmeRia.Core;

/// <summary>
/// Everything the app's pane is built from — recomputed on every change and shown as-is: the
/// inputs the control works from (the joined devices and what is marked off), what the program
/// does with them (how they sit on the canvas, whether the program carries a studio picture at
/// all, the single source and the preview device), and how many devices are sending.
/// </summary>
public sealed record StudioView(
    StudioScene Scene,
    IReadOnlyList<string> Devices,
    IReadOnlySet<string> CamerasOff,
    int Seats,
    IReadOnlyList<string> Seated,
    IReadOnlyList<StudioTile> Tiles,
    bool Active,
    string? SingleSource,
    string? PreviewDevice,
    int DevicesSending)
{
    /// <summary>The nothing-joined view, and the view before the first refresh.</summary>
    public static readonly StudioView Empty = new(new StudioScene(), Array.Empty<string>(),
        ImmutableHashSet<string>.Empty, 1, Array.Empty<string>(),
        Array.Empty<StudioTile>(), false, null, null, 0);

    /// <summary>Compared by content: the lists in order, the marked-off set as a set.</summary>
    public bool Equals(StudioView? other) => ReferenceEquals(this, other) || other is not null
        && Scene.Equals(other.Scene)
        && Devices.SequenceEqual(other.Devices, StringComparer.Ordinal)
        && CamerasOff.SetEquals(other.CamerasOff)
        && Seats == other.Seats
        && Seated.SequenceEqual(other.Seated, StringComparer.Ordinal)
        && Tiles.SequenceEqual(other.Tiles)
        && Active == other.Active
        && string.Equals(SingleSource, other.SingleSource, StringComparison.Ordinal)
        && string.Equals(PreviewDevice, other.PreviewDevice, StringComparison.Ordinal)
        && DevicesSending == other.DevicesSending;

    /// <summary>Order-insensitive for the marked-off set, in step with <see cref="Equals(StudioView?)"/>.</summary>
    public override int GetHashCode()
    {
        var code = new HashCode();
        code.Add(Scene);
        // The count goes in ahead of the items, so lists that differ only in where their items
        // split between fields do not hash alike.
        code.Add(Devices.Count);
        foreach (string d in Devices)
            code.Add(d, StringComparer.Ordinal);
        code.Add(CamerasOff.Count);
        // XOR of the member hashes does not depend on order, so it matches the SetEquals
        // comparison in Equals.
        code.Add(CamerasOff.Aggregate(0, (sum, device) => sum ^ StringComparer.Ordinal.GetHashCode(device)));
        code.Add(Seats);
        code.Add(Seated.Count);
        foreach (string d in Seated)
            code.Add(d, StringComparer.Ordinal);
        code.Add(Tiles.Count);
        foreach (StudioTile tile in Tiles)
            code.Add(tile);
        code.Add(Active);
        // Uses the ordinal comparer to match the ordinal string comparisons in Equals.
        code.Add(SingleSource, StringComparer.Ordinal);
        code.Add(PreviewDevice, StringComparer.Ordinal);
        code.Add(DevicesSending);
        return code.ToHashCode();
    }
}
