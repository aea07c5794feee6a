using System.Net.Http;
using System.Text.Json;

namespace TrayApp.Core;

/// <summary>The resolved release for this install: the app version string, the download URL,
/// the signature, and the expected zip SHA-256.</summary>
public sealed record AppReleaseInfo(string Version, string DownloadUrl, string Signature, string Sha256);
