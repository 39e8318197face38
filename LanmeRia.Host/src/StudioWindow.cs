using System.Collections.Frozen;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using LanmeRia.Core;

namespace LanmeRia.Host;

/// <summary>The camera studio: the program picture, one tile per camera, and the controls that cut, switch and lay it out.</summary>
public sealed partial class StudioWindow : Window
{
    // The program picture is shown at half of 1920x1080.
    const int ProgramWidth = 1920 / 2;
    const int ProgramHeight = 1080 / 2;

    static readonly TimeSpan FrameEvery = TimeSpan.FromMilliseconds(1000.0 / 30);
    static readonly TimeSpan RemoteFrameEvery = TimeSpan.FromMilliseconds(1000.0 / 15);
    static readonly TimeSpan ProgramGoneAfter = TimeSpan.FromSeconds(0.5);
    const int TilesEvery = 3; // ten a second is plenty for a thumbnail
    const int CodeEvery = 8; // the pairing code does not turn or time out on a human's schedule
    const int PictureWidth = 360; // the tile picture's width in pixels
    const double LeastWidth = 852;

    const double RowInset = 16; // the row's inset, on each side

    internal const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20, DWMWA_CAPTION_COLOR = 35, DWMWA_TEXT_COLOR = 36;

    readonly HostRuntime runtime;
    readonly WriteableBitmap program = new(ProgramWidth, ProgramHeight, 96, 96, PixelFormats.Bgra32, null);
    readonly Dictionary<string, BitmapSource> pictures = new(StringComparer.Ordinal);
    readonly Dictionary<string, (long Number, TimeSpan ReceivedAt)> pictureFrom = new(StringComparer.Ordinal); // which frame a picture is, so the next one's is not decoded too
    readonly Dictionary<string, TileView> tiles = new(StringComparer.Ordinal); // the tile for each phone, kept while its phone is on the wall, so it is refreshed in place and only built and destroyed when its phone comes and goes
    readonly List<(LayoutKind Kind, Image Picture, Border Ring)> layoutButtons = [];
    readonly List<(Corner Corner, Border Dot, Border Ring)> cornerButtons = [];
    readonly Dictionary<(LayoutKind Kind, Corner Corner), DrawingImage> layoutPictures = [];
    readonly DispatcherTimer timer;

    IReadOnlySet<string> sending = FrozenSet<string>.Empty;
    bool programDrawn, shown, reading, readFailed, quitting, fitQueued;
    MicView micsDrawn;
    int ticks, generation;
    DateTime programShown = DateTime.MinValue;

    StudioPanel panelDrawn;
    string? addCode;
    AddTileView? addTile;
    bool redraw;
    int drawQueued; // 0/1: only the first cross-thread marshal per dispatcher turn schedules a draw; the drained callback resets it first, so the next change schedules again.

    /// <summary>For XAML.</summary>
    internal StudioWindow() => InitializeComponent();

    public StudioWindow(HostRuntime runtime) : this()
    {
        ArgumentNullException.ThrowIfNull(runtime);
        this.runtime = runtime;
        Icon = AppIcon.Image();

        timer = new DispatcherTimer(FrameEvery, DispatcherPriority.Background, (_, _) => OnTick(), Dispatcher);
        timer.Stop();

        // Cutting is a keyboard job: 1 to 4 cut to a camera, 0 undoes the cut.
        (Key, int)[] cuts = [(Key.D1, 1), (Key.NumPad1, 1), (Key.D2, 2), (Key.NumPad2, 2), (Key.D3, 3), (Key.NumPad3, 3), (Key.D4, 4), (Key.NumPad4, 4)];
        foreach (var(key, n) in cuts)
        {
            InputBindings.Add(new KeyBinding { Key = key, Command = new Relay(() => runtime.Studio.Cut(n)) });
        }
        InputBindings.Add(new KeyBinding { Key = Key.D0, Command = new Relay(runtime.Studio.Uncut) });
        InputBindings.Add(new KeyBinding { Key = Key.NumPad0, Command = new Relay(runtime.Studio.Uncut) });

        IsVisibleChanged += (_, _) => Shown(IsShown);
        StateChanged += (_, _) => Shown(IsShown);
    }

