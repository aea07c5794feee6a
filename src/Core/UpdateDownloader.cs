using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace TrayApp.Core;

/// <summary>
/// Fetches the versioned installer into <c>%LOCALAPPDATA%\Featherclip\updates\</c>
/// (temp file, cap + disk checks, progress), then verifies it with core.dll before returning.
/// The application directory is never written.
/// </summary>
public sealed class UpdateDownloader
{
    /// <summary>Absolute cap on downloaded bytes (200 MiB).</summary>
    private const long MaxArtifactBytes = 200L * 1024 * 1024;

    /// <summary>Extra free space required beyond the artifact size (100 MiB).</summary>
    private const long DiskHeadroomBytes = 100L * 1024 * 1024;

    private const int MaxAttempts = 3;

    private sealed class DownloadTooLargeException : Exception { }
    private sealed class InsufficientDiskException : Exception
    {
        public InsufficientDiskException(string message) : base(message) { }
    }

    private sealed class InsecureRedirectException : Exception { }

    // SocketsHttpHandler honours the standard HTTPS_PROXY / HTTP_PROXY / NO_PROXY environment
    // variables by default (UseProxy stays on) -- corporate-proxy support is automatic.
    private static readonly HttpClient Http = CreateClient();

    /// <summary>Give up if no bytes arrive within this window (~30 s at least per read).</summary>
    private static readonly TimeSpan ReadStallTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Shared by every UpdateDownloader instance, so only one download runs per process: 0 means
    /// idle and 1 means a download is running.
    /// </summary>
    private static int _inFlight;

    /// <summary>Optional progress callback: (bytesReceived, totalBytesOrNull).</summary>
    public event Action<long, long?>? Progress;

