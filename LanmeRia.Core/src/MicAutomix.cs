namespace LanmeRia.Core;

/// <summary>
/// Samples must be exactly one output block long, or Mix throws.
/// </summary>
public readonly record struct MixInput(string Device, ReadOnlyMemory<float> Samples);

/// <summary>
/// Mixes several already-delay-aligned mono inputs into one mono output of the
/// same length, weighting each input by its share of an EMA-smoothed level
/// envelope so the currently-loudest source dominates while the others are
/// attenuated but kept audible (not fully muted).
/// </summary>
/// <remarks>
/// One active input gets weight 1.0. Two or more get envelope_i / Σ envelope,
/// where the envelope opens at once to a louder block and releases with a time
/// constant of <see cref="ReleaseSeconds"/>. A room below <see cref="QuietRoom"/>
/// is split equally. The final sum is clipped to ±1.
/// </remarks>
public sealed class MicAutomix
{
	/// <summary>The rate every input and the output run at.</summary>
	public const int SampleRate = 48000;
	public const int BlockSamples = 480; // 10 ms
	/// <summary>
	/// The release time constant of the per-input level EMA: 0.3 s, so a fresh
	/// speaker takes over within that time without any hold timer.
	/// </summary>
	public const double ReleaseSeconds = 0.3d;
	/// <summary>The level floor below which a block is just room noise: equal weighting replaces the level-based share so camera fan and pre-roll never out-mix a talker.</summary>
	public const double QuietRoom = 1e-4d; // ~ -80 dBFS RMS

	/// <summary>As quiet as a level is reported: 20 × log10(digital floor).</summary>
	public static readonly double SilenceDb = 20d * Math.Log10(1e-7);

	/// <summary>Per-input state: whether it is currently mixed at all, and its level meter reading (−140dB when silent).</summary>
	private sealed class Channel
	{
		public bool Muted;
		public double Envelope;
		public double Level = SilenceDb;
		/// <summary>
		/// Index into this block's inputs, or -1 when the device sent nothing this block. It is
		/// reset at the start of every Mix.
		/// </summary>
		public int Input = -1;
	}

	private readonly List<string> devices = [];
	/// <summary>
	/// Kept index-aligned with devices, so Remove can drop the same position from both lists.
	/// </summary>
	private readonly List<Channel> ordered = [];
	private readonly Dictionary<string, Channel> channels = new(StringComparer.Ordinal);

	public MicAutomix() => Devices = devices.AsReadOnly();

	/// <summary>The devices the mixer knows of, in the order they joined.</summary>
	public IReadOnlyList<string> Devices { get; }

