/*
 * Installs, updates and starts the lock-screen control component: a Windows service (with its
 * helper) that lets remote control go on while the session is locked. Both files ship with the
 * client under LockService\ and are copied to ProgramData; installing, updating and starting go
 * through one elevated cmd.exe (a UAC prompt). State is read with sc.exe and the files' versions:
 * an installed file older than the shipped one needs an update.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public static class LockServiceInstaller
{
    public const string ServiceName = "ClerkBitLockService";
    private const string ServiceExe = "clerkbit-lock-service.exe";
    private const string HelperExe = "clerkbit-lock-helper.exe";

    private static string BundleDir => Path.Combine(ConfigService.AppDir, "LockService");
    private static string InstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ClerkBit", "LockService");

    public static bool IsInstalled => Sc("query " + ServiceName).ExitCode == 0;

    public static bool IsRunning()
    {
        var (code, output) = Sc("query " + ServiceName);
        return code == 0 && output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Version of the service shipped with this client: the one the installed copy must reach.</summary>
    public static string RequiredServiceVersion => FileVersion(Path.Combine(BundleDir, ServiceExe));
    public static string InstalledServiceVersion => FileVersion(Path.Combine(InstallDir, ServiceExe));
    public static string InstalledHelperVersion => FileVersion(Path.Combine(InstallDir, HelperExe));

    public static bool ServiceNeedsUpdate => IsInstalled && Older(InstalledServiceVersion, RequiredServiceVersion);
    public static bool AnyNeedsUpdate =>
        ServiceNeedsUpdate || (IsInstalled && Older(InstalledHelperVersion, FileVersion(Path.Combine(BundleDir, HelperExe))));

    /// <summary>Installed, current and running.</summary>
    public static bool IsUsable => IsInstalled && !AnyNeedsUpdate && IsRunning();

    public static Task<(bool, string)> StartAsync() =>
        RunElevatedAsync($"sc start {ServiceName}", "锁屏控制组件已启动");

    /// <summary>Copies the shipped files and registers the service to start automatically; force re-copies over an existing install.</summary>
    public static Task<(bool, string)> InstallAsync(bool force)
    {
        if (!File.Exists(Path.Combine(BundleDir, ServiceExe)))
            return Task.FromResult((false, "客户端安装包中缺少锁屏控制组件"));
        if (IsInstalled && !force) return StartAsync();
        var svc = Path.Combine(InstallDir, ServiceExe);
        return RunElevatedAsync(
            $"(sc stop {ServiceName} & sc delete {ServiceName} & ping -n 2 127.0.0.1 >nul & " +
            $"xcopy /y /i /q \"{BundleDir}\" \"{InstallDir}\" && " +
            $"sc create {ServiceName} binPath= \"\\\"{svc}\\\"\" start= auto && sc start {ServiceName})",
            "锁屏控制组件已安装");
    }

    public static async Task<(bool, string)> UpdateAsync()
    {
        var (ok, msg) = await InstallAsync(force: true).ConfigureAwait(false);
        return ok ? (true, "锁屏控制组件已更新到 " + RequiredServiceVersion) : (false, msg);
    }

    private static async Task<(bool, string)> RunElevatedAsync(string commands, string okMessage)
    {
        try
        {
            var psi = new ProcessStartInfo("cmd.exe", "/c " + commands)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var p = Process.Start(psi)!;
            await p.WaitForExitAsync().ConfigureAwait(false);
            return p.ExitCode == 0 || IsRunning() ? (true, okMessage) : (false, "命令失败（退出码 " + p.ExitCode + "）");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return (false, "已取消管理员授权");
        }
        catch (Exception ex)
        {
            LogService.Error("[LockService] " + ex.Message);
            return (false, ex.Message);
        }
    }

    private static (int ExitCode, string Output) Sc(string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("sc.exe", args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            })!;
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            return (p.ExitCode, output);
        }
        catch { return (-1, ""); }
    }

    private static string FileVersion(string path)
    {
        try { return File.Exists(path) ? FileVersionInfo.GetVersionInfo(path).FileVersion ?? "" : ""; }
        catch { return ""; }
    }

    private static bool Older(string installed, string required) =>
        Version.TryParse(required, out var req) && (!Version.TryParse(installed, out var cur) || cur < req);
}
