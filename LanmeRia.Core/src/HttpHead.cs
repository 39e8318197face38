using System.Globalization;
using System.Text;
using LanmeRia.Wire;

namespace LanmeRia.Core;

/// <summary>
/// An HTTP/1.1 request head as the host reads it off the socket. One more hand-rolled protocol
/// beside LanmeRia/1: no HTTP library exists that will look at a body length FIRST, and the whole
/// point of this port is to refuse early. Permissive about casing and header order.
/// </summary>
public sealed class HttpHead
{
    private static ReadOnlySpan<byte> HeadEnd => "\r\n\r\n"u8;
    private static readonly string[] Mounts = ["pd", "pu", "lr", "ll"];

    /// <summary>
    /// Only the four names that exist mean anything. An unknown value is not kept at all and the
    /// request is served as a plain one.
    /// </summary>
    internal static string? KnownMount(string value) =>
        Mounts.Contains(value) ? value : null;

    private readonly Dictionary<string, string> lanmeria;

    private HttpHead(string method, string path, string version, long? contentLength,
        string? mount, string? thermal, string? pressure,
        Dictionary<string, string> lanmeria, bool keepAlive)
    {
        Method = method;
        Path = path;
        Version = version;
        ContentLength = contentLength;
        Mount = mount;
        Thermal = thermal;
        Pressure = pressure;
        this.lanmeria = lanmeria;
        KeepAlive = keepAlive;
    }

    public string Method { get; }

    /// <summary>The request target as written, query included — <c>/export?thermal=hold</c>.</summary>
    public string Path { get; }

    /// <summary>The path with its query split off. <c>/export?thermal=hold</c> selects the route.</summary>
    public string Route
    {
        get
        {
            var mark = Path.IndexOf('?', StringComparison.Ordinal);
            return mark < 0 ? Path : Path[..mark];
        }
    }
    public string Version { get; }

    /// <summary>
    /// Null when the request frames its body some other way. A request can say BOTH
    /// Content-Length and Transfer-Encoding, so the transfer coding has to be watched too —
    /// honouring the length while ignoring the coding is the specific way two HTTP
    /// implementations come to read different requests off one stream.
    /// </summary>
    public long? ContentLength { get; }

    /// <summary>The mount a request says it is for, when its label is one this build knows.</summary>
    public string? Mount { get; }

    /// <summary>
    /// Velrilio Thermal's declaration of which frame it shows. The host trusts it for nothing, so
    /// it is just the trimmed value and no more.
    /// </summary>
    public string? Thermal { get; }

    /// <summary>Velrilio Thermal's assertion about recovery, as the trimmed header value.</summary>
    public string? Pressure { get; }
    public bool KeepAlive { get; }

    public string? Field(string name) => lanmeria.TryGetValue(name.ToLowerInvariant(), out var v) ? v : null;

    /// <summary>True when this was sent over loopback through the cable path.</summary>
    public bool IsCable(string? fromIp) =>
        IpCanon.IsLoopback(fromIp) && Field(Headers.Cable) is not null;

    public static HttpHeadResult TryParse(ReadOnlySpan<byte> buffer, out HttpHead? head,
        out int headLength, int maxHeadBytes = 16384)
    {
        head = null;
        headLength = 0;
        // Only the first maxHeadBytes are searched, so a head that has not ended by then is
        // TooLarge rather than NeedMore.
        var end = buffer[..Math.Min(buffer.Length, maxHeadBytes)].IndexOf(HeadEnd);
        if (end < 0)
        {
            // Shorter than the limit with no blank line yet means more bytes may still complete
            // the head.
            return buffer.Length < maxHeadBytes ? HttpHeadResult.NeedMore : HttpHeadResult.TooLarge;
        }

        var rest = buffer[..end];
        var lines = new List<string>();
        while (true)
        {
            var i = rest.IndexOf("\r\n"u8);
            if (i < 0)
            {
                break;
            }
            lines.Add(Encoding.UTF8.GetString(rest[..i]));
            rest = rest[(i + 2)..];
        }
        // The last line has no CRLF after it, because the slice stops at the blank line.
        lines.Add(Encoding.UTF8.GetString(rest));

        // Exactly three space-separated parts; a doubled space yields an empty part and is
        // Malformed.
        var request = lines[0].Split(' ');
        if (request.Length != 3 || request[0].Length == 0 || request[1].Length == 0
            || !request[2].StartsWith("HTTP/", StringComparison.Ordinal))
        {
            return HttpHeadResult.Malformed;
        }

        long? length = null;
        var chunked = false;
        string? mount = null, thermal = null, pressure = null;
        var close = false;
        var keepAlive = false;
        var lanmeria = new Dictionary<string, string>();
        foreach (var raw in lines.Skip(1))
        {
            var colon = raw.IndexOf(':', StringComparison.Ordinal);
            if (colon < 0)
            {
                continue;   // obs-fold continuation lines carry nothing we care about
            }
            var value = raw[(colon + 1)..].Trim(' ', '\t');
            switch (raw[..colon].ToLowerInvariant())
            {
                case "content-length":
                    // "5, 5" and "+5" both parse; only digits are a length.
                    if (value.Length == 0 || !value.All(char.IsAsciiDigit)
                        || !long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var len)
                        || (length is { } first && first != len))
                    {
                        return HttpHeadResult.Malformed;
                    }
                    length = len;
                    break;
                case "transfer-encoding":
                    // Any Transfer-Encoding, whatever its value, drops the length below, so the
                    // body is never framed by a Content-Length that sits beside it.
                    chunked = true;
                    break;
                case "x-mount":
                    // An unknown mount name becomes null, and a later X-Mount header overwrites an
                    // earlier one.
                    mount = KnownMount(value);
                    break;
                case "x-thermal":
                    thermal = value;
                    break;
                case "x-pressure":
                    pressure = value;
                    break;
                case "connection":
                    foreach (var option in value.Split(',', StringSplitOptions.TrimEntries))
                    {
                        close |= option.Equals("close", StringComparison.OrdinalIgnoreCase);
                        keepAlive |= option.Equals("keep-alive", StringComparison.OrdinalIgnoreCase);
                    }
                    break;
            }
            // Every x-lanmeria- header is kept under its lowercased name so Field can look it up
            // case-insensitively; the last duplicate wins.
            if (raw[..colon].ToLowerInvariant().StartsWith("x-lanmeria-", StringComparison.Ordinal))
            {
                lanmeria[raw[..colon].ToLowerInvariant()] = value;
            }
        }

        // Close always wins; otherwise HTTP/1.0 and 0.9 persist only with an explicit keep-alive,
        // and every other version persists by default.
        var persistent = !close && (request[2] is not ("HTTP/1.0" or "HTTP/0.9") || keepAlive);
        head = new HttpHead(request[0], request[1], request[2], chunked ? null : length,
            mount, thermal, pressure, lanmeria, persistent);
        // Head length includes the blank line, so the body starts right at headLength in the
        // buffer.
        headLength = end + HeadEnd.Length;
        return HttpHeadResult.Head;
    }

}