	/// <summary>
	/// Weights and sums one block per input into <paramref name="output"/>, all
	/// in place, the length of the output span (the caller resizes it to the
	/// block size).
	/// </summary>
	/// <exception cref="ArgumentException">
	/// The same device twice, or an input not the same length as the output
	/// block — which would make the sum a different length per input, the one
	/// thing the fixed-length sink cannot accept.
	/// </exception>
	public void Mix(IReadOnlyList<MixInput> inputs, Span<float> output)
	{
		ArgumentNullException.ThrowIfNull(inputs);

		int frames = output.Length;
		for (int i = 0; i < inputs.Count; i++)
		{
			ArgumentNullException.ThrowIfNull(inputs[i].Device, nameof(inputs));
			if (inputs[i].Samples.Length != frames)
				throw new ArgumentException($"{inputs[i].Device} has {inputs[i].Samples.Length} samples for a block of {frames}", nameof(inputs));
			for (int j = 0; j < i; j++)
				if (string.Equals(inputs[i].Device, inputs[j].Device, StringComparison.Ordinal))
					throw new ArgumentException($"{inputs[i].Device} is in the block twice", nameof(inputs));
		}

		// A device that has left the mix is still known — and inactive — so channel
		// state survives a speaker swapping in and out. Unknown ones are kept for an
		// explicit Remove, since only the device plugin knows when to forget.
		foreach (Channel ch in ordered) ch.Input = -1;
		// Known registers a device it has not seen before, so any device passed to Mix gets a
		// channel before levels are computed.
		for (int i = 0; i < inputs.Count; i++) Known(inputs[i].Device).Input = i;

		// Returning here also avoids dividing by zero frames in the RMS below.
		if (frames == 0) return; // nothing to mix, and an empty input is in range.

		// Update the per-device EMA-smoothed level envelope and compute its weight.
		double releaseCoef = Math.Exp(-frames / (SampleRate * ReleaseSeconds));
		int voices = 0;
		double total = 0d;
		foreach (Channel ch in ordered)
		{
			// A channel absent from this block reads as silence and its envelope
			// releases like any other.
			double sum = 0d;
			if (ch.Input >= 0)
			{
				ReadOnlySpan<float> samples = inputs[ch.Input].Samples.Span;
				for (int i = 0; i < samples.Length; i++) sum += (double)samples[i] * samples[i];
			}
			double rms = Math.Sqrt(sum / frames);
			// Floored at 1e-7 so silence reads as SilenceDb (-140dB) rather than negative
			// infinity.
			ch.Level = 20d * Math.Log10(Math.Max(rms, 1e-7));
			// Muted channels are still metered, so their level can be shown, but they get no
			// envelope, voice or weight.
			if (ch.Muted) continue;

			// A source taking the floor reads fully open at once — closing on a second
			// or two of speech would clip the start of everything that follows it.
			ch.Envelope = rms >= ch.Envelope ? rms : rms + (ch.Envelope - rms) * releaseCoef;
			voices++;
			// total includes channels absent from this block, so a device that went quiet still
			// takes share while it releases. Its samples are skipped below, so that share is
			// simply lost.
			total += ch.Envelope;
		}

		output.Clear();
		if (voices == 0) return; // every device switched off: the room goes quiet.

		// Level-based: the loudest live channel takes a larger share, with a soft
		// gate — every live channel is weighted at least a little (share ∝
		// envelope) rather than hard-gated to zero, so whoever a quieter channel
		// hears still reaches the room rather than silently dropping out. A quiet
		// room (every live channel below QuietRoom) splits equally: otherwise a
		// microphone hearing the room a fraction of a decibel more than its
		// neighbour would take the whole mix to itself.
		foreach (Channel ch in ordered)
		{
			if (ch.Muted) continue;
			// Example: envelopes 0.3 and 0.1 give weights 0.75 and 0.25. If their total is under
			// 1e-4, each gets 0.5.
			float weight = (float)(total < QuietRoom ? 1d / voices : ch.Envelope / total);
			if (weight <= 0f || ch.Input < 0) continue;

			ReadOnlySpan<float> samples = inputs[ch.Input].Samples.Span;
			for (int i = 0; i < frames; i++) output[i] += weight * samples[i];
		}

		// Every device present and sounding at once briefly exceeds the unit cap,
		// which the sink would hear as clipping — so the sum is held to it.
		for (int i = 0; i < frames; i++)
			output[i] = Math.Min(1f, Math.Max(-1f, output[i]));
	}

	public void SetMuted(string device, bool muted)
	{
		Channel channel = Known(device);
		channel.Muted = muted;
		// A microphone set to switch off must not still be mixed after it — its
		// envelope of the thing it last heard would fade through the room.
		channel.Envelope = 0d;
	}

	/// <summary>Forgets a device that has left for good, so its place frees up for the next one.</summary>
	public void Remove(string device)
	{
		// Unknown devices are ignored, so calling Remove twice does nothing.
		if (!channels.Remove(device)) return;
		int at = devices.IndexOf(device);
		devices.RemoveAt(at);
		ordered.RemoveAt(at);
	}

	/// <summary>The level of the device's last mixed block, or <see cref="SilenceDb"/> if the device is not known.</summary>
	public double Level(string device)
		=> channels.TryGetValue(device, out Channel? channel) ? channel.Level : SilenceDb;

	private Channel Known(string device)
	{
		if (!channels.TryGetValue(device, out Channel? channel))
		{
			channel = new Channel();
			channels.Add(device, channel);
			devices.Add(device);
			ordered.Add(channel);
		}
		return channel;
	}
}
