using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace LanmeRia.Core;

/// <summary>Keeps one listening socket alive: binds it, serves it, and builds it again when it fails.</summary>
/// <remarks>
/// A port that cannot be bound is retried on a growing delay, and a listener that fails is rebuilt
/// the same way. The same problem repeated is logged once, with a count when something else happens.
/// </remarks>
internal sealed class ListenerLoop : IAsyncDisposable {
    /// <summary>
    /// Retry waits in seconds: 0.5, 1, 2, 4, 8, and 8 for every retry after the fifth.
    /// </summary>
    private static readonly TimeSpan[] Backoff =
        new double[] { 0.5, 1, 2, 4, 8 }.Select(TimeSpan.FromSeconds).ToArray();

    private readonly string name;
    private readonly SocketType type;
    private readonly Func<Socket, CancellationToken, Task> serve;
    /// <summary>
    /// Set once by StartAsync under the gate; a second start finds it non-null and throws.
    /// </summary>
    private CancellationTokenSource? linked;
    private Socket? current;
    private int port;
    /// <summary>
    /// Counts every bind attempt, the first one and every retry or rebuild, whether it succeeded or
    /// not.
    /// </summary>
    private int starts;
    private int disposed;
    /// <summary>
    /// The key of the last problem logged; an equal key only bumps repeats, so a port that stays
    /// taken logs one line.
    /// </summary>
    private string? lastProblem;
    private int repeats;
    private readonly CancellationTokenSource stopping = new();
    private readonly Lock gate = new();
    private readonly HashSet<Task> connections = [];
    private Task run = Task.CompletedTask;

    /// <summary>How long a listener has to serve before its failure no longer counts toward the backoff.</summary>
    internal TimeSpan HealthyAfter { get; set; } = TimeSpan.FromSeconds(10);

    private ListenerLoop(string name, SocketType type, Func<Socket, CancellationToken, Task> serve) {
        this.name = name;
        this.type = type;
        this.serve = serve;
    }

    /// <summary>A TCP loop that accepts connections and serves each one on its own task.</summary>
    public static ListenerLoop Tcp(string name, Func<Socket, CancellationToken, Task> serveConnection) {
        // Declared before it is assigned so the serve lambda can reach the instance and track the
        // connections it accepts.
        ListenerLoop? loop = null;
        loop = new ListenerLoop(name, SocketType.Stream, async (listener, stop) => {
            while (true) {
                Socket accepted;
                try {
                    accepted = await listener.AcceptAsync(stop).ConfigureAwait(false);
                } catch (SocketException e) when (e.SocketErrorCode is SocketError.ConnectionAborted
                    or SocketError.ConnectionReset) {
                    // A client that gave up before it was accepted is no reason to rebuild the listener.
                    continue;
                }
                // Each connection runs without being awaited here, so the next accept does not
                // wait for it; Track keeps it for DisposeAsync.
                loop!.Track(serveConnection(accepted, stop));
            }
        });
        return loop;
    }

    /// <summary>A UDP loop that hands its one socket to <paramref name="serve"/>.</summary>
    public static ListenerLoop Udp(string name, Func<Socket, CancellationToken, Task> serve)
        => new(name, SocketType.Dgram, serve);

    /// <summary>The wait before retry number <paramref name="step"/>, capped at the last one.</summary>
    public static TimeSpan Delay(int step) => Backoff[Math.Min(step, Backoff.Length - 1)];

    /// <summary>Where problems and recoveries are reported.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>The port currently bound, 0 while there is no listener.</summary>
    public ushort Port => (ushort)Volatile.Read(ref port);

    /// <summary>How many times a bind was attempted.</summary>
    public int Starts => Volatile.Read(ref starts);

    /// <summary>The socket currently listening, if any.</summary>
    public Socket? Current => Volatile.Read(ref current);

    /// <summary>Binds and starts serving; a bind that fails is retried in the background.</summary>
    public Task StartAsync(IPAddress address, ushort requestedPort, CancellationToken cancel) {
        using (gate.EnterScope()) {
            if (linked is not null) {
                throw new InvalidOperationException(name + ": already started");
            }
            // Linked to the caller's token and to the loop's own, so either one ends the loop.
            linked = CancellationTokenSource.CreateLinkedTokenSource(cancel, stopping.Token);
        }
        // The first bind runs on the caller's thread, so Port is already set when StartAsync
        // returns.
        Socket? socket = TryBind(address, requestedPort, out string? why);
        // With a bound socket the port actually given is retried, so a requested 0 keeps the same
        // port across rebuilds.
        run = RunAsync(address, socket is null ? requestedPort : Port, socket, why, linked.Token);
        return Task.CompletedTask;
    }

