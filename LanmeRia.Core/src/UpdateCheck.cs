using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace LanmeRia.Core;

/// <summary>
/// Asks whether a newer version is out. It asks at most once a day, only
/// when the phone cable is attached, and it uploads nothing — it fetches the
/// small public latest.json file and stops.
/// </summary>
public sealed class UpdateCheck
{
    public static readonly Uri LatestUrl = new("https://updates.example/windows/latest.json");

    /// <summary>Largest answer read; an answer that fills it is refused.</summary>
    public const int MostBytes = 64 * 1024;

    public static readonly TimeSpan Every = TimeSpan.FromHours(24);
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// <summary>The version running.</summary>
    public Version Current { get; init; } =
        Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);

    private readonly HttpClient http;
    private readonly Func<DateTimeOffset> clock;
    private readonly ISettings settings;
    private int running;

    /// <summary>
    /// The clock is injected so the once-a-day rule can be tested.
    /// </summary>
    public UpdateCheck(HttpClient http, Func<DateTimeOffset> clock, ISettings settings)
    {
        this.http = http;
        this.clock = clock;
        this.settings = settings;
    }

    public Action<string>? Log { get; init; }

    /// <summary>Only started when the phone cable is attached; also never within a day of the last one.</summary>
    public async Task<UpdateOffer?> CheckIfDueAsync(bool phoneConnected)
    {
        if (!phoneConnected) return null;
        var last = settings.LastUpdateCheck;
        if (last is not null && clock() - last.Value < Every) return null;
        // Only one check runs at a time; a second caller while one is in flight gets null instead
        // of waiting.
        if (Interlocked.Exchange(ref running, 1) == 1) return null;

        try
        {
            // The time is stored before the request, so a failed or timed-out attempt still waits
            // a full day before the next try.
            settings.LastUpdateCheck = clock();

            // One 15-second token covers both the request and the body read.
            using var cts = new CancellationTokenSource(Timeout);
            HttpResponseMessage response;
            try
            {
                // Headers-only completion lets the body be read through the capped loop below
                // rather than buffered whole.
                response = await http.GetAsync(LatestUrl, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            }
            catch (Exception) { Log?.Invoke("update check: couldn't reach the site"); return null; }

            using (response)
            {
                if (!response.IsSuccessStatusCode) { Log?.Invoke("update check: getting no answer"); return null; }

                byte[] buffer;
                int total;
                try
                {
                    using var stream = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
                    buffer = new byte[MostBytes];
                    total = 0;
                    int read;
                    while (total < MostBytes && (read = await stream.ReadAsync(buffer.AsMemory(total), cts.Token).ConfigureAwait(false)) > 0)
                        total += read;
                }
                catch (Exception) { Log?.Invoke("update check: losing the cable during the check"); return null; }
                // The loop stops at MostBytes, so a full buffer cannot be told apart from a longer
                // answer; a body of exactly 65536 bytes is refused too.
                if (total == MostBytes) return null;            // a full buffer means the answer is too big
                return Parse(buffer.AsSpan(0, total));
            }
        }
        finally { Interlocked.Exchange(ref running, 0); }
    }

    /// <summary>Exposed for tests. A version equal to or lower than ours means nothing to offer; so does anything that isn't a clean version number, a whole https address, or a whole sha256.</summary>
    internal UpdateOffer? Parse(ReadOnlySpan<byte> json)
    {
        try
        {
            var reader = new Utf8JsonReader(json);
            using var doc = JsonDocument.ParseValue(ref reader);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (!root.TryGetProperty("version", out var v) || v.ValueKind != JsonValueKind.String) return null;
            if (!root.TryGetProperty("url", out var u) || u.ValueKind != JsonValueKind.String) return null;
            if (!root.TryGetProperty("sha256", out var h) || h.ValueKind != JsonValueKind.String) return null;

            if (!Version.TryParse(v.GetString(), out var version) || Whole(version) <= Whole(Current)) return null;
            if (!Uri.TryCreate(u.GetString(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) return null;

            var digest = h.GetString()!;
            // The digest must be exactly 64 hex characters; case is folded to lower below so
            // comparisons need not care.
            if (digest.Length != 64 || !digest.All(char.IsAsciiHexDigit)) return null;
            return new UpdateOffer(version, uri, digest.ToLower(CultureInfo.InvariantCulture));
        }
        catch (JsonException) { return null; }
    }

    private static Version Whole(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
