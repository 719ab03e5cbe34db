/*
 * Runs a child process for the cli and git adapters and the script runner: the secret goes in
 * through environment variables only (never the command line), output is collected, and a process
 * that runs past its time is killed with its children. ResolveExecutable finds a bare program name
 * on PATH (with PATHEXT on Windows).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Cynevan.Clerk.Standard.Secrets
{
    public static class SecretProcess
    {
        /// <summary>The full path of a program found on PATH, or the name unchanged when it is a path or not found.</summary>
        public static string ResolveExecutable(string binary)
        {
            var name = (binary ?? "").Trim().Trim('"');
            if (name.Length == 0 || Path.IsPathRooted(name) || name.IndexOfAny(new[] { '/', '\\' }) >= 0) return name;
            var exts = OperatingSystem.IsWindows() && !Path.HasExtension(name)
                ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD").Split(';', StringSplitOptions.RemoveEmptyEntries)
                : new[] { "" };
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                foreach (var ext in exts)
                {
                    var candidate = Path.Combine(dir.Trim('"'), name + ext);
                    if (File.Exists(candidate)) return candidate;
                }
            }
            return name;
        }

        /// <summary>
        /// Runs exe with the argument string and extra environment; stdin (when not null) is written
        /// and closed. Ok is a zero exit code; Code is "" on success, else EXIT_NONZERO, TIMEOUT or START_FAILED.
        /// </summary>
        public static SecretAdapterResult RunWithEnv(string exe, string args, IReadOnlyDictionary<string, string> env, string workingDirectory, int timeoutMs, string stdin)
        {
            var psi = new ProcessStartInfo(exe, args ?? "")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            if (!string.IsNullOrWhiteSpace(workingDirectory) && Directory.Exists(workingDirectory)) psi.WorkingDirectory = workingDirectory;
            if (env != null) foreach (var kv in env) psi.Environment[kv.Key] = kv.Value ?? "";

            var stdout = new StringBuilder();
            var stderr = new StringBuilder();
            using var process = new Process { StartInfo = psi };
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (stdout) stdout.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (stderr) stderr.AppendLine(e.Data); };
            try
            {
                process.Start();
            }
            catch (Exception ex)
            {
                return new SecretAdapterResult { Ok = false, Code = "START_FAILED", Message = "cannot start " + exe + ": " + ex.Message, ExitCode = -1 };
            }
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            try
            {
                if (stdin != null) process.StandardInput.Write(stdin);
                process.StandardInput.Close();
            }
            catch { }

            if (!process.WaitForExit(Math.Max(1, timeoutMs)))
            {
                try { process.Kill(true); } catch { }
                process.WaitForExit(2000);
                return new SecretAdapterResult { Ok = false, Code = "TIMEOUT", Message = "process timed out", ExitCode = -1, StdOut = Text(stdout), StdErr = Text(stderr) };
            }
            process.WaitForExit();
            var ok = process.ExitCode == 0;
            return new SecretAdapterResult
            {
                Ok = ok,
                Code = ok ? "" : "EXIT_NONZERO",
                Message = ok ? "" : "process exited with code " + process.ExitCode,
                ExitCode = process.ExitCode,
                StdOut = Text(stdout),
                StdErr = Text(stderr),
            };
        }

        private static string Text(StringBuilder sb)
        {
            lock (sb) return sb.ToString();
        }
    }
}
