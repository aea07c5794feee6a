using System;
using System.Collections.Generic;
using System.IO;

namespace TrayApp.Core;

/// <summary>
/// One diagnostic log entry - append-only, for support debugging only.
/// </summary>
public sealed record LogEntry(DateTime TimestampUtc, string Message);

/// <summary>
/// Rolling application log: an in-memory list of entries plus a daily plain-text file
/// log under the app's "logs" folder.
/// </summary>
public static class AppLog
{
    private static readonly List<LogEntry> Entries = new();
    private static readonly object Lock = new();

    /// <summary>Delete daily log files older than this many days (prunes at most once per run).</summary>
    private const int RetentionDays = 14;

    /// <summary>Daily log files are pruned once per run, before the first write.</summary>
    private static bool _prunedThisRun;

    public static event Action<LogEntry>? EntryAdded;

    /// <summary>
    /// Safe to call from any thread; only the list is locked, so subscribers and disk writes run
    /// outside the lock on the caller's thread.
    /// </summary>
    public static void Append(string message)
    {
        var entry = new LogEntry(DateTime.UtcNow, message);
        lock (Lock)
        {
            Entries.Add(entry);
            // Never capped.
        }
        // Raised before the disk write, so subscribers see the entry even if writing fails.
        EntryAdded?.Invoke(entry);
        WriteToDiskBestEffort(entry);
    }

    public static List<LogEntry> Snapshot()
    {
        lock (Lock) return new List<LogEntry>(Entries);
    }

    /// <summary>
    /// Path to the diagnostic log folder ("logs" under the app's data folder), created
    /// on demand. A plain accessor with no side effect on Entries.
    /// </summary>
    public static string GetLogsFolder()
    {
        string path = Path.Combine(FeatherclipConfig.GetFeatherclipFolder(), "logs");
        Directory.CreateDirectory(path);
        return path;
    }

    private static void WriteToDiskBestEffort(LogEntry entry)
    {
        try
        {
            // This flag is not under the lock, so concurrent first writes could both prune;
            // pruning is idempotent.
            if (!_prunedThisRun)
            {
                _prunedThisRun = true;
                PruneOldLogFiles();
            }

            // File name uses the UTC date, so the log rolls over at UTC midnight rather than local
            // midnight.
            string file = Path.Combine(
                GetLogsFolder(),
                $"featherclip_{DateTime.UtcNow:yyyy-MM-dd}.log");
            string line = $"[{entry.TimestampUtc:yyyy-MM-dd HH:mm:ss}Z] {entry.Message}{Environment.NewLine}";
            File.AppendAllText(file, line);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Deletes featherclip_yyyy-MM-dd.log files older than <see cref="RetentionDays"/>
    /// days (by date parsed from the filename; files whose name doesn't parse are kept).
    /// Swallows I/O exceptions - this is housekeeping only and must never break logging.
    /// </summary>
    private static void PruneOldLogFiles()
    {
        try
        {
            string folder = GetLogsFolder();
            // With 14 days retention on 2-digit example: a file dated 14 days before today's UTC
            // date is kept; 15 days or older is deleted.
            DateTime cutoff = DateTime.UtcNow.Date.AddDays(-RetentionDays);
            foreach (var path in Directory.EnumerateFiles(folder, "featherclip_*.log"))
            {
                string name = Path.GetFileNameWithoutExtension(path);
                const string prefix = "featherclip_";
                // A name with nothing after the prefix parses as "", which fails and keeps the
                // file.
                if (DateTime.TryParse(name.Length > prefix.Length ? name[prefix.Length..] : "",
                        out DateTime fileDate)
                    && fileDate < cutoff)
                    File.Delete(path);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
