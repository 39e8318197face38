namespace LanmeRia.Host;

using System.Collections.Generic;
using System.Collections.Frozen;
using System.Threading;
using LanmeRia.Core;

/// <summary>
/// Plays the phones' microphone audio into CABLE Input (VB-Audio Virtual Cable),
/// so a call reads it as a microphone through CABLE Output.
///
/// One phone is played as is through <see cref="JitterBuffer"/>; several are mixed
/// through <see cref="MicChains"/> and lined up against each other.
///
/// <b>Threads.</b> <see cref="Accept"/> arrives on the receive thread through
/// <see cref="AudioReceiver.Samples"/>; <see cref="Run"/> owns a dedicated thread that
/// opens the endpoint and renders. The table of microphones is guarded by <c>mics</c>.
/// Stopping is one way: <see cref="stopping"/> then <see cref="stop"/>, joined before
/// the device and the events are released.
/// </summary>
public sealed partial class MicFeed : IDisposable
{
    static readonly TimeSpan EventWait = TimeSpan.FromMilliseconds(200);

    const long LookMs = 1000, TrimLogMs = 60_000, ExpireMs = 1000;
    const long PublishMs = 100;
    const double FreshSeconds = 0.5;
    /// <summary>The stream is 48 kHz and every offset is kept in its samples.</summary>
    const int SamplesPerMs = 48;
    const int MaxManualDelayMs = 300;

    readonly AudioReceiver audio;
    /// <summary>
    /// Depth the single path's jitter buffer starts with, in milliseconds; Render moves it to
    /// DelayMs on the first period.
    /// </summary>
    readonly JitterBuffer buffer = new(120);
    readonly Thread thread;
    readonly AutoResetEvent wake = new(false);
    readonly ManualResetEvent stop = new(false);
    readonly Lock gate = new();
    readonly Func<string, string, int?> measured;

    // When a heard microphone last sent a chunk, by Clock.
    long lastHeard = long.MinValue / 2;

    // The table of what is being heard and how it is mixed, guarded by mics, together
    // with the level of each mic for the indicator (see View).
    readonly Lock mics = new();
    readonly MicLineup lineup = new();
    readonly Dictionary<string, double> levels = new(StringComparer.Ordinal);
    /// <summary>
    /// Half-way to the minimum so the first Publish or ExpireQuiet always runs: Within needs now
    /// &gt;= since, and now minus this cannot overflow.
    /// </summary>
    long lastPublish = long.MinValue / 2;
    long lastExpire = long.MinValue / 2;
    volatile MicView view = MicView.Empty;
    MicAligner aligner = new();
    IReadOnlySet<string> keptOff = MicView.Empty.SwitchedOff;
    IReadOnlyDictionary<string, int> keptManualMs = MicView.Empty.ManualDelayMs;

    /// <summary>Writes one line to the log, from whichever thread it happens.</summary>
    public Action<string>? Log { get; init; }

    /// <summary>
    /// Written under mics, read without it by Render, Accept and the UI; volatile so those reads
    /// see the last path chosen.
    /// </summary>
    volatile bool mixing;

    /// <summary>Whether the mixer is on, which also means more than one mic is being played.</summary>
    public bool Mixing => mixing;

    /// <summary>
    /// Which microphones are heard and how they are aligned, for the UI.
    /// </summary>
    public MicView View => view;

    /// <summary>
    /// How many microphones may be heard at once. 1 plays only one phone; more
    /// mixes several into one CABLE Input.
    /// </summary>
    public Func<int> Seats { get; init; } = () => 1;

    /// <summary>The delay the jitter buffer and the mixer aim at, in milliseconds.</summary>
    public Func<int> DelayMs { get; init; } = () => 120;
    public Func<bool> MicOn { get; init; } = () => true;
    public Func<string, bool> MicOnFor { get; init; } = _ => true;

    /// <summary>Whether any phone is open (atomic read). Distinct from <see cref="Rendering"/>, which is only true while the audio is being played into CABLE.</summary>
    internal bool Live =>
        (Seats() > 1 || MicOn()) && Clock() - Interlocked.Read(ref lastHeard) < QuietMs;

