using System.Runtime.InteropServices;

namespace LanmeRia.Core;

/// <summary>
/// Finds, for every microphone, the delay that lines it up with a reference.
/// </summary>
/// <remarks>
/// Two arrays of the same source hear it at different times only because they are at different
/// distances. Asking, from the audio itself, "you sounds familiar here?", is the difference between a
/// delay found from the room and one typed in: it is right for whatever microphones are connected, at
/// whatever offsets they connected at, and it is measured rather than measured twice.
/// </remarks>
/// <remarks>
/// Only the onsets are correlated: the envelope would be matched by the people in the room, which
/// are the same signal at every device and would usually win. A transient is rarer and sharper, and
/// its shape between two devices is the same arrival carried along two different paths.
/// </remarks>
/// <remarks>
/// Fed whatever arrives, for as long as it runs, and asked for an answer at any time: there is no
/// start, so a dropout, a move and a long gap need nothing from anyone. It can never be wrong about
/// <i>when</i> the room is. What it cannot know is where one device is plugged in, so an array whose
/// body is delayed by a network gets the network back; that knowledge stays with whoever placed it.
/// </remarks>
public sealed partial class MicAligner {
    /// <summary>The longest delay considered, in blocks.</summary>
    public const int MaxLagMs = 300;

    /// <summary>
    /// How much audio is looked at, <i>newest</i>. A delay does not change at a recording, so what is
    /// correlated now is representative of all of it, and whatever the array or the room does later
    /// is found again two seconds after it.
    /// </summary>
    /// <remarks>
    /// It cannot be longer than what is retained, and must be longer than what can be found: a delay
    /// is only found from blocks that exist at both ends of it.
    /// </remarks>
    public const double WindowSeconds = 2;

    /// <summary>What an answer is based on: one millisecond at 48 kHz.</summary>
    public const int BlockSamples = 48;

    /// <summary>
    /// Derived, not chosen: 2 s of 1 ms blocks.
    /// </summary>
    public const int WindowBlocks = (int)((long)(WindowSeconds * 48_000) / BlockSamples);

    /// <summary>Below this a correlation is the noise floor showing through, not a room in common.</summary>
    public const double MinPeak = 0.5;

    /// <summary>How much <i>more</i> the best delay has to be believed than the best other one.</summary>
    public const double MinMargin = 0.1;

    /// <summary>How near to the winner a rival still counts as the same alignment.</summary>
    /// <remarks>
    /// A correlation of a few blocks seen from different offsets is the same peak being sampled,
    /// not two alignments competing, so a neighbour must be this many blocks away to count.
    /// </remarks>
    public const int RivalMs = 5;

    /// <summary>The least two envelopes must overlap for anything to be said about them.</summary>
    public const int MinBlocks = 1000;

    /// <summary>One device's running envelope.</summary>
    private sealed class Track {
        private double partialSum;
        private int partialCount;

        /// <summary>The most recent blocks, oldest first.</summary>
        public readonly List<double> Envelope = [];

        /// <summary>Adds what arrived, carrying a partial block over to the next call.</summary>
        public void Feed(ReadOnlySpan<float> samples) {
            foreach (float sample in samples) {
                // The envelope is the mean absolute sample of each 48-sample block.
                this.partialSum += Math.Abs(sample);
                this.partialCount++;
                if (this.partialCount == BlockSamples) {
                    this.Envelope.Add(this.partialSum / BlockSamples);
                    this.partialSum = 0;
                    this.partialCount = 0;
                }
            }
            // Trimmed only past two windows and back down to one, so removal runs once per window
            // of blocks instead of on every feed.
            if (this.Envelope.Count > WindowBlocks * 2) {
                this.Envelope.RemoveRange(0, this.Envelope.Count - WindowBlocks);
            }
        }
    }

    private readonly Dictionary<string, Track> tracks = new(StringComparer.Ordinal);

    /// <summary>Adds the samples a device produced since last time.</summary>
    public void Feed(string device, ReadOnlySpan<float> samples) {
        ArgumentNullException.ThrowIfNull(device);
        if (!this.tracks.TryGetValue(device, out Track? track)) {
            track = new Track();
            this.tracks.Add(device, track);
        }
        track.Feed(samples);
    }

    /// <summary>Forgets a device, and every delay measured to or from it.</summary>
    public void Remove(string device) {
        ArgumentNullException.ThrowIfNull(device);
        this.tracks.Remove(device);
    }

    /// <summary>
    /// How much <paramref name="other"/> rings behind <paramref name="reference"/> (negative: ahead),
    /// in samples, from their two most recent windows.
    /// </summary>
    public int? Lag(string other, string reference) {
        ArgumentNullException.ThrowIfNull(other);
        ArgumentNullException.ThrowIfNull(reference);
        if (!this.tracks.TryGetValue(reference, out Track? mine) || !this.tracks.TryGetValue(other, out Track? theirs)) {
            return null;
        }
        List<double> a = mine.Envelope;
        List<double> b = theirs.Envelope;
        // What both have, capped, so the work does not grow with the time something has been running.
        int overlap = Math.Min(Math.Min(a.Count, b.Count), WindowBlocks);
        // Too short for the peak to be trusted.
        if (overlap < MinBlocks) {
            return null;
        }
        double[] x = Onsets(Newest(a, overlap));
        double[] y = Onsets(Newest(b, overlap));
        // The result has 601 entries; index i is lag i - 300 blocks.
        double[] correlations = Correlations(x, y, MaxLagMs);
        if (correlations.Length == 0) {
            return null;
        }
        // Always at least one, and a tie for best goes to the lowest of the tied offsets: an
        // alignment is an earliest one, and an arrival cannot be earlier than when it happened.
        int best = 0;
        for (int i = 1; i < correlations.Length; i++) {
            if (correlations[i] > correlations[best]) {
                best = i;
            }
        }
        double peak = correlations[best];
        double rival = -1;
        bool found = false;
        for (int i = 0; i < correlations.Length; i++) {
            // Entries within 5 blocks of the best are its own peak, not a rival.
            if (Math.Abs(i - best) <= RivalMs) {
                continue;
            }
            if (!found || correlations[i] > rival) {
                rival = correlations[i];
            }
            found = true;
        }
        // With no rival found, rival stays -1, so the margin test passes whenever the peak does.
        if (peak < MinPeak || peak - rival < MinMargin) {
            return null;
        }
        // Blocks to samples: a best index of 310 is 10 blocks, 480 samples.
        return (best - MaxLagMs) * BlockSamples;
    }

    /// <summary>The most recent <paramref name="count"/> blocks.</summary>
    private static ReadOnlySpan<double> Newest(List<double> envelope, int count) {
        Span<double> all = CollectionsMarshal.AsSpan(envelope);
        // The span covers the list's storage directly, and stays valid only until the envelope is
        // next fed.
        return all[(all.Length - count)..];
    }
}
