/*
 * Decides which folder a task may run in. Resolve returns the fallback when no path is given.
 * Otherwise the normalized path must exist and be one of this machine's task workspaces or match a
 * reported one. It must also pass the security policy and not be a system or root folder; each
 * failure raises InvalidOperationException with the path in its message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public static class TaskWorkspacePolicy
{
    public static string Resolve(string? workspacePath, string? fallbackWorkspace,
        IEnumerable<string>? reportedWorkspaces = null)
    {
        var raw = (workspacePath ?? "").Trim();
        if (raw.Length == 0)
        {
            return fallbackWorkspace;
        }

        var path = Normalize(raw);
        if (!Directory.Exists(path))
        {
            throw new InvalidOperationException("目录不存在（" + path + "）");
        }

        var inOwn = ConfigService.IsTaskWorkspace(path);
        // Matching goes through SamePath, so letter case and trailing separators do not matter;
        // blank reported entries are ignored.
        var reported = reportedWorkspaces?.Any(p => !string.IsNullOrWhiteSpace(p) && SamePath(p, path)) == true;
        if (!inOwn && !reported)
        {
            throw new InvalidOperationException("目录不在本机上报的工作目录中（" + path + "）");
        }

        if (!SecurityPolicyService.IsWorkspaceAllowed(path))
        {
            throw new InvalidOperationException("目录被安全策略拒绝（" + path + "）");
        }

        if (IsForbidden(path))
        {
            throw new InvalidOperationException("不允许使用系统/根目录（" + path + "）");
        }

        return path;
    }

    private static bool SamePath(string? a, string? b)
    {
        try
        {
            // If either path cannot be made full, the fallback compares trimmed strings without
            // trailing slashes.
            return string.Equals(Normalize(a!), Normalize(b!), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(a?.Trim().TrimEnd('\\', '/') ?? "", b?.Trim().TrimEnd('\\', '/') ?? "",
                StringComparison.OrdinalIgnoreCase);
        }
    }

    public static string Normalize(string path)
    {
        return Path.GetFullPath(path).TrimEnd('\\', '/');
    }

    public static bool IsForbidden(string path)
    {
        var norm = Normalize(path);
        // Normalize strips the trailing separator, so a drive root such as C:\ becomes C: and is
        // caught by this length check.
        if (norm.Length <= 3 && norm.Length >= 2 && norm[1] == ':')
        {
            return true; // drive root C:\
        }

        if (Path.DirectorySeparatorChar == '/')
        {
            foreach (var root in new[] { "/", "/System", "/Library", "/Applications", "/usr", "/bin", "/sbin", "/etc", "/private", "/var", "/Users" })
            {
                if (string.Equals(norm, root, StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        var winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Only these exact folders are refused, not their subfolders; a folder inside the user
        // profile passes this check.
        foreach (var root in new[] { winDir, pf, pf86, home })
        {
            if (!string.IsNullOrWhiteSpace(root) && string.Equals(norm, Normalize(root), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // The task output root, and everything beneath it, is refused as a workspace.
        return TaskRunStore.IsUnderRoot(norm);
    }
}
