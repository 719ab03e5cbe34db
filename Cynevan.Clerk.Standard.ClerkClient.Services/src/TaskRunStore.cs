/*
 * Keeps one output folder per task under a temp root, named by the task's GUID in 32-digit form,
 * and decides which files there survive a temp clean-up. SetActive and ClearActive maintain a
 * shared, lock-guarded set of folders in use. ShouldKeepOnTempClear and RemoveEmptyDirs consult
 * that set before anything is removed. RewriteWorkDir writes the folder's path into a task's
 * markdown detail so the task puts its files there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public static class TaskRunStore
{
    private const string OutputDirHeading = "## 产出目录";

    private const string LegacyWorkDirHeading = "## 工作目录";

    /// <summary>
    /// Files under the root written within this many minutes are kept by ShouldKeepOnTempClear,
    /// even when their task is not active.
    /// </summary>
    private const int RecentWriteProtectMinutes = 10;

    private static readonly object Gate = new();

    /// <summary>
    /// Holds normalized full paths of active task folders, compared case-insensitively; it is read
    /// and written only under Gate.
    /// </summary>
    private static readonly HashSet<string> ActiveDirs = new(StringComparer.OrdinalIgnoreCase);

    public static string Root => Path.Combine(ConfigService.HomeDir, "temp", "task-runs");

    /// <summary>
    /// Only IDs that parse as a GUID map to a folder, and the "N" format sends every spelling of
    /// one GUID (braces, hyphens, letter case) to the same folder. On failure dir is empty.
    /// </summary>
    public static bool TryGetDir(string? taskId, out string dir)
    {
        dir = "";
        if (!Guid.TryParse(taskId, out var g))
        {
            return false;
        }

        dir = Path.Combine(Root, g.ToString("N"));
        return true;
    }

    public static string EnsureDir(string taskId)
    {
        if (!TryGetDir(taskId, out var dir))
        {
            throw new ArgumentException("无效的任务 ID：" + (taskId ?? ""), nameof(taskId));
        }

        Directory.CreateDirectory(dir);
        return dir;
    }

    public static void SetActive(string? taskId)
    {
        if (!TryGetDir(taskId, out var dir))
        {
            return;
        }

        lock (Gate)
        {
            ActiveDirs.Add(Normalize(dir));
        }
    }

    public static void ClearActive(string? taskId)
    {
        if (!TryGetDir(taskId, out var dir))
        {
            return;
        }

        lock (Gate)
        {
            ActiveDirs.Remove(Normalize(dir));
        }
    }

    public static bool IsUnderRoot(string? path)
    {
        var full = SafeFullPath(path);
        if (full == null)
        {
            return false;
        }

        var root = SafeFullPath(Root);
        if (root == null)
        {
            return false;
        }

        // Both separators are accepted, and the separator appended to the prefix keeps a sibling
        // such as task-runs2 from matching task-runs.
        return full.Equals(root, StringComparison.OrdinalIgnoreCase)
               || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
               || full.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsActivePath(string? path)
    {
        var full = SafeFullPath(path);
        if (full == null)
        {
            return false;
        }

        lock (Gate)
        {
            return ActiveDirs.Any(dir =>
                full.Equals(dir, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(dir + "/", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Files outside the root are never kept by this check and files in active folders always are.
    /// Otherwise a file is kept only if it was written recently or its timestamp cannot be read.
    /// </summary>
    public static bool ShouldKeepOnTempClear(string filePath)
    {
        if (!IsUnderRoot(filePath))
        {
            return false;
        }

        if (IsActivePath(filePath))
        {
            return true;
        }

        try
        {
            var last = File.GetLastWriteTimeUtc(filePath);
            var cutoff = DateTime.UtcNow.AddMinutes(-RecentWriteProtectMinutes);
            return last > cutoff;
        }
        catch
        {
            return true;
        }
    }

    public static void RemoveEmptyDirs()
    {
        try
        {
            if (!Directory.Exists(Root))
            {
                return;
            }

            foreach (var dir in Directory.GetDirectories(Root))
            {
                // Each folder is tried separately, so a failure on one still leaves the rest
                // checked.
                try
                {
                    if (IsActivePath(dir))
                    {
                        continue;
                    }

                    // The search covers every depth and includes directories, so a folder holding
                    // only an empty subfolder counts as non-empty and is kept.
                    var hasAny = Directory.EnumerateFileSystemEntries(dir, "*", SearchOption.AllDirectories)
                        .Any();
                    if (!hasAny)
                    {
                        Directory.Delete(dir, true);
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the input unchanged when it is blank or the ID is not a GUID. Otherwise it replaces
    /// the output-directory section (or the older heading when the new one is absent) with a
    /// freshly built section, or adds one.
    /// </summary>
    public static string? RewriteWorkDir(string? detailMd, string taskId)
    {
        if (string.IsNullOrWhiteSpace(detailMd))
        {
            return detailMd;
        }

        if (!TryGetDir(taskId, out var dir))
        {
            return detailMd;
        }

        // Line endings are normalized first, so the returned text always uses \n.
        var lines = detailMd.Replace("\r\n", "\n").Split('\n').ToList();
        var outputDirHeadingIdx = lines.FindIndex(l => l.TrimStart().StartsWith(OutputDirHeading, StringComparison.Ordinal));
        if (outputDirHeadingIdx < 0)
        {
            outputDirHeadingIdx = lines.FindIndex(l => l.TrimStart().StartsWith(LegacyWorkDirHeading, StringComparison.Ordinal));
        }

        var section = BuildSection(dir);

        if (outputDirHeadingIdx >= 0)
        {
            var end = lines.FindIndex(outputDirHeadingIdx + 1, l => l.StartsWith("## ", StringComparison.Ordinal));
            if (end < 0)
            {
                end = lines.Count;
            }

            lines.RemoveRange(outputDirHeadingIdx, end - outputDirHeadingIdx);
            lines.InsertRange(outputDirHeadingIdx, section);
        }
        else
        {
            // With no existing section, the new one goes directly above this heading; if that
            // heading is also absent, the section is appended at the end.
            var prohibitedHeadingIdx = lines.FindIndex(l => l.Trim() == "## 禁止事项");
            if (prohibitedHeadingIdx >= 0)
            {
                lines.InsertRange(prohibitedHeadingIdx, section);
            }
            else
            {
                // Keeps one blank line between existing text and the appended heading.
                if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0)
                {
                    lines.Add("");
                }

                lines.AddRange(section);
            }
        }

        return string.Join("\n", lines);
    }

    private static List<string> BuildSection(string dir)
    {
        return new List<string>
        {
            OutputDirHeading,
            "",
            $"`{dir}`",
            "",
            "> 本机任务产出目录：`task-detail.md`、`result.md`、`img/`、附件等过程文件必须写在这里；不要写进执行目录。",
            "",
        };
    }

    private static string Normalize(string path)
    {
        // Falls back to the raw path when it cannot be resolved, so SetActive and ClearActive
        // still use the same key.
        return (SafeFullPath(path) ?? path).TrimEnd(Path.DirectorySeparatorChar);
    }

    private static string? SafeFullPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            // Trailing separators are stripped so a folder path with and without a final slash
            // compares equal.
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        }
        catch
        {
            return null;
        }
    }
}
