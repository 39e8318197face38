using System.Linq;
using LanmeRia.Wire;

namespace LanmeRia.Core;

/// <summary>
/// Everything the Studio panel needs to draw, worked out here where it can be
/// a test: the picture's parts, the device filling each one, the plan line,
/// what the program pill says, and the hint for the next click.
/// <para/>
/// The window does no deciding of its own. It draws what this hands it.
/// </summary>
/// <param name="Tiles">The picture's parts, in device order.</param>
/// <param name="Layout">How they sit.</param>
/// <param name="Corner">Where the small one sits.</param>
/// <param name="ShowCorners">Whether the layout has a corner to choose at all.</param>
/// <param name="StudioOn">Whether the program is coming from Studio.</param>
/// <param name="PlanLine">The plan's two facts, as the panel words them.</param>
/// <param name="StatusPill">What it says on the program.</param>
/// <param name="Hint">What the next click does.</param>
/// <param name="ShowAddTile">Whether a phone can be added to the program.</param>
/// <param name="AddCode">The pairing code to show with it, when there is one.</param>
/// <param name="AddInvite">The invitation in words, for the same phone.</param>
public sealed record StudioPanel(
    IReadOnlyList<StudioTileState> Tiles,
    LayoutKind Layout,
    Corner Corner,
    bool ShowCorners,
    bool StudioOn,
    string PlanLine,
    string StatusPill,
    string Hint,
    bool ShowAddTile,
    string? AddCode,
    string? AddInvite)
{
    /// <param name="view">The picture as the user asked for it.</param>
    /// <param name="links">The links the host holds.</param>
    /// <param name="sending">The devices actually sending.</param>
    /// <param name="mics">The mics, with any manual delay folded on.</param>
    /// <param name="code">
    /// The pairing code, or null when none has been asked for. What the user
    /// SAYS to pair a phone.
    /// </param>
    /// <param name="inviteLink">The invitation for that code, in words for a phone which cannot scan one.</param>
    public static StudioPanel Decide(
        StudioView view,
        IReadOnlyList<DeviceLink> links,
        IReadOnlySet<string> sending,
        MicView mics,
        string? code = null,
        Func<string, string?>? inviteLink = null)
    {
        // The code and the invite may be null; the other inputs may not.
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(links);
        ArgumentNullException.ThrowIfNull(sending);
        ArgumentNullException.ThrowIfNull(mics);

        // Whether the picture put the device up, or it is simply the one selected.
        var drawn = view.Active
            ? StudioGeometry.Tiles(view.Scene, StudioGeometry.CanvasWidth, StudioGeometry.CanvasHeight).Select(t => t.Device)
                .OfType<string>()
                .ToHashSet(StringComparer.Ordinal)
            : null;

        // Keys run from 1 in device order, so the first device is key 1 and the fourth is key 4;
        // the tile list keeps the order of view.Devices.
        var tiles = view.Devices.Select((device, index) =>
        {
            // A device with no link left still gets a tile, with its id as the name and a null
            // route.
            var link = links.FirstOrDefault(l =>
                string.Equals(l.Device, device, StringComparison.Ordinal));
            // While Studio is on, a tile is on the program only if the scene puts it in a part at
            // 1920 by 1080; otherwise only the single source counts.
            var on = drawn?.Contains(device) ?? string.Equals(
                device, view.SingleSource, StringComparison.Ordinal);

            // The readings the device's own mic reports, when it reports any.
            var mic = mics.Devices.FirstOrDefault(m =>
                string.Equals(m.Id, device, StringComparison.Ordinal));
            // A delay the device reports wins over a manual one, and with neither the delay is 0
            // and reads as automatic.
            int? manual = mics.ManualDelayMs.TryGetValue(device, out var m) ? m : null;

            return new StudioTileState(
                Device: device,
                Key: index + 1,
                Name: link?.Name is { Length: > 0 } named ? named : device,
                Route: link?.Route,
                CameraOn: !view.CamerasOff.Contains(device),
                OnProgram: on,
                Sending: sending.Contains(device),
                // One mic either way: the device's, or the session's.
                MicOn: mic?.On ?? !mics.SwitchedOff.Contains(device),
                LevelDb: mic?.LevelDb ?? MicAutomix.SilenceDb,
                DelayMs: mic?.DelayMs ?? manual ?? 0,
                AutoDelay: mic?.Auto ?? manual is null);
        }).ToList();

        // The plan line and the hint count every device in the view, sending or not.
        var devices = view.Devices.Count;
        return new StudioPanel(
            Tiles: tiles,
            Layout: view.Scene.Layout,
            Corner: view.Scene.Corner,
            // Only picture in picture has a small picture to put in a corner.
            ShowCorners: view.Scene.Layout == LayoutKind.PictureInPicture,
            StudioOn: view.Active,
            PlanLine: StudioControl.PlanLine(devices, view.Seats),
            StatusPill: view.Active ? StudioWords.OnCamera : StudioWords.TurnOnTwo,
            Hint: StudioWords.Hint(view.Scene, devices),
            ShowAddTile: code is not null,
            AddCode: code is null ? null : PairingCode.Display(code),
            AddInvite: code is null ? null : inviteLink?.Invoke(code));
    }
}
