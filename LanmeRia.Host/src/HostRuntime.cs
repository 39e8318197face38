/*
 * Builds every host component in the constructor and wires them together with delegates that read
 * shared state only when called, so a component can refer to one assigned later (Frames and Studio
 * point at Studio and Cable before those exist). StartAsync must follow construction: it starts
 * the studio, a one-second seat timer, then the command, frame and audio listeners, the camera and
 * program feeds unless disabled, the mic and the cable bridge, advertises over DNS-SD, and arms a
 * one-minute update poll. UpdateSeats, serialised by a lock, turns talking phones, camera and mic
 * activity, seated frame devices and ready guests into one seat count that the receivers read
 * through Seats.Read. DisposeAsync stops both timers, cancels the shared token, then tears down
 * the bridge, listeners and feeds.
 */
using System.Diagnostics;
using System.Linq;
using LanmeRia.Core;
using System.Net.Http;
using System.Net.Http.Headers;
using LanmeRia.Wire;
using Timer = System.Threading.Timer;

namespace LanmeRia.Host;

/// <summary>
/// The non-UI heart of the Windows host: Studio's core, at Studio's ports, with
/// Studio's wire contract.
/// </summary>
public sealed class HostRuntime : IAsyncDisposable
{
    /// <summary>
    /// The first update check also waits this long, because the update timer's due time equals its
    /// period.
    /// </summary>
    static readonly TimeSpan UpdatePoll = TimeSpan.FromMinutes(1);
    internal static readonly TimeSpan SeatsEvery = TimeSpan.FromSeconds(1);
    /// <summary>
    /// The mic counts as active only if audio was heard within this window, e.g. a place last heard
    /// 4 seconds ago no longer holds a seat.
    /// </summary>
    internal static readonly TimeSpan MicSendingWithin = TimeSpan.FromSeconds(3);

    readonly HostOptions options;
    readonly HttpClient http;
    readonly UpdateCheck updateCheck;
    readonly CancellationTokenSource stopping = new();
    readonly FrameComposer cameraComposer = new();
    readonly FrameShareWriter cameraShare = new();
    Timer? seatsTimer;
    Timer? updateTimer;
    /// <summary>
    /// Written from the update timer's callback and read through Update, hence the volatile field
    /// and Volatile reads and writes.
    /// </summary>
    volatile UpdateOffer? update;
    /// <summary>
    /// Serialises UpdateSeats between the seat timer and the guest-change callback.
    /// </summary>
    readonly Lock seatsGate = new();
    readonly CameraWatchHold watchHold = new();
    /// <summary>
    /// Both log-dedup fields below are touched only under seatsGate, inside UpdateSeats.
    /// </summary>
    IReadOnlyList<string> seatedLogged = [];
    bool micHoldLogged;

