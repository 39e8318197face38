using System.Windows.Forms;

namespace LanmeRia.Host;

/// <summary>
/// The notification-area icon: a click opens the window; the menu shows the phone line and, from two devices up,
/// the devices line, both read afresh each time it opens, then Open, Open Studio and Quit.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon icon;
    private readonly System.Drawing.Icon image;

    public TrayIcon(Func<string> phoneLine, Func<string?> devicesLine, Action openWindow, Action openStudio, Action quit)
    {
        image = AppIcon.Tray(SystemInformation.SmallIconSize);
        var menu = new ContextMenuStrip();
        void Fill()
        {
            menu.Items.Clear();
            menu.Items.Add(new ToolStripMenuItem(phoneLine()) { Enabled = false });
            if (devicesLine() is { } devices)
                menu.Items.Add(new ToolStripMenuItem(devices) { Enabled = false });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Open", null, (_, _) => openWindow());
            menu.Items.Add("Open Studio", null, (_, _) => openStudio());
            menu.Items.Add("Quit", null, (_, _) => quit());
        }
        Fill();
        menu.Opening += (_, e) =>
        {
            Fill();
            e.Cancel = false;
        };
        icon = new NotifyIcon { Icon = image, Text = "LanmeRia", ContextMenuStrip = menu, Visible = true };
        icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) openWindow();
        };
    }

    public void Dispose()
    {
        icon.Visible = false;
        icon.ContextMenuStrip?.Dispose();
        icon.Dispose();
        image.Dispose();
    }
}
