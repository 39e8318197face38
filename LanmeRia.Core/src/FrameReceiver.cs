/*
 * Receives JPEG frames over HTTP/1.1 on a TCP listener and through a direct cable call, admits
 * each sender, counts every outcome and raises Frame for each accepted frame. A sender is admitted
 * through the single sender lock when Seats returns 1 or less, or through the seat book when it
 * returns more. ServeAsync wraps each accepted socket in a Connection, which loops: read a head,
 * identify the device, check the request, admit, read the body, admit again, then reply;
 * keep-alive lets one connection carry several frames. Counters are an immutable record replaced
 * under gate, and Settle runs under that gate before each admission so a drop from several seats
 * to one clears the seat book.
 */
using System.Buffers;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO.Pipelines;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LanmeRia.Wire;

namespace LanmeRia.Core;

/// <summary>The frame endpoint, with its seat book and the cable door. One accepted
/// connection is read directly and handled sequentially. Its bounds come from
/// <see cref="ReceiverLimits"/>: head and body sizes, idle time, and each sender's claim.</summary>
public sealed class FrameReceiver : IAsyncDisposable
{
    /// <summary>The device key a cable frame carries when no other key is given.</summary>
    public const string CableSender = "cable";

    /// <summary>
    /// Buffer size of each connection's pipe reader; the reader also asks for at least 4096 bytes
    /// per read.
    /// </summary>
    private const int ReadSize = 64 * 1024;

    private readonly PairingDesk desk;
    private readonly SenderLock senderLock;
    private readonly ReceiverLimits limits;
    private readonly SenderSeats seats;
    /// <summary>
    /// Guards counters and lastCapacity, and is held around the seat book's Seize, Admit, Seated
    /// and Reset calls made from this class.
    /// </summary>
    private readonly Lock gate = new();
    /// <summary>
    /// Replaced whole by Count with a `with` copy, so Snapshot always sees one consistent record.
    /// </summary>
    private ReceiverCounters counters = new();
    /// <summary>
    /// Starts at 1 so the first Settle never resets; only a step from above 1 to 1 or less resets,
    /// e.g. 3 then 1 resets, 1 then 1 does not.
    /// </summary>
    private int lastCapacity = 1;

    public FrameReceiver(PairingDesk desk, SenderLock senderLock, ReceiverLimits limits)
    {
        this.desk = desk;
        this.senderLock = senderLock;
        this.limits = limits;
        seats = new SenderSeats(limits.SenderIdle);
        // Each socket the listener accepts is handed to ServeAsync.
        Listener = ListenerLoop.Tcp("frames", ServeAsync);
    }

    public IPAddress ListenAddress { get; init; } = IPAddress.IPv6Any;

    /// <summary>How many phones may stream at once, read on every admission. At 1 a single
    /// sender holds the lock; lowering to 1 drops every seat.</summary>
    public Func<int> Seats { get; init; } = () => 1;

    /// <summary>Whose plan pays for a seat.</summary>
    public Func<IReadOnlySet<string>> Subscribers { get; init; } =
        () => FrozenSet<string>.Empty;

    /// <summary>Signed-in non-subscribers.</summary>
    public Func<IReadOnlySet<string>> Guests { get; init; } =
        () => FrozenSet<string>.Empty;

    /// <summary>Extra headers for an admitted /frame reply while more than one seat is
    /// open, per device.</summary>
    public Func<string, IReadOnlyList<(string Name, string Value)>> ReplyHeaders { get; init; } =
        _ => [];

    /// <summary>Raised for each accepted frame; a handler's exception is logged.</summary>
    public event Action<ReceivedFrame>? Frame;

    public Action<string>? Log
    {
        get => Listener.Log;
        init => Listener.Log = value;
    }

    /// <summary>The endpoint's bound port once <see cref="StartAsync"/> has listened.</summary>
    public ushort Port => Listener.Port;

    /// <summary>
    /// Turns the remote endpoint into the string that keys the sender lock for network frames.
    /// </summary>
    internal Func<IPEndPoint, string> RemoteIp { get; set; } = Net.IpOf;
    internal ListenerLoop Listener { get; }