    /// <summary>Stops the loop and waits for every connection it is serving.</summary>
    public async ValueTask DisposeAsync() {
        // Only the first call gets past this; a second call returns without waiting for the first
        // one to finish.
        if (Interlocked.Exchange(ref disposed, 1) == 1) {
            return;
        }
        // Cancelled before awaiting run, so the accept or serve in progress ends instead of being
        // waited on indefinitely.
        await stopping.CancelAsync().ConfigureAwait(false);
        await run.ConfigureAwait(false);
        Task[] pending;
        using (gate.EnterScope()) {
            // Copied under the gate because continuations remove finished connections from the set
            // while this runs.
            pending = connections.ToArray();
        }
        // A connection that ended cancelled or faulted is waited for, not rethrown, so the token
        // sources below are always disposed.
        await Task.WhenAll(pending).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        linked?.Dispose();
        stopping.Dispose();
    }

    private void Track(Task connection) {
        using (gate.EnterScope()) {
            connections.Add(connection);
        }
        // Runs synchronously on the completing thread and ignores cancellation, so a finished
        // connection always leaves the set.
        connection.ContinueWith(done => {
            using (gate.EnterScope()) {
                connections.Remove(done);
            }
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    private async Task RunAsync(IPAddress address, ushort wantedPort, Socket? socket, string? bindFailure,
        CancellationToken stop) {
        int step = 0;
        try {
            while (true) {
                if (socket is null) {
                    // The step grows only on a missing socket and resets after a healthy run, so
                    // the wait only climbs while failures keep coming.
                    TimeSpan wait = Delay(step++);
                    if (bindFailure is not null) {
                        Problem(bindFailure,
                            $"{name}: cannot listen on port {wantedPort}: {bindFailure}; trying again in {wait.TotalSeconds} s, then less often");
                    }
                    await Task.Delay(wait, stop).ConfigureAwait(false);
                    // Read before TryBind overwrites bindFailure, so the recovery line follows
                    // only a failed bind, not a rebuild.
                    bool wasFailing = bindFailure is not null;
                    socket = TryBind(address, wantedPort, out bindFailure);
                    if (socket is not null && wasFailing) {
                        Worked();
                        Log?.Invoke($"{name}: listening on port {wantedPort} again");
                    }
                    continue;
                }
                var serving = Stopwatch.StartNew();
                try {
                    await serve(socket, stop).ConfigureAwait(false);
                } catch (Exception e) when (!stop.IsCancellationRequested) {
                    // A listener that served long enough counts as recovered, so the repeat count
                    // is reported and the next same failure is logged again.
                    if (serving.Elapsed >= HealthyAfter) {
                        Worked();
                    }
                    // Ordinary socket errors get just the message; anything else gets the full
                    // stack trace.
                    string detail = e is SocketException or ObjectDisposedException or IOException
                        ? e.Message
                        : e.ToString();
                    Problem(e.GetType().Name + ": " + e.Message,
                        $"{name}: listener on port {wantedPort} failed: {e.GetType().Name}: {detail}; building it again, less often while it keeps failing");
                } finally {
                    // The port and current socket are cleared before disposal, so readers never
                    // see a socket that is closed.
                    Volatile.Write(ref port, 0);
                    Volatile.Write(ref current, null);
                    socket.Dispose();
                    socket = null;
                }
                // A failure after a long healthy run restarts the backoff at 0.5 s instead of
                // continuing from the old step.
                if (serving.Elapsed >= HealthyAfter) {
                    step = 0;
                }
            }
        } catch (Exception) when (stop.IsCancellationRequested) {
        }
    }

    private void Problem(string key, string line) {
        // Keys leave out wantedPort and name, so equal messages compare equal on every retry.
        if (key == lastProblem) {
            repeats++;
            return;
        }
        SayRepeats();
        lastProblem = key;
        Log?.Invoke(line);
    }

    private void Worked() {
        SayRepeats();
        lastProblem = null;
    }

    private void SayRepeats() {
        if (repeats > 0) {
            Log?.Invoke($"{name}: that happened {repeats} more time{(repeats == 1 ? "" : "s")}");
        }
        repeats = 0;
    }

    private Socket? TryBind(IPAddress address, ushort wanted, out string? why) {
        why = null;
        Interlocked.Increment(ref starts);
        // An IPv6 any-address on a machine without IPv6 falls back to IPv4 any.
        if (address.Equals(IPAddress.IPv6Any) && !Socket.OSSupportsIPv6) {
            address = IPAddress.Any;
        }
        var socket = new Socket(address.AddressFamily, type,
            type == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp);
        try {
            if (address.Equals(IPAddress.IPv6Any)) {
                // Dual mode lets the one IPv6 any-address socket accept IPv4 clients as well.
                socket.DualMode = true;
            }
            socket.Bind(new IPEndPoint(address, wanted));
            if (type == SocketType.Stream) {
                socket.Listen(128);
            }
            Volatile.Write(ref current, socket);
            // Read back from the socket because a requested port of 0 is given a real port by the
            // system.
            Volatile.Write(ref port, ((IPEndPoint)socket.LocalEndPoint!).Port);
            return socket;
        } catch (SocketException e) {
            why = e.Message;
            socket.Dispose();
            return null;
        }
    }
}