    /// <summary>Show the panel and put it in front, whatever state the window was hiding in.</summary>
    public void ShowAndActivate()
    {
        ShowActivated = true;
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    /// <summary>Whether the panel is on screen.</summary>
    public bool IsOpen => IsVisible;

    /// <summary>Back on screen, without taking the keyboard.</summary>
    public void PopUp()
    {
        if (WindowState != WindowState.Normal)
        {
            WindowState = WindowState.Normal;
        }
        ShowActivated = false;
        Show();
    }

    /// <summary>The whole program ending. Closing normally only hides the panel.</summary>
    public void CloseForQuit()
    {
        quitting = true;
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!quitting)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // Dark title bar: dark mode, the caption colour and its text colour.
        var hwnd = new WindowInteropHelper(this).Handle;
        int dark = 1, caption = 0x001F1816 /* #16181F in BGR */, text = 0x00EEF2F1 /* #F1F2EE in BGR */;
        _ = DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
        _ = DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref caption, sizeof(int));
        _ = DwmSetWindowAttribute(hwnd, DWMWA_TEXT_COLOR, ref text, sizeof(int));
    }

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>Draw a view: the panel's decisions, the program picture and the tiles' pictures are everything the window shows.</summary>
    internal void Draw(StudioView view, StudioPanel panel, BitmapSource? program, IReadOnlyDictionary<string, BitmapSource> pictures)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(panel);
        ArgumentNullException.ThrowIfNull(pictures);

        var devices = panel.Tiles.Select(t => t.Device).ToHashSet(StringComparer.Ordinal);
        // The list of gone keys is copied first, because removing from a dictionary while
        // enumerating its Keys would throw.
        foreach (var gone in tiles.Keys.Where(d => !devices.Contains(d)).ToList())
        {
            tiles.Remove(gone);
        }
        var changed = new List<UIElement>();
        foreach (var state in panel.Tiles)
        {
            if (!tiles.TryGetValue(state.Device, out var tile))
            {
                tiles[state.Device] = tile = new TileView(this, state.Device);
            }
            tile.Show(state, pictures.GetValueOrDefault(state.Device));
            changed.Add(tile.Root);
        }
        // The add tile is built the first time it is needed and then reused, so its cached QR link
        // stays and a QR code is redrawn only when the invite changes.
        if (panel is { ShowAddTile: true, AddCode: { } add })
        {
            addTile ??= new AddTileView(this);
            if (addTile.Show(add, panel.AddInvite))
            {
                FitLater();
            }
            changed.Add(addTile.Root);
        }
        // The row is rebuilt only when the order or membership of tiles changed. Tiles that are
        // only refreshed stay in place and keep focus and slider capture.
        if (!TileRow.Children.Cast<UIElement>().SequenceEqual(changed))
        {
            TileRow.Children.Clear();
            foreach (var tile in changed)
            {
                TileRow.Children.Add(tile);
            }
            FitLater();
        }

        // With no program frame, the fallback is the solo source, or else the first camera of the
        // scene. Its tile picture is shown in the program's place.
        var single = view.SingleSource ?? view.Scene.Cameras.FirstOrDefault();
        var shown = program ?? (single is not null && pictures.TryGetValue(single, out var found) ? found : null);
        ProgramImage.Source = shown;
        NoProgram.Visibility = shown is null ? Visibility.Visible : Visibility.Collapsed;

        MakeLayoutRow();
        var lime = Find<Brush>("Lime");
        PlanWords.Text = panel.PlanLine;
        StatusWords.Text = panel.StatusPill;
        StatusPill.Background = panel.StudioOn ? lime : Find<Brush>("Card");
        StatusDot.Visibility = panel.StudioOn ? Visibility.Visible : Visibility.Collapsed;
        StatusWords.FontWeight = panel.StudioOn ? FontWeights.SemiBold : FontWeights.Medium;
        StatusWords.Foreground = Find<Brush>(panel.StudioOn ? "OnLime" : "Muted");
        Hint.Text = panel.Hint;

        foreach (var (kind, picture, ring) in layoutButtons)
        {
            picture.Source = LayoutPicture(kind, panel.Corner);
            // No layout is ringed while a cut is on air. The ring comes back when the cut is
            // undone.
            ring.BorderBrush = panel.Layout == kind && view.Scene.Cut is null ? lime : Brushes.Transparent;
        }

        var corners = panel.ShowCorners ? Visibility.Visible : Visibility.Collapsed;
        CornerLabel.Visibility = corners;
        CornerButtons.Visibility = corners;
        foreach (var (corner, dot, ring) in cornerButtons)
        {
            var current = panel.Corner == corner;
            dot.Background = current ? lime : Find<Brush>("Muted");
            ring.BorderBrush = current ? lime : Brushes.Transparent;
        }
    }

    // Whether the panel is on screen and not minimised, and whether the program feed is still arriving.
    bool IsShown => IsVisible && WindowState != WindowState.Minimized;
    bool ProgramLive => DateTime.UtcNow - programShown < ProgramGoneAfter;

    void Shown(bool now)
    {
        // The initializer calls this before it has a timer.
        if (runtime is null || timer is null || now == shown)
        {
            return;
        }
        shown = now;
        if (now)
        {
            ticks = 0;
            // The interval is chosen each time the panel is shown, so a session that has turned
            // remote since the last visit drops to 15 frames a second.
            timer.Interval = SystemParameters.IsRemoteSession ? RemoteFrameEvery : FrameEvery;
            runtime.ProgramFeed.WantThumbnails(true);
            runtime.Studio.Changed += OnStudioChanged;
            timer.Start();
            AskCode();
            // The first draw happens right away and does not wait for the first tick, which comes
            // FrameEvery later.
            DrawNow();
            return;
        }
        timer.Stop();
        runtime.ProgramFeed.WantThumbnails(false); // a closed panel costs nothing
        runtime.Studio.Changed -= OnStudioChanged;
        // Any tile read still running is stamped with the old generation, so when its answer comes
        // back it is dropped and cannot refill the pictures that were just cleared.
        generation++; // an answer from an earlier visit is not this one's
        pictures.Clear();
        pictureFrom.Clear();
        sending = FrozenSet<string>.Empty;
        programShown = DateTime.MinValue;

        // Not a cache: a code left standing in the room is a QR code that answers nowhere, handed to whoever walks past. The next visit asks afresh.
        addCode = null;
        DrawNow();
        // This tells the code source the panel no longer wants a code, after the local copy is
        // already gone.
        runtime.Codes.Ask(CodeAsker.StudioWindow, false);
    }

    // ------- redraws driven by the studio's changes

    /// <summary>Redraw when the studio changes, on the window's own thread.</summary>
    void OnStudioChanged()
    {
        if (Dispatcher.CheckAccess())
        {
            // On the window's own thread the draw happens at once, with no queueing. While the
            // panel is hidden nothing is drawn, and showing it again draws from the current state.
            if (shown) { DrawNow(); }
            return;
        }

        // One notification per dispatcher turn, however many threads or keystrokes cause it. The drain resets the flag first so a Changed arriving while it draws schedules the next one.
        if (Interlocked.Exchange(ref drawQueued, 1) == 1)
        {
            return;
        }

        Dispatcher.BeginInvoke(() =>
        {
            // The flag is cleared before drawing, so a Changed that arrives while this draw reads
            // the view queues one more draw instead of being lost.
            Volatile.Write(ref drawQueued, 0);
            if (shown) { DrawNow(); }
        });
    }

    void DrawNow()
    {
        if (runtime is null)
        {
            return;
        }
        redraw = false;
        // The program's liveness is recorded at draw time, so OnTick can tell when the feed starts
        // or stops and redraw only then.
        programDrawn = ProgramLive;
        micsDrawn = runtime.MicFeed.View;
        var view = runtime.Studio.View;
        panelDrawn = StudioPanel.Decide(view, KnownDevices(), sending, micsDrawn, addCode, runtime.InviteLink);
        // Once the feed has been silent for ProgramGoneAfter, the program bitmap is passed as
        // null, so Draw falls back to a single camera's tile picture or the "no program" notice
        // and does not keep showing a frozen frame.
        Draw(view, panelDrawn, programDrawn ? program : null, pictures);
    }

    /// <summary>Ask for the add code while the panel is shown, and redraw when the code or its invite link changed.</summary>
    void AskCode()
    {
        var answer = runtime.Codes.Ask(CodeAsker.StudioWindow, shown);
        // Nothing is redrawn only when the code is the same and, for a code that exists, its
        // invite link still matches the one last drawn. A new link for the same code still
        // triggers a redraw.
        if (string.Equals(answer, addCode, StringComparison.Ordinal)
            && (answer is null || string.Equals(runtime.InviteLink(answer), panelDrawn?.AddInvite, StringComparison.Ordinal)))
        {
            return;
        }
        addCode = answer;
        redraw = true;
    }

    // -------- the row: its width follows its contents

    /// <summary>Fit the window to its contents once, after whatever has come and gone has been laid out.</summary>
    void FitLater()
    {
        if (runtime is null || fitQueued)
        {
            return;
        }
        fitQueued = true;
        // The Loaded priority runs after layout, so DesiredSize reflects the tiles that were just
        // added or removed. fitQueued folds several requests in one turn into a single fit.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            fitQueued = false;
            FitTileRow();
        });
    }

    /// <summary>Raise the window's minimum width to what the tile row needs, within the work area, and keep a normal window on its screen.</summary>
    void FitTileRow()
    {
        var natural = TileRow.Children.Cast<FrameworkElement>().Sum(tile => tile.DesiredSize.Width);
        var chrome = Math.Max(0, ActualWidth - Root.ActualWidth);
        var area = SystemParameters.WorkArea;
        // The result is at least LeastWidth, at most the work area's width, and otherwise the
        // tiles plus both insets plus the window chrome. For example, four 196-wide tiles with 12
        // margin each give 832 + 32 + chrome, which is roughly 880 with 16 of chrome.
        var floor = Math.Min(Math.Max(LeastWidth, Math.Ceiling(natural + RowInset * 2 + chrome)), area.Width);
        // Comparing the result to MinWidth first avoids setting a value that is unchanged, which
        // would start layout again.
        if (floor == MinWidth)
        {
            return;
        }
        MinWidth = floor;
        // A wider window that now runs off the right of the work area is moved back inside it, keeping its top.
        if (WindowState == WindowState.Normal && Left >= area.Left && Left < area.Right && Left + floor > area.Right)
        {
            Left = Math.Max(area.Left, area.Right - floor);
        }
    }

    /// <summary>The width the tile row asks for with its inset on both sides, and at least the given width.</summary>
    internal double ContentWidth(double atLeast)
    {
        // The row is measured with unlimited space, so its natural width is found no matter what
        // size the window is now.
        TileRow.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return Math.Max(atLeast, Math.Ceiling(TileRow.DesiredSize.Width + RowInset * 2));
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);

        // The QR code is sized in device pixels, so a new DPI resizes it.
        if (addTile?.SizeQr() == true)
        {
            FitLater();
        }
    }

    /// <summary>Every phone the panel knows: the tile is the place a phone's name can be changed, and that needs its link before it has a cut on the row.</summary>
    List<DeviceLink> KnownDevices()
    {
        var devices = runtime.Links.ToList();
        foreach (var phone in runtime.Desk.Phones)
        {
            // A phone at the desk that has no live link is shown on Wi-Fi under its own name, so
            // it gets a tile, and a way to be renamed, before it has any link.
            if (!devices.Exists(link => string.Equals(link.Device, phone.PhoneId, StringComparison.Ordinal)))
            {
                devices.Add(new DeviceLink(phone.PhoneId, LinkRoute.WiFi, phone.PhoneName));
            }
        }
        return devices;
    }

    void OnTick()
    {
        if (runtime is null || !shown)
        {
            return;
        }
        ticks++;

        // The program, every tick. A frame that is not the row's size is ignored rather than written at the wrong size.
        var frame = runtime.ProgramFeed.TakeSnapshot();
        // A snapshot of a different size is skipped without updating programShown, so after
        // ProgramGoneAfter the program counts as gone.
        if (frame is not null && frame.Width == ProgramWidth && frame.Height == ProgramHeight)
        {
            // WritePixels copies the whole frame straight into the program bitmap with a stride of
            // ProgramWidth * 4, so the frame's Bgra must hold at least 960 * 540 * 4 = 2,073,600
            // bytes. The size check above is what keeps that true.
            program.WritePixels(new Int32Rect(0, 0, ProgramWidth, ProgramHeight), frame.Bgra, ProgramWidth * 4, 0);
            programShown = DateTime.UtcNow;
        }

        // With 30 ticks a second, every 3rd tick reads tiles 10 times a second, and every 8th tick
        // asks for the code about 3.75 times a second. On a remote session at 15 ticks a second,
        // these rates are halved.
        if (ticks % TilesEvery == 0)
        {
            RefreshTiles();
        }
        if (ticks % CodeEvery == 0)
        {
            AskCode();
        }

        // A new mic view arrived since the last draw.
        if (!ReferenceEquals(runtime.MicFeed.View, micsDrawn))
        {
            redraw = true;
        }

        // Something asked for a redraw, or the program feed started or stopped since the last draw.
        if (redraw || ProgramLive != programDrawn)
        {
            DrawNow();
        }
    }

    /// <summary>One background read of the tiles' pictures, never two at once. A frame is turned into a picture only when its number has changed.</summary>
    void RefreshTiles()
    {
        if (reading)
        {
            return;
        }
        reading = true;
        var feed = runtime.ProgramFeed;
        var devices = runtime.Studio.View.Devices;
        // This is a snapshot of the frame numbers taken on the window's thread, so the background
        // read never touches pictureFrom while KeepTiles may be writing it.
        var known = new Dictionary<string, (long, TimeSpan)>(pictureFrom, StringComparer.Ordinal);
        var made = generation;
        Task.Run(() => ReadTiles(feed, devices, known))
            .ContinueWith(done =>
            {
                // reading is cleared before anything else, including on failure, so a single
                // failed pass cannot stop later passes from starting.
                reading = false;
                if (done.Exception is { } failure)
                {
                    Failed(failure.GetBaseException()); // and the next pass asks again
                    return;
                }
                // A hide-then-show between the ask and the answer bumps generation, so the answer
                // is dropped even though shown is true again.
                if (made != generation || !shown)
                {
                    return; // the picture left since this was asked for
                }
                KeepTiles(done.Result);
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>The tile pictures for this pass, read off the window's thread. A frame that was already turned into a picture is passed on without one.</summary>
    static List<TileRead> ReadTiles(ProgramFeed feed, IReadOnlyList<string> devices, Dictionary<string, (long, TimeSpan)> known)
    {
        // The clock the tiles' receive times are on.
        var now = Stopwatch.GetElapsedTime(0);
        var fresh = new List<TileRead>();
        foreach (var device in devices)
        {
            var tile = feed.Thumbnail(device);
            // A thumbnail at StudioTiming.StaleAfter or older is left out of the result entirely,
            // and KeepTiles then treats that phone as gone, dropping its picture and its place in
            // sending.
            if (tile is null || now - tile.ReceivedAt >= StudioTiming.StaleAfter)
            {
                continue;
            }
            var frame = (tile.Number, tile.ReceivedAt);
            // A frame matches only when its number and its receive time are both equal. A phone
            // that restarts its numbering at a new time still counts as a new frame.
            if (known.TryGetValue(device, out var kept) && kept == frame)
            {
                // A read with no picture and no failure still names the device, so KeepTiles keeps
                // its earlier picture and still counts it as sending.
                fresh.Add(new TileRead(device, frame, null, null));
                continue;
            }
            try
            {
                fresh.Add(new TileRead(device, frame, Picture(tile), null));
            }
            catch (Exception failure)
            {
                // One tile that fails to decode is recorded and the loop goes on, so the other
                // phones still get their pictures in this pass.
                fresh.Add(new TileRead(device, frame, null, failure));
            }
        }
        return fresh;
    }

    void KeepTiles(List<TileRead> fresh)
    {
        foreach (var read in fresh)
        {
            if (read.Failure is { } failure)
            {
                Failed(failure);
            }
            if (read.Picture is { } picture)
            {
                pictures[read.Device] = picture;
                pictureFrom[read.Device] = read.From;
                redraw = true;
            }
        }

        // A phone missing from this pass has no picture any more.
        var devices = fresh.Select(r => r.Device).ToHashSet(StringComparer.Ordinal);
        foreach (var gone in pictures.Keys.Where(d => !devices.Contains(d)).ToList())
        {
            pictures.Remove(gone);
            pictureFrom.Remove(gone);
            redraw = true;
        }
        if (!devices.SetEquals(sending))
        {
            sending = devices;
            redraw = true;
        }
    }

    void Failed(Exception failure)
    {
        // Only the first failure is logged for the whole life of the window. readFailed is never
        // cleared, so later failures go unlogged even after a reopen.
        if (readFailed)
        {
            return;
        }
        readFailed = true; // otherwise this line would come ten times a second, for as long as the window were open
        runtime?.Log.Write($"studio: the tiles' pictures were not read: {failure}");
    }

    /// <summary>A tile's picture, scaled to PictureWidth pixels across, cached and frozen so the window's thread can draw it.</summary>
    static BitmapSource Picture(DecodedTile tile)
    {
        // The bytes alias the tile's own frame, which the tile can replace while this runs, so they are copied under its lock.
        BitmapSource source;
        lock (tile)
        {
            // BitmapSource.Create copies the bytes it is given, so once the lock is released the
            // source no longer depends on tile.Bgra.
            source = BitmapSource.Create(tile.Width, tile.Height, 96, 96, PixelFormats.Bgra32, null, tile.Bgra, tile.Width * 4);
        }
        // The scale keeps the aspect ratio. For example, a 1280-wide tile gives 360 / 1280 =
        // 0.28125 on both axes.
        var half = (double)PictureWidth / tile.Width;

        // Cached, so the scaling is done here and not again when the picture is drawn.
        var cached = new CachedBitmap(new TransformedBitmap(source, new ScaleTransform(half, half)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // The picture is made on a pool thread, so it has to be frozen before the window's thread
        // can use it.
        cached.Freeze();
        return cached;
    }

    /// <summary>Keep the program picture 16:9, as large as its row allows, with rounded corners.</summary>
    void OnProgramRowSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The box is fitted 16:9 inside the row. For example, in an 1000x500 row, width =
        // min(1000, 500 * 960 / 540 ≈ 888.9), and height = 500.
        var width = Math.Min(e.NewSize.Width, e.NewSize.Height * ProgramWidth / ProgramHeight);
        var height = width * ProgramHeight / ProgramWidth;
        ProgramBox.Width = width;
        ProgramBox.Height = height;
        ProgramBox.Clip = new RectangleGeometry(new Rect(0, 0, width, height), RowInset, RowInset);
    }

    /// <summary>The layout buttons, each showing a miniature of its own grid, and the corner buttons. Built once.</summary>
    void MakeLayoutRow()
    {
        // Building this only once relies on StudioNames.Layouts having at least one entry. If it
        // were empty, the corner buttons would be added again on every draw.
        if (layoutButtons.Count > 0)
        {
            return;
        }
        foreach (var kind in StudioNames.Layouts)
        {
            var picture = new Image { Width = 56, Height = 32, Stretch = Stretch.Fill };
            var ring = Ring(56, 32, 6);
            var button = new Button
            {
                Style = Find<Style>("LayoutButton"),
                Margin = new Thickness(RowInset / 2, 0, 0, 0),
                ToolTip = StudioWords.LayoutLabel(kind),
                Content = new Grid { Children = { picture, ring } },
            };
            AutomationProperties.SetName(button, StudioWords.LayoutLabel(kind));
            button.Click += (_, _) => runtime?.Studio.SetLayout(kind);
            LayoutButtons.Children.Add(button);
            layoutButtons.Add((kind, picture, ring));
        }

        foreach (var corner in new[] { Corner.TopLeft, Corner.TopRight, Corner.BottomLeft, Corner.BottomRight })
        {
            // Where the inset picture sits in that corner, in the button's 36 by 22.
            var dot = new Border
            {
                Width = RowInset * 0.75,
                Height = 7,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(3),
                HorizontalAlignment = corner is Corner.TopLeft or Corner.BottomLeft ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                VerticalAlignment = corner is Corner.TopLeft or Corner.TopRight ? VerticalAlignment.Top : VerticalAlignment.Bottom,
            };
            var ring = Ring(36, 22, 4);
            var button = new Button
            {
                Style = Find<Style>("CornerButton"),
                Margin = new Thickness(RowInset / 2, 0, 0, 0),
                ToolTip = StudioWords.CornerLabel(corner),
                Content = new Grid
                {
                    Width = 36,
                    Height = 22,
                    Children = { new Border { CornerRadius = new CornerRadius(4), Background = Find<Brush>("Raised") }, dot, ring },
                },
            };
            AutomationProperties.SetName(button, StudioWords.CornerLabel(corner));
            button.Click += (_, _) => runtime?.Studio.SetCorner(corner);
            CornerButtons.Children.Add(button);
            cornerButtons.Add((corner, dot, ring));
        }
    }

    /// <summary>The layout as it would air now: the scene's own geometry drawn in the window's colours. Built once per style and corner.</summary>
    DrawingImage LayoutPicture(LayoutKind kind, Corner corner)
    {
        if (layoutPictures.TryGetValue((kind, corner), out var cached))
        {
            return cached;
        }

        var tiles = kind switch
        {
            LayoutKind.Full => 1,
            LayoutKind.SideBySide or LayoutKind.PictureInPicture => 2,
            LayoutKind.Grid or LayoutKind.MainStrip => 4,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "not a layout"),
        };
        var scene = new StudioScene
        {
            Layout = kind,
            Cameras = [.. Enumerable.Range(1, tiles).Select(i => i.ToString(CultureInfo.InvariantCulture))],
            Corner = corner,
        };

        // Mapping the 1920x1080 output onto the area inside a 3-DIP inset gives a 50x26 box. For
        // example, x = 960 maps to 3 + 960 * 50 / 1920 = 28.
        const double dipPerX = 50.0 / 1920, dipPerY = 26.0 / 1080; // 56x32 less a 3-DIP inset, from the 1920x1080 the studio cuts
        var raised = Frozen("RaisedColor");
        var camera = Frozen("MutedColor");
        var label = Frozen("PaperColor");
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(raised, null, new RectangleGeometry(new Rect(0, 0, 56, 32), 6, 6)));
        var geometry = StudioGeometry.Tiles(scene, 1920, 1080);
        for (var i = 0; i < geometry.Count; i++)
        {
            var r = geometry[i].Rect;
            var cell = new Rect(3 + r.X * dipPerX, 3 + r.Y * dipPerY, r.W * dipPerX, r.H * dipPerY);
            cell.Inflate(-0.5, -0.5); // a gap between neighbouring tiles
            // Past its first tile, this style's tiles are drawn in the paper colour.
            var paper = kind == LayoutKind.PictureInPicture && i > 0;
            drawing.Children.Add(new GeometryDrawing(paper ? label : camera, null, new RectangleGeometry(cell, 2, 2)));
        }
        var picture = new DrawingImage(drawing);
        picture.Freeze();
        // Pictures are kept per layout and corner, so a corner change after the first draw reuses
        // a built picture. There are at most layouts × 4 of them.
        layoutPictures[(kind, corner)] = picture;
        return picture;
    }

    /// <summary>A colour resource as a frozen brush.</summary>
    SolidColorBrush Frozen(string colour)
    {
        var brush = new SolidColorBrush((Color)Root.FindResource(colour));
        brush.Freeze();
        return brush;
    }

    /// <summary>A resource the window defined.</summary>
    T Find<T>(string key) => (T)Root.FindResource(key);

    /// <summary>The ring that marks what is chosen. Transparent until it applies.</summary>
    static Border Ring(double width, double height, double radius) => new()
    {
        Width = width,
        Height = height,
        CornerRadius = new CornerRadius(radius),
        BorderThickness = new Thickness(2),
        BorderBrush = Brushes.Transparent,
        IsHitTestVisible = false,
    };

    sealed record TileRead(string Device, (long Number, TimeSpan ReceivedAt) From, BitmapSource? Picture, Exception? Failure);

    /// <summary>One camera's tile: its picture, which a click shows; its name, route and key; the camera and mic switches with the mic's level; and the mic's delay, automatic or by hand.</summary>
    sealed class TileView
    {
        const int MaxDelayMs = 300;

        readonly StudioWindow owner;
        readonly string device;
        readonly Button pictureButton;
        readonly Image picture;
        readonly StackPanel placeholder;
        readonly TextBlock placeholderGlyph, placeholderWords;
        readonly TextBlock name, route, key;
        readonly Border keyBadge, ring;
        readonly Button cameraDisc, micDisc, autoChip;
        readonly TextBlock cameraGlyph, micGlyph, autoWords, delayWords;
        readonly Line slash, micSlash;
        readonly ColumnDefinition levelOn, levelRest;
        readonly DockPanel delayRow;
        readonly Slider delaySlider;
        StudioTileState? current;
        bool placing, cameraOn = true;

        public TileView(StudioWindow owner, string device)
        {
            this.owner = owner;
            this.device = device;
            var muted = owner.Find<Brush>("Muted");
            var text = owner.Find<Style>("Text");

            picture = new Image { Stretch = Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.HighQuality); // the picture arrives already scaled, so this only smooths the last step down to its place
            placeholderGlyph = new TextBlock { Style = owner.Find<Style>("Icon"), FontSize = 22, Foreground = muted };
            placeholderWords = new TextBlock { Style = text, FontSize = 12, FontWeight = FontWeights.Medium, Foreground = muted, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
            placeholder = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Children = { placeholderGlyph, placeholderWords } };
            var frame = new Grid
            {
                Width = 180,
                Height = 101,
                Background = owner.Find<Brush>("Well"),
                Clip = new RectangleGeometry(new Rect(0, 0, 180, 101), 10, 10),
                Children = { picture, placeholder },
            };
            pictureButton = new Button { Style = owner.Find<Style>("PictureButton") };
            pictureButton.Content = frame;
            ToolTipService.SetShowOnDisabled(pictureButton, true);
            pictureButton.Click += (_, _) => owner.runtime?.Studio.Tap(device);

            name = new TextBlock
            {
                Style = text,
                FontSize = 13,
                Foreground = owner.Find<Brush>("Paper"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            route = new TextBlock { Style = text, FontSize = 13, Foreground = muted, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(route, 1);
            var nameRow = new Grid { HorizontalAlignment = HorizontalAlignment.Left, ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } }, Children = { name, route } };
            key = new TextBlock { Style = text, FontSize = 12, Foreground = owner.Find<Brush>("Paper"), VerticalAlignment = VerticalAlignment.Center };
            Typography.SetNumeralAlignment(key, FontNumeralAlignment.Tabular);
            keyBadge = new Border { Style = owner.Find<Style>("KeyBadge"), Margin = new Thickness(4, 0, 0, 0), Child = key };
            DockPanel.SetDock(keyBadge, Dock.Right);
            var nameLine = new DockPanel { Height = 18, Margin = new Thickness(0, 8, 0, 0), Children = { keyBadge, nameRow } };

            cameraGlyph = new TextBlock { Style = owner.Find<Style>("Icon"), FontSize = RowInset, Text = "\uE714" };
            slash = Slash(muted);
            cameraDisc = new Button
            {
                Style = owner.Find<Style>("SwitchDisc"),
                Content = new Grid { Width = RowInset * 2, Height = RowInset * 2, Children = { cameraGlyph, slash } },
            };
            AutomationProperties.SetName(cameraDisc, "Camera");
            cameraDisc.Click += (_, _) => owner.runtime?.Studio.SetCamera(device, !cameraOn);
            DockPanel.SetDock(cameraDisc, Dock.Left);

            micGlyph = new TextBlock { Style = owner.Find<Style>("Icon"), FontSize = RowInset, Text = "\uE720" };
            micSlash = Slash(muted);
            micDisc = new Button
            {
                Style = owner.Find<Style>("SwitchDisc"),
                Margin = new Thickness(RowInset / 2, 0, 0, 0),
                Content = new Grid { Width = RowInset * 2, Height = RowInset * 2, Children = { micGlyph, micSlash } },
            };
            AutomationProperties.SetName(micDisc, "Mic");
            micDisc.Click += (_, _) =>
            {
                if (current is { } state)
                {
                    owner.runtime?.MicFeed.SetMicOn(device, !state.MicOn);
                }
            };
            DockPanel.SetDock(micDisc, Dock.Left);

            // The level is a bar: its lit column takes the level's share of the track, the rest takes what is left.
            levelOn = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
            levelRest = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            var levelBack = new Border { CornerRadius = new CornerRadius(3), Background = owner.Find<Brush>("Raised") };
            Grid.SetColumnSpan(levelBack, 2);
            var levelTrack = new Grid
            {
                Height = 6,
                Margin = new Thickness(RowInset / 2, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
                ColumnDefinitions = { levelOn, levelRest },
                Children =
                {
                    levelBack,
                    new Border { CornerRadius = new CornerRadius(3), Background = owner.Find<Brush>("Lilac") },
                },
            };
            var micLine = new DockPanel
            {
                Height = 32,
                Margin = new Thickness(0, RowInset / 2, 0, 0),
                Children = { cameraDisc, micDisc, levelTrack },
            };
            autoWords = new TextBlock { Style = text, FontSize = 12, Text = "Auto" };
            autoChip = new Button
            {
                Style = owner.Find<Style>("AutoChip"),
                Content = autoWords,
            };
            AutomationProperties.SetName(autoChip, "Auto delay");
            autoChip.Click += (_, _) =>
            {
                // Leaving auto keeps the delay it had reached; no delay hands it back to auto.
                if (current is { } state)
                {
                    // A null delay means auto. Leaving auto sends the delay it currently shows, so
                    // the mic keeps its timing when the switch is made.
                    owner.runtime?.MicFeed.SetManualDelay(device, state.AutoDelay ? state.DelayMs : null);
                }
            };
            DockPanel.SetDock(autoChip, Dock.Left);
            delayWords = new TextBlock { Style = text, FontSize = 12, FontWeight = FontWeights.Medium, Foreground = muted, Width = RowInset * 2.75, Margin = new Thickness(RowInset * 0.375, 0, 0, 0), TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            Typography.SetNumeralAlignment(delayWords, FontNumeralAlignment.Tabular);
            DockPanel.SetDock(delayWords, Dock.Right);
            delaySlider = new Slider { Style = owner.Find<Style>("DelaySlider"), Maximum = MaxDelayMs, Margin = new Thickness(RowInset * 0.375, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(delaySlider, "Mic delay");
            delaySlider.ValueChanged += OnDelayChanged;
            // The handler also takes events that were already handled (the true), because the
            // slider's thumb marks the capture change as handled.
            delaySlider.AddHandler(Mouse.LostMouseCaptureEvent, new MouseEventHandler((_, _) => owner.redraw = true), true); // once the hand lets go, the next tick puts the slider on the mic's value
            delayRow = new DockPanel { Height = RowInset * 1.375, Margin = new Thickness(0, RowInset / 2, 0, 0), Children = { autoChip, delayWords, delaySlider } };

            var stack = new StackPanel { Children = { pictureButton, nameLine, micLine, delayRow } };
            ring = Ring(196, 214, RowInset);
            Root = new Grid
            {
                Width = 196,
                Height = 214,
                Margin = new Thickness(0, 0, RowInset * 0.75, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Children =
                {
                    new Border
                    {
                        Style = owner.Find<Style>("StudioTile"),
                        Child = stack,
                    },
                    // Lime while on the program.
                    ring,
                },
            };
        }

        public Grid Root { get; }

        public void Show(StudioTileState state, BitmapSource? newest)
        {
            cameraOn = state.CameraOn;

            // The tile paints a picture only for a camera that is on and sending.
            var live = state.CameraOn && state.Sending;
            picture.Source = live ? newest : null;
            placeholder.Visibility = live ? Visibility.Collapsed : Visibility.Visible;
            placeholderGlyph.Text = state.CameraOn ? "\uE8EA" : "\uE714";
            placeholderWords.Text = state.CameraOn ? StudioWords.NotSending : StudioWords.CameraOff;
            // Disabling the button also blocks keyboard and automation taps, and
            // ToolTipService.SetShowOnDisabled keeps the "Camera is off" tip visible.
            pictureButton.IsEnabled = state.CameraOn; // a turned-off camera is not something a tap can reach: the control is not there any more, and the words say so
            pictureButton.ToolTip = state.CameraOn ? "Show " + state.Name : "Camera is off";
            AutomationProperties.SetName(pictureButton, $"{state.Name}, camera {state.Key}");

            name.Text = state.Name;
            route.Text = state.Route switch { LinkRoute.WiFi => "· Wi-Fi", LinkRoute.Cable => "· Cable", _ => "" };
            route.Visibility = state.Route is null ? Visibility.Collapsed : Visibility.Visible;
            key.Text = state.Key.ToString(CultureInfo.InvariantCulture);
            AutomationProperties.SetName(keyBadge, $"Key {state.Key}");

            var lime = owner.Find<Brush>("Lime");
            var lilac = owner.Find<Brush>("Lilac");
            var card = owner.Find<Brush>("Raised");
            var onLime = owner.Find<Brush>("OnLime");
            var plain = owner.Find<Brush>("Muted");
            current = state;

            cameraDisc.Background = state.CameraOn ? lime : card;
            cameraGlyph.Foreground = state.CameraOn ? onLime : plain;
            slash.Visibility = state.CameraOn ? Visibility.Collapsed : Visibility.Visible;
            cameraDisc.ToolTip = state.CameraOn ? "Turn camera off" : "Turn camera on";
            AutomationProperties.SetItemStatus(cameraDisc, state.CameraOn ? "On" : "Off");

            micDisc.Background = state.MicOn ? lilac : card;
            micGlyph.Foreground = state.MicOn ? onLime : plain;
            micSlash.Visibility = state.MicOn ? Visibility.Collapsed : Visibility.Visible;
            micDisc.ToolTip = state.MicOn ? "Turn mic off" : "Turn mic on";
            AutomationProperties.SetItemStatus(micDisc, state.MicOn ? "On" : "Off");

            // With the mic off, the lit column's width is 0, so a level left over from before
            // never shows.
            var width = state.MicOn ? StudioWords.LevelFraction(state.LevelDb) : 0;
            levelOn.Width = new GridLength(width, GridUnitType.Star);
            levelRest.Width = new GridLength(1 - width, GridUnitType.Star);

            delayRow.IsEnabled = state.MicOn;
            delayRow.Opacity = state.MicOn ? 1 : 0.4;
            var chipOn = state.AutoDelay && state.MicOn;
            autoChip.Background = chipOn ? lilac : card;
            autoWords.Foreground = chipOn ? onLime : plain;
            autoChip.ToolTip = state.AutoDelay ? "Set the delay by hand" : "Line this mic up with the others";
            AutomationProperties.SetItemStatus(autoChip, state.AutoDelay ? "On" : "Off");

            // Not while the hand is on it: the value under a dragged thumb is the hand's.
            if (!delaySlider.IsMouseCaptureWithin)
            {
                // placing keeps a value set in code from counting as the operator's own change.
                placing = true;
                delaySlider.Value = state.DelayMs;
                placing = false;
            }
            AutomationProperties.SetItemStatus(delaySlider, state.DelayMs.ToString(CultureInfo.InvariantCulture) + " milliseconds");
            delayWords.Text = StudioWords.DelayText(state.DelayMs);
            ring.BorderBrush = state.OnProgram ? lime : Brushes.Transparent;
        }

        void OnDelayChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Only a change the operator makes: a value set from the mic's state is not a chosen delay.
            if (placing || current is not { } state || !(delaySlider.IsMouseCaptureWithin || delaySlider.IsKeyboardFocusWithin))
            {
                return;
            }
            // The value is rounded half away from zero, so 12.5 gives 13 ms. The slider's range
            // keeps it between 0 and 300.
            int value = (int)Math.Round(e.NewValue, MidpointRounding.AwayFromZero);
            // The delay is sent even when it equals the current value if auto is on, because
            // choosing a value by hand is how auto gets switched off.
            if (value == state.DelayMs && !state.AutoDelay)
            {
                return;
            }
            owner.runtime?.MicFeed.SetManualDelay(device, value);
        }

        /// <summary>The slash drawn over a switched-off glyph.</summary>
        static Line Slash(Brush brush) => new()
        {
            X1 = RowInset * 0.625,
            Y1 = RowInset * 0.625,
            X2 = RowInset * 1.375,
            Y2 = RowInset * 1.375,
            Stroke = brush,
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            IsHitTestVisible = false,
        };
    }

    /// <summary>The add tile: the pairing code, and beside it a QR code of the invite link when there is one.</summary>
    sealed class AddTileView
    {
        const double LeastHeight = 214; // a camera tile's height
        const double Inset = RowInset * 0.75;
        const double WordsWidth = 128;

        readonly StudioWindow owner;
        readonly Border qrCard;
        readonly Image qrImage;
        readonly TextBlock digits, line;
        string? qrLink;
        QrMatrix? qr;

        public AddTileView(StudioWindow owner)
        {
            this.owner = owner;
            var lime = owner.Find<Brush>("Lime");
            var text = owner.Find<Style>("Text");

            qrImage = new Image
            {
                Style = owner.Find<Style>("QrImage"),
            };
            AutomationProperties.SetName(qrImage, Words.PairingQr);
            qrCard = new Border { Style = owner.Find<Style>("QrCard"), Margin = new Thickness(0, 0, Inset, 0), Visibility = Visibility.Collapsed, Child = qrImage };
            DockPanel.SetDock(qrCard, Dock.Left);

            var plus = new TextBlock { Style = text, FontSize = 22, Foreground = lime, VerticalAlignment = VerticalAlignment.Center, Text = "+" };
            var label = new TextBlock { Style = text, FontSize = 13, Foreground = lime, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Text = StudioWords.AddDevice };
            digits = new TextBlock { Style = text, FontSize = 20, Foreground = owner.Find<Brush>("Paper"), Margin = new Thickness(0, 8, 0, 0) };
            Typography.SetNumeralAlignment(digits, FontNumeralAlignment.Tabular);
            line = new TextBlock { Style = text, FontSize = RowInset * 0.75, FontWeight = FontWeights.Medium, Foreground = owner.Find<Brush>("Muted"), Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
            var words = new StackPanel { Width = WordsWidth, VerticalAlignment = VerticalAlignment.Center, Children = { new StackPanel { Orientation = Orientation.Horizontal, Children = { plus, label } }, digits, line } };

            var outline = new Rectangle { Stroke = owner.Find<Brush>("Raised"), StrokeThickness = 2, StrokeDashArray = [3, 2], RadiusX = 15, RadiusY = 15, IsHitTestVisible = false };
            var panel = new CombinedTile
            {
                MinHeight = LeastHeight,
                VerticalAlignment = VerticalAlignment.Top,
                Children =
                {
                    new Border { CornerRadius = new CornerRadius(RowInset), Background = owner.Find<Brush>("Card") },
                    outline,
                    new DockPanel { Margin = new Thickness(Inset), Children = { qrCard, words } },
                },
            };
            Root = panel;
        }

        public Grid Root { get; }

        /// <summary>The tile reads as one piece of text, so a screen reader speaks its name rather than the controls inside.</summary>
        sealed class CombinedTile : Grid
        {
            protected override AutomationPeer OnCreateAutomationPeer() => new GroupPeer(this);

            sealed class GroupPeer : FrameworkElementAutomationPeer
            {
                public GroupPeer(CombinedTile owner) : base(owner) { }
                protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Text;
                protected override string GetClassNameCore() => nameof(CombinedTile);
                /// <summary>
                /// Returning no children hides the code, the QR image and the words from the
                /// automation tree, so the tile's single name is all that gets read.
                /// </summary>
                protected override List<AutomationPeer> GetChildrenCore() => [];
            }
        }

        /// <summary>Show a code, and its QR code when the invite link changed. True when the QR code was redrawn and sized.</summary>
        public bool Show(string code, string? invite)
        {
            // The screen reader is given only the digits, separated by spaces, so it reads them
            // one by one. Any other characters in the code are left out of the spoken name.
            var spoken = string.Join(' ', code.Where(char.IsAsciiDigit));
            digits.Text = code;

            var sized = false;
            if (invite != qrLink)
            {
                qrLink = invite;
                qr = null;
                if (invite is not null)
                {
                    try
                    {
                        qr = QrMatrix.For(invite);
                    }
                    catch (ArgumentException)
                    {
                        // No picture for this link; the code beside it is still there to enter.
                    }
                }
                qrImage.Source = qr is null ? null : QrPicture.Draw(qr);
                qrCard.Visibility = qr is null ? Visibility.Collapsed : Visibility.Visible;
                SizeQr();
                sized = true;
            }

            line.Text = qr is null ? "Enter in LanmeRia" : "Scan this with LanmeRia on your phone, or enter the code";
            AutomationProperties.SetName(Root, qr is null
                ? "Add device. Enter " + spoken + " in LanmeRia"
                : $"Add device. Pairing QR code. Scan this with LanmeRia on your phone, or enter the code {spoken}");
            return sized;
        }

        /// <summary>Sets the QR picture's size for the screen the window is on. Called whenever the invite changes and when the window's DPI changes.</summary>
        public bool SizeQr()
        {
            if (qr is null)
            {
                return false;
            }
            // The size depends on PixelsPerDip, so the modules land on whole device pixels. This
            // is why OnDpiChanged calls this again.
            qrImage.Width = qrImage.Height = QrPicture.Dips(qr, VisualTreeHelper.GetDpi(owner.Root).PixelsPerDip);
            return true;
        }
    }

    sealed class Relay(Action action) : ICommand
    {
        /// <summary>
        /// CanExecute is always true, so the event is never raised and adding or removing a handler
        /// does nothing.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => action();
    }
}
