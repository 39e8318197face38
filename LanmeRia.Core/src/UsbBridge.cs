using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LanmeRia.Wire;

namespace LanmeRia.Core;

/// <summary>
/// The PC's end of the cable link.
/// Watches usbmux and keeps exactly one session with the phone at most: when a
/// session ends, the plan decides what comes next.
///
/// It does not look inside frames, it hands them to the service as they come.
/// </summary>
public sealed class UsbBridge : IAsyncDisposable
{
    /// <summary>The port the phone listens on.</summary>
    public ushort PhonePort { get; init; } = Ports.PhoneUsb;

    private readonly IMux mux;
    private readonly ICableServices services;
    private readonly IHostIdentity identity;
    private readonly CableTiming timing;

    private readonly CancellationTokenSource stopping = new CancellationTokenSource();
    private readonly Lock gate = new Lock();
    private readonly HashSet<Task> running = new HashSet<Task>();
    private readonly Dictionary<int, string> said = new Dictionary<int, string>();

    private AttachPlan plan;
    private Session session;
    private CableStatus status = CableStatus.None;
    private string phoneId;
    private CancellationTokenSource wake;
    private Task watching = Task.CompletedTask;
    private bool started;
    private bool stopped;

    public UsbBridge(IMux mux, ICableServices services, IHostIdentity identity, CableTiming timing = null)
    {
        this.mux = mux; this.services = services; this.identity = identity;
        this.timing = timing ?? CableTiming.Standard;
        plan = new AttachPlan(this.timing.RetryDelay);
    }

    /// <summary>Lines for the host's log.</summary>
    public Action<string> Log { get; init; }

    /// <summary>Whether a phone is reachable over the cable, and which one.</summary>
    public CableStatus Status { get { lock (gate) return status; } }

    /// <summary>The id of the phone on the cable's end, to prefer a camera against.</summary>
    public string PhoneId { get { lock (gate) return phoneId; } }

