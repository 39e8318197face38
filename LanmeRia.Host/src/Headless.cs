using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanmeRia.Core;
using LanmeRia.Wire;
using Microsoft.Win32;

namespace LanmeRia.Host;

/// <summary>The whole of a headless session.</summary>
internal static class Headless
{
    /// <summary>Attaches to the console of the process that started the host, so the run prints where it was started.</summary>
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    /// <summary>
    /// Runs one headless session until Ctrl+C, a "stop" line on stdin, or the --seconds timebox,
    /// then prints the counters as one JSON line and returns 0.
    /// </summary>
    public static async Task<int> RunAsync(HostOptions options)
    {
        // -1 asks for the parent process's console, so output lands in the console that launched
        // the host; when there is none the call fails and the run carries on without a visible
        // console.
        if (OperatingSystem.IsWindows()) AttachConsole(-1);
        var paths = HostPaths.For(options.State);
        Directory.CreateDirectory(paths.Root);
        var log = new HostLog(paths.Log, echo: true);
        // Created before the try so the finally always has a runtime to dispose; a failure in the
        // log or paths above propagates with nothing to clean up.
        var runtime = new HostRuntime(options, log, paths);
        try
        {
            using var stop = new CancellationTokenSource();
            Console.CancelKeyPress += (_, eventArguments) =>
            {
                // Cancel = true keeps the process alive after Ctrl+C, so the loop ends through the
                // token and the summary line and disposal still run.
                eventArguments.Cancel = true;
                stop.Cancel();
            };
            // Only a positive value reaches here, since Parse refuses zero and negative seconds.
            if (options.Seconds is { } seconds)
                stop.CancelAfter(TimeSpan.FromSeconds(seconds));

            // Started before the stdin reader, so a command that arrives at once finds a started
            // runtime.
            await runtime.StartAsync();
            // Commands come in on standard input, one per line, so the UI agent can amend the run without
            // restarting it. A closed stdin is not a fault, the command channel just stays quiet.
            var studio = new Thread(() => ReadStudioCommands(runtime, log, stop)) { IsBackground = true, Name = "studio stdin" };
            // A background thread, because ReadLine blocks with no way to cancel it; the process
            // may exit while it still waits on input.
            studio.Start();

            // The session's progress, one line for every change.
            string? shown = null;
            // Seeded with None, so a first link other than None logs at once; a first link equal
            // to None logs nothing until it changes.
            HostLink seen = HostLink.None;
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    var link = runtime.Link;
                    if (link != seen)
                    {
                        seen = link;
                        log.Write(link.Connected
                            ? $"connected: {link.PhoneName} · {link.Route}"
                            : link.AskingOwner
                                ? "asking the phone's owner"
                                : "no phone connected");
                    }
                    // Null means pairing is locked; a change to or from null logs once, like any
                    // other change of code.
                    var code = runtime.Desk.ShowCode();
                    if (code != shown)
                    {
                        shown = code;
                        log.Write(code is null
                            ? "pairing locked after five wrong tries, wait 30 s"
                            : "pairing code: " + PairingCode.Display(code));
                    }
                    // Polls every 5 s, so a change shorter than that may go unlogged; the delay
                    // throws on cancel, which ends the loop through the catch below.
                    await Task.Delay(TimeSpan.FromSeconds(5), stop.Token);
                }
            }
            catch (OperationCanceledException)
            {
                // The run's own timebox, or a stop, ends the loop like this.
            }

