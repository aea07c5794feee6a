using System.Runtime.InteropServices;
using System.Text;

namespace TrayApp.Core;

/// <summary>
/// The exports of the native core (core.dll) that the managed code calls. Strings use the default
/// ANSI marshalling (UTF-8 on Linux); StringBuilder arguments are output buffers of the given
/// capacity.
/// </summary>
internal static class CoreNative
{
    private const string CoreDll = "core.dll";

    /// <summary>A pointer to the core's own version string, owned by the core.</summary>
    [DllImport(CoreDll)]
    internal static extern IntPtr Featherclip_GetAppVersion();

    /// <summary>Checks the file's detached signature and writes its lowercase-hex SHA-256;
    /// returns a <see cref="FeatherclipUpdateVerify"/> code.</summary>
    [DllImport(CoreDll)]
    internal static extern int Featherclip_VerifyUpdateArtifact(
        string? filePath, byte[] signature, int signatureLength, StringBuilder sha256Hex, int sha256HexCapacity);

    /// <summary>Verifies a licence key's signature and expiry at the given time and writes its key id.</summary>
    [DllImport(CoreDll)]
    internal static extern FeatherclipLicenseResult Featherclip_VerifyLicenseKey(
        string licenseKeyText, long nowUnixSeconds, StringBuilder keyId, int keyIdCapacity);

    [DllImport(CoreDll)]
    internal static extern bool Featherclip_GetLocalHwid(StringBuilder hwid, int hwidCapacity);

    /// <summary>Tells the core whether the app holds a valid licence.</summary>
    [DllImport(CoreDll)]
    internal static extern void Featherclip_SetLicensed(bool licensed);
}

/// <summary>Return codes of <see cref="CoreNative.Featherclip_VerifyUpdateArtifact"/>.</summary>
internal enum FeatherclipUpdateVerify
{
    Ok = 0,
    FileUnreadable,
    PlaceholderKey,
    BadArguments,
    BadSignature,
}

/// <summary>Return codes of <see cref="CoreNative.Featherclip_VerifyLicenseKey"/>.</summary>
internal enum FeatherclipLicenseResult
{
    Ok = 0,
    Malformed,
    BadSignature,
    Expired,
}
