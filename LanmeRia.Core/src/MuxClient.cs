using System.Net;
using System.Net.Sockets;
using LanmeRia.Wire;

namespace LanmeRia.Core;

/// <summary>
/// Live iOS device mux over usbmuxd's wire protocol (<see cref="MuxProtocol"/>),
/// usually on <c>127.0.0.1:27015</c>, or at a UNIX socket path where usbmuxd
/// runs natively.
///
/// One <see cref="WatchAsync"/> lifetime holds a single <c>Listen</c> connection,
/// announcing USB devices as they attach and following removes until it drops;
/// every device announced on a dropped connection is then reported as removed,
/// and the connection is tried again. <see cref="ConnectAsync"/> carries a
/// device number straight into <c>Connect</c>.
/// </summary>
/// <param name="mux">Where the daemon listens.</param>
public sealed class MuxClient(EndPoint mux) : IMux
{
    private const uint ListenTag = 1, ConnectTag = 2;

    /// <summary>usbmuxd's rendezvous: <c>127.0.0.1:27015</c>.</summary>
    public static IPEndPoint AppleMobileDevice =>
        new(IPAddress.Loopback, Ports.Mux);

    /// <summary>Where <see cref="ConnectAsync"/> dials.</summary>
    public EndPoint EndPoint => mux;

    /// <summary>How long before trying again when the daemon is not (yet) there.</summary>
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>How long a Listen or Connect attempt may take -- a lazy daemon not
    /// answering is as good as a daemon that is not there.</summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>Progress lines -- the daemon showing up, going away, reconnecting.</summary>
    public Action<string>? Log { get; init; }

    /// <summary>Whether the last attempted Listen was accepted -- i.e. someone is
    /// running an Apple Mobile Device service at <see cref="EndPoint"/>. False until
    /// then, and again once the Listen connection is gone.</summary>
    public bool DaemonPresent => Volatile.Read(ref present) == 1;
    private int present;

