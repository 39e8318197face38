using System.Collections.Frozen;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using LanmeRia.Wire;

namespace LanmeRia.Core;

/// <summary>One interface address a host can listen on, as the OS reports it.</summary>
public sealed record LocalAddress(IPAddress Address, bool Up, NetworkInterfaceType Type, bool Virtual);

/// <summary>
/// Which of this computer's addresses a phone is offered, and what order they are offered in.
/// NetworkInterface and IPInterfaceProperties live here; the choice itself is pure, because what
/// has to be pinned is not which interfaces exist on a given machine but that on ONE machine the
/// address this computer could actually be reached at is offered before two other computers'
/// link-local ones.
/// </summary>
public static class InviteAddresses
{
    /// <summary>At most this many addresses travel in one invite.</summary>
    public const int Most = 6;

    /// <summary>
    /// Down interfaces and ungrouped addresses are dropped; the rest sort by group, then real LAN
    /// adapters first, then OS order. Duplicates are removed ignoring the zone, keeping the
    /// best-ranked spelling, and at most Most survive.
    /// </summary>
    public static IReadOnlyList<string> Choose(IEnumerable<LocalAddress> addresses) =>
        addresses
            .Where(local => local.Up)
            .Select((local, index) => (Local: local, Group: Group(local.Address), Index: index))
            .Where(item => item.Group >= 0)
            .OrderBy(item => item.Group)
            .ThenBy(item => IsLan(item.Local) ? 0 : 1)
            .ThenBy(item => item.Index)
            .Select(item => Spell(item.Local.Address))
            .DistinctBy(HostInvite.WithoutZone, StringComparer.Ordinal)
            .Take(Most)
            .ToList();

    /// <summary>
    /// Whether an interface should never be offered, by what it is called. Type says it is not a
    /// cable, Virtual says the OS already knows it for one; what remains is the VPNs and tunnels
    /// that say so in their names and never under NetworkInterfaceType.Tunnel.
    /// </summary>
    public static bool LooksVirtual(string name, string description) =>
        Words(name).Concat(Words(description)).Any(VirtualWords.Contains);

    /// <summary>
    /// Splits on any non-letter-or-digit and lowercases, so "TAP-Windows" yields "tap" and
    /// "windows" and matches whole words only.
    /// </summary>
    private static IEnumerable<string> Words(string text)
    {
        var start = -1;
        for (var i = 0; i <= text.Length; i++)
        {
            // The loop runs one past the end so a word reaching the last character is still
            // yielded.
            var cut = i < text.Length && char.IsLetterOrDigit(text[i]);
            if (cut && start < 0)
            {
                start = i;
                continue;
            }
            if (!cut && start >= 0)
            {
                yield return text[start..i].ToLowerInvariant();
                start = -1;
            }
        }
    }

    /// <summary>A real wired or wireless adapter that is not marked virtual.</summary>
    private static bool IsLan(LocalAddress local) =>
        !local.Virtual && local.Type is
            NetworkInterfaceType.Ethernet or NetworkInterfaceType.Ethernet3Megabit
            or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx
            or NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.GigabitEthernet;

    /// <summary>What preference group an address belongs to, lower being the better bet.</summary>
    private static int Group(IPAddress address)
    {
        // A mapped address is classed as the IPv4 it carries.
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }
        var bytes = address.GetAddressBytes();
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            // RFC 1918, then RFC 6598 (carrier-grade NAT) — both are real addresses a phone on
            // the same network really can reach. Anything else may well be somebody else's.
            if (bytes[0] is 10 || (bytes[0] is 172 && (bytes[1] & 0xF0) == 16) || (bytes[0] is 192 && bytes[1] == 168))
            {
                return 0;
            }
            if (bytes[0] is 100 && (bytes[1] & 0xC0) == 64)
            {
                return 1;
            }
            return -1;
        }
        if (address.AddressFamily != AddressFamily.InterNetworkV6)
        {
            return -1;
        }
        if (address.IsIPv6LinkLocal)
        {
            return 3;   // reachable only by a phone on the same wire.
        }
        // fc00::/7 covers both fc and fd prefixes; global IPv6 and everything else return -1 and
        // are never offered.
        return (bytes[0] & 0xFE) == 0xFC ? 2 : -1;   // ULA
    }

    /// <summary>
    /// Hamachi's adapter is an Ethernet one and says so nowhere Type can see; what every one of
    /// these names has in common is that it never took a cable.
    /// </summary>
    private static readonly FrozenSet<string> VirtualWords = new[]
    {
        "virtual", "vethernet", "virtualbox", "vbox", "vmware", "tap", "tun", "wintun", "wireguard",
        "tailscale", "zerotier", "vpn", "openvpn", "nordlynx", "hamachi", "tunnel", "teredo",
        "isatap", "pseudo", "loopback", "bluetooth", "wsl", "docker", "npcap",
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// An IPv6 literal the way LanmeRia's host section wants to read it, with its zone on;
    /// <see cref="HostInvite.WithoutZone"/> takes it off again when comparing addresses.
    /// </summary>
    private static string Spell(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }
        var text = IpCanon.Canonical(address.ToString()) ?? address.ToString();
        // The zone is appended only for link-local addresses that carry a scope, since only those
        // need it to be reached.
        return address.IsIPv6LinkLocal && address.ScopeId != 0 ? $"{text}%{address.ScopeId}" : text;
    }
}
