/*
 * Finds the git repositories of a workspace and reads a repository's branch state, through the
 * git command on PATH. Scan checks the workspace folder and its direct subfolders; GetStatus reads
 * `git status --porcelain=v2 --branch`. Pulling and committing are left to an agent session that
 * the view model starts with a written requirement.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public static class GitWorkspaceService
{
    /// <summary>Longest wait for one git call.</summary>
    private const int GitTimeoutMs = 10_000;

    /// <summary>
    /// The repositories of the workspace: the folder itself when it is one (IsRoot), then each
    /// direct subfolder that is one, by name. Hidden folders and node_modules are skipped.
    /// </summary>
    public static List<GitRepoInfo> Scan(string workspacePath)
    {
        var result = new List<GitRepoInfo>();
        if (string.IsNullOrWhiteSpace(workspacePath) || !Directory.Exists(workspacePath)) return result;
        var root = Path.GetFullPath(workspacePath).TrimEnd('\\', '/');
        if (IsRepo(root)) result.Add(Describe(root, true));
        foreach (var dir in Directory.EnumerateDirectories(root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(dir);
            if (name.StartsWith('.') || string.Equals(name, "node_modules", StringComparison.OrdinalIgnoreCase)) continue;
            if (IsRepo(dir)) result.Add(Describe(dir, false));
        }
        return result;
    }

    /// <summary>The branch, upstream and ahead/behind counts of the repository; Ok false with the error otherwise.</summary>
    public static GitRepoStatus GetStatus(string repoPath)
    {
        var st = new GitRepoStatus();
        var (code, output, error) = RunGit(repoPath, "status --porcelain=v2 --branch");
        if (code != 0)
        {
            st.Error = string.IsNullOrWhiteSpace(error) ? "git status 失败" : error.Trim();
            return st;
        }
        st.Ok = true;
        foreach (var line in output.Split('\n'))
        {
            var l = line.TrimEnd('\r');
            if (l.StartsWith("# branch.head ", StringComparison.Ordinal))
                st.Branch = l.Substring("# branch.head ".Length);
            else if (l.StartsWith("# branch.upstream ", StringComparison.Ordinal))
                st.Remote = l.Substring("# branch.upstream ".Length);
            else if (l.StartsWith("# branch.ab ", StringComparison.Ordinal))
            {
                // "# branch.ab +2 -1": two commits ahead of the upstream, one behind.
                foreach (var part in l.Substring("# branch.ab ".Length).Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (part.StartsWith('+') && int.TryParse(part.AsSpan(1), out var a)) st.Ahead = a;
                    else if (part.StartsWith('-') && int.TryParse(part.AsSpan(1), out var b)) st.Behind = b;
                }
            }
        }
        return st;
    }

    /// <summary>A folder holding .git (a folder, or the file of a worktree or submodule).</summary>
    private static bool IsRepo(string dir)
    {
        var git = Path.Combine(dir, ".git");
        return Directory.Exists(git) || File.Exists(git);
    }

    private static GitRepoInfo Describe(string dir, bool isRoot)
    {
        var info = new GitRepoInfo { Name = Path.GetFileName(dir), Path = dir, IsRoot = isRoot };
        var (code, branch, _) = RunGit(dir, "rev-parse --abbrev-ref HEAD");
        // Before the first commit HEAD names no commit and rev-parse fails; symbolic-ref still reads the branch.
        if (code != 0) (code, branch, _) = RunGit(dir, "symbolic-ref --short HEAD");
        if (code == 0) info.Branch = branch.Trim();
        var (rc, remotes, _) = RunGit(dir, "remote");
        if (rc == 0)
        {
            var names = remotes.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var name = names.Contains("origin") ? "origin" : names.FirstOrDefault();
            if (!string.IsNullOrEmpty(name))
            {
                var (uc, url, _) = RunGit(dir, "remote get-url " + name);
                if (uc == 0) info.Remote = url.Trim();
            }
        }
        return info;
    }

    private static (int Code, string Output, string Error) RunGit(string dir, string args)
    {
        try
        {
            var psi = new ProcessStartInfo("git", args)
            {
                WorkingDirectory = dir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // Keeps git from waiting on a credential or pager prompt.
            psi.Environment["GIT_TERMINAL_PROMPT"] = "0";
            using var p = Process.Start(psi)!;
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(GitTimeoutMs))
            {
                try { p.Kill(true); } catch { }
                return (-1, "", "git 超时");
            }
            return (p.ExitCode, stdout.Result, stderr.Result);
        }
        catch (Exception ex)
        {
            LogService.Warn("[Git] git " + args + " failed: " + ex.Message);
            return (-1, "", ex.Message);
        }
    }
}
