/*
 * Tears down and rebuilds the signed-in state, switches the message pane between two filtered
 * message directories, recovers from a rejected refresh token through a browser sign-in, and
 * pushes credit and quota figures to the web view. Logout clears connections, the token, models,
 * sessions and queued questions, then runs sign-in again and shuts the app down if that fails.
 * Re-login installs a new token service, reloads the profile, task capability and model configs,
 * and may retry the last prompt. The fields _messageSpace, _messageFilter, _workspacePath and
 * _workDir carry the current pane across these paths, and all UI changes are scripts run in
 * _window.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Cynevan.Clerk.Standard.ClerkClient.Services;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Each teardown step is wrapped on its own, so one failure does not stop the rest; the final
    /// session sync runs before the token service is disposed below.
    /// </summary>
    public async Task LogoutAndReauthAsync()
    {
        // 退出登录：完整清掉当前登录态与界面。
        try { CloseAllPopouts(); } catch { }

        // 退出前最后同步一次会话。
        try { await SyncAgentSessionsAsync(force: true); } catch { }

        // 1) 断开连接、停 worker、清 token。
        try { if (_signalR != null) await _signalR.StopAsync(); } catch { }
        try { if (_worker != null) await _worker.UnregisterAsync(); } catch { }
        StopWorker();
        StopAllSse();
        try { _concierge?.StopStreams(); } catch { }
        IsReady = false;
        Models.Clear(); _selectedModel = null; OnPropertyChanged(nameof(SelectedModelDisplay));
        Sessions.Clear();
        Profile = null; OnPropertyChanged(nameof(ProfileDisplay));
        ConfigService.SetCanUseTask(null);
        TokenService.ClearCachedToken();
        _tokenService?.Dispose(); _tokenService = null;
        ConfigService.SwitchAccount((string)null);

        // 2) 清掉对话体，保证再次登录不会闪回上个用户数据。
        var lastDir = WorkDir;
        _messageSpace = false;
        _messageFilter = "instant";
        _workDir = "";
        if (!string.IsNullOrEmpty(lastDir) && Directory.Exists(lastDir)) _workspacePath = lastDir;
        CloseImConversation();
        _difyProxy.Stop();
        _sessionStreams.Clear();
        ClearQuestionQueues();
        try { QuestionQueueStore.Clear(); } catch { }
        if (_window != null)
            await _window.RunScriptAsync("window.clerk.clearMessages()");

        // 3) 重新走登录：成功就重新启动，否则退出程序。
        if (await InitializeAuthAsync()) await StartAsync();
        else Application.Current.Shutdown();
    }

    private async Task OpenMessageSpaceAsync(string filter, bool closeIm = false)
    {
        try
        {
            // Any filter other than "wecom" (case-insensitive) becomes "instant", and "wecom" also
            // falls back to "instant" unless ConfigService.CanUseWecom is true and _wecomHost is
            // set; for example "WeCom" with CanUseWecom null yields "instant".
            var nextFilter = string.Equals(filter, "wecom", StringComparison.OrdinalIgnoreCase) ? "wecom" : "instant";
            if (nextFilter == "wecom" && (ConfigService.CanUseWecom != true || !_wecomHost))
                nextFilter = "instant";
            var target = nextFilter == "wecom" ? ConciergeService.ConciergeDir : ConfigService.MessagesDir;
            try { Directory.CreateDirectory(target); } catch { }
            // Only on first entry is the current workspace saved in _workDir, so moving between
            // filters does not overwrite the folder to return to.
            if (!_messageSpace) _workDir = _workspacePath;

            // When the same filter is already shown at the same directory, nothing reloads; the
            // conversation is closed only if asked, and input gets focus.
            if (_messageSpace
                && string.Equals(_messageFilter, nextFilter, StringComparison.Ordinal)
                && string.Equals(target, _workspacePath, StringComparison.OrdinalIgnoreCase))
            {
                if (closeIm)
                {
                    CloseImConversation();
                    PushUiState();
                }
                _window?.FocusInput();
                return;
            }

            IsProcessing = false;
            if (closeIm) CloseImConversation();

            _messageSpace = true;
            _messageFilter = nextFilter;
            _workspacePath = target;
            OnPropertyChanged(nameof(WorkspacePath));
            OnPropertyChanged(nameof(WorkspaceDisplay));
            Sessions.Clear();
            _ = _window?.RunScriptAsync("window.clerk.clearMessages()");

            // Before the client is ready, only the cleared list and UI state change; the session
            // id reset, stream reconcile and reloads wait for readiness.
            if (_isReady)
            {
                _sessionId = "";
                await ReconcileSseAsync();
                _ = LoadSessionsAsync();
                if (nextFilter == "instant") _ = RefreshImConversationsAsync();
            }
            PushUiState();
        }
        catch (Exception ex)
        {
            DebugLog("[Message] open message space failed: " + ex.Message);
        }
    }

    private async Task PromptReLoginAsync()
    {
        // Returns quietly when an earlier cancel suppressed prompts, a sign-in is already running,
        // or the client is not ready.
        if (_reLoginPromptSuppressed || IsLoggingIn || !_isReady) return;
        // _reLoginBusy is a 0/1 gate: the first caller swaps it to 1, concurrent callers see 1 and
        // leave, and the finally block resets it.
        if (Interlocked.CompareExchange(ref _reLoginBusy, 1, 0) != 0) return;
        try
        {
            // 先明确告知
            DebugLog("[Auth] refresh token rejected, prompting re-login");
            _window?.RunScriptAsync("addMsg('error'," + JsStr("登录状态已失效，需要重新登录后才能同步数据、获取模型凭证。") + ")");

            // 1) 浏览器登录（OIDC）。
            var verifier = OidcLogin.GenerateCodeVerifier();
            var state = OidcLogin.GenerateState();
            _pendingAuthUrl = OidcLogin.BuildAuthUrl(verifier, state);
            var result = await RunBrowserLoginAsync(_pendingAuthUrl, state);
            if (result == null || !result.Success)
            {
                // 取消 / 超时/不操作：静音后续重复提示，并告知用户后果。
                _reLoginPromptSuppressed = true;
                HideLoginOverlay();
                _window?.RunScriptAsync("addMsg('error'," + JsStr("已取消重新登录：云端同步与模型凭证获取将不可用，可稍后从「退出登录」重新登录。") + ")");
                return;
            }

            // 2) 用授权码换新 token。
            var tokens = await OidcLogin.ExchangeCodeAsync(result.Code, verifier);
            if (tokens == null)
            {
                HideLoginOverlay();
                _window?.RunScriptAsync("addMsg('error'," + JsStr("重新登录失败，请稍后从「退出登录」重试。") + ")");
                return;
            }
            TokenService.SaveCachedToken(tokens);
            // The new service is installed before the old one is disposed, so _tokenService never
            // goes null between them.
            var oldSvc = _tokenService;
            _tokenService = HookTokenService(new TokenService(tokens, SiteUrl));
            oldSvc?.Dispose();
            RebindAfterTokenSwap();

            // 3) 取基本信息。
            var profile = await new ManagementApiService(_tokenService, SiteUrl).GetProfileAsync();
            SetProfile(profile);

            // 4) 拉齐云端 task 权限 + LLM 配置；配置变化时重启 server。
            try { await RefreshTaskCapabilityAsync(); } catch { }
            await LoadLlmConfigsAsync();
            // The server restarts only when the freshly loaded config fingerprint differs from the
            // one last applied.
            if (_llmConfigFingerprint != _llmAppliedFingerprint)
                await RestartServerForLlmKeyAsync(false, false);

            HideLoginOverlay();
            _window?.RunScriptAsync("addMsg('system'," + JsStr("已重新登录，模型凭证已恢复。") + ")");
            // Retries only a prompt from the current session whose last user message was under
            // 600000 ms ago; sent 9 minutes ago it is retried, 11 minutes ago it is not.
            if (_lastPromptParts != null && !string.IsNullOrEmpty(_lastPromptSessionId)
                && _lastPromptSessionId == _sessionId
                && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - StreamsFor(_sessionId).LastUserMsgMs < 10 * 60 * 1000
                && _isReady)
                await RetryLastPromptAsync();
        }
        catch (Exception ex)
        {
            DebugLog("PromptReLogin failed: " + ex.Message);
            HideLoginOverlay();
        }
        finally { Interlocked.Exchange(ref _reLoginBusy, 0); }
    }

    private async Task PushCreditsAsync(bool force = false)
    {
        if (_tokenService == null) return;
        // Cap to once per 60s unless forced.
        if (!force && (DateTime.UtcNow - _lastCreditsAt).TotalSeconds < 60) return;
        // A fetch still in progress makes later calls return at once.
        if (_creditsBusy) return;
        _creditsBusy = true;
        try
        {
            // The time is stamped before the request, so a failing fetch still counts toward the
            // 60-second cap.
            _lastCreditsAt = DateTime.UtcNow;
            var api = new Cynevan.Clerk.Standard.ClerkClient.Services.MyUsageApiService(_tokenService, SiteUrl);
            var snap = await api.GetCreditsAsync();
            // A null snapshot keeps the previous _lastCredits and marks the cache stale; if no
            // earlier value exists, the cache holds null and the UI is not updated.
            bool stale = snap == null;
            if (snap != null) _lastCredits = snap;
            Cynevan.Clerk.Standard.ClerkClient.Services.CreditsCache.Current = _lastCredits;
            Cynevan.Clerk.Standard.ClerkClient.Services.CreditsCache.Stale = stale;
            Cynevan.Clerk.Standard.ClerkClient.Services.CreditsCache.UpdatedAt = DateTime.Now;
            if (_lastCredits == null) return;
            var s = _lastCredits;
            var payload = new
            {
                today = s.TodayCredits,
                month = s.MonthCredits,
                total = s.TotalCredits,
                asOf = s.AsOf,
                unlimited = s.Unlimited,
                stale,
                quota = s.Quota.Select(d => new { dim = d.Dim, limit = d.Limit, used = d.Used, remaining = d.Remaining, ratio = d.Ratio, alert = d.AlertLevel }),
            };
            // The script checks that setCredits exists before calling it, so an unloaded page
            // ignores the payload.
            _window?.RunScriptAsync("window.clerk && window.clerk.setCredits && window.clerk.setCredits(" + System.Text.Json.JsonSerializer.Serialize(payload) + ")");
        }
        catch { /* cached value persists */ }
        finally { _creditsBusy = false; }
    }
}
