namespace LanmeRia.Core;

/// <summary>
/// Pulls the 48kHz mono mix and writes it in the output device's format,
/// resampling when the device's rate differs and applying the buffer's trim.
/// </summary>
internal sealed class MicPump
{
	readonly JitterBuffer? buffer;
	readonly PullFloats source;
	LinearResampler? resampler;
	short[] pulled = new short[1024];
	float[] mono = new float[1024];

	public MicPump(JitterBuffer buffer, MixFormat format)
	{
		this.buffer = buffer;
		source = PullInto;
		Format = format;
		// A resampler exists only when the rates differ, or once a trim asks for one in Fill.
		if (format.SampleRate != MicAutomix.SampleRate) resampler = new LinearResampler(format.SampleRate);
	}

	/// <summary>Fills through an in-between source, for the tests that need to know what the pump asked for and got.</summary>
	internal MicPump(PullFloats source48k, MixFormat format)
	{
		ArgumentNullException.ThrowIfNull(source48k);
		source = source48k;
		Format = format;
		if (format.SampleRate != MicAutomix.SampleRate) resampler = new LinearResampler(format.SampleRate);
	}

	public MixFormat Format { get; }

	/// <summary>Fills one period, returning how many of its frames were underruns.</summary>
	public int Fill(Span<byte> destination, int frames)
	{
		// Grown to twice the request so slightly larger periods do not reallocate every time.
		if (mono.Length < frames) mono = new float[frames * 2];

		Span<float> floats = mono.AsSpan(0, frames);
		if (buffer is not null)
		{
			double trim = buffer.TrimPpm;
			// A device running at 48kHz still needs the resampler once the buffer
			// asks for a trim, or the trim would be dropped.
			if (resampler is null && trim != 0) resampler = new LinearResampler(Format.SampleRate);
			if (resampler is not null) resampler.TrimPpm = trim;
		}

		// With a resampler the count is of 48kHz frames pulled, not device frames.
		int underran = resampler is null ? source(floats) : resampler.Resample(floats, source);
		Write(floats, destination, Format);
		return underran;
	}

	int PullInto(Span<float> into)
	{
		// S16 samples scaled to floats at 1/32768.
		if (pulled.Length < into.Length) pulled = new short[into.Length * 2];
		Span<short> shorts = pulled.AsSpan(0, into.Length);
		// buffer is non-null because this method is only assigned by the constructor that takes
		// the buffer.
		int underran = buffer!.Pull(shorts);
		for (int i = 0; i < shorts.Length; i++) into[i] = shorts[i] / 32768f;
		return underran;
	}

	/// <summary>Writes mono into whatever shape the device negotiated, same sample on every channel.</summary>
	internal static void Write(ReadOnlySpan<float> mono, Span<byte> destination, MixFormat format)
	{
		int channels = format.Channels;
		switch (format.Type, format.BitsPerSample)
		{
			// The mix is F32 to begin with, so this one needs no conversion.
			case (SampleType.Float, 32): WriteSamples(mono, System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(destination), channels, static f => f); break;
			// Scaled to 32768 then clamped to 32767, so a sample of 1.0 lands on short.MaxValue
			// rather than wrapping.
			case (SampleType.Int, 16): WriteSamples(mono, System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(destination), channels, static f => (short)Scale(f, short.MaxValue + 1)); break;
			case (SampleType.Int, 32): WriteSamples(mono, System.Runtime.InteropServices.MemoryMarshal.Cast<byte, int>(destination), channels, static f => (int)Scale(f, int.MaxValue + 1d)); break;
			case (SampleType.Int, 24): Write24(mono, destination, channels); break;
			// Formats not handled here are written as silence rather than left holding stale
			// bytes.
			default: destination.Clear(); break;
		}
	}

	static void WriteSamples<T>(ReadOnlySpan<float> mono, Span<T> destination, int channels, Func<float, T> convert)
	{
		for (int m = 0; m < mono.Length; m++) destination.Slice(m * channels, channels).Fill(convert(mono[m]));
	}

