/*
 * Answers the advice questions for this Windows machine: whether it is on a LAN, whether such a
 * LAN is public, whether the camera is allowed and whether Apple devices are present. LanAdapters
 * narrows the machine's interfaces to usable IPv4 LAN adapters, Connections asks the Windows
 * network list COM objects for each connected connection's adapter and category, and AnyPublic
 * joins the two by adapter id. Camera consent is read through the registry wrapper, and Apple
 * device presence is whatever the injected callback reports.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace LanmeRia.Host;

/// <summary>
/// The real advice checks.</summary>
public sealed class WindowsAdviceProbe : IAdviceProbe
{
    private readonly Func<bool> usbmuxPresent;

    private readonly IRegistryValues registry = new WindowsRegistry();

    /// <summary>
    /// The callback is called on every AppleDevicesPresent query; its answer is not kept.
    /// </summary>
    public WindowsAdviceProbe(Func<bool> usbmuxPresent)
        => this.usbmuxPresent = usbmuxPresent;

    /// <summary>Public means what Windows calls the category of a
    /// connection on one of our LAN adapters.</summary>
    public bool NetworkIsPublic()
        => AnyPublic(LanAdapters().Select(a => a.Id).ToList(),
                     Connections());

    /// <summary>
    /// True as soon as one adapter passes the LanAdapters filter; with no interfaces at all the
    /// answer is false.
    /// </summary>
    public bool OnNetwork() => LanAdapters().Any();

    public bool CameraAllowed() => CameraConsent.Allowed(registry);

    public bool AppleDevicesPresent() => usbmuxPresent();

    /// <summary>Only an adapter we would call "on the network" can make
    /// a machine public.</summary>
    internal static bool AnyPublic(IReadOnlyCollection<string> lanAdapterIds,
        IEnumerable<(string Adapter, NetworkCategory Category)> connections)
        => connections.Any(c => c.Category == NetworkCategory.NLM_NETWORK_CATEGORY_PUBLIC
            && lanAdapterIds.Contains(c.Adapter, StringComparer.OrdinalIgnoreCase));

    /// <summary>An adapter that is up, is neither loopback nor a tunnel,
    /// has a real IPv4 address and has an IPv4 gateway.</summary>
    internal static IEnumerable<NetworkInterface> LanAdapters()
        => NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter =>
            {
                // Down, loopback and tunnel interfaces are dropped before their IP properties are
                // read.
                if (adapter.OperationalStatus != OperationalStatus.Up)
                    return false;
                if (adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback
                    or NetworkInterfaceType.Tunnel)
                    return false;
                var properties = adapter.GetIPProperties();
                // Only IPv4 counts, and a 169.254.x.x link-local address, which Windows assigns
                // when no DHCP server answers, does not make an adapter usable.
                bool HasRealIpv4(UnicastIPAddressInformation address)
                {
                    if (address.Address.AddressFamily != AddressFamily.InterNetwork)
                        return false;
                    var text = address.Address.ToString();
                    return !text.StartsWith("169.254.", StringComparison.Ordinal);
                }
                bool HasOwnGateway(GatewayIPAddressInformation gateway)
                    => gateway.Address.AddressFamily == AddressFamily.InterNetwork
                        && !gateway.Address.Equals(IPAddress.Any);
                return properties.UnicastAddresses.Any(HasRealIpv4)
                    && properties.GatewayAddresses.Any(HasOwnGateway);
            });

    /// <summary>Windows' own record of every connected connection: the
    /// adapter it runs on and the category of its network.</summary>
    internal static List<(string Adapter, NetworkCategory Category)> Connections()
    {
        var result = new List<(string, NetworkCategory)>();
        // The class id creates the COM object used through INetworkListManager; passing true to
        // GetTypeFromCLSID makes an unknown class throw rather than return null.
        var manager = (INetworkListManager)Activator.CreateInstance(
            Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"), true)!)!;
        IEnumNetworkConnections? connections = null;
        try
        {
            connections = manager.GetNetworkConnections();
            while (true)
            {
                // Connections are fetched one at a time; the result of Next is not inspected, so
                // the loop ends only when nothing is fetched or a null comes back.
                connections.Next(1, out var connection, out var fetched);
                if (fetched == 0 || connection is null) break;
                try
                {
                    // The continue still runs the finally below, so a disconnected connection is
                    // released too.
                    if (!connection.IsConnected) continue;
                    var network = connection.GetNetwork();
                    try
                    {
                        // The adapter GUID is written in braces and upper case; AnyPublic matches
                        // it against NetworkInterface ids ignoring case. The raw category integer
                        // is cast straight to NetworkCategory.
                        result.Add((connection.GetAdapterId().ToString("B").ToUpperInvariant(),
                                    (NetworkCategory)network.GetCategory()));
                    }
                    finally { Marshal.ReleaseComObject(network); }
                }
                finally { Marshal.ReleaseComObject(connection); }
            }
        }
        finally
        {
            // The enumeration is released even when a call in it throws, and the manager either
            // way.
            if (connections is not null) Marshal.ReleaseComObject(connections);
            Marshal.ReleaseComObject(manager);
        }
        return result;
    }

    /// <summary>
    /// With these COM imports the runtime calls members by their position in the interface's
    /// vtable, so they are declared in that order, unused ones included, up to the last one called;
    /// removing or reordering one would call the wrong native method.
    /// </summary>
    [ComImport, Guid("DCB00006-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface IEnumNetworkConnections
    {
        [return: MarshalAs(UnmanagedType.Interface)]
        object NewEnum();
        /// <summary>
        /// PreserveSig hands back the native result as the int instead of turning a failure into an
        /// exception.
        /// </summary>
        [PreserveSig] int Next(uint wanted, out INetworkConnection connection, out uint fetched);
    }

    [ComImport, Guid("DCB00002-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface INetwork
    {
        [return: MarshalAs(UnmanagedType.BStr)] string GetName();
        void SetName([MarshalAs(UnmanagedType.BStr)] string name);
        [return: MarshalAs(UnmanagedType.BStr)] string GetDescription();
        void SetDescription([MarshalAs(UnmanagedType.BStr)] string description);
        Guid GetNetworkId();
        int GetDomainType();
        [return: MarshalAs(UnmanagedType.Interface)] object GetNetworkConnections();
        void GetTimeCreatedAndConnected(
            out uint createdLow, out uint createdHigh,
            out uint connectedLow, out uint connectedHigh);
        bool IsConnectedToInternet { [return: MarshalAs(UnmanagedType.VariantBool)] get; }
        bool IsConnected { [return: MarshalAs(UnmanagedType.VariantBool)] get; }
        int GetConnectivity();
        int GetCategory();
    }

    [ComImport, Guid("DCB00005-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface INetworkConnection
    {
        INetwork GetNetwork();
        bool IsConnectedToInternet { [return: MarshalAs(UnmanagedType.VariantBool)] get; }
        bool IsConnected { [return: MarshalAs(UnmanagedType.VariantBool)] get; }
        int GetConnectivity();
        Guid GetConnectionId();
        Guid GetAdapterId();
    }

    [ComImport, Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface INetworkListManager
    {
        [return: MarshalAs(UnmanagedType.Interface)] object GetNetworks(int flags);
        [return: MarshalAs(UnmanagedType.Interface)] object GetNetwork(Guid networkId);
        IEnumNetworkConnections GetNetworkConnections();
    }
}
