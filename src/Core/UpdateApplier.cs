using System.Diagnostics;

namespace TrayApp.Core;

/// <summary>
/// Hands an already-signature-verified update zip to the bundled featherclip_updater.exe
/// helper, which swaps the install directory in place. This process must then exit so the
/// binaries unlock - <see cref="LaunchApply"/> signals that via the <c>requestShutdown</c>
/// callback rather than exiting on its own.
/// </summary>
public static class UpdateApplier
{
    private const string UpdaterExeName = "featherclip_updater.exe";
    private const string MarkerFileName = ".update-in-progress";
    private static int _inFlight;

    /// <summary>The install directory: where this running Featherclip.exe actually lives.</summary>
    private static string InstallDir => AppContext.BaseDirectory.TrimEnd('\\');

    /// <summary>The transient staging dir for the apply (staged updater + signature).</summary>
    private static string ApplyDir => Path.Combine(Path.GetTempPath(), "Featherclip", "apply");

    /// <summary>
    /// Copies the updater to a staging location OUTSIDE the install dir (it gets swapped from
    /// under itself), writes the signature there, launches it with the right arguments, then
    /// invokes <paramref name="requestShutdown"/> so this process can exit and release the
    /// binaries. On any failure to launch, does not shut down - the caller stays up.
    /// </summary>
    public static ApplyResult LaunchApply(string verifiedZipPath, string signatureBase64,
                                          string expectedSha256Hex, Action requestShutdown)
    {
        // The flag is set atomically from 0 to 1 so that only one apply runs at a time. Every
        // early return below resets it to 0, but a successful launch leaves it at 1 because the
        // process is expected to exit.
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0)
            return new ApplyResult(ApplyOutcome.AlreadyInProgress, "An update is already being applied.");

