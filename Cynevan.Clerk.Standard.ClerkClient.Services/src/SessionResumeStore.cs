/*
 * Keeps a JSON map, keyed by session id, of the sessions this client started. After a restart it
 * can then list the ones that never stopped cleanly and the ones flagged to resume after an
 * upgrade. Every public operation takes one lock, re-reads the whole file, changes one entry and
 * writes the whole file back, so no entry is held between calls. Timestamps are Unix milliseconds.
 * MarkRunning is throttled per id by an in-memory map of last writes, which the other mutating
 * calls clear so that the next MarkRunning writes at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>
/// Tracks sessions the Client started (focused work vs background job runs),
/// so after a restart we can offer <see cref="SessionLiveState.Interrupted"/> resume cards.
/// </summary>
public static class SessionResumeStore
{
   public sealed class Entry
   {
      public string Id = "";
      public string Dir = "";
      public string Title = "";
      /// <summary>
      /// These Kind and Agent defaults are also the fallbacks LoadRaw uses when the file omits
      /// them.
      /// </summary>
      public string Kind = "work";   // work | job
      public string Agent = "build";
      public string LastPrompt = "";
      /// <summary>
      /// Both timestamps are Unix milliseconds from Now, and 0 means unset.
      /// </summary>
      public long StartedAtUtc;
      public long LastSeenUtc;
      public bool Stopped;
      public bool ResumeAfterRestart;
   }

   private static string FilePath =>
      Path.Combine(ConfigService.DataHome, "session-resume.json");

   /// <summary>
   /// Guards both the file and LastWrite. Every read-modify-write cycle runs under it, so calls
   /// within this process cannot overwrite each other's changes.
   /// </summary>
   private static readonly object Gate = new();
   /// <summary>
   /// Held in memory only, so the throttle starts empty whenever the process starts.
   /// </summary>
   private static readonly Dictionary<string, long> LastWrite = new(StringComparer.Ordinal);
   private const long RefreshIntervalMs = 30_000;
   /// <summary>Ignore auto-resume cards when the last activity is older than this (default 2 h).</summary>
   public const double AutoResumeMaxIdleHours = 2.0;

   private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

   public static double IdleHours(Entry? e)
   {
      if (e == null)
         return 0;
      // Falls back to the start time when the entry was never refreshed. Example: last seen 90
      // minutes ago gives 5,400,000 / 3,600,000 = 1.5 hours, inside the default 2-hour window. An
      // entry with neither timestamp counts as 0 hours and so always passes the window check.
      var last = e.LastSeenUtc > 0 ? e.LastSeenUtc : e.StartedAtUtc;
      if (last <= 0)
         return 0;
      return Math.Max(0, (Now() - last) / 3_600_000.0);
   }

   public static bool WithinAutoResumeWindow(Entry? e, double maxIdleHours = AutoResumeMaxIdleHours) =>
      e != null && IdleHours(e) <= Math.Max(0, maxIdleHours);

   private static Dictionary<string, Entry> LoadRaw()
   {
      try
      {
         if (!File.Exists(FilePath))
            return new Dictionary<string, Entry>(StringComparer.Ordinal);

         // A file that is not a JSON object, fails to parse, or holds a field of the wrong type
         // ends in the catch below, which returns an empty map, so such a file reads as having no
         // sessions.
         var root = JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject;
         var map = new Dictionary<string, Entry>(StringComparer.Ordinal);
         if (root == null)
            return map;

         foreach (var kv in root)
         {
            // Non-object values are skipped, and each entry's Id always comes from its key, not
            // from the stored object.
            if (kv.Value is not JsonObject o)
               continue;
            map[kv.Key] = new Entry
            {
               Id = kv.Key,
               Dir = o["dir"]?.GetValue<string>() ?? "",
               Title = o["title"]?.GetValue<string>() ?? "",
               Kind = o["kind"]?.GetValue<string>() ?? "work",
               Agent = o["agent"]?.GetValue<string>() ?? "build",
               LastPrompt = o["lastPrompt"]?.GetValue<string>() ?? "",
               StartedAtUtc = o["startedAtUtc"]?.GetValue<long>() ?? 0,
               LastSeenUtc = o["lastSeenUtc"]?.GetValue<long>() ?? 0,
               Stopped = o["stopped"]?.GetValue<bool>() ?? false,
               ResumeAfterRestart = o["resumeAfterRestart"]?.GetValue<bool>() ?? false,
            };
         }
         return map;
      }
      catch
      {
         return new Dictionary<string, Entry>(StringComparer.Ordinal);
      }
   }

   private static void SaveRaw(Dictionary<string, Entry> map)
   {
      try
      {
         Directory.CreateDirectory(ConfigService.DataHome);
         var root = new JsonObject();
         foreach (var kv in map)
         {
            var e = kv.Value;
            root[kv.Key] = new JsonObject
            {
               ["dir"] = e.Dir,
               ["title"] = e.Title,
               ["kind"] = e.Kind,
               ["agent"] = e.Agent,
               ["lastPrompt"] = e.LastPrompt,
               ["startedAtUtc"] = e.StartedAtUtc,
               ["lastSeenUtc"] = e.LastSeenUtc,
               ["stopped"] = e.Stopped,
               ["resumeAfterRestart"] = e.ResumeAfterRestart,
            };
         }

         // Write to a temp file first, then replace the old file.
         var json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
         // The new content goes to a .tmp file first, then the old file is deleted and the temp
         // file is moved into its place. File.Move on .NET Framework will not overwrite an
         // existing target, so the delete has to come first.
         var tmp = FilePath + ".tmp";
         File.WriteAllText(tmp, json);
         if (File.Exists(FilePath))
            File.Delete(FilePath);
         File.Move(tmp, FilePath);
      }
      catch
      {
         // Best-effort
      }
   }

   /// <summary>Register or refresh a running session this Client owns.</summary>
   public static void MarkRunning(
      string id,
      string dir,
      string title = "",
      string kind = "",
      string agent = "",
      string lastPrompt = "",
      bool clearStopped = false)
   {
      if (string.IsNullOrEmpty(id))
         return;

      lock (Gate)
      {
         var now = Now();
         // Within 30 s of this process's last write for the id, the whole call is dropped,
         // including any new title, prompt or clearStopped, so the stored LastSeenUtc can lag by
         // up to that interval.
         if (LastWrite.TryGetValue(id, out var last) && now - last < RefreshIntervalMs)
            return;

         var map = LoadRaw();
         if (!map.TryGetValue(id, out var e))
         {
            e = new Entry { Id = id, StartedAtUtc = now };
            map[id] = e;
         }

         // Empty arguments keep the stored values, so a caller can refresh the timestamp without
         // repeating every field.
         if (!string.IsNullOrEmpty(dir))
            e.Dir = dir;
         if (!string.IsNullOrEmpty(title))
            e.Title = title;
         if (!string.IsNullOrEmpty(kind))
            e.Kind = kind;
         if (!string.IsNullOrEmpty(agent))
            e.Agent = agent;
         if (!string.IsNullOrEmpty(lastPrompt))
            e.LastPrompt = lastPrompt;
         e.LastSeenUtc = now;
         if (clearStopped)
            e.Stopped = false;

         SaveRaw(map);
         LastWrite[id] = now;
      }
   }

   public static void MarkStopped(string id)
   {
      if (string.IsNullOrEmpty(id))
         return;

      lock (Gate)
      {
         // Removing the throttle entry lets a later MarkRunning write at once instead of waiting
         // out the interval.
         LastWrite.Remove(id);
         var map = LoadRaw();
         // Unknown ids are ignored, so stopping never creates an entry.
         if (!map.TryGetValue(id, out var e))
            return;
         e.Stopped = true;
         // Stopping also cancels any pending upgrade resume.
         e.ResumeAfterRestart = false;
         e.LastSeenUtc = Now();
         SaveRaw(map);
      }
   }

   /// <summary>
   /// An upgrade is restarting the App, not the user stopping the session.
   /// Remember the session across the restart so the new instance can resume it.
   /// </summary>
   public static void MarkUpgradeRestart(string id)
   {
      if (string.IsNullOrEmpty(id))
         return;

      lock (Gate)
      {
         LastWrite.Remove(id);
         var now = Now();
         var map = LoadRaw();
         // Unlike MarkStopped, this creates an unknown id, so the resume flag is kept even if
         // MarkRunning never wrote the entry.
         if (!map.TryGetValue(id, out var e))
         {
            e = new Entry { Id = id, StartedAtUtc = now };
            map[id] = e;
         }

         e.ResumeAfterRestart = true;
         e.Stopped = false;
         e.LastSeenUtc = now;
         SaveRaw(map);
      }
   }

   public static bool IsUpgradeRestartPending(string id)
   {
      if (string.IsNullOrEmpty(id))
         return false;

      lock (Gate)
      {
         // A stopped entry never reports a pending resume, even if its flag is still set.
         return LoadRaw().TryGetValue(id, out var e) && e.ResumeAfterRestart && !e.Stopped;
      }
   }

   public static void ClearUpgradeRestart(string id)
   {
      if (string.IsNullOrEmpty(id))
         return;

      lock (Gate)
      {
         var map = LoadRaw();
         // Skips the write when there is nothing to clear.
         if (!map.TryGetValue(id, out var e) || !e.ResumeAfterRestart)
            return;
         e.ResumeAfterRestart = false;
         SaveRaw(map);
      }
   }

   /// <summary>Remove a finished session from the resume list.</summary>
   public static void MarkDone(string id)
   {
      if (string.IsNullOrEmpty(id))
         return;

      lock (Gate)
      {
         LastWrite.Remove(id);
         var map = LoadRaw();
         if (!map.TryGetValue(id, out var e))
            return;
         // A finished session with a pending upgrade resume is kept, and only its last-seen time
         // is refreshed, so the next instance can still find it.
         if (e.ResumeAfterRestart)
         {
            e.LastSeenUtc = Now();
            SaveRaw(map);
            return;
         }
         if (map.Remove(id))
            SaveRaw(map);
      }
   }

   public static void Remove(string id)
   {
      if (string.IsNullOrEmpty(id))
         return;

      lock (Gate)
      {
         LastWrite.Remove(id);
         var map = LoadRaw();
         if (map.Remove(id))
            SaveRaw(map);
      }
   }

   public static void Clear()
   {
      lock (Gate)
      {
         // Clearing the throttle together with the file means the next MarkRunning for any id
         // writes at once.
         LastWrite.Clear();
         try
         {
            if (File.Exists(FilePath))
               File.Delete(FilePath);
         }
         catch
         {
            // Best-effort
         }
      }
   }

   /// <summary>Sessions this Client started that never stopped cleanly.</summary>
   public static IReadOnlyList<Entry> LoadInterrupted(double maxAgeHours = 24)
   {
      var list = new List<Entry>();
      lock (Gate)
      {
         var map = LoadRaw();
         var cutoff = Now() - (long)(Math.Max(0, maxAgeHours) * 3_600_000);
         var pruned = false;
         // Iterates over a copy because expired entries are removed from map inside the loop.
         foreach (var kv in new List<KeyValuePair<string, Entry>>(map))
         {
            var e = kv.Value;
            // Stopped entries are left out of the result but never pruned here, so they stay in
            // the file until Remove, MarkDone or Clear.
            if (e.Stopped)
               continue;
            var last = e.LastSeenUtc > 0 ? e.LastSeenUtc : e.StartedAtUtc;
            // Entries last seen before the cutoff are deleted from the file, not just hidden,
            // while entries with no timestamp are kept. Example: with the default 24 hours, an
            // entry last seen 30 hours ago is removed.
            if (last > 0 && last < cutoff)
            {
               map.Remove(kv.Key);
               pruned = true;
               continue;
            }
            list.Add(e);
         }

         if (pruned)
            SaveRaw(map);
      }

      // Sorts the local list outside the lock, newest start time first.
      list.Sort((a, b) => b.StartedAtUtc.CompareTo(a.StartedAtUtc));
      return list;
   }
}
