/*
 * Runs developer checks on the bundled Node and Python runtimes and saves the collected text to a
 * report file and to the log. RunStatusAsync only queries status and a no-download resolve for
 * each kind. RunAsync resolves each kind with download allowed and runs the resolved interpreter
 * with its PathDirs in front of PATH. It then hands both kinds' PathDirs to a cmd.exe child
 * through ServerManager's injection and finishes with the old-version cleanup check. One
 * StringBuilder is shared by every step, and WriteReport rewrites the whole file after each stage,
 * so an interrupted run still leaves the text gathered so far.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>Dev 环境自检：校验运行时就绪 + 进程 PATH 注入。报告写入 runtime-selftest.txt 并同步写日志。</summary>
public static class RuntimeSelfTest
{
    /// <summary>运行时状态检查（仅查询，不下载/装系统）：写报告，供设置页显示。</summary>
    public static async Task RunStatusAsync()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Runtime status @ " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        // Echoes the variable so the report shows whether the forced-missing mode was set for this
        // run.
        sb.AppendLine("forceMissing=" + Environment.GetEnvironmentVariable("CLERK_RUNTIME_FORCE_MISSING"));
        foreach (var kind in new[] { RuntimeKind.NodeJs, RuntimeKind.Python })
        {
            try
            {
                var st = await RuntimeProvisioner.GetStatusAsync(kind);
                // Resolving without download lets the status report set what GetStatusAsync says
                // beside what a no-download resolve would pick.
                var dir = await RuntimeProvisioner.ResolveAsync(kind, allowDownload: false);
                sb.AppendLine($"  {kind}: status={st.Source} v={st.Version ?? "-"} | resolve(noDownload)={dir.Source} v={dir.Version ?? "-"}");
            }
            catch (Exception ex) { sb.AppendLine($"  {kind}: ERROR {ex.Message}"); }
        }
        WriteReport(sb.ToString());
    }

    /// <summary>
    /// The report sits directly under the app root, and both entry points overwrite it rather than
    /// append.
    /// </summary>
    public static string ReportPath { get; } = Path.Combine(ClerkServices.AppPaths.RootDir, "runtime-selftest.txt");

    public static async Task RunAsync()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Runtime self-test @ " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine("Root: " + RuntimeProvisioner.Root);
        // Only the exact string "1" turns forced provisioning on; any other value, or an unset
        // variable, leaves it false.
        bool force = Environment.GetEnvironmentVariable("CLERK_RUNTIME_SELFTEST_FORCE") == "1";
        sb.AppendLine("forceProvision=" + force);
        sb.AppendLine();
        // The header is written before any resolving, so a run that hangs during a download still
        // leaves a report showing that it started.
        WriteReport(sb.ToString());
        // The manifest cache is reset only under force, and before the first ResolveAsync call of
        // the run.
        if (force) { RuntimeProvisioner.ResetManifestCache(); }

        var allDirs = new List<string>();   // 累计真实 PathDirs 供注入测试用
        foreach (var kind in new[] { RuntimeKind.NodeJs, RuntimeKind.Python })
        {
            // A kind that is missing or throws contributes an empty list, so the injection test
            // then runs with only the other kind's directories.
            var dirs = await TestKindAsync(sb, kind, force);
            allDirs.AddRange(dirs);
            WriteReport(sb.ToString());
        }

        TestServerInjection(sb, allDirs);
        TestCleanup(sb);
        WriteReport(sb.ToString());
    }

    /// <summary>旧版清理验证：建 1.0.0/2.0.0/3.0.0 三个版本目录后调用 CleanupOldVersions(2)，应只保留最新两个。仅 Dev 自检入口调用，不影响生产。</summary>
    private static void TestCleanup(StringBuilder sb)
    {
        sb.AppendLine("===== cleanup old versions =====");
        try
        {
            var nodeRoot = Path.Combine(RuntimeProvisioner.Root, "node");
            Directory.CreateDirectory(Path.Combine(nodeRoot, "1.0.0"));
            Directory.CreateDirectory(Path.Combine(nodeRoot, "2.0.0"));
            Directory.CreateDirectory(Path.Combine(nodeRoot, "3.0.0"));
            RuntimeProvisioner.CleanupOldVersions(2);   // 应删 1.0.0、保留 2.0.0 与 3.0.0
            // Folder names are sorted by name; if the node folder has gone, the list is empty and
            // the check below reports OK.
            var remain = Directory.Exists(nodeRoot) ? Directory.GetDirectories(nodeRoot).Select(Path.GetFileName).OrderBy(x => x).ToArray() : Array.Empty<string>();
            sb.AppendLine("  remaining: " + string.Join(", ", remain));
            // The result depends only on 1.0.0 being gone; it does not check that 2.0.0 and 3.0.0
            // survived.
            sb.AppendLine(remain.Contains("1.0.0") ? "  RESULT: FAIL (1.0.0 kept)" : "  RESULT: OK");
            // 顺手清掉测试夹具 2.0.0/3.0.0
            try { Directory.Delete(Path.Combine(nodeRoot, "2.0.0"), true); } catch { }
            try { Directory.Delete(Path.Combine(nodeRoot, "3.0.0"), true); } catch { }
        }
        catch (Exception ex) { sb.AppendLine("  ERROR " + ex); }
        sb.AppendLine();
    }

    private static async Task<IReadOnlyList<string>> TestKindAsync(StringBuilder sb, RuntimeKind kind, bool force)
    {
        sb.AppendLine($"===== {kind} =====");
        try
        {
            var prog = new Progress<(long Recv, long Total)>(p =>
            {
                // A progress line is logged only when Recv falls within the first 80 KB after a 5
                // MB boundary. Example: Recv 10,485,800 is 40 bytes past 10 MB, so it logs, and
                // with Total 20,971,520 it prints 50%.
                if (p.Total > 0 && p.Recv % (5 * 1024 * 1024) < 80 * 1024) sb.AppendLine($"  progress: {p.Recv * 100 / p.Total}%");
            });
            // Status messages are appended as they arrive, so the report interleaves them with the
            // progress lines.
            var res = await RuntimeProvisioner.ResolveAsync(
                kind, allowDownload: true, forceProvision: force,
                progress: prog,
                onStatus: s => sb.AppendLine("  status: " + s));

            sb.AppendLine($"  source  = {res.Source} ({res.SourceLabel})");
            sb.AppendLine($"  version = {res.Version ?? "-"}");
            sb.AppendLine($"  exe     = {res.PrimaryExe ?? "-"}");
            sb.AppendLine($"  home    = {res.HomeDir ?? "-"}");
            sb.AppendLine($"  pathdirs= {string.Join(" | ", res.PathDirs)}");

            // An unavailable resolution stops here without running anything and returns no
            // directories.
            if (!res.IsAvailable)
            {
                sb.AppendLine("  RESULT: MISSING");
                sb.AppendLine();
                return Array.Empty<string>();
            }

            // Runs the resolved primary executable with a one-line script; only exit code 0 counts
            // as OK, and stdout should hold the node-ok or py-ok marker.
            var (exit, so, se) = RunWithPath(res, kind);
            sb.AppendLine($"  exec exit={exit}");
            sb.AppendLine("  exec stdout: " + so.Trim());
            if (!string.IsNullOrWhiteSpace(se)) sb.AppendLine("  exec stderr: " + se.Trim());
            sb.AppendLine(exit == 0 ? "  RESULT: OK" : "  RESULT: FAIL");
            sb.AppendLine();
            return res.PathDirs;
        }
        catch (Exception ex) { sb.AppendLine("  RESULT: ERROR " + ex); sb.AppendLine(); return Array.Empty<string>(); }
    }

    /// <summary>用 ServerManager 的注入工具验证：子进程经 where + 一行脚本能跑到 node/python。</summary>
    private static void TestServerInjection(StringBuilder sb, IReadOnlyList<string> dirs)
    {
        sb.AppendLine("===== server PATH injection =====");
        try
        {
            // The four commands are chained with &, so each runs even if an earlier one fails, and
            // the exit code is that of the last one, the node one-liner.
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c where python & where node & python -c \"print('inject-py-ok')\" & node -e \"console.log('inject-node-ok')\"",
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
            };
            // PATH is set through ServerManager's helper rather than a local join, so the test
            // goes through the real injection path.
            ServerManager.ApplyPathToStartInfo(psi, dirs);
            using var p = Process.Start(psi)!;
            var ostd = p.StandardOutput.ReadToEndAsync(); p.StandardError.ReadToEndAsync();
            // Thirty-second limit; on timeout the process is killed and no output goes into the
            // report.
            if (!p.WaitForExit(30000))
            { try { p.Kill(); } catch { } sb.AppendLine("  timeout"); }
            else
            {
                sb.AppendLine($"  exit={p.ExitCode}");
                // Carriage returns are dropped and blank lines skipped, so each where result and
                // marker line appears indented on its own line.
                sb.AppendLine("  stdout:"); foreach (var line in ostd.GetAwaiter().GetResult().Replace("\r", "").Split('\n')) if (line.Trim().Length > 0) sb.AppendLine("    " + line.Trim());
            }
        }
        catch (Exception ex) { sb.AppendLine("  ERROR " + ex); }
        sb.AppendLine();
    }

    /// <summary>用运行时 PathDirs 前置 PATH，执行 node/python 验证。返回 (ExitCode, stdout, stderr)。</summary>
    private static (int Exit, string Out, string Err) RunWithPath(RuntimeResolution res, RuntimeKind kind)
    {
        // Runtime directories come first, so they win over same-named executables later in the
        // inherited PATH; empty entries, including an unset PATH, are dropped. Example: PathDirs
        // [A, B] with PATH "C:\x" gives "A;B;C:\x".
        var fullPath = string.Join(";", res.PathDirs.Concat(new[] { Environment.GetEnvironmentVariable("PATH") ?? "" }).Where(s => !string.IsNullOrEmpty(s)));
        var exe = res.PrimaryExe;
        // The script arguments are fixed per kind; any kind other than NodeJs is run as Python.
        var args = kind == RuntimeKind.NodeJs ? new[] { "-e", "console.log('node-ok ' + process.version)" } : new[] { "-c", "import sys;print('py-ok ' + sys.version.split()[0])" };
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = string.Join(" ", args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)),
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
            };
            // Setting Environment["PATH"] changes only the child's environment, not this
            // process's.
            psi.Environment["PATH"] = fullPath;
            using var p = Process.Start(psi)!;
            var ostd = p.StandardOutput.ReadToEndAsync(); var serr = p.StandardError.ReadToEndAsync();
            // Twenty-second limit; a timeout and a start failure both return exit -1 with the
            // reason in the stderr slot, which the caller reports as FAIL.
            if (!p.WaitForExit(20000))
            { try { p.Kill(); } catch { } return (-1, "", "timeout"); }
            return (p.ExitCode, ostd.GetAwaiter().GetResult(), serr.GetAwaiter().GetResult());
        }
        catch (Exception ex) { return (-1, "", ex.Message); }
    }

    /// <summary>
    /// The file write and the log write each swallow their own exceptions, so a failed file write
    /// never stops the log copy, and neither ever throws into the test.
    /// </summary>
    private static void WriteReport(string text) { try { Directory.CreateDirectory(Path.GetDirectoryName(ReportPath)!); File.WriteAllText(ReportPath, text); } catch { } try { LogService.Write("[RuntimeSelfTest]\n" + text); } catch { } }
}
