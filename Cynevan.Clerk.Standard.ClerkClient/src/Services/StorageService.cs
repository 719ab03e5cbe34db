/*
 * What the settings page shows and clears under "storage": the session database of the local
 * agent server (through EventLogCleaner), the client logs, the server's tool-output folder,
 * recordings and the temp folder. Sizes are measured on demand; counting rows in the database is
 * slow, so ReadDataSizesAsync does it only when asked (forceDbMeasure). Clearing a folder deletes
 * what it can and counts files held open by a running process as skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public static class StorageService
{
    /// <summary>Sizes for the storage panel; Sessions and the event figures are zero unless measured.</summary>
    public sealed class DataSizes
    {
        public EventLogStats File { get; set; } = new();
        public SessionDataStats Sessions { get; set; } = new();
        public long EventRows { get; set; }
        public long EventBytes { get; set; }
        public long TempBytes { get; set; }
    }

    public static string LogsDir => LogService.LogsDirEffective;
    public static string TempDir => ClerkServices.AppPaths.TempDir;
    public static string ToolOutputDir => Path.Combine(ConfigService.DataHome, "opencode", "tool-output");
    public static string RecordingsDir => Path.Combine(ConfigService.DataHome, "recordings");

    public static Task<DataSizes> ReadDataSizesAsync(bool forceDbMeasure = false) => Task.Run(() =>
    {
        var s = new DataSizes
        {
            File = EventLogCleaner.ReadFileStats(forceDbMeasure),
            TempBytes = DirSize(TempDir),
        };
        if (forceDbMeasure)
        {
            s.Sessions = EventLogCleaner.ReadSessionStats();
            s.EventRows = s.File.EventRows;
            s.EventBytes = s.File.EventBytes;
        }
        return s;
    });

    /// <summary>Unix milliseconds of a local date's midnight, the cutoff for "before that day".</summary>
    public static long CutoffOf(DateTime beforeLocal) =>
        new DateTimeOffset(DateTime.SpecifyKind(beforeLocal.Date, DateTimeKind.Local)).ToUnixTimeMilliseconds();

    public static Task<SessionDataStats> EstimateSessionsBeforeAsync(DateTime beforeLocal, string? currentSessionId) =>
        Task.Run(() => EventLogCleaner.EstimateSessionsBefore(CutoffOf(beforeLocal), currentSessionId));

    /// <summary>Deletes the whole event log of the server database.</summary>
    public static Task<EventLogCleanResult> ClearLogAllAsync() => Task.Run(() => EventLogCleaner.CleanBefore(long.MaxValue));

    public static Task<ClearDirResult> ClearLogsAsync() => Task.Run(() => ClearDirectory(LogsDir));
    public static Task<ClearDirResult> ClearToolOutputAsync() => Task.Run(() => ClearDirectory(ToolOutputDir));
    public static Task<ClearDirResult> ClearRecordingsAsync() => Task.Run(() => ClearDirectory(RecordingsDir));
    public static Task<ClearDirResult> ClearTempAsync() => Task.Run(() => ClearDirectory(TempDir));

    /// <summary>The storage entries of the settings page, with their current sizes.</summary>
    public static List<StorageItem> BuildItems()
    {
        StorageItem Item(string key, string label, string detail, long size, string action) =>
            new() { Key = key, Label = label, Detail = detail, Size = size, Action = action, SizeText = FormatSize(size) };
        return new List<StorageItem>
        {
            Item("sessions", "会话数据", EventLogCleaner.DbPath, EventLogCleaner.TotalBytes, "clean"),
            Item("log", "服务端事件日志", EventLogCleaner.DbPath, 0, "clear"),
            Item("logs", "客户端日志", LogsDir, DirSize(LogsDir), "clear"),
            Item("tool-output", "工具输出缓存", ToolOutputDir, DirSize(ToolOutputDir), "clear"),
            Item("recordings", "录制文件", RecordingsDir, DirSize(RecordingsDir), "clear"),
            Item("temp", "临时文件", TempDir, DirSize(TempDir), "clear"),
        };
    }

    /// <summary>Total bytes of the files under dir; 0 when it is missing or unreadable.</summary>
    public static long DirSize(string dir)
    {
        long total = 0;
        try
        {
            if (!Directory.Exists(dir)) return 0;
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                try { total += new FileInfo(f).Length; } catch { }
        }
        catch { }
        return total;
    }

    /// <summary>Deletes the files and empty subfolders under dir, keeping dir itself.</summary>
    public static ClearDirResult ClearDirectory(string dir)
    {
        var r = new ClearDirResult();
        if (!Directory.Exists(dir)) return r;
        foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            try
            {
                var len = new FileInfo(f).Length;
                File.Delete(f);
                r.Files++;
                r.Bytes += len;
            }
            catch { r.Skipped++; }
        }
        foreach (var d in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length))
            try { if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); } catch { }
        return r;
    }

    /// <summary>Bytes as text: "512 B", "1.5 KB", "12.3 MB", "1.02 GB".</summary>
    public static string FormatSize(long bytes)
    {
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024L * 1024) return (bytes / 1024.0).ToString("0.#") + " KB";
        if (bytes < 1024L * 1024 * 1024) return (bytes / 1024.0 / 1024).ToString("0.#") + " MB";
        return (bytes / 1024.0 / 1024 / 1024).ToString("0.##") + " GB";
    }
}
