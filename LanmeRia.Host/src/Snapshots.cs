/*
 * Draws each host screen and studio arrangement offscreen with WPF and writes every one to a PNG
 * in the given folder. Render builds sample phones, link plans, update offers and invite
 * functions, asks Screen.Decide or StudioPanel.Decide for each state, and hands the result to Save
 * or SaveStudio. Those two build the window, and Write lays it out and encodes it at double
 * resolution. Program composes the studio preview from pictures that Gradient and TestPicture
 * draw. Render creates a WPF Application first when none exists, because the windows need one.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LanmeRia.Core;
using LanmeRia.Wire;

namespace LanmeRia.Host;

/// <summary>Renders the host's states to PNG files.</summary>
internal static class Snapshots
{
    /// <summary>
    /// Builds an invite URL from a fixed host name and id, the given code, the command port and the
    /// address list. The invite functions below close over this, so each screen supplies only the
    /// code.
    /// </summary>
    private static string Invite(string code, string[] addresses) => new HostInvite(
        "CALLETRO-AMD-PC", "3CE89F69-C2C6-4B03-91EE-3A4F0E4C3CDD", code, Ports.Command, addresses,
        HostIdentity.WindowsKind).ToUrl();

    public static int Render(string folder)
    {
        // CreateDirectory does nothing when the folder already exists, so a rerun writes into the
        // same folder.
        Directory.CreateDirectory(folder);
        // A second Application in one AppDomain throws, so one is created only when
        // Application.Current is null.
        if (Application.Current is null) _ = new Application();
        var phone = new PairedPhone("phone-1", "Calletro’s iPhone", new string('a', 64));
        var offer = new UpdateOffer(new System.Version(0, 2, 0),
            new System.Uri("https://downloads.example/windows/LanmeRia-0.2.0.msi"), new string('b', 64));

        // The forget plan is built for the only paired phone. Snapshot 22 reuses this record
        // through a with expression and swaps in a two-phone plan.
        SettingsState settings = new(true, false, ForgetPlan.For(phone, [phone]), HostRuntime.Version);
        var waiting = HostLink.None;
        // The plan for this screen is decided with no cable and one known phone. The cablePlugged
        // and askingOwner cases below pass null for the phone instead.
        var cableAway = LinkPolicy.Decide(CableStatus.None, phone);
        var cablePlugged = LinkPolicy.Decide(new CableStatus(true, "Calletro’s iPhone", false), null);
        var askingOwner = LinkPolicy.Decide(new CableStatus(false, "", true), null);
        var notInstalled = DeviceState.NotInstalled;
        // Given a code, returns an invite that carries one IPv4 address and one link-local IPv6
        // address with a zone index.
        Func<string, string> invite = code =>
            Snapshots.Invite(code, ["192.168.18.42", "fe80::1c2b:3a4d:5e6f:7081%12"]);

        // Snapshots 1 to 6 keep the link at HostLink.None. They vary only the advice, the camera
        // flag, the code and the invite function.
        Save(folder, "1-waiting",
            Screen.Decide(waiting, "482915", Advice.None, cameraAllowed: true, pictureLive: false, notInstalled, notInstalled, null, null, null, invite));
        Save(folder, "2-fix-public",
            Screen.Decide(waiting, "482915", Advice.PublicNetwork, true, false, notInstalled, notInstalled, null, null, null, invite));
        // This invite function returns null for every code, so the screen is decided with no
        // invite URL.
        Save(folder, "3-fix-no-network",
            Screen.Decide(waiting, "482915", Advice.NoNetwork, true, false, notInstalled, notInstalled, null, null, null, _ => null));
        Save(folder, "4-fix-camera",
            Screen.Decide(waiting, "482915", Advice.CameraPrivacyOff, false, false, notInstalled, notInstalled, null, null, null, invite));
        Save(folder, "5-fix-apple-devices",
            Screen.Decide(waiting, "482915", Advice.NoAppleDevices, true, false, notInstalled, notInstalled, null, null, null, invite));
        // A null code and a null invite function give the waiting state with no pairing code to
        // show.
        Save(folder, "6-locked",
            Screen.Decide(waiting, null, Advice.None, true, false, notInstalled, notInstalled, null, null, null, null));
        Save(folder, "7-connected",
            Screen.Decide(cableAway, null, Advice.None, true, true, notInstalled, notInstalled, null, null, null, null), picture: TestPicture());
        Save(folder, "8-connected-no-picture-update",
            Screen.Decide(cableAway, null, Advice.None, true, false, notInstalled, notInstalled, offer, null, null, null));
        // Both device states are InUse and the camera is not allowed, together with
        // CameraPrivacyOff advice, while a picture is still shown.
        Save(folder, "9-connected-in-use",
            Screen.Decide(cableAway, null, Advice.CameraPrivacyOff, false, true,
                DeviceState.InUse, DeviceState.InUse, null, null, null, null), picture: TestPicture());
        Save(folder, "10-settings", Screen.Decide(cableAway, null, Advice.None, true, true, notInstalled, notInstalled, null, null, null, null), settings: settings);
        Save(folder, "11-connected-cable",
            Screen.Decide(cablePlugged, null, Advice.None, true, true, DeviceState.InUse, DeviceState.Idle, null, null, null, null), picture: TestPicture());
        Save(folder, "12-waiting-owner",
            Screen.Decide(askingOwner, "482915", Advice.None, true, false, notInstalled, notInstalled, null, null, null, invite));
        // Six addresses: three IPv4, two unique-local IPv6 and one link-local IPv6. Snapshots 14
        // and 17 use these to draw a long invite.
        Func<string, string> manyAddresses = code =>
            Snapshots.Invite(code, ["192.168.18.42", "10.211.55.2", "100.101.102.103",
                "fd12:3456:789a:bcde:9c3e:aa01:22b4:7f10", "fd12:3456:789a:bcde:f012:3456:789a:bcde",
                "fe80::1c2b:3a4d:5e6f:7081%12"]);
        // One phone is linked by cable and one iPad by WiFi. These are the links for snapshots 20
        // and 21.
        IReadOnlyList<DeviceLink> links = [
            new("phone-1", LinkRoute.Cable, "Calletro’s iPhone"),
            new("ipad", LinkRoute.WiFi, "iPad"),
        ];
        Save(folder, "20-studio-row-open",
            Screen.Decide(cableAway, null, Advice.None, true, true, DeviceState.InUse, DeviceState.Idle, null,
                View(2, ["phone-1", "ipad"], LayoutKind.SideBySide), links, null), picture: TestPicture());
        // Snapshot 20 uses a two-seat side-by-side view. This one uses OneSeat(2), a one-seat view
        // that reports two devices sending.
        Save(folder, "21-studio-row-needs-plan",
            Screen.Decide(cableAway, null, Advice.None, true, true, DeviceState.InUse, DeviceState.Idle, null,
                OneSeat(2), links, null), picture: TestPicture());
        var two = new PairedPhone[] { phone, new("ipad", "iPad", new string('c', 64)) };
        // Devices holds the ForDevice plan of each paired phone, in the order of the two array.
        Save(folder, "22-settings-two-phones", Screen.Decide(cableAway, null, Advice.None, true, true, notInstalled, notInstalled, null, null, null, null),
            settings: settings with
            {
                Forget = ForgetPlan.For(phone, two),
                Devices = [.. two.Select(p => ForgetPlan.ForDevice(p.PhoneId, two))],
            });
        Save(folder, "14-waiting-six-addresses",
            Screen.Decide(waiting, "482915", Advice.None, true, false, notInstalled, notInstalled, null, null, null, manyAddresses));
        Save(folder, "17-fix-six-addresses",
            Screen.Decide(waiting, "482915", Advice.NoAppleDevices, true, false, notInstalled, notInstalled, null, null, null, manyAddresses));

        // Four studio devices, three of them on cable. "kitchen" has no entry in pictures, so it
        // never gets a picture in SaveStudio.
        IReadOnlyList<DeviceLink> devices = [
            new("face", LinkRoute.Cable, "iPhone 12 Pro"),
            new("board", LinkRoute.WiFi, "iPad"),
            new("desk", LinkRoute.Cable, "The old iPhone with a long name"),
            new("kitchen", LinkRoute.Cable, "iPad mini"),
        ];
        // Ordinal keys match the ordinal sets in SaveStudio and View, so device ids compare
        // character by character.
        IReadOnlyDictionary<string, BitmapSource> pictures = new Dictionary<string, BitmapSource>(System.StringComparer.Ordinal)
        {
            ["face"] = Gradient(0xc6f06a, 0x7ac88b, 640, 480),
            ["board"] = Gradient(0xbba8f7, 0x8f7fd6, 640, 360),
            ["desk"] = TestPicture(),
        };
        var noMics = MicView.Empty;
        // This local function fixes folder, devices, pictures and invite, so each studio snapshot
        // lists only what differs.
        void SaveStudio(string name, StudioView view, string[] sending, MicView mics, string? shownCode) =>
            Snapshots.SaveStudio(folder, name, view, devices, sending, mics, pictures, shownCode, invite);

        SaveStudio("studio-1-no-plan", OneSeat(1), ["face"], noMics, null);
        SaveStudio("studio-2-side-by-side", View(4, ["face", "board"], LayoutKind.SideBySide), ["face", "board"],
            new MicView(true, [
                new MicDeviceView("face", -18, true, 40, true),
                new MicDeviceView("board", -30, true, 120, false),
            ]), shownCode: "482915");
        // Picture-in-picture with "board" as main and the corner at TopRight. Every other view
        // keeps the default BottomRight.
        SaveStudio("studio-3-pip-3", View(4, ["face", "board", "desk"], LayoutKind.PictureInPicture, main: "board", corner: Corner.TopRight),
            ["face", "board", "desk"], noMics, "482915");
        SaveStudio("studio-4-grid-3", View(4, ["face", "board", "desk"], LayoutKind.Grid),
            ["face", "board", "desk"], noMics, "482915");
        SaveStudio("studio-5-cut", View(2, ["face", "board"], LayoutKind.SideBySide, cut: "board"),
            ["face", "board"], noMics, null);
        // "desk" is left out of the scene's cameras through off, and "kitchen" is switched off in
        // the mic view. The device list still carries all four.
        SaveStudio("studio-6-camera-off", View(4, ["face", "board", "desk", "kitchen"], LayoutKind.SideBySide, off: ["desk"]),
            ["face", "board"], noMics with { SwitchedOff = new HashSet<string>(["kitchen"], StringComparer.Ordinal) }, null);
        SaveStudio("studio-7-add-tile", View(2, ["face"], LayoutKind.SideBySide),
            ["face"], noMics, "482915");
        SaveStudio("studio-8-full-duo", View(2, ["face", "board"], LayoutKind.Full),
            ["face", "board"], noMics, "482915");
        SaveStudio("studio-9-plus-one-seat", OneSeat(1),
            ["face"], noMics, "482915");
        SaveStudio("studio-10-plus-two-seats", View(2, ["face", "board"], LayoutKind.SideBySide),
            ["face", "board"], noMics, "482915");
        // Counts every PNG in the folder, including any left from an earlier run.
        System.Console.WriteLine($"wrote {Directory.GetFiles(folder, "*.png").Length} snapshots to {Path.GetFullPath(folder)}");
        return 0;
    }

    private static void SaveStudio(string folder, string name, StudioView view, IReadOnlyList<DeviceLink> links,
        string[] sending, MicView mics, IReadOnlyDictionary<string, BitmapSource> pictures, string? code,
        Func<string, string> invite)
    {
        // Only sending devices keep a picture. For example, studio-6 sends face and board, so
        // desk's TestPicture is dropped even though pictures holds it.
        var fresh = new HashSet<string>(sending, System.StringComparer.Ordinal);
        var picture = new Dictionary<string, BitmapSource>(
            pictures.Where(p => fresh.Contains(p.Key)), System.StringComparer.Ordinal);
        var controls = StudioPanel.Decide(view, links, fresh, mics, code, invite);
        var window = new StudioWindow();
        // The composed program picture is drawn only for an active view; otherwise null is passed.
        window.Draw(view, controls, view.Active ? Program(view, picture) : null, picture);
        // Takes the width the window reports for an input of 880; the height is fixed at 840.
        double width = window.ContentWidth(880);
        var element = (FrameworkElement)window.Content!;
        window.Content = null;                 // detached, so it can be laid out on its own
        Write(folder, name, element, new Size(width, 840));
    }

    /// <summary>
    /// Builds a view of two or more seats. Cameras in off are removed from the scene's camera list
    /// but stay in the device list. Tiles are computed on a 1920x1080 canvas. The single source
    /// device is null when the scene counts as a studio.
    /// </summary>
    private static StudioView View(int seats, string[] devices, LayoutKind layout,
        string[]? off = null, string? cut = null, string? main = null, Corner corner = Corner.BottomRight)
    {
        // Throws for fewer than two seats; one-seat views come from OneSeat instead.
        System.ArgumentOutOfRangeException.ThrowIfLessThan(seats, 2);
        // The cast gives both operands of ?? the same type, so an absent off becomes an empty set.
        var camerasOff = new HashSet<string>((IEnumerable<string>?)off ?? System.Array.Empty<string>(), StringComparer.Ordinal);
        var scene = new StudioScene
        {
            Cameras = [.. devices.Where(d => !camerasOff.Contains(d))],
            Cut = cut,
            Layout = layout,
            Main = main,
            Corner = corner,
        };
        var studio = StudioProgram.IsStudio(seats, scene);
        return new StudioView(
            scene,
            devices,
            camerasOff,
            seats,
            devices,
            StudioGeometry.Tiles(scene, 1920, 1080),
            studio,
            studio ? null : StudioProgram.SingleSourceDevice(seats, scene, devices),
            StudioProgram.MountTarget(seats, scene, devices),
            devices.Length);
    }

    /// <summary>
    /// A one-seat view with an empty scene. sending becomes DevicesSending, the number of
    /// devices sending.
    /// </summary>
    private static StudioView OneSeat(int sending) => new(
        new StudioScene { Layout = LayoutKind.SideBySide },
        [],
        new HashSet<string>(StringComparer.Ordinal),
        1,
        [],
        StudioGeometry.Tiles(new StudioScene { Layout = LayoutKind.SideBySide },
            1920, 1080),
        false, null, null, DevicesSending: sending);

    // The composed program as one picture: the canvas at 960x540, each picture scaled into
    // the rectangle of its tile.
    private static BitmapSource Program(StudioView view, IReadOnlyDictionary<string, BitmapSource> pictures)
    {
        var visual = new DrawingVisual();
        using (var cx = visual.RenderOpen())
        {
            var (background_r, background_g, background_b) = StudioGeometry.Background;
            cx.DrawRectangle(new SolidColorBrush(Color.FromRgb(background_r, background_g, background_b)), null,
                new Rect(0, 0, 960, 540));
            // Tiles are recomputed at 960x540 to match the bitmap, instead of reusing the view's
            // 1920x1080 tiles.
            foreach (var t in StudioGeometry.Tiles(view.Scene, 960, 540))
            {
                // Tiles with no device, or a device with no picture, keep the plain background.
                if (t.Device is not { } d || !pictures.TryGetValue(d, out var picture)) continue;
                var rect = new Rect(t.Rect.X, t.Rect.Y, t.Rect.W, t.Rect.H);
                // Fill covers the tile and Fit shows the whole picture. For a 640x480 picture in a
                // 480x270 tile, Fill takes max(0.75, 0.5625)=0.75, giving 480x360 placed 45 above
                // the tile. Fit takes 0.5625, giving 360x270 placed 60 from the left.
                double scale = t.Fit == TileFit.Fill
                    ? Math.Max(rect.Width / picture.Width, rect.Height / picture.Height)
                    : Math.Min(rect.Width / picture.Width, rect.Height / picture.Height);
                double image_width = picture.Width * scale;
                double image_height = picture.Height * scale;
                // The clip keeps a Fill picture that overflows its tile inside that tile; Pop must
                // follow each PushClip.
                cx.PushClip(new RectangleGeometry(rect));
                cx.DrawImage(picture, new Rect(
                    rect.X + (rect.Width - image_width) / 2,
                    rect.Y + (rect.Height - image_height) / 2, image_width, image_height));
                cx.Pop();
            }
        }
        var bitmap = new RenderTargetBitmap(960, 540, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the bitmap read-only, so it can be shared and drawn again without
        // copying.
        bitmap.Freeze();
        return bitmap;
    }

    // A stand-in for a phone picture: a plain gradient when the point is an arrangement,
    // and the camera frame when the point is that the camera shows.
    private static BitmapSource Gradient(uint from, uint to, int width, int height)
    {
        // Splits 0xRRGGBB into bytes; each byte cast keeps the low 8 bits of its shift, so
        // 0x123456 gives 0x12, 0x34, 0x56.
        static Color Rgb(uint rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        var visual = new DrawingVisual();
        using (var cx = visual.RenderOpen())
        {
            // In absolute mapping with endpoints at opposite corners, the gradient runs diagonally
            // across the whole bitmap.
            var brush = new LinearGradientBrush(Rgb(from), Rgb(to), new Point(0, 0), new Point(width, height))
            { MappingMode = BrushMappingMode.Absolute };
            cx.DrawRectangle(brush, null, new Rect(0, 0, width, height));
        }
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Shows the decided screen and the picture. When settings are given, it fills and opens the
    /// settings panel. The snapshot size is the window's own Width and Height.
    /// </summary>
    private static void Save(string folder, string name, Screen screen, BitmapSource? picture = null, SettingsState? settings = null)
    {
        var window = new HostView();
        window.Show(screen);
        window.ShowPicture(picture);
        if (settings is not null) { window.ShowSettingsState(settings); window.OpenSettings(true); }
        Write(folder, name, window, new Size(window.Width, window.Height));
    }

    private static void Write(string folder, string name, FrameworkElement element, Size size)
    {
        // An element that is not on screen has no layout. Measure, Arrange and UpdateLayout must
        // run before Render, or nothing is placed to draw.
        element.Measure(size);
        element.Arrange(new Rect(size));
        element.UpdateLayout();
        // Twice the pixels at 192 dpi keeps the same logical size at double resolution. For
        // example, 880x840 becomes a 1760x1680 PNG, and a fractional width is truncated by the
        // cast.
        var bitmap = new RenderTargetBitmap((int)(size.Width * 2), (int)(size.Height * 2), 192, 192, PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create replaces any file of the same name.
        using var file = File.Create(Path.Combine(folder, name + ".png"));
        encoder.Save(file);
    }

    private static BitmapSource TestPicture()
    {
        // A stand-in camera frame at 640x480.
        var visual = new DrawingVisual();
        using (var cx = visual.RenderOpen())
        {
            // An angle of 90 runs the gradient top to bottom. An ellipse centred at 320,210 sits
            // above a 300x150 block that reaches the bottom edge at y=480.
            var gradient = new LinearGradientBrush(System.Windows.Media.Color.FromRgb(0x3a, 0x4a, 0x6b),
                System.Windows.Media.Color.FromRgb(0xc9, 0x8e, 0x6a), 90);
            cx.DrawRectangle(gradient, null, new Rect(0, 0, 640, 480));
            cx.DrawEllipse(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xe8, 0xc9, 0xa8)), null, new Point(320, 210), 90, 110);
            cx.DrawRectangle(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2b, 0x2e, 0x39)), null,
                new Rect(170, 330, 300, 150));
        }
        var bitmap = new RenderTargetBitmap(640, 480, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
}