    public Task StartAsync(ushort port, CancellationToken cancel) =>
        Listener.StartAsync(ListenAddress, port, cancel);

    /// <summary>Accepts one cable JPEG under the shared cable key and returns the HTTP
    /// status for it.</summary>
    public int AcceptCable(ReadOnlyMemory<byte> jpeg, string? mount, string? thermal,
        string? pressure) => AcceptCable(jpeg, mount, thermal, pressure, CableSender);

    /// <summary>Accepts one cable JPEG for a device: with several seats it takes a seat for
    /// the device, otherwise it seizes the sender lock. Returns the HTTP status.</summary>
    public int AcceptCable(ReadOnlyMemory<byte> jpeg, string? mount, string? thermal,
        string? pressure, string phoneId)
    {
        // Checked before the empty case, so an oversize body is always counted and answered 413.
        if (jpeg.Length > limits.MaxBodyBytes)
        {
            Count(c => c with { RejectedOversize = c.RejectedOversize + 1 });
            return 413;
        }
        // An empty JPEG gets 200 without taking a seat or the lock, counting, or raising Frame.
        if (jpeg.IsEmpty) return 200;
        var now = HostClock.Now;
        // Read once, so the seat-or-lock choice and Settle use the same capacity.
        var seats = Seats();
        if (seats > 1)
        {
            // Even a cable frame can be refused a seat; TakeSeat counts the refusal and the caller
            // gets 409.
            if (!TakeSeat(phoneId, cable: true, seats, now)) return 409;
        }
        else
        {
            // Settle first so a drop to one seat clears the seats; the lock is then seized under
            // the shared CableSender key whatever phoneId is.
            lock (gate) Settle(seats);
            senderLock.Seize(CableSender, now, limits.CableIdle);
        }
        var arrival = Stopwatch.GetTimestamp();
        // Mount goes through KnownMount and the two readings through CableField, so unknown values
        // become null.
        var frame = new ReceivedFrame(jpeg, HttpHead.KnownMount(mount), CableField(thermal),
            CableField(pressure), true, arrival, phoneId);
        // One Count call updates the totals and the per-device entry in a single gate hold; null
        // mount or readings keep the previous values.
        Count(c => Received(c with
        {
            LastReceiptTicks = arrival,
            Frames = c.Frames + 1,
            LatestBytes = jpeg.Length,
            LastMount = frame.Mount ?? c.LastMount,
            Thermal = frame.Thermal ?? c.Thermal,
            Pressure = frame.Pressure ?? c.Pressure,
        }, phoneId, jpeg.Length, arrival));
        // Raised after the counters are updated and outside the gate.
        Raise(frame);
        return 200;
    }

    /// <summary>The device keys seated for stream now.</summary>
    public IReadOnlyList<string> SeatedDevices()
    {
        // Read outside the gate; Settle then applies it, so a drop to one seat also clears what
        // this lists.
        var seats = Seats();
        lock (gate)
        {
            Settle(seats);
            return this.seats.Seated(HostClock.Now);
        }
    }

    /// <summary>
    /// Keeps only non-empty strings of ASCII letters, digits, '-' and '_': "warm" is kept, "warm!"
    /// and "" become null.
    /// </summary>
    static string? CableField(string? value) =>
        !string.IsNullOrEmpty(value) && value.All(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '_') ? value : null;

    public ReceiverCounters Snapshot()
    {
        // The holder is read before taking the gate, so the sender lock is not called under it.
        var holder = senderLock.Holder(HostClock.Now);
        lock (gate) return counters with { ListenerStarts = Listener.Starts, Holder = holder };
    }

    public ValueTask DisposeAsync() => Listener.DisposeAsync();

    private void Count(Func<ReceiverCounters, ReceiverCounters> change)
    {
        lock (gate) counters = change(counters);
    }

    // Caller holds the gate. Lowering to a single seat drops every seat.
    private void Settle(int capacity)
    {
        // Only a step down from several seats resets; capacity 0 counts as one seat here.
        if (capacity <= 1 && lastCapacity > 1) seats.Reset();
        lastCapacity = capacity;
    }

