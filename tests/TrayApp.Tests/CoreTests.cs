/*
 * Tests for the core pieces: the self-test, settings and pins files, the log, the bitrate table,
 * save-progress weighting, clip-folder handling and the autostart shortcut. Every class here
 * except BitrateAndProgressTests derives from ConfigFolderTest, so those tests run one at a time
 * and each starts on an empty temp folder that its constructor sets as
 * FeatherclipConfig.TestOverrideFolder. BitrateAndProgressTests gets no data folder and can run
 * alongside the others.
 */
using System.Text;
using TrayApp.Core;

namespace TrayApp.Tests;

public sealed class SelfTestTests : ConfigFolderTest
{
    [Fact]
    public void Run_PassesEveryCheck()
    {
        // Console.Out is shared by the whole process, so the capture is undone in the finally even
        // if a run throws; otherwise later tests would keep writing into this StringWriter.
        TextWriter original = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        // A second run on the same machine must not trip over what the first left behind.
        try { SelfTest.Run(); SelfTest.Run(); }
        finally { Console.SetOut(original); }

        // Both checks are needed: a run that printed nothing would pass the first but fail the
        // second.
        Assert.DoesNotContain("[FAIL]", output.ToString());
        Assert.Contains("All self-tests passed.", output.ToString());
    }
}

public sealed class FeatherclipConfigTests : ConfigFolderTest
{
    [Fact]
    public void Save_ThenLoad_KeepsTheSettings()
    {
        // Save writes into the test's own folder because the base constructor set the override;
        // the device id is an arbitrary string that must come back unchanged.
        new FeatherclipConfig { RunAtLogin = true, MaxClipsFolderSizeMB = 500, DesktopAudioDeviceId = "{0.0.0}.{x}" }.Save();

        FeatherclipConfig loaded = FeatherclipConfig.LoadOrDefault();

        Assert.True(loaded.RunAtLogin);
        Assert.Equal(500, loaded.MaxClipsFolderSizeMB);
        Assert.Equal("{0.0.0}.{x}", loaded.DesktopAudioDeviceId);
    }

    /// <summary>
    /// Each row stores a single property and reads back the value after loading: FrameRate 50
    /// becomes 60 and 40 becomes 30, BufferLengthSeconds 200 becomes 180 and 90 becomes 60,
    /// MaxClipsFolderSizeMB stays within 0 to 1,000,000, and both volume percents within 0 to 200.
    /// </summary>
    [Theory]
    [InlineData("FrameRate", 50, 60)]
    [InlineData("FrameRate", 40, 30)]
    [InlineData("BufferLengthSeconds", 200, 180)]
    [InlineData("BufferLengthSeconds", 90, 60)]
    [InlineData("MaxClipsFolderSizeMB", -1, 0)]
    [InlineData("MaxClipsFolderSizeMB", 1_000_001, 1_000_000)]
    [InlineData("DesktopAudioVolumePercent", 201, 200)]
    [InlineData("MicVolumePercent", -5, 0)]
    public void Load_ClampsOutOfRangeValues(string property, int stored, int expected)
    {
        // The doubled braces are literal ones, so the row ("FrameRate", 50) writes {"FrameRate":
        // 50} and leaves every other setting to its default.
        File.WriteAllText(FeatherclipConfig.GetConfigPath(), $"{{\"{property}\": {stored}}}");

        FeatherclipConfig loaded = FeatherclipConfig.LoadOrDefault();

        // GetValue returns the int boxed, and Assert.Equal compares it with the expected value by
        // value.
        Assert.Equal(expected, typeof(FeatherclipConfig).GetProperty(property)!.GetValue(loaded));
    }

    /// <summary>
    /// A truncated document and the JSON literal null must both give the default settings instead
    /// of an exception; FrameRate 30 and SaveHotkey F9 are the defaults checked.
    /// </summary>
    [Theory]
    [InlineData("{ \"FrameRate\": ")]
    [InlineData("null")]
    public void Load_UnreadableJson_GivesDefaults(string json)
    {
        File.WriteAllText(FeatherclipConfig.GetConfigPath(), json);

        FeatherclipConfig loaded = FeatherclipConfig.LoadOrDefault();

        Assert.Equal(30, loaded.FrameRate);
        Assert.Equal("F9", loaded.SaveHotkey);
    }
}

