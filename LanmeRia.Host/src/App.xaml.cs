using System;
using System.IO;
using System.Linq;
using System.Windows;

using System.Drawing;
using LanmeRia.Core;

namespace LanmeRia.Host;

public partial class App : System.Windows.Application
{
    private readonly HostOptions options;
    private readonly SingleInstance instance;
    private HostLog log;
    private HostRuntime runtime;
    private MainWindow window;
    private StudioWindow studio;
    private TrayIcon tray;
    private StudioPopUpWatch popUps;
    private System.IDisposable installerQuit;
    private bool quitting;

    internal App(HostOptions options, SingleInstance instance)
    {
        this.options = options;
        this.instance = instance;
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var paths = HostPaths.For(options.State);
        try
        {
            Directory.CreateDirectory(paths.Root);
            // log can still be null in the catch below if creating the folder fails.
            log = new HostLog(paths.Log, false);
            log.Write(RunningAs.Elevated
                ? "running elevated (started by an elevated program, such as an installer run as administrator)"
                : "running as the user, not elevated");
            // Marked handled below, so a dispatcher exception is logged and the app keeps running.
            DispatcherUnhandledException += OnUnhandled;

            runtime = new HostRuntime(options, log, paths);
            await runtime.StartAsync();

            var login = new StartWithWindows(new HkcuRunKey(),
                Environment.ProcessPath ?? "LanmeRia.exe");

            window = new MainWindow(runtime, login);
            window.QuitRequested += Quit;
            window.OpenStudioRequested += OpenStudio;
            tray = new TrayIcon(PhoneLine, DevicesLine, OpenWindow, OpenStudio, Quit);

            instance.OnShowRequested(() => Dispatcher.BeginInvoke(OpenWindow));
            installerQuit = HostQuit.Listen(System.Environment.ProcessId,
                () => Dispatcher.BeginInvoke(Quit));
            if (!options.Tray)
                window.ShowAndActivate();
            popUps = new StudioPopUpWatch(Dispatcher, runtime.Studio,
                windowOpen: () => studio?.IsOpen ?? false, popUp: PopUpStudio);
        }
        catch (Exception ex)
        {
            log?.Write($"cannot start: {ex}");
            MessageBox.Show($"LanmeRia could not start.\n\n{ex.Message}",
                "LanmeRia", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1 marks a failed start.
            Shutdown(1);
        }
    }

    private string PhoneLine()
    {
        var link = runtime?.Link;
        if (link is null || !link.Connected)
            return Words.NotConnected;
        // An empty PhoneName falls back to the generic name, e.g. "iPhone or iPad · Wi-Fi".
        return (link.PhoneName.Length > 0 ? link.PhoneName : Words.AnyPhone)
            + " · " + (link.Route == LinkRoute.Cable ? Words.Cable : Words.WiFi);
    }

    private string DevicesLine()
    {
        var view = runtime?.Studio.View;
        // Null for zero or one sending device. A count appears only from two up.
        return view is null || view.DevicesSending < 2 ? null : Words.Devices(view.DevicesSending);
    }

    private void OpenWindow() => window?.ShowAndActivate();

    private void OpenStudio()
    {
        // runtime stays null if startup failed before it was created.
        if (runtime is null || quitting) return;
        studio ??= new StudioWindow(runtime);
        studio.ShowAndActivate();
    }

    private void PopUpStudio()
    {
        if (runtime is null || quitting) return;
        studio ??= new StudioWindow(runtime);
        studio.PopUp();
    }

    private async void Quit()
    {
        // Quit can come from the window, the tray and the installer signal. Later calls return
        // here. OpenStudio and PopUpStudio also check the flag, so no Studio window is made while
        // disposal is awaited.
        if (quitting) return;
        quitting = true;
        // The pop-up watch and the installer listener stop first, so neither can reopen a window
        // or start a second quit mid-teardown.
        popUps?.Dispose();
        installerQuit?.Dispose();
        studio?.CloseForQuit();
        window?.CloseForQuit();
        tray?.Dispose();

        try { if (runtime is not null) await runtime.DisposeAsync(); }
        catch (Exception ex) { log?.Write($"stopping: {ex}"); }
        log?.Write("quit");
        Shutdown();
    }

    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        log?.Write($"unhandled: {e.Exception}");
        e.Handled = true;
    }
}

// The one copy that runs.
internal sealed class SingleInstance : System.IDisposable
{
    private const string MutexName = @"Local\LanmeRia.Host";
    private const string ShowName = @"Local\LanmeRia.Host.Show";

    private readonly Mutex mutex;
    private readonly EventWaitHandle show;
    private RegisteredWaitHandle waiting;

    private SingleInstance(Mutex mutex, EventWaitHandle show)
    {
        this.mutex = mutex;
        this.show = show;
    }

    // Null means another copy is already running. That copy was asked to show itself.
    public static SingleInstance TryTake()
    {
        // Owned from creation. first is false when another copy already holds the name.
        var mutex = new Mutex(true, MutexName, out bool first);
        if (!first)
        {
            mutex.Dispose();
            try
            {
                // If the running copy has not made the show event yet, the request to show is
                // dropped and this copy still exits.
                using var existing = EventWaitHandle.OpenExisting(ShowName);
                existing.Set();
            }
            catch (WaitHandleCannotBeOpenedException) { }
            return null;
        }
        // AutoReset, so each Set wakes the wait exactly once.
        return new SingleInstance(mutex, new EventWaitHandle(
            false, System.Threading.EventResetMode.AutoReset, ShowName));
    }

