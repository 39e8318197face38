namespace LanmeRia.Core;

using System.Collections.Frozen;

/// <summary>One microphone as a receiver displays it.</summary>
public sealed record MicDeviceView(string Id, double LevelDb, bool On, int DelayMs, bool Auto);

/// <summary>
/// The microphones' state as every receiver that displays them is sent it.
/// </summary>
public sealed record MicView(
	bool Mixing,
	IReadOnlyList<MicDeviceView> Devices)
{
	/// <summary>
	/// Default empty sets keep a view built without these values non-null.
	/// </summary>
	public IReadOnlySet<string> SwitchedOff { get; init; } = FrozenSet<string>.Empty;
	public IReadOnlyDictionary<string, int> ManualDelayMs { get; init; } = FrozenDictionary<string, int>.Empty;

	/// <summary>
	/// Shared initial value: no mixing and no devices.
	/// </summary>
	public static readonly MicView Empty = new(false, []);
}
