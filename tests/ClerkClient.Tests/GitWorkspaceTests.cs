/*
 * The git helper finds the repositories of a workspace (one of them with no commit yet) and reads a
 * repository's branch state, through the git command, on repositories the test builds in a temp folder.
 */
using System.Diagnostics;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Xunit;

namespace ClerkClient.Tests;

public class GitWorkspaceTests
{
    private static void Git(string dir, string args)
    {
        var psi = new ProcessStartInfo("git", args) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEnd();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, "git " + args + ": " + err);
    }

    [Fact]
    public void RepoInWorkspaceIsScannedAndItsStatusRead()
    {
        var paths = TestPaths.Use();
        var ws = Path.Combine(paths.RootDir, "ws");
        var repo = Path.Combine(ws, "app");
        var bare = Path.Combine(paths.RootDir, "origin.git");
        Directory.CreateDirectory(repo);
        Directory.CreateDirectory(Path.Combine(ws, "notes"));
        Directory.CreateDirectory(bare);
        Git(bare, "init --bare -b main");
        Git(repo, "init -b main");
        Git(repo, "config user.name tester");
        Git(repo, "config user.email tester@example.invalid");
        File.WriteAllText(Path.Combine(repo, "a.txt"), "one");
        Git(repo, "add -A");
        Git(repo, "commit -m first");
        Git(repo, "remote add origin \"" + bare + "\"");
        Git(repo, "push -u origin main");
        File.WriteAllText(Path.Combine(repo, "a.txt"), "two");
        Git(repo, "commit -am second");
        Directory.CreateDirectory(Path.Combine(ws, "draft"));
        Git(Path.Combine(ws, "draft"), "init -b trunk");

        var repos = GitWorkspaceService.Scan(ws);
        var status = GitWorkspaceService.GetStatus(repo);

        var info = repos.Single(r => r.Name == "app");
        Assert.Equal(("app", "main", bare, false), (info.Name, info.Branch, info.Remote, info.IsRoot));
        Assert.Equal("trunk", repos.Single(r => r.Name == "draft").Branch);
        Assert.True(status.Ok, status.Error);
        Assert.Equal(("main", "origin/main", 1, 0), (status.Branch, status.Remote, status.Ahead, status.Behind));
        Assert.False(GitWorkspaceService.GetStatus(Path.Combine(ws, "notes")).Ok);
    }
}