    private bool TakeSeat(string device, bool cable, int capacity, TimeSpan now)
    {
        // Both delegates run before the gate is taken.
        var subscribers = Subscribers();
        var guests = Guests();
        lock (gate)
        {
            Settle(capacity);
            // Cable frames seize a seat with the cable idle time; network frames ask the seat book
            // to admit them.
            var ok = cable
                ? seats.Seize(device, capacity, now, limits.CableIdle, subscribers, guests)
                : seats.Admit(device, capacity, now, subscribers, guests);
            // A refusal is counted in the same gate hold that decided it.
            if (!ok) counters = Refused(counters, device);
            return ok;
        }
    }

    /// <summary>
    /// Bumps the total RejectedLocked and the device's own Refused count.
    /// </summary>
    static ReceiverCounters Refused(ReceiverCounters c, string device) =>
        ForDevice(c with { RejectedLocked = c.RejectedLocked + 1 }, device,
            d => d with { Refused = d.Refused + 1 });

    static ReceiverCounters Received(ReceiverCounters c, string device, int bytes, long arrival) =>
        ForDevice(c, device, d => d with
        {
            Frames = d.Frames + 1,
            LatestBytes = bytes,
            LastReceiptTicks = arrival,
        });

    /// <summary>
    /// Reuses Devices if it is already an ImmutableDictionary, else converts it; SetItem returns a
    /// new dictionary, so earlier snapshots keep their values, and an unknown device starts from a
    /// fresh DeviceCounters.
    /// </summary>
    static ReceiverCounters ForDevice(ReceiverCounters c, string device,
        Func<DeviceCounters, DeviceCounters> change)
    {
        var devices = c.Devices as ImmutableDictionary<string, DeviceCounters>
            ?? c.Devices.ToImmutableDictionary();
        return c with
        {
            Devices = devices.SetItem(device,
                change(devices.TryGetValue(device, out var d) ? d : new DeviceCounters())),
        };
    }

    // One accepted connection is handled sequentially: bounded read-ahead, direct header
    // parsing, direct body reads (or a bounded drain of a rejected body), then the reply.
    private async Task ServeAsync(Socket socket, CancellationToken stop)
    {
        string ip;
        try
        {
            // A SocketException here disposes the socket and ends without a reply or a count.
            ip = RemoteIp((IPEndPoint)socket.RemoteEndPoint!);
            socket.NoDelay = true;
        }
        catch (SocketException)
        {
            socket.Dispose();
            return;
        }
        // The Connection's stream owns the socket, so completing its reader closes the socket.
        var connection = new Connection(this, socket, ip, stop);
        await connection.ServeAsync().ConfigureAwait(false);
    }

    void Raise(ReceivedFrame frame)
    {
        try
        {
            // Handlers run synchronously on the request's thread; a throw is logged and the frame
            // is still answered 200.
            Frame?.Invoke(frame);
        }
        catch (Exception e)
        {
            Log?.Invoke($"frames: a Frame handler threw: {e}");
        }
    }

    private enum Phase { Waiting, Head, Body, Draining, Replying }

    private sealed class Connection
    {
        private readonly FrameReceiver receiver;
        private readonly Socket socket;
        private readonly string ip;
        private readonly CancellationToken stop;
        /// <summary>
        /// Linked to stop and re-armed before every read and send, so it bounds each wait, not the
        /// whole request; a cancel not caused by stop counts as an idle drop.
        /// </summary>
        private readonly CancellationTokenSource idle;
        private readonly PipeReader reader;
        private Phase phase;

        public Connection(FrameReceiver receiver, Socket socket, string ip,
            CancellationToken stop)
        {
            this.receiver = receiver;
            this.socket = socket;
            this.ip = ip;
            this.stop = stop;
            idle = CancellationTokenSource.CreateLinkedTokenSource(stop);
            // The reader owns the NetworkStream, which owns the socket; CompleteAsync in
            // ServeAsync closes both.
            reader = PipeReader.Create(new NetworkStream(socket, ownsSocket: true),
                new StreamPipeReaderOptions(pool: null, bufferSize: ReadSize,
                    minimumReadSize: 4096, leaveOpen: false, useZeroByteReads: false));
            phase = Phase.Head;
        }

        private ReceiverLimits Limits => receiver.limits;