            // Telemetry for anybody running the host by hand: one line, valid JSON.
            var counters = runtime.Frames.Snapshot();
            // Goes to stdout while the log echo goes to stderr, so stdout carries only this JSON
            // line for a caller to parse.
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                runtime.Identity.Name,
                runtime.Identity.Id,
                Advertised = runtime.Advertiser.LastStatus,
                Counters = counters,
                Devices = counters.Devices.OrderBy(d => d.Key).Select(d => new
                {
                    Id = d.Key,
                    Frames = d.Value.Frames,
                    Refused = d.Value.Refused,
                    d.Value.LatestBytes,
                }),
                Audio = runtime.Audio.Snapshot(),
                Recorder = new
                {
                    State = runtime.Camera.State.ToString(),
                    runtime.Camera.Composed,
                },
                Program = new
                {
                    runtime.ProgramFeed.Composed,
                    runtime.ProgramFeed.Written,
                    runtime.ProgramFeed.Overruns,
                },
                Microphone = new
                {
                    State = runtime.Mic.State.ToString(),
                    runtime.MicFeed.Streams,
                    runtime.MicFeed.Played,
                    runtime.MicFeed.Buffer.Underruns,
                    runtime.MicFeed.Buffer.Skipped,
                    // In parts-per-million and milliseconds, both rounded.
                    TrimPpm = Math.Round(runtime.MicFeed.Buffer.TrimPpm),
                    DelayMs = Math.Round(runtime.MicFeed.Buffer.Trim.DelayMs),
                },
                runtime.Cable.Status,
                runtime.Mux.DaemonPresent,
                runtime.Desk.Phones.Count,
                runtime.Seats.Current,
                Guests = runtime.StudioSeats.CurrentGuests.Order(StringComparer.Ordinal),
                Subscribers = runtime.StudioSeats.CurrentSubscribers.Order(StringComparer.Ordinal),
                Plans = runtime.StudioSeats.Plans.Select(plan => new
                {
                    Phone = plan.Phone,
                    ProductId = plan.ProductId,
                    Devices = plan.Devices,
                    Expires = plan.Expires.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                }),
            }));
            // Reached on a normal stop or timeout; any other exception passes through after the
            // finally disposes the runtime.
            return 0;
        }
        finally
        {
            if (runtime is not null)
                await runtime.DisposeAsync();
        }
    }

    /// <summary>
    /// Loops until stdin closes; end of input ends the reader without stopping the run.
    /// </summary>
    private static void ReadStudioCommands(HostRuntime runtime, HostLog log, CancellationTokenSource stop)
    {
        while (true)
        {
            // Blocks; the reader is never told to stop, so it can still be waiting after the
            // session ends.
            var line = Console.In.ReadLine();
            if (line is null)
                break;
            if (string.IsNullOrWhiteSpace(line))
                continue;
            var command = line.Trim();
            try
            {
                // Compared after Trim and case-sensitive, so " stop " stops the run and "STOP"
                // goes to StudioCommands.
                if (command == "stop")
                {
                    log.Write("studio: stop");
                    // A stop after the run has ended throws ObjectDisposedException once the
                    // source is disposed, and lands in the catch below.
                    stop.Cancel();
                }
                else if (StudioCommands.TryApply(runtime.Studio, command))
                    log.Write($"studio: {command}");
                else
                    log.Write($"studio: unknown command {command}");
            }
            catch (ObjectDisposedException)
            {
                // The session ended between reading this line and applying it.
                log.Write($"studio: {command} came after the run ended");
            }
        }
    }
}

/// <summary>
/// The computer's answerable addresses, cached while they cannot change: the advertised address is
/// what the phone prefers, so the invite must not quote a stale one after a link change.
/// <see cref="NetworkChange"/> signals a change; the next read recomputes.
/// </summary>
public sealed class HostAddresses : IDisposable
{
    /// <summary>
    /// Guards current and logged; the network event thread and readers share them.
    /// </summary>
    private readonly Lock gate = new();
    private readonly Action<string>? log;
    private IReadOnlyList<string>? current;
    // The last logged set, so a recomputation that yields the same addresses logs nothing.
    private IReadOnlyList<string> logged = [];

    public HostAddresses(Action<string>? log = null)
    {
        this.log = log;
        // This handler keeps the instance reachable from a static event until Dispose unsubscribes
        // it.
        NetworkChange.NetworkAddressChanged += OnNetworkChanged;
    }

