using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TrayApp.Core;

public enum PinKind
{
    Window,
    Application,
}

/// <summary>
/// One pinned window/app, persisted to %USERPROFILE%\Documents\Featherclip\pins.json separately from
/// FeatherclipConfig's main config.json (different shape, different change cadence - a pin is toggled
/// from the tray menu at any time, not part of the Settings window's "Save" batch). Identity is the
/// strongest stable comparison the OS gives directly: HWND vs. (PID + creation-time) for a window,
/// normalized full path for an application - a *different* window behind the same HWND (user closed
/// it, OS recycled the handle) is simply not found when the pin is resolved, correctly treated as
/// "this pin no longer matches."
/// </summary>
public class PinnedItem
{
    /// <summary>
    /// Kind and Identity together form the key; the same identity string under a different kind is
    /// a separate pin.
    /// </summary>
    public PinKind Kind { get; set; }
    public string Identity { get; set; } = "";
    public string DisplayName { get; set; } = "";
}

public class PinsConfig
{
    /// <summary>
    /// Duplicates are not prevented on load; Toggle and Remove match every entry for a kind and
    /// identity.
    /// </summary>
    public List<PinnedItem> Pins { get; set; } = [];

    public static string GetPath() => Path.Combine(FeatherclipConfig.GetFeatherclipFolder(), "pins.json");

    public static PinsConfig LoadOrDefault()
    {
        string path = GetPath();
        if (!File.Exists(path))
            return new PinsConfig();
        try
        {
            // A file that reads as "null" also yields an empty pin list.
            return JsonSerializer.Deserialize<PinsConfig>(File.ReadAllText(path), JsonOptions) ?? new PinsConfig();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // An unreadable or corrupt file yields an empty list, and the next Save overwrites it.
            return new PinsConfig();
        }
    }

    public void Save()
    {
        try
        {
            string json = JsonSerializer.Serialize(this, JsonOptions);
            File.WriteAllText(GetPath(), json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Same graceful-degradation stance as FeatherclipConfig.Save(): capture keeps working with
            // this launch's in-memory pins, just won't persist across a restart - logged, same pattern.
            AppLog.Append($"Couldn't save pins: {ex.Message}");
        }
    }

    public bool IsPinned(PinKind kind, string identity) =>
        Pins.Any(p => p.Kind == kind && p.Identity == identity);

    public void Remove(PinKind kind, string identity)
    {
        // The file is written only if something was actually removed, so removing a missing pin
        // causes no disk write.
        if (Pins.RemoveAll(p => p.Kind == kind && p.Identity == identity) > 0)
            Save();
    }

    /// <summary>Toggles pin state: removes if already pinned, otherwise adds with the given display name.</summary>
    public void Toggle(PinKind kind, string identity, string displayName)
    {
        // Only the first match is removed, so if the file held duplicates a toggle leaves the
        // others in place.
        var existing = Pins.FirstOrDefault(p => p.Kind == kind && p.Identity == identity);
        if (existing != null)
            Pins.Remove(existing);
        else
            Pins.Add(new PinnedItem { Kind = kind, Identity = identity, DisplayName = displayName });
        // Every toggle saves straight away, unlike the main config's batched Save.
        Save();
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };
}