    private static HttpClient CreateClient()
    {
        // Auto-follow redirects (cap 5) so a moved/CDN-fronted asset behind an https page still
        // works; the post-response scheme check below still rejects a downgrade to plain http.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5,
        };
        var client = new HttpClient(handler);
        // No overall client timeout (large file over a slow link); per-read stalls instead.
        client.Timeout = Timeout.InfiniteTimeSpan;
        return client;
    }

    /// <summary>
    /// Download an app installer into <c>%LOCALAPPDATA%\Featherclip\updates\</c>, verify it with
    /// <see cref="UpdateVerifier"/>, then delete the file only on verification failure/cancel.
    /// Returns <see cref="DownloadOutcome.Success"/> with the verified path on success.
    /// </summary>
    public async Task<DownloadResult> DownloadAndVerifyAsync(AppReleaseInfo app, CancellationToken ct = default)
    {
        // Atomically claims the slot. A second caller gets AlreadyInProgress and never touches the
        // .partdownload file the first caller is writing.
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0)
        {
            return new DownloadResult(DownloadOutcome.AlreadyInProgress, null,
                "An update download is already in progress.");
        }

        try
        {
            return await RunAsync(app, ct);
        }
        finally
        {
            // Released in finally so an exception escaping RunAsync cannot leave the slot stuck at
            // 1 and block all later downloads.
            Interlocked.Exchange(ref _inFlight, 0);
        }
    }

    private async Task<DownloadResult> RunAsync(AppReleaseInfo app, CancellationToken ct)
    {
        Directory.CreateDirectory(UpdatePaths.UpdatesDirectory);

        // Taking the stem from the hash keeps a new release from resuming into an older release's
        // partial file. For example, Sha256 "AB12CD34EF567890..." gives "app-ab12cd34ef567890".
        var safeName = SafeStem(app);
        var dest = Path.Combine(UpdatePaths.UpdatesDirectory, safeName + ".msi");
        var part = Path.Combine(UpdatePaths.UpdatesDirectory, safeName + ".partdownload");

        // Relative or unparseable URLs are rejected before any request is made.
        if (!Uri.TryCreate(app.DownloadUrl, UriKind.Absolute, out Uri? uri))
        {
            return new DownloadResult(DownloadOutcome.NetworkError, null, "Invalid app download URL.");
        }

        // Plain http is accepted only for a loopback host. Every other host must use https.
        if (!IsAllowedScheme(uri))
        {
            return new DownloadResult(DownloadOutcome.InvalidAppDownloadUrl, null,
                "Only https app download URLs are allowed.");
        }

        // Each attempt resumes from whatever the .partdownload file already holds, so a retry
        // continues the download instead of starting over.
        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            if (ct.IsCancellationRequested)
            {
                TryDelete(part);
                return new DownloadResult(DownloadOutcome.Cancelled, null, "Update download cancelled.");
            }

            try
            {
                await DownloadToPartAsync(uri, part, ct);
            }
            catch (Exception ex) when (ex is TimeoutException or OperationCanceledException && !ct.IsCancellationRequested)
            {
                // A read stalled (ReadWithStallTimeoutAsync's TimeoutException) or a request timed
                // out, but the caller didn't cancel -> treat as retry.
                if (attempt == MaxAttempts)
                {
                    TryDelete(part);
                    return new DownloadResult(DownloadOutcome.NetworkError, null, "Download stalled.");
                }
                continue;
            }
            catch (OperationCanceledException)
            {
                TryDelete(part);
                return new DownloadResult(DownloadOutcome.Cancelled, null, "Update download cancelled.");
            }
            catch (DownloadTooLargeException)
            {
                TryDelete(part);
                return new DownloadResult(DownloadOutcome.TooLarge, null,
                    $"Download exceeds the {MaxArtifactBytes / (1024 * 1024)} MB limit.");
            }
            catch (InsufficientDiskException disk)
            {
                TryDelete(part);
                return new DownloadResult(DownloadOutcome.InsufficientDisk, null, disk.Message);
            }
            catch (HttpRequestException httpEx) when (httpEx.Source == "System.Net.Security" || httpEx.StatusCode == null)
            {
                // TLS/DNS/transport failure -- retry unless it's the last attempt.
                if (attempt == MaxAttempts)
                {
                    TryDelete(part);
                    return new DownloadResult(DownloadOutcome.NetworkError, null,
                        "Could not download the update: " + httpEx.Message);
                }
                continue;
            }
            catch (HttpRequestException httpEx)
            {
                // An error status such as 404 or 500: retrying would get the same answer.
                TryDelete(part);
                return new DownloadResult(DownloadOutcome.NetworkError, null,
                    "Could not download the update: " + httpEx.Message);
            }
            catch (InsecureRedirectException)
            {
                TryDelete(part);
                return new DownloadResult(DownloadOutcome.InvalidAppDownloadUrl, null,
                    "Only https app download URLs are allowed.");
            }

            // A cancel that arrives after the last read must not lead to promoting and verifying
            // the file.
            if (ct.IsCancellationRequested)
            {
                TryDelete(part);
                return new DownloadResult(DownloadOutcome.Cancelled, null, "Update download cancelled.");
            }

            // Promote the .part download to the final filename the installer launch will use.
            try
            {
                // File.Move without overwrite throws when the target exists, so an earlier file
                // with the same stem is removed first.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(part, dest);
            }
            catch (Exception e)
            {
                TryDelete(part);
                return new DownloadResult(DownloadOutcome.NetworkError, null, "Could not finalize the download: " + e.Message);
            }

            // Verify the bytes core.dll will launch: signature + recorded sha256 if present.
            var verified = UpdateVerifier.VerifyFile(dest, app.Signature, app.Sha256, out string? actualSha256Hex);
            // Every non-Verified outcome deletes dest, so a rejected installer never stays under
            // the final name.
            switch (verified)
            {
                case UpdateVerifyOutcome.Verified:
                    return new DownloadResult(DownloadOutcome.Success, dest,
                        "Installer downloaded and verified.", actualSha256Hex);
                case UpdateVerifyOutcome.Sha256Mismatch:
                    TryDelete(dest);
                    return new DownloadResult(DownloadOutcome.VerificationFailed, null,
                        "The downloaded installer didn't match its recorded SHA-256.");
                default:
                    TryDelete(dest);
                    return new DownloadResult(DownloadOutcome.VerificationFailed, null,
                        verified is UpdateVerifyOutcome.PlaceholderKey or UpdateVerifyOutcome.InternalError
                            ? "The update's signature couldn't be verified."
                            : "The downloaded installer did not match the published signature.");
            }
        }

        return new DownloadResult(DownloadOutcome.NetworkError, null, "Could not download the update.");
    }

    /// <summary>
    /// Resume-capable download: if <paramref name="partPath"/> already has bytes, asks for
    /// <c>Range: bytes=N-</c> and appends on <c>206 Partial Content</c>; if the server returns
    /// <c>200 OK</c> (no range / whole file replaced), restarts from byte 0.
    /// </summary>
    private async Task DownloadToPartAsync(Uri uri, string partPath, CancellationToken ct)
    {
        // The length of the partial file decides whether this request resumes or starts fresh.
        long existing = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (existing > 0)
        {
            // Sends "Range: bytes=N-", which asks for everything from offset N. For example,
            // 5,000,000 bytes on disk gives bytes=5000000-.
            request.Headers.Range = new RangeHeaderValue(existing, null);
        }

        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);

        // After automatic redirects, RequestUri is the last hop. It is checked before any body
        // bytes are read.
        Uri? finalUri = response.RequestMessage?.RequestUri;
        if (finalUri != null && !IsAllowedScheme(finalUri))
        {
            throw new InsecureRedirectException();
        }

        bool append;
        long total;
        if (response.StatusCode == HttpStatusCode.PartialContent)
        {
            append = true;
            // Content-Range's length is the size of the whole file, not the remaining part, so the
            // cap and disk checks see the full size. The value is -1 when the server does not
            // state it.
            total = response.Content.Headers.ContentRange?.Length ?? -1;
        }
        else if (response.StatusCode == HttpStatusCode.OK)
        {
            // No range honoured, or full file (HEAD-less restart). Restart at 0.
            append = false;
            // Reset so that the byte count starts at 0 to match FileMode.Create, which truncates
            // the stale partial file.
            existing = 0;
            total = response.Content.Headers.ContentLength ?? -1;
        }
        else if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // .part already has everything (or is wrong) - nothing new to fetch.
            return;
        }
        else
        {
            response.EnsureSuccessStatusCode();
            return;
        }

        // When the size is unknown the up-front checks are skipped. The per-chunk check in the
        // read loop still enforces the cap.
        if (total >= 0)
        {
            if (total > MaxArtifactBytes) throw new DownloadTooLargeException();
            // On a resume this asks for room for the full size even though part of it is already
            // on disk, so the check errs on the high side.
            EnsureDisk(partPath, total);
        }

        await using var src = await response.Content.ReadAsStreamAsync(ct);
        await using var dst = new FileStream(partPath,
            append ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.None);

        var buffer = new byte[81920];
        // Starts at the resumed offset so that progress and the cap both count the whole file.
        long received = existing;
        while (true)
        {
            int n = await ReadWithStallTimeoutAsync(src, buffer, ct);
            if (n == 0) break;
            await dst.WriteAsync(buffer.AsMemory(0, n), ct);
            received += n;
            // Checked after the write, so the file can exceed the cap by at most one buffer before
            // the caller deletes it.
            if (received > MaxArtifactBytes) throw new DownloadTooLargeException();
            Progress?.Invoke(received, total < 0 ? null : total);
        }
    }

    /// <summary>One <c>ReadAsync</c> with a per-read stall timeout.</summary>
    private static async Task<int> ReadWithStallTimeoutAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        // A fresh linked source is created for each read, so the 30 s window restarts with every
        // chunk. It also fires when the caller cancels.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(ReadStallTimeout);
        try
        {
            return await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), timeoutCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the stall timer is converted here. The caller's own cancellation still surfaces
            // as OperationCanceledException.
            throw new TimeoutException("The download stalled.");
        }
    }

    private static bool IsAllowedScheme(Uri uri)
    {
        return uri.Scheme == Uri.UriSchemeHttps
            || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
    }

    private static void EnsureDisk(string path, long total)
    {
        try
        {
            // Resolves the drive root, for example "C:\" for a path under %LOCALAPPDATA%.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root)) return;
            var drive = new DriveInfo(root);
            // For example, a 150 MiB artifact needs at least 250 MiB free.
            if (drive.AvailableFreeSpace < total + DiskHeadroomBytes)
            {
                throw new InsufficientDiskException(
                    $"Not enough free disk space for the update (about {total / (1024 * 1024)} MB needed).");
            }
        }
        catch (Exception e) when (e is not InsufficientDiskException)
        {
            // Best-effort check; per-chunk writes will surface IOException if disk fills later.
        }
    }

    /// <summary>Stable per-release file stem derived from the artifact signature/hash.</summary>
    private static string SafeStem(AppReleaseInfo app)
    {
        if (!string.IsNullOrWhiteSpace(app.Sha256))
        {
            var hex = new string(app.Sha256.Where(Uri.IsHexDigit).ToArray());
            if (hex.Length >= 16) return "app-" + hex[..16].ToLowerInvariant();
        }
        // Fallback when no usable hash is present. Only letters, digits, '-', '.' and '_' survive,
        // so path separators cannot leave the updates directory. "1.4/0" becomes "1.40", and an
        // empty result becomes "app-unknown".
        var safe = new string((app.Version ?? "").Where(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_').ToArray());
        return "app-" + (safe.Length == 0 ? "unknown" : safe);
    }

    private static void TryDelete(string path)
    {
        // Failures are swallowed because this runs on paths that are already returning a result,
        // and a delete error must not replace that result.
        try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
    }
}

/// <summary>Where update downloads live: <c>%LOCALAPPDATA%\Featherclip\updates</c>, outside the
/// install directory.</summary>
public static class UpdatePaths
{
    public static string UpdatesDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Featherclip", "updates");
}
