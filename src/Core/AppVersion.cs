using System;
using System.Runtime.InteropServices;

namespace TrayApp.Core;

/// <summary>
/// Single source of truth for the app's version at runtime, read once from the native
/// core via CoreNative.Featherclip_GetAppVersion and cached for every subsequent read.
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// Returned when the core DLL is missing, doesn't export the version function, or
    /// reports no version - "treat as outdated".
    /// </summary>
    private const string UnknownVersion = "0.0.0-unknown";

    /// <summary>
    /// Lazy defaults to thread-safe initialization, so the core is queried at most once per
    /// process.
    /// </summary>
    private static readonly Lazy<string> _current = new Lazy<string>(ReadFromCore);

    public static string Current => _current.Value;

    private static string ReadFromCore()
    {
        try
        {
            IntPtr ptr = CoreNative.Featherclip_GetAppVersion();
            string? version = ptr != IntPtr.Zero ? Marshal.PtrToStringAnsi(ptr) : null;
            // Null, empty or blank results all map to UnknownVersion; otherwise surrounding
            // whitespace is trimmed.
            return string.IsNullOrWhiteSpace(version) ? UnknownVersion : version.Trim();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
                                         or BadImageFormatException)
        {
            // Core build too old/missing, or the DLL itself is gone - classify as
            // unknown/outdated rather than failing whatever is calling this.
            AppLog.Append(
                $"Couldn't read app version from core.dll ({ex.GetType().Name}) - treating as unknown/outdated.");
            return UnknownVersion;
        }
    }
}
