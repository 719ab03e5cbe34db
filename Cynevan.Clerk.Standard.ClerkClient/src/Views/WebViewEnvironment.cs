/*
 * The one CoreWebView2Environment that the main window and every pop-out ChatWindow share, so all
 * chat pages run in one browser process with one profile. Its user-data folder is "WebView2"
 * under the client's root folder (ClerkServices.AppPaths), beside its config, data and logs.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Cynevan.Clerk.Standard.ClerkClient.Views;

public static class WebViewEnvironment
{
    private static readonly object Gate = new();
    private static Task<CoreWebView2Environment>? _task;

    public static string UserDataFolder => Path.Combine(ClerkServices.AppPaths.RootDir, "WebView2");

    /// <summary>
    /// Creates the environment on the first call and hands every later caller the same one; a
    /// failed creation is tried again on the next call.
    /// </summary>
    public static Task<CoreWebView2Environment> GetAsync()
    {
        lock (Gate)
        {
            if (_task == null || _task.IsFaulted || _task.IsCanceled)
            {
                Directory.CreateDirectory(UserDataFolder);
                _task = CoreWebView2Environment.CreateAsync(null, UserDataFolder);
            }
            return _task;
        }
    }
}
