using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace TrayApp.Core;

/// <summary>
/// Singleton that checks for app updates on startup and emits
/// UpdateRequiredDetected when the installed version is older than the
/// one the server says is current. Always-current model: any handshake
/// failure is non-blocking -- the user never gets gated because we
/// couldn't reach the server.
/// </summary>
public sealed class UpdateManager
{
    /// <summary>
    /// One process-wide instance, so the required-update flag and the event are shared by every
    /// subscriber.
    /// </summary>
    public static UpdateManager Instance { get; } = new();

    /// <summary>
    /// The 10 s timeout bounds the launch check. A timeout is caught below like any other failure.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>
    /// Guards the three fields below, which are read from callers' threads and written from async
    /// continuations.
    /// </summary>
    private readonly object _gate = new();
    private bool _updateRequired;
    private string? _requiredVersion;
    private AppReleaseInfo? _appRelease;

    /// <summary>
    /// Raised once when we determine the installed version is below
    /// the server's latest. Subscribers (the mini-editor gate) flip into
    /// locked mode when they observe it. Raised at most once -- subsequent
    /// detections are no-ops.
    /// </summary>
    public event Action? UpdateRequiredDetected;

    /// <summary>True when we've seen a server response that says our version is too old.</summary>
    public bool IsUpdateRequired
    {
        get { lock (_gate) return _updateRequired; }
    }

    /// <summary>
    /// The version we were told to update to, or null when update isn't required.
    /// </summary>
    public string? RequiredVersion
    {
        get { lock (_gate) return _requiredVersion; }
    }

    private UpdateManager()
    {
    }

    /// <summary>
    /// Run the launch-time version check. Fire-and-forget from the app startup path.
    /// Failures (network, non-2xx, parse) are logged and treated as non-blocking.
    /// </summary>
    public async Task<bool> CheckAtLaunchAsync()
    {
        // On failure, IsUpdateRequired keeps whatever value an earlier check set.
        await FetchVersionAsync();
        return IsUpdateRequired;
    }

    private async Task<AppReleaseInfo?> FetchVersionAsync()
    {
        try
        {
            // No tamper-proofing on this response by design -- the only secret
            // path is obfuscated via ObfuscatedSecrets. The endpoint itself is
            // also obscured per-build (ObfuscatedSecrets.EndpointVersion), so the
            // wire URL never carries a readable "/version" string.
            var url = LicenseManager.BackendBaseUrl + ObfuscatedSecrets.EndpointVersion;
            var resp = await Http.GetFromJsonAsync<VersionResponse>(url);
            var app = resp?.App;
            AppReleaseInfo? appRelease = null;
            // A release is cached only when version, URL and signature are all non-empty. Sha256
            // is optional and stored untrimmed.
            if (app is { Version.Length: > 0, DownloadUrl.Length: > 0, Signature.Length: > 0 })
            {
                appRelease = new AppReleaseInfo(
                    app.Version.Trim(),
                    app.DownloadUrl.Trim(),
                    app.Signature.Trim(),
                    app.Sha256);
                lock (_gate)
                {
                    _appRelease = appRelease;
                }
            }

            // Applied even when the release record is incomplete, so the gate can trip without a
            // downloadable release being cached.
            ApplyRequiredVersion(resp?.App?.Version);
            return appRelease;
        }
        catch (Exception ex)
        {
            // This catch-all keeps network, HTTP, timeout and JSON failures from ever reaching the
            // caller.
            AppLog.Append($"Version check failed ({ex.GetType().Name}: {ex.Message}) - not gating on this alone.");
            return null;
        }
    }

    /// <summary>
    /// Returns the latest app release metadata (from <see cref="FetchVersionAsync"/> or a prior check),
    /// fetching once more if nothing is cached yet.
    /// </summary>
    public async Task<AppReleaseInfo?> GetAppReleaseForDownloadAsync()
    {
        AppReleaseInfo? cached;
        lock (_gate)
        {
            cached = _appRelease;
        }

        // Concurrent callers that find nothing cached may each start their own fetch.
        return cached ?? await FetchVersionAsync();
    }

    private sealed class VersionResponse
    {
        [JsonPropertyName("app")] public ReleaseInfo? App { get; set; }

        [JsonPropertyName("runtime")] public ReleaseInfo? Runtime { get; set; }

        [JsonPropertyName("server_time")] public long ServerTime { get; set; }
    }

    private sealed class ReleaseInfo
    {
        [JsonPropertyName("version")] public string? Version { get; set; }

        [JsonPropertyName("download_url")] public string? DownloadUrl { get; set; }

        [JsonPropertyName("signature")] public string? Signature { get; set; }

        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    }

    /// <summary>
    /// Given the server-published version, decide whether we're allowed to continue using
    /// capture. Exposed as a seam for tests so they can drive the flag deterministically
    /// without an HTTP fake.
    /// </summary>
    public void ApplyRequiredVersion(string? publishedVersion)
    {
        if (string.IsNullOrWhiteSpace(publishedVersion)) return;
        var installed = AppVersion.Current;
        // Only an older installed version flags an update: installed "2.1.0" with published
        // "2.0.9" does not trip the gate. A version that doesn't parse (the unknown version
        // included) flags an update whenever its trimmed, case-insensitive string differs.
        if (string.Equals(publishedVersion.Trim(), installed, StringComparison.OrdinalIgnoreCase)) return;
        if (Version.TryParse(installed, out Version? installedVersion)
            && Version.TryParse(publishedVersion.Trim(), out Version? published)
            && installedVersion >= published) return;

        bool firstDetection;
        lock (_gate)
        {
            // Read and set under the same lock, so exactly one caller sees the first detection.
            // Later calls update RequiredVersion but do not raise the event again.
            firstDetection = !_updateRequired;
            _updateRequired = true;
            _requiredVersion = publishedVersion.Trim();
        }

        if (firstDetection)
        {
            AppLog.Append(
                $"Required update detected: running '{installed}', " +
                $"server requires '{publishedVersion.Trim()}'. Blocking new captures until updated.");
            // Raised outside the lock so subscribers run without holding _gate.
            UpdateRequiredDetected?.Invoke();
        }
    }
}