    /// <summary>
    /// Plays while something records CABLE Output, never while the endpoint is
    /// missing, and otherwise only while a phone is streaming.
    /// </summary>
    internal bool ShouldRun(DeviceState state) => state switch
    {
        DeviceState.InUse => true,
        DeviceState.NotInstalled => false,
        _ => Live,
    };

    public bool Rendering => rendering;
    internal long Streams => Interlocked.Read(ref streams);

    /// <summary>Real samples rendered into CABLE Input, silence spliced excluded.</summary>
    internal long Played => Interlocked.Read(ref realSamples);
    internal bool Running => thread.IsAlive;

    /// <summary>How long after the last heard chunk the feed stays live.</summary>
    internal long QuietMs { get; init; } = 3000;

    internal Func<long> Clock { get; init; } = () => Environment.TickCount64;
    internal JitterBuffer Buffer => buffer;
    internal MicLineup Lineup => lineup;

    /// <summary>Whether the device is among the lineup's live microphones.</summary>
    bool IsLive(string device) => lineup.Live.Contains(device);
    internal MicChains Chains { get; }

    public MicFeed(AudioReceiver audio, MicDevice device)
    {
        this.audio = audio;
        Device = device;
        Device.Changed += OnDeviceChanged;
        Chains = new MicChains(() => DelayMs());
        Chains.BlockReady += HearBlock;
        // Reads the aligner field on every call, so the lag follows the fresh aligner EnterMix
        // installs.
        measured = (other, reference) => aligner.Lag(other, reference);
        thread = new Thread(Run) { IsBackground = true, Name = "LanmeRia mic feed" };
    }

    public MicDevice Device { get; }

    volatile bool rendering;
    volatile bool deviceChanged; // set from any thread by Device.Changed
    volatile bool stopping;
    bool started, disposed;
    MicPump? pump; // feed thread only
    MicPump? mixPump; // feed thread only
    long streams, realSamples;
    string? lastError; // feed thread only
    int loggedUnderruns;
    long loggedSkipped;

    public void Start()
    {
        lock (gate)
        {
            // Start runs once; after Dispose it does nothing, so the thread is never started on
            // released events.
            if (started || disposed) return;
            started = true;
        }
        // Subscribed before the thread starts, so chunks that arrive before the first render are
        // already counted as heard.
        audio.Samples += Accept;
        thread.Start();
    }

    /// <summary>
    /// Copies the phone's PCM in; left to itself once the device is open, so the
    /// receive thread is never stalled by a sound card.
    /// </summary>
    internal void Accept(AudioChunk chunk)
    {
        // Once stopping, no chunk touches the table or wakes a thread that is being joined.
        if (stopping) return;
        int seats = Seats();
        // With one seat only the global switch counts; with several each phone has its own.
        if (seats > 1 ? !MicOnFor(chunk.Device) : !MicOn()) return;
        long now = Clock();

        bool heard;
        long since;
        lock (mics)
        {
            ExpireQuiet(now);
            // Heard takes seconds, so the table's clock is Clock in milliseconds divided by 1000.
            bool isNew = lineup.Heard(chunk.Device, now / 1000.0);
            ChoosePath(seats);
            // A chain new to a running mix takes the table's offset and mute before its first
            // samples.
            if (isNew && mixing) Sync(chunk.Device);
            heard = lineup.IsHeard(chunk.Device, seats);
            // While mixing, Render fills the levels from the chains, so the indicator is not
            // written twice.
            if (!mixing) levels[chunk.Device] = heard ? LevelDb(chunk.Samples.Span) : MicAutomix.SilenceDb;
            Publish(force: false); // the indicator: which microphones exist and what they read

            // Samples are queued only while a stream drains them or before Start; otherwise the
            // buffer would fill while nothing plays.
            if (rendering || !started)
            {
                if (mixing) Chains.Push(chunk);
                else if (heard) buffer.Push(chunk.Session, chunk.Seq, chunk.Samples.Span);
            }
        }
        if (!heard) return; // nobody switched this one on: nothing to play and nothing to start listening again

        // Atomic, since Live reads lastHeard from the feed and UI threads.
        since = Interlocked.Exchange(ref lastHeard, now);
        // Only a phone back after a quiet of QuietMs or more wakes the sleeping feed; steady
        // chunks do not signal it every time.
        if (now - since >= QuietMs && !rendering) wake.Set();
        // While rendering, Play re-reads Live every second, so that check
        // tracks the most recent chunk.
    }

