/*
 * Persists three pieces of sync state under the data folder: a string-to-string map, a per-key map
 * of long baselines, and a single integer level kept in a text file. Each loader returns an empty
 * map, or -1 for the level, when its file is missing, unreadable or malformed. Each saver creates
 * the folder, overwrites the whole file and swallows any error, so callers cannot tell a failed
 * save from a successful one.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public static class SessionSyncStore
{
   private static string FilePath => Path.Combine(ConfigService.DataHome, "session-sync.json");

   public static Dictionary<string, string> Load()
   {
      try
      {
         if (!File.Exists(FilePath))
            return [];
         // A file holding JSON null also reads as an empty map.
         return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? [];
      }
      catch
      {
         return [];
      }
   }

   public static void Save(Dictionary<string, string> map)
   {
      try
      {
         Directory.CreateDirectory(ConfigService.DataHome);
         var json = JsonSerializer.Serialize(map, new JsonSerializerOptions { WriteIndented = true });
         File.WriteAllText(FilePath, json);
      }
      catch
      {
         // Best-effort
      }
   }

   private static string UpdatedFilePath => Path.Combine(ConfigService.DataHome, "session-sync-updated.json");
   private static string LevelFilePath => Path.Combine(ConfigService.DataHome, "session-sync-level.txt");

   public static int LoadLevel()
   {
      try
      {
         if (!File.Exists(LevelFilePath))
            return -1;
         // Surrounding whitespace is trimmed before parsing. -1 stands for both a missing and an
         // unparsable level, so it cannot be told apart from a saved -1.
         return int.TryParse(File.ReadAllText(LevelFilePath).Trim(), out var v) ? v : -1;
      }
      catch
      {
         return -1;
      }
   }

   public static void SaveLevel(int level)
   {
      try
      {
         Directory.CreateDirectory(ConfigService.DataHome);
         // Stored as plain text rather than JSON, and read back by LoadLevel.
         File.WriteAllText(LevelFilePath, level.ToString());
      }
      catch
      {
         // Best-effort
      }
   }

   /// <summary>Per-key last updated-time baseline.</summary>
   public static Dictionary<string, long> LoadUpdated()
   {
      try
      {
         if (!File.Exists(UpdatedFilePath))
            return [];
         // Values must be JSON numbers. Any other value type lands in the catch below, which
         // returns an empty map and drops every baseline.
         return JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(UpdatedFilePath)) ?? [];
      }
      catch
      {
         return [];
      }
   }

   public static void SaveUpdated(Dictionary<string, long> map)
   {
      try
      {
         Directory.CreateDirectory(ConfigService.DataHome);
         var json = JsonSerializer.Serialize(map, new JsonSerializerOptions { WriteIndented = true });
         File.WriteAllText(UpdatedFilePath, json);
      }
      catch
      {
         // Best-effort
      }
   }
}
