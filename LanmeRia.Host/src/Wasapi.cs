using System.Runtime.InteropServices;

namespace LanmeRia.Host;

/// <summary>avrt.dll: the multimedia class scheduler's priority for the render thread.</summary>
internal static partial class Wasapi
{
    [LibraryImport("avrt.dll", StringMarshalling = StringMarshalling.Utf16)]
    public static partial nint AvSetMmThreadCharacteristicsW(string taskName, ref uint taskIndex);

    [LibraryImport("avrt.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool AvRevertMmThreadCharacteristics(nint handle);
}
