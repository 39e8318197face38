using System;
using System.Collections.Generic;
using System.Threading;

namespace LanmeRia.Core
{
    /// <summary>
    /// Buffers phone audio for the host in a power-of-two ring.
    ///
    /// <b>Target:</b> a pull only takes what lies above the target level, so the target is the reserve held against jitter.<br/>
    /// <b>Rate:</b> the phone's clock is measured against the host's pulls. Each trailing window of pulled audio keeps one
    /// mark (host device time, samples the phone made), and the ratio between the oldest and newest mark gives the phone's
    /// rate in ppm, learned a share at a time. A step between marks that the learned rate cannot explain counts as a restart:
    /// on a known clock the marks are shifted by the step, otherwise the marks are dropped.<br/>
    /// <b>Level:</b> once the ring floor has held still for several windows, a floor above the margin adds a trim that drains it.
    /// <list type="bullet">
    /// <item>Underrun: emit SILENCE for the missing part and count the starved samples.</item>
    /// <item>Gap: a short run of missing datagrams is filled with silence, faded out of the last audio and into the next.</item>
    /// <item>Overflow: skip the oldest audio down to target plus slack.</item>
    /// </list>
    /// </summary>
    public sealed class JitterBuffer
    {
        /// <summary>
        /// Every sample count and millisecond conversion below assumes this rate; at 48 kHz, 48
        /// samples make one millisecond.
        /// </summary>
        public const int SampleRate = 48_000;
        public const int MaxTargetMs = 500;
        public const int Slack = 4800;              // 100 ms of headroom above target before overflow

        private const int Window = SampleRate * 5;  // five seconds of pulled audio per window
        private const int RatioWindows = 60;
        private const int RatioWindowsBeforeUse = 6;
        private const int StepSamples = 480;
        private const double LearnShare = 0.25;
        private const double MarginMs = 25.0;
        private const double HighMs = 75.0;
        private const double LevelPpmPerMs = 20.0;
        private const int CalmWindowsForLevel = 12;
        private const double MaxTrimPpm = 10_000.0;
        private const double AnchorDoubtSamples = 960.0;
        private const double MaxSincePullMs = 100.0;
        private const uint MaxCountedGap = 50;
        private const double MarkStepSamples = 1440.0;
        private const double KnownStepSamples = 720.0;
        private const double KnownClockDoubt = 0.001;
        private const double PairShare = 0.4;
        private const double ShiftCouldExplainPpm = 1500.0;
        private const int FadeSamples = 240;

        private readonly Lock gate = new();
        /// <summary>
        /// The index math masks with ring.Length - 1, so the length must stay a power of two; Grow
        /// only ever doubles it.
        /// </summary>
        private short[] ring = new short[65536];    // power-of-two capacity; grows when a write needs more room
        private int head;                           // next sample to read (monotonic index masked into ring)
        private int count;                          // samples currently buffered
        private int targetMs;
        private int targetSamples;

        private uint lastSession;
        private uint lastSeq;
        private int dropped;
        private int underruns;
        private long skipped;

        // ---------- level ----------
        private int windowFloor = int.MaxValue;     // lowest fill above target in the current window
        private bool windowShort;                   // the current window saw a short pull
        private int? lastFloor;
        private int calmWindows;

        // ---------- estimation ----------
        private double learnedPpm;
        private double trimPpm;
        private double deviceSince;                 // host device time since the last restart, in samples
        private long madeSince;                     // samples the phone made since the last restart
        private double windowDevice;                // device samples pulled in the current trailing window
        private (double Device, long Made)? windowMark;  // the current window's mark
        private (double Device, long Made) newestMark;
        private readonly Queue<(double Device, long Made)> marks = new();
        private long? pulledAt;
        private bool reanchor = true;
        private bool clockKnown;
        private int restarts;
        private double learnedAtRestart;     // the ratio learned when the last restart was counted
        private double previousStep;         // the most recent difference between marks
        private double unpairedStep;         // a shift on a known clock that no opposite shift has paired yet

        private long starved;           // samples a pull could not serve since the last push
        private long filled;            // samples of silence written into gaps
        private short[] fill = new short[1024];

        internal bool Trimming { get; init; } = true;
        internal TimeProvider Time { get; set; } = TimeProvider.System;

