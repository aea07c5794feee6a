using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TrayApp.Core;

/// <summary>
/// All user settings, persisted to %USERPROFILE%\Documents\Featherclip\config.json as an explicit
/// schema (rather than serializing a plain settings object) so the file is legible to a user
/// hand-editing it if they ever need to. Audio device IDs are stored as their IMMDevice endpoint
/// strings (from IMMDevice::GetId), not friendly device names, since the name is just the raw
/// adapter's card name (e.g. "Realtek(R) Audio", "NVIDIA High Definition Audio") - every PC in a
/// shop shares those same names even when it's genuinely a different physical adapter, so names
/// alone can't uniquely identify one. An empty/absent device ID means "use the system default".
/// </summary>
public class FeatherclipConfig
{
    /// <summary>
    /// Overrides the real %USERPROFILE%\Documents\Featherclip folder. Test-only, tests and the
    /// self-test set this so they don't write to the real, shared config file for the WPF app
    /// (cross-process state that would otherwise clash when tests run in the same assembly, which
    /// xunit serializes only per-collection).
    /// </summary>
    internal static string? TestOverrideFolder;

    /// <summary>
    /// Every path getter goes through here, so the folder and its Clips subfolder exist before any
    /// read or write.
    /// </summary>
    public static string GetFeatherclipFolder()
    {
        // A non-null test override takes precedence over the Documents folder.
        string folder = TestOverrideFolder
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Featherclip");
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(Path.Combine(folder, "Clips"));
        return folder;
    }

    public static string GetConfigPath() => Path.Combine(GetFeatherclipFolder(), "config.json");

    public static FeatherclipConfig LoadOrDefault()
    {
        string path = GetConfigPath();
        // A missing file means a first run: defaults are returned and nothing is written yet.
        if (!File.Exists(path))
            return new FeatherclipConfig();
        try
        {
            // A JSON "null" deserializes to null, which also falls back to defaults.
            var config = JsonSerializer.Deserialize<FeatherclipConfig>(File.ReadAllText(path), JsonOptions) ?? new FeatherclipConfig();
            // Only a successfully parsed file is clamped; defaults already lie within range.
            config.ClampToSafeRanges();
            return config;
        }
        catch (JsonException)
        {
            // Only malformed JSON is caught here; an IO or access error while reading still
            // propagates to the caller.
            return new FeatherclipConfig();
        }
    }

    /// <summary>
    /// Bounds-checks values that a JSON edit (or a typo) could push outside what the UI can even
    /// produce: FrameRate is a toggle (30/60), BufferLengthSeconds comes from a fixed list of
    /// presets, volumes are 0-200. Out-of-range values silently revert to a default/clamped value
    /// rather than being left to cause a degenerate capture.
    /// </summary>
    private void ClampToSafeRanges()
    {
        // 45 is the midpoint, so 50 becomes 60 and 40 becomes 30.
        if (FrameRate != 30 && FrameRate != 60)
            FrameRate = FrameRate > 45 ? 60 : 30;

        int[] bufferPresets = [60, 120, 180, 240, 300];
        // The nearest preset wins, for example 200 becomes 180. A tie keeps the earlier, shorter
        // preset, because only a strictly smaller distance replaces it.
        if (Array.IndexOf(bufferPresets, BufferLengthSeconds) < 0)
        {
            int closest = bufferPresets[0];
            // The subtraction is done as long, so int.MinValue or int.MaxValue can't overflow
            // Math.Abs.
            long closestDistance = Math.Abs((long)BufferLengthSeconds - closest);
            foreach (int preset in bufferPresets)
            {
                long distance = Math.Abs((long)BufferLengthSeconds - preset);
                if (distance < closestDistance)
                {
                    closest = preset;
                    closestDistance = distance;
                }
            }
            BufferLengthSeconds = closest;
        }

        // 0 is the default and is kept as-is, so a value of 0 passes through unchanged.
        if (MaxClipsFolderSizeMB < 0)
            MaxClipsFolderSizeMB = 0;
        else if (MaxClipsFolderSizeMB > 1_000_000)
            MaxClipsFolderSizeMB = 1_000_000;  // 1 TB ceiling, intentionally very generous.

        DesktopAudioVolumePercent = Math.Clamp(DesktopAudioVolumePercent, 0, 200);
        MicVolumePercent = Math.Clamp(MicVolumePercent, 0, 200);
    }

    public void Save()
    {
        try
        {
            // Serializing the whole object writes every property, nulls included, so absent device
            // IDs appear as null.
            string json = JsonSerializer.Serialize(this, JsonOptions);
            File.WriteAllText(GetConfigPath(), json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Can't persist settings this launch (read-only Documents, antivirus lock, etc.) -
            // keep going with the in-memory config rather than blocking the app over it. Logged
            // so this doesn't stay silently lost.
            AppLog.Append($"Couldn't save settings: {ex.Message}");
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>
    /// Serialized alongside the settings so readers can recognise the file's layout.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    /// <summary>"Native", "1080p", "720p", or "480p". Native = whatever the captured monitor actually is.</summary>
    public string ResolutionPreset { get; set; } = "Native";
    public int FrameRate { get; set; } = 30;
    /// <summary>"Low", "Medium", or "High" - mapped to a concrete bitrate/preset inside the native capture pipeline.</summary>
    public string QualityPreset { get; set; } = "Medium";
    public int BufferLengthSeconds { get; set; } = 60;
    public string SaveHotkey { get; set; } = "F9";
    /// <summary>
    /// Draws a ~1px border around whatever the capture is actually recording (the unified "Full
    /// Screen" region or the picked window) so it's obvious what the buffer will save. A missed
    /// recording can never be recovered, so defaulting this on - at the cost of a few lingering
    /// pixels on screen, which <c>WDA_EXCLUDEFROMCAPTURE</c> keeps out of the recording itself, and
    /// which the Settings <i>Preview</i> button can show immediately instead of only blanking during
    /// a real recording shortly after launch. Disable it if the permanent border just bothers you.
    /// </summary>
    public bool ShowCaptureBorder { get; set; } = true;

    public bool DesktopAudioEnabled { get; set; } = true;
    public string? DesktopAudioDeviceId { get; set; }
    public int DesktopAudioVolumePercent { get; set; } = 100;
    public bool MicEnabled { get; set; }
    public string? MicDeviceId { get; set; }
    public int MicVolumePercent { get; set; } = 100;
    public bool RunAtLogin { get; set; }
    /// <summary>
    /// Clamped into the range 0 to 1,000,000 by ClampToSafeRanges.
    /// </summary>
    public int MaxClipsFolderSizeMB { get; set; }
}
