/*
 * Gate view that shows the installed and required versions and runs the update flow: it fetches
 * release details, downloads and verifies the package while reporting progress, then hands the
 * verified file to UpdateApplier along with a callback that shuts the app down. Every failure path
 * goes through Fail, which re-enables the button so the user can retry. The _busy flag spans the
 * whole async chain, and progress callbacks are routed onto the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TrayApp.Core;

namespace TrayApp.Panel;

/// <summary>
/// The launch gate view. Shown by the host when UpdateManager reports that a newer
/// build is required. Deliberately benign and plain; "Update Now" drives the whole
/// update-and-relaunch chain through the <see cref="UpdateDownloader"/>
/// and <see cref="UpdateApplier"/> services.
/// </summary>
public partial class UpdateRequiredView : UserControl
{
    /// <summary>
    /// Set from the first click until Fail runs. It blocks re-entry while the async void handler is
    /// awaiting, and it stops Populate from wiping the in-progress status.
    /// </summary>
    private bool _busy;

    public UpdateRequiredView()
    {
        InitializeComponent();
    }

    public void Populate()
    {
        // If RequiredVersion is null, the line reads "required newer".
        string required = UpdateManager.Instance.RequiredVersion ?? "newer";
        VersionLine.Text = $"installed {AppVersion.Current}  →  required {required}";
        if (!_busy) StatusText.Text = "";
    }

    private async void OnUpdateNowClicked(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        UpdateNowButton.IsEnabled = false;
        DownloadProgress.Visibility = Visibility.Visible;
        DownloadProgress.IsIndeterminate = true;
        SetStatus("Contacting the update server…");

        try
        {
            var release = await UpdateManager.Instance.GetAppReleaseForDownloadAsync();
            if (release == null)
            {
                Fail("Couldn't reach the update server. Check your connection and try again.");
                return;
            }

            var downloader = new UpdateDownloader();
            downloader.Progress += OnDownloadProgress;
            // The handler is detached in finally, so it is removed even if the download throws.
            DownloadResult download;
            try
            {
                SetStatus("Downloading update…");
                download = await downloader.DownloadAndVerifyAsync(release);
            }
            finally
            {
                downloader.Progress -= OnDownloadProgress;
            }

            // A Success outcome is not enough on its own: LaunchApply needs both the verified path
            // and the hash.
            if (download.Outcome != DownloadOutcome.Success ||
                download.VerifiedFilePath == null || download.Sha256Hex == null)
            {
                Fail(download.Message ?? $"The update couldn't be verified ({download.Outcome}).");
                return;
            }

            // The bar goes back to indeterminate because a download percentage means nothing
            // during install.
            DownloadProgress.IsIndeterminate = true;
            SetStatus("Verified. Installing and restarting…");
            var apply = UpdateApplier.LaunchApply(
                download.VerifiedFilePath, release.Signature, download.Sha256Hex,
                () => Application.Current.Shutdown());

            switch (apply.Outcome)
            {
                // On Launched, _busy stays true and the button stays disabled, so no retry is
                // offered while the applier takes over.
                case ApplyOutcome.Launched:
                    return;

                case ApplyOutcome.NotIdle:
                    // The user is mid-operation: tell them plainly and let them try again.
                    Fail(apply.Message ?? "Finish your current recording, then try again.");
                    return;

                default:
                    Fail(apply.Message ?? "Couldn't start the update.");
                    return;
            }
        }
        catch (Exception ex)
        {
            // The full exception is logged for support, but the user only sees a generic message.
            AppLog.Append($"Update Now failed: {ex}");
            Fail("Something went wrong preparing the update. Please try again.");
        }
    }

    private void OnDownloadProgress(long received, long? total)
    {
        // Invoke runs the update on the UI thread, so this works whichever thread raises Progress.
        Dispatcher.Invoke(() =>
        {
            // Example: received 512000 of 1024000 gives 50%. With no total, or a total of 0, it
            // shows 512000/1024 = 500 KB, which also avoids dividing by zero.
            if (total.HasValue && total.Value > 0)
            {
                DownloadProgress.IsIndeterminate = false;
                DownloadProgress.Value = 100.0 * received / total.Value;
                SetStatus($"Downloading update… {(int)(100.0 * received / total.Value)}%");
                TrayIconManager.Current?.SetStatusText(
                    $"Featherclip - downloading update {(int)(100.0 * received / total.Value)}%");
            }
            else
            {
                SetStatus($"Downloading update… {received / 1024} KB");
            }
        });
    }

    /// <summary>
    /// Resets the button, bar and tray text to the idle "update required" state so Update Now can
    /// be retried.
    /// </summary>
    private void Fail(string message)
    {
        _busy = false;
        DownloadProgress.Visibility = Visibility.Collapsed;
        DownloadProgress.IsIndeterminate = false;
        UpdateNowButton.IsEnabled = true;
        SetStatus(message);
        TrayIconManager.Current?.SetStatusText("Featherclip - update required");
    }

    private void SetStatus(string text) => StatusText.Text = text;

    private void OnQuitClicked(object sender, RoutedEventArgs e)
    {
        Application.Current.Shutdown();
    }
}