        public JitterBuffer(int targetMs)
        {
            SetTarget(targetMs);
        }

        /// <summary>Changing the target clears the ring and restarts the window.</summary>
        public int TargetMs
        {
            get { lock (gate) return targetMs; }
            set
            {
                lock (gate)
                {
                    int clamped = Math.Clamp(value, 0, MaxTargetMs);
                    // Compared after clamping, so setting 600 while the target is already 500
                    // keeps the buffered audio and the window.
                    if (clamped == targetMs) return;
                    SetTarget(value);
                    head = 0;
                    count = 0;
                    ResetWindow();
                }
            }
        }

        public int TargetSamples { get { lock (gate) return targetSamples; } }

        public int Available { get { lock (gate) return count; } }
        public int Dropped { get { lock (gate) return dropped; } }
        public int Underruns { get { lock (gate) return underruns; } }
        public double TrimPpm { get { lock (gate) return trimPpm; } }

        /// <summary>What the trim is made of: the learned rate, and the last window's floor in milliseconds.</summary>
        public (double RatePpm, double DelayMs) Trim { get { lock (gate) return (learnedPpm, (lastFloor ?? 0) * 1000.0 / SampleRate); } }
        internal int Restarts { get { lock (gate) return restarts; } }
        internal long Filled { get { lock (gate) return filled; } }
        public long Skipped { get { lock (gate) return skipped; } }

        public void Push(uint session, uint seq, ReadOnlySpan<short> samples)
        {
            lock (gate)
            {
                if (session != lastSession)
                {
                    lastSession = session;
                    lastSeq = 0;
                    learnedPpm = 0;
                    clockKnown = false;
                    ResetWindow();
                }
                // Sequence numbers only count upward within a session, so a repeat or a late
                // datagram is dropped rather than played out of order.
                if (seq <= lastSeq)
                {
                    dropped++;
                    return;
                }
                // A jump of more than 50 datagrams on a clock not yet known cannot be told apart
                // from a phone restart, so the marks start over instead of taking the jump as
                // audio made.
                if (!reanchor && lastSeq != 0 && seq - lastSeq > MaxCountedGap && !clockKnown)
                {
                    Restart();
                    reanchor = true;
                    restarts++;
                    learnedAtRestart = learnedPpm;
                }
                // After a reanchor the jump in seq is not trusted, so the packet counts as one
                // datagram of audio made.
                uint made = lastSeq == 0 || reanchor ? 1u : seq - lastSeq;
                reanchor = false;
                lastSeq = seq;
                if (samples.IsEmpty) return;

                madeSince += samples.Length * made;
                double device = DeviceNow();
                // Keeps the earliest-arriving packet of the window: the one with the smallest
                // device minus made, which carries the least network delay.
                if (windowMark is not { } mark || device - madeSince < mark.Device - mark.Made)
                    windowMark = (device, madeSince);

                if (made > 1 && made <= MaxCountedGap)
                    FillGap((made - 1) * samples.Length - starved, samples);
                starved = 0;
                Append(samples);

                int limit = targetSamples + Slack;
                // Trims only after the buffer passes target plus twice the slack, then cuts back
                // to target plus one slack. At a 100 ms target that means over 14400 samples it is
                // cut to 9600.
                if (count > limit + Slack)
                {
                    int over = count - limit;
                    head = (head + over) & (ring.Length - 1);
                    count = limit;
                    skipped += over;
                }
            }
        }

        private void Append(ReadOnlySpan<short> samples)
        {
            if (count + samples.Length > ring.Length) Grow(count + samples.Length);
            int tail = (head + count) & (ring.Length - 1);
            int first = Math.Min(samples.Length, ring.Length - tail);
            samples[..first].CopyTo(ring.AsSpan(tail));
            // Copies the part that wraps to the front of the ring; it is empty when the write fits
            // before the end.
            samples[first..].CopyTo(ring);
            count += samples.Length;
        }

