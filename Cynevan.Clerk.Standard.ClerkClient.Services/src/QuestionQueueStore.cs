/*
 * Persists the follow-up questions a user queued while a session was busy, per session, in one
 * JSON file under the data folder, so the queues survive a restart. The view model mirrors its
 * in-memory queue here after every change and restores from LoadAll at start. Every call takes one
 * lock and reads or rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public static class QuestionQueueStore
{
    public sealed class Item
    {
        public string Id { get; set; } = "";
        public string Text { get; set; } = "";
        public string Directive { get; set; } = "";
        public string Agent { get; set; } = "build";
    }

    public sealed class Entry
    {
        /// <summary>The session's working folder when the queue was saved.</summary>
        public string Dir { get; set; } = "";
        public List<Item> Items { get; set; } = new();
    }

    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    private static string FilePath => Path.Combine(ConfigService.DataHome, "question-queue.json");

    /// <summary>Every saved queue by session id; a missing or unreadable file reads as empty.</summary>
    public static Dictionary<string, Entry> LoadAll()
    {
        lock (Gate) return Read();
    }

    /// <summary>Replaces the session's saved queue; an empty list removes it.</summary>
    public static void SaveSession(string sessionId, string dir, List<Item> items)
    {
        if (string.IsNullOrEmpty(sessionId)) return;
        lock (Gate)
        {
            var map = Read();
            if (items == null || items.Count == 0) map.Remove(sessionId);
            else map[sessionId] = new Entry { Dir = dir ?? "", Items = items };
            Write(map);
        }
    }

    public static void RemoveSession(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return;
        lock (Gate)
        {
            var map = Read();
            if (map.Remove(sessionId)) Write(map);
        }
    }

    /// <summary>Drops every saved queue (sign-out).</summary>
    public static void Clear()
    {
        lock (Gate)
        {
            try { if (File.Exists(FilePath)) File.Delete(FilePath); }
            catch (Exception ex) { LogService.Warn("[Queue] store clear failed: " + ex.Message); }
        }
    }

    private static Dictionary<string, Entry> Read() => JsonMapFile.Read<Entry>(FilePath, JsonOpts, "[Queue] store");

    private static void Write(Dictionary<string, Entry> map) => JsonMapFile.Write(FilePath, map, JsonOpts, "[Queue] store");
}
