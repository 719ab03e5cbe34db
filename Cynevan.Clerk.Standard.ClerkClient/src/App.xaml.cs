/*
 * The client's start. One instance runs per app-data root (a named mutex); a second start wakes
 * the first through a named event, which brings its window to the front, and exits. The first
 * instance loads the settings, assigns the Windows implementations of the ClerkServices slots,
 * starts the secret tools and hands them to the MCP proxy, and shows the main window with a new
 * MainViewModel as its DataContext; the window's Loaded handler runs the rest of the start-up.
 * The statics are what the other classes call on the app: crash log, balloons, bringing the
 * window forward and releasing the instance mutex before a restart.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.ViewModels;
using Cynevan.Clerk.Standard.ClerkClient.Views;
using Cynevan.Clerk.Standard.Secrets;

namespace Cynevan.Clerk.Standard.ClerkClient
{
    public partial class App : Application
    {
        private static readonly object MutexGate = new();
        private static Mutex? _instanceMutex;
        /// <summary>
        /// Signalled by a second start; kept registered for the life of the process so each later
        /// start brings the window forward again.
        /// </summary>
        private static EventWaitHandle? _activateEvent;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ConfigService.LoadSettings();

            // Named after the root folder, so a test-mode client (its own root) runs beside the
            // normal one. "Local\" keeps the names to this Windows session.
            string name = @"Local\" + Path.GetFileName(ClerkServices.AppPaths.RootDir);
            _instanceMutex = new Mutex(true, name + ".Instance", out bool first);
            _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Activate");
            if (!first)
            {
                _activateEvent.Set();
                _instanceMutex.Dispose();
                _instanceMutex = null;
                Shutdown();
                return;
            }
            ThreadPool.RegisterWaitForSingleObject(_activateEvent, (_, _) => BringMainWindowToFront(),
                null, Timeout.Infinite, executeOnlyOnce: false);

            ClerkServices.SecretProtector = new SecretProtector();
            ClerkServices.RuntimePlatform = new WindowsRuntimePlatform();
            ClerkServices.UpdateService = new ClickOnceUpdateService();

            SecretToolHost.Initialize(ConfigService.DataHome);
            McpProxyService.SecretToolHandler = SecretToolHost.Handle;

            var window = new MainWindow { DataContext = new MainViewModel() };
            MainWindow = window;
            ThemeManager.ApplyWpfTheme();
            window.Show();
            TrayIcon.Create();
            MainViewModel.MessageBalloonHandler = (title, text, onClick) =>
                Dispatcher.InvokeAsync(() => TrayIcon.Current?.ShowBalloon(title, text, onClick));
        }

        protected override void OnExit(ExitEventArgs e)
        {
            TrayIcon.Current?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// Appends the failure, with its stack, to clerk-crash.log in the client's log folder
        /// (listed by the log panel with the other client logs). Never throws.
        /// </summary>
        public static void LogCrash(string where, Exception ex)
        {
            try
            {
                string dir = LogService.LogsDirEffective;
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "clerk-crash.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {where}: {ex}{Environment.NewLine}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows a balloon from any thread: through MainViewModel.MessageBalloonHandler when one is
        /// set (it takes the click action), otherwise as a tray balloon, which takes none.
        /// </summary>
        public static void ShowMessageBalloon(string title, string text, Action? onClick)
        {
            Current?.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    var handler = MainViewModel.MessageBalloonHandler;
                    if (handler != null) handler(title, text, onClick);
                    else TrayIcon.Current?.ShowBalloon(title, text);
                }
                catch (Exception ex)
                {
                    LogService.Warn("[Balloon] " + ex.Message);
                }
            });
        }

        /// <summary>Tells the user the client now runs the new version; a click opens the window.</summary>
        public static void ShowUpgradedBalloon(string version, bool auto)
        {
            ShowMessageBalloon("Clerk Bit 已升级",
                "客户端已" + (auto ? "自动" : "") + "升级到 v" + version + "，点击查看新功能。",
                BringMainWindowToFront);
        }

        /// <summary>
        /// Restores and activates the main window from any thread. Toggling Topmost lifts it above
        /// the window that has the focus (e.g. the browser after sign-in).
        /// </summary>
        public static void BringMainWindowToFront()
        {
            Current?.Dispatcher.InvokeAsync(() =>
            {
                if (Current.MainWindow is not MainWindow window) return;
                window.ActivateWindow();
                window.Topmost = true;
                window.Topmost = false;
            });
        }

        /// <summary>
        /// Lets a restarted process take the single-instance mutex while this one shuts down.
        /// Called on the UI thread, which owns the mutex; safe to call twice.
        /// </summary>
        public static void ReleaseInstanceMutex()
        {
            lock (MutexGate)
            {
                if (_instanceMutex is null) return;
                try
                {
                    _instanceMutex.ReleaseMutex();
                }
                catch
                {
                }
                _instanceMutex.Dispose();
                _instanceMutex = null;
            }
        }
    }
}
