namespace LanmeRia.Core;

/// <summary>
/// What the app's studio settings own: the control and, with it, the whole studio pane. One
/// place that knows both the control and the roster, the timer that keeps them agreed, and the
/// last saved scene.
///
/// All access to the control is under one gate, and the change is notified whatever thread it
/// came from.
/// </summary>
public sealed class StudioModel : IDisposable
{
    public static readonly TimeSpan Poll = TimeSpan.FromSeconds(0.25);
    private readonly ISettings settings;
    private readonly Func<int> seats;
    private readonly Func<IReadOnlyList<string>> seated;
    private readonly Func<IReadOnlyList<string>> talking;
    private readonly Func<string, bool> stillHere;
    private readonly StudioControl control;
    private readonly Lock gate = new();
    private string? lastSaved;
    private int seatsRead = 1;
    private IReadOnlyList<string> seatedRead = Array.Empty<string>();
    private IReadOnlyList<string> talkingRead = Array.Empty<string>();
    private System.Threading.Timer? timer;
    private bool disposed;

    public StudioModel(ISettings settings,
                       Func<int> seats,
                       Func<IReadOnlyList<string>> seated,
                       Func<IReadOnlyList<string>> talking,
                       Func<string, bool> stillHere)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(seats);
        ArgumentNullException.ThrowIfNull(seated);
        ArgumentNullException.ThrowIfNull(talking);
        ArgumentNullException.ThrowIfNull(stillHere);
        this.settings = settings;
        this.seats = seats;
        this.seated = seated;
        this.talking = talking;
        this.stillHere = stillHere;
        control = new StudioControl(settings.StudioScene, new StudioScene());
        lastSaved = control.SavedScene();
        view = StudioView.Empty with { Scene = control.Scene };
    }

    /// <summary>
    /// Volatile so any thread reading View sees the latest snapshot published under the gate.
    /// </summary>
    private volatile StudioView view;

    /// <summary>The view as of now: safe to read from any thread.</summary>
    public StudioView View => view;

    /// <summary>The view changed.</summary>
    public event Action? Changed;

    /// <summary>
    /// Refresh once and start polling the roster — once: a second start, or a start after
    /// disposal, is a no-op.
    /// </summary>
    public void Start()
    {
        lock (gate)
        {
            if (disposed || timer is not null)
                return;
        }
        // Runs outside the gate, since Refresh takes the gate itself through Change.
        Refresh();
        lock (gate)
        {
            // Checked again: disposal or another Start may have happened while the refresh ran
            // outside the gate.
            if (disposed || timer is not null)
                return;
            timer = new System.Threading.Timer(_ => Tick(), null, Poll, Poll);
        }
    }

    /// <summary>Re-read the roster and the presence signals, settle, and notify.</summary>
    public void Refresh()
    {
        // The roster delegates are called outside the gate, and their results copied to arrays so
        // later changes in the source do not reach the stored lists.
        int seatsNow = seats();
        IReadOnlyList<string> seatedNow = seated().ToArray();
        IReadOnlyList<string> talkingNow = talking().ToArray();
        Change(() =>
        {
            seatsRead = seatsNow;
            seatedRead = seatedNow;
            talkingRead = talkingNow;
            // The stored readings and the control move together under the gate, so the view is
            // built from one consistent set.
            control.Refresh(seatedNow, stillHere, seatsNow);
        });
    }

    // The control commands, each its own change under the gate.

    public void Cut(int key) => Change(() => control.Cut(key));
    public void Uncut() => Change(control.Uncut);
    public void SetLayout(LayoutKind layout) => Change(() => control.SetLayout(layout));
    public void SetCorner(Corner corner) => Change(() => control.SetCorner(corner));
    public void SetMain(string device) => Change(() => control.SetMain(device));
    public void SetCamera(string device, bool on) => Change(() => control.SetCamera(device, on));
    public void Tap(string device) => Change(() => control.Tap(device));

    /// <summary>
    /// The debug seats switch: with more than one seat, starts in the side-by-side layout.
    /// NOT saved.
    /// </summary>
    public void ApplyDebugSeats(int seats)
    {
        if (seats <= 1)
            return;
        Change(() =>
        {
            control.SetLayout(LayoutKind.SideBySide);
            // Marking the side-by-side scene as already saved keeps Change from writing it to the
            // settings.
            lastSaved = control.SavedScene();
        });
    }

    /// <summary>The studio hints every reply to that device carries right now: none while the
    /// studio is not active.</summary>
    public IReadOnlyList<(string Name, string Value)> ReplyHeaders(string device)
    {
        StudioView now = View;
        // One read of the volatile view, so Active and Tiles come from the same snapshot.
        return now.Active ? StudioHints.ReplyHeaders(device, now.Tiles) : Array.Empty<(string, string)>();
    }

    /// <summary>
    /// Whether that phone is to be told its camera is off.
    /// </summary>
    public bool TellCameraOff(string phoneId) => StudioControl.CamerasOffToTell(View.CamerasOff, seats()).Contains(phoneId);

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            timer?.Dispose();
            timer = null;
        }
    }

    /// <summary>The poll: a device timed out of presence comes out of the studio like a leaver.</summary>
    private void Tick()
    {
        // A tick can still fire after Dispose.
        try { Refresh(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>The one way the control is changed: change, settle, take the view, save, notify.</summary>
    private void Change(Action change)
    {
        bool notify;
        lock (gate)
        {
            change();
            StudioScene scene = control.Scene;
            bool active = StudioProgram.IsStudio(seatsRead, scene);
            StudioView fresh = new(scene, control.Devices, control.CamerasOff,
                seatsRead, seatedRead, StudioGeometry.Tiles(scene), active,
                active ? null : StudioProgram.SingleSourceDevice(seatsRead, scene, seatedRead),
                StudioProgram.MountTarget(seatsRead, scene, seatedRead),
                StudioControl.DevicesSending(talkingRead, seatedRead));
            // Settings are written only when the saved form changes, not on each poll.
            string saved = control.SavedScene();
            if (!string.Equals(saved, lastSaved, StringComparison.Ordinal))
            {
                lastSaved = saved;
                settings.StudioScene = saved;
            }
            // Record equality on content: a poll that changes nothing raises no event.
            notify = !fresh.Equals(view);
            if (notify)
                view = fresh;
        }
        if (notify)
            Changed?.Invoke();
    }
}