    /// <summary>
    /// Fills the device's period from the mixer or the single path; the jitter
    /// target follows the setting.
    ///
    /// Returns the frames rendered, 0 when no phone is live — the period then
    /// reaches the device as silence.
    /// </summary>
    internal int Render(Span<byte> destination, int frames, MixFormat format)
    {
        // Run on the render thread as well, so quiet microphones expire and the path changes even
        // when no chunk comes in.
        bool mixNow = ChoosePathNow(); // tick-driven re-checks run here too
        int target = DelayMs();
        // Set only on a change, so the buffer is not re-targeted every period.
        if (target != buffer.TargetMs) buffer.TargetMs = target;

        if (!Live)
        {
            if (buffer.Available > 0) buffer.Clear(); // on the feed thread, where Push reads Seq
            // The period is zeroed here because the endpoint plays whatever is left in the buffer.
            destination[..(frames * format.BlockAlign)].Clear();
            return 0;
        }

        if (mixNow)
        {
            // A pump is rebuilt when the stream's format changes, since it converts into that
            // format.
            if (mixPump is null || mixPump.Format != format) mixPump = new(Chains.Pull, format);
            int n = mixPump.Fill(destination, frames);
            lock (mics)
            {
                foreach (string device in lineup.Live)
                    levels[device] = lineup.IsOn(device) ? Chains.Level(device) : MicAutomix.SilenceDb;
                // Realigns only while still mixing; the table reports whether any offset moved.
                bool moved = mixing && lineup.RealignIfDue(Clock() / 1000.0, measured);
                if (moved) LineUp();
                // A moved offset forces the view out at once, past the PublishMs limit.
                Publish(moved);
            }
            Interlocked.Add(ref realSamples, n);
            return n;
        }

        if (pump is null || pump.Format != format) pump = new MicPump(buffer, format);
        // Frames of real audio from the buffer; the rest of the period is filled by the pump.
        int started = pump.Fill(destination, frames);
        Interlocked.Add(ref realSamples, started);
        return started;
    }

    /// <summary>Switches one mic on or off, by its CABLE Output name.</summary>
    public void SetMicOn(string device, bool on)
    {
        int seats = Seats();
        lock (mics)
        {
            lineup.SetOn(device, on);
            if (mixing && IsLive(device)) Chains.SetMuted(device, !on);
            ChoosePath(seats); // an off microphone no longer needs the mixer
            Publish(force: true);
        }
    }

    /// <summary>What the user has corrected in a microphone's sync by ear, in milliseconds; null takes the measured one.</summary>
    public void SetManualDelay(string device, int? ms)
    {
        lock (mics)
        {
            // Clamped to 0..MaxManualDelayMs and kept in samples: 20 ms becomes 960 samples, 500
            // ms becomes 14400.
            lineup.SetManualDelay(device, ms is not null ? Math.Clamp(ms.Value, 0, MaxManualDelayMs) * SamplesPerMs : null);
            // Only a chain the mixer holds takes the delay; others take it from the table through
            // Sync when they join.
            if (mixing && IsLive(device)) Chains.SetDelay(device, lineup.Delay(device));
            Publish(force: true);
        }
    }

    /// <summary>Re-checks the path without waiting for a chunk, so quiet microphones expire and the path follows.</summary>
    bool ChoosePathNow()
    {
        int seats = Seats();
        lock (mics)
        {
            ExpireQuiet(Clock());
            ChoosePath(seats);
            return mixing;
        }
    }

    void ExpireQuiet(long now)
    {
        // Expires at most once every ExpireMs, whatever the number of chunks or periods.
        if (Within(now, lastExpire, ExpireMs)) return;
        lastExpire = now;
        IReadOnlyList<string> gone = lineup.Expire(now / 1000.0);
        if (gone.Count == 0) return;
        // A gone mic leaves the mixer, the aligner and the levels together, so none of them keeps
        // a stale entry.
        foreach (string device in gone) { Chains.Remove(device); aligner.Remove(device); levels.Remove(device); }
        Publish(force: true);
    }