public sealed class PinsConfigTests : ConfigFolderTest
{
    [Fact]
    public void Toggle_AddsAndSaves_ThenRemoves_KeepingKindsApart()
    {
        // The same path is pinned under two kinds and counts as two pins. Toggle is expected to
        // save by itself, which the fresh LoadOrDefault below confirms.
        var pins = new PinsConfig();
        pins.Toggle(PinKind.Application, @"C:\Games\game.exe", "Game");
        pins.Toggle(PinKind.Window, @"C:\Games\game.exe", "Game window");

        PinsConfig reloaded = PinsConfig.LoadOrDefault();
        Assert.True(reloaded.IsPinned(PinKind.Application, @"C:\Games\game.exe"));
        Assert.True(reloaded.IsPinned(PinKind.Window, @"C:\Games\game.exe"));

        // A second Toggle on an existing pin removes it, and Remove drops the other one; the list
        // is empty only if both changes were saved.
        reloaded.Toggle(PinKind.Application, @"C:\Games\game.exe", "Game");
        reloaded.Remove(PinKind.Window, @"C:\Games\game.exe");
        Assert.Empty(PinsConfig.LoadOrDefault().Pins);
    }

    [Fact]
    public void Load_CorruptFile_GivesNoPins()
    {
        // The text is not valid JSON, so loading must fall back to an empty pin list without
        // throwing.
        File.WriteAllText(PinsConfig.GetPath(), "[[[");

        Assert.Empty(PinsConfig.LoadOrDefault().Pins);
    }
}

public sealed class AppLogTests : ConfigFolderTest
{
    [Fact]
    public void Append_RaisesEntryAdded_AndWritesTheDaysFile()
    {
        // EntryAdded is static and other code may log at the same moment, so the GUID in the
        // message lets the handler ignore every other entry.
        string message = "test entry " + Guid.NewGuid();
        LogEntry? raised = null;
        Action<LogEntry> handler = entry => { if (entry.Message == message) raised = entry; };
        AppLog.EntryAdded += handler;
        try { AppLog.Append(message); }
        finally { AppLog.EntryAdded -= handler; }

        Assert.NotNull(raised);
        // The day's file is named from the UTC date, and the line is expected to hold a timestamp
        // ending in Z, then "] ", then the message.
        string file = Path.Combine(Folder, "logs", $"featherclip_{DateTime.UtcNow:yyyy-MM-dd}.log");
        Assert.Contains("Z] " + message, File.ReadAllText(file));
    }
}

public class BitrateAndProgressTests
{
    /// <summary>
    /// A lowercase "medium" and the "Native" resolution both give null, so quality names are
    /// matched case-sensitively and Native has no entry in the table.
    /// </summary>
    [Theory]
    [InlineData("720p", 60, "High", 13200)]
    [InlineData("1080p", 30, "Medium", 10000)]
    [InlineData("480p", 60, "Low", 2500)]
    [InlineData("1080p", 30, "medium", null)]
    [InlineData("Native", 30, "High", null)]
    public void EstimateKbps_FollowsTheMatrix(string resolution, int frameRate, string quality, int? expected)
    {
        Assert.Equal(expected, BitrateMatrix.EstimateKbps(resolution, frameRate, quality));
    }

    /// <summary>
    /// Where EstimateKbps would give null, the capture variant still returns a number: 24000 for
    /// Native at 60 fps High, and 10000 for the unknown quality Ultra at 720p 60 fps.
    /// </summary>
    [Theory]
    [InlineData("Native", 60, "High", 24000)]
    [InlineData("720p", 60, "Ultra", 10000)]
    public void EstimateKbpsForCapture_FallsBackFor_UnknownPresets(string resolution, int frameRate, string quality, int expected)
    {
        Assert.Equal(expected, BitrateMatrix.EstimateKbpsForCapture(resolution, frameRate, quality));
    }

    /// <summary>
    /// Encoding 30 of 60 frames reports 55 percent overall; a total of 0 gives 15 rather than a
    /// division by zero. Preparing and Finalizing report fixed points, 5 and 98, with text labels
    /// in place of a percent.
    /// </summary>
    [Theory]
    [InlineData(SaveStage.EncodingVideo, 30, 60, 55, "Encoding 55%")]
    [InlineData(SaveStage.EncodingVideo, 5, 0, 15, "Encoding 15%")]
    [InlineData(SaveStage.Preparing, 0, 0, 5, "Preparing...")]
    [InlineData(SaveStage.Finalizing, 0, 0, 98, "Finalizing...")]
    public void SaveProgress_WeightsTheStages(SaveStage stage, int current, int total, int percent, string label)
    {
        var progress = new SaveProgress(true, stage, current, total);

        Assert.Equal(percent, progress.WeightedPercent);
        Assert.Equal(label, progress.StatusLabel);
    }
}

