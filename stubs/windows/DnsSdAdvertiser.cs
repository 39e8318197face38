// Stand-in (net10.0 only) for the Host's DnsSdAdvertiser, which registers the service through
// Windows' dnsapi: it records what it was asked to register, and sends nothing.
using LanmeRia.Core;

namespace LanmeRia.Host;

public sealed class DnsSdAdvertiser(Action<string>? log) : IDisposable
{
    public const string ServiceType = "_lanmeria._tcp";

    /// <summary>What was last asked, for the headless summary.</summary>
    public string LastStatus { get; private set; } = "not registered";

    /// <summary>The TXT record: the host's id and kind, the invite's fields.</summary>
    public static IReadOnlyDictionary<string, string> TxtFor(HostIdentity identity) =>
        new Dictionary<string, string> { ["id"] = identity.Id, ["kind"] = identity.Kind };

    public void Register(string name, ushort port, IReadOnlyDictionary<string, string> txt)
    {
        LastStatus = $"recorded {name}.{ServiceType} port {port} ({string.Join(' ', txt.Select(p => p.Key + "=" + p.Value))}), not sent: no dnsapi here";
        log?.Invoke("dns-sd: " + LastStatus);
    }

    public void Dispose()
    {
    }
}
