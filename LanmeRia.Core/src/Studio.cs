using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using LanmeRia.Wire;

namespace LanmeRia.Core;

/// <summary>
/// The working mixer: which devices are at the desk, which are heard but not seen, how the screen
/// is cut, and what the recording gets. Pure — the behavior that's shown on the screens is the
/// behavior its tests check.
/// </summary>
public sealed class StudioControl
{
    /// <summary>The most devices a desk pairs with.</summary>
    public const int MaxDevices = 4;

    /// <summary>
    /// Ordered and at most MaxDevices long; the key order for Cut follows it.
    /// </summary>
    private IReadOnlyList<string> devices = ImmutableArray<string>.Empty;
    private ImmutableHashSet<string> camerasOff = ImmutableHashSet.Create<string>(StringComparer.Ordinal);

    /// <summary>The devices at the desk: the main picture's wells, in order. What the screens show.</summary>
    public IReadOnlyList<string> Devices => devices;

    public StudioScene Scene { get; private set; }

    /// <summary>A fresh desk, seeded with the room the user last left.</summary>
    public StudioControl(StudioScene scene = null) {
        Scene = scene ?? new StudioScene();
        // Only the first MaxDevices cameras get wells. No camera starts off.
        devices = [.. Scene.Cameras.Take(MaxDevices)];
        Settle();
    }

    /// <summary>
    /// A desk restored from what the room last did, falling back to <paramref name="baseScene"/> when
    /// the saved room is missing, unreadable or incomplete.
    /// </summary>
    public StudioControl(string saved, StudioScene baseScene) : this(Restored(saved, baseScene)) {
    }

    /// <summary>
    /// What the room last did — the layout and the corner. Takes are not remembered: starting turns
    /// them all off.
    /// </summary>
    public string SavedScene() =>
        $"{{\"layout\":\"{StudioNames.Of(Scene.Layout)}\",\"corner\":\"{StudioNames.Of(Scene.Corner)}\"}}";

    public IReadOnlySet<string> CamerasOff => camerasOff;

    /// <summary>A device announced itself (or we followed it out): it is in or out of the program until the user says otherwise.</summary>
    public void Refresh(
        IReadOnlyList<string> seated,
        Func<string, bool> stillHere,
        int seats) {
        ArgumentNullException.ThrowIfNull(seated);
        ArgumentNullException.ThrowIfNull(stillHere);

        var next = devices.ToList();
        // Gone devices leave, except ones whose camera is off, which stay at the desk.
        next.RemoveAll(device => !Contains(seated, device) && !stillHere(device) && !camerasOff.Contains(device));
        var keepOff = camerasOff.Where(next.Contains).ToImmutableHashSet(StringComparer.Ordinal);
        // Seats are clamped to 1..MaxDevices, so 0 seats still gives one well and 9 gives four.
        var cap = Math.Min(Math.Max(seats, 1), MaxDevices);
        // A plugged-in device makes the desk: the seat goes to a device that has come and gone
        // (guests may be present at any time), never from one that is seated.
        foreach (var device in seated) {
            if (next.Contains(device)) continue;
            while (next.Count >= cap) {
                // Only a device that is not seated can give up its seat, as many as it takes to
                // make room. When every seat is seated, the new device is skipped.
                var replaceable = next.FindIndex(d => !Contains(seated, d));
                if (replaceable < 0) break;
                // The evicted device's off mark goes with it, so a device that returns starts with
                // its camera on.
                keepOff = keepOff.Remove(next[replaceable]);
                next.RemoveAt(replaceable);
            }
            if (next.Count < cap) next.Add(device);
        }
        devices = [.. next];
        camerasOff = keepOff;
        Settle();
    }

    /// <summary>CUT to the device on that key. Out of range or a camera that is off does nothing.</summary>
    public void Cut(int key) {
        if (key < 1 || key > devices.Count) return;
        var device = devices[key - 1];
        // Key n is the nth desk device, counted from 1. Its camera must still be on, which is
        // membership in Cameras.
        if (!Contains(Scene.Cameras, device)) return;
        Scene = Scene with { Cut = device };
    }

