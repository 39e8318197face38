namespace LanmeRia.Core;

using System.Collections.ObjectModel;

/// <summary>
/// Which microphones this desk is using: the live ones, whether each should be heard,
/// its delay, and which one is the reference the others are brought up to. Pure state —
/// no clock, no audio.
/// </summary>
public sealed class MicLineup
{
	// Seconds of silence after which a device is taken to have left the room.
	public const double QuietSeconds = 3;
	// How often idle devices are measured again — temperature pulls the acoustic
	// delay around slowly, and the reference does not move.
	public const double RealignSeconds = 5;
	// A proposed delay this close to what a device already has is not worth
	// recalling: less than ~5ms is below the noise floor of the measurement.
	public const int MinChangeSamples = 240;
	// 0.3s of delay per device. Past that something else is wrong and the buffers
	// would grow without bound.
	public const int MaxDelaySamples = DelayLine.MaxDelaySamples;

	// When the devices were last measured against the reference. Null until a timer
	// has run at least once — the first tick only starts the clock, it does not
	// measure — and put back to null by RestartAlignClock, because a device that
	// has just come in needs measuring straight away.
	double? lastAligned;

	/// <summary>
	/// Last packet time per device. Presence here is what makes a device known: Heard treats a
	/// missing key as a join, and Expire removes the key when it goes.
	/// </summary>
	readonly Dictionary<string, double> lastHeard = new(StringComparer.Ordinal);
	// Everyone that has been heard, earliest first. On and off are two lists of
	// this rather than a flag on it, because the order carries: the reference is
	// the one on longest.
	readonly List<string> live = [], onOrder = [];
	// Who is switched off. Off means out of the mix and not measured — the slot has
	// been released, so there is nothing to measure it against.
	readonly HashSet<string> off = new(StringComparer.Ordinal);
	// A delay typed in for a device, for when the measurement disagrees with the
	// room. Present means manual, absent means following the measurement.
	readonly Dictionary<string, int> manual = new(StringComparer.Ordinal);
	// What the measurement says each device is behind the reference by.
	readonly Dictionary<string, int> auto = new(StringComparer.Ordinal);

	/// <summary>
	/// The public views wrap the live collections, so callers always see current state but cannot
	/// change it.
	/// </summary>
	public MicLineup()
	{
		Live = live.AsReadOnly();
		LiveOn = onOrder.AsReadOnly();
		SwitchedOff = new ReadOnlySet<string>(off);
		ManualDelays = new ReadOnlyDictionary<string, int>(manual);
	}

	/// <summary>Records a packet from <paramref name="device"/>. Returns true if that device was not known before.</summary>
	public bool Heard(string device, double now)
	{
		// Only the first packet adds to the ordered lists. Later packets refresh the time and
		// leave each device's place unchanged.
		bool joined = !lastHeard.ContainsKey(device);
		if (joined)
		{
			live.Add(device);
			// A device that was switched off before it arrived joins Live but not LiveOn, so it
			// can never become the reference while off.
			if (!off.Contains(device)) onOrder.Add(device);
		}
		lastHeard[device] = now;
		return joined;
	}

	public double? LastHeard(string device)
		=> lastHeard.TryGetValue(device, out double t) ? t : null;

	/// <summary>Forgets every device that has been quiet for more than the timeout, and returns what went.</summary>
	public IReadOnlyList<string> Expire(double now)
	{
		// Materialised first because the loop below removes from lastHeard, and the predicate
		// reads it.
		List<string> gone = live.Where(d => now - lastHeard[d] > QuietSeconds).ToList();
		foreach (string device in gone)
		{
			lastHeard.Remove(device);
			// The measured delay goes with the device, but a manual delay and the off switch stay,
			// so a device that drops out briefly comes back as it was set.
			auto.Remove(device);
		}
		live.RemoveAll(gone.Contains);
		onOrder.RemoveAll(gone.Contains);
		return gone;
	}

	public bool IsOn(string device) => !off.Contains(device);
	/// <summary>
	/// Whether a packet from <paramref name="device"/> is heard at all.
	/// <para>
	/// With one seat there is nothing to choose between, so the switch is ignored
	/// and the device is heard whether it is on or off.
	/// </para>
	/// </summary>
	public bool IsHeard(string device, int seats) => seats <= 1 || IsOn(device);

