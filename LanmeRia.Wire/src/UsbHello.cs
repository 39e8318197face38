using System.Globalization;

namespace LanmeRia.Wire;

/// <summary>
/// The one bound on a HELLO's name and id: 64 text elements, the longest phone name the host
/// keeps (<c>PairingDesk.LongestPhoneName</c> in Core cuts names the same way).
/// </summary>
public static class UsbHello
{
    public const int MostTextElements = 64;

    /// <summary>The text cut to the bound, whole text elements only.</summary>
    public static string Cut(string text)
    {
        var info = new StringInfo(text);
        return info.LengthInTextElements > MostTextElements
            ? info.SubstringByTextElements(0, MostTextElements)
            : text;
    }

    /// <summary>Whether a decoded field is within the bound.</summary>
    public static bool Fits(string text) => new StringInfo(text).LengthInTextElements <= MostTextElements;
}