public sealed class ClipFileOrganizerTests : ConfigFolderTest
{
    /// <summary>
    /// Characters Windows forbids in names and control characters are removed and outer spaces
    /// trimmed. Reserved device names get a trailing underscore in any letter case, but COM10 is
    /// left alone. A name with nothing left becomes Unsorted.
    /// </summary>
    [Theory]
    [InlineData("a<b>c\"d/e\\f|g", "abcdefg")]
    [InlineData("tab\there\u0001", "tabhere")]
    [InlineData("  Fortnite  ", "Fortnite")]
    [InlineData("com9", "com9_")]
    [InlineData("COM10", "COM10")]
    [InlineData("Nul", "Nul_")]
    [InlineData("/\\", "Unsorted")]
    public void SanitizeFolderName_AppliesTheWindowsNameRules(string name, string expected)
    {
        Assert.Equal(expected, ClipFileOrganizer.SanitizeFolderName(name));
    }

    [Fact]
    public void EnumerateClips_TagsEachClipWithItsSpace_AndSkipsOtherFiles()
    {
        // A loose clip at the root, one clip in each of two folders, and a non-video file. The
        // expected lists show that root-level clips are reported under Unsorted and that the .txt
        // file is skipped.
        string root = ClipFileOrganizer.GetClipsRoot();
        Directory.CreateDirectory(Path.Combine(root, "Unsorted"));
        Directory.CreateDirectory(Path.Combine(root, "Racing"));
        File.WriteAllText(Path.Combine(root, "loose.mp4"), "");
        File.WriteAllText(Path.Combine(root, "Unsorted", "kept.mp4"), "");
        File.WriteAllText(Path.Combine(root, "Racing", "lap.mp4"), "");
        File.WriteAllText(Path.Combine(root, "Racing", "notes.txt"), "");

        Assert.Equal(["Racing:lap.mp4", "Unsorted:kept.mp4", "Unsorted:loose.mp4"],
            ClipFileOrganizer.EnumerateClips(null).Select(c => c.FolderName + ":" + c.FileName).Order());
        // Filtering by Unsorted must also pick up the loose clip from the root.
        Assert.Equal(["kept.mp4", "loose.mp4"],
            ClipFileOrganizer.EnumerateClips("Unsorted").Select(c => c.FileName).Order());
        Assert.Equal(["Racing", "Unsorted"], ClipFileOrganizer.GetTopLevelFolders().Order());
    }

    [Fact]
    public void TryMoveClip_MissingSource_ComesBackAsAnError()
    {
        // The source was never created, so the move must fail through its return value and a
        // non-empty error message instead of throwing.
        bool moved = ClipFileOrganizer.TryMoveClip(Path.Combine(Folder, "gone.mp4"), "Racing", out _, out string? error);

        Assert.False(moved);
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Fact]
    public void TryRenameClip_SanitizesTheName_InTheSameFolder()
    {
        string clip = Path.Combine(ClipFileOrganizer.GetClipsRoot(), "clip.mp4");
        File.WriteAllText(clip, "");

        // "../best?" loses its slash and question mark but keeps its dots, and .mp4 is kept. The
        // result stays in the clips root rather than climbing to its parent.
        Assert.True(ClipFileOrganizer.TryRenameClip(clip, "../best?", out string newPath, out _));
        Assert.Equal(Path.Combine(ClipFileOrganizer.GetClipsRoot(), "..best.mp4"), newPath);
    }
}

public sealed class AutostartManagerTests : ConfigFolderTest
{
    [Fact]
    public void Enable_WritesAShellLink_WhoseLinkInfoHoldsTheRunningApp()
    {
        // The startup folder is redirected into the temp folder, so Enable writes no shortcut into
        // the real user's Startup folder.
        AutostartManager.TestOverrideFolder = Path.Combine(Folder, "Startup");
        AutostartManager.Enable();

        byte[] link = File.ReadAllBytes(AutostartManager.GetShortcutPath());
        // A shell link header is 0x4C bytes. The test reads LinkInfo directly after it, so it
        // relies on Enable writing no target ID list. LocalBasePathOffset sits 16 bytes into
        // LinkInfo, and the path it points to is a zero-terminated single-byte string.
        const int LinkInfoStart = 0x4C;
        int localBasePath = LinkInfoStart + BitConverter.ToInt32(link, LinkInfoStart + 16);
        Assert.Equal(0x4C, BitConverter.ToInt32(link, 0));
        Assert.Equal(Environment.ProcessPath, Encoding.Latin1.GetString(link, localBasePath, Array.IndexOf(link, (byte)0, localBasePath) - localBasePath));
    }
}