        public async Task ServeAsync()
        {
            try
            {
                // One request per pass; the loop ends when no head arrives or HandleAsync asks to
                // close.
                while (true)
                {
                    try
                    {
                        var head = await ReadHeadAsync().ConfigureAwait(false);
                        if (head is null || !await HandleAsync(head).ConfigureAwait(false))
                            return;
                    }
                    catch (OperationCanceledException) when (stop.IsCancellationRequested)
                    {
                        // Shutdown ends the connection quietly, without a count.
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        // Any other cancellation came from the idle timer.
                        receiver.Count(c => c with { IdleDrops = c.IdleDrops + 1 });
                        return;
                    }
                    catch (Exception)
                    {
                        // Every other failure, including a failed send, is counted as a truncated
                        // body.
                        receiver.Count(c => c with { TruncatedBodies = c.TruncatedBodies + 1 });
                        return;
                    }
                    finally
                    {
                        // Disarms the timer after each request; the next read arms it again.
                        idle.CancelAfter(Timeout.InfiniteTimeSpan);
                    }
                }
            }
            finally
            {
                // Completing the reader closes the stream and socket; the linked source is
                // disposed after.
                await reader.CompleteAsync().ConfigureAwait(false);
                idle.Dispose();
            }
        }

        private async Task<HttpHead?> ReadHeadAsync()
        {
            while (true)
            {
                // Each read re-arms the idle timer, so Idle limits each wait for more head bytes.
                var read = await ReadAsync().ConfigureAwait(false);
                var buffer = read.Buffer;
                if (!buffer.IsEmpty) phase = Phase.Head;
                var result = Parse(buffer, out var head, out var headLength);
                if (result == HttpHeadResult.Head)
                {
                    // Consumes exactly the head, so body bytes already buffered stay in the pipe
                    // for ReadBodyAsync.
                    reader.AdvanceTo(buffer.GetPosition(headLength));
                    return head;
                }
                if (result is HttpHeadResult.Malformed or HttpHeadResult.TooLarge)
                {
                    // A bad or oversized head consumes the whole buffer and gets 400 or 431 with
                    // close.
                    reader.AdvanceTo(buffer.End);
                    receiver.Count(c => c with { RejectedMalformed = c.RejectedMalformed + 1 });
                    await ReplyAsync(result == HttpHeadResult.TooLarge ? 431 : 400,
                        keepAlive: false).ConfigureAwait(false);
                    return null;
                }
                // Marks all bytes examined but none consumed, so the next read waits for new data
                // instead of returning the same bytes.
                reader.AdvanceTo(buffer.Start, buffer.End);
                // The peer closed before a full head: the connection ends without a reply.
                if (read.IsCompleted) return null;
            }
        }

        private HttpHeadResult Parse(ReadOnlySequence<byte> buffer, out HttpHead? head,
            out int headLength)
        {
            // At most MaxHeadBytes bytes are passed to the parser, so a long request never copies
            // more than that.
            var length = (int)Math.Min(buffer.Length, Limits.MaxHeadBytes);
            // A single segment is parsed in place; otherwise the prefix is copied into a pooled
            // array, sliced to length because Rent can return a larger one.
            if (buffer.IsSingleSegment)
                return HttpHead.TryParse(buffer.FirstSpan[..length], out head, out headLength,
                    Limits.MaxHeadBytes);
            var bytes = ArrayPool<byte>.Shared.Rent(length);
            try
            {
                buffer.Slice(0, length).CopyTo(bytes);
                return HttpHead.TryParse(bytes.AsSpan(0, length), out head, out headLength,
                    Limits.MaxHeadBytes);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(bytes);
            }
        }