    /// <summary>Back to the room as the host arranged it.</summary>
    public void Uncut() {
        Scene = Scene with { Cut = null };
    }

    /// <summary>Change the room. Takes are not remembered — a new room is started how it is meant to be.</summary>
    public void SetLayout(LayoutKind layout) {
        // A layout change drops the cut. A corner change keeps it.
        Scene = Scene with { Layout = layout, Cut = null };
    }

    /// <summary>Change which corner the picture-in-picture window lives in. Takes no view to do it.</summary>
    public void SetCorner(Corner corner) {
        Scene = Scene with { Corner = corner };
    }

    /// <summary>
    /// Put a device up big as the room's main picture. A device the room has no well for is ignored.
    /// </summary>
    public void SetMain(string device) {
        if (!Contains(Scene.Cameras, device)) return;
        Scene = Scene with { Main = device };
    }

    /// <summary>
    /// The switched-off cameras worth telling their hosts about: none on a one-seat desk, all of
    /// them otherwise.
    /// </summary>
    public IReadOnlySet<string> CamerasOffToTell(int seats) => CamerasOffToTell(camerasOff, seats);

    /// <summary>
    /// A one-seat desk reports nothing, whatever is off.
    /// </summary>
    public static IReadOnlySet<string> CamerasOffToTell(IReadOnlySet<string> off, int seats) =>
        seats <= 1 ? ImmutableHashSet<string>.Empty : off;

    /// <summary>
    /// One device's camera, switched from the desk. A device that is not at the desk is ignored.
    /// </summary>
    public void SetCamera(string device, bool on) {
        if (!Contains(devices, device)) return;
        camerasOff = on ? camerasOff.Remove(device) : camerasOff.Add(device);
        Settle();
    }

    /// <summary>
    /// A tap on a device's well: in the picture-in-picture and strip layouts, where one picture is
    /// the big one, it makes the device Main; in the others, with nothing to be beside, CUT shows
    /// the device alone on the whole screen.
    /// </summary>
    public void Tap(string device) {
        if (!Contains(Scene.Cameras, device)) return;
        // While a cut is up, a tap moves the cut in any layout instead of changing Main.
        var bigOneLayout = Scene.Cut is null && Scene.Layout is LayoutKind.PictureInPicture or LayoutKind.MainStrip;
        if (bigOneLayout)
        {
            Scene = Scene with { Main = device };
            return;
        }
        Scene = Scene with { Cut = device };
    }

    /// <summary>
    /// The count the head shows on screen: every device that is talking or seated, each counted once.
    /// </summary>
    public static int DevicesSending(
        IReadOnlyList<string> talking,
        IReadOnlyList<string> seated) {
        var heard = new HashSet<string>(talking, StringComparer.Ordinal);
        heard.UnionWith(seated);
        return heard.Count;
    }

    /// <summary>The head's plan line, shaped by the seats the plan reserves.</summary>
    public static string PlanLine(int devices, int seats) =>
        seats <= 1
            ? "No Duo or Studio plan · one device at a time"
            : string.Create(CultureInfo.InvariantCulture, $"{(seats <= 2 ? "Duo" : "Studio")} plan · {Math.Min(devices, seats)} of {seats} devices");

    private void Settle() {
        var visible = devices.Where(device => !camerasOff.Contains(device)).ToList();
        var scene = Scene with { Cameras = visible };
        // Main and Cut must always name a visible camera; otherwise they are cleared.
        if (scene.Main is { } main && !visible.Contains(main)) scene = scene with { Main = null };
        if (scene.Cut is { } cut && !visible.Contains(cut)) scene = scene with { Cut = null };
        Scene = scene;
    }

    private static bool Contains(IReadOnlyList<string> list, string device) =>
        list.Contains(device, StringComparer.Ordinal);

