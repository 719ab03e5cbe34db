/*
 * Runs the main borderless chat window, which loads a local HTML chat page into an embedded
 * WebView2 and connects it to the view model and to host objects that page script can call.
 * Startup in OnLoaded runs in a fixed order: check the runtime, create the browser core, register
 * the bridges and the message handler, navigate, sign in, get privacy consent, then start the view
 * model. A window-procedure hook supplies resize hit-testing for the borderless edges and the
 * maximized bounds for whichever monitor the window is on. The _webViewReady flag gates every
 * later script call, message post and capture. Calls that may arrive from other threads are
 * marshalled onto the dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.ViewModels;

namespace Cynevan.Clerk.Standard.ClerkClient.Views
{
    public partial class MainWindow : Window, IChatSurface
    {
        /// <summary>
        /// Becomes true only after CoreWebView2 exists, the bridges are registered and navigation
        /// has started. Before that, script runs, message posts and captures do nothing.
        /// </summary>
        private bool _webViewReady = false;
        /// <summary>
        /// Set in OnLoaded from the DataContext. The web-message handlers dereference it with !, so
        /// they rely on OnLoaded having run first.
        /// </summary>
        private MainViewModel? _vm;
        private bool _syncingZoom = false;
        /// <summary>
        /// Win32 message ids, monitor and display-mode flags, and the non-client hit-test codes
        /// that WndProc returns to enable edge resizing.
        /// </summary>
        private const int WM_GETMINMAXINFO = 0x0024;
        private const int WM_NCHITTEST = 0x0084;
        private const uint MONITOR_DEFAULTTONEAREST = 0x00000002;
        private const int ENUM_CURRENT_SETTINGS = -1;
        private const int HTLEFT = 10;
        private const int HTRIGHT = 11;
        private const int HTTOP = 12;
        private const int HTTOPLEFT = 13;
        private const int HTTOPRIGHT = 14;
        private const int HTBOTTOM = 15;
        private const int HTBOTTOMLEFT = 16;
        private const int HTBOTTOMRIGHT = 17;
        // Must equal the MessageWebView Margin used when not maximized, so the WM_NCHITTEST
        // borders bracket the visible content edge.
        private const int ResizeBorder = 6;

        /// <summary>
        /// Plain flag behind PageReady. It is separate from _pageReadyTcs, which is the signal that
        /// the consent flow actually waits on.
        /// </summary>
        private bool _pageReady;
        /// <summary>
        /// Created fresh for each consent prompt. Until one is created, PrivacyConsent has nothing
        /// to complete.
        /// </summary>
        private TaskCompletionSource<bool>? _consentTcs;
        /// <summary>
        /// Holds the last maximize diagnostic that was written, so repeated identical
        /// WM_GETMINMAXINFO messages log only once.
        /// </summary>
        private string? _lastMaximizeLog;
        /// <summary>
        /// A stored or server-side consent version at or above this value counts as already
        /// accepted.
        /// </summary>
        private const int ConsentVersion = 1;

        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", CharSet = CharSet.Unicode)]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX lpmi);

        [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        /// <summary>
        /// Only the value 1 counts as acceptance; any other value declines. If no prompt is
        /// pending, the call is ignored.
        /// </summary>
        public void PrivacyConsent(int accepted)
        {
            _consentTcs?.TrySetResult(accepted == 1);
        }

        /// <summary>
        /// TrySetResult makes repeated ready notifications harmless, and only the first one
        /// releases the wait in EnsurePrivacyConsentAsync.
        /// </summary>
        public void NotifyPageReady() => _pageReadyTcs.TrySetResult(true);

        public bool PageReady
        {
            get => _pageReady;
            set => _pageReady = value;
        }
        public string? SessionId => null;

        // IChatSurface
        Window IChatSurface.OwnerWindow => this;
        /// <summary>
        /// A minimized window counts as not visible even though IsVisible stays true.
        /// </summary>
        public bool IsVisibleOnScreen => IsVisible && WindowState != WindowState.Minimized;

        public void ActivateWindow()
        {
            // Restoring from minimized first lets Activate bring up a usable window instead of a
            // taskbar entry.
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Show();
            Activate();
        }

        public void CloseWindow() => Close();

        /// <summary>
        /// RunContinuationsAsynchronously keeps the consent flow from resuming inline inside
        /// whichever caller invokes NotifyPageReady.
        /// </summary>
        private readonly TaskCompletionSource<bool> _pageReadyTcs =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// The margin is applied once here because StateChanged only fires on later state changes.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            if (ConfigService.TestMode) Title = "Clerk Bit (test)";
            SetTaskbarIcon();
            StateChanged += (_, _) => UpdateResizeMargin();
            Loaded += OnLoaded;
            UpdateResizeMargin();
        }

        private void UpdateResizeMargin()
        {
            try
            {
                // When maximized, the margin is removed so the content fills the screen. In the
                // normal state, a band of ResizeBorder is left where WndProc reports resize edges.
                MessageWebView.Margin = WindowState == WindowState.Maximized
                    ? new Thickness(0)
                    : new Thickness(ResizeBorder);
            }
            catch
            {
            }
        }

        private void SetTaskbarIcon()
        {
            try
            {
                // The icon is optional; when the file is missing, the window keeps its default
                // icon.
                var ico = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "clerk.ico");
                if (!File.Exists(ico))
                    return;

                // Use the largest frame of the icon file.
                var decoder = new IconBitmapDecoder(new Uri(ico, UriKind.Absolute),
                    BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                BitmapFrame? source = null;
                // Picks the widest frame. For example, with frames of 16, 32 and 256 pixels, the
                // 256-pixel frame is used.
                foreach (var frame in decoder.Frames)
                {
                    if (source is null || frame.PixelWidth > source.PixelWidth)
                        source = frame;
                }
                if (source is null)
                    return;
                // Freezing makes the frame immutable so WPF can share it without change tracking.
                if (source.CanFreeze) source.Freeze();
                Icon = source;
            }
            catch
            {
            }
        }

        /// <summary>
        /// The window handle exists only from this point, so the hook can't be added in the
        /// constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Resize hit-testing applies only in the normal state, so neither a maximized nor a
            // minimized window can be dragged by its edges.
            if (msg == WM_NCHITTEST && WindowState == WindowState.Normal)
            {
                try
                {
                    long lp = lParam.ToInt64();
                    // The screen coordinates are signed 16-bit halves of lParam. Monitors left of
                    // or above the primary monitor therefore give negative values, for example low
                    // word 0xFFF6 gives -10.
                    int sx = (short)(lp & 0xFFFF), sy = (short)((lp >> 16) & 0xFFFF);
                    // PointFromScreen turns device pixels into window-relative DIPs, matching
                    // ActualWidth and ActualHeight.
                    var p = PointFromScreen(new Point(sx, sy));
                    int hit = ResizeHitTest(p.X, p.Y, ActualWidth, ActualHeight, ResizeBorder);
                    // A result of 0 means the point is inside the interior. The message then
                    // passes on to default processing unhandled.
                    if (hit != 0) { handled = true; return (IntPtr)hit; }
                }
                catch
                {
                }
            }
            if (msg == WM_GETMINMAXINFO)
            {
                // Uses the monitor the window mostly occupies, so maximizing fits the current
                // screen rather than the primary one.
                IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                if (monitor != IntPtr.Zero)
                {
                    var monitorInfo = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
                    if (GetMonitorInfo(monitor, ref monitorInfo))
                    {
                        // Physical device size of this monitor, used to scale the work area.
                        // Falls back to the unscaled work area if the display mode can't be read.
                        var devMode = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
                        // A physical size of 0 tells ComputeMaximizedWorkArea to keep a scale of 1
                        // on that axis.
                        bool haveMode = !string.IsNullOrEmpty(monitorInfo.szDevice)
                            && EnumDisplaySettings(monitorInfo.szDevice, ENUM_CURRENT_SETTINGS, ref devMode);
                        int pw = haveMode ? devMode.dmPelsWidth : 0;
                        int ph = haveMode ? devMode.dmPelsHeight : 0;

                        var area = ComputeMaximizedWorkArea(monitorInfo.rcMonitor, monitorInfo.rcWork, pw, ph);

                        // The structure is read from lParam, the two maximize fields are
                        // overwritten, and it is written back in place. handled stays false, so
                        // Windows still applies the rest of its default handling.
                        var minMax = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO))!;
                        minMax.ptMaxPosition.X = area.Left;
                        minMax.ptMaxPosition.Y = area.Top;
                        minMax.ptMaxSize.X = area.Width;
                        minMax.ptMaxSize.Y = area.Height;
                        Marshal.StructureToPtr(minMax, lParam, true);
                        LogMaximize(monitorInfo, pw, ph, area);
                    }
                }
            }

            return IntPtr.Zero;
        }

        // Maximized position and size: the monitor-relative work area scaled by the ratio of the
        // monitor's physical device size to its monitor rectangle. Ratios outside 0.5..2 are ignored.
        internal static (int Left, int Top, int Width, int Height) ComputeMaximizedWorkArea(
            RECT rcMonitor, RECT rcWork, int physicalWidth, int physicalHeight)
        {
            // Example: a 1920x1080 monitor rectangle with a 2880x1620 physical mode gives scales
            // of 1.5. A work area of (0,0)-(1920,1040) then becomes position (0,0) and size
            // 2880x1560.
            int monWidth = rcMonitor.Right - rcMonitor.Left;
            int monHeight = rcMonitor.Bottom - rcMonitor.Top;
            double xScale = 1, yScale = 1;
            // A zero or negative size on either side leaves that axis unscaled, which also avoids
            // dividing by zero.
            if (physicalWidth > 0 && monWidth > 0)
                xScale = (double)physicalWidth / monWidth;
            if (physicalHeight > 0 && monHeight > 0)
                yScale = (double)physicalHeight / monHeight;
            if (xScale < 0.5 || xScale > 2) xScale = 1;
            if (yScale < 0.5 || yScale > 2) yScale = 1;

            // The offsets are relative to the monitor's own origin, which is the form
            // WM_GETMINMAXINFO expects for the maximized position.
            return (
                (int)Math.Round((rcWork.Left - rcMonitor.Left) * xScale),
                (int)Math.Round((rcWork.Top - rcMonitor.Top) * yScale),
                (int)Math.Round((rcWork.Right - rcWork.Left) * xScale),
                (int)Math.Round((rcWork.Bottom - rcWork.Top) * yScale));
        }

        /// <summary>
        /// Failures are swallowed so that logging can never break message handling.
        /// </summary>
        private void LogMaximize(MONITORINFOEX info, int physicalWidth, int physicalHeight,
            (int Left, int Top, int Width, int Height) area)
        {
            try
            {
                string message =
                    $"[Maximize] monitor={info.szDevice} " +
                    $"monitor=({info.rcMonitor.Left},{info.rcMonitor.Top},{info.rcMonitor.Right},{info.rcMonitor.Bottom}) " +
                    $"work=({info.rcWork.Left},{info.rcWork.Top},{info.rcWork.Right},{info.rcWork.Bottom}) " +
                    $"physical={physicalWidth}x{physicalHeight} " +
                    $"maxPos=({area.Left},{area.Top}) maxSize={area.Width}x{area.Height}";
                if (message != _lastMaximizeLog)
                {
                    _lastMaximizeLog = message;
                    LogService.Write(message);
                }
            }
            catch
            {
            }
        }

        // Resize edge under WM_NCHITTEST for the borderless window. x/y are WPF-DIP coordinates from
        // the window's top-left; `border` is the resizable band in DIPs. Corners win over edges,
        // edges over interior (0).
        internal static int ResizeHitTest(double x, double y, double w, double h, int border)
        {
            // The comparisons are inclusive. With w=800 and border=6, x=6 still counts as left and
            // x=794 as right.
            bool left = x <= border, right = x >= w - border;
            bool top = y <= border, bottom = y >= h - border;
            // Corners are tested first, so a point within the band on two sides returns a diagonal
            // code. For example, (798,599) in an 800x600 window gives HTBOTTOMRIGHT, 17.
            if (top && left) return HTTOPLEFT;
            if (top && right) return HTTOPRIGHT;
            if (bottom && left) return HTBOTTOMLEFT;
            if (bottom && right) return HTBOTTOMRIGHT;
            if (left) return HTLEFT;
            if (right) return HTRIGHT;
            if (top) return HTTOP;
            if (bottom) return HTBOTTOM;
            return 0;
        }

        /// <summary>
        /// This method is async void, so every failure is caught below, logged, shown to the user,
        /// and followed by shutdown.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Without a MainViewModel as DataContext, the window stays blank and no startup
                // steps run.
                if (DataContext is not MainViewModel vm) return;
                _vm = vm;
                vm.InitializeWebView(this);
                // Log the process DPI awareness and scale for diagnosing zoom/resize issues.
                try
                {
                    LogService.Write($"[Dpi] awareness={DpiBootstrap.AwarenessText} scale={VisualTreeHelper.GetDpi(this).PixelsPerDip:0.##}");
                }
                catch
                {
                }

                var indexPath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "Views", "ChatPage.html");

                // When the runtime is missing and can't be installed, that method has already
                // started shutdown, so this method only stops.
                if (!EnsureWebView2Runtime()) return;

                var webView = MessageWebView;
                // The shared environment is awaited before EnsureCoreWebView2Async so the control
                // binds to it, not to a default one.
                CoreWebView2Environment env = await WebViewEnvironment.GetAsync();
                await webView.EnsureCoreWebView2Async(env);

                MessageWebView.ZoomFactorChanged += OnCoreZoomFactorChanged;
                try
                {
                    // Let files dragged onto the web view reach the drop handlers.
                    MessageWebView.AllowExternalDrop = true;
                }
                catch
                {
                }

                // Host objects and the message handler are registered before Navigate, so page
                // script can reach them from its first load.
                MessageWebView.CoreWebView2.AddHostObjectToScript("clipboard", new ClipboardBridge());
                MessageWebView.CoreWebView2.AddHostObjectToScript("clerkHost", new ClerkBridge(this, vm));
                MessageWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

                MessageWebView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                MessageWebView.CoreWebView2.Navigate(new Uri(indexPath).AbsoluteUri);
                // Set only after navigation starts. Script calls made before this point, including
                // the one in ApplyStoredZoom, would otherwise be dropped or hit a missing core.
                _webViewReady = true;
                vm.ApplyStoredZoom();

                // A failed sign-in ends the application before consent is ever asked.
                bool authed = await vm.InitializeAuthAsync();
                if (!authed)
                {
                    Application.Current?.Shutdown();
                    return;
                }

                bool accepted = await EnsurePrivacyConsentAsync(vm);
                if (!accepted)
                {
                    Application.Current?.Shutdown();
                    return;
                }

                // The view model starts only after both sign-in and consent succeed.
                await vm.StartAsync();
            }
            catch (Exception ex)
            {
                App.LogCrash("MainWindow.OnLoaded", ex);
                LogService.Error("[Start] MainWindow.OnLoaded failed: " + ex);
                // The shown message is a localized startup-failure notice followed by the
                // exception text.
                MessageBox.Show(this, "Clerk Bit 启动失败：\n" + ex.Message, "Clerk Bit",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current?.Shutdown();
            }
        }

        private bool EnsureWebView2Runtime()
        {
            if (WebView2Installer.IsRuntimeInstalled()) return true;
            LogService.Error("[Start] WebView2 Runtime not found");
            App.LogCrash("WebView2RuntimeMissing", new InvalidOperationException("WebView2 Runtime not installed"));
            // If the user declines installation, shutdown begins and false is returned. OnLoaded
            // then stops without touching the browser.
            var consent = new WebView2PromptWindow { Owner = this };
            if (consent.ShowDialog() != true)
            {
                Application.Current?.Shutdown();
                return false;
            }
            var installer = new WebView2InstallWindow { Owner = this };
            // The runtime is checked again after the install dialog, because a dialog result of
            // true alone doesn't prove the install worked.
            if (installer.ShowDialog() == true && WebView2Installer.IsRuntimeInstalled())
                return true;
            MessageBox.Show(this,
                "未能自动安装 WebView2 Runtime。请手动安装后重新启动 Clerk Bit。",
                "Clerk Bit 启动失败", MessageBoxButton.OK, MessageBoxImage.Error);
            Application.Current?.Shutdown();
            return false;
        }

        private async Task<bool> EnsurePrivacyConsentAsync(MainViewModel vm)
        {
            try
            {
                // Consent is tracked per user and machine. The name falls back to the email, then
                // to "default", so the key is never empty, for example "ann@PC01".
                var username = vm.Profile?.Username;
                if (string.IsNullOrEmpty(username)) username = vm.Profile?.Email;
                if (string.IsNullOrEmpty(username)) username = "default";
                var machineName = Environment.MachineName;
                var consentKey = $"{username}@{machineName}";
                // A locally cached version skips the server round trip.
                if (ConfigService.GetConsentVersion(consentKey) >= ConsentVersion)
                    return true;

                var serverVersion = await vm.GetServerConsentVersionAsync(machineName);
                if (serverVersion >= ConsentVersion)
                {
                    // A server record is cached under the same key so later starts are answered
                    // locally.
                    ConfigService.SetConsentVersion(consentKey, serverVersion);
                    return true;
                }

                // Waits for the page's ready signal but no longer than 20 seconds, so a page that
                // never reports ready still gets the prompt script.
                await Task.WhenAny(_pageReadyTcs.Task, Task.Delay(20_000));

                _consentTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The guarded expression does nothing if the page has not defined the function. In
                // that case only a PrivacyConsent call can complete the wait.
                await RunScriptAsync("window.clerk && window.clerk.showPrivacyConsent && window.clerk.showPrivacyConsent()");
                var accepted = await _consentTcs.Task;
                if (accepted)
                {
                    // The local record is written before the server submission, so a failed submit
                    // still leaves this machine marked as accepted.
                    ConfigService.SetConsentVersion(consentKey, ConsentVersion);
                    await vm.SubmitConsentAsync(ConsentVersion, machineName);
                }
                return accepted;
            }
            catch
            {
                return true;
            }
        }

        public bool WebViewReady => _webViewReady;

        public void SetZoomFactor(double factor)
        {
            // Invoke is synchronous, so callers on any thread return only after the zoom has been
            // applied.
            Dispatcher.Invoke(() =>
            {
                try
                {
                    // Clamped to the range 0.25 to 5.0, the same range used when reading the zoom
                    // back in OnCoreZoomFactorChanged.
                    if (factor < 0.25) factor = 0.25;
                    if (factor > 5.0) factor = 5.0;
                    // While this flag is set, any ZoomFactorChanged raised by the assignment is
                    // ignored, so a zoom set from outside is not echoed back to the view model.
                    _syncingZoom = true;
                    try
                    {
                        MessageWebView.ZoomFactor = factor;
                    }
                    finally
                    {
                        _syncingZoom = false;
                    }
                }
                catch
                {
                }
            });
        }

        private void OnCoreZoomFactorChanged(object? sender, EventArgs e)
        {
            if (_syncingZoom) return;
            try
            {
                var factor = MessageWebView.ZoomFactor;
                if (factor < 0.25) factor = 0.25;
                if (factor > 5.0) factor = 5.0;
                // Converted to a whole percentage, so a factor of 1.254 becomes 125.
                var zoomPct = (int)Math.Round(factor * 100);
                // No change is reported when the percentage already matches the stored zoom, for
                // example 125 against 1.25.
                if (Math.Abs(zoomPct / 100.0 - ConfigService.ChatZoom) < 0.001)
                {
                    return;
                }
                _vm?.SetChatZoomFromNative(zoomPct);
            }
            catch
            {
            }
        }

        public async Task RunScriptAsync(string script)
        {
            if (!_webViewReady) return;
            var app = Application.Current;
            try
            {
                // Callers may run on a thread-pool thread; CoreWebView2 must be used from the UI
                // thread (RPC_E_WRONG_THREAD otherwise).
                if (app?.Dispatcher != null && !app.Dispatcher.CheckAccess())
                {
                    // InvokeAsync yields the Task returned by RunScriptCoreAsync. The second await
                    // waits for the script itself, not just for the dispatch.
                    await await app.Dispatcher.InvokeAsync(() => RunScriptCoreAsync(script));
                    return;
                }
                await RunScriptCoreAsync(script);
            }
            catch
            {
            }
        }

        private async Task RunScriptCoreAsync(string script)
        {
            // Re-check under the dispatcher: the window can close between the public wrapper's check
            // and this callback being dispatched, leaving CoreWebView2 disposed.
            if (!_webViewReady) return;
            try
            {
                // A core of null means the control was never initialized or has already been torn
                // down.
                CoreWebView2? core = MessageWebView.CoreWebView2;
                if (core == null) return;
                await core.ExecuteScriptAsync(script);
            }
            catch
            {
            }
        }

        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // The payload is expected to be a JSON object whose "t" property selects the
                // action. Any other shape or an unknown type is ignored.
                var json = e.WebMessageAsJson ?? e.TryGetWebMessageAsString();
                if (string.IsNullOrWhiteSpace(json)) return;
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                var type = root.TryGetProperty("t", out var t) ? t.GetString() : "";
                if (type == "rd-input")
                {
                    // The whole original JSON is forwarded, not just selected fields.
                    _vm!.RemoteDesktopSendInputAsync(json);
                    return;
                }
                if (type == "rd-hello")
                {
                    _vm!.RemoteDesktopHelloAsync();
                    return;
                }
                if (type == "rd-focus")
                {
                    // A numeric "on" that is nonzero means the remote view has focus, which turns
                    // accelerator keys off. A missing or non-numeric value turns them back on.
                    bool on = root.TryGetProperty("on", out var fv) && fv.ValueKind == JsonValueKind.Number && fv.GetInt32() != 0;
                    SetRdAcceleratorKeys(!on);
                    return;
                }
                if (type == "rd-open")
                {
                    var wid = root.TryGetProperty("workerId", out var w) ? w.GetString() ?? "" : "";
                    var machine = root.TryGetProperty("machine", out var mc) ? mc.GetString() ?? "" : "";
                    // Runs without awaiting so the message handler returns at once.
                    // HandleRdOpenAsync catches its own failure and always posts a reply.
                    _ = HandleRdOpenAsync(wid, machine);
                    return;
                }
            }
            catch
            {
            }
        }

        // Answers the page's rd-open request with an rd-open-result message.
        private async Task HandleRdOpenAsync(string workerId, string machine)
        {
            string payloadJson;
            try
            {
                payloadJson = await _vm!.RemoteDesktopOpenAsync(workerId, machine, 30);
            }
            catch (Exception ex)
            {
                // A failed open is reported in the same shape, with ok false and the exception
                // message.
                payloadJson = JsonSerializer.Serialize(new { ok = false, message = ex.Message });
            }
            // The result is nested as a JSON string inside the outer message, so the page parses
            // it a second time.
            await PostRdMessageAsync(JsonSerializer.Serialize(new { t = "rd-open-result", result = payloadJson }));
        }

        // Posts a JSON message to the page's remote-desktop view.
        public async Task PostRdMessageAsync(string json)
        {
            if (!_webViewReady) return;
            var app = Application.Current;
            try
            {
                // As in RunScriptAsync, CoreWebView2 has to be used on the UI thread, so calls
                // from other threads are dispatched there.
                if (app?.Dispatcher != null && !app.Dispatcher.CheckAccess())
                {
                    await app.Dispatcher.InvokeAsync(() => PostRdMessageCore(json));
                    return;
                }
                PostRdMessageCore(json);
            }
            catch
            {
            }
        }

        private void PostRdMessageCore(string json)
        {
            try
            {
                MessageWebView.CoreWebView2?.PostWebMessageAsJson(json);
            }
            catch
            {
            }
        }

        // Browser accelerator keys are disabled while the remote-desktop view has focus, so
        // keystrokes reach the remote machine.
        private void SetRdAcceleratorKeys(bool enabled)
        {
            try
            {
                CoreWebView2? core = MessageWebView.CoreWebView2;
                // The setting is written only when it actually changes, so repeated focus messages
                // cost nothing.
                if (core != null && core.Settings.AreBrowserAcceleratorKeysEnabled != enabled)
                    core.Settings.AreBrowserAcceleratorKeysEnabled = enabled;
            }
            catch
            {
            }
        }

        public async Task<byte[]?> CaptureChatAsync()
        {
            if (!_webViewReady) return null;
            using var ms = new MemoryStream();
            // Captures the visible part of the page as PNG into memory and returns the bytes.
            await MessageWebView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Focus is requested through page script, so it has no effect before the web view is
        /// ready.
        /// </summary>
        public void FocusInput() => RunScriptAsync("window.clerk && window.clerk.focusInput && window.clerk.focusInput()");
    }
}
