using System.Globalization;

namespace LanmeRia.Core;

/// <summary>
/// The render device's format, as MicPump writes into it. Packed 24-bit samples are
/// BitsPerSample 24, three bytes a sample. Equal formats need no new pump.
/// </summary>
public sealed record MixFormat(int SampleRate, int Channels, int BitsPerSample, SampleType Type)
{
	/// <summary>Bytes of one frame: a sample on every channel.</summary>
	public int BlockAlign => Channels * BitsPerSample / 8;

	public override string ToString() => string.Create(CultureInfo.InvariantCulture,
		$"{SampleRate} Hz, {Channels} ch, {BitsPerSample}-bit {(Type == SampleType.Float ? "float" : "integer")}");
}
