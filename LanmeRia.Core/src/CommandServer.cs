/*
 * Serves one JSON request per TCP connection: ServeAsync reads an HTTP head of up to MaxHeadBytes,
 * and a body only for POST /plan, then answers and closes. Answer handles /pair and /prove before
 * any identity check, and every other route needs desk.Identify to yield a device id. Route and
 * RouteBody dispatch on the path with its query stripped; CableServices.Request calls Route
 * directly, so cable requests skip the token and pairing checks. Each reply carries Content-Length
 * and Connection: close, then the send side is shut and incoming bytes are drained for up to
 * CloseAfterReply.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using LanmeRia.Wire;

namespace LanmeRia.Core;

public sealed class CommandServer : IAsyncDisposable
{
    /// <summary>
    /// The head buffer is allocated at this size, and the same limit is handed to the parser.
    /// </summary>
    public const int MaxHeadBytes = 8 * 1024;
    /// <summary>
    /// A larger Content-Length on POST /plan is answered with 400 before any body byte is read.
    /// </summary>
    public const int MaxPlanBytes = 32 * 1024;

    const string NotPaired = """{"ok":false,"error":"not paired"}""";
    const string BadRequest = """{"ok":false,"error":"bad request"}""";

    readonly PairingDesk desk;
    readonly IHostIdentity identity;
    readonly Func<AudioCounters> audio;
    readonly ICommandSink sink;

    public IPAddress ListenAddress { get; init; } = IPAddress.IPv6Any;
    public Func<int> Seats { get; init; } = () => 1;
    public Func<string, bool> CameraOff { get; init; } = _ => false;
    public Func<string, string> GuestFields { get; init; } = _ => "";

    public Func<MicView> Mics { get; init; } = () => MicView.Empty;

    internal Func<IPEndPoint, string> RemoteIp { get; set; } = Net.IpOf;


    public Action<string>? GuestReady { get; init; }
    public PlanDesk? Plans { get; init; }

    /// <inheritdoc cref="ListenerLoop.Log"/>
    public Action<string>? Log
    {
        get => Listener.Log;
        init => Listener.Log = value;
    }

    public ushort Port => Listener.Port;
    /// <summary>
    /// One budget for the whole exchange: reading, answering and the linger after the reply.
    /// </summary>
    internal TimeSpan ConnectionLifetime { get; set; } = TimeSpan.FromSeconds(8);
    internal ListenerLoop Listener { get; }

    public CommandServer(PairingDesk desk, IHostIdentity identity, Func<AudioCounters> audio, ICommandSink sink)
    {
        this.desk = desk;
        this.identity = identity;
        this.audio = audio;
        this.sink = sink;
        Listener = ListenerLoop.Tcp("commands", ServeAsync);
    }

    public Task StartAsync(ushort port, CancellationToken cancel) => Listener.StartAsync(ListenAddress, port, cancel);
    public ValueTask DisposeAsync() => Listener.DisposeAsync();

    async Task ServeAsync(Socket socket, CancellationToken stop)
    {
        // Linked to the listener's token, so stopping the server also ends connections still in
        // progress.
        using var life = CancellationTokenSource.CreateLinkedTokenSource(stop);
        life.CancelAfter(ConnectionLifetime);
        try
        {
            var buffer = new byte[MaxHeadBytes];
            var filled = 0;
            HttpHead head;
            int headLength;
            while (true)
            {
                // Reads into the unfilled tail of the buffer; a read of 0 means the peer closed
                // before a full head, and the request is dropped without a reply.
                var n = await socket.ReceiveAsync(buffer.AsMemory(filled), SocketFlags.None, life.Token).ConfigureAwait(false);
                if (n == 0)
                {
                    return;
                }
                filled += n;
                // The parser rescans every byte received so far. NeedMore keeps reading, Head ends
                // the loop, and any other verdict gets a 400.
                var verdict = HttpHead.TryParse(buffer.AsSpan(0, filled), out head, out headLength, MaxHeadBytes);
                if (verdict == HttpHeadResult.NeedMore)
                {
                    continue;
                }
                if (verdict != HttpHeadResult.Head)
                {
                    await RespondAsync(socket, 400, BadRequest, life.Token).ConfigureAwait(false);
                    return;
                }
                break;
            }
            var body = ReadOnlyMemory<byte>.Empty;
            // Only POST /plan reads a body; any Content-Length on other requests is ignored, and a
            // size of 0 leaves the body empty.
            if (head.Method == "POST" && head.Route == "/plan" && head.ContentLength is { } size and > 0)
            {
                if (size > MaxPlanBytes)
                {
                    await RespondAsync(socket, 400, BadRequest, life.Token).ConfigureAwait(false);
                    return;
                }
                var plan = new byte[size];
                // Bytes that arrived with the head count toward the body, capped at its size.
                // Example: filled 300, headLength 200, size 50 gives have = 50, and the extra 50
                // bytes are not copied.
                var have = (int)Math.Min(filled - headLength, size);
                buffer.AsSpan(headLength, have).CopyTo(plan);
                while (have < plan.Length)
                {
                    // If the peer closes before the declared size has arrived, the connection ends
                    // without a reply.
                    var n = await socket.ReceiveAsync(plan.AsMemory(have), SocketFlags.None, life.Token).ConfigureAwait(false);
                    if (n == 0)
                    {
                        return;
                    }
                    have += n;
                }
                body = plan;
            }
            var (status, answer) = Answer(head, socket, body);
            await RespondAsync(socket, status, answer, life.Token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is OperationCanceledException or SocketException or ObjectDisposedException)
        {
        }
        catch (Exception error)
        {
            // Cancellation, socket and disposal errors count as normal ends and are swallowed;
            // anything else is logged.
            Log?.Invoke($"commands: request failed: {error}");
        }
        finally
        {
            // Runs on every path, so each accepted socket is released exactly here.
            socket.Dispose();
        }
    }

    (int Status, string Body) Answer(HttpHead head, Socket socket, ReadOnlyMemory<byte> body)
    {
        var route = head.Route;
        // Handled before Identify, so callers without a token can reach it. A missing phone id
        // becomes a new uppercase GUID, and a missing name becomes "Phone".
        if (head.Method == "POST" && route == "/pair")
        {
            var reply = desk.TryPair(head.Field(Headers.Code), head.Field(Headers.PhoneId) ?? Guid.NewGuid().ToString("D").ToUpperInvariant(), head.Field(Headers.PhoneName) ?? "Phone");
            return (reply.Status, Encoding.UTF8.GetString(reply.Body()));
        }
        if (head.Method == "GET" && route == "/prove")
        {
            // Prove receives the local address that the phone reached; a null proof becomes a 401.
            var local = socket.LocalEndPoint is IPEndPoint point ? Net.IpOf(point) : "";
            var reply = desk.Prove(head.Field(Headers.PhoneId), head.Field(Headers.Nonce), local, identity.Name);
            return reply is { } proof ? (200, Encoding.UTF8.GetString(proof.Body())) : (401, NotPaired);
        }
        var token = head.Field(Headers.Token);
        // The caller is identified from its remote IP, token and device header, and a null result
        // refuses every route below.
        var paired = desk.Identify(RemoteIp((IPEndPoint)socket.RemoteEndPoint!), token, head.Field(Headers.Device));
        if (paired is null)
        {
            return (401, NotPaired);
        }
        // Reports success even when no token header was sent, in which case nothing is unpaired.
        if (head.Method == "POST" && route == "/unpair")
        {
            if (token is not null)
            {
                desk.Unpair(token);
            }
            return (200, """{"ok":true}""");
        }
        if (token is not null)
        {
            desk.Heard(token);
        }
        // The identified device id becomes PhoneId for dispatch and for the sink's per-device mic
        // calls.
        var routed = Route(new CommandRequest(head.Method, head.Path, paired, body));
        return (routed.Status, routed.Body);
    }

    internal CommandReply Route(CommandRequest request)
    {
        // The guest-ready mark is checked on any path before dispatch; requests with no phone id
        // never raise GuestReady.
        if (request.PhoneId is { } phone && GuestReadyMark.IsGuestReady(request.Path))
        {
            GuestReady?.Invoke(phone);
        }
        // The status is always 200; failures are reported only inside the JSON body.
        return new(200, RouteBody(request));
    }

    string RouteBody(CommandRequest request)
    {
        var path = request.Path;
        var marker = path.IndexOf('?', StringComparison.Ordinal);
        // Matches on the path without its query, so "/ping?x=1" is answered as /ping. Unknown
        // paths and GET /plan fall through to "not found".
        switch (marker < 0 ? path : path[..marker])
        {
            case "/ping":
                return """{"ok":true,"app":"lanmeria"}""";
            case "/mount/next":
                sink.NextMount();
                // Only true when a device is known, more than one seat exists and CameraOff holds
                // for that device.
                var two = request.PhoneId is not null && Seats() > 1 && CameraOff(request.PhoneId);
                return MountNext.Body(sink.LaunchId, two, request.PhoneId is not null ? GuestFields(request.PhoneId) : "");
            case "/audio/stats":
                return AudioStats();
            case "/audio/delay":
                var query = marker < 0 ? "" : path[(marker + 1)..];
                // Splits the query on '=' and takes the last piece. "ms=250" gives 250, "ms" alone
                // fails to parse and gives 120, and no query at all also gives 120.
                var ms = query.Split('=', StringSplitOptions.RemoveEmptyEntries);
                var parsed = ms.Length == 0 ? 120.0 : ParseDouble(ms[^1]) ?? 120.0;
                // ParseDouble turns nan and inf words into NaN, which is refused here. Finite
                // values are clamped to 0..500, so 900 is stored as 500.
                if (!double.IsFinite(parsed))
                {
                    return """{"ok":false,"error":"bad ms"}""";
                }
                var value = Math.Clamp(parsed, 0.0, 500.0);
                sink.AudioDelayMs = (int)Math.Round(value);
                return "{\"ok\":true,\"delay\":" + SwiftDouble(value) + "}";
            case "/mic/on":
                sink.MicOn(request.PhoneId);
                return "{\"ok\":true,\"session\":true}";
            case "/mic/off":
                sink.MicOff(request.PhoneId);
                return "{\"ok\":true,\"session\":false}";
            case "/plan":
                if (request.Method == "POST")
                {
                    // A non-empty body is used as the plan; otherwise the jws query value is used.
                    // Without a PlanDesk or a phone id the answer is {"ok":false}.
                    return Plans is { } desk && request.PhoneId is { } who
                        ? desk.Post(who, request.Body.IsEmpty ? PlanDesk.QueryValue("jws", path) ?? "" : Encoding.UTF8.GetString(request.Body.Span))
                        : """{"ok":false}""";
                }
                break;
        }
        return """{"ok":false,"error":"not found"}""";
    }

    string AudioStats()
    {
        var counters = audio();
        var mics = Mics();
        using var stream = new MemoryStream();
        // The writer is disposed, and so flushed, before the stream is read; reading it inside
        // this block could miss buffered output.
        using (var json = new Utf8JsonWriter(stream))
        {
            json.WriteStartObject();
            json.WriteNumber("packets", counters.Packets);
            json.WriteNumber("delay", sink.AudioDelayMs);
            json.WriteNumber("conns", counters.Conns);
            json.WriteString("sender", counters.Sender);
            json.WriteNumber("seq", counters.Seq);
            json.WriteNumber("dropped", counters.Dropped);
            json.WriteNumber("stale", counters.Stale);
            json.WriteNumber("refused", counters.Refused);
            json.WriteNumber("full", counters.Full);
            json.WriteNumber("pkt_bytes", counters.PktBytes);
            json.WriteNumber("pkt_min", counters.PktMin);
            json.WriteNumber("pkt_max", counters.PktMax);
            json.WriteNumber("pkts_per_sec", counters.PktsPerSec);
            // Packets per second times half of PktBytes, with integer halving. Example: 50 × (962
            // / 2 = 481) = 24050.
            json.WriteNumber("rate_in", counters.PktsPerSec * (counters.PktBytes / 2));
            json.WriteBoolean("mixing", mics.Mixing);
            json.WriteStartArray("devices");
            foreach (var device in mics.Devices)
            {
                json.WriteStartObject();
                json.WriteString("id", device.Id);
                // Rounds half away from zero, so -12.5 is reported as -13.
                json.WriteNumber("level_db", (int)Math.Round(device.LevelDb, MidpointRounding.AwayFromZero));
                json.WriteBoolean("on", device.On);
                json.WriteNumber("delay_ms", device.DelayMs);
                json.WriteBoolean("auto", device.Auto);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    static double? ParseDouble(string text)
    {
        // TrimStart strips every leading sign, and the length check allows at most one. "-inf" and
        // "+NaN" give NaN, while "--inf" falls through to TryParse, fails and gives null.
        var body = text.TrimStart('+', '-').ToLowerInvariant();
        if ((body == "nan" || body == "inf" || body == "infinity") && text.Length - body.Length <= 1)
        {
            return double.NaN;
        }
        // Allows a sign, a decimal point and an exponent but no whitespace or separators, so "1e2"
        // gives 100 and " 5" gives null.
        return double.TryParse(text, FiniteFormat, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    static System.Globalization.NumberStyles FiniteFormat
        => System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowExponent;

    static string SwiftDouble(double value)
    {
        // Round-trip text with a lowercase exponent; integral values gain ".0", so 120 becomes
        // "120.0" and 1E-05 becomes "1e-05".
        var text = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture).Replace('E', 'e');
        if (!text.Contains('.', StringComparison.Ordinal) && !text.Contains('e', StringComparison.Ordinal))
        {
            return text + ".0";
        }
        return text;
    }

    static async Task RespondAsync(Socket socket, int status, string body, CancellationToken life)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        var head = $"HTTP/1.1 {status} {Reason(status)}\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
        byte[] packet = [..Encoding.ASCII.GetBytes(head), ..bytes];
        await socket.SendAsync(packet, SocketFlags.None, life).ConfigureAwait(false);
        // After the reply, the send side is shut and incoming bytes are read and discarded until
        // the peer closes or CloseAfterReply passes. Only the linger timeout is swallowed here;
        // the connection's own cancellation reaches ServeAsync.
        socket.Shutdown(SocketShutdown.Send);
        using var linger = CancellationTokenSource.CreateLinkedTokenSource(life);
        linger.CancelAfter(CloseAfterReply);
        var sink = new byte[1024];
        try
        {
            while (await socket.ReceiveAsync(sink.AsMemory(), SocketFlags.None, linger.Token).ConfigureAwait(false) > 0) { }
        }
        catch (OperationCanceledException) when (!life.IsCancellationRequested) { }
    }

    /// <summary>
    /// Codes not listed here get the reason text "Error".
    /// </summary>
    static string Reason(int status) => status switch
    {
        200 => "OK",
        400 => "Bad Request",
        401 => "Unauthorized",
        403 => "Forbidden",
        409 => "Conflict",
        429 => "Too Many Requests",
        _ => "Error",
    };

    public static readonly TimeSpan CloseAfterReply = TimeSpan.FromSeconds(1.2);
}

/// <summary>
/// One received frame with its JPEG and text fields, whether it came over the cable, its arrival
/// ticks and its device, which defaults to empty.
/// </summary>
public sealed record ReceivedFrame(
    ReadOnlyMemory<byte> Jpeg,
    string Mount,
    string Thermal,
    string Pressure,
    bool ViaCable,
    long ArrivalTicks,
    string Device = "");
