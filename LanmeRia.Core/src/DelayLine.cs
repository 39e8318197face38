namespace LanmeRia.Core;

/// <summary>
/// Holds a device's samples back so that several microphones which hear the same
/// room arrive in step. The delay is handed to this as a number of samples;
/// nothing in this type knows where the number came from or what a reference is,
/// which is what keeps the delay and the measurement independent of each other.
/// </summary>
public sealed class DelayLine
{
	/// <summary>0.3 s worth at 48kHz. Past this, something more than room distance is wrong and the buffer would grow without bound.</summary>
	public const int MaxDelaySamples = 14400;

	/// <summary>
	/// Samples held back. Raising it fills the gap with silence so what has been
	/// written is not lost; lowering it skips over the samples in between, which
	/// is what bringing a microphone earlier amounts to.
	/// </summary>
	public int DelaySamples
	{
		get => delay;
		set
		{
			// Clamped like the lineup's delays, so any value passed in is in range.
			int target = Math.Clamp(value, 0, MaxDelaySamples);
			if (target > delay)
			{
				// Open the difference with silence, so what is already held back
				// comes out after it.
				int open = target - delay;
				// Moves the read position back by the gap, wrapping round the ring. For example,
				// head 100 opening 300 gives 14200.
				head = (head - open + MaxDelaySamples) % MaxDelaySamples;
				for (int i = 0; i < open; i++) queue[(head + i) % MaxDelaySamples] = 0f;
			}
			else
			{
				// Lowered: the read position moves forward past the samples that are
				// no longer to be held back.
				head = (head + delay - target) % MaxDelaySamples;
			}
			delay = target;
		}
	}

	// Oldest sample first: writing at head+delay and reading at head yields what
	// was written delay samples ago.
	private readonly float[] queue = new float[MaxDelaySamples];
	private int head;
	private int delay;

	/// <summary>
	/// Writes output.Length samples of input and emits what arrived delay samples
	/// earlier, which is silence for the first few milliseconds after the delay
	/// rises. Nothing is created or discarded while the delay is held — a bounded
	/// buffer that filled as it drained would pitch-shift the microphone, and a
	/// microphone whose pitch wanders is one the eye and the ear cannot agree on.
	/// </summary>
	public void Process(ReadOnlySpan<float> input, Span<float> output)
	{
		if (input.Length != output.Length) throw new ArgumentException($"{input.Length} samples in for {output.Length} out", nameof(output));

		// At zero delay the ring is bypassed and nothing is written to it.
		if (delay == 0) { input.CopyTo(output); return; }

		for (int i = 0; i < input.Length; i++)
		{
			float incoming = input[i];
			output[i] = queue[head];
			queue[(head + delay) % MaxDelaySamples] = incoming;
			if (++head == MaxDelaySamples) head = 0;
		}
	}

	/// <summary>Empties the buffer, keeping the delay. The stream this was following has gone, so nothing of it stays audible.</summary>
	public void Clear()
	{
		Array.Clear(queue);
		// Delay kept: the ring is now all zeros, so the first delay samples out are silence.
		head = 0;
	}
}
