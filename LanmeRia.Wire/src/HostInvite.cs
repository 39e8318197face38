using System.Globalization;
using System.Text;
using System.Text.Json;

namespace LanmeRia.Wire;

/// <summary>A host's invite, carried as a <c>lanmeria://join</c> link.</summary>
/// <param name="Port">The port the joiner connects to.</param>
/// <param name="Kind">The sharing device (<c>mac</c>/<c>ipad</c>/<c>iphone</c>); optional.</param>
public sealed record HostInvite(
  string Name,
  string Id,
  string Code,
  ushort Port,
  IReadOnlyList<string> Addresses,
  string Kind = null)
{
  /// <summary>The invite format version this build parses.</summary>
  public const int Version = 1;

  /// <summary>At most this many addresses are kept.</summary>
  public const int MostAddresses = 8;

  const string Prefix = "lanmeria://join?d=";

  /// <summary>Which invite format this value speaks.</summary>
  public int V { get; init; } = Version;

  /// <summary>Tablet and phone hosts are joined directly; any other kind pairs as a computer.</summary>
  public InviteRoute Route
    => Kind?.ToLowerInvariant() is "ipad" or "iphone" ? InviteRoute.JoinPhoneHost : InviteRoute.PairComputer;

  /// <summary>The card content: base64url of the canonical UTF-8 JSON this type writes.</summary>
  public string ToUrl()
  {
    // Base64url without padding keeps the link free of characters that need escaping.
    return Prefix + Convert.ToBase64String(Json())
      .TrimEnd('=')
      .Replace('+', '-')
      .Replace('/', '_');
  }

  /// <summary>JSON with its keys in sorted order, so equal invites give equal bytes.</summary>
  byte[] Json()
  {
    // Keys are written in sorted order by hand so equal invites give byte-identical links.
    var json = new StringBuilder(256).Append("{\"addresses\":[");
    for (var index = 0; index < Addresses.Count; index++)
    {
      if (index > 0) json.Append(',');
      AppendString(json, Addresses[index]);
    }
    json.Append("],\"code\":");
    AppendString(json, Code);
    json.Append(",\"id\":");
    AppendString(json, Id);
    // A null kind is left out entirely rather than written as JSON null.
    if (Kind is not null)
    {
      json.Append(",\"kind\":");
      AppendString(json, Kind);
    }
    json.Append(",\"name\":");
    AppendString(json, Name);
    json.Append(CultureInfo.InvariantCulture, $",\"port\":{Port},\"v\":{V}}}");
    return Encoding.UTF8.GetBytes(json.ToString());
  }

  /// <summary>RFC 8259 string body, escaping quotes, backslashes and control characters.</summary>
  static void AppendString(StringBuilder json, string text)
  {
    json.Append('"');
    foreach (var ch in text)
    {
      if (ch == '"') json.Append("\\\"");
      else if (ch == '\\') json.Append("\\\\");
      else if (ch == '\n') json.Append("\\n");
      else if (ch == '\r') json.Append("\\r");
      else if (ch == '\t') json.Append("\\t");
      else if (ch == '\b') json.Append("\\b");
      else if (ch == '\f') json.Append("\\f");
      else if (ch < ' ') json.Append(CultureInfo.InvariantCulture, $"\\u{(int) ch:x4}");
      else json.Append(ch);
    }
    json.Append('"');
  }

  /// <summary>Reads a link the way the join flow needs: usable or a reason, never a silent something else.</summary>
  public static InviteReading Read(string link, ushort commandPort = Ports.Command)
  {
    var uri = JoinLink(link);
    if (uri is null) return InviteReading.Refused(InviteReason.NotAnInvite);
    switch (Parse(uri))
    {
      case {} invite:
      {
        // Only private, zone-free, de-duplicated addresses are kept for the join flow.
        var tryable = invite with {Addresses = Tryable(invite.Addresses)};
        // Phone hosts are kept even with no tryable address; computer hosts need the command port
        // and at least one address.
        if (invite.Route is InviteRoute.JoinPhoneHost)
          return InviteReading.Kept(tryable, InviteRoute.JoinPhoneHost);
        if (invite.Port == commandPort && tryable.Addresses.Count > 0)
          return InviteReading.Kept(tryable, InviteRoute.PairComputer);
        break;
      }
    }
    // A link that fails only because of a newer version is reported as unsupported rather than
    // malformed.
    var version = ClaimedVersion(uri);
    return InviteReading.Refused(version > Version ? InviteReason.UnsupportedVersion : InviteReason.MalformedInvite);
  }

  /// <summary>The invite the link carries when one parses, for checks that exist per link.</summary>
  public static HostInvite Parse(string link)
  {
    if (JoinLink(link) is not {} uri) return null;
    return Parse(uri);
  }

  /// <summary>Addresses worth showing and trying: private hosts without zone, in order, one copy each.</summary>
  public static IReadOnlyList<string> Tryable(IEnumerable<string> addresses)
  {
    var seen = new HashSet<string>(StringComparer.Ordinal);
    var kept = new List<string>();
    foreach (var text in addresses)
    {
      // Collection stops once eight addresses are kept, so later entries are never read.
      if (kept.Count == MostAddresses) break;
      if (!IsPrivateLiteral(text)) continue;
      var address = WithoutZone(text);
      var key = Canonical(address);
      // Canonical spelling detects duplicates, but the first spelling seen is what is kept.
      if (key is not null && seen.Add(key)) kept.Add(address);
    }
    return kept;
  }

  /// <summary>The address with any IPv6 zone cut off.</summary>
  public static string WithoutZone(string text)
  {
    var index = text.IndexOf('%', StringComparison.Ordinal);
    if (index >= 0) return text[..index];
    return text;
  }

  /// <summary>
  /// Addresses are compared by sequence, which record equality would not do for a list.
  /// </summary>
  public bool Equals(HostInvite other)
    => other is not null
      && Name == other.Name
      && Id == other.Id
      && Code == other.Code
      && Port == other.Port
      && Kind == other.Kind
      && V == other.V
      && Addresses.SequenceEqual(other.Addresses, StringComparer.Ordinal);

  public override int GetHashCode()
  {
    var hash = new HashCode();
    hash.Add(Name, StringComparer.Ordinal);
    hash.Add(Id, StringComparer.Ordinal);
    hash.Add(Code, StringComparer.Ordinal);
    hash.Add(Port);
    hash.Add(Kind, StringComparer.Ordinal);
    hash.Add(V);
    foreach (var address in Addresses)
      hash.Add(address, StringComparer.Ordinal);
    return hash.ToHashCode();
  }

  /// <summary>The link as a <c>lanmeria://join</c> URI, or null.</summary>
  static Uri JoinLink(string link)
  {
    if (!Uri.TryCreate(link, UriKind.Absolute, out var uri)) return null;
    // Scheme and host match without regard to case.
    if (!uri.Scheme.Equals("lanmeria", StringComparison.OrdinalIgnoreCase)) return null;
    if (!uri.Host.Equals("join", StringComparison.OrdinalIgnoreCase)) return null;
    return uri;
  }

  /// <summary>Decodes the <c>d=</c> query value without Uri's unrelated rules.</summary>
  static byte[] Payload(Uri uri)
  {
    if (QueryValue(uri.Query, "d") is not {} encoded) return null;
    return FromBase64Url(encoded);
  }

  /// <summary>The invite in the link's payload, or null.</summary>
  static HostInvite Parse(Uri uri)
  {
    if (Payload(uri) is not {} json) return null;
    try
    {
      using var document = JsonDocument.Parse(json);
      var root = document.RootElement;
      if (root.ValueKind != JsonValueKind.Object) return null;
      // Every key is read once so that a malformed property surfaces here, inside the try.
      ReadEveryKey(root);
      if (!root.TryGetProperty("v", out var version)
          || version.ValueKind != JsonValueKind.Number
          || !version.TryGetInt32(out var parsed)
          || parsed != Version) return null;
      if (Text(root, "name") is not {} name || string.IsNullOrWhiteSpace(name)) return null;
      if (Text(root, "id") is not {} id || string.IsNullOrWhiteSpace(id)) return null;
      if (Text(root, "code") is not {} code || !IsCode(code)) return null;
      if (!root.TryGetProperty("port", out var portElement)
          || portElement.ValueKind != JsonValueKind.Number
          || !portElement.TryGetUInt16(out var port)
          || port == 0) return null;
      if (!root.TryGetProperty("addresses", out var addresses)
          || addresses.ValueKind != JsonValueKind.Array) return null;
      string kind = null;
      if (root.TryGetProperty("kind", out var kindElement)
        && kindElement.ValueKind != JsonValueKind.Null)
      {
        if (kindElement.ValueKind != JsonValueKind.String) return null;
        kind = kindElement.GetString();
      }

      var local = new List<string>();
      foreach (var element in addresses.EnumerateArray())
      {
        // One non-string entry rejects the whole invite rather than being skipped.
        if (element.ValueKind != JsonValueKind.String) return null;
        if (element.GetString() is {} text && IsLocalLiteral(text))
          local.Add(WithoutZone(text));
      }
      // An invite with no usable address is refused.
      return local.Count == 0 ? null : new(name, id, code, port, local, kind);
    }
    catch (Exception ex) when (ex is JsonException or InvalidOperationException)
    {
      return null;
    }
  }

  /// <summary>The version the payload claims, or null when it claims none.</summary>
  static int? ClaimedVersion(Uri uri)
  {
    if (Payload(uri) is not {} json) return null;
    try
    {
      using var document = JsonDocument.Parse(json);
      var root = document.RootElement;
      if (root.ValueKind != JsonValueKind.Object) return null;
      ReadEveryKey(root);
      if (!root.TryGetProperty("v", out var version)
          || version.ValueKind != JsonValueKind.Number
          || !version.TryGetInt32(out var parsed)) return null;
      return parsed;
    }
    catch (Exception ex) when (ex is JsonException or InvalidOperationException)
    {
      return null;
    }
  }

  /// <summary>Reads every property name of the object once.</summary>
  static void ReadEveryKey(JsonElement root)
  {
    foreach (var property in root.EnumerateObject())
    {
      _ = property.Name;
    }
  }

  /// <summary>The string value of one key, or null when it is absent or not a string.</summary>
  static string Text(JsonElement root, string key)
  {
    if (!root.TryGetProperty(key, out var element) || element.ValueKind != JsonValueKind.String) return null;
    return element.GetString();
  }

  /// <summary>A 6-digit pairing code.</summary>
  static bool IsCode(string code) => code.Length == 6 && code.All(char.IsAsciiDigit);

  /// <summary>The unescaped value of the first <paramref name="name"/> parameter, or null.</summary>
  static string QueryValue(string query, string name)
  {
    foreach (var part in query.TrimStart('?').Split('&'))
    {
      var eq = part.IndexOf('=', StringComparison.Ordinal);
      var key = Uri.UnescapeDataString(eq < 0 ? part : part[..eq]);
      if (key != name) continue;
      // A key with no equals sign counts as found with no value, and later duplicates are ignored.
      return eq < 0 ? null : Uri.UnescapeDataString(part[(eq + 1)..]);
    }
    return null;
  }

  /// <summary>Base64url or standard base64, with optional padding.</summary>
  static byte[] FromBase64Url(string text)
  {
    // Standard and url alphabets are both accepted; anything else, or empty text, is refused
    // before decoding.
    if (text.Length == 0 || !text.All(c => char.IsAsciiLetterOrDigit(c)
      || c is '-' or '_' or '+' or '/' or '='))
      return null;
    var padded = text.Replace('-', '+').Replace('_', '/');
    // Padding is restored to a multiple of four, e.g. a length of 10 gets two equals signs.
    padded += new string('=', (4 - padded.Length % 4) % 4);
    var buffer = new byte[padded.Length / 4 * 3];
    if (!Convert.TryFromBase64String(padded, buffer, out var written)) return null;
    return buffer[..written];
  }

  /// <summary>A valid IP literal that is neither loopback nor unspecified.</summary>
  static bool IsLocalLiteral(string text)
  {
    var canonical = Canonical(text);
    if (canonical is null) return false;
    var loopback = canonical.StartsWith("127.", StringComparison.Ordinal);
    var unspecified = canonical is "::1" or "0.0.0.0" or "::";
    return !loopback && !unspecified;
  }

  /// <summary>Whether <paramref name="text"/> is a private, link-local or shared-space literal.</summary>
  static bool IsPrivateLiteral(string text)
  {
    if (!IsLocalLiteral(text) || Canonical(text) is not {} address) return false;
    if (!address.Contains(':', StringComparison.Ordinal))
    {
      // Canonical IPv4 is four decimal octets, so parsing each part cannot fail here.
      var octets = address.Split('.').Select(part => int.Parse(part, NumberStyles.None, CultureInfo.InvariantCulture)).ToArray();
      // Accepted are 10/8, 172.16/12, 192.168/16, 169.254/16 and 100.64/10.
      return octets[0] switch
      {
        10 => true,
        172 => octets[1] is >= 16 and <= 31,
        192 => octets[1] == 168,
        169 => octets[1] == 254,
        100 => octets[1] is >= 64 and <= 127,
        _ => false
      };
    }
    // A leading colon means the first group is zero, as in "::".
    var first = address.StartsWith(':') ? 0 : int.Parse(address.AsSpan(0, address.IndexOf(':', StringComparison.Ordinal)), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
    // Masks match fe80::/10 link-local and fc00::/7 unique-local addresses.
    return (first & 0xffc0) == 0xfe80 || (first & 0xfe00) == 0xfc00;
  }

  /// <summary>A literal's canonical spelling, or null when it is not a valid address.</summary>
  static string Canonical(string text)
  {
    var colons = text.Count(c => c == ':');
    var percent = text.IndexOf('%', StringComparison.Ordinal);
    // Two or more colons mark IPv6, where a zone is allowed; a single colon, such as host:port, or
    // a zone on IPv4 is refused.
    if (colons >= 2)
    {
      if (percent >= 0 && !IsZone(text.AsSpan(percent + 1))) return null;
    }
    else if (colons == 1 || percent >= 0) return null;
    return IpCanon.Canonical(text);
  }

  static bool IsZone(ReadOnlySpan<char> zone)
  {
    if (zone.IsEmpty) return false;
    foreach (var ch in zone)
    {
      if (!char.IsAsciiLetterOrDigit(ch) && ch is not ('-' or '.' or '_')) return false;
    }
    return true;
  }
}
