/*
 * Checks for and installs ClickOnce updates, then restarts the client into the new version.
 * CheckForUpdateAsync reports its state through an UpdateCheckResult and turns deployment errors
 * into text instead of throwing. BeginUpgradeAsync downloads and installs the update, then calls
 * RestartIntoUpdatedVersion; it returns null on success or a user-facing message. Both first test
 * IsClickOnceDeployed, so a build that was not network-deployed gets the same unsupported message
 * and never touches ApplicationDeployment.CurrentDeployment.
 */
using System;
using System.Deployment.Application;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    /// <summary>
    /// Client self-update via ClickOnce. Network deploy only; local builds are
    /// treated as unsupported.
    /// </summary>
    public static class ClientUpdateService
    {

        public static bool IsClickOnceDeployed
        {
            get
            {
                // Any exception while querying deployment state is reported as not deployed.
                try
                {
                    return ApplicationDeployment.IsNetworkDeployed;
                }
                catch
                {
                    return false;
                }
            }
        }

        public static Version CurrentVersion
        {
            get
            {
                try
                {
                    if (ApplicationDeployment.IsNetworkDeployed)
                    {
                        Version deployed = ApplicationDeployment.CurrentDeployment.CurrentVersion;
                        if (deployed is not null)
                        {
                            return deployed;
                        }
                    }
                }
                catch
                {
                }

                return Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
            }
        }

        public static string CurrentVersionText => CurrentVersion.ToString();

        public static bool IsNewer(string? version, string? baseline)
        {
            // Both strings must parse, and the comparison is numeric per component, so "1.10.0" is
            // newer than "1.9.5"; a null or unparsable input gives false.
            return Version.TryParse(version, out Version? v)
                   && Version.TryParse(baseline, out Version? b)
                   && v > b;
        }

        public static Task<UpdateCheckResult> CheckForUpdateAsync()
        {
            // The check is a blocking network call, so it runs on the thread pool.
            return Task.Run(() =>
            {
                UpdateCheckResult result = new() { CurrentVersion = CurrentVersionText };
                if (!IsClickOnceDeployed)
                {
                    result.Supported = false;
                    result.Error = "当前为本地构建，不支持在线更新。";
                    return result;
                }

                result.Supported = true;
                try
                {
                    UpdateCheckInfo info = ApplicationDeployment.CurrentDeployment.CheckForDetailedUpdate();
                    result.HasUpdate = info.UpdateAvailable;
                    // IsUpdateRequired is set only when an update is actually available.
                    result.IsUpdateRequired = info.UpdateAvailable && info.IsUpdateRequired;
                    if (info.UpdateAvailable && info.AvailableVersion is not null)
                    {
                        result.LatestVersion = info.AvailableVersion.ToString();
                    }
                }
                catch (Exception ex)
                {
                    // On failure, Error holds the message, HasUpdate and IsUpdateRequired stay
                    // false, and LatestVersion stays empty.
                    result.Error = ex.Message;
                }

                return result;
            });
        }

        /// <summary>
        /// 下载并安装新版本, 然后重启. Must run on the UI thread for the restart.
        /// </summary>
        public static async Task<string?> BeginUpgradeAsync(Action<string>? onStatus = null)
        {
            if (!IsClickOnceDeployed)
            {
                return "当前为本地构建，不支持在线更新。";
            }

            try
            {
                onStatus?.Invoke("正在下载并安装新版本…");
                // ConfigureAwait(true) resumes on the captured context, so after the download the
                // status callback and the restart run back on the calling UI thread.
                await Task.Run(() => ApplicationDeployment.CurrentDeployment.Update()).ConfigureAwait(true);
                onStatus?.Invoke("更新完成，正在重启程序…");
                // RestartIntoUpdatedVersion swallows its own failures, so reaching this call
                // always ends in a null (success) result.
                RestartIntoUpdatedVersion();
                return null;
            }
            catch (DeploymentDownloadException dex)
            {
                // The specific deployment exceptions are caught before the general handler, so
                // each one gets its own message.
                return "下载新版本失败，请检查网络后重试：" + dex.Message;
            }
            catch (InvalidDeploymentException idx)
            {
                return "ClickOnce 部署已损坏：" + idx.Message;
            }
            catch (InvalidOperationException ioex)
            {
                return "当前无法更新（可能已在更新中）：" + ioex.Message;
            }
            catch (Exception ex)
            {
                return "更新失败：" + ex.Message;
            }
        }

        private static void RestartIntoUpdatedVersion()
        {
            // Release single-instance mutex first so the relaunched process is not
            // treated as a second instance.
            App.ReleaseInstanceMutex();

            try
            {
                // Application.Restart is tried first; if it throws, the executable is started
                // directly through the shell.
                System.Windows.Forms.Application.Restart();
                return;
            }
            catch
            {
                try
                {
                    string? exe = System.Windows.Forms.Application.ExecutablePath;
                    if (!string.IsNullOrEmpty(exe))
                    {
                        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
                    }
                }
                catch
                {
                }
            }
            finally
            {
                // This finally block also runs after the successful return above, so the current
                // WPF application shuts down in every case.
                try
                {
                    Application.Current?.Shutdown();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A plain mutable result filled by CheckForUpdateAsync. The version strings default to
        /// empty rather than null, and Error stays null when the check completed.
        /// </summary>
        public sealed class UpdateCheckResult
        {
            public string CurrentVersion = "";
            public string LatestVersion = "";
            public bool HasUpdate;
            public bool IsUpdateRequired;
            public bool Supported;
            public string? Error;
        }
    }
}