    /// <inheritdoc />
    public async IAsyncEnumerable<MuxMessage> WatchAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancel)
    {
        string? heardFrom = null;
        var buffer = new byte[16 * 1024];

        while (!cancel.IsCancellationRequested)
        {
            IReadOnlyList<MuxMessage>? batch = null;
            // Tracked per connection, because a dropped connection removes every device announced
            // on it.
            var announced = new HashSet<int>();

            var (stream, reason) = await ListenAsync(cancel).ConfigureAwait(false);
            if (stream is not null)
            {
                await using var _ = stream.ConfigureAwait(false);
                var decoder = new MuxDecoder();
                do
                {
                    (batch, reason) = await ReadAsync(stream, decoder, buffer, cancel).ConfigureAwait(false);
                    if (batch is null)
                    {
                        break;
                    }
                    foreach (var message in batch)
                    {
                        if (message is MuxMessage.Result result)
                        {
                            if (result.Code == 0)
                            {
                                Volatile.Write(ref present, 1);
                                // Recovery is logged only after a failure was logged; the first
                                // successful Listen is silent.
                                if (heardFrom is not null)
                                    Log?.Invoke($"usbmux: listening at {mux}");
                                heardFrom = null;
                            }
                            else
                            {
                                // Setting the reason ends the read loop after the rest of this
                                // batch is handled, so the connection is dropped and retried.
                                reason = $"Listen answered Result {result.Code}";
                            }
                        }
                        else if (message is MuxMessage.Attached attached)
                        {
                            // Only USB devices are reported, and a repeated Attached for an id
                            // already announced is not reported again.
                            if (attached.Device.IsUsb && announced.Add(attached.Device.Id))
                            {
                                yield return attached;
                            }
                        }
                        else if (message is MuxMessage.Detached detached)
                        {
                            // A Detached is passed on only for a device this connection announced,
                            // so removes for non-USB or never-seen devices are dropped.
                            if (announced.Remove(detached.Id)) yield return detached;
                        }
                    }
                }
                while (reason is null);
            }

            // Cleared before the cancel check, so the flag is false even when watching stops.
            Volatile.Write(ref present, 0);
            // On cancellation no synthetic removes are produced; the enumeration just ends.
            if (cancel.IsCancellationRequested) break;

            // Dropping the connection removes every device announced on it.
            foreach (var id in announced.Order())
            {
                yield return new MuxMessage.Detached(id);
            }

            // A failure is logged once per distinct reason, so repeated identical failures during
            // retries stay quiet.
            if (reason != heardFrom)
            {
                Log?.Invoke($"usbmux: not reachable at {mux} ({reason}); trying every {RetryDelay.TotalSeconds:0.#} s");
                heardFrom = reason;
            }

            // Cancelling during the wait ends the enumeration instead of throwing.
            try { await Task.Delay(RetryDelay, cancel).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <inheritdoc />
    public async Task<Stream> ConnectAsync(int deviceId, ushort port, CancellationToken cancel)
    {
        // One timeout covers the socket connect, the Connect packet and waiting for its answer.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(ConnectTimeout);

        Socket socket;
        try { socket = await OpenAsync(timeout.Token).ConfigureAwait(false); }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            // Only the caller's own cancellation escapes as OperationCanceledException; the
            // timeout firing is reported as NoDaemon.
            cancel.ThrowIfCancellationRequested();
            throw new MuxConnectException(MuxFailure.NoDaemon,
                $"usbmux at {mux}: {ex.Message}");
        }

        NetworkStream? session = new NetworkStream(socket, ownsSocket: true);
        try
        {
            await session.WriteAsync(MuxProtocol.ConnectPacket(ConnectTag, deviceId, port),
                timeout.Token).ConfigureAwait(false);

            // Header buffer; BodyLength reads the body size from these 16 bytes.
            var buffer = new byte[MuxProtocol.HeaderBytes];
            while (true)
            {
                await session.ReadExactlyAsync(buffer, timeout.Token).ConfigureAwait(false);
                var body = new byte[MuxDecoder.BodyLength(buffer)];
                await session.ReadExactlyAsync(body, timeout.Token).ConfigureAwait(false);
                // Packets other than a Result are skipped while waiting for the Connect answer.
                if (MuxDecoder.Message(body) is not MuxMessage.Result result) continue;
                if (result.Code != 0)
                    throw new MuxConnectException(MuxFailure.Refused,
                        $"usbmux: Connect to device {deviceId} port {port} answered Result " +
                        result.Code, result.Code);

                var relay = session;
                // Clearing this keeps the finally block from disposing the stream that is handed
                // to the caller.
                session = null;  // kept open from here on
                return relay;
            }
        }
        catch (MuxWireException ex) { throw new MuxConnectException(MuxFailure.BadPacket, "usbmux: " + ex.Message); }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
        {
            // Only the caller's own cancellation escapes as OperationCanceledException; the
            // timeout, I/O errors and a closed socket become NoDaemon.
            cancel.ThrowIfCancellationRequested();
            throw new MuxConnectException(MuxFailure.NoDaemon, $"usbmux at {mux}: {ex.Message}");
        }
        finally
        {
            if (session is not null) await session.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>One Listen attempt, bounded by <see cref="ConnectTimeout"/>:
    /// socket and Listen packet. Any failure comes back as the reason, with no
    /// stream.</summary>
    private async Task<(Stream? Stream, string? Reason)> ListenAsync(CancellationToken cancel)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(ConnectTimeout);
        Stream? stream = null;
        try
        {
            var socket = await OpenAsync(timeout.Token).ConfigureAwait(false);
            stream = new NetworkStream(socket, ownsSocket: true);
            await stream.WriteAsync(MuxProtocol.ListenPacket(ListenTag), timeout.Token)
                .ConfigureAwait(false);
            return (stream, null);
        }
        catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException)
        {
            if (stream is not null) await stream.DisposeAsync().ConfigureAwait(false);
            // A timeout surfaces as "no answer", while other failures pass their message on as the
            // reason.
            return (null, ex is OperationCanceledException ? "no answer" : ex.Message);
        }
    }

    /// <summary>One read from the Listen stream, as a batch of decoded packets or
    /// the reason the stream is gone.</summary>
    private static async Task<(IReadOnlyList<MuxMessage>? Messages, string? Reason)>
        ReadAsync(Stream stream, MuxDecoder decoder, byte[] buffer, CancellationToken cancel)
    {
        try
        {
            int length = await stream.ReadAsync(buffer, cancel).ConfigureAwait(false);
            // A zero-length read means the daemon closed its end.
            return length == 0
                ? (null, "the daemon closed the socket")
                : (decoder.Append(buffer.AsSpan(0, length)), null);
        }
        catch (Exception ex) when (ex is IOException or SocketException or MuxWireException
                                      or OperationCanceledException or ObjectDisposedException)
        {
            return (null, ex.Message);
        }
    }

    private async Task<Socket> OpenAsync(CancellationToken cancel)
    {
        var socket = new Socket(mux.AddressFamily, SocketType.Stream,
            mux is UnixDomainSocketEndPoint ? ProtocolType.Unspecified : ProtocolType.Tcp);
        try
        {
            // NoDelay is a TCP option, so it is set only when the endpoint is not a UNIX socket.
            if (mux is not UnixDomainSocketEndPoint) socket.NoDelay = true;
            await socket.ConnectAsync(mux, cancel).ConfigureAwait(false);
            return socket;
        }
        catch
        {
            // The caller never receives the socket on failure, so it is disposed here.
            socket.Dispose();
            throw;
        }
    }
}