        try
        {
            // Refuse to swap underneath a live capture.
            if (CaptureController.Instance.IsCapturing)
            {
                Interlocked.Exchange(ref _inFlight, 0);
                return new ApplyResult(ApplyOutcome.NotIdle, "Finish your current recording before updating.");
            }

            string installedUpdater = Path.Combine(InstallDir, UpdaterExeName);
            if (!File.Exists(installedUpdater))
            {
                Interlocked.Exchange(ref _inFlight, 0);
                AppLog.Append($"Update apply: {UpdaterExeName} is missing from {InstallDir}.");
                return new ApplyResult(ApplyOutcome.MissingUpdater,
                    "The updater component is missing from this install.");
            }

            byte[] sigBytes;
            try { sigBytes = Convert.FromBase64String(signatureBase64 ?? ""); }
            catch (FormatException)
            {
                Interlocked.Exchange(ref _inFlight, 0);
                return new ApplyResult(ApplyOutcome.BadSignature, "The update signature is malformed.");
            }
            // The decoded signature must be exactly 64 bytes. Any other length is rejected before
            // anything is written or launched.
            if (sigBytes.Length != 64)
            {
                Interlocked.Exchange(ref _inFlight, 0);
                return new ApplyResult(ApplyOutcome.BadSignature, "The update signature is the wrong length.");
            }

            Directory.CreateDirectory(ApplyDir);

            // Write the decoded raw signature bytes for the updater.
            string sigPath = Path.Combine(ApplyDir, "app.sig");
            File.WriteAllBytes(sigPath, sigBytes);

            // Stage the updater OUTSIDE the install dir - it overwrites featherclip_updater.exe.
            string stagedUpdater = Path.Combine(ApplyDir, UpdaterExeName);
            // The updater runs from this copy so the installed executable is not locked while the
            // install directory is replaced.
            File.Copy(installedUpdater, stagedUpdater, overwrite: true);

            // A unique named event passed to the updater for its ready signal.
            string readyEvent = $"Featherclip_Update_Ready_{Guid.NewGuid():N}";

            string updaterLog = Path.Combine(AppLog.GetLogsFolder(), "featherclip_updater.log");

            ProcessStartInfo psi = new()
            {
                FileName = stagedUpdater,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = ApplyDir,
                ArgumentList =
                {
                    "--zip", verifiedZipPath,
                    "--sig", sigPath,
                    "--expected-sha256", expectedSha256Hex,
                    "--target", InstallDir,
                    "--wait-pid", Environment.ProcessId.ToString(),
                    "--relaunch", "Featherclip.exe",
                    "--ready-event", readyEvent,
                    "--log", updaterLog,
                },
            };

            // Process.Start has already returned by the time the shutdown is requested. If
            // starting the process throws, the catch below keeps the app running.
            Process.Start(psi);
            AppLog.Append($"Update apply: launched updater to swap {InstallDir} (ready-event {readyEvent}); " +
                          "shutting down so binaries unlock.");

            // Let the caller shut this process down so the binaries unlock.
            requestShutdown();
            return new ApplyResult(ApplyOutcome.Launched, null);
        }
        catch (Exception ex)
        {
            Interlocked.Exchange(ref _inFlight, 0);
            AppLog.Append($"Update apply failed to launch: {ex}");
            return new ApplyResult(ApplyOutcome.Error, ex.Message);
        }
    }

    /// <summary>
    /// At startup, detect an interrupted update. If the install-dir marker is still present,
    /// launches the updater's own <c>--reconcile</c> mode (from a staged copy) and returns
    /// <see cref="StartupReconcile.RollbackLaunched"/> so the caller can exit and let it run.
    /// If the marker is present but the updater is missing, the marker is cleared. With no
    /// update in flight, it just sweeps leftovers. Never throws.
    /// </summary>
    public static StartupReconcile ReconcileInterruptedUpdate()
    {
        try
        {
            string marker = Path.Combine(InstallDir, MarkerFileName);
            // The marker in the install directory means an earlier apply did not finish, so the
            // updater is started in reconcile mode instead of the app starting normally.
            if (File.Exists(marker))
            {
                string installedUpdater = Path.Combine(InstallDir, UpdaterExeName);
                if (!File.Exists(installedUpdater))
                {
                    AppLog.Append("Interrupted update marker present but updater is missing - " +
                                  "clearing marker and continuing.");
                    TryDelete(marker);
                    return StartupReconcile.None;
                }

                Directory.CreateDirectory(ApplyDir);
                string stagedUpdater = Path.Combine(ApplyDir, UpdaterExeName);
                File.Copy(installedUpdater, stagedUpdater, overwrite: true);

                string updaterLog = Path.Combine(AppLog.GetLogsFolder(), "featherclip_updater.log");
                ProcessStartInfo psi = new()
                {
                    FileName = stagedUpdater,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = ApplyDir,
                    ArgumentList =
                    {
                        "--reconcile",
                        "--target", InstallDir,
                        "--wait-pid", Environment.ProcessId.ToString(),
                        "--relaunch", "Featherclip.exe",
                        "--log", updaterLog,
                    },
                };

                Process.Start(psi);
                AppLog.Append("Interrupted update detected - launched out-of-process rollback; " +
                              "exiting so the previous version can be restored.");
                // The staged copy in ApplyDir is left in place here, because the sweep below only
                // runs when there is no marker.
                return StartupReconcile.RollbackLaunched;
            }

            // No in-flight update: just sweep leftovers, touch nothing else.
            foreach (string old in SafeEnumerate(InstallDir, "*.old")) TryDelete(old);
            TryDeleteDir(Path.Combine(InstallDir, "pending"));
            TryDeleteDir(ApplyDir);
        }
        catch (Exception ex)
        {
            AppLog.Append("Startup update reconcile error (ignored): " + ex.Message);
        }
        return StartupReconcile.None;
    }

    private static IEnumerable<string> SafeEnumerate(string dir, string pattern)
    {
        try { return Directory.EnumerateFiles(dir, pattern, SearchOption.TopDirectoryOnly); }
        catch { return Array.Empty<string>(); }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static void TryDeleteDir(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch { }
    }
}

/// <summary>What <see cref="UpdateApplier.ReconcileInterruptedUpdate"/> did at startup.</summary>
public enum StartupReconcile
{
    None,
    /// <summary>The updater was started to roll back an interrupted update; the app must exit.</summary>
    RollbackLaunched,
}
