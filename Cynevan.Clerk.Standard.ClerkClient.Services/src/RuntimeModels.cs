/*
 * The runtime kinds the client provisions for the agent server (Node and Python), where a resolved
 * runtime came from, and the resolution itself: its home folder, primary executable and the
 * folders that go in front of PATH for child processes. RuntimeProvisioner produces these.
 */
using System.Collections.Generic;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>Runtime kind; NodeJs is another name for Node (same value, same folder name "node").</summary>
public enum RuntimeKind
{
    Node,
    Python,
    NodeJs = Node,
}

/// <summary>Where a runtime resolution came from; Unavailable is another name for Missing.</summary>
public enum RuntimeSource
{
    Missing,
    Env,
    System,
    Provisioned,
    Unavailable = Missing,
}

public sealed class RuntimeResolution
{
    public RuntimeKind Kind { get; set; }
    public RuntimeSource Source { get; set; }
    public string Version { get; set; }
    public string HomeDir { get; set; }
    public string PrimaryExe { get; set; }
    /// <summary>Folders to put in front of PATH, highest priority first; never null.</summary>
    public IReadOnlyList<string> PathDirs { get; set; } = new List<string>();

    /// <summary>True for any source other than Missing.</summary>
    public bool IsAvailable => Source != RuntimeSource.Missing;

    /// <summary>Short text for the settings page and logs.</summary>
    public string SourceLabel => Source switch
    {
        RuntimeSource.Env => "环境变量指定",
        RuntimeSource.System => "系统已安装",
        RuntimeSource.Provisioned => "客户端内置",
        _ => "未安装",
    };
}
