using System;
using System.Collections.Generic;

namespace TrayApp.Core;

/// <summary>
/// Static [resolution × frame rate × quality] → estimated kbps matrix, used by Settings
/// to show a live bitrate hint as the user changes any of the three. Pure data + tiny
/// pure functions (no side effects) - the UI owns the actual "(~X kbps)" text.
///
/// The 1080p 30 FPS baseline per quality preset is scaled by resolution (pixel-count
/// ratio) and frame rate.
/// </summary>
public static class BitrateMatrix
{
    /// <summary>Base kbps at 1080p 30 FPS, per quality preset.</summary>
    private static readonly Dictionary<string, int> BaseKbps1080p30 = new()
    {
        ["Low"]    = 6000,
        ["Medium"] = 10000,
        ["High"]   = 16000
    };

    /// <summary>Pixel-count scale factor relative to 1080p (16:9 target heights).</summary>
    private static readonly Dictionary<string, double> ResolutionScale = new()
    {
        ["1080p"] = 1.0,
        ["720p"]  = 0.55,
        ["480p"]  = 0.28
    };

    /// <summary>
    /// Estimated kbps for the given resolution preset ("1080p"/"720p"/"480p"),
    /// frame rate (60 scales by 1.5, anything else by 1), and quality preset
    /// ("Low"/"Medium"/"High"). Returns null if the resolution or quality isn't a
    /// recognized value.
    /// </summary>
    public static int? EstimateKbps(string resolutionPreset, int frameRate, string qualityPreset)
    {
        // Keys are matched case-sensitively, so "medium" is not recognized and yields null.
        if (!BaseKbps1080p30.TryGetValue(qualityPreset, out int baseKbps))
            return null;
        if (!ResolutionScale.TryGetValue(resolutionPreset, out double resScale))
            return null;

        // Only exactly 60 is scaled; 24, 30 or 120 all use the 30 FPS baseline.
        double frameRateScale = frameRate == 60 ? 1.5 : 1.0;
        // Example: High 720p 60 is 16000 × 0.55 × 1.5 = 13200 kbps.
        double raw = baseKbps * resScale * frameRateScale;
        // Round to the nearest 100 kbps for a cleaner "(~X kbps)" label (e.g. 10530 → 10500).
        return (int)(Math.Round(raw / 100.0) * 100.0);
    }

    /// <summary>
    /// Target height for a resolution preset; 0 means no fixed resolution target
    /// ("Original" / "auto").
    /// </summary>
    public static int TargetHeightFor(string resolutionPreset) => resolutionPreset switch
    {
        "1080p" => 1080,
        "720p"  => 720,
        "480p"  => 480,
        _       => 0, // "Original" / "auto" — no fixed resolution target
    };

    /// <summary>
    /// Encoder bitrate (kbps) estimate for the current capture config. Unknown resolution
    /// presets are estimated as 1080p; an unknown quality preset falls back to the
    /// 1080p 30 FPS Medium baseline.
    /// </summary>
    public static int EstimateKbpsForCapture(
        string resolutionPreset, int frameRate, string qualityPreset)
    {
        // An unknown resolution is replaced by 1080p here, so only an unknown quality can make
        // EstimateKbps return null.
        int? raw = EstimateKbps(
            ResolutionScale.ContainsKey(resolutionPreset) ? resolutionPreset : "1080p",
            frameRate,
            qualityPreset);
        // Medium fallback is 10000 regardless of resolution or frame rate.
        return raw ?? BaseKbps1080p30["Medium"];
    }
}
