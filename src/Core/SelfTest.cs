using TrayApp.BootSplash;

namespace TrayApp.Core;

/// <summary>
/// A small in-process check suite for Featherclip's logic - config round-tripping,
/// feather shape generation, single-instance detection, autostart, and clip file
/// organisation. Prints a PASS/FAIL line per check and a summary to the console.
/// Returns when done; the caller is expected to exit afterwards.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Runs every check even when earlier ones fail, and returns normally after printing the
    /// summary; exiting is left to the caller.
    /// </summary>
    public static void Run()
    {
        // An isolated scratch folder for Config/Startup-folder writes during the
        // run, so these checks don't touch the caller's real config or startup folder.
        string scratch = Path.Combine(Path.GetTempPath(), "FeatherclipSelfTest_" + Guid.NewGuid().ToString());
        // These overrides are set before any check runs and are never reset here, so later Config
        // and Startup-folder use in this process keeps pointing at the scratch folder, which has
        // been deleted by the end of the run.
        FeatherclipConfig.TestOverrideFolder = Path.Combine(scratch, "Config");
        AutostartManager.TestOverrideFolder = Path.Combine(scratch, "Startup");

        // Each check adds 0 or 1, so this counts failed checks rather than failed assertions:
        // three checks failing gives 3, however many asserts each one tripped.
        int failures = 0;
        failures += RunCheck("Config round-trip with real values", TestConfigRoundTrip);
        failures += RunCheck("Config falls back to defaults on missing/corrupt file", TestConfigDefaultsOnCorrupt);
        failures += RunCheck("Feather shape generates a sane pixel count and in-bounds coordinates", TestFeatherShape);
        failures += RunCheck("SingleInstance detects a second instance by name", TestSingleInstanceDetection);
        failures += RunCheck("Autostart shortcut can be created and removed", TestAutostartRoundTrip);
        failures += RunCheck("SanitizeFolderName guards reserved names, invalid characters, and length", TestSanitizeFolderName);
        failures += RunCheck("Clip enumerate/move/rename, including legacy loose files and collisions", TestClipEnumerateMoveRename);
        failures += RunCheck("Config/pins Save() survive a locked file instead of throwing", TestSaveSurvivesLockedFile);

        // Cleanup must not turn a passing run into a crash. The Clips root lies inside the
        // scratch Config folder, so the clip files written by the checks go with it.
        try { Directory.Delete(scratch, recursive: true); } catch { /* best effort */ }

        Console.WriteLine();
        Console.WriteLine(failures == 0 ? "All self-tests passed." : $"{failures} self-test(s) FAILED - see above.");
    }

    /// <summary>
    /// Any exception, including one thrown by Assert, becomes a single FAIL line. The next check
    /// still runs on whatever state this one left behind.
    /// </summary>
    private static int RunCheck(string name, Action test)
    {
        try
        {
            test();
            Console.WriteLine("[PASS] " + name);
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[FAIL] " + name + ": " + ex.Message);
            return 1;
        }
    }

    private static void TestConfigRoundTrip()
    {
        // These values are chosen to differ from the defaults, so a load that silently fell back
        // to defaults would fail the asserts below.
        FeatherclipConfig c = new()
        {
            ResolutionPreset = "720p",
            FrameRate = 60,
            QualityPreset = "High",
            BufferLengthSeconds = 180,
            SaveHotkey = "F10",
            DesktopAudioEnabled = false,
            MicEnabled = true,
            MicVolumePercent = 80,
        };
        c.Save();

        FeatherclipConfig loaded = FeatherclipConfig.LoadOrDefault();
        Assert(loaded.ResolutionPreset == "720p", "ResolutionPreset did not round-trip");
        Assert(loaded.FrameRate == 60, "FrameRate did not round-trip");
        Assert(loaded.QualityPreset == "High", "QualityPreset did not round-trip");
        Assert(loaded.BufferLengthSeconds == 180, "BufferLengthSeconds did not round-trip");
        Assert(loaded.SaveHotkey == "F10", "SaveHotkey did not round-trip");
        Assert(loaded.DesktopAudioEnabled == false, "DesktopAudioEnabled did not round-trip");
        Assert(loaded.MicEnabled == true, "MicEnabled did not round-trip");
        Assert(loaded.MicVolumePercent == 80, "MicVolumePercent did not round-trip");
    }

    /// <summary>
    /// This relies on the previous check having created the config folder, because WriteAllText
    /// does not create missing directories.
    /// </summary>
    private static void TestConfigDefaultsOnCorrupt()
    {
        // Whatever the previous check left behind - overwrite with garbage.
        File.WriteAllText(FeatherclipConfig.GetConfigPath(), "{ this is not valid json");
        FeatherclipConfig loaded = FeatherclipConfig.LoadOrDefault();
        // "Native" is taken as the default ResolutionPreset, so this passes only if the loader
        // swallows the parse error and returns defaults.
        Assert(loaded.ResolutionPreset == "Native", "Corrupt config file should fall back to defaults, not throw");
    }

    private static void TestFeatherShape()
    {
        List<int> order = FeatherShapeGenerator.GenerateRevealOrder();
        Assert(order.Count > 50, $"Expected a non-trivial feather shape, got only {order.Count} pixels");
        // The full grid, the same bounds used for col and row below.
        Assert(order.Count < FeatherShapeGenerator.GridSize * FeatherShapeGenerator.GridSize, "Feather shape should not fill the entire grid");
        foreach (int index in order)
        {
            (int col, int row) = FeatherShapeGenerator.IndexToCell(index);
            Assert(col >= 0 && col < FeatherShapeGenerator.GridSize, $"Column {col} out of bounds");
            Assert(row >= 0 && row < FeatherShapeGenerator.GridSize, $"Row {row} out of bounds");
        }

        // No duplicates.
        Assert(order.Count == order.Distinct().Count(), "Feather shape reveal order contains duplicate cells");
    }

    /// <summary>
    /// Both instances share one machine-wide mutex name. If a real Featherclip is already running,
    /// the first assert fails.
    /// </summary>
    private static void TestSingleInstanceDetection()
    {
        using SingleInstance first = new();
        Assert(first.IsFirstInstance, "First SingleInstance should report itself as the first instance");

        using SingleInstance second = new();
        Assert(!second.IsFirstInstance, "Second SingleInstance (same name) should NOT report itself as first");
    }

    private static void TestAutostartRoundTrip()
    {
        AutostartManager.Enable();
        Assert(AutostartManager.IsEnabled(), "Shortcut should exist immediately after Enable()");
        Assert(File.Exists(AutostartManager.GetShortcutPath()), "Shortcut file should exist on disk after Enable()");

        AutostartManager.Disable();
        Assert(!AutostartManager.IsEnabled(), "Shortcut should be gone immediately after Disable()");
    }

    private static void TestSanitizeFolderName()
    {
        // Reserved names get an underscore appended and keep their original case, rather than
        // being stripped.
        Assert(ClipFileOrganizer.SanitizeFolderName("con") == "con_", "Reserved device name should be guarded (case-insensitively)");
        Assert(ClipFileOrganizer.SanitizeFolderName("CON") == "CON_", "Reserved device name should be guarded");
        Assert(ClipFileOrganizer.SanitizeFolderName("LPT1") == "LPT1_", "Reserved device name LPT1 should be guarded");
        Assert(ClipFileOrganizer.SanitizeFolderName("My:Game*Name?") == "MyGameName", "Invalid path characters should be stripped");
        Assert(ClipFileOrganizer.SanitizeFolderName("") == "Unsorted", "Empty name should fall back to Unsorted");
        Assert(ClipFileOrganizer.SanitizeFolderName("   ") == "Unsorted", "Whitespace-only name should fall back to Unsorted");
        Assert(ClipFileOrganizer.SanitizeFolderName(new string('a', 100)).Length == 64,
               "Overlong name should be capped at 64 characters");

        // A folder name can't escape ClipsRoot via ".." or ".": both fall back to Unsorted.
        Assert(ClipFileOrganizer.SanitizeFolderName("..") == "Unsorted",
               "\"..\" should fall back to Unsorted, not escape ClipsRoot");
        Assert(ClipFileOrganizer.SanitizeFolderName(".") == "Unsorted", "\".\" should fall back to Unsorted");
        // Only exactly "." and ".." count as traversal tokens; any other run of dots is kept as it
        // is.
        Assert(ClipFileOrganizer.SanitizeFolderName("...") == "...",
               "Three dots is not a path-traversal token and should pass through unchanged");
    }

    /// <summary>
    /// End-to-end check of the clip enumerate/move/rename core, against files written into
    /// the Clips root under the scratch Config folder. Exercises loose legacy files in the Clips root, the
    /// filename-collision guards, and path-traversal folder names.
    /// </summary>
    private static void TestClipEnumerateMoveRename()
    {
        // The Clips root follows FeatherclipConfig.TestOverrideFolder, so it lies inside the
        // scratch folder and nothing written here outlives the run.
        string clipsRoot = ClipFileOrganizer.GetClipsRoot();
        Directory.CreateDirectory(clipsRoot);

        // A loose clip directly in ClipsRoot - should still enumerate, tagged Unsorted.
        string legacyClip = Path.Combine(clipsRoot, "legacy_clip.mp4");
        File.WriteAllText(legacyClip, "fake");
        Assert(ClipFileOrganizer.EnumerateClips(null).ToList().Any(clip => clip.FileName == "legacy_clip.mp4" && clip.FolderName == "Unsorted"),
               "A loose clip directly in ClipsRoot should surface tagged Unsorted");
        Assert(ClipFileOrganizer.EnumerateClips("Unsorted").ToList().Any(clip => clip.FileName == "legacy_clip.mp4"),
               "The Unsorted filter should include the loose clip");

        // Move it into a new folder.
        bool moved = ClipFileOrganizer.TryMoveClip(legacyClip, "TestGame", out string newPath, out string? moveError);
        Assert(moved, "Move should succeed: " + moveError);
        Assert(File.Exists(newPath), "Moved file should exist at its new path");
        Assert(!File.Exists(legacyClip), "Moved file should no longer exist at its old path");
        Assert(ClipFileOrganizer.EnumerateClips("TestGame").ToList().Any(clip => clip.FileName == "legacy_clip.mp4"),
               "The TestGame folder filter should show the moved clip");

        // Collision guard: a second clip with the same name as one already in the destination.
        string collisionSource = Path.Combine(clipsRoot, "collide.mp4");
        File.WriteAllText(collisionSource, "fake2");
        // The destination TestGame folder already exists at this point because of the move above.
        File.WriteAllText(Path.Combine(clipsRoot, "TestGame", "collide.mp4"), "already here");
        bool collided = ClipFileOrganizer.TryMoveClip(collisionSource, "TestGame", out _, out string? collisionError);
        Assert(!collided, "Move should be rejected on a filename collision");
        Assert(collisionError is not null, "Move rejection should include an error message");
        Assert(File.Exists(collisionSource), "Source file should remain untouched after a rejected move");

        // Rename.
        bool renamed = ClipFileOrganizer.TryRenameClip(newPath, "renamed_clip", out string renamedPath, out string? renameError);
        Assert(renamed, "Rename should succeed: " + renameError);
        Assert(File.Exists(renamedPath) && renamedPath.EndsWith("renamed_clip.mp4"),
               "Renamed file should exist with the new name and original extension");

        // Rename collision guard.
        string renameCollisionSource = Path.Combine(clipsRoot, "TestGame", "another.mp4");
        File.WriteAllText(renameCollisionSource, "fake3");
        // This collides with the file renamed to renamed_clip.mp4 just above, in the same TestGame
        // folder.
        bool renameCollided = ClipFileOrganizer.TryRenameClip(renameCollisionSource, "renamed_clip", out _, out string? renameCollisionError);
        Assert(!renameCollided, "Rename should be rejected on a filename collision");
        Assert(renameCollisionError is not null, "Rename rejection should include an error message");
        Assert(File.Exists(renameCollisionSource), "Source file should remain untouched after a rejected rename");

        // GetTopLevelFolders always includes the Unsorted fallback folder, plus real created folders.
        List<string> topLevelFolders = ClipFileOrganizer.GetTopLevelFolders().ToList();
        Assert(topLevelFolders.Contains("Unsorted"), "Unsorted should always be listed as a folder filter, even before anything's saved there");
        Assert(topLevelFolders.Contains("TestGame"), "A real created folder should be listed");

        // A path-traversal folder name ("..") must still land the move INSIDE ClipsRoot
        // (sanitized to Unsorted) - never escape it. Capture the ClipsRoot parent's own .mp4
        // count first and assert it's unchanged afterwards.
        string escapeParent = Path.GetFullPath(Path.Combine(clipsRoot, ".."));
        int escapeParentClipsBefore = Directory.Exists(escapeParent)
            ? Directory.EnumerateFiles(escapeParent, "*.mp4", SearchOption.TopDirectoryOnly).Count()
            : 0;

        // Moves the renamed clip again, so afterwards renamedPath no longer exists.
        bool traversalMoved = ClipFileOrganizer.TryMoveClip(renamedPath, "..", out string traversalPath, out string? traversalError);
        Assert(traversalMoved, "Move should succeed (redirected to Unsorted, not rejected): " + traversalError);

        // A trailing separator is appended so that a sibling folder whose name merely starts with
        // the Clips root name does not pass as inside it.
        string expectedClipsRootPrefix = Path.GetFullPath(clipsRoot) + Path.DirectorySeparatorChar;
        Assert(Path.GetFullPath(traversalPath).StartsWith(expectedClipsRootPrefix, StringComparison.OrdinalIgnoreCase),
               "Clip must land inside ClipsRoot, not escape via \"..\" - actual path: " + traversalPath);
        Assert(File.Exists(traversalPath), "The clip should exist at its redirected (Unsorted) path");

        int escapeParentClipsAfter = Directory.Exists(escapeParent)
            ? Directory.EnumerateFiles(escapeParent, "*.mp4", SearchOption.TopDirectoryOnly).Count()
            : 0;
        Assert(escapeParentClipsAfter == escapeParentClipsBefore,
               "No file should have landed in ClipsRoot's parent directory");
    }

    /// <summary>
    /// An exclusive file lock held by another program on the config/pins file must not
    /// make Save() throw out of its call sites.
    /// </summary>
    private static void TestSaveSurvivesLockedFile()
    {
        FeatherclipConfig config = FeatherclipConfig.LoadOrDefault();
        string configPath = FeatherclipConfig.GetConfigPath();
        Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
        config.Save();

        // FileShare.None makes the file unopenable for writing by anyone else while this stream is
        // open, so Save() must handle the resulting IOException itself.
        using (FileStream locker = new(configPath, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            try
            {
                config.Save();
            }
            catch (Exception ex)
            {
                // This wraps the exception so RunCheck's FAIL line carries the whole original
                // exception text, not just its message.
                throw new Exception($"FeatherclipConfig.Save() must not throw on a locked file, but threw: {ex}");
            }
        }

        // Same guard on the Pins store, which has its own independent Save path.
        PinsConfig pins = new();
        string pinsPath = PinsConfig.GetPath();
        Directory.CreateDirectory(Path.GetDirectoryName(pinsPath)!);
        pins.Save();

        using (FileStream locker = new(pinsPath, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            try
            {
                pins.Save();
            }
            catch (Exception ex)
            {
                throw new Exception($"PinsConfig.Save() must not throw on a locked file, but threw: {ex}");
            }
        }
    }

    private static void Assert(bool condition, string message)
    {
        if (!condition) throw new Exception(message);
    }
}
