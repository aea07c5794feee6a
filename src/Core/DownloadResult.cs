namespace TrayApp.Core;

/// <summary>
/// Result of an update-download attempt. On <see cref="DownloadOutcome.Success"/>,
/// <see cref="VerifiedFilePath"/> names the verified installer under
/// <c>%LOCALAPPDATA%\Featherclip\updates\</c> and <see cref="Sha256Hex"/> carries the lowercase
/// hex digest of those bytes (copy it for <see cref="UpdateVerifier.VerifyFile"/>).
/// </summary>
public sealed record DownloadResult(
    DownloadOutcome Outcome,
    string? VerifiedFilePath,
    string Message,
    string? Sha256Hex = null);

/// <summary>How an update download ended; only <see cref="Success"/> carries a verified file.</summary>
public enum DownloadOutcome
{
    Success,
    AlreadyInProgress,
    Cancelled,
    NetworkError,
    InvalidAppDownloadUrl,
    TooLarge,
    InsufficientDisk,
    VerificationFailed,
}
