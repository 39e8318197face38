/*
 * Runs the tray window, which draws the screen computed from the runtime's state and shows the
 * camera preview while the window is visible and not minimized. A 100 ms timer runs only in that
 * state. Each tick redraws every fifth time, reads the advice every fiftieth time, and starts a
 * preview decode when frames are wanted. Advice reading and JPEG decoding run on the thread pool
 * and finish on the UI thread. A flag for each keeps only one of each running at a time. Settings
 * events change the startup, mirror and forget state, then show the settings state again.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LanmeRia.Core;

namespace LanmeRia.Host;

/// <summary>
/// The tray window: shows the screen the logic presents and the camera's preview. Closing it only hides it.
/// </summary>
public partial class MainWindow
{
    /// <summary>Redraw every fifth tick, twice a second.</summary>
    private const int RedrawEvery = 5;

    /// <summary>Read the advice every fiftieth tick, every five seconds.</summary>
    private const int AdviceEvery = 50;

    /// <summary>Decode near the size it is shown, not the size it arrived.</summary>
    private const int DecodeWidth = 660;

    private static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(100);

    private readonly HostRuntime runtime;
    private readonly StartWithWindows startup;
    private readonly DispatcherTimer timer;
    private readonly AdviceReader adviceReader;
    private int ticks;
    private Advice advice;
    /// <summary>
    /// Starts true so the camera counts as allowed until the first advice reading says otherwise.
    /// </summary>
    private bool cameraAllowed = true;
    /// <summary>
    /// Holds the last forget failure message; opening or closing settings clears it.
    /// </summary>
    private string? settingsError;
    /// <summary>
    /// These flags are only touched on the UI thread, because the continuations run on the window's
    /// synchronization context.
    /// </summary>
    private bool adviceRunning;
    private bool decoding;
    private bool quitting;

    public MainWindow(HostRuntime runtime, StartWithWindows startup)
    {
        this.runtime = runtime;
        this.startup = startup;
        adviceReader = new AdviceReader(new WindowsAdviceProbe(() => runtime.Mux.DaemonPresent),
            runtime.Log.Write);
        InitializeComponent();
        Icon = AppIcon.Image();
        timer = new DispatcherTimer(Tick, DispatcherPriority.Render, (_, _) => OnTick(), Dispatcher);
        // The constructor that takes a callback starts the timer at once, so it is stopped here
        // until the window is first shown.
        timer.Stop();
        View.Mirror(runtime.Settings.MirrorPicture);
        View.SettingsOpened += open =>
        {
            settingsError = null;
            // The settings state is rebuilt only on opening, but the screen is redrawn on both
            // opening and closing.
            if (open) View.ShowSettingsState(SettingsState());
            Redraw();
        };
        View.ProblemAction += Open;
        View.StartWithWindowsChanged += on =>
        {
            try
            {
                // If Set fails, the error is logged and the line below shows the actual
                // startup.IsOn, not the requested value.
                startup.Set(on);
            }
            catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                runtime.Log.Write($"start with Windows: {e.Message}");
            }
            View.ShowSettingsState(SettingsState());  // names the truth, never the desire
        };
        View.MirrorChanged += on =>
        {
            runtime.Settings.MirrorPicture = on;
            View.Mirror(on);
        };
        View.ForgetPressed += () => Forget(CurrentForgetPlan());
        View.ForgetDevicePressed += id => Forget(ForgetPlan.ForDevice(id, runtime.Desk.Phones));
        View.OpenStudioPressed += () => OpenStudioRequested?.Invoke();
        View.QuitPressed += () => QuitRequested?.Invoke();
        // Hiding, showing, minimizing and restoring all pass through Shown, so the timer runs only
        // while IsShown is true.
        IsVisibleChanged += (_, _) => Shown(IsShown);
        StateChanged += (_, _) => Shown(IsShown);
        // A new address may change the advice.
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += (_, _) =>
            Dispatcher.BeginInvoke(ReadAdvice);
    }

    public event Action? QuitRequested;

    /// <summary>Raised when the studio is asked to open.</summary>
    public event Action? OpenStudioRequested;

    public void ShowAndActivate()
    {
        Show();
        // Restoring from minimized makes IsShown true, which starts the timer.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    public void CloseForQuit()
    {
        quitting = true;
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The tray app does not end when its window closes.
        if (!quitting)
        {
            // Hiding raises IsVisibleChanged, so Shown(false) stops the timer and drops the
            // preview.
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Dark title bar with the window's own caption and text colours.
        var window = new WindowInteropHelper(this).Handle;
        int dark = 1;
        // These are COLORREF values, laid out as 0x00BBGGRR.
        int caption = 0x001F1816;
        int text = 0x00EEF2F1;
        // The returned HRESULTs are ignored; if a call fails, the default title bar stays.
        DwmSetWindowAttribute(window, StudioWindow.DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
        DwmSetWindowAttribute(window, StudioWindow.DWMWA_CAPTION_COLOR, ref caption, sizeof(int));
        DwmSetWindowAttribute(window, StudioWindow.DWMWA_TEXT_COLOR, ref text, sizeof(int));
    }

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>Visible and not minimized.</summary>
    private bool IsShown => IsVisible && WindowState != WindowState.Minimized;

    private void Shown(bool visible)
    {
        if (visible)
        {
            // The tick count restarts, so the next timed redraw comes five ticks after showing.
            // The calls below fill that gap at once.
            ticks = 0;
            timer.Start();
            ReadAdvice();
            Redraw();
            return;
        }

        // Hidden, nothing is asked and no picture is wanted.
        timer.Stop();
        // Withdraws the main window's request for codes and clears the picture, so an old frame is
        // not shown when the window returns.
        runtime.Codes.Ask(CodeAsker.MainWindow, false);
        runtime.Preview.Wanted = false;
        View.ShowPicture(null);
    }

    private void OnTick()
    {
        ticks++;
        // On tick 50, for example, both the redraw and the advice reading run.
        if (ticks % RedrawEvery == 0)
            Redraw();
        if (ticks % AdviceEvery == 0)
            ReadAdvice();

        // While a decode is running, no frame is taken, so at most one decode is in flight.
        if (!runtime.Preview.Wanted || decoding) return;
        var fresh = runtime.Preview.TakeNew();
        if (fresh != null) Decode(fresh);
    }

    private void Redraw()
    {
        var surface = new WindowView(IsShown, View.ShowingSettings);
        var (screen, wantFrames) = Screen.Present(runtime.Codes, runtime.Desk, runtime.Cable.Status,
            surface, advice, cameraAllowed, runtime.Preview.Live, runtime.Camera.State, runtime.Mic.State,
            runtime.Update, runtime.Studio.View, runtime.Links, runtime.InviteLink);
        // Wanted is set before the shown check, so the preview request follows the screen's answer
        // even when nothing is drawn.
        runtime.Preview.Wanted = wantFrames;
        if (!surface.Shown)
            // Nothing to draw while the window is not shown.
            return;

        View.Show(screen);
        Title = screen.Page == Page.Connected ? $"LanmeRia · {screen.PhoneName}" : "LanmeRia";
    }

    private void ReadAdvice()
    {
        // A reading already in flight or a hidden window skips this call. The timer, showing the
        // window or the next address change asks again.
        if (adviceRunning || !IsShown) return;
        adviceRunning = true;
        Task.Run(adviceReader.Read).ContinueWith(done =>
        {
            adviceRunning = false;
            // A failed reading is passed to the reader and then treated as no advice with the
            // camera allowed.
            if (done.Exception != null) adviceReader.Failed(done.Exception.GetBaseException());
            // Refusal and advice come from one reading, so one field holds both and one redraw names both.
            (Advice found, bool allowed) = done.IsCompletedSuccessfully ? done.Result : (Advice.None, true);
            // An unchanged result neither logs nor redraws; only a changed advice value is logged.
            if (found == advice && allowed == cameraAllowed) return;
            if (found != advice)
                runtime.Log.Write($"advice: {found}");
            advice = found;
            cameraAllowed = allowed;
            Redraw();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void Decode(PreviewFrame frame)
    {
        decoding = true;
        Task.Run(() =>
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream inside EndInit. Freeze lets the image, built on a
                // pool thread, be used on the UI thread.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // Only the width is set, so the decoded height keeps the frame's aspect ratio.
                image.DecodePixelWidth = DecodeWidth;
                image.StreamSource = new MemoryStream(frame.Jpeg, writable: false);
                image.EndInit();
                image.Freeze();
                return (BitmapSource?)image;
            }
            catch (Exception e) when (e is NotSupportedException or FileFormatException or IOException
                or ArgumentException or InvalidOperationException)
            {
                // An undecodable frame is dropped and the current picture stays.
                return null;
            }
        }).ContinueWith(done =>
        {
            decoding = false;
            // Wanted is checked again because the window may have been hidden while the decode
            // ran.
            if (done.Result != null && runtime.Preview.Wanted)
                View.ShowPicture(done.Result);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private ForgetPlan? CurrentForgetPlan() =>
        ForgetPlan.For(runtime.Desk.TalkingPhone() ?? runtime.Desk.PhoneOnCable(), runtime.Desk.Phones);

    private void Forget(ForgetPlan? plan)
    {
        if (plan is null) return;
        // OK forgets; Cancel keeps.
        if (MessageBox.Show(this, plan.Question, plan.Action, MessageBoxButton.OKCancel,
                MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK)
            return;

        // Apply returns an error message, or null on success. The message is kept for the settings
        // state.
        settingsError = plan.Apply(runtime.Desk);
        if (settingsError != null)
            runtime.Log.Write(settingsError);
        View.ShowSettingsState(SettingsState());
        Redraw();
    }

    private SettingsState SettingsState()
    {
        var phones = runtime.Desk.Phones;
        // A per-phone forget list is built only with two or more phones; with none or one it is
        // null.
        IReadOnlyList<ForgetPlan>? forgetting = phones.Count < 2
            ? null
            : [.. phones.Select(p => ForgetPlan.ForDevice(p.PhoneId, phones))];
        return new SettingsState(startup.IsOn, runtime.Settings.MirrorPicture,
            CurrentForgetPlan(), HostRuntime.Version, settingsError, forgetting);
    }

    private void Open(string link)
    {
        try
        {
            // UseShellExecute lets the shell open the link with its default handler.
            var info = new ProcessStartInfo(link) { UseShellExecute = true };
            Process.Start(info)?.Dispose();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            runtime.Log.Write($"cannot open {link}: {e.Message}");
        }
    }
}