        private async Task<bool> HandleAsync(HttpHead head)
        {
            // A null device means the token and device headers did not identify a paired device
            // from this address.
            var device = receiver.desk.Identify(ip, head.Field(Headers.Token),
                head.Field(Headers.Device));
            if (device is null)
            {
                receiver.Count(c => c with { RejectedUnpaired = c.RejectedUnpaired + 1 });
                // A missing Content-Length counts as 0, so nothing is drained.
                var announced = head.ContentLength ?? 0;
                await ReplyAsync(401, keepAlive: false).ConfigureAwait(false);
                // A body announced above MaxBodyBytes is not drained; the connection closes with
                // it unread.
                if (announced <= Limits.MaxBodyBytes)
                    await DrainAsync(announced).ConfigureAwait(false);
                return false;
            }
            // Checked after identification, so an unpaired caller gets 401 on any route.
            if (head.Method != "POST" || head.Route != "/frame")
            {
                await ReplyAsync(404, keepAlive: false).ConfigureAwait(false);
                return false;
            }
            long length;
            // A body without Content-Length is refused with 411.
            if (head.ContentLength is { } announcedLength) length = announcedLength;
            else
            {
                receiver.Count(c => c with { RejectedMalformed = c.RejectedMalformed + 1 });
                await ReplyAsync(411, keepAlive: false).ConfigureAwait(false);
                return false;
            }
            if (length > Limits.MaxBodyBytes)
            {
                receiver.Count(c => c with { RejectedOversize = c.RejectedOversize + 1 });
                await ReplyAsync(413, keepAlive: false).ConfigureAwait(false);
                return false;
            }
            if (length == 0)
            {
                // A zero-length frame gets 200 and close without admission, counting or Frame.
                await ReplyOkAsync(keepAlive: false).ConfigureAwait(false);
                return false;
            }
            // Treated as cable only when the desk admits loopback and the head marks itself as
            // cable for this address.
            var cable = receiver.desk.AdmitLoopback && head.IsCable(ip);
            // Admission before the body is read; a refused sender gets 409 and its body is drained
            // before closing.
            if (!Admit(cable, device, out var seats))
            {
                await ReplyAsync(409, keepAlive: false).ConfigureAwait(false);
                await DrainAsync(length).ConfigureAwait(false);
                return false;
            }
            phase = Phase.Body;
            var keepAlive = false;
            // The pooled array goes back in the finally, right after Raise returns, so a Frame
            // handler must copy the bytes it keeps.
            var body = ArrayPool<byte>.Shared.Rent((int)length);
            try
            {
                // The peer ended mid-body: counted, and closed without a reply.
                if (!await ReadBodyAsync(body.AsMemory(0, (int)length)).ConfigureAwait(false))
                {
                    receiver.Count(c => c with { TruncatedBodies = c.TruncatedBodies + 1 });
                    return false;
                }
                phase = Phase.Replying;
                // Admitted again after the body, since the read may outlast the claim; a refusal
                // gets 409 and the body is discarded.
                if (!Admit(cable, device, out seats))
                {
                    await ReplyAsync(409, keepAlive: false).ConfigureAwait(false);
                    return false;
                }
                var arrival = Stopwatch.GetTimestamp();
                // Refreshes the claim: a seat is keyed by device, the sender lock by address.
                if (seats > 1) receiver.seats.Touch(device, HostClock.Now);
                else receiver.senderLock.Touch(ip, HostClock.Now);
                receiver.Count(c => FrameReceiver.Received(c with
                {
                    LastReceiptTicks = arrival,
                    Frames = c.Frames + 1,
                    LatestBytes = (int)length,
                    LastMount = head.Mount ?? c.LastMount,
                    Thermal = head.Thermal ?? c.Thermal,
                    Pressure = head.Pressure ?? c.Pressure,
                }, device, (int)length, arrival));
                // Only a fully accepted frame may keep the connection open; every other reply
                // closes.
                keepAlive = KeepsAlive(head);
                // Extra reply headers are added only while more than one seat is open.
                await ReplyOkAsync(keepAlive,
                    seats > 1 ? receiver.ReplyHeaders(device) : null).ConfigureAwait(false);
                // Disarmed while handlers run so a slow handler is not taken as idleness, then
                // re-armed.
                idle.CancelAfter(Timeout.InfiniteTimeSpan);
                receiver.Raise(new ReceivedFrame(body.AsMemory(0, (int)length), head.Mount,
                    head.Thermal, head.Pressure, cable, arrival, device));
                idle.CancelAfter(Limits.Idle);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(body);
            }
            return keepAlive;
        }

        private static bool KeepsAlive(HttpHead head) => head.KeepAlive;