    /// <summary>Moves between one microphone, played as is, and several, mixed; either way the samples in flight are dropped.</summary>
    void ChoosePath(int seats)
    {
        bool mix = lineup.UsesMixer(seats);
        if (mix == mixing) return;
        // The count is logged before the switch; EnterMix syncs every live chain.
        if (mix) { Log?.Invoke($"mic: mixing {lineup.LiveOn.Count} mics"); EnterMix(); }
        else { Log?.Invoke("mic: one mic, back to the single path"); LeaveMix(); }
        // Set after the switch, so Accept under the same lock never sees the new path before its
        // chains exist.
        mixing = mix;
        Publish(force: true);
    }

    /// <summary>Starts the mixer: the single path's buffer is dropped, every live chain synced and the alignment measured afresh.</summary>
    void EnterMix()
    {
        // Samples queued for the single path would play late once the mixer takes over.
        buffer.Clear();
        foreach (string device in lineup.Live) Sync(device);
        // Old lag measurements belong to chains that no longer exist.
        aligner = new();
        lineup.RestartAlignClock();
    }

    // The mixer's blocks feed the alignment measurement, for live microphones only.
    void HearBlock(string device, ReadOnlyMemory<float> block)
    {
        lock (mics)
        {
            if (IsLive(device)) aligner.Feed(device, block.Span);
        }
    }

    /// <summary>Applies the table's offsets to every live chain and logs them.</summary>
    void LineUp()
    {
        // Every live device is set, including muted ones, so unmuting needs no realignment.
        foreach (string device in lineup.Live) Chains.SetDelay(device, lineup.Delay(device));
        Log?.Invoke("mic: lined up " + string.Join(' ', lineup.Live.Select(device => $"{device}={lineup.Delay(device) / SamplesPerMs} ms")));
    }

    /// <summary>Brings a chain that started mid-mix to the offset and level the table holds.</summary>
    void Sync(string device)
    {
        Chains.SetDelay(device, lineup.Delay(device));
        Chains.SetMuted(device, !lineup.IsOn(device));
    }

    /// <summary>Removes every chain the mixer holds.</summary>
    void LeaveMix()
    {
        // Devices is iterated while Remove is called on it, so Chains.Devices must be a copy for
        // this loop.
        foreach (string device in Chains.Devices) Chains.Remove(device);
    }

    /// <summary>Publishes the view for the indicator, at most every <see cref="PublishMs"/> unless forced.</summary>
    void Publish(bool force)
    {
        long now = Clock();
        if (!force && Within(now, lastPublish, PublishMs)) return;
        lastPublish = now;

        double due = now / 1000.0;
        IReadOnlyList<string> live = lineup.Live;
        MicDeviceView[] devices = new MicDeviceView[live.Count];
        for (int i = 0; i < devices.Length; i++)
        {
            string device = live[i];
            // A mic never heard counts as heard at zero, so it reads as stale and shows silence.
            double heard = due - lineup.LastHeard(device).GetValueOrDefault();
            devices[i] = new(device,
                heard < FreshSeconds ? levels.GetValueOrDefault(device, MicAutomix.SilenceDb) : MicAutomix.SilenceDb,
                lineup.IsOn(device), Ms(lineup.Delay(device)), lineup.IsAuto(device));
        }
        // Send the same sets again and the view is equal, so the window does not redraw five times a second over nothing: frozen only when the sets changed.
        if (!keptOff.SetEquals(lineup.SwitchedOff)) keptOff = lineup.SwitchedOff.ToFrozenSet(StringComparer.Ordinal);
        // Compared in milliseconds, so a change of a few samples that rounds the same keeps the
        // frozen dictionary.
        if (!SameMs(keptManualMs, lineup.ManualDelays)) keptManualMs = lineup.ManualDelays.ToFrozenDictionary(p => p.Key, p => Ms(p.Value), StringComparer.Ordinal);
        // One volatile write; readers see either the old view or the whole new one.
        view = new(Mixing, devices) { SwitchedOff = keptOff, ManualDelayMs = keptManualMs };
    }

