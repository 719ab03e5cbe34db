/*
 * Picks the session to resume. It keeps sessions whose directory begins with the current directory
 * and drops any that were never updated, have no title or are still titled "New session". It also
 * drops task sessions and anything descended from one. It returns the Id with the largest Updated,
 * or null when none qualify.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services;

using System;
using System.Collections.Generic;

/// <summary>按目录挑选最近更新过、有标题且非任务的会话，用于自动续上次的会话。</summary>
internal static class SessionRestorePicker
{
    internal sealed class Candidate
    {
        public string Id = "";
        public string Directory = "";
        public string ParentId = "";
        public long Created;
        public long Updated;
        public string Title = "";
    }

    internal static string? Pick(
        IReadOnlyList<Candidate> sessions,
        string currentDir,
        Func<string, bool> isTaskSession)
    {
        // Slashes are unified and trailing ones trimmed, so "C:\proj\" and "C:/proj" compare
        // equal; a null or empty currentDir makes every session pass the prefix test below.
        var norm = (currentDir ?? "").Replace('\\', '/').TrimEnd('/');
        var parentOf = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var s in sessions)
        {
            if (!string.IsNullOrEmpty(s.Id) && !string.IsNullOrEmpty(s.ParentId) && s.ParentId != s.Id)
                parentOf[s.Id] = s.ParentId;
        }
        bool IsTaskLike(string id)
        {
            var cur = id;
            // The walk stops after 16 steps, so a parent cycle cannot loop forever; a session with
            // no recorded parent ends the walk as not task-like.
            for (var depth = 0; depth < 16 && !string.IsNullOrEmpty(cur); depth++)
            {
                if (isTaskSession(cur)) return true;
                if (!parentOf.TryGetValue(cur, out var p)) return false;
                cur = p;
            }
            return false;
        }

        string? best = null;
        long bestU = long.MinValue;
        foreach (var s in sessions)
        {
            var sd = (s.Directory ?? "").Replace('\\', '/').TrimEnd('/');
            if (!sd.StartsWith(norm, StringComparison.OrdinalIgnoreCase)) continue;
            if (s.Created == s.Updated) continue;
            var tt = s.Title ?? "";
            if (string.IsNullOrEmpty(tt) || tt.StartsWith("New session", StringComparison.OrdinalIgnoreCase)) continue;
            if (string.IsNullOrEmpty(s.Id)) continue;
            if (IsTaskLike(s.Id)) continue;   // 排除任务会话及其（多级）子会话
            // Strictly greater keeps the earlier session when two have the same Updated.
            if (s.Updated > bestU) { bestU = s.Updated; best = s.Id; }
        }
        return best;
    }
}
