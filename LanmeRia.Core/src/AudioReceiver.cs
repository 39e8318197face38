using System.Collections.Frozen;
using System.Net;
using System.Net.Sockets;
using LanmeRia.Wire;

namespace LanmeRia.Core;

/// <summary>Sound from a headset, one sender at a time, by priority.</summary>
///
/// <remarks>
/// Each datagram carries a token, the device and a body of samples. The pairing
/// desk names the device, <see cref="AudioSenders"/> decides whether it may play,
/// and packets that go back within a session are dropped. Chunks from the cable
/// are judged the same way.
/// </remarks>
public sealed class AudioReceiver : IAsyncDisposable
{
    /// <summary>
    /// Large enough for any UDP payload, so a datagram is never truncated into a MessageSize error
    /// by this buffer.
    /// </summary>
    private const int DatagramBytes = 65536;

    /// <summary>Identities held to tell a reboot from a reordered packet.</summary>
    private const int MostSources = 256;

    /// <summary>Guards the counters.</summary>
    private readonly Lock gate = new();

    /// <summary>
    /// Places are judged from the reader thread and from the cable; this
    /// keeps those judgements apart.
    /// </summary>
    private readonly Lock judging = new();
    private readonly Func<TimeSpan> clock = () => HostClock.Now;
    /// <summary>
    /// Maps each remote endpoint to the source number it was first given; a new number marks a new
    /// connection.
    /// </summary>
    private readonly Dictionary<IPEndPoint, int> sources = new();
    private readonly AudioSenders senders = new();
    private int sourcesHeard;

    /// <summary>Last session and sequence heard per device, when more than one may play.</summary>
    private readonly Dictionary<string, (uint Session, uint Seq)> deviceSeqs = new(StringComparer.Ordinal);

    public IPAddress ListenAddress { get; init; } = IPAddress.IPv6Any;
    public Func<int> Seats { get; init; } = () => 1;
    /// <summary>
    /// Paired and permitted, keyed the way <c>IdentifyToken</c> keys devices. Read
    /// when more than one may play.
    /// </summary>
    public Func<IReadOnlySet<string>> Subscribers { get; init; } = () => FrozenSet<string>.Empty;

    /// <summary>Devices that are spared before strangers when a subscriber needs a place.</summary>
    public Func<IReadOnlySet<string>> Guests { get; init; } = () => FrozenSet<string>.Empty;

    /// <summary>
    /// Settable for tests; the address the desk is asked to identify a token against.
    /// </summary>
    internal Func<IPEndPoint, string> RemoteIp { get; set; } = Net.IpOf;

    /// <summary>Clock ticks when a packet was last played.</summary>
    private long lastPlace = long.MinValue / 2;

    /// <summary>The source last played, reported when it changes.</summary>
    private int playedSource;
    /// <summary>
    /// Session and sequence used only when a single seat plays; with more seats each device has its
    /// own in deviceSeqs.
    /// </summary>
    private uint lastSession;
    private uint lastSeq;

    /// <summary>Packets counted in the current one-second window.</summary>
    private TimeSpan windowStart;
    private int windowPackets;

    /// <summary>The cable is one more way in; each of its sessions counts as a new source.</summary>
    private uint? cableSession;
    /// <summary>
    /// Source number given to the current cable session, fresh from sourcesHeard whenever the
    /// session id changes.
    /// </summary>
    private int cableSource;

    /// <summary>The sender name for a cable session without a phone of its own.</summary>
    public const string CableSender = "cable";
    private AudioCounters counters = new AudioCounters();

    public AudioReceiver(PairingDesk desk)
    {
        this.desk = desk;
        windowStart = Clock();
        Listener = ListenerLoop.Udp("audio", ReceiveAsync);
    }

    /// <summary>Injectable for tests.</summary>
    internal Func<TimeSpan> Clock
    {
        get => this.clock;
        // The window start follows the injected clock, else the first packet-rate window would be
        // measured against the host clock.
        init { this.clock = value; this.windowStart = value(); }
    }

    public event Action<AudioChunk>? Samples;

    /// <summary>
    /// <b>Init-only:</b> a datagram can arrive as soon as <see cref="StartAsync"/>
    /// returns, so set it in the initializer.
    /// </summary>
    public Action<string>? Log
    {
        get => this.Listener.Log;
        init => this.Listener.Log = value;
    }
    private readonly PairingDesk desk;
    internal ListenerLoop Listener { get; }