    /// <summary>Samples to the offsets the indicator speaks, rounded; the ear-correction scale.</summary>
    static int Ms(int samples) => (int)Math.Round(samples * 1000.0 / 48000.0, MidpointRounding.AwayFromZero);

    /// <summary>Whether the kept offsets are the table, key for key, same value (the quantity the UI speaks).</summary>
    static bool SameMs(IReadOnlyDictionary<string, int> kept, IReadOnlyDictionary<string, int> samples)
    {
        if (kept.Count != samples.Count) return false;
        foreach (var (device, value) in samples)
            if (!kept.TryGetValue(device, out int was) || was != Ms(value)) return false;
        return true;
    }

    /// <summary>
    /// A clock that went back (now &lt; since) counts as outside the span, so the action runs
    /// rather than stalls.
    /// </summary>
    static bool Within(long now, long since, long span) => now >= since && now - since < span;

    /// <summary>The loudness of a block, in decibels; what the automix ranks by.</summary>
    static double LevelDb(ReadOnlySpan<short> samples)
    {
        if (samples.Length == 0) return MicAutomix.SilenceDb;
        double power = 0;
        foreach (short sample in samples)
        {
            // Full scale is 1.0: a sample of 16384 gives 0.5.
            double value = sample / 32768.0;
            power += value * value;
        }
        // RMS in dBFS, floored at 1e-7 (-140 dB) so silence gives no log of zero; full-scale
        // square gives 0 dB.
        return 20 * Math.Log10(Math.Max(Math.Sqrt(power / samples.Length), 1e-7));
    }

    void OnDeviceChanged()
    {
        deviceChanged = true; // before wake: Run re-reads the device when it wakes
        wake.Set();
    }

    /// <summary>
    /// The feed thread: re-reads the endpoint at least every second or when it
    /// changes, plays while <see cref="ShouldRun"/> says so and otherwise sleeps
    /// until woken.
    /// </summary>
    void Run()
    {
        // Far in the past so the first pass always refreshes the device.
        long now = long.MinValue / 2;
        try
        {
            while (!stopping)
            {
                try
                {
                    // Keeps the path and expiry moving while no stream is open.
                    ChoosePathNow();
                    DeviceState state = Device.State;
                    if (deviceChanged || Clock() - now >= LookMs)
                    {
                        deviceChanged = false;
                        state = Device.Refresh();
                        now = Clock();
                    }
                    if (ShouldRun(state))
                    {
                        bool drew = Play();
                        now = Clock();
                        // A failed open waits LookMs before retrying, unless stopped.
                        if (!drew) stop.WaitOne(TimeSpan.FromMilliseconds(LookMs));
                    }
                    else
                    {
                        // Sleeps until a phone comes back, the device changes, or stop; at most
                        // LookMs, so the device is still re-read each second.
                        WaitHandle.WaitAny([wake, stop], TimeSpan.FromMilliseconds(LookMs));
                    }
                }
                catch (Exception e)
                {
                    Failed("mic: the feed failed: " + e.GetType().Name + ": " + e.Message);
                    if (stopping) return; // a shutdown never retries
                    // Marks the endpoint lost so the next pass re-reads it instead of reusing a
                    // broken handle.
                    Device.Lost();
                    stop.WaitOne(TimeSpan.FromMilliseconds(LookMs));
                }
            }
        }
        finally
        {
            // The device is released only here on the feed thread, after it stopped using it.
            Device.Changed -= OnDeviceChanged;
            try { Device.Dispose(); } catch (Exception e) { Log?.Invoke("mic: releasing the audio endpoints failed: " + e.GetType().Name + ": " + e.Message); }
        }
    }

