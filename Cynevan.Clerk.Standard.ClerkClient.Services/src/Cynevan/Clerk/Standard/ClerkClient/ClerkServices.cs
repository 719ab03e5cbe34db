/*
 * Holds process-wide services that platform code assigns. The interface slots stay null until set,
 * and SecretVault throws when SecretProtector is missing.
 */
using Cynevan.Clerk.Standard.ClerkClient.Abstractions;
using System.IO;

namespace Cynevan.Clerk.Standard.ClerkClient;

/// <summary>
/// 框架服务入口。
/// </summary>
public static class ClerkServices
{
    /// <summary>
    /// 临时根目录：系统临时目录下、以应用根目录名命名的子目录。
    /// </summary>
    public static string TempRoot => Path.Combine(Path.GetTempPath(), Path.GetFileName(AppPaths.RootDir));

    public static ISecretProtector? SecretProtector { get; set; }
    public static IRuntimePlatform? RuntimePlatform { get; set; }
    public static IUpdateService? UpdateService { get; set; }
    public static IProcessGuard? ProcessGuard { get; set; }
    /// <summary>
    /// TempRoot reads this on every access, so a replacement changes the temp folder name too.
    /// </summary>
    public static IAppPaths AppPaths { get; set; } = new DefaultAppPaths();
}