    /// <summary>
    /// Deliver a chunk that arrived on the cable, as the datagram would have.
    /// The body has no prefix; the cable's session number stands in for the
    /// network source.
    /// </summary>
    public void AcceptCable(ReadOnlyMemory<byte> body, uint cableSessionId) =>
        AcceptCable(body, cableSessionId, CableSender);

    /// <summary>
    /// As above, for the session's sender: the phone the cable is attached to.
    /// </summary>
    public void AcceptCable(ReadOnlyMemory<byte> body, uint cableSessionId, string phoneId)
    {
        lock (this.judging)
        {
            // A changed id is a new cable session: it gets a higher source number, so the senders
            // treat older cable packets as stale.
            if (this.cableSession != cableSessionId)
            {
                this.cableSession = cableSessionId;
                this.cableSource = ++this.sourcesHeard;
                Count(c => c with { Conns = c.Conns + 1 });
            }
            this.Play(this.cableSource, body, from: null, phoneId);
        }
    }

    public AudioCounters Snapshot()
    {
        lock (this.gate) return this.counters;
    }

    /// <summary>The devices currently playing.</summary>
    public IReadOnlyList<string> Places()
    {
        lock (this.judging)
        {
            // Expire first so the list leaves out devices quiet longer than
            // AudioSenders.QuietSeconds.
            this.Expire(this.Clock());
            // The keys are the verified ids this same desk issues.
            return [.. this.senders.Flows.Keys];
        }
    }

    /// <summary>Whether the place is currently heard, no matter who plays it.</summary>
    public bool PlaceHeardWithin(TimeSpan window) =>
        this.Clock() - TimeSpan.FromTicks(Interlocked.Read(ref this.lastPlace)) < window;

    public ValueTask DisposeAsync() => this.Listener.DisposeAsync();

    public Task StartAsync(ushort port, CancellationToken cancel) =>
        this.Listener.StartAsync(this.ListenAddress, port, cancel);
    public ushort Port => this.Listener.Port;