	public void SetOn(string device, bool on)
	{
		if (on)
		{
			off.Remove(device);
			// Only put back what is here still. If it has gone quiet while switched
			// off, the next packet re-adds it and places it on the way in.
			if (lastHeard.ContainsKey(device) && !onOrder.Contains(device)) onOrder.Add(device);
		}
		else
		{
			// Power belongs to the microphone, not the camera: switching it off cuts
			// it from the mix everywhere, and the delay it asserts with it.
			off.Add(device);
			// RemoveAll rather than Remove, so a device listed twice still leaves entirely.
			onOrder.RemoveAll(d => d == device);
		}
	}

	public IReadOnlyList<string> Live { get; }
	public IReadOnlyList<string> LiveOn { get; }

	/// <summary>The device the others are measured against, or null if there are none on.</summary>
	public string? Reference => onOrder.Count > 0 ? onOrder[0] : null;

	/// <summary>
	/// Whether the microphones are to be mixed at all.
	/// <para>
	/// Needs two microphones that are on, not merely two connected. One connected
	/// but off is still one live microphone: there is nothing to mix.
	/// </para>
	/// </summary>
	public bool UsesMixer(int seats) => seats > 1 && onOrder.Count >= 2;

	public void SetManualDelay(string device, int? samples)
	{
		// Clamped to the range the delay line accepts. For example, -50 becomes 0 and 20000
		// becomes 14400.
		if (samples is int s) manual[device] = Math.Min(Math.Max(s, 0), MaxDelaySamples);
		else manual.Remove(device);
	}

	public bool IsAuto(string device) => !manual.ContainsKey(device);
	public IReadOnlySet<string> SwitchedOff { get; }
	public IReadOnlyDictionary<string, int> ManualDelays { get; }

	/// <summary>How far <paramref name="device"/> is in being brought up to the others. Zero for the reference.</summary>
	public int Delay(string device)
		=> manual.TryGetValue(device, out int d) ? d
		 : auto.TryGetValue(device, out int a) ? a
		 : 0;

	public void RestartAlignClock() => lastAligned = null;

	/// <summary>
	/// Measures every device that is following the measurement against the
	/// reference once there are enough microphones, and stores the delays it finds.
	/// Returns whether anything actually changed, and so whether the receivers need
	/// telling where to put it.
	/// <para>
	/// What is stored is a device's place in the bring-up relative to the reference —
	/// the same thing <see cref="Delay"/> reports — so measuring idle devices again
	/// corrects the estimate without restarting the ones that were already right: the
	/// reference then stays at zero and they stay where they were put.
	/// </para>
	/// </summary>
	public bool RealignIfDue(double now, Func<string, string, int?> measured)
	{
		ArgumentNullException.ThrowIfNull(measured);

		// The first tick after anything changed only starts the clock. Measuring
		// then would mean a room taking its first devices re-measures immediately
		// on top of the settling that has just happened.
		if (lastAligned is not double at) { lastAligned = now; return false; }

		if (now - at < RealignSeconds) return false;
		lastAligned = now;

		// The reference keeps whatever it has brought itself up to, so the others
		// are measured on the same basis they are delayed on.
		if (Reference is not string reference) return false;
		// The reference's own delay. It is zero unless it was set by hand or measured while some
		// other device was the reference.
		int reach = Delay(reference);

		var offsets = new Dictionary<string, int>(StringComparer.Ordinal) { [reference] = 0 };
		// Only devices following the measurement are measured. A manual device keeps its delay and
		// takes no part in choosing the latest.
		foreach (string device in onOrder.Skip(1).Where(IsAuto))
			if (measured(device, reference) is int offset) offsets[device] = offset - (Delay(device) - reach);

		// Only the reference is left, either because nothing was measured or because every other
		// device is manual.
		if (offsets.Count <= 1) return false;
		int latest = offsets.Values.Max();

		bool changed = false;
		foreach ((string device, int found) in offsets)
			if (IsAuto(device))
			{
				// Everyone is brought up to the latest arrival, which gets zero. For example,
				// latest 500 and found 200 gives 300, clamped to 14400.
				int delay = Math.Min(Math.Max(latest - found, 0), MaxDelaySamples);
				// Changes under 240 samples are ignored so small changes in the measurement do not
				// make the receivers reposition audio.
				if (Math.Abs(delay - Delay(device)) >= MinChangeSamples)
				{
					auto[device] = delay;
					changed = true;
				}
			}
		return changed;
	}
}
