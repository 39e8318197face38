using System.Runtime.InteropServices;
using LanmeRia.Core;

namespace LanmeRia.Host;

/// <summary>
/// Advertises the command port over DNS-SD through dnsapi: service type <c>_lanmeria._tcp</c>, the host's name as
/// the instance, its id and kind (the invite's fields) in the TXT record.
/// </summary>
public sealed unsafe class DnsSdAdvertiser(Action<string>? log) : IDisposable
{
    public const string ServiceType = "_lanmeria._tcp";

    private const uint RequestVersion1 = 1, RequestPending = 9506;

    private readonly Lock gate = new();
    /// <summary>Set when dnsapi finishes the registration; its next completion is the deregistration's.</summary>
    private volatile bool registered;
    /// <summary>Set when dnsapi finishes the deregistration; the memory it reads is freed only after.</summary>
    private readonly ManualResetEventSlim deregistered = new();
    private RegisterComplete? done;
    private string service = "";
    private nint instance;
    /// <summary>Kept in native memory until deregistered: dnsapi finishes the request later.</summary>
    private Request* request;

    /// <summary>What the last registration came to, for the headless summary.</summary>
    public string LastStatus { get; private set; } = "not registered";

    /// <summary>The TXT record: the host's id and kind, the invite's fields.</summary>
    public static IReadOnlyDictionary<string, string> TxtFor(HostIdentity identity) =>
        new Dictionary<string, string> { ["id"] = identity.Id, ["kind"] = identity.Kind };

    public void Register(string name, ushort port, IReadOnlyDictionary<string, string> txt)
    {
        lock (gate)
        {
            var keys = txt.Keys.Select(Marshal.StringToHGlobalUni).ToArray();
            var values = txt.Values.Select(Marshal.StringToHGlobalUni).ToArray();
            try
            {
                fixed (nint* keysPointer = keys, valuesPointer = values)
                    instance = DnsServiceConstructInstance($"{name}.{ServiceType}.local", $"{Environment.MachineName}.local",
                        0, 0, port, 0, 0, (uint)keys.Length, keysPointer, valuesPointer);
            }
            finally
            {
                foreach (var text in keys.Concat(values)) Marshal.FreeHGlobal(text);
            }
            done ??= Completed;
            service = $"{name}.{ServiceType} on port {port}";
            request = (Request*)NativeMemory.AllocZeroed((nuint)sizeof(Request));
            *request = new Request
            {
                Version = RequestVersion1,
                Instance = instance,
                Complete = Marshal.GetFunctionPointerForDelegate(done),
            };
            var status = DnsServiceRegister(request, 0);
            LastStatus = status == RequestPending
                ? $"registering {service}"
                : $"registering {name}.{ServiceType} failed: error {status}";
            log?.Invoke("dns-sd: " + LastStatus);
        }
    }

    /// <summary>dnsapi's completion: the first is the registration's, with its status; the next the deregistration's.</summary>
    private void Completed(uint status, nint context, nint completed)
    {
        if (registered)
        {
            deregistered.Set();
            return;
        }
        LastStatus = status == 0 ? service : $"registering {service} failed: error {status}";
        log?.Invoke("dns-sd: " + LastStatus);
        registered = true;
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (instance == 0) return;
            if (DnsServiceDeRegister(request, 0) == RequestPending) deregistered.Wait(TimeSpan.FromSeconds(2));
            DnsServiceFreeInstance(instance);
            NativeMemory.Free(request);
            instance = 0;
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void RegisterComplete(uint status, nint context, nint instance);

    /// <summary>DNS_SERVICE_REGISTER_REQUEST.</summary>
    [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    private struct Request
    {
        public uint Version;
        public uint InterfaceIndex;
        public nint Instance;
        public nint Complete;
        public nint Context;
        public nint Credentials;
        public int UnicastEnabled;
    }

    [DllImport("dnsapi.dll", CharSet = CharSet.Unicode)]
    private static extern nint DnsServiceConstructInstance(string serviceName, string hostName, nint ip4, nint ip6,
        ushort port, ushort priority, ushort weight, uint propertiesCount, nint* keys, nint* values);

    [DllImport("dnsapi.dll")]
    private static extern void DnsServiceFreeInstance(nint instance);

    [DllImport("dnsapi.dll")]
    private static extern uint DnsServiceRegister(Request* request, nint cancel);

    [DllImport("dnsapi.dll")]
    private static extern uint DnsServiceDeRegister(Request* request, nint cancel);
}
