/*
 * A task may run only in a folder this machine registered or reported, that exists, that the
 * security policy allows and that is no system or root folder.
 */
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Xunit;

namespace ClerkClient.Tests;

public class TaskWorkspacePolicyTests
{
    private static string NewDir(TestPaths paths, string name) =>
        Directory.CreateDirectory(Path.Combine(paths.RootDir, "ws", name)).FullName;

    [Fact]
    public void RegisteredWorkspaceIsAcceptedAndOthersRefused()
    {
        var paths = TestPaths.Use();
        SecurityPolicyService.Clear();
        var own = NewDir(paths, "own");
        var other = NewDir(paths, "other");
        ConfigService.AddTaskWorkspace(own);

        Assert.Equal(own, TaskWorkspacePolicy.Resolve(own + Path.DirectorySeparatorChar, "/fallback"));
        Assert.Equal("/fallback", TaskWorkspacePolicy.Resolve("  ", "/fallback"));
        var ex = Assert.Throws<InvalidOperationException>(() => TaskWorkspacePolicy.Resolve(other, "/fallback"));
        Assert.Contains(other, ex.Message);
        Assert.Equal(other, TaskWorkspacePolicy.Resolve(other, "/fallback", new[] { other }));
        Assert.Throws<InvalidOperationException>(() => TaskWorkspacePolicy.Resolve(Path.Combine(own, "missing"), "/fallback", new[] { Path.Combine(own, "missing") }));
    }

    [Fact]
    public void PolicyAndSystemFoldersRefuseAWorkspace()
    {
        var paths = TestPaths.Use();
        var denied = NewDir(paths, "denied");
        SecurityPolicyService.ApplyFromServer("{\"posture\":\"allow\",\"deniedPatterns\":[\"" + denied.Replace("\\", "\\\\") + "\"]}", "1");
        try
        {
            var ex = Assert.Throws<InvalidOperationException>(() => TaskWorkspacePolicy.Resolve(denied, null, new[] { denied }));
            Assert.Contains("安全策略", ex.Message);
            Assert.True(TaskWorkspacePolicy.IsForbidden(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
            Assert.True(TaskWorkspacePolicy.IsForbidden(Path.Combine(TaskRunStore.Root, "t1")));
        }
        finally
        {
            SecurityPolicyService.Clear();
        }
    }
}
