/*
 * Plain records of the git helper: a repository found in the workspace, and the branch state read
 * from one.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public sealed class GitRepoInfo
{
    /// <summary>Folder name of the repository.</summary>
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Branch { get; set; } = "";
    /// <summary>URL of the "origin" remote, or of the first remote; "" when there is none.</summary>
    public string Remote { get; set; } = "";
    /// <summary>True when the workspace folder itself is the repository.</summary>
    public bool IsRoot { get; set; }
}

public sealed class GitRepoStatus
{
    public bool Ok { get; set; }
    public string Branch { get; set; } = "";
    /// <summary>The upstream branch, e.g. "origin/main"; "" when none is set.</summary>
    public string Remote { get; set; } = "";
    public int Ahead { get; set; }
    public int Behind { get; set; }
    public string Error { get; set; } = "";
}
