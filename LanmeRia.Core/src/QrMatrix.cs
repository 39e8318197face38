namespace LanmeRia.Core;

using global::Net.Codecrete.QrCodeGenerator;

/// <summary>
/// A QR code as the host draws it: the matrix, its error correction level,
/// and the pixels — nothing about the screen it ends up on. Encoded at
/// correction level M.
/// </summary>
public sealed class QrMatrix
{
	/// <summary>
	/// The fewest pixels a module is drawn with.
	/// </summary>
	public const int LeastPixelsPerModule = 2;

	/// <summary>
	/// The quiet zone the symbol travels with — four modules of background.
	/// </summary>
	public const int QuietZone = 4;

	private readonly QrCode code;

	private QrMatrix(QrCode code) => this.code = code;

	/// <summary>
	/// Encodes <paramref name="text"/> at correction level M.
	/// </summary>
	public static QrMatrix For(string text) =>
		new(QrCode.EncodeText(text, QrCode.Ecc.Medium));

	/// <summary>
	/// The modules drawn as 0 and the background as 255, the symbol's own
	/// four-module quiet zone included — so the per-side count is
	/// <see cref="SideWithQuietZone"/> times <paramref name="pixelsPerModule"/>.
	/// </summary>
	public byte[] Pixels(int pixelsPerModule)
	{
		// A value of zero would give an empty image and divide by zero below.
		ArgumentOutOfRangeException.ThrowIfLessThan(pixelsPerModule, 1);
		int side = SideWithQuietZone * pixelsPerModule;
		byte[] pixels = new byte[side * side];

		for (int y = 0; y < side; y++)
		{
			// Subtracting the quiet zone makes border coordinates negative or past Size; the
			// encoder's GetModule reports those as light, which draws the quiet zone.
			int module = y / pixelsPerModule - QuietZone;
			for (int x = 0; x < side; x++)
			{
				pixels[(y * side) + x]
					= this[x / pixelsPerModule - QuietZone, module] ? byte.MinValue : byte.MaxValue;
			}
		}

		return pixels;
	}

	/// <summary>
	/// How many modules a side holds, quiet zone included.
	/// </summary>
	public int SideWithQuietZone => code.Size + (QuietZone * 2);

	/// <summary>
	/// The error correction level the encoder settled on.
	/// </summary>
	public QrErrorCorrection ErrorCorrection => (QrErrorCorrection)code.ErrorCorrectionLevel;

	public int Size => code.Size;

	public bool this[int x, int y] => code.GetModule(x, y);

	/// <summary>
	/// The version the encoder settled on.
	/// </summary>
	public int Version => code.Version;

	/// <summary>
	/// How many pixels a module gets for the screen to carry it: the target
	/// in effective pixels, floored to whole screen pixels, and never fewer
	/// than <see cref="LeastPixelsPerModule"/>.
	/// </summary>
	public static int PixelsPerModule(int side, double targetDips, double pixelsPerDip)
	{
		ArgumentOutOfRangeException.ThrowIfLessThan(side, 1);

		// For 300 dips at 2.0 pixels per dip and a 33-module side, 600 / 33 floors to 18. A zero
		// or negative scale falls back to the minimum.
		int byTarget = pixelsPerDip > 0
			? (int)Math.Floor(targetDips * pixelsPerDip / side)
			: 0;
		return Math.Max(LeastPixelsPerModule, byTarget);
	}
}
