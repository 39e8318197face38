using System.Globalization;

namespace LanmeRia.Core;

/// <summary>Shape checks for a guest pass, and the paired reply's fields that carry it.</summary>
public static class GuestPass
{
    /// <summary>
    /// Sixty seconds of slack for pass renewal.
    /// </summary>
    public static readonly TimeSpan RenewalSlack = TimeSpan.FromSeconds(60);

    /// <summary>Serializes `,"seats":N,"plan":"<compact-jws>"` for the paired reply's extra
    /// fields; null unless the pass looks like a compact JWS.</summary>
    public static string? ReplyFields(int seats, string jws) =>
        LooksLikeJws(jws)
            ? string.Create(CultureInfo.InvariantCulture, $",\"seats\":{seats},\"plan\":\"{jws}\"")
            : null;

    /// <summary>Three non-empty dot-separated base64url segments.</summary>
    public static bool LooksLikeJws(string text)
    {
        var parts = text.Split('.');
        if (parts.Length != 3 || parts.Any(part => part.Length == 0)) return false;
        // Padding '=' and standard base64 '+' and '/' are refused; only the base64url alphabet and
        // dots pass.
        foreach (var c in text)
            if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
                  (c >= '0' && c <= '9') || c is '-' or '_' or '.')) return false;
        return true;
    }
}
