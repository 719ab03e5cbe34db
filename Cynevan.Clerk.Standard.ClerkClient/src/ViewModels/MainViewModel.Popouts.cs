/*
 * Coordinates chat sessions across the main window and up to five pop-out chat windows, and runs
 * background syncing of skills and sessions. Pop-outs live in the _popouts dictionary keyed by
 * session id. RenderSurfacesFor combines that dictionary with the main window's current
 * _sessionId, so scripts and state reach every surface showing a session; per-session models,
 * uploads and state JSON are chosen the same way. A prompt resolved elsewhere updates the
 * session's pending asks first and only then touches the visible card. Two timer loops re-sync
 * private skills through a sequence cursor and agent sessions every 30 minutes, each restartable
 * through its own cancellation source.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Views;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels;

/// <summary>主窗口 ViewModel</summary>
public partial class MainViewModel : System.ComponentModel.INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Asks the language model to classify a free-text reply against one pending ask and returns
    /// its raw trimmed output. That output should be one JSON line with intent "answer" (carrying
    /// reply, answers or reject) or intent "new_message"; the caller must parse and check it.
    /// Returns null when BuildLlm yields nothing, when the call throws or passes the 8-second
    /// timeout, or when the output is blank.
    /// </summary>
    private async Task<string?> InterpretPendingAskAsync(string askJson, string reply)
    {
        try
        {
            var llm = BuildLlm();
            if (llm == null) return null;
            // The prompt leans toward "new_message". Anything that is not a direct response to
            // this ask, such as a new request, small talk or another topic, must not be read as an
            // answer, because the user may have forgotten a stale prompt.
            var system = "你在把用户对企业微信「待确认项」的回复解析为结构化结果。"
                + "待确认项（JSON）：\n" + askJson + "\n"
                + "只输出一行 JSON，不要解释：\n"
                + "- 若用户在回答：授权项输出 {\"intent\":\"answer\",\"reply\":\"once|always|reject\"}（once=允许一次，always=总是允许并记住，reject=拒绝）；"
                + "提问项输出 {\"intent\":\"answer\",\"answers\":[[\"第1题答案\"],[\"第2题答案\"]]}（按题顺序，每题一个数组；多选可多个；自由问答填原文）；"
                + "用户明确拒绝该提问时输出 {\"intent\":\"answer\",\"reject\":true}。\n"
                + "- 若用户不是在回答这个待确认项：输出 {\"intent\":\"new_message\"}。\n"
                + "判断口径（重要）：只有当用户的话确实是在回应上面这条待确认项时才算 answer——例如授权项的「允许 / 总是允许 / 拒绝 / 可以 / 不行」，"
                + "或对提问的直接作答（选项文字、选项序号、或明确针对该问题的回答）；待确认项有时效不确定性，用户可能已经忘了它、"
                + "或转去做别的事，所以只要用户是在说别的事、提出新的要求或问题、闲聊、发新指令，一律输出 {\"intent\":\"new_message\"}（不要为了迎合而把它当成回答）。";
            var user = "用户回复：" + reply;
            // Cancellation after 8 seconds surfaces as an exception, which the catch below turns
            // into null, so a slow model never blocks the reply path.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var output = await llm.CompleteAsync(system, user, 300, cts.Token);
            var trimmed = output?.Trim();
            return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
        }
        catch { return null; }
    }

    /// <summary>concierge 增量推送一条悬浮消息（仅当前打开的就是该助手会话时更新面板）。</summary>
    private void OnConciergeOverlay(string sessionId, ConciergeOverlayMessage msg)
    {
        try
        {
            // Only the session bound to the main window triggers a refresh. The message itself is
            // not forwarded from here; a full UI state push is queued on the dispatcher instead.
            if (!string.Equals(sessionId, _sessionId!, StringComparison.Ordinal)) return;
            Application.Current?.Dispatcher?.InvokeAsync(() => PushUiState());
        }
        catch { }
    }

    /// <summary>授权/回答在别处裁决（如微信入口抢先答了）→ 把本窗口该待确认卡片就地收成只读。</summary>
    private void OnConciergeAskResolved(ConciergeAskResolved e)
    {
        try
        {
            // A resolution without an ask id cannot be matched to any card, so it is ignored.
            if (e == null || string.IsNullOrEmpty(e.AskId)) return;
            // 总是落地到 state（即便会话当前没在前台）
            var removed = StreamsFor(e.SessionId).PendingAsks.RemoveAll(x =>
                string.Equals(x.Kind, e.Kind, StringComparison.Ordinal) && string.Equals(x.Props?["id"]?.GetValue<string>(), e.AskId, StringComparison.Ordinal));
            // Removal above matches both the kind and the ask's "id" prop, so a question and a
            // permission sharing an id stay separate. The session's ask state is refreshed even
            // when nothing was removed.
            RefreshSessionAskState(e.SessionId);
            var visible = IsSessionVisible(e.SessionId);
            DebugLog($"[ask] 已答复同步 kind={e.Kind} id={e.AskId} state={e.State} 移除待确认={removed} 会话={e.SessionId} 当前打开={visible}");
            if (!visible) return; // 别的会话：state 已更新，下次切进来再显示
            // Every argument goes through JsStr, and a null state, answers or done text is sent as
            // an empty string. The card is resolved in place on every surface showing the session.
            var js = "window.clerk && window.clerk.resolveAskCard && window.clerk.resolveAskCard("
                + JsStr(e.AskId) + "," + JsStr(e.State ?? "") + "," + JsStr(e.AnswersJson ?? "") + "," + JsStr(e.DoneText ?? "") + ")";
            RunChatScript(e.SessionId, js);
        }
        catch (Exception ex) { DebugLog("[ask] sync resolved failed: " + ex.Message); }
    }

    // ==== 会话弹窗：每会话一个独立 ChatWindow ====

    public bool HasPopout(string sessionId) => !string.IsNullOrEmpty(sessionId) && _popouts.ContainsKey(sessionId);

    /// <summary>该会话对应的弹窗表面；不存在返回 null。</summary>
    public IChatSurface? PopoutFor(string sessionId)
        => sessionId != null && _popouts.TryGetValue(sessionId, out var s) ? s : null;

    /// <summary>所有还开着的会话弹窗，供全屏浏览区等枚举目标。</summary>
    public IReadOnlyList<IChatSurface> PopoutSurfaces() => _popouts.Values.ToList();

    /// <summary>某会话当前需要收到推送的所有浮窗表面：仍绑定该会话的主窗 + 它的弹窗（一个会话可同时有两份聊天 DOM）。</summary>
    public IReadOnlyList<IChatSurface> RenderSurfacesFor(string sessionId)
    {
        var list = new List<IChatSurface>(2);
        // An empty session id targets the main window alone. Otherwise the main window counts only
        // while its current session matches, and a pop-out is added too. So one session can yield
        // two surfaces, for example a session popped out while it is still open in the main
        // window.
        if (string.IsNullOrEmpty(sessionId) || string.Equals(sessionId, _sessionId, StringComparison.Ordinal))
            if (_window != null) list.Add(_window);
        if (!string.IsNullOrEmpty(sessionId) && _popouts.TryGetValue(sessionId, out var p)) list.Add(p);
        return list;
    }

    /// <summary>是否有任一表面正在展示该会话。</summary>
    public bool IsSessionVisible(string sessionId) => RenderSurfacesFor(sessionId).Count > 0;

    private void RunChatScript(string sessionId, string script)
    {
        // Scripts are started on each surface without waiting for them, so completion order
        // between surfaces is not fixed. The async variant below awaits each surface in turn.
        foreach (var s in RenderSurfacesFor(sessionId)) s.RunScriptAsync(script);
    }

    private async Task RunChatScriptAsync(string sessionId, string script)
    {
        foreach (var s in RenderSurfacesFor(sessionId)) await s.RunScriptAsync(script);
    }

    /// <summary>主窗口侧边栏触发：把会话拆成弹窗（WeChat 風格）。</summary>
    public void OpenSessionWindow(string sessionId)
    {
        // Fire-and-forget: failures are handled inside the async method with a log entry and a
        // toast.
        _ = OpenSessionWindowAsync(sessionId);
    }

    private async Task OpenSessionWindowAsync(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return;

        if (_popouts.TryGetValue(sessionId, out var existing))
        {
            existing.ActivateWindow();
            return;
        }
        // _popoutPending marks sessions whose window is still being created across the awaits
        // below. A second request during that gap therefore neither opens a duplicate nor reaches
        // the cap check.
        if (_popoutPending.Contains(sessionId)) return;

        // 最大弹窗上限：每窗独立 WebView2
        // The cap counts only registered windows; sessions still pending are not included.
        if (_popouts.Count >= MaxPopoutWindows)
        {
            NotifyToast($"最多同时打开 {MaxPopoutWindows} 个独立窗口，请先关闭一个", "info");
            return;
        }

        _popoutPending.Add(sessionId);
        try
        {
            // 独立窗口用的 WebView2 复用主窗口的 CoreWebView2Environment。
            var env = await WebViewEnvironment.GetAsync();
            var dispatcher = Application.Current?.Dispatcher;
            // Without a dispatcher no window is created, and the finally block still clears the
            // pending mark.
            if (dispatcher == null) return;
            await dispatcher.InvokeAsync(() =>
            {
                var win = new ChatWindow("智能助手", isPopout: true, existingEnv: env);

                // Positioning runs before the window is added to _popouts, so the cascade offset
                // uses the number of windows already open.
                win.TryAttachSession(sessionId);
                PositionPopupWindow(win);

                // Registration happens before Show, so HasPopout and PopoutFor already see this
                // window while it loads.
                _popouts[sessionId] = win;

                win.Show();
            });
        }
        catch (Exception ex)
        {
            LogService.Error("[Popout] open failed: " + ex.Message);
            NotifyToast("打开独立窗口失败：" + ex.Message, "error");
        }
        finally
        {
            // This runs on success, failure and early return alike, so a failed open can be
            // retried.
            _popoutPending.Remove(sessionId);
        }
    }

    private void PositionPopupWindow(Window win)
    {
        try
        {
            // Example with a 1920×1040 work area and two pop-outs open: width = min(980, 1382.4) =
            // 980 and height = min(820, 852.8) = 820. The offset is 44×2 = 88, so left =
            // (1920−980)/2 + 88 = 558 and top = (1040−820)/2 + 88 = 198.
            var area = SystemParameters.WorkArea;
            // 窗口本身紧凑（WeChat 式小窗）
            win.Width = Math.Min(980, area.Width * 0.72);
            win.Height = Math.Min(820, area.Height * 0.82);
            var step = 44;
            var count = _popouts.Count;
            var left = area.Left + (area.Width - win.Width) / 2 + step * count;
            var top = area.Top + (area.Height - win.Height) / 2 + step * count;
            // If the forward cascade would run past the right or bottom edge, that axis offsets
            // the other way instead. The final clamp then keeps the window inside the work area.
            if (left + win.Width > area.Right) left = area.Left + (area.Width - win.Width) / 2 - step * count;
            if (top + win.Height > area.Bottom) top = area.Top + (area.Height - win.Height) / 2 - step * count;
            win.Left = Math.Max(area.Left, Math.Min(left, area.Right - win.Width));
            win.Top = Math.Max(area.Top, Math.Min(top, area.Bottom - win.Height));
        }
        catch { }
    }

    /// <summary>弹窗页面初始化完成：灌会话、订阅后续流式事件（与主窗口切会话同款）。</summary>
    public void OnPopoutReady(string sessionId, IChatSurface surface)
    {
        // The session is marked opened and its unread clear is scheduled before the state push.
        // The pushed state also lists this session among poppedSids. Message loading for this
        // surface starts last and is not awaited.
        if (string.IsNullOrEmpty(sessionId)) return;
        MarkSessionOpened(sessionId);        // 弹窗打开的会话也算“已打开”
        ScheduleUnreadClear(sessionId);      // 打开/展示 = 主动看 = 归零
        PushUiState();
        surface.RunScriptAsync("window.clerk && window.clerk.hideLoading && window.clerk.hideLoading()");
        _ = LoadSessionMessagesAsync(sessionId, surface);
    }

    /// <summary>弹窗关闭：returnToMain=true 表示收回主窗口（WeChat 的「聊一半合并回去」）。</summary>
    public void UnregisterPopout(string sessionId, bool returnToMain)
    {
        if (string.IsNullOrEmpty(sessionId)) return;
        // The session's separate upload list is dropped as well, so files staged in the pop-out
        // are not carried back to the main window.
        _popouts.Remove(sessionId);
        _popoutUploads.Remove(sessionId);
        // Only a session still present in Sessions is reloaded into the main window; otherwise the
        // pop-out simply closes and the state is re-pushed.
        if (returnToMain && Sessions.Any(x => x.Id == sessionId))
        {
            LoadSessionHistory(sessionId);
            if (_window != null && _window.IsVisibleOnScreen) _window.ActivateWindow();
        }
        PushUiState();
    }

    /// <summary>主窗口回到欢迎页：清空当前会话与消息。</summary>
    private void GoWelcomePage()
    {
        // An empty id means no session, and ModelIdFor, UploadsFor and RenderSurfacesFor all treat
        // an empty id as the main window.
        _sessionId = "";
        IsProcessing = false;
        _window?.RunScriptAsync("window.clerk.clearMessages()");
        SetActiveSession();
        PushUiState();
    }

    /// <summary>强制关闭所有会话弹窗。</summary>
    public void CloseAllPopouts()
    {
        // Iterates over a snapshot. ChatWindow instances close through CloseSilently and other
        // surfaces through CloseWindow, and the dictionary is cleared afterwards in every case.
        foreach (var win in _popouts.Values.ToList())
            if (win is ChatWindow cw) cw.CloseSilently(); else win.CloseWindow();
        _popouts.Clear();
    }

    /// <summary>托盘收起时把会话弹窗一并藏起；复活时再亮回来。</summary>
    public void HideAllPopouts()
    {
        // Only ChatWindow instances are hidden or shown; an exception on one window is swallowed
        // so the rest still toggle.
        foreach (var w in _popouts.Values.ToList())
            if (w is ChatWindow cw) { try { cw.Hide(); } catch { } }
    }
    public void ShowAllPopouts()
    {
        foreach (var w in _popouts.Values.ToList())
            if (w is ChatWindow cw) { try { cw.Show(); } catch { } }
    }

    public void ActivatePopout(string sessionId)
    {
        if (_popouts.TryGetValue(sessionId, out var win)) win.ActivateWindow();
    }

    private string ModelIdFor(string sessionId)
    {
        // 主窗口会话：用全局当前模型；弹窗会话：用该会话自己的模型（失效则回落全局）
        if (string.IsNullOrEmpty(sessionId) || string.Equals(sessionId, _sessionId, StringComparison.Ordinal))
            return _selectedModel?.Id ?? "";
        // For a pop-out session, the stored per-session model is used only if it is still in
        // Models and not disabled. A missing or disabled id falls back to the global selection,
        // and with no global selection the result is an empty string.
        var mid = ConfigService.GetSessionModel(sessionId);
        if (string.IsNullOrEmpty(mid)) return _selectedModel?.Id ?? "";
        var found = Models.FirstOrDefault(m => m.Id == mid && !m.Disabled);
        return found?.Id ?? (_selectedModel?.Id ?? "");
    }

    private ObservableCollection<UploadedFile> UploadsFor(string sessionId)
    {
        // The main window's session, or no session, shares the bound UploadedFiles collection.
        // Each pop-out session gets its own list, created on first use and dropped in
        // UnregisterPopout.
        if (string.IsNullOrEmpty(sessionId) || string.Equals(sessionId, _sessionId, StringComparison.Ordinal))
            return UploadedFiles;
        if (!_popoutUploads.TryGetValue(sessionId, out var list))
            _popoutUploads[sessionId] = list = new ObservableCollection<UploadedFile>();
        return list;
    }

    /// <summary>弹窗专用 state：以 popout 模式绑定一个会话的状态快照。</summary>
    private string BuildPopoutStateJson(IChatSurface surface)
    {
        // Builds a pop-out's state with the session list cut to this one session, which is always
        // shown as active, read and popped. The list is empty if the session is not in Sessions.
        // Messaging, workspace-list and suggestion fields get fixed empty or false values, so the
        // page shows only its bound chat.
        var sid = surface.SessionId ?? "";
        var info = Sessions.FirstOrDefault(x => x.Id == sid);
        var st = StreamsFor(sid);
        var ws = SessionDirOf(sid);
        // A session without its own directory falls back to the main workspace path. workDir below
        // falls back again to WorkDir if that path is also empty.
        if (string.IsNullOrEmpty(ws)) ws = _workspacePath;
        object? sessObj = info == null ? null : new
        {
            id = info.Id, title = info.Title, time = info.DisplayTime, active = true, streaming = st.Streaming,
            needsAnswer = st.PendingAsks.Any(a => a.Kind == "question"),
            needsPermission = st.PendingAsks.Any(a => a.Kind == "permission"),
            unread = false, unreadCount = 0, preview = info.Preview, previewTime = info.PreviewTime, updatedAt = info.EndTime,
            parentId = info.ParentId, isTask = info.IsTask, isConcierge = info.IsConcierge, messageKind = info.MessageKind,
            pinned = info.IsPinned, archived = info.IsArchived, popped = true
        };
        // agentMode reads the live _agentMode only when this session is also the main window's;
        // otherwise it reads the session's stored mode. selectedModel follows the same rule
        // through ModelIdFor.
        var json = new Dictionary<string, object?>
        {
            ["profile"] = ProfileDisplay,
            ["workspace"] = ws,
            ["workspaces"] = new List<string>(),
            ["wsStatus"] = new Dictionary<string, object?>(),
            ["sessionsHasMore"] = false,
            ["sessionsLoading"] = false,
            ["models"] = Models.Select(m => new { id = m.Id, name = m.DisplayName, supportsImage = m.SupportsImage, contextWindow = m.ContextWindow, disabled = m.Disabled, kindLabel = m.KindLabel }).ToList(),
            ["sessions"] = sessObj == null ? new List<object>() : new List<object> { sessObj },
            ["processing"] = st.Streaming,
            ["pendingQuestions"] = PendingQuestionsFor(sid),
            ["selectedModel"] = ModelIdFor(sid),
            ["agentMode"] = string.Equals(sid, _sessionId, StringComparison.Ordinal) ? _agentMode : ConfigService.GetAgentMode(sid),
            ["canUseTask"] = ConfigService.CanUseTask ?? false,
            ["canUseWecom"] = false,
            ["wecomUsable"] = false,
            ["wecomBound"] = false,
            ["wecomHost"] = false,
            ["wecomMachine"] = "",
            ["isMessage"] = false,
            ["messageFilter"] = "instant",
            ["workDir"] = string.IsNullOrEmpty(ws) ? WorkDir : ws,
            ["messagesDir"] = ConfigService.MessagesDir,
            ["msgUnread"] = new { instant = 0, wecom = 0 },
            ["imConversations"] = new List<object>(),
            ["imConversationsLoaded"] = true,
            ["imActive"] = "",
            ["imHasMore"] = false,
            ["selectFirstHint"] = false,
            ["imMessages"] = new List<object>(),
            ["assistantDir"] = ConciergeService.ConciergeDir,
            ["conciergeOverlay"] = ConciergeOverlayStore.GetForSession(sid)
                .Select(o => new { id = o.Id, role = o.Role, text = o.Text, ts = o.Ts }).ToList(),
            ["testMode"] = ConfigService.TestMode,
            ["richPasteMode"] = ConfigService.RichPasteMode,
            ["imagePasteMode"] = ConfigService.ImagePasteMode,
            ["foldProcess"] = ConfigService.FoldProcessAll,
            ["showFollowupQuestions"] = ConfigService.ShowReplyFollowups,
            ["zoom"] = ChatZoomPercent,
            ["theme"] = ConfigService.Theme,
            ["fontSize"] = ConfigService.FontSize,
            ["clientVersion"] = ClientVersion,
            ["defaultWorkspace"] = _defaultWorkspace,
            ["suggestions"] = new List<string>(),
            ["guideVersion"] = ConfigService.GuideSeenVersion,
            ["guideSeenVersion"] = ConfigService.GuideSeenVersion,
            ["confirmSkip"] = new
            {
                deleteSession = ConfigService.SkipConfirmDeleteSession,
                deleteSkill = ConfigService.SkipConfirmDeleteSkill,
                deleteMessage = ConfigService.SkipConfirmDeleteMessage,
            },
            ["conn"] = new { server = _serverUp, cloud = _cloudUp, network = _networkUp },
            // 弹窗视图：前端据此绑定该会话
            ["popout"] = true,
            ["popoutSid"] = sid,
            // 当前开着弹窗的会话
            ["poppedSids"] = _popouts.Keys.ToList()
        };
        return JsonSerializer.Serialize(json);
    }

    // ==================== 用户个人 Skill 同步（新设备自动拉取） ====================

    /// <summary>启动用户个人 Skill 同步轮询（每 30 分钟一次）。不等待完成。</summary>
    private void StartUserSkillWatcher()
    {
        // Cancelling any earlier loop first means a second call restarts the polling instead of
        // running two loops side by side.
        try { _userSkillCts?.Cancel(); } catch { }
        _userSkillCts = new CancellationTokenSource();
        var ct = _userSkillCts.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The first pass runs immediately and later passes follow each 30-minute wait.
                    // No sync happens until _skillStepDone is set and a token service exists, but
                    // the loop keeps waking to check.
                    if (_skillStepDone && _tokenService != null)
                        await SyncUserSkillsAsync();
                }
                catch (Exception ex) { DebugLog("UserSkill watcher: " + ex.Message); }
                // Cancellation during the wait throws, and the catch ends the loop.
                try { await Task.Delay(TimeSpan.FromMinutes(30), ct); } catch { break; }
            }
        });
    }

    /// <summary>
    /// 增量拉取服务端用户私有技能变更（按自增游标，仅下载变动的那几个）。
    /// 未登录或无变更时返回 0。
    /// </summary>
    public async Task<int> PullUserSkillChangesAsync()
    {
        // Exceptions from fetching the change list are not caught here and reach the caller; only
        // failures while applying one change are caught below.
        if (_tokenService == null) return 0;
        var api = new SkillApiService(_tokenService, SiteUrl);
        var since = SkillSyncStore.GetCursor();
        var changes = await api.GetUserSkillChangesAsync(since);
        if (changes == null || changes.Count == 0) return 0;

        int applied = 0;
        // The cursor moves to the highest Seq seen, including changes that were skipped or failed.
        // For example, since=10 with changes 11, 12 (fails) and 13 stores 13, so change 12 is not
        // requested again through the cursor.
        long maxSeq = since;
        foreach (var ch in changes)
        {
            try
            {
                if (ch.Seq > maxSeq) maxSeq = ch.Seq;
                // 平台托管的 Skill 这里不处理。
                if (ConfigService.IsManagedSkillSlug(ch.Slug)) continue;
                // A delete counts as applied only when the skill existed locally, and its sync
                // record is removed along with it.
                if (string.Equals(ch.Op, "delete", StringComparison.OrdinalIgnoreCase))
                {
                    if (SkillLocalStore.Exists(ch.Slug))
                    {
                        SkillLocalStore.Delete(ch.Slug);
                        SkillSyncStore.Remove(ch.Slug);
                        applied++;
                        DebugLog($"UserSkill incremental: deleted {ch.Slug}");
                    }
                    continue;
                }

                // upsert：本地已存在且哈希一致 → 跳过；否则下载并落地
                var info = SkillSyncStore.Get(ch.Slug);
                // An upsert is skipped when the locally computed hash equals a non-empty server
                // hash. An empty server hash never matches, so that change moves on to the
                // timestamp check and download.
                var localHash = SkillLocalStore.Exists(ch.Slug) ? SkillSyncStore.ComputeHash(ch.Slug) : "";
                if (SkillLocalStore.Exists(ch.Slug) && !string.IsNullOrEmpty(ch.Hash) && ch.Hash == localHash)
                    continue;

                // 本地比云端新时不覆盖（走上传方向）
                if (SkillLocalStore.Exists(ch.Slug) && ch.ContentModifiedAt is { } cloudAt)
                {
                    // When the cloud content time is not later than the local write time, the
                    // local copy is kept; equal times also keep it.
                    if (cloudAt <= GetLocalSkillWriteTimeUtc(ch.Slug))
                    {
                        DebugLog($"UserSkill incremental: skip {ch.Slug} (local newer, will upload)");
                        continue;
                    }
                }

                // After download and extraction, Origin 0 is recorded as "market" and any other
                // value as "self". A blank source id, source slug or name falls back to the
                // previous record, while market category and version are always carried over from
                // it.
                var zipBytes = await api.DownloadUserSkillAsync(ch.UserSkillId);
                SkillLocalStore.ExtractSkill(zipBytes, ch.Slug);
                SkillSyncStore.Set(ch.Slug, new SkillOriginInfo
                {
                    Origin = ch.Origin == 0 ? "market" : "self",
                    SourceSkillId = string.IsNullOrWhiteSpace(ch.SourceSkillId) ? info?.SourceSkillId : ch.SourceSkillId,
                    SourceSlug = string.IsNullOrWhiteSpace(ch.SourceSlug) ? info?.SourceSlug : ch.SourceSlug,
                    Hash = ch.Hash,
                    SyncedAt = DateTime.UtcNow,
                    DisplayName = string.IsNullOrWhiteSpace(ch.Name) ? info?.DisplayName : ch.Name,
                    MarketCategory = info?.MarketCategory,
                    MarketVersion = info?.MarketVersion
                });
                applied++;
                DebugLog($"UserSkill incremental: applied {ch.Op} {ch.Slug}");
            }
            catch (Exception ex)
            {
                DebugLog($"Apply user skill change failed {ch.Slug}: {ex.Message}");
            }
        }

        // The cursor is saved even if every change failed; applied counts only deletes and
        // downloads that completed.
        SkillSyncStore.SetCursor(maxSeq);
        if (applied > 0)
            DebugLog($"UserSkill incremental: applied {applied} change(s), cursor={maxSeq}");
        return applied;
    }

    /// <summary>
    /// 每 30 分钟同步一次 agent 会话，与用户私有技能的常规轮询（<see cref="StartUserSkillWatcher"/>）同节奏。
    /// </summary>
    private void StartSessionSyncWatcher()
    {
        // As with the skill watcher, an earlier loop is cancelled so repeated starts leave a
        // single loop.
        try { _sessionSyncCts?.Cancel(); } catch { }
        _sessionSyncCts = new CancellationTokenSource();
        var ct = _sessionSyncCts.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                // Unlike the skill watcher, the first session sync happens only after the first
                // 30-minute wait. Sync errors are swallowed so the loop continues.
                try { await Task.Delay(TimeSpan.FromMinutes(30), ct); } catch { break; }
                try { await SyncAgentSessionsAsync(true); } catch { }
            }
        });
    }

    // ==================== 实时推送通道 ====================
    private void StartRealtime()
    {
        // fire-and-forget：实时通道与登录流程解耦。
        _ = StartRealtimeAsync();
    }
}
