using System.Drawing;
using System.Windows.Forms;

namespace EvtaRio.Security.Services;

/// <summary>
/// The notification area icon. System icons stand in for the product's own art.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private readonly NotifyIcon _notifyIcon = new();

    public event EventHandler? OpenRequested;
    public event EventHandler? CheckRequested;
    public event EventHandler? ExitRequested;

    public TrayIconService()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty));
        menu.Items.Add("Check now", null, (_, _) => CheckRequested?.Invoke(this, EventArgs.Empty));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty));
        _notifyIcon.ContextMenuStrip = menu;
        _notifyIcon.DoubleClick += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
        _notifyIcon.Icon = SystemIcons.Shield;
        _notifyIcon.Text = "EvtaRio Security";
        _notifyIcon.Visible = true;
    }

    public void SetProtected(bool isProtected)
    {
        _notifyIcon.Icon = isProtected ? SystemIcons.Shield : SystemIcons.Warning;
        _notifyIcon.Text = isProtected ? "EvtaRio Security - protected" : "EvtaRio Security - needs attention";
    }

    public void ShowWarning(string title, string text) => _notifyIcon.ShowBalloonTip(10000, title, text, ToolTipIcon.Warning);

    public void ShowInformation(string title, string text) => _notifyIcon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);

    public void Dispose()
    {
        // Disposing the NotifyIcon also removes it from the notification area.
        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.Dispose();
    }
}
