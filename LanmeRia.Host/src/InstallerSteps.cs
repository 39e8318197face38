/*
 * Runs one installer step, picked by an InstallerStep value, and turns its outcome into an exit
 * code: 0, or 1 after one "LanmeRia: " line on stderr. The camera steps create the Media
 * Foundation virtual camera from its CLSID, call one vtable slot on it directly, then shut it down
 * and release it. The cable step runs the bundled setup and waits for it. The quit step signals
 * other LanmeRia processes through HostQuit and waits for them within one shared deadline. The
 * start step launches the tray copy with a token borrowed from the console session or the shell.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace LanmeRia.Host;

/// <summary>
/// The installer's steps, each its one Windows call: 0 on success, else non-zero with one line on stderr.
/// </summary>
internal static unsafe class InstallerSteps
{
    /// <summary>VB-Audio's cable setup, which the installer places beside LanmeRia.exe.</summary>
    public const string VbCableSetup = "VBCABLE_Setup_x64.exe";

    /// <summary>How long <c>--quit</c> waits for the running copies to exit.</summary>
    private static readonly TimeSpan QuitWait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Exceptions of the four caught kinds become Fail's line and code 1; any other kind propagates
    /// to the caller.
    /// </summary>
    public static int Run(InstallerStep step)
    {
        try
        {
            switch (step)
            {
                case InstallerStep.InstallCamera:
                    StartCamera();
                    return 0;
                // FinishCamera differs from InstallCamera only in refusing to start a camera that
                // is not registered.
                case InstallerStep.FinishCamera:
                    if (!CameraRegistration.IsInstalled()) return Fail("LanmeRia Camera is not registered");
                    StartCamera();
                    return 0;
                case InstallerStep.UndoInstallCamera or InstallerStep.RemoveCamera:
                    RemoveCamera();
                    return 0;
                case InstallerStep.InstallVbCable:
                    return InstallVbCable();
                case InstallerStep.StartForUser:
                    StartForUser();
                    return 0;
                // Quit, and any value not matched above, lands here.
                default:
                    return Quit();
            }
        }
        catch (Exception ex) when (ex is COMException or Win32Exception or IOException or InvalidOperationException)
        {
            return Fail(ex.Message);
        }
    }

    /// <summary>
    /// Fail always returns 1, so a step can return Fail(...) as its own exit code.
    /// </summary>
    private static int Fail(string why)
    {
        Console.Error.WriteLine("LanmeRia: " + why);
        return 1;
    }

    // Media Foundation's virtual camera: a software camera source, for all users, that lives on.
    private const int SoftwareCameraSource = 0, SystemLifetime = 1, AllUsers = 1;

    // IMFVirtualCamera's own methods follow IUnknown's 3 and IMFAttributes' 30.
    private const int StartSlot = 36, RemoveSlot = 38, ShutdownSlot = 43;

    [DllImport("mfsensorgroup.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    private static extern int MFCreateVirtualCamera(int type, int lifetime, int access, string friendlyName,
        string sourceId, Guid* categories, uint categoryCount, out nint virtualCamera);

    /// <summary>
    /// Each call creates the camera anew with the same name and source id, the CLSID braced and
    /// upper-cased. A failing HRESULT from creation or from the slot throws COMException, which Run
    /// turns into Fail. Shutdown's own result is ignored.
    /// </summary>
    private static void OnCamera(int slot, nint argument, bool withArgument)
    {
        Marshal.ThrowExceptionForHR(MFCreateVirtualCamera(SoftwareCameraSource, SystemLifetime, AllUsers, Words.CameraDevice,
            FrameShareLayout.CameraClsid.ToString("B").ToUpperInvariant(), null, 0, out var camera));
        try
        {
            // A COM object's first field points to its vtable. The object's own methods begin at
            // index 33, after IUnknown's 3 and IMFAttributes' 30, so slot 36 is its fourth.
            var table = *(nint**)camera;
            Marshal.ThrowExceptionForHR(withArgument
                ? ((delegate* unmanaged[Stdcall]<nint, nint, int>)table[slot])(camera, argument)
                : ((delegate* unmanaged[Stdcall]<nint, int>)table[slot])(camera));
            ((delegate* unmanaged[Stdcall]<nint, int>)table[ShutdownSlot])(camera);
        }
        finally
        {
            // Release runs even when the slot call throws, though Shutdown is then skipped.
            Marshal.Release(camera);
        }
    }

    /// <summary>IMFVirtualCamera::Start, with no callback.</summary>
    private static void StartCamera() => OnCamera(StartSlot, 0, withArgument: true);

    /// <summary>IMFVirtualCamera::Remove.</summary>
    private static void RemoveCamera() => OnCamera(RemoveSlot, 0, withArgument: false);

    private static int InstallVbCable()
    {
        var setup = Path.Combine(AppContext.BaseDirectory, VbCableSetup);
        if (!File.Exists(setup)) return Fail($"{VbCableSetup} is not beside LanmeRia.exe");
        // UseShellExecute is false so the setup starts directly and its ExitCode can be read. A
        // null Process becomes InvalidOperationException, which Run reports.
        using var process = Process.Start(new ProcessStartInfo(setup, "-i -h") { UseShellExecute = false })
            ?? throw new InvalidOperationException($"{VbCableSetup} did not start");
        process.WaitForExit();
        return process.ExitCode == 0 ? 0 : Fail($"{VbCableSetup} ended with {process.ExitCode}");
    }

    /// <summary>Every other running LanmeRia is told to quit, and given a bounded time to.</summary>
    private static int Quit()
    {
        // The current process is left out by id, so the installer's own copy does not signal
        // itself.
        var others = Process.GetProcessesByName("LanmeRia").Where(p => p.Id != Environment.ProcessId).ToList();
        // Signal's false, for a process that does not listen, is ignored; that process is still
        // waited on below.
        foreach (var process in others) HostQuit.Signal(process.Id);
        var until = DateTime.UtcNow + QuitWait;
        // Every wait shares one deadline and gets only the time left, clamped at 0. If the first
        // process takes 7 s, the second gets at most 3 s, and the whole wait stays within 10 s.
        var left = others.Count(process => !process.WaitForExit(Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)));
        foreach (var process in others) process.Dispose();
        return left == 0 ? 0 : Fail($"{left} LanmeRia still running after {QuitWait.TotalSeconds:0} s");
    }

    /// <summary>
    /// <c>LanmeRia --tray</c> in the signed-in user's session, not elevated: with the user's own token (from SYSTEM),
    /// or the shell's (from an elevated installer).
    /// </summary>
    private static void StartForUser()
    {
        // Both paths return a token this method owns and closes in the finally.
        var token = RunningAs.System ? SessionUserToken() : ShellToken();
        // The user's interactive desktop: without it, a start from SYSTEM would sit on the installer's session-0 station.
        var desktop = Marshal.StringToHGlobalUni(@"winsta0\default");
        try
        {
            // Size must carry the struct's size for the call to accept it. Desktop stays allocated
            // until after the call.
            var startup = new StartupInfo { Size = sizeof(StartupInfo), Desktop = desktop };
            var exe = Environment.ProcessPath ?? throw new InvalidOperationException("no path to LanmeRia.exe");
            // The quoted path keeps spaces in the exe's folder from splitting the command line,
            // and the child starts in that folder.
            if (!CreateProcessWithTokenW(token, 0, exe, $"\"{exe}\" --tray", 0, 0, Path.GetDirectoryName(exe), ref startup, out var started))
                throw new Win32Exception();
            // Nothing waits on the tray copy, so its process and thread handles are closed at
            // once.
            CloseHandle(started.Process);
            CloseHandle(started.Thread);
        }
        finally
        {
            Marshal.FreeHGlobal(desktop);
            CloseHandle(token);
        }
    }

    /// <summary>
    /// A false return becomes a Win32Exception that carries the last error.
    /// </summary>
    private static nint SessionUserToken() =>
        WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out var token) ? token : throw new Win32Exception();

    private static nint ShellToken()
    {
        const uint QueryInformation = 0x0400, DuplicateAccess = 0x0002 | 0x0008 | 0x0001, AllAccess = 0xF01FF;
        GetWindowThreadProcessId(GetShellWindow(), out var shellId);
        // A zero id means no shell window's process was found.
        if (shellId == 0) throw new InvalidOperationException("no signed-in user's shell is running");
        var shell = OpenProcess(QueryInformation, false, shellId);
        if (shell == 0) throw new Win32Exception();
        try
        {
            // Handles are closed in reverse order by the nested finallies. Only the duplicated
            // primary token leaves, and the caller owns it.
            if (!OpenProcessToken(shell, DuplicateAccess, out var shellToken)) throw new Win32Exception();
            try
            {
                // A primary token (1), impersonation level SecurityImpersonation (2).
                return DuplicateTokenEx(shellToken, AllAccess, 0, 2, 1, out var primary) ? primary : throw new Win32Exception();
            }
            finally
            {
                CloseHandle(shellToken);
            }
        }
        finally
        {
            CloseHandle(shell);
        }
    }

    /// <summary>
    /// Sequential layout matches the field order the native call reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public nint Reserved, Desktop, Title;
        public int X, Y, Width, Height, CountChars, CountCharsY, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public nint Reserved3, StdInput, StdOutput, StdError;
    }

    /// <summary>
    /// Filled by CreateProcessWithTokenW; only the two handles are used, to close them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public nint Process, Thread;
        public int ProcessId, ThreadId;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessWithTokenW(nint token, int logonFlags, string application, string commandLine,
        int creationFlags, nint environment, string? currentDirectory, ref StartupInfo startup, out ProcessInformation started);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint token);

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("user32.dll")]
    private static extern nint GetShellWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(nint token, uint access, nint attributes, int level, int type, out nint duplicate);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}
