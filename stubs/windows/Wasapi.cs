// Stand-in (net10.0 only) for avrt.dll's thread characteristics: does nothing and returns 0.
namespace LanmeRia.Host;

internal static class Wasapi
{
    public static nint AvSetMmThreadCharacteristicsW(string taskName, ref uint taskIndex) => 0;

    public static bool AvRevertMmThreadCharacteristics(nint handle) => false;
}
