using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TrayApp.Core;

namespace TrayApp.License;

/// <summary>
/// Clean modal for entering and activating a Featherclip license key. Uses
/// LicenseManager.ActivateAsync for activation. Shown modally to guide the user back
/// to a valid state when a key has been rejected.
/// </summary>
public partial class LicenseActivationWindow : Window
{
    public bool ActivationSucceeded { get; private set; }

    public LicenseActivationWindow(string? headerMessage = null,
        string? subHeaderMessage = null)
    {
        InitializeComponent();
        if (headerMessage != null)
            HeaderText.Text = headerMessage;
        if (subHeaderMessage != null)
            SubHeaderText.Text = subHeaderMessage;
    }

    // ---- Title bar: drag the whole window by the custom header ----

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        // Closing by the title-bar button always reports no activation.
        ActivationSucceeded = false;
        Close();
    }

    // ---- Activation ----

    private async void OnKeyInputKeyDown(object sender, KeyEventArgs e)
    {
        // Shift+Enter is ignored here; plain Enter (or with other modifiers) activates.
        if (e.Key == Key.Enter && Keyboard.Modifiers != ModifierKeys.Shift)
        {
            e.Handled = true;
            await TryActivateAsync();
        }
    }

    private async void OnActivateClicked(object sender, RoutedEventArgs e)
        => await TryActivateAsync();

    /// <summary>
    /// Input and button are disabled during the await, so a second Enter or click can't start a
    /// parallel activation.
    /// </summary>
    private async Task TryActivateAsync()
    {
        string key = KeyInput.Text.Trim();
        // Whitespace-only keys trim to empty and are refused without contacting LicenseManager.
        if (string.IsNullOrWhiteSpace(key))
        {
            StatusText.Text = "Paste your license key first.";
            return;
        }

        ActivateButton.IsEnabled = false;
        KeyInput.IsEnabled = false;
        StatusText.Text = "Activating...";

        // Returns a success flag and a message; the message is shown only on failure.
        var (success, message) = await LicenseManager.Instance.ActivateAsync(key);
        if (success)
        {
            // Set before Close so the caller sees it once ShowDialog returns.
            ActivationSucceeded = true;
            Close();
            return;
        }

        StatusText.Text = message;
        ActivateButton.IsEnabled = true;
        KeyInput.IsEnabled = true;
        // Keep the dialog open so the rejection reason stays visible while the user
        // adjusts.
    }
}
