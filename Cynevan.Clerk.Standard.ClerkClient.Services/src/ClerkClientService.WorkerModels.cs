/*
 * Plain report records describing a worker's skills and workspaces, with no logic of their own.
 * Origin defaults to "self" when not set, and GitRemote stays null for a directory that is not a
 * repository.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public class WorkerSkillReport
{
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    public string? SourceSkillId { get; set; }
    public bool IsManaged { get; set; }
    /// <summary>"system" (built-in) / "global" (~/.agents) / "self" (Clerk DataDir-managed).</summary>
    public string Origin { get; set; } = "self";
}

public class WorkerWorkspaceReport
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public bool LastUsed { get; set; }
    public bool IsTaskWorkspace { get; set; }

    /// <summary>The `origin` remote of this directory's git repo plus all non-origin remote URLs,
    /// space-separated (e.g. <c>https://git.example/team/core.git https://mirror.example/team/core.git</c>),
    /// or null when not a git repo.</summary>
    public string? GitRemote { get; set; }
}