    private static StudioScene Restored(string saved, StudioScene baseScene) {
        // The room tolerates what it wrote; a value this version does not know — a newer
        // room's — falls back to what this room arrived with.
        ArgumentNullException.ThrowIfNull(baseScene);
        if (saved is null) return baseScene;
        try {
            using var document = JsonDocument.Parse(saved);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return baseScene;
            var layout = document.RootElement.TryGetProperty("layout", out var layoutElement)
                         && layoutElement.ValueKind == JsonValueKind.String
                ? StudioNames.Layout(layoutElement.GetString()) : null;
            var corner = document.RootElement.TryGetProperty("corner", out var cornerElement)
                         && cornerElement.ValueKind == JsonValueKind.String
                ? StudioNames.CornerNamed(cornerElement.GetString()) : null;
            // Both keys must name known values; one unknown value discards the whole saved room.
            return layout is { } knownLayout && corner is { } knownCorner
                ? baseScene with { Layout = knownLayout, Corner = knownCorner }
                : baseScene;
        } catch (Exception exception) when (exception is JsonException or InvalidOperationException) {
            return baseScene;
        }
    }
}

/// <summary>The desk's public questions about the program.</summary>
public static class StudioProgram {
    public static bool IsStudio(int seats, StudioScene scene) {
        ArgumentNullException.ThrowIfNull(scene);
        // Studio means more than one seat and at least two cameras on.
        return seats > 1 && scene.Cameras.Count >= 2;
    }

    /// <summary>
    /// The one device the program shows when the desk is not a Studio: the first camera if it is
    /// seated, otherwise the first seated device; none on a one-seat desk.
    /// </summary>
    public static string? SingleSourceDevice(
        int seats,
        StudioScene scene,
        IReadOnlyList<string> seated) {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(seated);

        if (seats <= 1) return null;
        if (scene.Cameras.Count > 0 && seated.Contains(scene.Cameras[0], StringComparer.Ordinal))
            return scene.Cameras[0];
        // The fallback seated device need not be a camera.
        if (seated.Count <= 0) return null;
        return seated[0];
    }

    public static string? MountTarget(
        int seats,
        StudioScene scene,
        IReadOnlyList<string> seated) {
        ArgumentNullException.ThrowIfNull(scene);
        if (seats <= 1) return null;
        if (!IsStudio(seats, scene)) return SingleSourceDevice(seats, scene, seated);
        // Cut wins, then Main if it is still a camera, then the first camera.
        return scene.Cut
               ?? (scene.Main is { } main && scene.Cameras.Contains(main, StringComparer.Ordinal)
                   ? main
                   : scene.Cameras.Count > 0 ? scene.Cameras[0] : null);
    }
}

/// <summary>
/// The Studio gate: one seat unless the plan describes more, with the mic-only exception —
/// the plugged-in camera watches, the mic-only phone hears — and its hold (capped, sticky).
/// </summary>
public sealed class StudioGate {
    /// <summary>A mic-only call holds its seats at most this long.</summary>
    public static readonly TimeSpan MicOnlyHoldCap = TimeSpan.FromHours(3);

    /// <summary>
    /// The last count handed out; it starts at one seat.
    /// </summary>
    private int last = 1;

    public int Seats(
        IReadOnlyDictionary<string, VerifiedPlan> plans,
        IReadOnlySet<string> connected,
        bool cameraWatched,
        bool micInUse,
        DateTimeOffset now) {
        var maxSeats = Running(plans, connected, now).Values.Select(plan => (int?)plan.Devices).Max();
        // The hold starts only when the desk is already above what the plans give, the mic is in
        // use and no camera is watched. ??= keeps the first start time, and any other state resets
        // it.
        if (last > Math.Max(maxSeats ?? 1, 1) && micInUse && !cameraWatched)
            micHoldSince ??= now;
        else
            micHoldSince = null;
        var expired = micHoldSince is { } since && now - since >= MicOnlyHoldCap;
        // A hold that runs and has not expired keeps the desk at its last count, above the plans.
        HoldRestsOnMic = micHoldSince is not null && !expired;
        var watched = cameraWatched || (micInUse && !expired);
        // With a plan, a watched desk never drops below its last count. Without one, it keeps the
        // last count only while watched. For example, last 4, plans gone, mic only: 4 until three
        // hours pass, then 1.
        var result = maxSeats is { } max
            ? watched ? Math.Max(Math.Max(max, last), 1) : Math.Max(max, 1)
            : last > 1 && watched ? last : 1;
        // Once the result falls to 1, a hold can no longer lift it, because the hold condition
        // needs last above the plan's seats.
        last = result;
        return result;
    }