    private async Task ReceiveAsync(Socket socket, CancellationToken stop)
    {
        // One buffer reused for every datagram; the chunk copies its samples out before the next
        // receive overwrites it.
        var buffer = GC.AllocateUninitializedArray<byte>(DatagramBytes);
        var any = socket.AddressFamily == AddressFamily.InterNetworkV6
            ? IPAddress.IPv6Any : IPAddress.Any;
        var remote = new IPEndPoint(any, 0);
        while (true)
        {
            SocketReceiveFromResult result;
            try
            {
                result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, remote, stop).ConfigureAwait(false);
            }
            catch (SocketException reset) when (reset.SocketErrorCode is SocketError.MessageSize or SocketError.ConnectionReset)
            {
                // An oversized datagram, or a port-unreachable for something
                // sent earlier surfacing as ConnectionReset: keep listening.
                continue;
            }
            // Empty datagrams are ignored and never reach Judge.
            if (result.ReceivedBytes > 0)
                this.Judge(new ReadOnlyMemory<byte>(buffer, 0, result.ReceivedBytes), (IPEndPoint)result.RemoteEndPoint);
        }
    }

    private void Judge(ReadOnlyMemory<byte> datagram, IPEndPoint from)
    {
        lock (this.judging)
        {
            if (!this.sources.TryGetValue(from, out var source))
            {
                source = ++this.sourcesHeard;
                this.sources[from] = source;
                // Past 256 identities the lowest source number, the oldest, is dropped; if that
                // endpoint returns it gets a new, higher number and counts as a new connection.
                if (this.sources.Count > MostSources) this.sources.Remove(this.sources.MinBy(e => e.Value).Key);
                Count(c => c with { Conns = c.Conns + 1 }); // first datagram from this connection
            }
            var (token, device, body) = AudioPacket.OpenWithDevice(datagram);
            // Device is null when the desk does not accept the token; Play then refuses and counts
            // it.
            this.Play(source, body, from, this.desk.IdentifyToken(this.RemoteIp(from), token, device));
        }
    }

    private void Play(int source, ReadOnlyMemory<byte> body, IPEndPoint? from, string? device)
    {
        var now = this.Clock();
        this.Expire(now);
        // Subscribers and guests are read only when more than one seat exists, since the
        // single-seat verdict ignores them.
        var capacity = this.Seats();
        IReadOnlySet<string>? subscribers = null;
        IReadOnlySet<string>? guests = null;
        if (capacity > 1)
        {
            subscribers = this.Subscribers();
            guests = this.Guests();
        }
        // Before the verdict forgets them: the devices a subscriber may displace.
        var departed = subscribers is not null && device is not null
            && this.senders.Flows.Count >= capacity
            && subscribers.Contains(device) && !this.senders.Flows.ContainsKey(device)
                ? this.senders.Flows.Keys.ToArray() : null;
        // The judgement may forget a displaced device, so the departed list has to be taken before
        // it.
        var judged = this.senders.Judge(device, source, capacity, now, subscribers, guests);
        if (judged == AudioVerdict.Refused || device is null)
        {
            // A refused endpoint loses its source number, so its next datagram counts as a new
            // connection.
            if (from is not null) this.sources.Remove(from);
            Count(c => c with { Refused = c.Refused + 1 });
            return;
        }
        if (judged == AudioVerdict.Stale) { Count(c => c with { Stale = c.Stale + 1 }); return; }
        if (judged == AudioVerdict.Full) { Count(c => c with { Full = c.Full + 1 }); return; }
        // Recorded for every played packet before parsing, so PlaceHeardWithin reflects a place
        // held even if the body is malformed.
        Interlocked.Exchange(ref this.lastPlace, now.Ticks);
        // A displaced device loses its sequence history, so on return its session restarts
        // cleanly.
        if (departed is not null)
            foreach (var gone in departed)
                if (!this.senders.Flows.ContainsKey(gone)) this.deviceSeqs.Remove(gone);
        // A body that does not parse has already taken its place but produces no chunk and no
        // count.
        if (!AudioPacket.TryParseBody(body.Span, out var session, out var seq, out var samples)) return;
        bool fresh;
        if (capacity <= 1)
        {
            fresh = IsNew(ref this.lastSession, ref this.lastSeq, session, seq);
        }
        else
        {
            var (seenSession, seenSeq) = this.deviceSeqs.GetValueOrDefault(device);
            fresh = IsNew(ref seenSession, ref seenSeq, session, seq);
            // Written back because IsNew updates copies of the tuple, not the dictionary entry.
            this.deviceSeqs[device] = (seenSession, seenSeq);
        }
        if (!fresh)
        {
            Count(c => c with { Dropped = c.Dropped + 1 });
            return;
        }
        // Sender is reported only when the source changes; otherwise the counters keep the
        // previous name.
        var sender = source != this.playedSource ? from?.ToString() ?? CableSender : null;
        this.playedSource = source;
        var chunk = new AudioChunk(session, seq, samples.ToArray(), device);
        this.windowPackets++;
        // The rate is published once a second or more has passed; e.g. 50 packets in 1.02 s give
        // PktsPerSec 50 and restart the window.
        var windowRate = now - this.windowStart >= TimeSpan.FromSeconds(1) ? this.windowPackets : (int?)null;
        if (windowRate is not null) { this.windowPackets = 0; this.windowStart = now; }
        Count(c => c with
        {
            Packets = c.Packets + 1, Seq = seq, Sender = sender ?? c.Sender,
            PktBytes = body.Length - 8,
            PktMin = c.PktMin == 0 ? body.Length : Math.Min(c.PktMin, body.Length),
            PktMax = Math.Max(c.PktMax, body.Length),
            PktsPerSec = windowRate ?? c.PktsPerSec
        });
        // A throwing handler is logged so the receive loop keeps running.
        try { this.Samples?.Invoke(chunk); }
        catch (Exception faulted) { this.Log?.Invoke($"audio: a Samples handler threw: {faulted}"); }
    }

    /// <summary>A new session starts again from seq 0; within one, seq never goes back.</summary>
    private static bool IsNew(ref uint lastSession, ref uint lastSeq, uint session, uint seq)
    {
        // A new session resets the last seq to 0, so seq 0 of a new session is itself dropped and
        // seq 1 is the first played.
        if (session != lastSession) { lastSession = session; lastSeq = 0; }
        // Duplicates and late packets both fail here, e.g. after seq 7, seq 7 or 5 is dropped.
        if (seq <= lastSeq) return false;
        lastSeq = seq;
        return true;
    }

    private void Expire(TimeSpan now)
    {
        foreach (var gone in this.senders.Expire(now)) this.deviceSeqs.Remove(gone);
    }

    private void Count(Func<AudioCounters, AudioCounters> change)
    {
        lock (this.gate) this.counters = change(this.counters);
    }
}

/// <summary>
/// Which senders are playing — at most the given capacity, each to its own.
/// </summary>
/// <remarks>
/// A sender quiet for this long has stopped rather than paused. Otherwise the
/// first sender would hold the line for as long as it keeps sending, and the
/// second would be refused forever.
/// </remarks>
public sealed class AudioSenders
{
    /// <summary>
    /// A device silent more than 3 s loses its place on the next Expire.
    /// </summary>
    public const double QuietSeconds = 3;
    private static readonly TimeSpan Quiet = TimeSpan.FromSeconds(QuietSeconds);
    private static readonly IReadOnlySet<string> Nobody = FrozenSet<string>.Empty;
    /// <summary>Arrival order is precedence for the second chair.</summary>
    private readonly OrderedDictionary<string, int> flows = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TimeSpan> played = new(StringComparer.Ordinal);
    private int? activeFlow;

