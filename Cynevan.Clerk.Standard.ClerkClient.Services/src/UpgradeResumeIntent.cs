/*
 * The sessions that were still running when the client restarted itself for an upgrade, saved
 * just before the restart so the next start can resume them even if the resume ledger missed
 * them. The next start merges and then clears them; a cancelled upgrade clears them too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public static class UpgradeResumeIntent
{
    public sealed class Item
    {
        public string Id { get; set; } = "";
        public string Dir { get; set; } = "";
        public string Title { get; set; } = "";
        public string Agent { get; set; } = "build";
        /// <summary>Unix milliseconds of the save; 0 when unknown.</summary>
        public long AtUtc { get; set; }
    }

    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private static string FilePath => Path.Combine(ConfigService.DataHome, "upgrade-resume.json");

    /// <summary>Replaces the saved intent; items without a time are stamped now.</summary>
    public static void Save(List<Item> items)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var it in items ?? new List<Item>())
            if (it.AtUtc <= 0) it.AtUtc = now;
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(ConfigService.DataHome);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(items ?? new List<Item>(), JsonOpts));
            }
            catch (Exception ex) { LogService.Warn("[Upgrade] intent save failed: " + ex.Message); }
        }
    }

    /// <summary>The saved items; a missing or unreadable file reads as none.</summary>
    public static List<Item> Load()
    {
        lock (Gate)
        {
            try
            {
                if (!File.Exists(FilePath)) return new List<Item>();
                return JsonSerializer.Deserialize<List<Item>>(File.ReadAllText(FilePath), JsonOpts) ?? new List<Item>();
            }
            catch (Exception ex)
            {
                LogService.Warn("[Upgrade] intent read failed: " + ex.Message);
                return new List<Item>();
            }
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            try { if (File.Exists(FilePath)) File.Delete(FilePath); }
            catch (Exception ex) { LogService.Warn("[Upgrade] intent clear failed: " + ex.Message); }
        }
    }
}