    /// <summary>Starts watching. Calls after the first do nothing.</summary>
    public void Start()
    {
        lock (gate)
        {
            if (started || stopped) return;
            started = true;
            watching = Task.Run(WatchAsync);
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task[] running;
        lock (gate)
        {
            if (stopped) return;
            stopped = true;
            wake?.Cancel();
            var open = session;
            // Ending the open session here, under the lock, closes its stream before the tokens
            // are cancelled, so its reader stops at once instead of waiting for a cancel to reach
            // it.
            if (open != null) End(open, "LanmeRia is stopping");
        }

        await stopping.CancelAsync().ConfigureAwait(false);
        // The watch loop is awaited before the running set is copied, so any dial or alarm it
        // tracked on its way out is in the copy.
        await watching.ConfigureAwait(false);
        // The set is copied under the lock because finished tasks take themselves out of it from
        // their continuations while the wait runs.
        lock (gate) running = [.. this.running];
        try { await Task.WhenAll(running).ConfigureAwait(false); }
        catch (Exception e) { Log?.Invoke($"cable: stopping: {e}"); }
        wake?.Dispose();
        stopping.Dispose();
    }

    /// <summary>Listens to usbmux, and starts listening again whenever that ends.</summary>
    private async Task WatchAsync()
    {
        while (true)
        {
            try
            {
                await HearAsync().ConfigureAwait(false);
                if (stopping.IsCancellationRequested) break;

                Log?.Invoke($"cable: the usbmux watch ended, starting again in {timing.RetryDelay.TotalSeconds:0.#} s");
            }
            catch (Exception) when (stopping.IsCancellationRequested) { break; }
            catch (Exception e) { Log?.Invoke($"cable: watching usbmux failed, starting again in {timing.RetryDelay.TotalSeconds:0.#} s: {e}"); }

            // A new watch starts from an empty plan, because the new usbmux connection announces
            // every plugged-in device again.
            lock (gate)
            {
                if (session is { } open) End(open, "the usbmux watch stopped");
                plan = new AttachPlan(timing.RetryDelay);
                // The log memory is cleared as well, so the first failure after a restart is
                // logged once more.
                said.Clear();
            }
            // The pause comes after the reset on both paths, so a watch that keeps ending at once
            // does not spin.
            try { await Task.Delay(timing.RetryDelay, stopping.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Reads usbmux's announcements and keeps the plan true to what they say.</summary>
    private async Task HearAsync()
    {
        await foreach (var message in mux.WatchAsync(stopping.Token).ConfigureAwait(false))
        {
            lock (gate)
            {
                switch (message)
                {
                    // Only USB devices are attached; anything else usbmux announces is ignored,
                    // but Pump still runs.
                    case MuxMessage.Attached at when at.Device is { IsUsb: true }:
                        Log?.Invoke($"cable: a phone is plugged in (usbmux device {at.Device.Id})");
                        plan.Attach(at.Device.Id); break;
                    case MuxMessage.Detached det:
                        Log?.Invoke($"cable: the phone was unplugged (usbmux device {det.Id})");
                        plan.Detach(det.Id); said.Remove(det.Id);
                        // The live session ends only if it belongs to the unplugged device, since
                        // a detach can name another phone.
                        if (session is { } lost && lost.Device == det.Id) End(lost, "unplugged");
                        break;
                }
                Pump();
            }
        }
    }

    /// <summary>
    /// Starts the next dial, or arms the alarm for the next one, whichever the plan calls for.
    /// Called under the lock.
    /// </summary>
    private void Pump()
    {
        if (stopped) return;
        // Each call cancels the old alarm before it decides again, so at most one alarm is ever
        // armed.
        wake?.Cancel();
        wake?.Dispose();
        wake = null;

        var now = HostClock.Now;
        if (plan.Next(now) is { } device)
        {
            Track(Task.Run(() => DialAsync(device)));
            return;
        }

        // With nothing to dial and no retry time, nothing is armed, and the bridge waits for the
        // next usbmux message.
        if (plan.RetryAt is not { } at) return;
        var alarm = wake = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
        var token = alarm.Token;
        // A retry time already in the past becomes a zero delay, because Task.Delay throws on a
        // negative span other than infinite.
        var after = at - now;
        Track(Task.Run(async () =>
        {
            try { await Task.Delay(after > TimeSpan.Zero ? after : TimeSpan.Zero, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            lock (gate)
            {
                // A stale alarm, meaning one replaced after its delay ran out but before it took
                // the lock, must not pump again.
                if (ReferenceEquals(wake, alarm)) Pump();
            }
        }));
    }

    /// <summary>Opens the connection and starts the session with whatever it connected to.</summary>
    private async Task DialAsync(int device)
    {
        Stream stream;
        try
        {
            stream = await mux.ConnectAsync(device, PhonePort, stopping.Token).ConfigureAwait(false);
        }
        catch (MuxConnectException e)
        {
            // The phone's port is shut: the app is not running, it is the usual case.
            lock (gate) { Say(device, $"cable: {e.Message}; trying again every {timing.RetryDelay.TotalSeconds:0.#} s"); plan.Failed(device, HostClock.Now); Pump(); }
            return;
        }
        catch (OperationCanceledException) { return; }
        catch (Exception) when (stopping.IsCancellationRequested) { return; }
        catch (Exception e)
        {
            lock (gate) { Say(device, $"cable: reaching the phone failed: {e}"); plan.Failed(device, HostClock.Now); Pump(); }
            return;
        }

        lock (gate)
        {
            // The connect ran without the lock, so the bridge may have stopped, another session
            // may have started, or the device may have left the plan while it waited; then the new
            // stream is dropped.
            if (stopped || session != null || !plan.IsActive(device)) { stream.Dispose(); return; }
            var hello = new UsbMessage.Hello(identity.Name, identity.Id, identity.Signer.PublicKeyHex, identity.Kind);
            var current = new Session(this, device, stream, hello);
            session = current;
            Track(Task.Run(current.RunAsync));
        }
    }

    /// <summary>
    /// Answers one message from a live session.
    /// Returns false when the session should end.
    /// </summary>
    private async Task<bool> ReceivedAsync(UsbMessage message, Session from)
    {
        UsbMessage reply = null;
        lock (gate)
        {
            // A message read from a session that has already been replaced or ended tells its
            // reader to stop.
            if (!ReferenceEquals(session, from)) return false;
            if (!from.Greeted)
            {
                reply = Handshake(message, from);
                // Handshake may have ended the session, as on Declined or an out-of-turn message,
                // so it is checked again before going on.
                if (!ReferenceEquals(session, from)) return false;
            }
        }
        // The reply is sent outside the lock, because a send can wait on the stream and can itself
        // call End.
        if (reply != null) return await from.SendAsync(reply).ConfigureAwait(false);
        // Handshake messages that got no reply, such as AskingOwner, keep the session open but are
        // not served.
        if (!from.Greeted) return true;

        switch (message)
        {
            case UsbMessage.Frame frame:
            {
                // If the service throws, the phone still gets an acknowledgement for this frame,
                // with status 502.
                var status = Serve(() => services.Frame(frame), 502, "a frame");
                return await from.SendAsync(new UsbMessage.FrameAck(frame.Seq, Status16(status))).ConfigureAwait(false);
            }
            case UsbMessage.Mic mic:
                // The mic gets no answer, so a failure there is only logged.
                Serve(() => { services.Mic(mic.Datagram); return 0; }, 0, "the mic");
                return true;
            // Only the method and path pairs CableRoutes allows reach the service; any other
            // request gets a 403 and the link stays up.
            case UsbMessage.Request req when CableRoutes.Allows(req.Method, req.Path):
            {
                var (status, body) = Serve(() => services.Request(req.Method, req.Path), (502, Array.Empty<byte>()), "a request");
                return await from.SendAsync(new UsbMessage.Reply(req.Id, Status16(status), body)).ConfigureAwait(false);
            }
            case UsbMessage.Request req:
                return await from.SendAsync(new UsbMessage.Reply(req.Id, 403, Array.Empty<byte>())).ConfigureAwait(false);
            default:
                // Anything else from a greeted phone is let pass.
                return true;
        }
    }

    /// <summary>
    /// What a message from an unverified phone buys it. Called under the lock.
    /// Null is a message the handshake had nothing for.
    /// </summary>
    private UsbMessage Handshake(UsbMessage message, Session from)
    {
        switch (message)
        {
            case UsbMessage.Challenge challenge:
                // A second challenge, or a nonce not exactly 32 bytes long, falls through to the
                // out-of-turn ending.
                if (from.AnsweredChallenge || challenge.Nonce.Length != UsbProof.NonceBytes) break;
                from.AnsweredChallenge = true;
                // The signature covers this session's own hello along with the nonce.
                return new UsbMessage.Proof(identity.Signer.Sign(challenge.Nonce, from.Hello));

            case UsbMessage.AskingOwner:
                // The phone is holding the link until its owner says yes.
                if (!from.AnsweredChallenge) break;
                from.AskingOwner = true;
                status = new CableStatus(false, "", true);
                Log?.Invoke("cable: the phone is asking its owner whether this PC may have its picture and sound");
                return null;

            case UsbMessage.Declined:
                if (!from.AnsweredChallenge) break;
                End(from, "the phone's owner said no", declined: true);
                return null;

            case UsbMessage.Hello hello:
                // Only a hello after the proof greets the phone; an earlier one ends the link.
                if (from.AnsweredChallenge)
                {
                    from.Greeted = true;
                    from.AskingOwner = false;
                    from.PhoneName = hello.Name;
                    // Clearing the device's log memory means a later handshake failure on this
                    // phone is logged again.
                    said.Remove(from.Device);
                    Serve(() => { services.SessionStarted(hello); return 0; }, 0, "the session's start");
                    status = new CableStatus(true, hello.Name, false);
                    phoneId = hello.Id;
                    Log?.Invoke($"cable: connected to {hello.Name}");
                    return null;
                }
                break;
        }

        // A message whose meaning the phone has not earned ends the link.
        End(from, $"the phone sent {message.GetType().Name} out of turn");
        return null;
    }

    /// <summary>
    /// Drops the session if it is still the live one, resets whatever it learned, and starts the next connection.
    /// Closing the stream makes the session's own read surface as a break,
    /// and the reference test makes the second ending of the same session a no-op.
    /// </summary>
    private void End(Session ending, string why, bool declined = false)
    {
        // The lock is taken again because End is also called from session tasks that do not hold
        // it, and Lock lets the same thread take it twice.
        lock (gate)
        {
            if (!ReferenceEquals(session, ending)) return;
            session = null;
            ending.Close();
            status = CableStatus.None;
            phoneId = null;
            // Only a session the service knows about is a session that ends for it.
            if (ending.Greeted)
            {
                Serve(() => { services.SessionEnded(); return 0; }, 0, "the session's end");
                Log?.Invoke($"cable: {ending.PhoneName} disconnected: {why}");
            }
            else if (declined)
            {
                Log?.Invoke($"cable: the phone's owner said no to this PC; asking again in {timing.DeclinedRetry.TotalSeconds:0.#} s, or at once if it is plugged in again");
            }
            else
            {
                Say(ending.Device, $"cable: the phone did not finish the handshake: {why}");
            }

            // Every ending counts as a failure for the plan; a decline waits DeclinedRetry, and
            // any other ending waits the plan's default delay.
            plan.Failed(ending.Device, HostClock.Now, declined ? timing.DeclinedRetry : null);
            Pump();
        }
    }

    /// <summary>One log line per distinct reason, so a phone that never answers does not fill it.</summary>
    private void Say(int device, string line)
    {
        // A different line for the same device replaces the stored one, so lines that take turns
        // are each logged every time.
        if (said.TryGetValue(device, out var last) && last == line) return;
        said[device] = line;
        Log?.Invoke(line);
    }

    /// <summary>
    /// Runs the service's answer for an incoming message. A throw has to come back wearing a status,
    /// or the phone waits for an answer and the session dies over one bad request.
    /// </summary>
    private T Serve<T>(Func<T> call, T failed, string what)
    {
        try { return call(); }
        catch (Exception e) { Log?.Invoke($"cable: handling {what} failed: {e}"); return failed; }
    }

    /// <summary>A status the phone's field can hold.</summary>
    private static ushort Status16(int status) => (ushort)Math.Clamp(status, 0, ushort.MaxValue);

    /// <summary>Keeps the background work's exceptions from going anywhere unwatched.</summary>
    private void Track(Task task)
    {
        lock (gate) running.Add(task);
        // The removal runs on the default scheduler with no token, so it always runs, even once
        // the bridge has stopped.
        task.ContinueWith(done => { lock (gate) running.Remove(done); }, CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>One connection's reader, writer and beat.</summary>
    private sealed class Session
    {
        private readonly UsbBridge bridge;
        private readonly Stream stream;
        private readonly UsbMessage.Hello hello;
        private readonly CancellationTokenSource cancel;
        /// <summary>
        /// One writer at a time: the reader's replies and the beat share this stream, and mixed
        /// writes would tear frames apart.
        /// </summary>
        private readonly SemaphoreSlim writing = new SemaphoreSlim(1);
        private long lastHeard;

        public Session(UsbBridge bridge, int device, Stream stream, UsbMessage.Hello hello)
        {
            this.bridge = bridge; this.Device = device; this.stream = stream; this.hello = hello;
            cancel = CancellationTokenSource.CreateLinkedTokenSource(bridge.stopping.Token);
            lastHeard = Stopwatch.GetTimestamp();
            PhoneName = "";
        }

        public int Device { get; }

        public UsbMessage.Hello Hello => hello;

        public bool AnsweredChallenge { get; set; }

        public bool AskingOwner { get; set; }

        public bool Greeted { get; set; }

        public string PhoneName { get; set; }

        public async Task RunAsync()
        {
            try
            {
                // The PC's hello goes first; if it cannot be sent, SendAsync has already ended the
                // session.
                if (!await SendAsync(hello).ConfigureAwait(false)) return;

                var beating = BeatAsync();
                var deadline = HelloDeadlineAsync();
                await ReadAsync().ConfigureAwait(false);
                // Once the reader returns, the beat and the deadline are cancelled so they do not
                // outlive it.
                await cancel.CancelAsync().ConfigureAwait(false);
                await Task.WhenAll(beating, deadline).ConfigureAwait(false);
            }
            finally { cancel.Dispose(); }
        }

        public async Task<bool> SendAsync(UsbMessage message)
        {
            var bytes = message.Encode();
            try
            {
                await writing.WaitAsync(cancel.Token).ConfigureAwait(false);
                try { await stream.WriteAsync(bytes, cancel.Token).ConfigureAwait(false); }
                finally { writing.Release(); }
                return true;
            }
            catch (Exception e) when (e is IOException or System.Net.Sockets.SocketException or ObjectDisposedException or OperationCanceledException)
            {
                bridge.End(this, "the stream broke while sending");
                return false;
            }
        }

        public void Close()
        {
            // The token is cancelled before the stream is disposed, so waits on it stop before
            // they can fail on a disposed stream.
            cancel.Cancel();
            stream.Dispose();
        }

        private async Task ReadAsync()
        {
            var decoder = new UsbDecoder();
            var buffer = new byte[128 * 1024];
            try
            {
                while (true)
                {
                    var n = await stream.ReadAsync(buffer, cancel.Token).ConfigureAwait(false);
                    if (n == 0) { bridge.End(this, "the phone closed the stream"); return; }
                    // Any bytes count as hearing, even a partial message, and that keeps the
                    // beat's silence check from firing.
                    Volatile.Write(ref lastHeard, Stopwatch.GetTimestamp());

                    foreach (var message in decoder.Append(buffer.AsSpan(0, n)))
                        // A beat only counts as hearing, it is not passed on.
                        if (message is not UsbMessage.Beat && !await bridge.ReceivedAsync(message, this).ConfigureAwait(false))
                            return;
                }
            }
            catch (UsbWireException e) { bridge.End(this, $"a broken stream: {e.Message}"); }
            catch (Exception e) when (e is IOException or System.Net.Sockets.SocketException or ObjectDisposedException or OperationCanceledException)
            {
                bridge.End(this, "the stream broke");
            }
        }

        private async Task BeatAsync()
        {
            using var timer = new PeriodicTimer(bridge.timing.BeatEvery);
            try
            {
                while (await timer.WaitForNextTickAsync(cancel.Token).ConfigureAwait(false))
                {
                    var silent = Stopwatch.GetElapsedTime(Volatile.Read(in lastHeard));
                    // The phone must be heard within DeadAfter; with no incoming bytes, the check
                    // fires on the first tick at or after that time.
                    if (silent >= bridge.timing.DeadAfter)
                    {
                        bridge.End(this, $"nothing heard for {silent.TotalSeconds:0.#} s");
                        return;
                    }
                    if (!await SendAsync(new UsbMessage.Beat()).ConfigureAwait(false)) return;
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// A connection whose hello or askingOwner never comes holds its port on the phone,
        /// so it does not get to hold it the way a greeted one does.
        /// </summary>
        private async Task HelloDeadlineAsync()
        {
            try { await Task.Delay(bridge.timing.HelloWithin, cancel.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            // The check takes the bridge's lock because Greeted and AskingOwner are set under it.
            lock (bridge.gate) { if (Greeted || AskingOwner) return; }
            bridge.End(this, $"neither its hello nor askingOwner within {bridge.timing.HelloWithin.TotalSeconds:0.#} s");
        }
    }
}
