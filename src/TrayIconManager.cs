using System.Windows;
using System.Windows.Forms;
using TrayApp.Panel;

namespace TrayApp;

/// <summary>
/// The notification-area icon: a left click toggles the panel, its menu opens the panel or quits,
/// and its tooltip carries the app's status.
/// </summary>
public sealed class TrayIconManager : IDisposable
{
    /// <summary>The live instance, set by <c>App.OnStartup</c>.</summary>
    public static TrayIconManager? Current { get; set; }

    /// <summary>Gap between the panel and the edges of the work area.</summary>
    private const double PanelMargin = 12;

    private readonly NotifyIcon _icon;
    private readonly PanelWindow _panel;

    public TrayIconManager(PanelWindow panel)
    {
        _panel = panel;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => OpenPanel());
        menu.Items.Add("Quit", null, (_, _) => System.Windows.Application.Current.Shutdown());
        _icon = new NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "Featherclip",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Left)
                return;
            if (_panel.IsVisible)
                _panel.RequestClose();
            else
                OpenPanel();
        };
    }

    /// <summary>Opens the panel at the bottom right of the work area, above the taskbar.</summary>
    public void OpenPanel()
    {
        Rect area = SystemParameters.WorkArea;
        _panel.Left = area.Right - _panel.Width - PanelMargin;
        _panel.Top = area.Bottom - _panel.Height - PanelMargin;
        _panel.AnimateOpen();
    }

    public void SetStatusText(string text) => _icon.Text = text;

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
