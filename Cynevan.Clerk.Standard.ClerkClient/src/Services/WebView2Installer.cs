/*
 * Finds out whether the WebView2 Runtime the chat page needs is installed, and installs it when the
 * user agrees: it downloads Microsoft's Evergreen bootstrapper from its official link and runs it
 * silently, which fetches and installs the current runtime for the machine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    public static class WebView2Installer
    {
        /// <summary>Microsoft's permanent link to the Evergreen WebView2 Runtime bootstrapper.</summary>
        private const string BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        /// <summary>
        /// True when a WebView2 Runtime (or a browser channel that serves as one) reports a version.
        /// </summary>
        public static bool IsRuntimeInstalled()
        {
            try
            {
                return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
            }
            catch
            {
                // WebView2RuntimeNotFoundException, or the loader itself missing.
                return false;
            }
        }

        /// <summary>
        /// Downloads the bootstrapper to the temp folder and runs it with /silent /install, reporting
        /// each stage through onStatus. True when it exits with 0; failures are logged and give false.
        /// </summary>
        public static async Task<bool> InstallAsync(Action<string>? onStatus = null)
        {
            string setup = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
            try
            {
                onStatus?.Invoke("正在下载 WebView2 Runtime 安装程序…");
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
                {
                    byte[] bytes = await http.GetByteArrayAsync(BootstrapperUrl);
                    await File.WriteAllBytesAsync(setup, bytes);
                }

                onStatus?.Invoke("正在安装 WebView2 Runtime，请稍候…");
                using var process = Process.Start(new ProcessStartInfo(setup, "/silent /install") { UseShellExecute = true });
                if (process is null) return false;
                await process.WaitForExitAsync();
                LogService.Write("[WebView2] bootstrapper exit code " + process.ExitCode);
                return process.ExitCode == 0;
            }
            catch (Exception ex)
            {
                LogService.Error("[WebView2] install failed: " + ex.Message);
                return false;
            }
            finally
            {
                try { File.Delete(setup); } catch { }
            }
        }
    }
}
