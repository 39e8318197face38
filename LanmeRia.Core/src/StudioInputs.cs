namespace LanmeRia.Core;

/// <summary>
/// The frames a studio has seen and not yet shown, keyed by the device that sent them, newest
/// wins per device.
///
/// Generic over the image type so the grouping logic is the same code for the server and for a
/// test inventing images.
///
/// <b>The staleness clock is per input, not per composed frame.</b> One camera can stop quietly while
/// the other keeps resending; each frame is judged fresh by its own arrival time.
///
/// <b>A picture for a device this front door is not serving is removed, not drawn.</b> The caller knows
/// the session's seats and calls <see cref="Keep"/> before it reads the latest frame.
/// </summary>
public sealed class StudioInputs<TImage>
{
    private readonly Dictionary<string, (TImage Image, TimeSpan ReceivedAt)> pictures =
        new(StringComparer.Ordinal);

    // What the last yielded frame was made of, so an unchanged picture is not composed twice.
    private StudioScene? composedScene;
    private (string Device, TimeSpan ReceivedAt)[] composedStamps = [];

    /// <summary>
    /// A later frame from the same device replaces the earlier one, even if it arrived with an
    /// older time.
    /// </summary>
    public void Store(TImage image, string device, TimeSpan receivedAt)
        => pictures[device] = (image, receivedAt);

    /// <summary>Drops every frame whose device is not in <paramref name="devices"/>.</summary>
    public void Keep(IReadOnlySet<string> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        // Keys are copied to a list before removing, since the dictionary cannot change while it
        // is enumerated.
        foreach (var device in pictures.Keys.Where(d => !devices.Contains(d)).ToList())
            pictures.Remove(device);
    }

    /// <summary>
    /// Drops every held frame, and forgets what was last composed: both the pictures and the
    /// fingerprint that decides whether the next composition is new go at once.
    /// </summary>
    public void Reset()
    {
        pictures.Clear();
        ForgetComposed();
    }

    /// <summary>
    /// Forgets only what was last composed, leaving every held frame in place, so the next
    /// <see cref="TakeChanged"/> composes again even if nothing changed.
    /// </summary>
    public void ForgetComposed()
    {
        composedScene = null;
        composedStamps = [];
    }

    /// <summary>
    /// The fresh frames of the scene's cameras to compose right now, with the newest arrival time, or
    /// nothing if scene and frames are exactly what was last composed, or if no camera has a fresh frame.
    ///
    /// The fingerprint is the scene together with which camera's frame arrived when, so the passage of
    /// time that makes a frame stale also counts as a change.
    /// </summary>
    public (IReadOnlyDictionary<string, TImage> Fresh, TimeSpan NewestFrame)? TakeChanged(StudioScene scene, TimeSpan now)
    {
        ArgumentNullException.ThrowIfNull(scene);
        // A frame exactly StaleAfter old is already stale; cameras outside the scene are ignored
        // but kept held.
        var fresh = pictures.Where(p => scene.Cameras.Contains(p.Key, StringComparer.Ordinal)
                && now - p.Value.ReceivedAt < StudioTiming.StaleAfter)
            .OrderBy(p => p.Key, StringComparer.Ordinal).ToList();
        var stamps = fresh.Select(p => (p.Key, p.Value.ReceivedAt)).ToArray();
        // ReceivedAt is what decides whether a camera is fresh, so it is half of what was composed:
        // the same picture stops being new when its clock runs out, and must be recorded to be shown.
        if (scene.Equals(composedScene) && stamps.SequenceEqual(composedStamps)) return null;   // nothing about this composition changed
        // The fingerprint is recorded even when nothing is fresh, so an empty result is not
        // repeated on every call.
        composedScene = scene;
        composedStamps = stamps;
        // Returning null here, after recording, means a scene whose cameras all went stale yields
        // nothing until a frame arrives or the scene changes.
        if (fresh.Count == 0) return null;
        return (fresh.ToDictionary(p => p.Key, p => p.Value.Image, StringComparer.Ordinal),
            fresh.Max(p => p.Value.ReceivedAt));
    }
}
