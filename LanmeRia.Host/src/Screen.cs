using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanmeRia.Core;
using LanmeRia.Wire;

namespace LanmeRia.Host;

/// <summary>
/// Whether the window is open at all, and whether the settings panel has it.
/// </summary>
public sealed record WindowView(bool Shown, bool SettingsOpen);

/// <summary>
/// What the current Advice means in plain words: its title, what to do about it, the button's
/// label, and the settings page the button opens.
/// </summary>
public sealed record ProblemWords(string Title, string Detail, string Action, string Link);

/// <summary>What the window shows, as a pure function of the link, the pairing code and the
/// device states. The window just draws it; tests run it against every transition without a
/// display or a device.</summary>
public sealed record Screen
{
    public required Page Page { get; init; }

    public required string PhoneName { get; init; }

    public required string StatusLine { get; init; }

    /// <summary>The pairing code exactly as it should read on screen (e.g. "123 456"), or null
    /// when none is showing.</summary>
    public string? CodeText { get; init; }

    /// <summary>True while no code is showing on the pairing page: the page must hide the QR
    /// code then, not draw a blank square.</summary>
    public bool PairingLocked { get; init; }

    public Advice? Problem { get; init; }

    public bool AppleDevicesInstalled { get; init; }

    /// <summary>Whether a preview is actually on its way from the phone.</summary>
    public bool PictureLive { get; init; }

    public DeviceState Camera { get; init; }

    public DeviceState Mic { get; init; }

    public UpdateOffer? Update { get; init; }

    public StudioRow Studio { get; init; }

    public string? StudioSubtitle { get; init; }

    public string? InviteLink { get; init; }

    /// <summary>
    /// Whether this window's state should show its pairing code: the window is shown, the
    /// settings panel is closed and no phone is connected.
    /// </summary>
    public static bool ShowsCode(HostLink link, WindowView view) =>
        view.Shown && !view.SettingsOpen && !link.Connected;

    /// <summary>Whether the preview tick should be pulling frames: the window is shown, the
    /// settings panel is closed and the Connected page is up.</summary>
    public static bool WantsPreview(Page page, WindowView view) =>
        view.Shown && !view.SettingsOpen && page == Page.Connected;

    /// <summary>
    /// The window's state from the link, the diagnostic, both devices and the offered update,
    /// with the pairing code asked for only when this window would show it. Everything here is
    /// a pure function of values, so it runs without a display.
    /// </summary>
    public static (Screen View, bool WantsPreview) Present(
        PairingCodeOwner codes, PairingDesk desk, CableStatus cable, WindowView view,
        Advice advice, bool cameraAllowed, bool pictureLive,
        DeviceState camera, DeviceState mic, UpdateOffer? update,
        StudioView? studio = null, IReadOnlyList<DeviceLink>? links = null,
        Func<string, string?>? inviteLink = null)
    {
        HostLink link = LinkPolicy.Decide(cable, desk.TalkingPhone());
        // The code is only asked for while this window would show it, so a hidden window or an
        // open settings panel never brings a code out.
        string? code = codes.Ask(CodeAsker.MainWindow, ShowsCode(link, view));
        Screen screen = Decide(link, code, advice, cameraAllowed, pictureLive, camera, mic, update, studio, links, inviteLink);
        // The preview flag comes from the page actually decided, so the Advice or Pairing page
        // never pulls frames.
        return (screen, WantsPreview(screen.Page, view));
    }

    /// <summary>One phone reads exactly as without Studio; once at least two devices are
    /// sending, the row and subtitle change while no code is showing, and the Connected page
    /// names the one phone on camera or counts the devices sending.</summary>
    public static Screen Decide(
        HostLink link, string? code, Advice advice, bool cameraAllowed, bool pictureLive,
        DeviceState camera, DeviceState mic, UpdateOffer? update,
        StudioView? studio = null, IReadOnlyList<DeviceLink>? links = null,
        Func<string, string?>? inviteLink = null)
    {
        Screen screen = OnePhone(
            link, code, advice, cameraAllowed, pictureLive, camera, mic, update, inviteLink);

        // With fewer than two devices sending, the screen is exactly the one-phone screen, so
        // Studio adds nothing until a second device sends.
        if (studio is null || studio.DevicesSending < 2)
            return screen;

        // The Studio row and subtitle change only while no code shows, so they never compete with
        // the pairing code.
        if (screen.CodeText is null)
            screen = screen with
            {
                Studio = studio.Seats > 1 ? StudioRow.OpenStudio : StudioRow.NeedsPlan,
                StudioSubtitle = Words.DevicesSending(studio.DevicesSending),
            };

        if (screen.Page == Page.Connected)
        {
            List<string> onCamera = OnCamera(studio);
            // A phone is named only when exactly one device is on camera and its link is known;
            // otherwise the page counts the devices sending.
            if (onCamera.Count == 1 && links?.FirstOrDefault(l => l.Device == onCamera[0]) is { } name)
                return screen with
                {
                    PhoneName = name.Name.Length > 0 ? name.Name : Words.AnyPhone,
                    StatusLine = Words.Connected + " · " + (name.Route is LinkRoute.Cable ? Words.Cable : Words.WiFi),
                };
            return screen with { PhoneName = Words.Devices(studio.DevicesSending) };
        }

        return screen;
    }

    /// <summary>
    /// The tiles are laid out on a fixed 1920 by 1080 frame only to learn which devices appear;
    /// empty tiles drop out and a device in several tiles counts once.
    /// </summary>
    private static List<string> OnCamera(StudioView studio) =>
        studio.Active
            ? StudioGeometry.Tiles(studio.Scene, StudioGeometry.CanvasWidth, StudioGeometry.CanvasHeight)
                .Select(tile => tile.Device).OfType<string>().Distinct(StringComparer.Ordinal).ToList()
            : studio.SingleSource is { } one ? [one] : [];

