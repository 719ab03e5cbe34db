/*
 * The Windows side of the runtime and server provisioning: the win-x64 / win-arm64 downloads,
 * ".exe" names, where Node and Python usually sit (PATH, Program Files, the per-user installs and
 * the "py -3" launcher), and .cmd shims that forward to a runtime executable. The app's start
 * assigns it to ClerkServices.RuntimePlatform.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Cynevan.Clerk.Standard.ClerkClient.Abstractions;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public sealed class WindowsRuntimePlatform : IRuntimePlatform
{
    public bool IsWindows => true;

    public string Rid => RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64";

    public string ServerExeName => "clerkbit-server.exe";
    public string NodeExeName => "node.exe";
    public string PythonExeName => "python.exe";

    public IEnumerable<string> NodeProbes()
    {
        foreach (var dir in PathDirs())
            yield return Path.Combine(dir, NodeExeName);
        foreach (var root in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var pf = Environment.GetFolderPath(root);
            if (!string.IsNullOrEmpty(pf)) yield return Path.Combine(pf, "nodejs", NodeExeName);
        }
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return Path.Combine(local, "Programs", "nodejs", NodeExeName);
    }

    public IEnumerable<(string Exe, string[] PrefixArgs)> PythonProbes()
    {
        // The launcher first: it knows every registered install, and "-3" picks the newest 3.x.
        yield return ("py", new[] { "-3" });
        foreach (var dir in PathDirs())
        {
            // The Store alias under WindowsApps only opens the Store when Python is missing.
            if (dir.IndexOf("WindowsApps", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            var exe = Path.Combine(dir, PythonExeName);
            if (File.Exists(exe)) yield return (exe, Array.Empty<string>());
        }
        var programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Python");
        if (Directory.Exists(programs))
            foreach (var dir in Directory.GetDirectories(programs, "Python3*"))
                yield return (Path.Combine(dir, PythonExeName), Array.Empty<string>());
    }

    /// <summary>Writes {shim}.cmd running targetExe with prefixArgs and then the shim's own arguments.</summary>
    public void WriteRuntimeShim(string shimPathWithoutExtension, string targetExe, string? prefixArgs)
    {
        var line = "@\"" + targetExe + "\"" + (string.IsNullOrEmpty(prefixArgs) ? "" : " " + prefixArgs) + " %*";
        File.WriteAllText(shimPathWithoutExtension + ".cmd", "@echo off\r\n" + line + "\r\n");
    }

    private static IEnumerable<string> PathDirs()
    {
        foreach (var d in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            yield return d.Trim().Trim('"');
    }
}
