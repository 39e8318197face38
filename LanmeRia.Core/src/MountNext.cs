using System.Text.Json;

namespace LanmeRia.Core;

/// <summary>The reply to <c>/mount/next</c>.</summary>
public static class MountNext
{
    /// <summary>
    /// ok, the host's launch id, and whether this phone's camera is off on a multi-seat desk;
    /// <paramref name="guestFields"/> (empty, or starting with a comma) goes in before the
    /// closing brace.
    /// </summary>
    public static string Body(string? launchId, bool twoSeat, string guestFields) =>
        "{\"ok\":true,\"launch\":" + (launchId is null ? "null" : JsonSerializer.Serialize(launchId))
        + ",\"camera_off\":" + (twoSeat ? "true" : "false") + guestFields + "}";
}