    /// <summary>
    /// The wait stays registered for every Set, not just the first. The action runs on a
    /// thread-pool thread, so callers marshal to their own thread.
    /// </summary>
    public void OnShowRequested(System.Action action)
        => waiting = System.Threading.ThreadPool.RegisterWaitForSingleObject(
            show, (_, _) => action(), null, System.Threading.Timeout.Infinite, false);

    public void Dispose()
    {
        waiting?.Unregister(null);
        show.Dispose();
        // ReleaseMutex throws unless it is called on the thread that took the mutex in TryTake.
        mutex.ReleaseMutex();
        mutex.Dispose();
    }
}

// Watches the shared model for Studio asking to come up, and pops it up.
//
// It has the whole life of the app to watch, so it notices every change, including ones made
// while the window is closed: that is exactly when a coaching moment has arrived.
//
// When Studio is already open there is nothing to bring up, so it does nothing. When you have
// shut it, the next caption or suggestion opens it again.
//
// The rule lives in LanmeRia.Core (StudioPopUp, reached from this one place). This file holds
// no rule of its own.
internal sealed class StudioPopUpWatch : System.IDisposable
{
    private readonly System.Windows.Threading.Dispatcher dispatcher;
    private readonly StudioModel model;
    private readonly System.Func<bool> windowOpen;
    private readonly System.Action popUp;
    private readonly System.Windows.Threading.DispatcherTimer timer;
    private readonly StudioPopUp rule = new();
    private int queued; // 0 or 1, read with Interlocked
    private bool disposed;

    public StudioPopUpWatch(System.Windows.Threading.Dispatcher dispatcher, StudioModel model,
        System.Func<bool> windowOpen, System.Action popUp)
        : this(dispatcher, model, windowOpen, popUp, StudioModel.Poll) { }

    // Tests start a watch with a short poll, to pick up the change without sleeping for the
    // whole of a second. No shipped caller reaches this overload.
    internal StudioPopUpWatch(System.Windows.Threading.Dispatcher dispatcher, StudioModel model,
        System.Func<bool> windowOpen, System.Action popUp, System.TimeSpan every)
    {
        System.ArgumentNullException.ThrowIfNull(dispatcher);
        System.ArgumentNullException.ThrowIfNull(model);
        System.ArgumentNullException.ThrowIfNull(windowOpen);
        System.ArgumentNullException.ThrowIfNull(popUp);

        this.dispatcher = dispatcher;
        this.model = model;
        this.windowOpen = windowOpen;
        this.popUp = popUp;

        // This constructor overload starts the timer at once. Check therefore runs every interval
        // as well as on each Changed.
        timer = new System.Windows.Threading.DispatcherTimer(every, System.Windows.Threading.DispatcherPriority.Background, (_, _) => Check(),
            dispatcher);
        model.Changed += OnChanged;
    }

    public void Dispose()
    {
        disposed = true;
        model.Changed -= OnChanged;
        timer.Stop();
    }

    // Changed fires on the model's own polling thread. Check reads and writes dispatcher-owned
    // state, so an off-thread notice is marshalled on.
    private void OnChanged()
    {
        if (dispatcher.CheckAccess())
        {
            Check();
            return;
        }
        // Several Changed notices that arrive before the dispatcher runs collapse into one queued
        // Check. Only the first caller to set queued to 1 posts work.
        if (System.Threading.Interlocked.Exchange(ref queued, 1) == 1)
            return;
        dispatcher.BeginInvoke(() =>
        {
            // Cleared before Check runs, so a change that lands during this Check queues one more
            // pass and is not lost.
            System.Threading.Volatile.Write(ref queued, 0);
            Check();
        });
    }

    private void Check()
    {
        // A queued BeginInvoke or a timer tick can still arrive after Dispose, so this flag is
        // what stops a pop-up during teardown.
        if (disposed)
            return;
        if (rule.ShouldOpen(model.View.Active, windowOpen()))
            popUp();
    }
}

internal static class AppIcon
{
    private static Stream Open()
        => typeof(AppIcon).Assembly.GetManifestResourceStream("LanmeRia.ico")
            ?? throw new InvalidOperationException("LanmeRia.ico is not in the exe");

    // An Icon loads every size it holds and shows the right one for the notification area,
    // which wants 16 in 100%, 20 in 125% and 24 in 150% scaling.
    public static Icon Tray(System.Drawing.Size size)
    {
        using var stream = Open();
        return new Icon(stream, size);
    }

    // GDI's Icon cannot read Vista 256 entries, so the window header is built in WPF instead.
    public static System.Windows.Media.ImageSource Image()
    {
        using var stream = Open();
        var decoder = new System.Windows.Media.Imaging.IconBitmapDecoder(
            stream, System.Windows.Media.Imaging.BitmapCreateOptions.None,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        // Takes the widest frame, e.g. 256 over 48, for the window header.
        return decoder.Frames.OrderByDescending(frame => frame.PixelWidth).First();
    }
}