    bool Play()
    {
        IMicStream stream;
        try { stream = Device.Open(); }
        catch (Exception e)
        {
            Failed("mic: cannot open CABLE Input: " + e.GetType().Name + ": " + e.Message);
            Device.Lost();
            return false;
        }

        // Best effort, like the rest of the tile: without thread-priority scheduling the worst case is a click, not a hang.
        uint taskIndex = 0;
        // Zero when the call fails; only a nonzero handle is reverted.
        nint mmcss = Wasapi.AvSetMmThreadCharacteristicsW("Audio", ref taskIndex);

        // A new stream starts from an empty buffer and, when mixing, from fresh chains.
        lock (mics)
        {
            buffer.Clear();
            // Chains from an earlier stream hold samples timed to a device that is gone.
            if (mixing) { LeaveMix(); EnterMix(); }
        }

        rendering = true;
        Interlocked.Increment(ref streams);
        // After a failure the start line waits until a second of healthy playback.
        bool reported = lastError is null; // a recovery after a failure logs once, not every rebuild
        if (reported) Log?.Invoke($"mic: playing into CABLE Input, {stream.Format}");
        string? reason = null;

        try
        {
            using (stream)
            {
                stream.Start();
                long health = Clock() + LookMs;
                long logged = Clock() + TrimLogMs;
                WaitHandle[] woken = [stream.Ready, stop];

                while (!stopping)
                {
                    // The timeout bounds a missed event to EventWait, so stopping and health
                    // checks still run.
                    WaitHandle.WaitAny(woken, EventWait);

                    int room = stream.Room();
                    if (room > 0)
                    {
                        // Only the frames the endpoint has room for are written, so the device
                        // never overruns.
                        Render(stream.Buffer(room), room, stream.Format);
                        stream.Commit(room);
                    }

                    if (Clock() >= health)
                    {
                        health = Clock() + LookMs;
                        if (Clock() >= logged)
                        {
                            logged = Clock() + TrimLogMs;
                            LogTrim();
                        }
                        if (!reported) { Log?.Invoke($"mic: playing into CABLE Input again, {stream.Format}"); reported = true; lastError = null; }

                        // Refresh below reads the change, so the flag is cleared first.
                        deviceChanged = false;
                        if (!ShouldRun(Device.Refresh())) { reason = "the phone is quiet and nothing records CABLE Output"; break; }
                    }
                }
            }
            if (reported) Log?.Invoke("mic: stopped playing (" + (reason ?? "closing") + ")");
            lastError = null;
            return true;
        }
        catch (Exception e)
        {
            Failed("mic: the CABLE Input stream failed: " + e.GetType().Name + ": " + e.Message);
            Device.Lost();
            return false;
        }
        finally
        {
            // Pumps are dropped so the next stream builds them for its own format.
            rendering = false;
            pump = null;
            mixPump = null;
            if (mmcss != 0) Wasapi.AvRevertMmThreadCharacteristics(mmcss);
        }
    }

    /// <summary>Logs the clock trim and the buffer's short pulls and skipped samples of the last minute.</summary>
    void LogTrim()
    {
        int underruns = buffer.Underruns;
        long skipped = buffer.Skipped;
        var (learnedPpm, floorMs) = buffer.Trim;
        Log?.Invoke($"mic: clock trim {buffer.TrimPpm:F0} ppm ({learnedPpm:F0} learned), floor {floorMs:F1} ms above the target; {underruns - loggedUnderruns} short pulls and {skipped - loggedSkipped} samples skipped in the last minute");
        loggedUnderruns = underruns;
        loggedSkipped = skipped;
    }

    /// <summary>Logs a failure once per cause: the message repeats every retry otherwise.</summary>
    void Failed(string message)
    {
        // A repeated cause is not logged again until a different message or a success.
        if (message != lastError) Log?.Invoke(message);
        lastError = message;
    }

    public void Dispose()
    {
        bool threadRan;
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            // Only a started thread may be joined; otherwise this thread releases the device.
            threadRan = started;
        }
        // Unsubscribed first so no new chunk arrives while stopping.
        audio.Samples -= Accept;

        stopping = true;
        stop.Set();
        if (threadRan)
        {
            if (!thread.Join(TimeSpan.FromSeconds(3)))
            {
                Log?.Invoke("mic: the feed's thread did not stop within 3 s");
                // The thread still runs and may use the events and device, so they are left
                // undisposed.
                return;
            }
        }
        else
        {
            Device.Changed -= OnDeviceChanged;
            Device.Dispose();
        }
        wake.Dispose();
        stop.Dispose();
    }
}
