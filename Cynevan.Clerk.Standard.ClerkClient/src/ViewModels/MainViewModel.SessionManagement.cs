/*
 * Manages chat sessions against the local helper server over HTTP. It keeps the in-memory Sessions
 * list, popout windows, per-session queues and the WebView page in step with the server. Pin and
 * archive changes are persisted through ConfigService first, then mirrored onto the loaded
 * SessionInfo and repainted. Deletes go to the server first, aborting any stream and removing
 * children depth-first, and only after success are local traces purged on the dispatcher thread.
 * Resend and retry both truncate server history from a chosen message onward, reload the
 * transcript and send the text again, while a remote controller relays numbered ops instead.
 * Sign-in prefers a cached token and otherwise loops browser logins whose dialog buttons complete
 * a shared TaskCompletionSource; UI pushes are coalesced into one timer tick.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Services.Remote;
using Cynevan.Clerk.Standard.ClerkClient.Views;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Empty ids are ignored. A session missing from Sessions still has its flag persisted and the
    /// lists refreshed. The reload is started without being awaited, and the change is pushed to
    /// remote hosts.
    /// </summary>
    public void SetSessionPinned(string sessionId, bool pinned)
    {
        if (string.IsNullOrEmpty(sessionId))
        {
            return;
        }
        ConfigService.SetSessionPinned(sessionId, pinned);
        SessionInfo sessionInfo = Sessions.FirstOrDefault(x => x.Id == sessionId);
        if (sessionInfo != null)
        {
            sessionInfo.IsPinned = pinned;
        }
        RefreshLiveList();
        LoadSessionsAsync();
        PushSessionsToRemoteHosts();
    }

    /// <summary>
    /// The flag is persisted before the in-memory SessionInfo is updated, and the UI state push
    /// happens whether or not the session is loaded locally.
    /// </summary>
    public void SetSessionArchived(string sessionId, bool archived)
    {
        if (string.IsNullOrEmpty(sessionId))
        {
            return;
        }
        ConfigService.SetSessionArchived(sessionId, archived);
        SessionInfo sessionInfo = Sessions.FirstOrDefault(x => x.Id == sessionId);
        if (sessionInfo != null)
        {
            sessionInfo.IsArchived = archived;
        }
        PushUiState();
        // Only archiving the session shown in the main window changes the screen. The transcript
        // is cleared and the first other non-archived session is loaded, or a new session starts
        // when none is left.
        if (archived && sessionId == _sessionId)
        {
            _window?.RunScriptAsync("window.clerk.clearMessages()");
            SessionInfo nextSession = Sessions.FirstOrDefault(x => !x.IsArchived && x.Id != sessionId);
            if (nextSession != null)
            {
                LoadSessionHistory(nextSession.Id);
            }
            else
            {
                NewSessionAsync();
            }
        }
    }

    /// <summary>
    /// Truncates a session's server history from messageId to the end, inclusive, by fetching the
    /// full list and deleting each collected id in server order. Example: history [a, b, c, d] with
    /// messageId b deletes b, c and d. When messageId is absent, nothing is deleted.
    /// </summary>
    private async Task DeleteMessagesFromAsync(string sessionId, string messageId)
    {
        if (string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(messageId))
        {
            return;
        }
        try
        {
            using HttpResponseMessage resp = await _http.GetAsync("/session/" + Uri.EscapeDataString(sessionId) + "/message");
            if (!resp.IsSuccessStatusCode)
            {
                return;
            }
            JsonArray messages = JsonNode.Parse(await resp.Content.ReadAsStringAsync())?.AsArray();
            if (messages == null)
            {
                return;
            }
            List<string> idsToDelete = new List<string>();
            bool reachedTarget = false;
            foreach (JsonNode item in messages)
            {
                string id = item?["info"]?["id"]?.GetValue<string>();
                // Once the match is seen, reachedTarget stays set, so every later entry is
                // collected too.
                if (string.Equals(id, messageId, StringComparison.Ordinal))
                {
                    reachedTarget = true;
                }
                // Entries without an id are skipped rather than ending the walk.
                if (reachedTarget && !string.IsNullOrEmpty(id))
                {
                    idsToDelete.Add(id);
                }
            }
            foreach (string idToDelete in idsToDelete)
            {
                // A failed single delete is swallowed so the remaining messages are still
                // attempted; response status codes are not checked here.
                try
                {
                    await _http.DeleteAsync("/session/" + Uri.EscapeDataString(sessionId) + "/message/" + Uri.EscapeDataString(idToDelete));
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            // Fetch or parse failures are only logged, and callers carry on as if truncation had
            // run.
            DebugLog("DeleteMessagesFrom failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Re-asks a message with possibly edited text: drops it and everything after it, redraws, then
    /// sends the text as a new question. sessionId defaults to the main session, and primary
    /// records whether the target is the session shown in the main window.
    /// </summary>
    public async Task ResendMessageAsync(string messageId, string text, string sessionId = null)
    {
        if (string.IsNullOrEmpty(messageId))
        {
            return;
        }
        string sid = string.IsNullOrEmpty(sessionId) ? _sessionId : sessionId;
        bool primary = string.Equals(sid, _sessionId, StringComparison.Ordinal);
        // A remote controller acting on its main session leaves local history alone. It shows a
        // loading state and relays a resend op with the next sequence number. Sessions other than
        // the main one fall through to the local path.
        if (IsRemoteController && primary)
        {
            if (_remoteSid == Guid.Empty || _remoteRelay == null)
            {
                return;
            }
            if (!_remoteReady)
            {
                NotifyToast("对端还在准备中，请稍候再试", "info");
                return;
            }
            await RunUi("window.clerk.remoteHistoryLoading()");
            await _remoteRelay.SendOpAsync(_remoteSid, ++_remoteOpSeq, "resend", new
            {
                id = messageId,
                text = (text ?? "").Trim()
            });
            return;
        }
        if (!IsReady)
        {
            return;
        }
        try
        {
            // The target is the session's popout if it has one, else the main window, so the
            // surface showing that session is the one cleared.
            IChatSurface target = PopoutFor(sid) ?? _window;
            await DeleteMessagesFromAsync(sid, messageId);
            if (target != null)
            {
                await target.RunScriptAsync("window.clerk.clearMessages()");
            }
            // Reloads what survived truncation before sending, so the new question follows the
            // remaining history.
            await LoadSessionMessagesAsync(sid, PopoutFor(sid));
            string t = (text ?? "").Trim();
            if (!string.IsNullOrEmpty(t))
            {
                // A fixed 120 ms pause separates the reload from the send.
                await Task.Delay(120);
                await SendTextAsync(t, null, sid);
            }
            else
            {
                // History has already been truncated at this point, so the original message is
                // gone and nothing is resent.
                NotifyToast("原消息为空，无法重发");
            }
        }
        catch (Exception ex)
        {
            DebugLog("ResendMessage failed: " + ex.Message);
            NotifyToast("重新生成失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Re-asks a session's last user question. It finds that question, opens the session in the
    /// main window, truncates from the question and sends its text again.
    /// </summary>
    public async Task RetrySessionAsync(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId) || !_isReady)
        {
            return;
        }
        try
        {
            using HttpResponseMessage resp = await _http.GetAsync("/session/" + Uri.EscapeDataString(sessionId) + "/message");
            if (!resp.IsSuccessStatusCode)
            {
                NotifyToast("会话不存在或已删除");
                return;
            }
            JsonArray messages = JsonNode.Parse(await resp.Content.ReadAsStringAsync())?.AsArray();
            string lastUserText = null;
            string lastUserId = null;
            if (messages != null)
            {
                // The last user message with a text part gives both the text and the id. Example:
                // u1 with text "hi" followed by u2 with no text part gives text "hi" and id u1.
                foreach (JsonNode message in messages)
                {
                    if (message?["info"]?["role"]?.GetValue<string>() != "user")
                    {
                        continue;
                    }
                    // Only the first text part of a message is taken.
                    foreach (JsonNode part in message?["parts"]?.AsArray() ?? new JsonArray())
                    {
                        if (part?["type"]?.GetValue<string>() == "text")
                        {
                            lastUserText = part?["text"]?.GetValue<string>() ?? "";
                            lastUserId = message?["info"]?["id"]?.GetValue<string>() ?? "";
                            break;
                        }
                    }
                }
            }
            if (string.IsNullOrEmpty(lastUserText))
            {
                NotifyToast("该会话没有可重试的提问", "info");
                return;
            }
            // Switches the main window to this session first, since the clear and the send below
            // take no session id for the main window.
            LoadSessionHistory(sessionId);
            await Task.Delay(150);
            if (!string.IsNullOrEmpty(lastUserId))
            {
                await DeleteMessagesFromAsync(sessionId, lastUserId);
            }
            if (_window != null)
            {
                await _window.RunScriptAsync("window.clerk.clearMessages()");
            }
            await LoadSessionMessagesAsync(sessionId);
            await Task.Delay(120);
            await SendTextAsync(lastUserText);
        }
        catch (Exception ex)
        {
            DebugLog("RetrySession failed: " + ex.Message);
            NotifyToast("重试失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Saves a dropped file's base64 content under the app's temp/drop folder and adds it to the
    /// upload list. Empty input and zero-length content are ignored. Invalid base64 throws inside
    /// the try and ends in a toast.
    /// </summary>
    public async Task DropFileAsync(string name, string base64)
    {
        try
        {
            if (string.IsNullOrEmpty(base64))
            {
                return;
            }
            byte[] bytes = Convert.FromBase64String(base64);
            if (bytes.Length == 0)
            {
                return;
            }
            // Path.GetFileName strips any directory part, so "C:\x\report.pdf" becomes
            // "report.pdf". The stored file takes only its extension.
            string safeName = (string.IsNullOrWhiteSpace(name) ? "dropfile" : Path.GetFileName(name));
            string dir = Path.Combine(ClerkServices.AppPaths.RootDir, "temp", "drop");
            Directory.CreateDirectory(dir);
            // The second-resolution timestamp plus a GUID keep names distinct even for several
            // drops within the same second.
            string file = Path.Combine(dir, $"drop-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}{Path.GetExtension(safeName)}");
            // The disk write runs off the calling thread.
            await Task.Run(delegate
            {
                File.WriteAllBytes(file, bytes);
            });
            // The upload collection and the push are touched only on the dispatcher thread.
            await Application.Current.Dispatcher.InvokeAsync(delegate
            {
                UploadedFiles.Add(new UploadedFile
                {
                    Name = safeName,
                    Path = file
                });
                PushUploads();
            });
        }
        catch (Exception ex)
        {
            DebugLog("DropFile failed: " + ex.Message);
            NotifyToast("添加文件失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Deletes a session and its descendants and returns whether that succeeded. As remote
    /// controller, it only relays a delete op and returns true once sent. Locally, server deletion
    /// must succeed before any local state is purged.
    /// </summary>
    public async Task<bool> DeleteSessionAsync(string sessionId, string directory = null)
    {
        if (string.IsNullOrEmpty(sessionId))
        {
            return false;
        }
        if (IsRemoteController)
        {
            if (_remoteSid == Guid.Empty || _remoteRelay == null)
            {
                return false;
            }
            // The loading state is shown only when the peer's currently displayed session is the
            // one being deleted.
            if (string.Equals(sessionId, _remoteCurrentSessionId, StringComparison.Ordinal))
            {
                await RunUi("window.clerk.remoteHistoryLoading()");
            }
            await _remoteRelay.SendOpAsync(_remoteSid, ++_remoteOpSeq, "delete_session", new
            {
                sessionId = sessionId
            });
            return true;
        }
        // The directory defaults to the workspace path and is sent with every delete, including
        // the recursive child deletes.
        string dir = string.IsNullOrEmpty(directory) ? _workspacePath : directory;
        try
        {
            // Aborting a running stream is best-effort; failures are ignored and the delete
            // proceeds.
            if (StreamsFor(sessionId).Streaming)
            {
                try
                {
                    (await _http.PostAsync("/session/" + Uri.EscapeDataString(sessionId) + "/abort", null)).Dispose();
                }
                catch
                {
                }
            }
            await DeleteChildSessionsAsync(sessionId, dir);
            using (HttpResponseMessage response = await _http.DeleteAsync("/session/" + Uri.EscapeDataString(sessionId) + "?directory=" + Uri.EscapeDataString(dir)))
            {
                // A non-success status throws into the catch below, so a rejected delete leaves
                // local state untouched and returns false.
                response.EnsureSuccessStatusCode();
            }
        }
        catch (Exception ex)
        {
            DebugLog("DeleteSession failed: " + ex.Message);
            _window?.RunScriptAsync("addMsg('error'," + JsStr("删除会话失败：" + ex.Message) + ")");
            return false;
        }
        await Application.Current.Dispatcher.InvokeAsync(delegate
        {
            // Grows the set to every local descendant by repeated passes until a pass adds
            // nothing, which copes with children listed before their parents. Example: deleting A
            // where C's parent is B and B's parent is A, with C listed first: pass one adds B,
            // pass two adds C, pass three adds nothing.
            HashSet<string> removedIds = new HashSet<string>(StringComparer.Ordinal) { sessionId };
            bool added = true;
            while (added)
            {
                added = false;
                foreach (SessionInfo item in Sessions)
                {
                    if (!removedIds.Contains(item.Id) && !string.IsNullOrEmpty(item.ParentId) && removedIds.Contains(item.ParentId))
                    {
                        removedIds.Add(item.Id);
                        added = true;
                    }
                }
            }
            foreach (string s in removedIds)
            {
                // Popouts of removed sessions are taken out of the map before closing. ChatWindow
                // uses CloseSilently, other surfaces use CloseWindow, and errors are ignored.
                if (_popouts.TryGetValue(s, out var popout))
                {
                    _popouts.Remove(s);
                    try
                    {
                        if (popout is ChatWindow chatWindow)
                        {
                            chatWindow.CloseSilently();
                        }
                        else
                        {
                            popout.CloseWindow();
                        }
                    }
                    catch
                    {
                    }
                }
                SessionInfo sessionInfo = Sessions.FirstOrDefault(x => x.Id == s);
                if (sessionInfo != null)
                {
                    Sessions.Remove(sessionInfo);
                }
                // Drops every per-session record: unread marks and clear tokens, stream state,
                // queued questions and their persisted store, held and draining flags, and config
                // entries. A pending drain debounce is cancelled before it is removed.
                _unreadSessions.Remove(s);
                _unreadClearTokens.Remove(s);
                _sessionStreams.Remove(s);
                _questionQueues.Remove(s);
                _queueHeldStreaming.Remove(s);
                _drainingSessions.Remove(s);
                if (_queueDrainDebounce.TryGetValue(s, out var debounceCts))
                {
                    debounceCts.Cancel();
                    _queueDrainDebounce.Remove(s);
                }
                QuestionQueueStore.RemoveSession(s);
                if (ConfigService.IsConciergeSession(s))
                {
                    _concierge?.ForgetSession(s);
                }
                ConfigService.ForgetSession(s);
            }
            // If the main window showed any removed session, its id is blanked and the transcript
            // cleared. The first remaining session not open in a popout is then loaded, or the UI
            // resets to no active session.
            if (removedIds.Contains(_sessionId))
            {
                _sessionId = "";
                _window?.RunScriptAsync("window.clerk.clearMessages()");
                SessionInfo nextSession = Sessions.FirstOrDefault(s => !_popouts.ContainsKey(s.Id));
                if (nextSession != null)
                {
                    LoadSessionHistory(nextSession.Id);
                }
                else
                {
                    SetActiveSession();
                    PushUiState();
                }
            }
            // Calling PushUiState again is harmless because pushes are coalesced into one timer
            // tick.
            PushUiState();
        });
        return true;
    }

    /// <summary>
    /// Bulk-deletes sessions older than a local cutoff. The current session id is passed to the
    /// listing and estimate calls. Streaming sessions count as Skipped, and the rest go through
    /// DeleteSessionAsync one at a time. Event rows of the deleted ones are removed afterwards.
    /// Cancellation and errors land in res.Error instead of throwing, keeping the counts gathered
    /// so far.
    /// </summary>
    public async Task<SessionCleanResult> DeleteSessionsBeforeAsync(DateTime beforeLocal, Action<string> progress = null, CancellationToken ct = default(CancellationToken))
    {
        SessionCleanResult res = new SessionCleanResult();
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            long cutoff = StorageService.CutoffOf(beforeLocal);
            List<SessionRef> matched = EventLogCleaner.ListSessionsBefore(cutoff, _sessionId, ct);
            // The message count is estimated before deletion and reported as DeletedMessages
            // regardless of how many deletes succeed.
            SessionDataStats estimated = EventLogCleaner.EstimateSessionsBefore(cutoff, _sessionId);
            // Free-space snapshot taken before anything is deleted, used for the freed-bytes
            // figure.
            long freeBefore = EventLogCleaner.ReadFileStats().FreeBytes;
            List<SessionRef> targets = new List<SessionRef>();
            foreach (SessionRef item in matched)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // If stream state can't be read, the session is not skipped; it stays a
                    // target.
                    if (StreamsFor(item.Id).Streaming)
                    {
                        res.Skipped++;
                        continue;
                    }
                }
                catch
                {
                }
                targets.Add(item);
            }
            progress?.Invoke($"待删除 {targets.Count} 个会话…");
            List<string> deletedIds = new List<string>();
            foreach (SessionRef target in targets)
            {
                ct.ThrowIfCancellationRequested();
                if (await DeleteSessionAsync(target.Id, target.Directory))
                {
                    deletedIds.Add(target.Id);
                    res.DeletedSessions++;
                    progress?.Invoke($"已删除 {res.DeletedSessions}/{targets.Count} 个会话…");
                }
                else
                {
                    res.Failed++;
                }
            }
            if (deletedIds.Count > 0)
            {
                // Event rows are removed only for ids the server actually deleted.
                res.DeletedEvents = EventLogCleaner.DeleteEventsFor(deletedIds, progress, ct);
                EventLogCleaner.TryIncrementalVacuum(4000);
            }
            res.DeletedMessages = estimated.Messages;
            // Freed space is the growth in the file's free bytes, clamped so a decrease reads as
            // 0.
            res.FreedBytes = Math.Max(0L, EventLogCleaner.ReadFileStats().FreeBytes - freeBefore);
            // Ok means no failures; skipped streaming sessions don't count against it.
            res.Ok = res.Failed == 0;
            res.Seconds = sw.Elapsed.TotalSeconds;
            LoadSessionsAsync();
        }
        catch (OperationCanceledException)
        {
            res.Error = "已取消";
        }
        catch (Exception ex)
        {
            res.Error = ex.Message;
        }
        return res;
    }

    /// <summary>
    /// Deletes a session's children deepest first: each child's own children are removed before the
    /// child itself. A child whose id equals the parent's is skipped, which keeps that entry from
    /// recursing into itself. All errors are swallowed, so the caller's own delete always proceeds.
    /// </summary>
    private async Task DeleteChildSessionsAsync(string sessionId, string directory = null)
    {
        string dir = string.IsNullOrEmpty(directory) ? _workspacePath : directory;
        try
        {
            using HttpResponseMessage resp = await _http.GetAsync("/session/" + Uri.EscapeDataString(sessionId) + "/children");
            if (!resp.IsSuccessStatusCode)
            {
                return;
            }
            JsonArray children = JsonNode.Parse(await resp.Content.ReadAsStringAsync())?.AsArray();
            if (children == null)
            {
                return;
            }
            foreach (JsonNode item in children)
            {
                string cid = item?["id"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(cid) && cid != sessionId)
                {
                    await DeleteChildSessionsAsync(cid, dir);
                    try
                    {
                        await _http.DeleteAsync("/session/" + Uri.EscapeDataString(cid) + "?directory=" + Uri.EscapeDataString(dir));
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds the helper-server manager on the loopback address for the current workspace, with
    /// startup progress routed to OnServerStartupProgress.
    /// </summary>
    private ServerManager CreateServerManager()
    {
        return new ServerManager(_serverPath, "127.0.0.1", "test-poc-123", _workspacePath)
        {
            StartupProgress = OnServerStartupProgress
        };
    }

    /// <summary>
    /// 开工先确认身份：没拿到有效 Token 就别让对话框动起来。
    /// </summary>
    public async Task<bool> InitializeAuthAsync()
    {
        // With test login enabled, a password login is tried first. On success it caches the
        // token, loads profile and capability and returns early, skipping the security steps
        // below. On failure it falls through to the normal path.
        if (TestLoginOptions.Enabled)
        {
            AuthToken t = await OidcLogin.PasswordLoginAsync(TestLoginOptions.Username, TestLoginOptions.Password);
            if (t != null)
            {
                _tokenService = HookTokenService(new TokenService(t, SiteUrl));
                TokenService.SaveCachedToken(t);
                SetProfile(await new ManagementApiService(_tokenService, SiteUrl).GetProfileAsync());
                await RefreshTaskCapabilityAsync();
                PushUiState();
                return true;
            }
        }
        AuthToken token = null;
        // A cached token that is present and unexpired is used at once and refreshed in the
        // background, and the result is re-saved. An expired or empty one must refresh before use.
        AuthToken cached = TokenService.LoadCachedToken();
        if (cached != null)
        {
            _tokenService = HookTokenService(new TokenService(cached, SiteUrl));
            if (!string.IsNullOrEmpty(cached.AccessToken) && !cached.IsExpired)
            {
                token = cached;
                _ = Task.Run(async delegate
                {
                    try
                    {
                        await _tokenService.RefreshAsync();
                        TokenService.SaveCachedToken(_tokenService.Token);
                    }
                    catch
                    {
                    }
                });
            }
            else
            {
                try
                {
                    await _tokenService.RefreshAsync();
                    token = _tokenService.Token;
                    TokenService.SaveCachedToken(token);
                }
                catch (TokenRefreshRejectedException ex)
                {
                    DebugLog("Token refresh rejected, re-login required: " + ex.Message);
                    _tokenService?.Dispose();
                    _tokenService = null;
                    TokenService.ClearCachedToken();
                }
                catch (Exception ex2)
                {
                    DebugLog("Token refresh unavailable (offline?), starting with cached token: " + ex2.Message);
                    token = cached;
                }
            }
        }
        // The login dialogs are page scripts, so the page must be ready before the loop runs.
        await WaitForPageReadyAsync();
        // Each round uses a fresh code verifier and state and stores the auth URL for
        // ReopenLoginBrowser. It returns false when the window is gone, the browser login fails or
        // is cancelled, or the user declines a retry.
        while (token == null)
        {
            if (_window == null)
            {
                return false;
            }
            string codeVerifier = OidcLogin.GenerateCodeVerifier();
            string state = OidcLogin.GenerateState();
            _pendingAuthUrl = OidcLogin.BuildAuthUrl(codeVerifier, state);
            BrowserLoginResult result = await RunBrowserLoginAsync(_pendingAuthUrl, state);
            if (result == null || !result.Success)
            {
                return false;
            }
            OidcExchangeResult exchange = await OidcLogin.ExchangeCodeDetailedAsync(result.Code, codeVerifier);
            token = exchange.Token;
            if (token == null)
            {
                DebugLog("[Login] token exchange failed: " + exchange.Detail);
                await ShowLoginFailedAsync(string.IsNullOrWhiteSpace(exchange.Error) ? "登录失败，请重试。" : exchange.Error);
                // Blocks until a dialog button resolves the retry wait; true loops back for
                // another browser login.
                if (!(await AwaitLoginRetryAsync()))
                {
                    return false;
                }
            }
            else
            {
                _tokenService = HookTokenService(new TokenService(token, SiteUrl));
                TokenService.SaveCachedToken(token);
            }
        }
        // Every path reaching here has set _tokenService, which this profile request uses.
        SetProfile(await new ManagementApiService(_tokenService, SiteUrl).GetProfileAsync());
        await RefreshTaskCapabilityAsync();
        // Security policy refresh and maintenance are best-effort and never block sign-in.
        try
        {
            await RefreshSecurityPolicyAsync();
        }
        catch
        {
        }
        try
        {
            await MaintainSecurityAsync();
        }
        catch
        {
        }
        PushUiState();
        return true;
    }

    /// <summary>
    /// 弹窗「开始认证」or「重试」：两者都意味着「再去试一次登录」。
    /// </summary>
    public void StartBrowserLogin()
    {
        // Does nothing when no retry wait is pending.
        _loginRetryTcs?.TrySetResult(true);
    }

    /// <summary>
    /// 按钮实现：「重新打开登录页」— 弹窗不动，只把登录 URL 再开一遍，给没开上浏览器的用户兜底。
    /// </summary>
    public void ReopenLoginBrowser()
    {
        // Does nothing before the first auth URL has been built, and browser-open failures are
        // ignored.
        string url = _pendingAuthUrl;
        if (string.IsNullOrEmpty(url))
        {
            return;
        }
        try
        {
            BrowserLoginService.OpenBrowser(url);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Cancels the login token source and the browser login, then resolves any pending retry wait
    /// with false, which makes the login loop return false.
    /// </summary>
    public void CancelLogin()
    {
        try
        {
            _loginCts?.Cancel();
        }
        catch
        {
        }
        try
        {
            _browserLogin?.Cancel();
        }
        catch
        {
        }
        _loginRetryTcs?.TrySetResult(false);
    }

    public void RetryLogin()
    {
        _loginRetryTcs?.TrySetResult(true);
    }

    /// <summary>
    /// Matches CancelLogin's last step but leaves an in-flight browser login running.
    /// </summary>
    public void GiveUpLogin()
    {
        _loginRetryTcs?.TrySetResult(false);
    }

    /// <summary>
    /// 等用户决定：点「重试」返 true（重新走浏览器登录）；点「关闭」返 false。
    /// </summary>
    private async Task<bool> AwaitLoginRetryAsync()
    {
        // A fresh source is created for each wait and cleared in finally, so the button methods
        // are no-ops once it is answered. The field holds only the latest wait.
        _loginRetryTcs = new TaskCompletionSource<bool>();
        try
        {
            return await _loginRetryTcs.Task;
        }
        finally
        {
            _loginRetryTcs = null;
        }
    }

    private Task ShowLoginPromptAsync()
    {
        // Each part of the guard makes the script a no-op if the page hasn't defined the function;
        // with no window, a completed task is returned.
        return _window?.RunScriptAsync("window.clerk && window.clerk.showLoginPrompt && window.clerk.showLoginPrompt()") ?? Task.CompletedTask;
    }

    private Task ShowLoginWaitingAsync()
    {
        return _window?.RunScriptAsync("window.clerk && window.clerk.showLoginWaiting && window.clerk.showLoginWaiting()") ?? Task.CompletedTask;
    }

    private Task ShowLoginFailedAsync(string message)
    {
        // The message goes through JsStr before being spliced into the script text.
        string script = "window.clerk && window.clerk.showLoginFailed && window.clerk.showLoginFailed(" + JsStr(message) + ")";
        return _window?.RunScriptAsync(script) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Stops the suggestion timer, cancels background loops, then tears down SignalR, worker,
    /// recorder, SSE streams, concierge streams, server and proxy in that order. Optional members
    /// are each wrapped so one failure doesn't stop the rest; the worker, recorder, SSE, server and
    /// proxy calls are made directly.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _sugTimer?.Dispose();
        }
        catch
        {
        }
        try
        {
            _policyCts?.Cancel();
        }
        catch
        {
        }
        try
        {
            _userSkillCts?.Cancel();
        }
        catch
        {
        }
        try
        {
            _sessionSyncCts?.Cancel();
        }
        catch
        {
        }
        try
        {
            _llmKeyCts?.Cancel();
        }
        catch
        {
        }
        try
        {
            _signalR?.Dispose();
        }
        catch
        {
        }
        StopWorker();
        _recorder.Dispose();
        StopAllSse();
        try
        {
            _concierge?.StopStreams();
        }
        catch
        {
        }
        _server.Dispose();
        _difyProxy.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Coalesces UI pushes. Calls from other threads are marshalled onto the dispatcher, and at
    /// most one 150 ms timer is pending, so any number of calls within that window produce a single
    /// PushUiStateCore. Without an application dispatcher, it pushes immediately.
    /// </summary>
    public void PushUiState()
    {
        Dispatcher dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            PushUiStateCore();
            return;
        }
        if (!dispatcher.CheckAccess())
        {
            dispatcher.InvokeAsync(PushUiState);
            return;
        }
        // A pending timer means a push is already scheduled and will include this change.
        if (_uiPushTimer != null)
        {
            return;
        }
        _uiPushTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(150.0)
        };
        _uiPushTimer.Tick += delegate
        {
            // The field is cleared before pushing, so a call made during PushUiStateCore schedules
            // a new push instead of being dropped.
            DispatcherTimer uiPushTimer = _uiPushTimer;
            _uiPushTimer = null;
            try
            {
                uiPushTimer?.Stop();
            }
            catch
            {
            }
            try
            {
                PushUiStateCore();
            }
            catch
            {
            }
        };
        _uiPushTimer.Start();
    }
}