    public HostRuntime(HostOptions options, HostLog log, HostPaths paths)
    {
        this.options = options;
        Log = log;
        Paths = paths;
        Seats = new StudioSeatCount();
        StudioSeats = new StudioSeats();
        Seats.Changed += (before, after) => log.Write($"seats: {before} -> {after}");

        Identity = HostIdentity.LoadOrCreate(new DpapiKeyStore(paths.Keys, log.Write), options.Name);
        Settings = Settings.Load(paths.Settings, log.Write);
        Desk = new PairingDesk(Identity, new JsonFilePairingStore(paths.Phones, log.Write), () => DateTimeOffset.UtcNow)
        {
            Log = log.Write,
        };
        Desk.Paired += phone => log.Write($"paired {phone.PhoneName} ({phone.PhoneId})");
        Codes = new PairingCodeOwner(Desk);

        // ReplyHeaders dereferences Studio, which is assigned a few lines later; this works only
        // because the lambda runs when a frame arrives, not now.
        Frames = new FrameReceiver(Desk, new SenderLock(ReceiverLimits.Standard.SenderIdle), ReceiverLimits.Standard)
        {
            Log = log.Write,
            Seats = Seats.Read,
            ReplyHeaders = device => Studio.ReplyHeaders(device),
            Subscribers = () => StudioSeats.CurrentSubscribers,
            Guests = () => StudioSeats.CurrentGuests,
        };
        Preview = new PreviewTap { OnlyDevice = () => Studio.View.PreviewDevice };
        Frames.Frame += Preview.Offer;
        // A phone counts as known if it is paired or is the cable's phone; Cable is assigned
        // further down, so this predicate must not be called before the constructor finishes.
        Studio = new StudioModel(Settings, Seats.Read, Frames.SeatedDevices, () => Desk.TalkingPhoneIds(),
            id => Desk.Phones.Any(p => p.PhoneId == id) || Cable.PhoneId == id);
        Audio = new AudioReceiver(Desk)
        {
            Log = log.Write,
            Seats = Seats.Read,
            Subscribers = () => StudioSeats.CurrentSubscribers,
            Guests = () => StudioSeats.CurrentGuests,
        };
        CameraGuard = new CameraSectionGuard(cameraShare, log.Write);
        // ProgramFeed and Camera write into the same cameraShare, and Camera is paused through its
        // Paused delegate whenever ProgramFeed is active.
        ProgramFeed = new ProgramFeed(Frames, () => Studio.View, () => Settings.MirrorPicture, cameraShare,
            CameraGuard, () => cameraShare.Watched, log.Write);
        Seats.Changed += ProgramFeed.SeatsChanged;
        Camera = new CameraFeed(Frames, cameraComposer, cameraShare)
        {
            Mirror = () => Settings.MirrorPicture,
            Log = log.Write,
            Guard = CameraGuard,
            OnlyDevice = () => Studio.View.SingleSource,
            Paused = () => ProgramFeed.Active,
        };
        Commands = new HostCommands(log);
        MicFeed = new MicFeed(Audio, new MicDevice { Log = log.Write })
        {
            // The mic is on unless the user said it is off, both globally and per phone id.
            MicOn = () => !Commands.MicOffSaid,
            MicOnFor = id => !Commands.MicOffSaidBy(id),
            DelayMs = () => Commands.AudioDelayMs,
            Log = log.Write,
            Seats = Seats.Read,
        };
        var plans = new PlanDesk(new PlanChecker(PlanRoot.Load(log.Write)), StudioSeats.SetPlan,
            () => DateTimeOffset.UtcNow, log.Write);
        // Guests call UpdateSeats on change, so seats move without waiting for the next one-second
        // tick.
        var guests = new StudioGuests(StudioSeats, UpdateSeats, () => DateTimeOffset.UtcNow);
        CommandServer = new CommandServer(Desk, Identity, Audio.Snapshot, Commands)
        {
            Log = log.Write,
            Seats = Seats.Read,
            CameraOff = id => Studio.TellCameraOff(id),
            Mics = () => MicFeed.View,
            Plans = plans,
            GuestReady = id => StudioSeats.MarkGuestReady(id, DateTimeOffset.UtcNow),
            GuestFields = guests.FieldsFor,
        };
        Mux = new MuxClient(options.Mux) { Log = log.Write };
        // The cable bridge feeds the same frame, audio and command receivers as the network path,
        // through the usbmux client.
        Cable = new UsbBridge(Mux, new CableServices(Frames, Audio, CommandServer, Desk), Identity) { Log = log.Write };
        Advertiser = new DnsSdAdvertiser(log.Write);
        Addresses = new HostAddresses(log.Write);

        // The client's timeout comes from UpdateCheck and its User-Agent carries this build's
        // version.
        http = new HttpClient { Timeout = UpdateCheck.Timeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"LanmeRia-Windows/{Version}");
        updateCheck = new UpdateCheck(http, () => DateTimeOffset.UtcNow, Settings) { Log = log.Write };
    }

    public static string Version => typeof(HostRuntime).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public HostLog Log { get; }
    public HostPaths Paths { get; }

    public StudioSeatCount Seats { get; }
    public StudioSeats StudioSeats { get; }
    public HostIdentity Identity { get; }
    public Settings Settings { get; }
    public PairingDesk Desk { get; }
    public PairingCodeOwner Codes { get; }
    public FrameReceiver Frames { get; }
    public StudioModel Studio { get; }
    public AudioReceiver Audio { get; }
    public HostCommands Commands { get; }
    public CommandServer CommandServer { get; }
    public MuxClient Mux { get; }
    public UsbBridge Cable { get; }
    public DnsSdAdvertiser Advertiser { get; }
    public HostAddresses Addresses { get; }

    /// <summary>
    /// The command port this host actually listens on - the port a pairing code is
    /// bound to.
    /// </summary>
    public ushort CommandPort => options.CommandPort;

    /// <summary>
    /// The invite link for the current code at this port, or null when none can be built.
    /// </summary>
    public string? InviteLink(string code) =>
        PairingInvite.For(Identity, CommandPort, Addresses.Current, code)?.ToUrl();

    public PreviewTap Preview { get; }
    public CameraSectionGuard CameraGuard { get; }
    public CameraFeed Camera { get; }
    public ProgramFeed ProgramFeed { get; }

    public MicFeed MicFeed { get; }
    public IDeviceUse? Mic => MicFeed.Device;

    /// <summary>How this host reaches the phones talking to it.</summary>
    public HostLink Link => LinkPolicy.Decide(Cable.Status, Desk.TalkingPhone());

    /// <summary>
    /// Which link each paired phone is using.
    /// </summary>
    public IReadOnlyList<DeviceLink> Links => LinkPolicy.Links(Cable.Status, Cable.PhoneId, Desk.Phones, Desk.TalkingPhoneIds());

    /// <summary>The pending update offer, or null while this build is current.</summary>
    public UpdateOffer? Update => Volatile.Read(ref update);

