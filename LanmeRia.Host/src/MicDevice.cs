using System.Diagnostics;

namespace LanmeRia.Host;

/// <summary>
/// The microphone LanmeRia speaks into: whether the cable is installed, whether it is in use, and the names
/// of the other processes holding it.
/// </summary>
public sealed class MicDevice : IDeviceUse, IDisposable
{
    /// <summary>How long to wait before looking again for a missing device.</summary>
    private const long FindAgainMs = 30_000;

    private readonly IMicEndpoints endpoints;
    private volatile DeviceState state;
    private bool installed;
    private string? lastError;

    /// <summary>Guards the change flag.</summary>
    private readonly Lock gate = new();
    private bool changed = true;
    /// <summary>
    /// Half of MinValue makes the first missing-device check due without now minus foundAt
    /// overflowing.
    /// </summary>
    private long foundAt = long.MinValue / 2;

    /// <summary><c>Environment.TickCount64</c>, behind a seam for tests.</summary>
    internal Func<long> Clock { get; init; } = () => Environment.TickCount64;

    /// <summary>The holder's name for its id; <c>null</c> when the process is gone or LanmeRia may not ask.</summary>
    internal Func<uint, string?> ProcessName { get; init; } = NameOf;

    /// <summary>The holders' names for the last reading's holders.</summary>
    private volatile IReadOnlyList<string> capturerNames = [];

    private uint[] namedPids = [];

    public MicDevice() : this(new WasapiEndpoints())
    {
    }

    internal MicDevice(IMicEndpoints endpoints)
    {
        this.endpoints = endpoints;
        endpoints.Changed += OnChanged;
    }

    public event Action? Changed;

    /// <summary>Where found devices, use changes and read failures are written.</summary>
    public Action<string>? Log { get; init; }

    public DeviceState State => state;

    /// <summary>Whether some other app holds the installed microphone.</summary>
    public bool CapturedByOthers => capturerNames.Count > 0;

    /// <summary>The holders' names, LanmeRia's own excluded; empty when none.</summary>
    public IReadOnlyList<string> CapturerNames => capturerNames;

    /// <summary>
    /// Reads the state. The device is looked for again after a change, or while it is missing once
    /// <see cref="FindAgainMs"/> has passed.
    /// </summary>
    public DeviceState Refresh()
    {
        long now = Clock();
        bool due;
        lock (gate)
        {
            // The flag is cleared under the lock, so a change raised during the find below sets it
            // again for the next pass.
            due = changed || (!installed && now - foundAt >= FindAgainMs);
            changed = false;
        }

        try
        {
            if (due)
            {
                // The find time is set before Find, so a throwing find still waits FindAgainMs
                // before the next retry unless a change arrives.
                foundAt = now;
                bool before = installed;
                installed = endpoints.Find();
                // A found or lost device is logged once, and again after a failed pass so recovery
                // is reported.
                if (installed != before || lastError != null)
                    Log?.Invoke(installed ? $"mic: found {endpoints.Describe()}" : "mic: VB-CABLE is not installed");
            }

            bool busy = installed && endpoints.Captured();
            DeviceState next = installed ? busy ? DeviceState.InUse : DeviceState.Idle : DeviceState.NotInstalled;

            // Names are looked up again only when the holders change.
            uint[] fresh = busy ? [.. endpoints.Capturers] : [];
            IReadOnlyList<string> names = busy
                ? fresh.SequenceEqual(namedPids) ? capturerNames : Others(fresh)
                : [];

            // Only entering or leaving InUse is logged; Idle to NotInstalled and back are reported by
            // the find above.
            if (next != state && installed && (next == DeviceState.InUse || state == DeviceState.InUse))
                Log?.Invoke(next == DeviceState.InUse ? "mic: CABLE Output in use" : "mic: CABLE Output no longer in use");
            state = next;
            capturerNames = names;
            namedPids = fresh;
            // Clearing the error lets the next different failure, or the same one after a good
            // pass, be logged.
            lastError = null;
        }
        catch (Exception e)
        {
            string error = $"{e.GetType().Name}: {e.Message}";
            // Repeating the same failure writes one log line, not one per pass.
            if (error != lastError)
                Log?.Invoke($"mic: cannot read the audio endpoints: {error}");
            lastError = error;
            // A failed pass forces the device to be looked for again next time.
            lock (gate) changed = true;
        }

        return state;
    }

    /// <summary>The holders' names, without this process and without LanmeRia's own.</summary>
    private string[] Others(IReadOnlyList<uint> pids)
    {
        uint host = (uint)Environment.ProcessId;
        List<string> names = [];
        foreach (uint pid in pids)
        {
            if (pid == host) continue;
            // Id 0 has no name to look up; a process that cannot be named keeps its id so a holder
            // is still shown.
            string name = pid != 0 ? ProcessName(pid) ?? $"pid {pid}" : "unknown";
            // These names are LanmeRia's own processes and are never listed as other holders.
            if (!name.Equals("MicCheck", StringComparison.OrdinalIgnoreCase) &&
                !name.Equals("LanmeRia", StringComparison.OrdinalIgnoreCase))
                names.Add(name);
        }
        return [.. names];
    }

    /// <summary>The process's own name; <c>null</c> when it is gone or forbidden.</summary>
    private static string? NameOf(uint pid)
    {
        // An id beyond int's range names no process.
        if (pid > int.MaxValue) return null;
        try
        {
            // An id of 0 through int.MaxValue casts without loss because of the check above.
            using var process = Process.GetProcessById((int)pid);
            return process.ProcessName;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Opens the installed microphone.</summary>
    internal IMicStream Open() => endpoints.Open();

    /// <summary>The device went away; the next pass looks for it again.</summary>
    internal void Lost() { lock (gate) changed = true; }

    /// <summary>
    /// The flag is set before raising Changed, so a Refresh run by a listener sees the change.
    /// </summary>
    private void OnChanged() { lock (gate) changed = true; Changed?.Invoke(); }

    public void Dispose()
    {
        endpoints.Changed -= OnChanged;
        endpoints.Dispose();
    }
}
