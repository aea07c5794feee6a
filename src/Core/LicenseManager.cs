using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TrayApp.Core;

public enum LicenseState
{
    Active,
    /// <summary>Valid signature, but backend explicitly reports revoked/suspended/not_found.</summary>
    Locked,
    /// <summary>No license stored (fresh install), UI mode should be shown.</summary>
    Unlicensed,
}

public sealed record LicenseCheckResult(LicenseState State, string? Message);

/// <summary>
/// Client-side licensing: local key verification (see <see cref="CoreNative"/> /<c>license.cpp</c>),
/// activation, and periodic/launch check-in against the backend. Designed to never hard-brick a
/// legitimately licensed user over a short backend outage - see <see cref="CheckPersistedAsync"/>.
/// </summary>
public sealed class LicenseManager
{
    /// <summary>
    /// A single process-wide instance; the constructor is private.
    /// </summary>
    public static LicenseManager Instance { get; } = new();

    private LicenseManager()
    {
    }

    // Base URL this client talks to - kept obfuscated at rest in ObfuscatedSecrets rather than
    // plain in the assembly's #US (user-string) heap. FEATHERCLIP_BACKEND_URL, when set, points it
    // at another server (the stand-in on this machine).
    internal static readonly string BackendBaseUrl =
        Environment.GetEnvironmentVariable("FEATHERCLIP_BACKEND_URL") ?? ObfuscatedSecrets.BackendBaseUrl;

    // One process-lifetime HttpClient rather than `using var http = new HttpClient()` per request -
    // each fresh instance allocates and (when disposed) abandons its own socket/handler, which can
    // exhaust sockets under TIME_WAIT when done often.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// license.json holds the raw key text so that each check-in can re-verify the signature and
    /// expiry locally.
    /// </summary>
    private sealed class PersistedLicense
    {
        public string LicenseKeyText { get; set; } = "";
        public string KeyId { get; set; } = "";
        public long LastSuccessfulServerUnixSeconds { get; set; }
        /// <summary>
        /// Local elapsed-time clock (Environment.TickCount64) recorded alongside
        /// LastSuccessfulServerUnixSeconds at every successful check-in. Ticks never wind backwards
        /// on a single boot but reset to ~0 after a reboot, so a restart can't carry the previous
        /// session's clock forward (a value less than this, or 0 - i.e. a license already on disk
        /// from before this field existed - is treated as "no trustworthy elapsed-time baseline",
        /// locking until a real check-in succeeds rather than silently extending the grace window
        /// indefinitely). See CheckPersistedAsync's network-failure grace-window math.
        /// </summary>
        public long LastSuccessfulTickCount64 { get; set; }
    }

    private sealed class CheckResponse
    {
        [JsonPropertyName("server_time")]
        public long ServerTime { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; } = "";

        [JsonPropertyName("required_app_version")]
        public string? RequiredAppVersion { get; set; }
    }

    private sealed class ActivateResponse
    {
        [JsonPropertyName("server_time")]
        public long ServerTime { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; } = "";
    }

    private static string GetLicensePath() => Path.Combine(FeatherclipConfig.GetFeatherclipFolder(), "license.json");