    /// <summary>The current answer, recomputed only after a change the system told us about.</summary>
    public IReadOnlyList<string> Current
    {
        get
        {
            // The message is built inside the lock but logged after it.
            string? changed = null;
            IReadOnlyList<string> result;
            using (gate.EnterScope())
            {
                // Null means a network change arrived since the last read, or nothing has been
                // read yet.
                if (current is null)
                {
                    current = Read(log);
                    // Ordinal, order-sensitive compare: the same addresses in a new order log
                    // again.
                    if (!current.SequenceEqual(logged, StringComparer.Ordinal))
                    {
                        logged = current;
                        changed = current.Count == 0
                            ? "invite: no address to put in the QR code"
                            : "invite: addresses " + string.Join(", ", current);
                    }
                }
                result = current;
            }
            // Outside the lock: the log may reenter the UI, and a log that deadlocks against a caller's lock would block a
            // network thread against the UI while that UI waits on a network thread.
            if (changed is not null)
                log?.Invoke(changed);
            return result;
        }
    }

    private void OnNetworkChanged(object? sender, EventArgs e)
    {
        // Only marks the cache stale; the interfaces are re-read on the next Current read, not on
        // this network-event thread.
        using (gate.EnterScope())
            current = null;
    }

    private static IReadOnlyList<string> Read(Action<string>? log)
    {
        var local = new List<LocalAddress>();
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                var kind = adapter.NetworkInterfaceType;
                // Loopback, tunnel and virtual adapters are still collected, with a flag; choosing
                // among them is left to InviteAddresses.Choose.
                var virtualAdapter = kind is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel
                    || InviteAddresses.LooksVirtual(adapter.Name, adapter.Description);
                var up = adapter.OperationalStatus == OperationalStatus.Up;
                foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    // Only Preferred addresses are kept, so tentative, duplicate or deprecated
                    // ones never reach the invite.
                    if (unicast.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred)
                        local.Add(new LocalAddress(unicast.Address, up, kind, virtualAdapter));
                }
            }
        }
        catch (NetworkInformationException error)
        {
            // A failed read still returns Choose over whatever was collected, possibly nothing;
            // the empty result is cached until the next network change.
            log?.Invoke($"invite: cannot read the network interfaces: {error.Message}");
        }
        return InviteAddresses.Choose(local);
    }

    public void Dispose() => NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
}

/// <summary>
/// The host's own log: one line appended per event, echoed to standard error for the headless run.
/// </summary>
public sealed class HostLog
{
    /// <summary>
    /// 1 MiB. The log moves aside once it is past this, so at most about two of these files are on
    /// disk.
    /// </summary>
    private const long MostBytes = 1_048_576;

    private readonly Lock gate = new();
    private readonly string? path;
    private readonly bool echo;
    public HostLog(string? path, bool echo)
    {
        this.path = path;
        this.echo = echo;
    }

    public void Write(string line)
    {
        // Local time, stamped before the lock, so lines from racing threads may appear slightly
        // out of stamp order.
        var stamped = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}";
        using (gate.EnterScope())
        {
            if (echo)
                Console.Error.WriteLine(stamped);
            if (path is null)
                return;
            try
            {
                // One step back when it grows, so the log stays bounded even over a month of
                // running while the last session is always intact. The move runs under the same
                // lock as the append, so no thread can reopen the path between the move and the
                // first write of the new file.
                var info = new FileInfo(path);
                if (info.Exists && info.Length > MostBytes)
                    File.Move(path, Path.ChangeExtension(path, ".old.log"), overwrite: true);
                File.AppendAllText(path, stamped + Environment.NewLine);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // A full or locked disk must not take the host down with its own logging.
            }
        }
    }
}

/// <summary>
/// What a run was asked to do, which does not depend on the platform.
/// </summary>
public sealed record HostOptions
{
    public bool Tray { get; init; }