	// S24_LE is three bytes a sample and as unaligned as possible, so the scaled
	// integer is laid over the buffer byte by byte rather than forced into a type
	// it does not fit. The other widths are natively aligned and take the path
	// above.
	private static void Write24(ReadOnlySpan<float> mono, Span<byte> destination, int channels)
	{
		for (int m = 0; m < mono.Length; m++)
		{
			// Two's complement low 24 bits; the top byte of value is dropped. For example, -1.0
			// gives -8388608, written as 00 00 80.
			int value = (int)Scale(mono[m], 1 << 23);
			for (int ch = 0; ch < channels; ch++)
			{
				int at = (m * channels + ch) * 3;
				destination[at] = (byte)value;
				destination[at + 1] = (byte)(value >> 8);
				destination[at + 2] = (byte)(value >> 16);
			}
		}
	}

	/// <summary>
	/// Rounds, then clamps to the asymmetric range. For example, full 32768 allows -32768 to 32767.
	/// </summary>
	private static double Scale(float sample, double full) => Math.Clamp(Math.Round(sample * full), -full, full - 1);
}

/// <summary>
/// Linear interpolation between 48kHz and the output rate. Cheap, and it defines
/// the same timeline the trim asks for, so correcting a resampled device is the
/// same operation as correcting one that already is 48kHz.
/// </summary>
internal sealed class LinearResampler
{
	private readonly double baseStep;
	private double step;
	private float[] pending;
	private int pendingCount;
	private double position; // within the leading sample

	public LinearResampler(int outputRate)
	{
		baseStep = MicAutomix.SampleRate / (double)outputRate;
		// For a 44.1kHz device the step is 48000/44100, about 1.088 input samples per output
		// sample.
		step = MicAutomix.SampleRate / (double)outputRate;
		pending = new float[256];
	}

	/// <summary>
	/// The step as a correction in parts per million, for the device's own clock
	/// error: the offset is what brings the two clocks together.
	/// </summary>
	public double TrimPpm
	{
		get => (step / baseStep - 1) * 1e6;
		// Example: +100 ppm with a base step of 1 gives 1.0001.
		set => step = baseStep * (1 + value / 1e6);
	}

	/// <summary>Fills <paramref name="output"/> by interpolating between 48kHz samples, drawing more from the source only when the position has run past what is buffered.</summary>
	public int Resample(Span<float> output, PullFloats pull)
	{
		if (output.IsEmpty) return 0;

		// The last output sample reads a position before pending[index + step],
		// and interpolation indexes pending[index + 1] — so the window has to
		// reach two samples past where the fractional position can land, or the
		// final sample of a block reads one slot beyond what this buffer reserves.
		int needed = (int)(position + (output.Length - 1) * step) + 2;
		if (pending.Length < needed) Array.Resize(ref pending, needed * 2);

		int underran = 0;
		if (pendingCount < needed)
		{
			// Only the missing tail is pulled, and the underrun count covers just that part.
			underran = pull(pending.AsSpan(pendingCount, needed - pendingCount));
			pendingCount = needed;
		}

		for (int i = 0; i < output.Length; i++)
		{
			double at = position + i * step;
			int index = (int)at;
			float frac = (float)(at - index);
			output[i] = pending[index] + (pending[index + 1] - pending[index]) * frac;
		}

		// Shift what has been passed out, keeping the trailing sample to
		// interpolate across the boundary: the next window restarts on it.
		double end = position + output.Length * step;
		// Capped at pendingCount so the shift never runs past what is buffered. What remains of
		// end goes into position.
		int passed = Math.Min((int)end, pendingCount);
		Array.Copy(pending, passed, pending, 0, pendingCount - passed);
		pendingCount -= passed;
		position = end - passed;

		return underran;
	}
}