    public async Task StartAsync()
    {
        // Debug seats reach the studio only above 1, although UpdateSeats overrides the count with
        // any non-null DebugSeats.
        if (options.DebugSeats is { } debug && debug > 1) Studio.ApplyDebugSeats(debug);
        Studio.Start();
        // Due time zero computes a seat count immediately, before any listener is up.
        seatsTimer = new Timer(_ => UpdateSeats(), null, TimeSpan.Zero, SeatsEvery);
        await CommandServer.StartAsync(options.CommandPort, stopping.Token).ConfigureAwait(false);
        await Frames.StartAsync(options.FramePort, stopping.Token).ConfigureAwait(false);
        await Audio.StartAsync(options.AudioPort, stopping.Token).ConfigureAwait(false);
        // With NoCamera neither feed starts, yet DisposeAsync still disposes both.
        if (!options.NoCamera)
        {
            Camera.Start();
            ProgramFeed.Start();
        }
        MicFeed.Start();
        Cable.Start();
        // Only a host on the well-known command port advertises; any other port is a test host.
        if (options.Advertises)
        {
            Advertiser.Register(Identity.Name, options.CommandPort, DnsSdAdvertiser.TxtFor(Identity));
        }
        else
        {
            Log.Write($"dns-sd: not advertising: command port {options.CommandPort} is not {Ports.Command}, so this is a test host");
        }
        Log.Write($"LanmeRia {Version}: {Identity.Name} (id {Identity.Id}), commands :{CommandServer.Port}, frames :{Frames.Port}, audio :{Audio.Port}, " +
                  $"cable through usbmux at {options.Mux}");
        // The task is discarded; CheckForUpdateAsync catches its own exceptions, so none escape
        // the timer callback.
        updateTimer = new Timer(_ => _ = CheckForUpdateAsync(), null, UpdatePoll, UpdatePoll);
    }

    /// <summary>
    /// Recompute who is seated, and hand the number to every receiver. Runs once a
    /// second and whenever the guests change.
    ///
    /// Idempotent - the writer raises a change only on an actual one - and serialised.
    /// </summary>
    internal void UpdateSeats()
    {
        try
        {
            lock (seatsGate)
            {
                var now = DateTimeOffset.UtcNow;
                // Both conditions are required: other programs capturing the mic device and audio
                // heard within MicSendingWithin.
                var micActive = MicFeed.Device.CapturedByOthers && Audio.PlaceHeardWithin(MicSendingWithin);
                // Stopwatch.GetElapsedTime(0) yields a monotonic elapsed time, so the watch hold
                // is unaffected by wall-clock changes.
                var cameraActive = watchHold.Update(Camera.Watched, Camera.Readers, Stopwatch.GetElapsedTime(0));
                var seated = StudioSeats.Update(Desk.TalkingPhoneIds(now), cameraActive, micActive,
                    Frames.SeatedDevices(), StudioSeats.GuestReadyPhones(now), now);
                // Any non-null DebugSeats replaces the computed count.
                Seats.Set(options.DebugSeats ?? seated);

                var holding = StudioSeats.HoldRestsOnMic;
                // Logs only on the transition into holding; resetting micHoldLogged when the hold
                // ends lets a later hold log again.
                if (holding && !micHoldLogged)
                {
                    Log.Write($"studio: the mic alone holds {seated} seats; CABLE Output is recorded by " +
                              string.Join(", ", MicFeed.Device.CapturerNames));
                }
                micHoldLogged = holding;

                var seatedNow = Frames.SeatedDevices();
                // Ordinal, order-sensitive comparison: the same devices in a new order are logged
                // again.
                if (!seatedNow.SequenceEqual(seatedLogged, StringComparer.Ordinal))
                {
                    seatedLogged = seatedNow;
                    Log.Write("seated: " + (seatedNow.Count == 0 ? "none" : string.Join(", ", seatedNow)));
                }
            }
        }
        catch (Exception error)
        {
            Log.Write($"seat count update failed: {error}");
        }
    }

    async Task CheckForUpdateAsync()
    {
        try
        {
            // Whether the phone link is connected is passed to the check, which decides if one is
            // due.
            var offer = await updateCheck.CheckIfDueAsync(Link.Connected).ConfigureAwait(false);
            // A null result leaves any earlier offer in place.
            if (offer is not null)
            {
                Volatile.Write(ref update, offer);
                Log.Write($"update available: {offer.Version} at {offer.Url}");
            }
        }
        catch (Exception error)
        {
            Log.Write($"update check failed: {error}");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Awaiting timer disposal lets a running callback finish before the components it touches
        // are torn down.
        if (seatsTimer is not null) await seatsTimer.DisposeAsync().ConfigureAwait(false);
        Studio.Dispose();
        if (updateTimer is not null) await updateTimer.DisposeAsync().ConfigureAwait(false);
        Advertiser.Dispose();
        Addresses.Dispose();
        // Cancelling the shared token first stops the listeners started with it before each is
        // disposed.
        await stopping.CancelAsync().ConfigureAwait(false);
        await Cable.DisposeAsync().ConfigureAwait(false);
        await CommandServer.DisposeAsync().ConfigureAwait(false);
        await Frames.DisposeAsync().ConfigureAwait(false);
        Camera.Dispose();
        ProgramFeed.Dispose();
        CameraGuard.Dispose();
        cameraComposer.Dispose();
        cameraShare.Dispose();
        await Audio.DisposeAsync().ConfigureAwait(false);
        MicFeed.Dispose();
        http.Dispose();
        stopping.Dispose();
    }
}