    public bool Headless { get; init; }

    public bool NoCamera { get; init; }
    public double? Seconds { get; init; }
    public string? State { get; init; }

    /// <summary>The name seats answer with, instead of the machine's.</summary>
    public string? Name { get; init; }

    public ushort CommandPort { get; init; } = Ports.Command;
    public ushort FramePort { get; init; } = Ports.Frame;
    public ushort AudioPort { get; init; } = Ports.Audio;
    public IPEndPoint Mux { get; init; } = MuxClient.AppleMobileDevice;

    /// <summary>Where to write a frame capture.</summary>
    public string? Snapshots { get; init; }

    /// <summary>The installer step this run does; a step stands alone on the command line.</summary>
    public InstallerStep? Installer { get; init; }

    /// <summary>
    /// Only the default command port advertises, so a test host on another port stays out of
    /// discovery.
    /// </summary>
    public bool Advertises => CommandPort == Ports.Command;

    public int? DebugSeats { get; init; }

    public static bool DebugSeatsAllowed => false;

    /// <summary>Every command-line option, one string.</summary>
    public const string Usage = "usage: LanmeRia [--tray] [--headless [--seconds N]] [--state <dir>] [--name <PC name>]"
        + " [--command-port 8793] [--frame-port 8794] [--audio-port 8796] [--mux 127.0.0.1:27015] [--snapshots <dir>]"
        + " [--no-camera]\n"
        + "       LanmeRia --install-camera | --remove-camera | --quit | --install-vbcable | --start-for-user\n"
        + "       | --finish-camera | --undo-install-camera   (the installer's steps)";

    /// <summary>
    /// The fail-closed command-line grammar, kept free of the Windows that drives it so it is testable
    /// with no machine side effect.
    /// </summary>
    public static HostOptions? Parse(string[] args, out string? error)
    {
        // Options apply left to right; a repeated value option keeps the last value.
        error = null;
        var options = new HostOptions();
        for (var i = 0; i < args.Length; i++)
        {
            var argument = args[i];
            switch (argument)
            {
                case "--tray":
                    options = options with { Tray = true, };
                    continue;
                case "--headless":
                    options = options with { Headless = true, };
                    continue;
                case "--no-camera":
                    options = options with { NoCamera = true, };
                    continue;
                case "--quit":
                // "--quit" maps to Quit through the default arm of the switch below.
                case "--install-camera" or "--start-for-user" or "--remove-camera" or "--finish-camera" or "--install-vbcable" or "--undo-install-camera":
                    // A step stands alone, so an unrelated or repeated step fails here, before any work starts.
                    if (args.Length != 1)
                    {
                        error = argument + " stands alone";
                        return null;
                    }
                    options = options with
                    {
                        Installer = argument switch
                        {
                            "--install-camera" => InstallerStep.InstallCamera,
                            "--remove-camera" => InstallerStep.RemoveCamera,
                            "--install-vbcable" => InstallerStep.InstallVbCable,
                            "--start-for-user" => InstallerStep.StartForUser,
                            "--finish-camera" => InstallerStep.FinishCamera,
                            "--undo-install-camera" => InstallerStep.UndoInstallCamera,
                            _ => InstallerStep.Quit,
                        },
                    };
                    return options;
            }
            // The remaining options all take one value.
            if (i + 1 >= args.Length)
            {
                error = argument + " needs a value";
                return null;
            }
            // The value is consumed even when it starts with "--", so "--name --tray" names the
            // host "--tray".
            var value = args[++i];
            switch (argument)
            {
                case "--state":
                    options = options with { State = value, };
                    break;
                case "--name":
                    options = options with { Name = value, };
                    break;
                case "--snapshots":
                    options = options with { Snapshots = value, };
                    break;
                // A failed when guard falls through to default, so a bad value reports the option
                // and value instead of silently keeping the default.
                case "--seconds" when double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && seconds > 0:
                    options = options with { Seconds = seconds, };
                    break;
                case "--command-port" when TryPort(value, out var port):
                    options = options with { CommandPort = port, };
                    break;
                case "--frame-port" when TryPort(value, out var port):
                    options = options with { FramePort = port, };
                    break;
                case "--audio-port" when TryPort(value, out var port):
                    options = options with { AudioPort = port, };
                    break;
                // Port 0 is refused; an address with no port parses with port 0 and is refused
                // too.
                case "--mux" when IPEndPoint.TryParse(value, out var mux) && mux.Port > 0:
                    options = options with { Mux = mux, };
                    break;
                default:
                    error = "bad option " + argument + " " + value;
                    return null;
            }
        }
        // Checked after all arguments, so the order of --no-camera and --headless does not matter.
        if (options.NoCamera && !options.Headless)
        {
            // Running without the camera is only for headless test hosts.
            error = "--no-camera is for --headless test hosts only";
            return null;
        }
        return options;
    }

