/*
 * Renders state its owner hands in and reports presses back as events, deciding nothing itself.
 * Show takes a Screen record and swaps between the pairing-code card and the connected card, then
 * fills in the problem card, the camera and mic discs, the Studio row and the update row.
 * ShowSettingsState fills the settings page, ShowPicture feeds camera frames, and OpenSettings
 * swaps that page in place of the main one. The fields cache the last QR link and matrix, the mic
 * text and the problem link, so repeated Show calls skip rebuilding unchanged parts.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LanmeRia.Core;

namespace LanmeRia.Host;

/// <summary>
/// The host's face: the pairing code, what the phone sees, and the settings page.
/// Draws what its owner decides and reports what the user presses.
/// </summary>
public partial class HostView : UserControl
{
    /// <summary>
    /// Set by Show from the problem's words and read by OnProblemAction; null whenever the problem
    /// card is hidden.
    /// </summary>
    string? problemLink;
    /// <summary>
    /// Last mic text drawn, so ShowMicLine can skip rebuilding the inlines and re-attaching a click
    /// handler.
    /// </summary>
    string? shownMicLine;
    /// <summary>
    /// Link last turned into a QR matrix; qr stays null when that link is null or too long to
    /// encode.
    /// </summary>
    string? qrLink;
    QrMatrix? qr;

    public event Action<bool>? SettingsOpened;
    public event Action<string>? ProblemAction;
    public event Action<bool>? StartWithWindowsChanged;
    public event Action<bool>? MirrorChanged;
    public event Action? ForgetPressed;
    public event Action<string>? ForgetDevicePressed;
    public event Action? OpenStudioPressed;
    public event Action? QuitPressed;

    /// <summary>
    /// Read from the page's visibility, so it always agrees with the last OpenSettings call.
    /// </summary>
    public bool ShowingSettings => SettingsPage.Visibility == Visibility.Visible;

    public HostView() => InitializeComponent();

    /// <summary>Shows the given screen state.</summary>
    public void Show(Screen screen)
    {
        var connected = screen.Page == Page.Connected;
        CodeCard.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
        ConnectedCard.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;

        // Must run before the printed test and ShowCode, since both read the qr field this sets.
        ShowQr(screen.InviteLink);

        // Code plus QR means the hint asks for a scan and the digits shrink from 52 to 36 to share
        // the card.
        var printed = screen.CodeText is not null && qr is not null;
        ShowCode(screen.CodeText, printed ? Words.WaitingScan : Words.WaitingCode);
        CodeDigits.FontSize = printed ? 36 : 52;

        // The card for anything odd: what it means and what to do about it.
        AppleRow.Visibility = screen is { AppleDevicesInstalled: true, Problem: null } ? Visibility.Visible : Visibility.Collapsed;
        // The Apple row shows only when Apple devices are installed and no problem is showing; its
        // divider follows it.
        AppleDivider.Visibility = AppleRow.Visibility;
        if (screen.Problem is { } advice)
        {
            var words = Words.Problem(advice);
            ProblemTitle.Text = words.Title;
            ProblemDetail.Text = words.Detail;
            // When connected only the title and button remain, and the title's 10 bottom margin
            // keeps it off the button.
            ProblemDetail.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
            ProblemTitle.Margin = new Thickness(0, 0, 0, connected ? 10 : 0);
            ProblemButton.Content = words.Action;
            problemLink = words.Link;
            ProblemCard.Visibility = Visibility.Visible;
        }
        else
        {
            ProblemCard.Visibility = Visibility.Collapsed;
            // Cleared so the button cannot act on a link from an earlier problem.
            problemLink = null;
        }

        // Until the picture has arrived, the placeholder stands there instead.
        NoPicture.Visibility = screen.PictureLive && Picture.Source is not null ? Visibility.Collapsed : Visibility.Visible;
        // The picture's visibility follows PictureLive alone; ShowPicture hides the placeholder
        // once a first frame arrives.
        Picture.Visibility = screen.PictureLive ? Visibility.Visible : Visibility.Collapsed;
        Device(CameraDisc, CameraIcon, CameraUse, screen.Camera, (SolidColorBrush)FindResource("Lime"));
        Device(MicDisc, MicIcon, MicUse, screen.Mic, (SolidColorBrush)FindResource("Lilac"));
        ShowMicLine(screen.Mic);

        ShowStudio(screen);

        UpdateRow.Visibility = screen.Update is null ? Visibility.Collapsed : Visibility.Visible;
        if (screen.Update is { } offer)
            UpdateDetail.Text = Words.UpdateDetail(offer);

        PhoneName.Text = screen.PhoneName;
        StatusLine.Text = screen.StatusLine;
        PhoneIcon.Opacity = connected ? 1 : 0.6;
    }

    void ShowStudio(Screen screen)
    {
        StudioLine.Visibility = screen.Studio == StudioRow.None ? Visibility.Collapsed : Visibility.Visible;
        // With no Studio row, the button, colours and texts are left as they were.
        if (screen.Studio == StudioRow.None) return;

        var takeable = screen.Studio == StudioRow.OpenStudio;

        // When Studio cannot be opened, the row is not a button.
        if (takeable && !ReferenceEquals(StudioButton.Content, StudioContent))
        {
            // StudioContent can have only one parent, so it is detached from the border before
            // becoming the button's content; the ReferenceEquals checks avoid moving it when it is
            // already in place.
            StudioPlain.Child = null;
            StudioButton.Content = StudioContent;
        }
        else if (!takeable && !ReferenceEquals(StudioPlain.Child, StudioContent))
        {
            // The same move the other way: out of the button, into the plain border.
            StudioButton.Content = null;
            StudioPlain.Child = StudioContent;
        }
        StudioButton.Visibility = takeable ? Visibility.Visible : Visibility.Collapsed;
        StudioPlain.Visibility = takeable ? Visibility.Collapsed : Visibility.Visible;

        StudioDisc.Background = (Brush)FindResource(takeable ? "Lime" : "Raised");
        StudioIcon.Foreground = (Brush)FindResource(takeable ? "OnLime" : "Muted");
        StudioTitle.Text = takeable ? Words.OpenStudio : Words.NeedsPlan;
        // A null subtitle shows as empty text.
        StudioSubtitle.Text = screen.StudioSubtitle ?? "";
        StudioChevron.Visibility = takeable ? Visibility.Visible : Visibility.Collapsed;
    }

    void ShowCode(string? code, string line)
    {
        // A null code means the locked state: digits, their row and the hint hide and LockedNote
        // shows.
        CodeDigits.Visibility = code is null ? Visibility.Collapsed : Visibility.Visible;
        CodeDigitsRow.Visibility = CodeDigits.Visibility;
        CodeHint.Visibility = CodeDigits.Visibility;
        CodeHint.Text = line;
        CodeQr.Visibility = code is not null && qr is not null ? Visibility.Visible : Visibility.Collapsed;
        LockedNote.Visibility = code is null ? Visibility.Visible : Visibility.Collapsed;

        if (code is null) return;

        // A screen reader reads the digits one by one; the display's space is only for the eye.
        CodeDigits.Text = code;
        // For a code "123 456" the name becomes "Pairing code 1 2 3 4 5 6"; IsAsciiDigit drops the
        // space.
        CodeDigits.SetValue(AutomationProperties.NameProperty,
            "Pairing code " + string.Join(' ', code.Where(char.IsAsciiDigit)));
    }

    /// The picture is rebuilt only when the link changes.
    void ShowQr(string? link)
    {
        // An unchanged link, both null included, keeps the existing matrix and image.
        if (link == qrLink) return;
        qrLink = link;
        // Cleared first so a link that fails to encode leaves no old matrix behind.
        qr = null;
        if (link is not null)
            try { qr = QrMatrix.For(link); }
            catch (ArgumentException) { } // too long for a code: text only

        CodeQrImage.Source = qr is null ? null : QrPicture.Draw(qr);
        SizeQr();
    }

    /// The module boundaries always land on device pixels, whatever the scale.
    void SizeQr()
    {
        if (qr is null) return;
        // QrPicture.Dips gets the pixels per DIP so one size is set for both sides and the image
        // stays square.
        var size = QrPicture.Dips(qr, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        CodeQrImage.Width = CodeQrImage.Height = size;
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // Re-sized when the window moves to a monitor of a different scale.
        SizeQr();
    }

    void Device(Border disc, TextBlock icon, TextBlock use, DeviceState state, SolidColorBrush lit)
    {
        // Only InUse lights the disc in the given brush; every other state uses Card and Muted.
        var inUse = state == DeviceState.InUse;
        disc.Background = inUse ? lit : (Brush)FindResource("Card");
        icon.Foreground = inUse ? (Brush)FindResource("OnLime") : (Brush)FindResource("Muted");
        use.Text = Words.Use(state);
    }

    void ShowMicLine(DeviceState state)
    {
        var line = Words.MicLine(state);
        // Keyed on the text, so a state change that yields the same line does nothing.
        if (line == shownMicLine) return;
        shownMicLine = line;

        // Clearing the inlines drops the old hyperlink and its handler with it.
        MicLine.Inlines.Clear();
        var link = Words.MicLink(state);
        if (link is not null)
        {
            MicLine.Inlines.Add(new Run(Words.MicInstallLead));
            var hyperlink = new Hyperlink(new Run(Words.MicInstallSite)) { Foreground = (Brush)FindResource("Lilac") };
            // The captured link goes out through ProblemAction, the same event the problem button
            // raises.
            hyperlink.Click += (_, _) => ProblemAction?.Invoke(link);
            MicLine.Inlines.Add(hyperlink);
            // While the install link shows, the mic's use label is hidden.
            MicUse.Visibility = Visibility.Collapsed;
        }
        else
        {
            MicLine.Inlines.Add(new Run(Words.MicLine(state)));
            MicUse.Visibility = Visibility.Visible;
        }
    }

    /// The latest picture as the phone sees it.
    public void ShowPicture(BitmapSource? picture)
    {
        Picture.Source = picture;
        // A null picture does not bring the placeholder back here; the next Show call decides
        // that.
        if (picture is not null && Picture.Visibility == Visibility.Visible)
            NoPicture.Visibility = Visibility.Collapsed;
    }

    /// A front camera is a mirror, and a view filmed by a laptop looks odd the other way round.
    public void Mirror(bool mirrored) => PictureFlip.ScaleX = mirrored ? -1 : 1;

    public void ShowSettingsState(SettingsState state)
    {
        StartSwitch.IsChecked = state.StartWithWindows;
        MirrorSwitch.IsChecked = state.Mirror;
        // With no forget plan the row reads "None" and the button is disabled.
        PairedName.Text = state.Forget?.Shown ?? "None";
        ForgetText.Text = state.Forget?.Action ?? "Forget this phone";
        ForgetButton.IsEnabled = state.Forget is not null;

        // With several phones each row carries its own plan.
        var multiple = state.Devices is { Count: > 0 };
        // A non-empty Devices list hides the single row and its button and binds the list; a null
        // or empty one falls back to the single row.
        PairedRow.Visibility = multiple ? Visibility.Collapsed : Visibility.Visible;
        ForgetButton.Visibility = PairedRow.Visibility;
        DeviceRows.ItemsSource = multiple ? state.Devices : null;
        DeviceRows.Visibility = multiple ? Visibility.Visible : Visibility.Collapsed;
        SettingsError.Text = state.Error ?? "";
        SettingsError.Visibility = state.Error is null ? Visibility.Collapsed : Visibility.Visible;
        VersionText.Text = state.Version;
    }

    /// Settings is a view, not a window; the pairing and the streams keep running behind it.
    public void OpenSettings(bool open)
    {
        SettingsPage.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        MainPage.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        // The waves shrink to a 48 high strip over settings and return to 200 on the main page.
        Waves.Strip = open;
        Waves.Height = open ? 48 : 200;
        // Raised on every call, even when the page was already in that state.
        SettingsOpened?.Invoke(open);
    }

    void OnGear(object sender, RoutedEventArgs e) => OpenSettings(true);

    /// <summary>
    /// The add button raises the same event as the Studio button.
    /// </summary>
    void OnAdd(object sender, RoutedEventArgs e) => OpenStudioPressed?.Invoke();

    void OnBack(object sender, RoutedEventArgs e) => OpenSettings(false);

    void OnProblemAction(object sender, RoutedEventArgs e)
    {
        if (problemLink is not null)
            ProblemAction?.Invoke(problemLink);
    }

    /// <summary>
    /// IsChecked is nullable; only true counts as on.
    /// </summary>
    void OnStartWithWindows(object sender, RoutedEventArgs e) => StartWithWindowsChanged?.Invoke(StartSwitch.IsChecked == true);

    void OnMirror(object sender, RoutedEventArgs e) => MirrorChanged?.Invoke(MirrorSwitch.IsChecked == true);

    void OnForget(object sender, RoutedEventArgs e) => ForgetPressed?.Invoke();

    void OnForgetDevice(object sender, RoutedEventArgs e)
    {
        // The pressed row's Tag must be a ForgetPlan holding exactly one phone; anything else
        // raises nothing.
        if (sender is FrameworkElement { Tag: ForgetPlan { Phones: [var phone] } })
            ForgetDevicePressed?.Invoke(phone.PhoneId);
    }

    void OnOpenStudio(object sender, RoutedEventArgs e) => OpenStudioPressed?.Invoke();

    void OnQuit(object sender, RoutedEventArgs e) => QuitPressed?.Invoke();
}
