/*
 * Keeps the concierge's overlay messages per assistant session in one JSON file under the data
 * folder: Add records one, GetForSession lists a session's messages oldest first for its panel,
 * GetUnsyncedForSession and MarkSynced let the history upload carry each message once. Every call
 * takes one lock and reads or rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public static class ConciergeOverlayStore
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private static string FilePath => Path.Combine(ConfigService.DataHome, "concierge-overlay.json");

    /// <summary>Records a message for the session and returns it; tsOverride replaces the current time.</summary>
    public static ConciergeOverlayMessage Add(string sessionId, string role, string text, string kind, long? tsOverride = null)
    {
        var msg = new ConciergeOverlayMessage
        {
            Id = "ovl_" + Guid.NewGuid().ToString("N"),
            SessionId = sessionId ?? "",
            Role = string.IsNullOrEmpty(role) ? "assistant" : role,
            Text = text ?? "",
            Kind = kind ?? "",
            Ts = tsOverride ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        lock (Gate)
        {
            var map = Read();
            if (!map.TryGetValue(msg.SessionId, out var list)) map[msg.SessionId] = list = new List<ConciergeOverlayMessage>();
            list.Add(msg);
            Write(map);
        }
        return msg;
    }

    public static List<ConciergeOverlayMessage> GetForSession(string? sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return new List<ConciergeOverlayMessage>();
        lock (Gate)
            return Read().TryGetValue(sessionId, out var list) ? list.OrderBy(m => m.Ts).ToList() : new List<ConciergeOverlayMessage>();
    }

    public static List<ConciergeOverlayMessage> GetUnsyncedForSession(string? sessionId)
        => GetForSession(sessionId).Where(m => !m.Synced).ToList();

    public static void MarkSynced(IEnumerable<string> ids)
    {
        var set = new HashSet<string>(ids ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
        if (set.Count == 0) return;
        lock (Gate)
        {
            var map = Read();
            var changed = false;
            foreach (var m in map.Values.SelectMany(l => l))
                if (!m.Synced && set.Contains(m.Id)) { m.Synced = true; changed = true; }
            if (changed) Write(map);
        }
    }

    private static Dictionary<string, List<ConciergeOverlayMessage>> Read() => JsonMapFile.Read<List<ConciergeOverlayMessage>>(FilePath, JsonOpts, "[concierge] overlay");

    private static void Write(Dictionary<string, List<ConciergeOverlayMessage>> map) => JsonMapFile.Write(FilePath, map, JsonOpts, "[concierge] overlay");
}