    private static bool TryPort(string text, out ushort port) =>
        // Integer style only, so a port that is empty, signed or carries a digit separator is refused.
        ushort.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out port) && port > 0;
}

/// <summary>The host's data files under its state directory.</summary>
public sealed record HostPaths(string Root)
{
    /// <summary>
    /// With no --state, the state lives under %LOCALAPPDATA%\LanmeRia.
    /// </summary>
    public static HostPaths For(string? state) =>
        new(state ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LanmeRia"));

    public string Keys => Path.Combine(Root, "keys");
    public string Phones => Path.Combine(Root, "phones.json");
    public string Settings => Path.Combine(Root, "settings.json");
    public string Log => Path.Combine(Root, "lanmeria.log");
}

/// <summary>
/// The headless host's answer to a phone's commands: the microphone's state and the audio delay.
/// </summary>
public sealed class HostCommands : ICommandSink
{
    private HostLog log;

    private readonly ConcurrentDictionary<string, byte> micOffBy = new(StringComparer.Ordinal);
    /// <summary>
    /// Audio delay in milliseconds, read and written with Volatile across threads.
    /// </summary>
    private int delay = 120;

    public HostCommands(HostLog log)
    {
        this.log = log;
        // Upper-case "D" form, 36 characters with hyphens.
        LaunchId = Guid.NewGuid().ToString("D").ToUpperInvariant();
    }

    /// <summary>Whether the phone's microphone is on.</summary>
    public bool MicSession => micOn;

    /// <summary>
    /// Whether the phone said to switch the microphone off. Cleared again the next time <see cref="MicOn()"/> arrives.
    /// </summary>
    public bool MicOffSaid => micOffSaid;

    /// <summary>Whether this phone is one whose mic is switched off.</summary>
    public bool MicOffSaidBy(string phoneId) => micOffBy.ContainsKey(phoneId);

    private volatile bool micOn;
    private volatile bool micOffSaid;

    public int AudioDelayMs
    {
        get => Volatile.Read(ref delay);
        set => Volatile.Write(ref delay, value);
    }

    /// <summary>The headless host's own launch token, fresh for every launch.</summary>
    public string LaunchId { get; }

    public void MicOn() => MicOn(phoneId: null);
    public void MicOff() => MicOff(phoneId: null);

    public void MicOn(string? phoneId)
    {
        // Logs only on a change of state, so repeated MicOn commands log once.
        if (!micOn)
            log.Write("phone: mic on");
        micOn = true;
        // Clears the global "off said" flag even when a phone id is given, while other phones'
        // entries in micOffBy stay.
        micOffSaid = false;
        if (phoneId is not null)
            micOffBy.TryRemove(phoneId, out _);
    }

    public void MicOff(string? phoneId)
    {
        if (micOn)
            log.Write("phone: mic off");
        micOn = false;
        micOffSaid = true;
        if (phoneId is not null)
            micOffBy[phoneId] = 0;
    }

    public void NextMount()
    {
    }

}
