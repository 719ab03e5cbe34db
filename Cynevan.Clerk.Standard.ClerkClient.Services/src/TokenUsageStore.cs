/*
 * Keeps this machine's model token use: the input and output totals of each session (as last
 * counted from its messages) and, per local calendar day, how much those totals grew. The worker
 * reports today's and the all-time sum, and the history sync uploads the days. Stored as one JSON
 * file in the data folder: {"sessions": {id: [in, out]}, "days": {"yyyy-MM-dd": [in, out]}}.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public static class TokenUsageStore
{
    private static readonly object Gate = new();
    private static string FilePath => Path.Combine(ClerkServices.AppPaths.DataDir, "token-usage.json");

    /// <summary>
    /// Replaces the session's totals; what they grew by (never less than 0 per side) is added to
    /// today's counts.
    /// </summary>
    public static void SetSession(string sessionId, long input, long output)
    {
        if (string.IsNullOrEmpty(sessionId)) return;
        lock (Gate)
        {
            var root = Load();
            var sessions = Obj(root, "sessions");
            var days = Obj(root, "days");
            var (oldIn, oldOut) = Pair(sessions[sessionId]);
            if (oldIn == input && oldOut == output) return;
            sessions[sessionId] = new JsonArray(input, output);
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            var (dIn, dOut) = Pair(days[today]);
            days[today] = new JsonArray(dIn + Math.Max(0, input - oldIn), dOut + Math.Max(0, output - oldOut));
            Save(root);
        }
    }

    public static (long Input, long Output) GetSession(string sessionId)
    {
        lock (Gate) return string.IsNullOrEmpty(sessionId) ? (0, 0) : Pair(Obj(Load(), "sessions")[sessionId]);
    }

    /// <summary>Per day (yyyy-MM-dd), the input and output counts as a two-element array.</summary>
    public static Dictionary<string, long[]> GetDays()
    {
        lock (Gate)
            return Obj(Load(), "days").ToDictionary(kv => kv.Key, kv => { var (i, o) = Pair(kv.Value); return new[] { i, o }; });
    }

    public static (long Input, long Output) GetToday()
    {
        lock (Gate) return Pair(Obj(Load(), "days")[DateTime.Now.ToString("yyyy-MM-dd")]);
    }

    public static (long Input, long Output) GetTotal()
    {
        long i = 0, o = 0;
        foreach (var d in GetDays().Values) { i += d[0]; o += d[1]; }
        return (i, o);
    }

    private static JsonObject Load()
    {
        try { return JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? new JsonObject(); }
        catch { return new JsonObject(); }
    }

    private static void Save(JsonObject root)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, root.ToJsonString());
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception ex) { LogService.Warn("[TokenUsage] save failed: " + ex.Message); }
    }

    private static JsonObject Obj(JsonObject root, string name)
    {
        if (root[name] is JsonObject o) return o;
        o = new JsonObject();
        root[name] = o;
        return o;
    }

    private static (long, long) Pair(JsonNode? n)
    {
        try { return n is JsonArray a && a.Count >= 2 ? (a[0]!.GetValue<long>(), a[1]!.GetValue<long>()) : (0, 0); }
        catch { return (0, 0); }
    }
}
