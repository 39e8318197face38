using System.Net;

namespace LanmeRia.Core;

internal static class Net {
    /// <summary>The endpoint's address in the normalised form senders are keyed by.</summary>
    public static string IpOf(IPEndPoint endpoint) => SenderLock.Normalize(endpoint.Address.ToString());
}
