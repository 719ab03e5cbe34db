/*
 * Keeps the chat tasks dispatched to other machines, keyed by task id, in one JSON file under the
 * data folder: the session that dispatched each task, its folder, the target machine and path,
 * the title, and the last task status already reported back to the chat. Every call takes one
 * lock and reads or rewrites the whole file, so no entry is held between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public static class ChatDispatchStore
{
    public sealed class Entry
    {
        public string TaskId { get; set; } = "";
        public string SessionId { get; set; } = "";
        public string SessionDir { get; set; } = "";
        public string Machine { get; set; } = "";
        public string WorkspacePath { get; set; } = "";
        public string Title { get; set; } = "";
        /// <summary>Unix milliseconds of the dispatch.</summary>
        public long CreatedAtUtc { get; set; }
        /// <summary>The task status last posted to the chat; null until the first report.</summary>
        public int? ReportedStatus { get; set; }
    }

    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    private static string FilePath => Path.Combine(ConfigService.DataHome, "chat-dispatch.json");

    /// <summary>All entries by task id; a missing or unreadable file reads as empty.</summary>
    public static Dictionary<string, Entry> LoadAll()
    {
        lock (Gate) return Read();
    }

    /// <summary>Adds the entry or replaces the one with the same task id; a blank id is ignored.</summary>
    public static void Upsert(Entry entry)
    {
        if (entry == null || string.IsNullOrWhiteSpace(entry.TaskId)) return;
        lock (Gate)
        {
            var map = Read();
            map[entry.TaskId] = entry;
            Write(map);
        }
    }

    /// <summary>Records the status just posted for the task; unknown ids change nothing.</summary>
    public static void MarkReported(string taskId, int status)
    {
        if (string.IsNullOrEmpty(taskId)) return;
        lock (Gate)
        {
            var map = Read();
            if (!map.TryGetValue(taskId, out var e) || e == null) return;
            e.ReportedStatus = status;
            Write(map);
        }
    }

    private static Dictionary<string, Entry> Read() => JsonMapFile.Read<Entry>(FilePath, JsonOpts, "[dispatch] store");

    private static void Write(Dictionary<string, Entry> map) => JsonMapFile.Write(FilePath, map, JsonOpts, "[dispatch] store");
}