    private static PersistedLicense? LoadPersisted()
    {
        string path = GetLicensePath();
        if (!File.Exists(path))
            return null;
        try
        {
            return JsonSerializer.Deserialize<PersistedLicense>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void SavePersisted(PersistedLicense license)
    {
        try
        {
            string json = JsonSerializer.Serialize(license, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(GetLicensePath(), json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Append($"Couldn't save license state: {ex.Message}");
        }
    }

    /// <summary>
    /// The key id is written into a 64-character buffer and comes back through out keyId whatever
    /// the result.
    /// </summary>
    private static FeatherclipLicenseResult VerifyLocal(string licenseKeyText, long nowUnixSeconds, out string? keyId)
    {
        var buf = new StringBuilder(64);
        var result = CoreNative.Featherclip_VerifyLicenseKey(licenseKeyText, nowUnixSeconds, buf, buf.Capacity);
        keyId = buf.ToString();
        return result;
    }

    private static string GetLocalHwid()
    {
        var buf = new StringBuilder(256);
        // An empty string means the hardware id couldn't be read; ActivateAsync rejects that.
        return CoreNative.Featherclip_GetLocalHwid(buf, buf.Capacity) ? buf.ToString() : "";
    }

    /// <summary>
    /// Called once at launch, before the UI becomes usable. No stored license means Unlicensed;
    /// otherwise the stored license is checked in with the backend.
    /// </summary>
    public Task<LicenseCheckResult> EvaluateAtLaunchAsync()
    {
        // A file that is unreadable or corrupt also loads as null, so it gets the same treatment
        // as no license at launch.
        var persisted = LoadPersisted();
        if (persisted == null)
        {
            CoreNative.Featherclip_SetLicensed(false);
            return Task.FromResult(new LicenseCheckResult(LicenseState.Unlicensed, null));
        }
        return CheckPersistedAsync(persisted);
    }

    /// <summary>Periodic check-in; with no license on file the result is Locked.</summary>
    public Task<LicenseCheckResult> CheckInAsync()
    {
        // At a periodic check there used to be a license, so a missing file is reported as Locked
        // rather than Unlicensed.
        var persisted = LoadPersisted();
        if (persisted == null)
        {
            CoreNative.Featherclip_SetLicensed(false);
            return Task.FromResult(new LicenseCheckResult(LicenseState.Locked, "No license on file."));
        }
        return CheckPersistedAsync(persisted);
    }

    private async Task<LicenseCheckResult> CheckPersistedAsync(PersistedLicense persisted)
    {
        CheckResponse? response = null;
        try
        {
            var httpResponse = await Http.PostAsJsonAsync(BackendBaseUrl + ObfuscatedSecrets.EndpointCheck,
                new { key_id = persisted.KeyId });
            // A non-success HTTP status leaves response null, so it takes the grace-window path
            // just like a network failure.
            if (httpResponse.IsSuccessStatusCode)
                response = await httpResponse.Content.ReadFromJsonAsync<CheckResponse>();
        }
        catch (Exception ex)
        {
            // Genuinely unreachable backend, timeout, DNS failure, malformed JSON - falls through to
            // the grace-window path below rather than being treated as a lockout. Logged here (once,
            // at the only point a failure's actual reason is known).
            AppLog.Append($"License check-in request failed: {ex.GetType().Name}: {ex.Message}");
            response = null;
        }

        if (response != null)
        {
            // The required app version is applied before the status check, so it takes effect even
            // when the license is locked.
            UpdateManager.Instance.ApplyRequiredVersion(response.RequiredAppVersion);
            if (response.Status is "revoked" or "suspended" or "not_found")
            {
                // Explicit backend decision. "not_found" (no matching row server-side) is treated
                // like revoked/suspended, but gets a clearer, actionable message of its own.
                CoreNative.Featherclip_SetLicensed(false);
                AppLog.Append($"License {persisted.KeyId}: server reports '{response.Status}' - locking.");
                var lockMessage = response.Status == "not_found"
                    ? "This license could not be found on the server. Contact support if this seems wrong."
                    : "This license has been " + response.Status + ". Contact support if this seems wrong.";
                return new LicenseCheckResult(LicenseState.Locked, lockMessage);
            }

            // Otherwise also confirm local signature/expiry still hold, using verified server time.
            var localResult = VerifyLocal(persisted.LicenseKeyText, response.ServerTime, out _);
            if (localResult == FeatherclipLicenseResult.Expired)
            {
                CoreNative.Featherclip_SetLicensed(false);
                return new LicenseCheckResult(LicenseState.Locked, "This license has expired.");
            }
            if (localResult != FeatherclipLicenseResult.Ok)
            {
                CoreNative.Featherclip_SetLicensed(false);
                // Any verify result other than Ok or Expired is reported as Unlicensed, which
                // sends the user back to activation rather than leaving the license Locked.
                return new LicenseCheckResult(LicenseState.Unlicensed, "Stored license could not be verified. Please activate again.");
            }

            // The time baseline is updated only after the server answered and local verification
            // passed.
            persisted.LastSuccessfulServerUnixSeconds = response.ServerTime;
            // Both baselines are stored together; the grace window below measures from this tick.
            persisted.LastSuccessfulTickCount64 = Environment.TickCount64;
            SavePersisted(persisted);
            CoreNative.Featherclip_SetLicensed(true);
            return new LicenseCheckResult(LicenseState.Active, null);
        }

        // Network/timeout failure only - decide from the time elapsed since the last *successful*
        // check-in, measured with Environment.TickCount64 rather than the wall clock. Ticks never
        // wind backwards on a single boot but reset to ~0 after a reboot, so the grace window
        // can't be stretched by rewinding the system clock.
        long nowMs = Environment.TickCount64;

        // A baseline recorded in a previous session (reboot) is unprovable either way (this one's
        // counter is measuring a fresh, unrelated boot), so treat it exactly like a missing
        // baseline - lock rather than guess. 0 also covers a license.json already on disk from
        // before this field existed - a one-time lock the next real check-in clears up.
        if (persisted.LastSuccessfulTickCount64 == 0 || nowMs < persisted.LastSuccessfulTickCount64)
        {
            // The comparison nowMs < stored tick catches a reboot, since the counter restarts near
            // zero.
            CoreNative.Featherclip_SetLicensed(false);
            AppLog.Append("License check-in failed (network) and no trustworthy elapsed-time baseline is available (system reboot since the last successful check-in, or upgraded from a version that didn't record one) - grace period does not carry over across this, locking until a real check-in succeeds.");
            return new LicenseCheckResult(LicenseState.Locked,
                "Can't reach the license server, and this machine has restarted (or Featherclip was updated) since the last successful check. Please reconnect to verify your license.");
        }
        // This is non-negative, since the check above guarantees nowMs is at least the stored
        // tick.
        long elapsedMs = nowMs - persisted.LastSuccessfulTickCount64;

        // 36 hours is 129,600,000 ms. Expiry is checked against the last server time, not now, so
        // a key that expires during the grace window still passes.
        if (elapsedMs <= GraceWindowHours * 3600_000L &&
            VerifyLocal(persisted.LicenseKeyText, persisted.LastSuccessfulServerUnixSeconds, out _) == FeatherclipLicenseResult.Ok)
        {
            CoreNative.Featherclip_SetLicensed(true);
            AppLog.Append("License check-in failed (network) - operating on grace period.");
            return new LicenseCheckResult(LicenseState.Active, "Can't reach the license server - operating on a temporary grace period.");
        }

        // Reached when the window has elapsed, or when the key fails verification at the last
        // server time.
        CoreNative.Featherclip_SetLicensed(false);
        AppLog.Append("License check-in failed and the offline grace period has been exceeded - locking.");
        return new LicenseCheckResult(LicenseState.Locked, "Can't reach the license server, and the offline grace period has expired.");
    }

    private const int GraceWindowHours = 36;

    /// <summary>
    /// Activates a license key on this machine. Returns (true, "Activated.") on success, or
    /// (false, reason) where reason is shown to the user - e.g. wrong key, already activated on
    /// another machine, expired, backend unreachable.
    /// </summary>
    public async Task<(bool Success, string Reason)> ActivateAsync(string licenseKeyText)
    {
        // The local clock is used only for this first filter; only Malformed and BadSignature are
        // rejected before contacting the server.
        long nowUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Expired is not rejected here, so a key can still reach the server when the local clock
        // runs ahead; expiry is rechecked below against server time.
        var verifyResult = VerifyLocal(licenseKeyText, nowUnixSeconds, out string? keyId);
        if (verifyResult == FeatherclipLicenseResult.Malformed)
            return (false, "That doesn't look like a valid Featherclip license key.");
        if (verifyResult == FeatherclipLicenseResult.BadSignature)
            return (false, "This key's signature doesn't check out - it may be corrupted or fake.");

        var hwid = GetLocalHwid();
        if (string.IsNullOrEmpty(hwid))
            return (false, "Couldn't read this machine's hardware identity.");

        HttpResponseMessage httpResponse;
        try
        {
            httpResponse = await Http.PostAsJsonAsync(BackendBaseUrl + ObfuscatedSecrets.EndpointActivate,
                new { key_id = keyId, hwid });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (false, "Couldn't reach the license server. Check your internet connection and try again.");
        }

        if (!httpResponse.IsSuccessStatusCode)
        {
            string body = await httpResponse.Content.ReadAsStringAsync();
            return (false, DescribeActivateFailure(httpResponse.StatusCode, body));
        }

        ActivateResponse? response;
        try
        {
            response = await httpResponse.Content.ReadFromJsonAsync<ActivateResponse>();
        }
        catch (Exception ex)
        {
            AppLog.Append($"Activate response parsing failed: {ex.GetType().Name}: {ex.Message}");
            response = null;
        }
        if (response == null)
            return (false, "Unexpected response from the license server.");

        // Only an explicit revoked/suspended status is rejected here; any other status goes on to
        // the local re-verification below.
        if (response.Status is "revoked" or "suspended")
            return (false, "This license has been " + response.Status + ".");

        // Re-verify locally now that we have an authoritative server timestamp, catching expiry races.
        var recheck = VerifyLocal(licenseKeyText, response.ServerTime, out _);
        if (recheck == FeatherclipLicenseResult.Expired)
            return (false, "This license has expired.");
        if (recheck != FeatherclipLicenseResult.Ok)
            return (false, "This key failed verification. Contact support.");

        // The tick baseline is recorded at activation, so the grace window is usable from the very
        // first check-in failure.
        var persisted = new PersistedLicense
        {
            LicenseKeyText = licenseKeyText,
            KeyId = keyId ?? "",
            LastSuccessfulServerUnixSeconds = response.ServerTime,
            LastSuccessfulTickCount64 = Environment.TickCount64,
        };
        SavePersisted(persisted);
        CoreNative.Featherclip_SetLicensed(true);
        AppLog.Append("License activated: key_id " + keyId);
        return (true, "Activated.");
    }

    /// <summary>
    /// The checks are substring tests in order, so a body that mentions "not_found" anywhere maps
    /// to that message first.
    /// </summary>
    private static string DescribeActivateFailure(System.Net.HttpStatusCode statusCode, string body)
    {
        // Kept deliberately simple - the backend returns JSON like {"error": "already_activated"}.
        // Avoiding a full DTO for each variant; this is just UI copy selection.
        if (body.Contains("not_found"))
            return "This license key wasn't found. Double-check you copied it correctly.";
        if (body.Contains("hwid_mismatch"))
            return "This license is already activated on a different machine. Contact support if you need to move it.";
        if (body.Contains("rate_limited"))
            return "Too many attempts - wait a bit and try again.";
        return $"Activation failed (HTTP {(int)statusCode}).";
    }
}

/// <summary>
/// Obfuscated-at-rest constants for the license backend and updater endpoints, so these don't
/// show up as plain string literals in the assembly's #US (user-string) metadata heap - weak
/// obfuscation only; a determined reader with a decompiler can recover these at runtime either way.
/// </summary>
internal static class ObfuscatedSecrets
{
    /// <summary>
    /// Each byte is XORed with the key byte at i modulo the key length and with i*7 truncated to a
    /// byte. XOR reverses itself, so the same function encodes.
    /// </summary>
    private static string Reveal(byte[] encoded)
    {
        byte[] decoded = new byte[encoded.Length];
        for (int i = 0; i < encoded.Length; i++)
            decoded[i] = (byte)(encoded[i] ^ Key[i % Key.Length] ^ (byte)(i * 7));
        return Encoding.UTF8.GetString(decoded);
    }

    /// <summary>
    /// Key has to be initialized before the fields below, because static initializers run in
    /// textual order and Reveal reads Key.
    /// </summary>
    private static readonly byte[] Key = Encoding.UTF8.GetBytes("OBFUSCATION_KEY_PLACEHOLDER");

    internal static readonly string BackendBaseUrl = Reveal([50, 214, 70, 166, 24, 7, 142, 68, 239, 102, 233, 91, 51, 254, 91, 160, 37, 196, 123, 254, 107, 231, 72, 242, 25, 179, 205, 68, 237, 64, 138, 127, 225]);
    internal static readonly string EndpointActivate = Reveal([117, 195, 81, 162, 2, 75, 192, 31, 248]);
    internal static readonly string EndpointCheck = Reveal([117, 193, 90, 179, 8, 86]);
    internal static readonly string EndpointVersion = Reveal([117, 212, 87, 164, 24, 84, 206, 5]);
}