    public IReadOnlyDictionary<string, int> Flows => this.flows;

    /// <summary>
    /// What to do with a packet from this device, now. <paramref name="capacity"/>
    /// is how many may play at once. Arrival of an acceptable flow records it;
    /// <see cref="Expire"/> retires the quiet.
    /// </summary>
    public AudioVerdict Judge(string? device, int flow, int capacity, TimeSpan now,
        IReadOnlySet<string>? subscribers = null, IReadOnlySet<string>? guests = null)
    {
        if (device is null) return AudioVerdict.Refused;
        if (capacity <= 1)
        {
            // With one seat a lower source number than the highest yet played is an older
            // connection and is stale, so a newer one always takes over.
            if (this.activeFlow is { } held && flow < held) return AudioVerdict.Stale;
            // One seat: the newest flow replaces whatever was held.
            this.flows.Clear(); this.played.Clear();
            this.flows[device] = flow;
        }
        else if (this.flows.TryGetValue(device, out var flowing))
        {
            // The same device from an older source is stale; from a newer one it moves on.
            if (flow < flowing) return AudioVerdict.Stale;
            this.flows[device] = flow;
        }
        else if (this.flows.Count >= capacity)
        {
            // All places taken: only a subscriber may take one, and only from
            // a device that is not a subscriber.
            subscribers ??= Nobody;
            if (!subscribers.Contains(device)
                || PlaceToFree(subscribers, guests ?? Nobody) is not { } dropped)
                return AudioVerdict.Full;
            this.Forget(dropped);
            this.flows[device] = flow;
        }
        else
        {
            this.flows[device] = flow;
        }
        this.played[device] = now;
        // activeFlow only grows, so single-seat staleness compares against the newest source ever
        // played.
        this.activeFlow = Math.Max(this.activeFlow ?? flow, flow);
        return AudioVerdict.Play;
    }

    public void Forget(string device) { this.flows.Remove(device); this.played.Remove(device); }

    /// <summary>Whose place goes when a subscriber walks in: a stranger's first, then a guest's, never a subscriber's; among them whoever was heard longest ago.</summary>
    private string? PlaceToFree(IReadOnlySet<string> subscribers, IReadOnlySet<string> guests) =>
        this.HeardLongestAgo(device => subscribers.Contains(device) || guests.Contains(device))
        ?? this.HeardLongestAgo(subscribers.Contains);

    /// <summary>The flow measured longest ago, among those the predicate does not spare.</summary>
    private string? HeardLongestAgo(Func<string, bool> spared)
    {
        string? chosen = null;
        foreach (var (active, _) in this.flows)
            if (!spared(active) && (chosen is null || this.played[active] < this.played[chosen])) chosen = active;
        return chosen;
    }

    /// <summary>Stopped, by measurement: the devices whose flows lapsed.</summary>
    public IReadOnlyList<string> Expire(TimeSpan now)
    {
        List<string>? quiet = null;
        // Strictly more than Quiet: exactly 3 s of silence still keeps the place.
        foreach (var (device, _) in this.flows) if (now - this.played[device] > Quiet) (quiet ??= []).Add(device);
        if (quiet is null) return [];
        foreach (var device in quiet) this.Forget(device);
        return quiet;
    }
}

/// <summary>Which requests the cable may carry.</summary>
public static class CableRoutes
{
    private static readonly Dictionary<string, string> Allowed = new(StringComparer.Ordinal)
    {
        ["/ping"] = "GET",
        ["/mount/next"] = "GET",
        ["/audio/delay"] = "GET",
        ["/audio/stats"] = "GET",
        ["/mic/on"] = "POST",
        ["/mic/off"] = "POST",
        ["/plan"] = "POST",
    };

    public static bool Allows(string method, string path)
    {
        // Control characters, spaces and non-ASCII anywhere refuse the request, query included.
        if (!path.All(c => c is > ' ' and < (char)127)) return false;
        var query = path.IndexOf('?', StringComparison.Ordinal);
        // Only the part before '?' is matched, exactly and case-sensitively, and the method must
        // match too.
        return Allowed.TryGetValue(query < 0 ? path : path[..query], out var allowed) && allowed == method;
    }
}
