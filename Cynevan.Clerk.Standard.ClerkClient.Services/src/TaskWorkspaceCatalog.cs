/*
 * Builds the list of workspace folders offered for selection, merging the current folder,
 * registered folders and history in that priority order. Each path is normalized and kept once,
 * case-insensitively, and missing folders and control directories are dropped. Entries are flagged
 * as current, or as checked when they are registered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public sealed class TaskWorkspaceEntry
{
    public string Path { get; set; } = "";

    public string Name { get; set; } = "";

    public bool IsCurrent { get; set; }

    public bool IsChecked { get; set; }
}

public static class TaskWorkspaceCatalog
{
    public static List<TaskWorkspaceEntry> Build(
        IEnumerable<string>? registered,
        IEnumerable<string>? history,
        string? current)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<TaskWorkspaceEntry>();
        var currentPath = ConfigService.NormalizeWorkspacePath(current);
        // Checked marks come only from the registered list, so a history folder that is also
        // registered still shows as checked.
        var registeredSet = new HashSet<string>(
            (registered ?? Enumerable.Empty<string>())
            .Select(ConfigService.NormalizeWorkspacePath)
            .Where(p => p.Length > 0),
            StringComparer.OrdinalIgnoreCase);

        void add(string? raw)
        {
            var p = ConfigService.NormalizeWorkspacePath(raw);
            // A path is marked seen before its existence check, so a duplicate is never tested
            // again and a missing folder stays dropped for the later lists too.
            if (p.Length == 0 || !seen.Add(p))
            {
                return;
            }

            if (!Directory.Exists(p))
            {
                return;
            }

            if (ConfigService.IsControlDir(p))
            {
                return;
            }

            // Trailing separators are trimmed first so GetFileName yields the last folder name
            // rather than an empty string.
            result.Add(new TaskWorkspaceEntry
            {
                Path = p,
                Name = System.IO.Path.GetFileName(p.TrimEnd('\\', '/')),
                IsCurrent = currentPath.Length > 0
                            && string.Equals(p, currentPath, StringComparison.OrdinalIgnoreCase),
                IsChecked = registeredSet.Contains(p),
            });
        }

        // Priority list: current session first, then registered, then history.
        add(current);
        foreach (var p in registered ?? Enumerable.Empty<string>())
        {
            add(p);
        }

        foreach (var p in history ?? Enumerable.Empty<string>())
        {
            add(p);
        }

        return result;
    }
}
