using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TrayApp.Core;

/// <summary>
/// Managed facade over the detached-signature verifier exported by core.dll.
/// Verifies a downloaded update artifact against the publisher's 64-byte signature, and reports
/// the file's lowercase-hex SHA-256 so the app can surface "here's the SHA-256 you just downloaded."
///
/// Non-blocking by design: a missing core.dll, a placeholder/unset key, an unreadable file, or a
/// bad signature all yield a normal <see cref="UpdateVerifyOutcome"/>, never an exception
/// escaping to the caller.
/// </summary>
public static class UpdateVerifier
{
    /// <summary>
    /// Verify <paramref name="filePath"/> against the Base64 <paramref name="signatureBase64"/>,
    /// and (when <paramref name="recordedSha256Hex"/> is supplied) check the file hashes to that value.
    /// </summary>
    public static UpdateVerifyOutcome VerifyFile(
        string? filePath,
        string? signatureBase64,
        string? recordedSha256Hex)
    {
        return VerifyFile(filePath, signatureBase64, recordedSha256Hex, out _);
    }

    /// <summary>
    /// Like <see cref="VerifyFile(string?, string?, string?)"/> but also returns the freshly
    /// computed lowercase-hex SHA-256 of the file via <paramref name="actualSha256Hex"/> (null on
    /// failure). The caller compares this to what the publisher recorded and/or shows it to the user.
    /// </summary>
    public static UpdateVerifyOutcome VerifyFile(
        string? filePath,
        string? signatureBase64,
        string? recordedSha256Hex,
        out string? actualSha256Hex)
    {
        actualSha256Hex = null;

        // Decode the Base64 signature defensively: anything that isn't exactly 64 raw bytes is a
        // bad-arguments error, not a C++ null-pointer assert.
        byte[] sig;
        try
        {
            // A null signature becomes an empty string, which decodes to zero bytes and fails the
            // length check below.
            sig = Convert.FromBase64String(signatureBase64 ?? "");
        }
        catch (FormatException)
        {
            return UpdateVerifyOutcome.BadSignatureEncoding;
        }

        // 64 raw bytes correspond to 88 Base64 characters, including "==" padding.
        if (sig.Length != 64)
            return UpdateVerifyOutcome.BadSignatureEncoding;

        // A SHA-256 digest is 32 bytes, which is 64 hex characters. Capacity 65 leaves one slot
        // for a terminator.
        var sb = new StringBuilder(65);
        int rc;
        try
        {
            rc = CoreNative.Featherclip_VerifyUpdateArtifact(filePath, sig, sig.Length, sb, sb.Capacity);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            AppLog.Append($"Update verify: couldn't call core.dll ({ex.GetType().Name}).");
            return UpdateVerifyOutcome.InternalError;
        }

        switch ((FeatherclipUpdateVerify)rc)
        {
            case FeatherclipUpdateVerify.FileUnreadable:
                return UpdateVerifyOutcome.FileUnreadable;
            case FeatherclipUpdateVerify.PlaceholderKey:
                AppLog.Append("Update verify: baked update key is still the placeholder - refusing (fail closed).");
                return UpdateVerifyOutcome.PlaceholderKey;
            case FeatherclipUpdateVerify.BadArguments:
                return UpdateVerifyOutcome.BadSignatureEncoding;
            case FeatherclipUpdateVerify.BadSignature:
                return UpdateVerifyOutcome.BadSignature;
            case FeatherclipUpdateVerify.Ok:
                break;
            default:
                // Unrecognised native codes are treated as a bad signature, so an unknown result
                // never counts as success.
                return UpdateVerifyOutcome.BadSignature;
        }

        var digestWritten = sb.ToString();
        // The hash is compared only after the signature passes and only when a recorded value is
        // supplied. The recorded value is trimmed and compared ignoring case.
        if (!string.IsNullOrWhiteSpace(recordedSha256Hex) &&
            !string.Equals(digestWritten, recordedSha256Hex.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            AppLog.Append(
                $"Update verify: signature OK but recorded sha256 mismatch " +
                $"(recorded '{recordedSha256Hex.Trim()}', actual '{digestWritten}').");
            return UpdateVerifyOutcome.Sha256Mismatch;
        }

        // Set only on Verified. Every other return leaves actualSha256Hex null.
        actualSha256Hex = digestWritten;
        return UpdateVerifyOutcome.Verified;
    }
}

/// <summary>Result of <see cref="UpdateVerifier.VerifyFile(string?, string?, string?)"/>; only
/// <see cref="Verified"/> means the file may be used.</summary>
public enum UpdateVerifyOutcome
{
    Verified,
    BadSignatureEncoding,
    FileUnreadable,
    PlaceholderKey,
    BadSignature,
    Sha256Mismatch,
    InternalError,
}