        private void FillGap(long length, ReadOnlySpan<short> next)
        {
            // The fill never pushes the buffer past the overflow threshold, so a gap cannot set
            // off a skip.
            length = Math.Min(length, targetSamples + 2L * Slack - count);
            if (length <= 0) return;
            int n = (int)length;
            if (fill.Length < n) fill = new short[Math.Max(n, fill.Length * 2)];
            Span<short> gap = fill.AsSpan(0, n);
            gap.Clear();

            // The fade-out takes at most half the gap and mirrors the newest samples backwards, so
            // the silence starts as a decaying echo of the last audio.
            int fadeOut = Math.Min(FadeSamples, Math.Min(n / 2, count));
            for (int i = 0; i < fadeOut; i++)
            {
                short last = ring[(head + count - 1 - i) & (ring.Length - 1)];
                // The weights run from fadeOut/(fadeOut+1) down to 1/(fadeOut+1) and never reach 1
                // or 0, so no sample repeats at full level.
                gap[i] = (short)Math.Round(last * (1.0 - (i + 1.0) / (fadeOut + 1)));
            }
            int fadeIn = Math.Min(FadeSamples, Math.Min(n - fadeOut, next.Length));
            for (int i = 1; i <= fadeIn; i++)
                gap[n - i] = (short)Math.Round(next[i - 1] * (1.0 - (double)i / (fadeIn + 1)));

            Append(gap);
            filled += n;
        }

        public int Pull(Span<short> output)
        {
            lock (gate)
            {
                // Only audio above the target is served; the target level stays in the ring as the
                // jitter reserve.
                int take = count > targetSamples ? Math.Min(output.Length, count - targetSamples) : 0;
                if (take < output.Length)
                {
                    underruns++;
                    starved += output.Length - take;
                }
                int first = Math.Min(take, ring.Length - head);
                ring.AsSpan(head, first).CopyTo(output);
                ring.AsSpan(0, take - first).CopyTo(output[first..]);
                output[take..].Clear();
                head = (head + take) & (ring.Length - 1);
                count -= take;
                JudgeAfterPull(output.Length, take < output.Length);
                // Push uses this to place its arrival between pulls in host time.
                pulledAt = Time.GetTimestamp();
                return take;
            }
        }

        private void JudgeAfterPull(int pulled, bool shortPull)
        {
            windowFloor = Math.Min(windowFloor, count - targetSamples);
            windowShort |= shortPull;
            // Pulled samples are turned back into host device time by taking out the trim
            // currently applied. At +1000 ppm, 1001 samples pulled count as 1000 device samples.
            double device = pulled / (1.0 + trimPpm / 1e6);
            windowDevice += device;
            deviceSince += device;
            if (windowDevice < Window) return;

            if (windowMark is { } mark)
            {
                if (marks.Count > 0)
                {
                    double span = mark.Device - newestMark.Device;
                    // The change in arrival offset between two window marks, after allowing for
                    // the learned drift over the span. Near zero when the phone's clock behaves.
                    double step = mark.Device - mark.Made - (newestMark.Device - newestMark.Made) + learnedPpm / 1e6 * span;
                    double lastStep = previousStep;
                    previousStep = step;
                    // A shift that comes back in the opposite direction within 40% of its size
                    // counts as the second half of a pair.
                    bool pairsUnpaired = unpairedStep != 0 && step * unpairedStep < 0
                        && Math.Abs(Math.Abs(step) - Math.Abs(unpairedStep)) < PairShare * Math.Abs(unpairedStep);
                    bool stepped = clockKnown
                        ? pairsUnpaired || Math.Abs(step) > KnownStepSamples + KnownClockDoubt * span && Math.Abs(step - lastStep) > KnownStepSamples
                        : Math.Abs(step) > MarkStepSamples + 0.01 * span;
                    if (stepped)
                    {
                        restarts++;
                        if (clockKnown)
                        {
                            var kept = marks.ToArray();
                            marks.Clear();
                            foreach (var (markDevice, markMade) in kept)
                                marks.Enqueue((markDevice + step, markMade));
                            unpairedStep = unpairedStep != 0 && step * unpairedStep < 0 ? 0 : step;
                        }
                        else
                        {
                            if (marks.Count <= RatioWindows && Math.Abs(learnedPpm - learnedAtRestart) <= ShiftCouldExplainPpm)
                                learnedPpm = learnedAtRestart;
                            marks.Clear();
                            unpairedStep = 0;
                        }
                        learnedAtRestart = learnedPpm;
                    }
                }
                // Holds at most 61 marks, which is 60 windows, about five minutes of ratio span.
                if (marks.Count == RatioWindows + 1) marks.Dequeue();
                marks.Enqueue(mark);
                newestMark = mark;
                windowMark = null;
            }

            if (marks.Count >= RatioWindowsBeforeUse && newestMark.Device > marks.Peek().Device)
            {
                var oldest = marks.Peek();
                double span = newestMark.Device - oldest.Device;
                double measured = ((newestMark.Made - oldest.Made) / span - 1.0) * 1e6;
                // The rate counts as known once a measurement lands within 1000 ppm of what was
                // learned.
                if (Math.Abs(measured - learnedPpm) < 1000.0) clockKnown = true;
                if (marks.Count <= RatioWindows && measured > learnedPpm)
                    measured = Math.Max(learnedPpm, measured - AnchorDoubtSamples / span * 1e6);
                // Moves a quarter of the way toward the measurement each window, so a single noisy
                // window moves the rate only partly.
                learnedPpm = Math.Clamp(learnedPpm + LearnShare * (Math.Clamp(measured, -MaxTrimPpm, MaxTrimPpm) - learnedPpm),
                    -MaxTrimPpm, MaxTrimPpm);
            }

            // A window with a short pull, or a floor that moved more than 480 samples, restarts
            // the calm count.
            bool unsettled = windowShort || lastFloor is not int floor || Math.Abs(windowFloor - floor) > StepSamples;
            calmWindows = unsettled ? 0 : calmWindows + 1;
            lastFloor = windowFloor;
            double floorMs = windowFloor * 1000.0 / SampleRate;
            bool settled = calmWindows >= CalmWindowsForLevel || calmWindows >= 2 && floorMs > HighMs;
            // Each millisecond of settled floor above 25 ms adds 20 ppm. A 75 ms floor gives 1000
            // ppm.
            double levelPpm = floorMs > MarginMs && settled ? LevelPpmPerMs * (floorMs - MarginMs) : 0;
            trimPpm = Trimming ? Math.Clamp(learnedPpm + levelPpm, -MaxTrimPpm, MaxTrimPpm) : 0;

            windowDevice = 0;
            windowFloor = int.MaxValue;
            windowShort = false;
        }

