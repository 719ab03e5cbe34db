/*
 * What the runtime and server provisioners need to know of the operating system: its runtime
 * identifier, executable names, where to probe for installed Node and Python, and how to write a
 * shim that forwards to a runtime executable.
 */
using System.Collections.Generic;

namespace Cynevan.Clerk.Standard.ClerkClient.Abstractions;

public interface IRuntimePlatform
{
    bool IsWindows { get; }

    /// <summary>Runtime identifier of the downloads, e.g. "win-x64".</summary>
    string Rid { get; }

    string ServerExeName { get; }
    string NodeExeName { get; }
    string PythonExeName { get; }

    /// <summary>Full paths of node executables to try, most likely first.</summary>
    IEnumerable<string> NodeProbes();

    /// <summary>
    /// Python launchers to try: the executable and the arguments that go before the script
    /// arguments (e.g. "py" with "-3").
    /// </summary>
    IEnumerable<(string Exe, string[] PrefixArgs)> PythonProbes();

    /// <summary>
    /// Writes a command at shimPathWithoutExtension that runs targetExe with prefixArgs (may be
    /// null) in front of the arguments it is given.
    /// </summary>
    void WriteRuntimeShim(string shimPathWithoutExtension, string targetExe, string? prefixArgs);
}
