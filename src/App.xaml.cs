using System.Windows;
using System.Windows.Threading;
using TrayApp.Core;
using TrayApp.License;
using TrayApp.Panel;

namespace TrayApp;

/// <summary>
/// The tray app's start: self-test mode, single instance, interrupted-update reconcile, the hidden
/// panel with its hotkey and tray icon, the launch update check wired to the panel's update gate,
/// and the licence gate with its periodic check-in.
/// </summary>
public partial class App : Application
{
    /// <summary>Well inside the licence's 36-hour offline grace window.</summary>
    private static readonly TimeSpan LicenseCheckInInterval = TimeSpan.FromHours(6);

    private SingleInstance? _singleInstance;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Before the single-instance mutex, which the self-test checks itself.
        if (e.Args.Contains("--selftest"))
        {
            SelfTest.Run();
            Shutdown();
            return;
        }

        _singleInstance = new SingleInstance();
        if (!_singleInstance.IsFirstInstance)
        {
            Shutdown();
            return;
        }

        if (UpdateApplier.ReconcileInterruptedUpdate() == StartupReconcile.RollbackLaunched)
        {
            Shutdown();
            return;
        }

        var panel = new PanelWindow();
        HotkeyManager.Current = new HotkeyManager(panel);
        string hotkey = FeatherclipConfig.LoadOrDefault().SaveHotkey;
        if (!HotkeyManager.Current.Register(hotkey))
            AppLog.Append($"Couldn't register the save hotkey '{hotkey}'.");
        TrayIconManager.Current = new TrayIconManager(panel);

        // Raised from whichever thread saw the server's answer.
        UpdateManager.Instance.UpdateRequiredDetected += () => Dispatcher.Invoke(() =>
        {
            panel.EnterUpdateBlock();
            TrayIconManager.Current?.SetStatusText("Featherclip - update required");
            TrayIconManager.Current?.OpenPanel();
        });
        _ = UpdateManager.Instance.CheckAtLaunchAsync();

        if (!GateLicense(await LicenseManager.Instance.EvaluateAtLaunchAsync()))
            return;

        var checkIn = new DispatcherTimer { Interval = LicenseCheckInInterval };
        checkIn.Tick += async (_, _) => GateLicense(await LicenseManager.Instance.CheckInAsync());
        checkIn.Start();
    }

    /// <summary>
    /// Any state but Active shows the activation dialog modally; when it isn't activated there, the
    /// app shuts down and this returns false.
    /// </summary>
    private bool GateLicense(LicenseCheckResult result)
    {
        if (result.State == LicenseState.Active)
            return true;

        var dialog = new LicenseActivationWindow(
            result.State == LicenseState.Locked ? "Your Featherclip license is locked" : null,
            result.Message);
        dialog.ShowDialog();
        if (dialog.ActivationSucceeded)
            return true;

        Shutdown();
        return false;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        HotkeyManager.Current?.Dispose();
        TrayIconManager.Current?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    private void OnDialogWindowLoaded(object sender, RoutedEventArgs e)
    {
        var window = (Window)sender;
        Rect area = SystemParameters.WorkArea;
        window.Left = area.Left + (area.Width - window.ActualWidth) / 2;
        window.Top = area.Top + (area.Height - window.ActualHeight) / 2;
    }
}
