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
    /// <summary>Set when dnsapi finishes a request; the memory it reads is freed only after.</summary>
    private readonly ManualResetEventSlim finished = new();
    private RegisterComplete? done;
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
            done ??= (_, _, _) => finished.Set();
            request = (Request*)NativeMemory.AllocZeroed((nuint)sizeof(Request));
            *request = new Request
            {
                Version = RequestVersion1,
                Instance = instance,
                Complete = Marshal.GetFunctionPointerForDelegate(done),
            };
            var status = DnsServiceRegister(request, 0);
            LastStatus = status == RequestPending
                ? $"{name}.{ServiceType} on port {port}"
                : $"registering {name}.{ServiceType} failed: error {status}";
            log?.Invoke("dns-sd: " + LastStatus);
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (instance == 0) return;
            finished.Reset();
            if (DnsServiceDeRegister(request, 0) == RequestPending) finished.Wait(TimeSpan.FromSeconds(2));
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