    /// <summary>
    /// Only unexpired plans whose connection is up count — a disconnected phone sheds instantly, with no grace.
    /// </summary>
    public static IReadOnlyDictionary<string, VerifiedPlan> Running(
        IReadOnlyDictionary<string, VerifiedPlan> plans,
        IReadOnlySet<string> connected,
        DateTimeOffset now) =>
        plans.Where(entry => connected.Contains(entry.Key) && entry.Value.Expires > now)
            .ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.Ordinal);
    /// <summary>
    /// Whether the mic-only hold is what keeps the seats above what the plans give.
    /// </summary>
    public bool HoldRestsOnMic { get; private set; }
    /// <summary>
    /// When the mic-only hold began; null while no hold runs.
    /// </summary>
    private DateTimeOffset? micHoldSince;
}

/// <summary>
/// Which talking devices get a guest's seat at the desk.
/// </summary>
public sealed class GuestSeats {
    private static readonly IReadOnlySet<string> Nobody = new HashSet<string>(StringComparer.Ordinal);
    private HashSet<string> guests = new(StringComparer.Ordinal);
    private HashSet<string> lastSubscribers = new(StringComparer.Ordinal);
    private HashSet<string> held;

    /// <summary>
    /// The guests at the desk right now: talking devices that are not subscribers, current guests
    /// first, up to the seats left after the subscribers and the silent seated devices. While the
    /// subscribers are gone, only devices already known (guests, the last subscribers, the seated)
    /// may take a seat, until subscribers return. <paramref name="ready"/>, when given, narrows the
    /// candidates to those it holds. A one-seat desk has no guests.
    /// </summary>
    public IReadOnlySet<string> Update(int seats, IReadOnlyList<string> talking, IReadOnlySet<string> subscribers, IReadOnlySet<string>? seated = null, IReadOnlySet<string>? ready = null) {
        seated ??= Nobody;
        // A one-seat desk forgets its guests, its subscribers and its hold, so a later larger desk
        // starts fresh.
        if (seats <= 1) {
            guests = [];
            lastSubscribers = [];
            held = null;
            return guests;
        }
        if (subscribers.Count > 0) {
            held = null;
            lastSubscribers = new HashSet<string>(subscribers, StringComparer.Ordinal);
        }
        else if (held is null && lastSubscribers.Count > 0)
            held = new HashSet<string>(guests.Concat(lastSubscribers).Concat(seated), StringComparer.Ordinal);
        var unique = new List<string>();
        foreach (var device in talking)
            if (!unique.Contains(device, StringComparer.Ordinal)) unique.Add(device);
        var candidates = unique.Where(id => !subscribers.Contains(id)).ToList();
        if (held is { } hold)
            candidates = candidates.Where(hold.Contains).ToList();
        if (ready is not null)
            candidates = candidates.Where(ready.Contains).ToList();
        var candidateSet = new HashSet<string>(candidates, StringComparer.Ordinal);
        // Seated talking devices that cannot be guests still take a seat.
        var silentHere = unique.Count(id => seated.Contains(id) && !subscribers.Contains(id) && !candidateSet.Contains(id));
        // Subscribers use up seats only when they are talking. For example, seats 4, talking A B C
        // D, subscriber A, seated B not ready: room 4 − 1 − 1 = 2, so C and D.
        var room = seats - unique.Count(subscribers.Contains) - silentHere;
        var next = new HashSet<string>(StringComparer.Ordinal);
        // Current guests keep their seats ahead of newcomers, each in talking order.
        foreach (var id in candidates.Where(guests.Contains).Concat(candidates.Where(id => !guests.Contains(id)))) {
            if (room <= 0) break;
            next.Add(id);
            room--;
        }
        guests = next;
        return guests;
    }
}
