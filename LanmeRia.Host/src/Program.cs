using System.Runtime.InteropServices;

namespace LanmeRia.Host;

internal static class Program
{
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    [STAThread]
    public static int Main(string[] args)
    {
        var options = HostOptions.Parse(args, out var error);
        if (options is null)
        {
            // Parent-process id -1 attaches to the console that launched the program, so the error
            // can be seen from a GUI-subsystem build.
            if (OperatingSystem.IsWindows()) AttachConsole(-1);
            Console.Error.WriteLine("LanmeRia: " + error + "\n" + HostOptions.Usage);
            return 2;
        }

        // Installer steps, snapshots and headless runs all return before the desktop-session
        // check, so they are not bound by it.
        if (options.Headless && options.Snapshots is null)
            return Headless.RunAsync(options).GetAwaiter().GetResult();

#if WINDOWS
        if (options.Installer is { } step)
            return InstallerSteps.Run(step);

        if (options.Snapshots is { } snapshots)
            return Snapshots.Render(snapshots);

        // Exit code 3 means the app refused to start under SYSTEM, or when elevated outside an
        // interactive desktop.
        if (RunningAs.System || RunningAs.Elevated && !RunningAs.InteractiveDesktop)
            return 3;

        using var instance = SingleInstance.TryTake();
        // Another instance already holds the lock, so this one exits with success.
        if (instance is null)
            return 0;

        var app = new App(options, instance);
        app.InitializeComponent();
        return app.Run();
#else
        // The window, the snapshots and the installer's steps are the WPF program's.
        Console.Error.WriteLine("LanmeRia: this start needs Windows; on this machine only --headless runs");
        return 2;
#endif
    }
}