        /// <summary>
        /// Above one seat the seat book decides; otherwise Settle runs and the sender lock is used,
        /// keyed by address: a cable request seizes it with the cable idle time and always
        /// succeeds, others may be refused and counted.
        /// </summary>
        private bool Admit(bool cable, string device, out int capacity)
        {
            var now = HostClock.Now;
            capacity = receiver.Seats();
            if (capacity > 1) return receiver.TakeSeat(device, cable, capacity, now);
            lock (receiver.gate) receiver.Settle(capacity);
            if (cable)
            {
                receiver.senderLock.Seize(ip, now, Limits.CableIdle);
                return true;
            }
            if (receiver.senderLock.Admit(ip, now)) return true;
            receiver.Count(c => Refused(c, device));
            return false;
        }

        /// <summary>
        /// Copies only the bytes it needs from each read, so bytes of a following request stay in
        /// the pipe; e.g. a 10000-byte body read as 4096, 4096 and 1808 of a larger buffer. Returns
        /// false if the peer ends first.
        /// </summary>
        private async Task<bool> ReadBodyAsync(Memory<byte> body)
        {
            var filled = 0;
            while (filled < body.Length)
            {
                var read = await ReadAsync().ConfigureAwait(false);
                var copied = (int)Math.Min(read.Buffer.Length, body.Length - filled);
                read.Buffer.Slice(0, copied).CopyTo(body.Span[filled..]);
                filled += copied;
                reader.AdvanceTo(read.Buffer.GetPosition(copied));
                if (filled < body.Length && read.IsCompleted) return false;
            }
            return true;
        }

        /// <summary>
        /// Discards up to remaining bytes and stops early when the peer finishes; the connection
        /// closes afterward either way.
        /// </summary>
        private async Task DrainAsync(long remaining)
        {
            phase = Phase.Draining;
            while (remaining > 0)
            {
                var read = await ReadAsync().ConfigureAwait(false);
                var copied = Math.Min(read.Buffer.Length, remaining);
                remaining -= copied;
                reader.AdvanceTo(read.Buffer.GetPosition(copied));
                if (read.IsCompleted) return;
            }
        }

        private ValueTask<ReadResult> ReadAsync()
        {
            // An expiry cancels the read with OperationCanceledException, which ServeAsync counts
            // as an idle drop.
            idle.CancelAfter(Limits.Idle);
            return reader.ReadAsync(idle.Token);
        }

        private Task ReplyOkAsync(bool keepAlive,
            IReadOnlyList<(string Name, string Value)>? extra = null) =>
            ReplyAsync(200, keepAlive, "ok"u8.ToArray(), extra);

        private async Task ReplyAsync(int status, bool keepAlive, byte[]? body = null,
            IReadOnlyList<(string Name, string Value)>? extra = null)
        {
            if (!keepAlive) phase = Phase.Replying;
            body ??= [];
            // Each extra pair becomes one "Name: Value" line; null or empty gives none.
            var extraHeaders = extra is not null && extra.Count > 0
                ? string.Concat(extra.Select(header => header.Name + ": " + header.Value +
                    "\r\n"))
                : "";
            // Content-Length comes from the body, and the Connection header says keep-alive or
            // close to match keepAlive.
            var head = $"HTTP/1.1 {status} {Reason(status)}\r\n" +
                $"Content-Type: text/plain\r\nContent-Length: {body.Length}\r\n" +
                $"Connection: {(keepAlive ? "keep-alive" : "close")}\r\n" +
                extraHeaders + "\r\n";
            // The send is bounded by the idle time too.
            idle.CancelAfter(Limits.Idle);
            var bytes = Encoding.ASCII.GetBytes(head);
            var response = new byte[bytes.Length + body.Length];
            bytes.CopyTo(response.AsMemory());
            body.CopyTo(response.AsMemory(bytes.Length));
            await socket.SendAsync(response, SocketFlags.None, idle.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Statuses not listed get the reason "Error".
        /// </summary>
        private static string Reason(int status) => status switch
        {
            200 => "OK",
            400 => "Bad Request",
            401 => "Unauthorized",
            404 => "Not Found",
            409 => "Conflict",
            411 => "Length Required",
            413 => "Content Too Large",
            431 => "Request Header Fields Too Large",
            _ => "Error",
        };
    }
}
