/*
 * Declares the Windows Imaging Component COM surface the frame decoder drives. A caller creates
 * the factory once, then per image asks it for a stream over the JPEG bytes, a JPEG decoder
 * initialised on that stream, frame 0, an optional scaler and a BGRA format converter, whose
 * CopyPixels fills the caller's buffer. Each interface derives from IUnknown, so its methods bind
 * to vtable slots strictly in declaration order after IUnknown's three.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace LanmeRia.Host;

/// <summary>
/// The slice of Windows Imaging Component the send pump decodes a camera frame with: a JPEG
/// to BGRA, Fant-scaled where the reduction is big enough to earn it.
///
/// <para><b>The vtable order is Microsoft's published one</b>; slots this pump never calls are
/// parameterless placeholders purely to hold their position. A method added to one of these
/// interfaces must go at its end or the calls shift under the pump's feet.</para>
/// </summary>
internal static class Wic
{
    /// <summary>
    /// throwOnError makes a missing class registration throw here instead of returning a null type;
    /// the cast then queries the object for IWICImagingFactory through that interface's Guid
    /// attribute.
    /// </summary>
    private static readonly Guid FactoryClsid = new("cacaf262-9370-4615-a13b-9f5539da4c0a");

    /// <summary>The decoder and scaler options the pump uses.</summary>
    public const int DecodeMetadataCacheOnDemand = 0;
    /// <summary>
    /// Passed as the scaler's mode; the decoder picks Fant when the scaled width is under half the
    /// source, e.g. 4096 to 1920 (3840 &lt; 4096) is Fant, 3000 to 1920 is Linear.
    /// </summary>
    public const int InterpolationLinear = 1;
    public const int InterpolationFant = 3;

    /// <summary>Creates WIC's imaging factory from its CLSID.</summary>
    public static IWICImagingFactory CreateFactory() =>
        (IWICImagingFactory)Activator.CreateInstance(Type.GetTypeFromCLSID(FactoryClsid, throwOnError: true)!)!;

    /// <summary>
    /// Passed by ref to the converter, so every pixel lands as four bytes B, G, R, A, read as a
    /// uint with blue lowest.
    /// </summary>
    public static readonly Guid PixelFormat32bppBGRA = new("6fddc324-4e03-4bfe-b185-3d77768dc90f");
    public static readonly Guid ContainerFormatJpeg = new("19e4a5aa-5662-4fc5-a0c0-1758028e1057");

    /// <summary>A rectangle, the unmanaged way: left, top, right, bottom is not what WIC expects.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Rect
    {
        /// <summary>
        /// For a covering crop the decoder sets X and Y to the centring offset, e.g. a 300-wide
        /// scaled image into a 256 tile gives X = 22.
        /// </summary>
        public int X, Y;
        public int Width, Height;
    }

    [ComImport, Guid("00000120-a8f2-4877-ba0a-fd2b6645fb94"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWICBitmapSource
    {
        void GetSize(out uint width, out uint height);
        void GetPixelFormat(out Guid format);
        void GetResolution(out double dpiX, out double dpiY);
        void CopyPalette(nint palette);
        /// <summary>
        /// size counts only the bytes the copy reaches: row stride times Height-1 plus one last row
        /// of Width*4, e.g. a 2x2 rect in a 4-pixel-wide buffer gives 16 + 8 = 24.
        /// </summary>
        void CopyPixels(ref Rect rect, int stride, uint size, nint buffer);
    }

    [ComImport, Guid("3b16811b-6a43-4ec9-a813-3d930c13b940"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWICBitmapFrameDecode : IWICBitmapSource
    {
        /// <summary>
        /// ComImport interfaces do not inherit their base's slots, so each derived interface
        /// repeats IWICBitmapSource's five methods first.
        /// </summary>
        void GetSize(out uint width, out uint height);
        void GetPixelFormat(out Guid format);
        void GetResolution(out double dpiX, out double dpiY);
        void CopyPalette(nint palette);
        void CopyPixels(ref Rect rect, int stride, uint size, nint buffer);
        /// <summary>
        /// Declared without parameters and never called; they only keep the slots after them in
        /// place.
        /// </summary>
        void GetMetadataQueryReader();
        void GetColorContexts();
        void GetThumbnail();
    }

    [ComImport, Guid("00000302-a8f2-4877-ba0a-fd2b6645fb94"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWICBitmapScaler : IWICBitmapSource
    {
        void GetSize(out uint width, out uint height);
        void GetPixelFormat(out Guid format);
        void GetResolution(out double dpiX, out double dpiY);
        void CopyPalette(nint palette);
        void CopyPixels(ref Rect rect, int stride, uint size, nint buffer);
        /// <summary>
        /// Follows the five IWICBitmapSource slots, so it lands in the scaler's own first slot.
        /// </summary>
        void Initialize(IWICBitmapSource source, uint width, uint height, int mode);
    }

    [ComImport, Guid("9edde9e7-8dee-47ea-99df-e6faf2ed44bf"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWICBitmapDecoder
    {
        void QueryCapability();
        void Initialize(IWICStream stream, int cacheOptions);
        void GetContainerFormat();
        void GetDecoderInfo();
        void CopyPalette();
        void GetMetadataQueryReader();
        void GetPreview();
        void GetColorContexts();
        void GetThumbnail();
        void GetFrameCount();
        /// <summary>
        /// The returned frame is a COM object the caller releases along with the decoder.
        /// </summary>
        IWICBitmapFrameDecode GetFrame(uint index);
    }

    [ComImport, Guid("00000301-a8f2-4877-ba0a-fd2b6645fb94"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWICFormatConverter : IWICBitmapSource
    {
        void GetSize(out uint width, out uint height);
        void GetPixelFormat(out Guid format);
        void GetResolution(out double dpiX, out double dpiY);
        void CopyPalette(nint palette);
        void CopyPixels(ref Rect rect, int stride, uint size, nint buffer);
        /// <summary>
        /// The decoder passes zeros for dither, palette, threshold and palette type, as BGRA needs
        /// no palette.
        /// </summary>
        void Initialize(IWICBitmapSource source, ref Guid format, int dither, nint palette, double alphaThreshold, int paletteType);
    }

    [ComImport, Guid("ec5ec8a9-c395-4314-9c77-54d7a935ff70"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWICImagingFactory
    {
        void CreateDecoderFromFilename();
        IWICBitmapDecoder CreateDecoderFromStream(IWICStream stream, nint vendor, int metadataOptions);
        void CreateDecoderFromFileHandle();
        void CreateComponentInfo();
        IWICBitmapDecoder CreateDecoder(ref Guid containerFormat, nint vendor);
        void CreateEncoder();
        void CreatePalette();
        IWICFormatConverter CreateFormatConverter();
        IWICBitmapScaler CreateBitmapScaler();
        void CreateBitmapClipper();
        void CreateBitmapFlipRotator();
        IWICStream CreateStream();
    }

    [ComImport, Guid("135ff860-22b7-4ddf-b0f6-218f4f299a43"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IWICStream
    {
        /// <summary>
        /// IStream's methods come first in IWICStream's vtable; only the last three slots are WIC's
        /// own.
        /// </summary>
        void Read();
        void Write();
        void Seek();
        void SetSize();
        void CopyTo();
        void Commit();
        void Revert();
        void LockRegion();
        void UnlockRegion();
        void Stat();
        void Clone();
        void InitializeFromIStream(System.Runtime.InteropServices.ComTypes.IStream stream);
        void InitializeFromFilename();
        /// <summary>
        /// The buffer is read from in place, so the decoder keeps the JPEG pinned in a fixed block
        /// until CopyPixels finishes.
        /// </summary>
        void InitializeFromMemory(nint buffer, uint size);
    }
}
