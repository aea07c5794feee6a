using System.Windows.Controls;
using TrayApp.Core;

namespace TrayApp.Panel;

/// <summary>How clipping is set up: the save hotkey, the buffer length and where clips go.</summary>
public partial class ClippingView : UserControl
{
    public ClippingView()
    {
        InitializeComponent();
        // Read again each time the tab is shown, so a saved setting shows up at once.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
                Refresh();
        };
    }

    private void Refresh()
    {
        FeatherclipConfig config = FeatherclipConfig.LoadOrDefault();
        HotkeyLine.Text = $"Press {config.SaveHotkey} to save the last {config.BufferLengthSeconds} seconds";
        FolderLine.Text = ClipFileOrganizer.GetClipsRoot();
    }
}
