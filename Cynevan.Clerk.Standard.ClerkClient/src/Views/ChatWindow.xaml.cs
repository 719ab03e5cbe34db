/*
 * A pop-out chat window: the same chat page as the main window (Views/ChatPage.html in its own
 * WebView2 on the shared WebViewEnvironment), bound to one session. Its page reaches the view model
 * through a ClerkBridge scoped to that session, and reports ready through it, upon which the view
 * model fills the window (OnPopoutReady). Closing it by hand takes it out of the view model's
 * pop-outs (UnregisterPopout); CloseSilently is for the view model, which has already done so.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.ViewModels;

namespace Cynevan.Clerk.Standard.ClerkClient.Views;

public partial class ChatWindow : Window, IChatSurface
{
    private MainViewModel? _vm;
    private readonly CoreWebView2Environment? _env;
    private string? _sessionId;
    /// <summary>True once the core exists, the bridges are registered and navigation has started.</summary>
    private bool _webViewReady;
    private bool _closingSilently;

    /// <summary>
    /// A window not yet bound to a session (TryAttachSession binds it). The view model is the main
    /// window's DataContext; the environment is the shared one when none is given.
    /// </summary>
    public ChatWindow(string title, bool isPopout = true, CoreWebView2Environment? existingEnv = null)
    {
        InitializeComponent();
        Title = title;
        _env = existingEnv;
        _vm = Application.Current?.MainWindow?.DataContext as MainViewModel;
        ChatWebView.ZoomFactor = ConfigService.ChatZoom;
        SetIcon();
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    public ChatWindow(MainViewModel vm, string sessionId, string title, CoreWebView2Environment env)
        : this(title, true, env)
    {
        _vm = vm;
        TryAttachSession(sessionId);
        Title = title;
    }

    public string? SessionId => _sessionId;

    public bool PageReady { get; set; }

    Window IChatSurface.OwnerWindow => this;

    /// <summary>
    /// Binds the window to the session once, before it loads; the session's stored title, when it
    /// has one, becomes the window title. False when already bound or the id is empty.
    /// </summary>
    public bool TryAttachSession(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId) || _sessionId != null) return false;
        _sessionId = sessionId;
        var title = ConfigService.GetSessionTitle(sessionId);
        if (!string.IsNullOrWhiteSpace(title)) Title = title;
        return true;
    }

    // Nothing in a pop-out waits for the page; the bridge sets PageReady and the view model fills it.
    public void NotifyPageReady() { }

    private void SetIcon()
    {
        try
        {
            var ico = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "clerk.ico");
            if (File.Exists(ico)) Icon = BitmapFrame.Create(new Uri(ico, UriKind.Absolute));
        }
        catch
        {
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            ThemeManager.ApplyWpfTheme();
            if (_vm == null || _sessionId == null) return;
            var env = _env ?? await WebViewEnvironment.GetAsync();
            await ChatWebView.EnsureCoreWebView2Async(env);
            var core = ChatWebView.CoreWebView2;
            // Registered before Navigate, so page script reaches them from its first load.
            core.AddHostObjectToScript("clipboard", new ClipboardBridge());
            core.AddHostObjectToScript("clerkHost", new ClerkBridge(this, _vm, _sessionId));
            core.Settings.AreDefaultContextMenusEnabled = false;
            var page = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Views", "ChatPage.html");
            core.Navigate(new Uri(page).AbsoluteUri);
            _webViewReady = true;
        }
        catch (Exception ex)
        {
            LogService.Error("[Popout] load failed: " + ex.Message);
            Close();
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _webViewReady = false;
        try { ChatWebView.Dispose(); } catch { }
        if (!_closingSilently && _vm != null && _sessionId != null)
            _vm.UnregisterPopout(_sessionId, returnToMain: false);
    }

    /// <summary>Closes without telling the view model, for callers that have already dropped this pop-out.</summary>
    public void CloseSilently()
    {
        _closingSilently = true;
        Close();
    }

    public void CloseWindow() => Close();

    public void ActivateWindow()
    {
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Show();
        Activate();
    }

    public void SetZoomFactor(double factor)
    {
        Dispatcher.Invoke(() =>
        {
            try
            {
                ChatWebView.ZoomFactor = Math.Clamp(factor, 0.25, 5.0);
            }
            catch
            {
            }
        });
    }

    public async Task RunScriptAsync(string script)
    {
        if (!_webViewReady) return;
        try
        {
            // CoreWebView2 must be used from the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                await await Dispatcher.InvokeAsync(() => RunScriptCoreAsync(script));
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
        // The window may have closed between the check above and this dispatch.
        if (!_webViewReady) return;
        var core = ChatWebView.CoreWebView2;
        if (core != null) await core.ExecuteScriptAsync(script);
    }

    public async Task<byte[]?> CaptureChatAsync()
    {
        if (!_webViewReady) return null;
        using var ms = new MemoryStream();
        await ChatWebView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
        return ms.ToArray();
    }
}