        private void ResetWindow()
        {
            windowDevice = 0;
            windowFloor = int.MaxValue;
            windowShort = false;
            lastFloor = null;
            calmWindows = 0;
            Restart();
            reanchor = true;
            starved = 0;
            learnedAtRestart = learnedPpm;
            trimPpm = Trimming ? learnedPpm : 0;
        }

        private void Restart()
        {
            // Restart leaves device time at minus the time since the last pull, so DeviceNow still
            // reads as now.
            double sincePull = pulledAt is long at ? Time.GetElapsedTime(at).TotalMilliseconds : -1;
            if (sincePull >= 0 && sincePull <= MaxSincePullMs)
            {
                deviceSince = -sincePull * SampleRate / 1000.0;
            }
            else
            {
                deviceSince = 0;
                pulledAt = Time.GetTimestamp();
            }
            madeSince = 0;
            windowMark = null;
            marks.Clear();
            previousStep = 0;
            unpairedStep = 0;
        }

        private double DeviceNow()
        {
            if (pulledAt is not long at) return deviceSince;
            // Capped at 100 ms so a stall in pulls cannot make time run on beyond the audio that
            // was actually pulled.
            return deviceSince + Math.Clamp(Time.GetElapsedTime(at).TotalMilliseconds, 0, MaxSincePullMs) * SampleRate / 1000.0;
        }

        public void Clear()
        {
            lock (gate)
            {
                head = 0;
                count = 0;
                ResetWindow();
            }
        }

        private void SetTarget(int ms)
        {
            targetMs = Math.Clamp(ms, 0, MaxTargetMs);
            targetSamples = targetMs * SampleRate / 1000;
        }

        private void Grow(int needed)
        {
            int size = ring.Length;
            while (size < needed) size *= 2;
            var grown = new short[size];
            // Unwraps the live samples to the start of the new array, which is why head becomes 0.
            int first = Math.Min(count, ring.Length - head);
            ring.AsSpan(head, first).CopyTo(grown);
            ring.AsSpan(0, count - first).CopyTo(grown.AsSpan(first));
            ring = grown;
            head = 0;
        }
    }
}