    private static Screen OnePhone(
        HostLink link, string? code, Advice advice, bool cameraAllowed, bool pictureLive,
        DeviceState camera, DeviceState mic, UpdateOffer? update,
        Func<string, string?>? inviteLink) => link switch
    {
        { Connected: true } => new Screen
        {
            Page = Page.Connected,
            PhoneName = link.PhoneName.Length > 0 ? link.PhoneName : Words.AnyPhone,
            StatusLine = Words.Connected + " · " + (link.Route is LinkRoute.Cable ? Words.Cable : Words.WiFi),
            // Camera access turned off in the Windows settings app reads like any other device
            // refusal; naming it here gives the panel a settings page to point at.
            Problem = !cameraAllowed ? Advice.CameraPrivacyOff : null,
            AppleDevicesInstalled = advice is not Advice.NoAppleDevices,
            PictureLive = pictureLive,
            Camera = camera,
            Mic = mic,
            Update = update,
        },

        _ => new Screen
        {
            Page = advice == Advice.None ? Page.Pairing : Page.Advice,
            PhoneName = Words.AnyPhone,
            StatusLine = link.AskingOwner ? Words.AskingOwner : Words.NotConnected,
            CodeText = code is null ? null : PairingCode.Display(code),
            PairingLocked = code is null,
            InviteLink = code is null ? null : inviteLink?.Invoke(code),
            Problem = advice is Advice.None ? null : advice,
            AppleDevicesInstalled = advice is not Advice.NoAppleDevices,
            Camera = camera,
            Mic = mic,
            Update = update,
        },
    };
}

/// <summary>
/// All of the app's prose in one place.
/// </summary>
public static class Words
{
    public const string WaitingTitle = "Open LanmeRia on your iPhone";
    public const string WaitingCode = "and enter this code";
    public const string WaitingCable = "or plug it in with a cable";
    public const string Locked = "Too many wrong tries";
    public const string LockedDetail = "A new code shows in half a minute";
    public const string AppleDevicesThere = "Apple Devices is installed";
    public const string AppleDevicesWhy = "Needed for the cable only";
    public const string AnyPhone = "iPhone or iPad";
    public const string NotConnected = "Not connected";
    public const string Connected = "Connected";
    public const string WiFi = "Wi-Fi";
    public const string Cable = "Cable";
    public const string AskingOwner = "Tap Allow on the iPhone";
    public const string CameraOff = "Camera is off on the phone";
    public const string CameraDevice = "LanmeRia Camera";
    public const string MicDevice = "CABLE Output";
    public const string MicPick = "Mic: pick CABLE Output in your call app";
    public const string MicInstallLead = "For the mic, install VB-CABLE (free) from ";
    public const string MicInstallSite = "vb-audio.com";
    public const string UpdateTitle = "Update available";
    public const string EnterInLanmeRia = "Enter in LanmeRia";
    public const string AddPhoneOrTablet = "Add a phone or tablet";
    public const string OpenStudio = "Open Studio";
    public const string NeedsPlan = "Duo or Studio shows them together";

    /// <summary>On the Pairing panel's QR code.</summary>
    public const string WaitingScan = "and scan this, or enter the code";
    public const string ScanOrEnter = "Scan this with LanmeRia on your phone, or enter the code";
    public const string PairingQr = "Pairing QR code";

    /// <summary>Studio's subtitle once at least two devices are sending.</summary>
    public static string DevicesSending(int n) =>
        n.ToString(CultureInfo.InvariantCulture) + " devices sending";

    /// <summary>The phone name on the Connected page when more than one device is on camera.</summary>
    public static string Devices(int n) =>
        n.ToString(CultureInfo.InvariantCulture) + " devices";

    public static string Use(DeviceState state) => state switch
    {
        DeviceState.Idle => "Not in use",
        DeviceState.InUse => "In use by a call app",
        _ => "Not installed yet",
    };

    /// <summary>
    /// Only the default device state means the mic device is missing, so every other state points
    /// the user at picking it.
    /// </summary>
    public static string MicLine(DeviceState mic) => mic != default
        ? MicPick : MicInstallLead + MicInstallSite;

    public static string? MicLink(DeviceState mic) =>
        mic != default ? null : VbCable.Link;

    /// <summary>
    /// Three fields show the version as major, minor and build.
    /// </summary>
    public static string UpdateDetail(UpdateOffer offer) =>
        "Version " + offer.Version.ToString(3);

    /// <summary>
    /// The Advice wording in full, one place: its title, its detail, and where its button
    /// goes.
    /// </summary>
    public static ProblemWords Problem(Advice advice) => advice switch
    {
        Advice.PublicNetwork => new ProblemWords(
            "This network is set to Public",
            "Your iPhone can't reach this PC on a Public network. Set it to Private, or use a cable.",
            "Open network settings", "ms-settings:network-status"),
        Advice.NoNetwork => new ProblemWords(
            "This PC isn't on a network",
            "Join the same Wi-Fi as your iPhone, or use a cable.",
            "Open network settings", "ms-settings:network-status"),
        Advice.NoAppleDevices => new ProblemWords(
            "Install Apple Devices from the Microsoft Store to use the cable",
            "Installed already? Open it once. Wi-Fi works without it.",
            "Get Apple Devices", "ms-windows-store://pdp/?ProductId=9NP83LWLPZ9K"),
        Advice.CameraPrivacyOff => new ProblemWords(
            "Camera access is off",
            "Turn on camera access for desktop apps, so call apps can use LanmeRia Camera.",
            "Open camera settings", "ms-settings:privacy-webcam"),
        _ => new ProblemWords("", "", "", ""),
    };
}
