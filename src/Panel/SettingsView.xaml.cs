using System.IO;
using System.Windows;
using System.Windows.Controls;
using TrayApp.Core;

namespace TrayApp.Panel;

/// <summary>
/// Edits the settings in config.json. The audio device ids are kept as they are (empty is the
/// system default); everything else is set here and written by Save.
/// </summary>
public partial class SettingsView : UserControl
{
    private FeatherclipConfig _config = new();

    public SettingsView()
    {
        InitializeComponent();
        ResolutionBox.ItemsSource = new[] { "Native", "1080p", "720p", "480p" };
        FrameRateBox.ItemsSource = new[] { 30, 60 };
        QualityBox.ItemsSource = new[] { "Low", "Medium", "High" };
        BufferBox.ItemsSource = new[] { 60, 120, 180, 240, 300 };
        // Reloads from disk every time the view is shown, so unsaved edits are dropped and changes
        // written elsewhere show up.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
                Load();
        };
    }

    private void Load()
    {
        _config = FeatherclipConfig.LoadOrDefault();
        ResolutionBox.SelectedItem = _config.ResolutionPreset;
        FrameRateBox.SelectedItem = _config.FrameRate;
        QualityBox.SelectedItem = _config.QualityPreset;
        BufferBox.SelectedItem = _config.BufferLengthSeconds;
        HotkeyInput.Text = _config.SaveHotkey;
        DesktopAudioCheck.IsChecked = _config.DesktopAudioEnabled;
        DesktopVolumeSlider.Value = _config.DesktopAudioVolumePercent;
        MicCheck.IsChecked = _config.MicEnabled;
        MicVolumeSlider.Value = _config.MicVolumePercent;
        CaptureBorderCheck.IsChecked = _config.ShowCaptureBorder;
        RunAtLoginCheck.IsChecked = _config.RunAtLogin;
        MaxFolderSizeInput.Text = _config.MaxClipsFolderSizeMB.ToString();
        StatusText.Text = "";
    }

    /// <summary>The live "(~X kbps)" hint; none where the matrix has no estimate (Native).</summary>
    private void OnVideoSettingChanged(object sender, SelectionChangedEventArgs e)
    {
        // Missing selections become "" or 0 so the lookup never receives null; the hint is blank
        // whenever the matrix gives no estimate.
        int? kbps = BitrateMatrix.EstimateKbps(ResolutionBox.SelectedItem as string ?? "",
            FrameRateBox.SelectedItem as int? ?? 0, QualityBox.SelectedItem as string ?? "");
        BitrateHint.Text = kbps is int value ? $"(~{value} kbps)" : "";
    }

    private void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        // A bad size stops the save before the hotkey or the startup entry is touched. Negative
        // numbers are refused; 0 means no limit.
        if (!int.TryParse(MaxFolderSizeInput.Text.Trim(), out int maxFolderSizeMB) || maxFolderSizeMB < 0)
        {
            StatusText.Text = "The largest clips folder size must be a whole number of MB (0 = no limit).";
            return;
        }

        string message = "Saved.";
        // Re-registering the current hotkey would fail its probe, so only a changed one is registered.
        string hotkey = HotkeyInput.Text.Trim();
        if (hotkey != _config.SaveHotkey)
        {
            // If registration fails, or there is no HotkeyManager, the old hotkey stays in the
            // config and in the box, and the rest of the settings are still saved.
            if (HotkeyManager.Current?.Register(hotkey) == true)
                _config.SaveHotkey = hotkey;
            else
            {
                message = $"Saved, but {hotkey} couldn't be registered, so {_config.SaveHotkey} stays the save hotkey.";
                HotkeyInput.Text = _config.SaveHotkey;
            }
        }

        bool runAtLogin = RunAtLoginCheck.IsChecked == true;
        try
        {
            if (runAtLogin)
                AutostartManager.Enable();
            else
                AutostartManager.Disable();
            // The flag is stored only after the startup entry was actually changed, so a failure
            // keeps the previous value.
            _config.RunAtLogin = runAtLogin;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Append($"Couldn't change run at login: {ex.Message}");
            message = "Saved, but run at login couldn't be changed: " + ex.Message;
        }

        // With no selection the stored preset is kept.
        _config.ResolutionPreset = ResolutionBox.SelectedItem as string ?? _config.ResolutionPreset;
        _config.FrameRate = (int)FrameRateBox.SelectedItem;
        _config.QualityPreset = QualityBox.SelectedItem as string ?? _config.QualityPreset;
        _config.BufferLengthSeconds = (int)BufferBox.SelectedItem;
        _config.DesktopAudioEnabled = DesktopAudioCheck.IsChecked == true;
        _config.DesktopAudioVolumePercent = (int)DesktopVolumeSlider.Value;
        _config.MicEnabled = MicCheck.IsChecked == true;
        _config.MicVolumePercent = (int)MicVolumeSlider.Value;
        _config.ShowCaptureBorder = CaptureBorderCheck.IsChecked == true;
        _config.MaxClipsFolderSizeMB = maxFolderSizeMB;
        // Save writes the whole config, including the audio device ids that Load read and this
        // view never changes.
        _config.Save();
        StatusText.Text = message;
    }
}
