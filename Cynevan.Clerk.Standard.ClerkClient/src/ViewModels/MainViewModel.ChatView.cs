/*
 * Streamed text and reasoning deltas are buffered per session, and an 80 ms dispatcher timer
 * merges them into appendDelta and appendReasoning scripts that run on each surface showing that
 * session. Setters for workspace, processing, model and agent mode raise change notifications and
 * push UI state; the processing flag also starts and stops a watchdog that resets the UI after a
 * configured silence. New sessions can be seeded with text, including git pull or commit requests
 * sent as the first message. Unread and opened marks, zoom, and an IM message space
 * (conversations, paged messages, data-URL attachments written to disk) share state that is
 * touched on the WPF dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Views;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    private void RefreshSessionAskState(string? sessionId)
    {
        // The list row is looked up by key, which falls back to the shown session when sessionId
        // is null or empty, while StreamsFor receives the id exactly as passed.
        var key = string.IsNullOrEmpty(sessionId) ? _sessionId : sessionId;
        var st = StreamsFor(sessionId);
        // Both flags are computed before the dispatcher hop, so the queued lambda works on a
        // snapshot. For example, one pending ask of kind "question" and none of kind "permission"
        // gives NeedsAnswer true and NeedsPermission false.
        var needsAnswer = st.PendingAsks.Any(a => a.Kind == "question");
        var needsPermission = st.PendingAsks.Any(a => a.Kind == "permission");
        // InvokeAsync queues the update without waiting for it; when Application.Current is null,
        // nothing is queued.
        Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            var item = Sessions.FirstOrDefault(x => x.Id == key);
            // A session that has no row yet still gets a UI state push, so the page receives the
            // new ask state.
            if (item == null)
            {
                PushUiState();
                return;
            }
            // Unchanged flags return early, which avoids a redundant PushUiState on each ask
            // event.
            if (item.NeedsAnswer == needsAnswer && item.NeedsPermission == needsPermission) return;
            item.NeedsAnswer = needsAnswer;
            item.NeedsPermission = needsPermission;
            PushUiState();
        });
    }

    private void ClearPendingAsks(string? sessionId)
    {
        // Clearing and then refreshing keeps the list badges in step with the now-empty ask set.
        StreamsFor(sessionId).PendingAsks.Clear();
        RefreshSessionAskState(sessionId);
    }

    private void FlushPendingDeltas(SessionStreamState st, string? sid = null)
    {
        // Empty chunks and chunks of parts recorded as user parts are dropped. Parts typed
        // "reasoning" are added to ReasoningSet and go to the reasoning channel; every other part
        // goes as text.
        foreach (var (partId, text) in st.PendingDeltas)
        {
            if (string.IsNullOrEmpty(text) || st.UserPartIds.Contains(partId)) continue;
            if (st.PartTypes.TryGetValue(partId, out var partType) && partType == "reasoning")
            {
                st.ReasoningSet.Add(partId);
                QueueUiDelta(sid, "reasoning", partId, text);
            }
            else
            {
                QueueUiDelta(sid, "text", partId, text);
            }
        }
        // The deltas are cleared once all are queued, so a later flush cannot queue the same
        // chunks again.
        st.PendingDeltas.Clear();
    }

    private void FlushTextDeltas(SessionStreamState st, string? sid = null)
    {
        // Order matters: pending deltas must reach the UI buffer first, so that FlushUiDelta(sid)
        // sends them now instead of waiting for the next timer tick.
        FlushPendingDeltas(st, sid);
        FlushUiDelta(sid);
    }

    private static void DebugLog(string msg)
    {
        LogService.Write(msg);
    }

    // UI 增量合并：多个 delta 先进缓冲区，由 80ms 定时器合批刷新到界面。
    private void QueueUiDelta(string? sid, string kind, string partId, string text)
    {
        // Empty text is dropped here as well, so a batch never carries empty chunks.
        if (string.IsNullOrEmpty(text)) return;
        // The lock keeps a stream thread's Add from interleaving with the flush that copies and
        // clears the buffer.
        lock (_uiDeltaGate)
        {
            // A null session id is stored as "", the key that FlushUiDelta groups and matches on;
            // a null kind becomes "text".
            _uiDeltaBuf.Add((sid ?? "", kind ?? "text", partId ?? "", text));
        }
        var app = Application.Current;
        if (app?.Dispatcher == null) return;
        // Invoke blocks until the timer exists and is running, because a DispatcherTimer must be
        // created and started on the UI thread. Without a dispatcher, the chunk stays buffered
        // until a later flush.
        app.Dispatcher.Invoke(() =>
        {
            if (_uiDeltaTimer == null)
            {
                // The timer is created lazily once, and its Tick flushes every session by passing
                // no id.
                _uiDeltaTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
                _uiDeltaTimer.Tick += (_, _) => FlushUiDelta();
            }
            // The timer is started only when stopped, so a burst shares one tick; ten chunks
            // arriving within 30 ms leave as one script.
            if (!_uiDeltaTimer.IsEnabled)
                _uiDeltaTimer.Start();
        });
    }

    private void FlushUiDelta(string? sessionId = null)
    {
        List<(string, string, string, string)> batch;
        lock (_uiDeltaGate)
        {
            // With no session id the whole buffer goes out. An empty buffer stops the timer, which
            // then idles until QueueUiDelta starts it again.
            if (sessionId == null)
            {
                if (_uiDeltaBuf.Count == 0)
                {
                    _uiDeltaTimer?.Stop();
                    return;
                }
                batch = _uiDeltaBuf.Select(x => (x.Item1 ?? "", x.Item2, x.Item3, x.Item4)).ToList();
                _uiDeltaBuf.Clear();
            }
            else
            {
                // With a session id, only that session's rows are taken, and they are keyed by the
                // given id; other sessions' rows stay for the timer.
                batch = _uiDeltaBuf
                    .Where(x => string.Equals(x.Item1 ?? "", sessionId, StringComparison.Ordinal))
                    .Select(x => (sessionId, x.Item2, x.Item3, x.Item4))
                    .ToList();
                if (batch.Count == 0) return;
                // RemoveAll uses the same ordinal match as the Where above, so exactly the copied
                // rows leave the buffer.
                _uiDeltaBuf.RemoveAll(x => string.Equals(x.Item1 ?? "", sessionId, StringComparison.Ordinal));
            }
        }

        // Script building and RunScriptAsync happen outside _uiDeltaGate. Each group holds one
        // session's chunks in arrival order.
        foreach (var group in batch.GroupBy(x => x.Item1))
        {
            // sb collects the calls for the session, and text accumulates the current run of
            // consecutive chunks that share a kind and part.
            var sb = new StringBuilder();
            string? curKind = null;
            var curPart = "";
            var text = new StringBuilder();

            // Emit turns the current run into one call with the JsStr-wrapped text and part id; an
            // empty run emits nothing.
            void Emit()
            {
                if (text.Length == 0) return;
                if (curKind == "reasoning")
                    sb.Append("appendReasoning(" + JsStr(text.ToString()) + "," + JsStr(curPart) + ");");
                else
                    sb.Append("appendDelta(" + JsStr(text.ToString()) + "," + JsStr(curPart) + ");");
                text.Clear();
            }

            foreach (var (_, kind, part, chunk) in group)
            {
                // A change of kind or part id closes the run. For example, text p1 "a", text p1
                // "b", reasoning p2 "c" yields one appendDelta with "ab" for p1 and then one
                // appendReasoning with "c" for p2. The first chunk closes the initial empty run,
                // which Emit skips.
                if (kind != curKind || !string.Equals(part, curPart, StringComparison.Ordinal))
                {
                    Emit();
                    curKind = kind;
                    curPart = part;
                }
                text.Append(chunk);
            }
            // The last run is written after the loop, since no later change would close it.
            Emit();
            if (sb.Length == 0) continue;
            var script = sb.ToString();
            // The same script goes to every surface that RenderSurfacesFor returns for the session
            // key; the RunScriptAsync calls are not awaited.
            foreach (var surface in RenderSurfacesFor(group.Key))
                surface.RunScriptAsync(script);
        }
    }

    private static string LastDirFile => ConfigService.LastWorkspaceFile;
    private static string LastModelFile => ConfigService.LastModelFile;

    private static string WorkspaceHistoryFile => ConfigService.WorkspaceHistoryFile;
    private static string DefaultWorkspaceFile => ConfigService.DefaultWorkspaceFile;

    /// <summary>
    /// CanSend is raised too, because it depends on IsReady.
    /// </summary>
    public bool IsReady { get => _isReady; set { _isReady = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanSend)); } }

    public IReadOnlyList<string> WorkspaceHistory => _workspaceHistory;

    public string WorkspacePath
    {
        get => _workspacePath;
        // There is no equality check, so assigning the same path repeats every step: it leaves the
        // message space, persists the path, records history, rescans git repos, notifies and
        // pushes state, then starts a suggestions refresh that is not awaited.
        set
        {
            _messageSpace = false;
            _workspacePath = value;
            SaveLastDirectory();
            RecordWorkspace(value);
            RefreshGitRepos(value);
            OnPropertyChanged();
            OnPropertyChanged(nameof(WorkspaceDisplay));
            PushUiState();
            // 远程工作空间建议：后台刷新
            EnsureWorkspaceSuggestionsAsync(force: false);
        }
    }
    /// <summary>工具条按钮显示：消息空间时显示「消息」，否则显示工作空间文件夹名。</summary>
    public string WorkspaceDisplay
    {
        get
        {
            // The message-space label takes precedence over the path. Path.GetFileName gives
            // "repo" for C:\work\repo and "" when the path ends with a separator.
            if (_messageSpace) return "消息";
            return string.IsNullOrEmpty(_workspacePath) ? "" : Path.GetFileName(_workspacePath);
        }
    }

    public bool IsProcessing
    {
        get => _isProcessing;
        // Every assignment acts on the watchdog, even when the value is the same; true restarts it
        // with a fresh idle clock.
        set
        {
            _isProcessing = value;
            if (value) StartStallWatchdog();
            else StopStallWatchdog();
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanSend));
            OnPropertyChanged(nameof(CanStop));
            // SetActiveSession refreshes each row's IsActive and IsStreaming flags before the
            // state push.
            SetActiveSession();
            PushUiState();
        }
    }

    public bool IsLoading { get => _isLoading; set { _isLoading = value; OnPropertyChanged(); } }
    public bool IsLoggingIn { get => _isLoggingIn; private set { _isLoggingIn = value; OnPropertyChanged(); } }

    /// <summary>
    /// Input of only spaces keeps CanSend false even when the client is ready and idle.
    /// </summary>
    public bool CanSend => IsReady && !IsProcessing && !string.IsNullOrWhiteSpace(InputText);
    public bool CanStop => IsProcessing;

    /// <summary>后台仍在流式生成的会话标题。</summary>
    public List<string> GetExecutingSessionTitles()
    {
        var list = new List<string>();
        // Only sessions whose stream is flagged Streaming count; empty keys and sessions in
        // _queueHeldStreaming are skipped. The title comes from config, then from the list row,
        // then from a placeholder.
        foreach (var kv in _sessionStreams)
        {
            if (string.IsNullOrEmpty(kv.Key)) continue;
            if (!kv.Value.Streaming) continue;
            if (_queueHeldStreaming.Contains(kv.Key)) continue;
            var title = ConfigService.GetSessionTitle(kv.Key)
                        ?? Sessions.FirstOrDefault(s => s.Id == kv.Key)?.Title;
            list.Add(string.IsNullOrWhiteSpace(title) ? "未命名会话" : title.Trim());
        }
        return list;
    }

    // ================================================================
    // Stall watchdog —— 应用级保险丝，防止"Executing 永久转圈"
    // ================================================================
    private void StartStallWatchdog()
    {
        // Stopping first cancels any previous loop before a new token source is made for this run.
        StopStallWatchdog();
        // Resetting the activity stamp gives the new run a full silence window before the first
        // check.
        _lastSseActivity = DateTime.UtcNow;
        var app = Application.Current;
        // ResetToolRunning must run on the UI thread: it is invoked synchronously from another
        // thread and called directly when already on the UI thread.
        if (app?.Dispatcher != null && !app.Dispatcher.CheckAccess())
            app.Dispatcher.Invoke(() => ResetToolRunning());
        else
            ResetToolRunning();
        _stallCts = new CancellationTokenSource();
        var token = _stallCts.Token;
        // The loop runs on the thread pool. Passing the token to Task.Run also skips the loop when
        // cancellation comes before it starts.
        Task.Run(() => RunStallWatchdogAsync(token), token);
    }

    private async Task RunStallWatchdogAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // A cancelled Delay throws, and the catch ends the loop. Checks happen every 15 s, so
            // a reset lands up to 15 s after the limit is reached: with a 60 s limit, the reset
            // comes at the first check where idle time is at least 60 s.
            try { await Task.Delay(15000, token); }
            catch { return; }
            if (token.IsCancellationRequested) return;
            var sec = StallDetectionSeconds();
            if (sec <= 0) continue;       // 设置为 0 = 禁用看门狗
            var idle = (DateTime.UtcNow - _lastSseActivity).TotalSeconds;
            if (idle < sec) continue;
            if (HasRunningTool()) continue;   // 工具运行时沉默是正常的
            DebugLog($"[Watchdog] session idle {idle:0}s, no running tool, resetting UI");
            // 复位 UI
            System.Windows.Application.Current?.Dispatcher.Invoke(() => ResetToolRunning());
            // This setter runs on the pool thread, and through StopStallWatchdog it cancels and
            // disposes this loop's own token source; break ends the loop at once.
            IsProcessing = false;
            break;
        }
    }

    /// <summary>Silence, in seconds, after which the watchdog resets the UI; 0 turns it off.</summary>
    private static int StallDetectionSeconds() => StallPolicy.SilenceLimitSeconds(false);

    /// <summary>True while a tool of the shown session is running, when silence is normal.</summary>
    private bool HasRunningTool() => StreamsFor(_sessionId).RunningToolCount > 0;

    private void StopStallWatchdog()
    {
        // Cancel comes before Dispose, and nulling the field makes a second call a no-op.
        _stallCts?.Cancel();
        _stallCts?.Dispose();
        _stallCts = null;
    }


    public string InputText
    {
        get => _inputText;
        // Each keystroke re-evaluates CanSend, so the send button follows the trimmed emptiness of
        // the input.
        set { _inputText = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanSend)); }
    }

    public bool IsSessionsLoading { get => _isSessionsLoading; set { _isSessionsLoading = value; OnPropertyChanged(); } }

    /// <summary>
    /// Its Id, ProviderId, DisplayName and SupportsImage are copied into each new RemoteHost
    /// when hosting starts.
    /// </summary>
    public ModelInfo? SelectedModel
    {
        get => _selectedModel;
        set
        {
            // Models are compared by Id, so a different instance with the same Id is ignored, and
            // setting null when nothing is selected also returns early.
            if (_selectedModel?.Id == value?.Id) return;
            _selectedModel = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedModelDisplay));
            // The server switch happens only for a non-null model while the client is ready and no
            // restore is in progress; otherwise only the local selection changes and the UI is
            // pushed.
            if (value != null && !_suppressModelSwitch && _isReady)
                SwitchModelAsync(value);
            PushUiState();
        }
    }

    public string SelectedModelDisplay => _selectedModel?.DisplayName ?? "Loading models...";

    /// <summary>当前 Agent 模式：build（可改代码）/ plan（只读规划）。</summary>
    public string AgentMode
    {
        get => _agentMode;
        private set
        {
            // Any value other than "plan" becomes "build"; for example, "Plan" becomes "build".
            var v = value == "plan" ? "plan" : "build";
            if (_agentMode == v) return;
            _agentMode = v;
            OnPropertyChanged();
            PushUiState();
        }
    }

    /// <summary>UI 切换调用：写 settings.json + 内存 + 推 UI state。</summary>
    public void SetAgentMode(string mode, string? sessionId = null)
    {
        // The mode is normalized the same way, and sid falls back to the shown session. Only the
        // shown session changes the AgentMode property, but every call persists the mode, syncs it
        // remotely without awaiting, and pushes state.
        var v = mode == "plan" ? "plan" : "build";
        var sid = string.IsNullOrEmpty(sessionId) ? _sessionId : sessionId;
        if (string.Equals(sid, _sessionId, StringComparison.Ordinal))
            AgentMode = v;
        ConfigService.SetAgentMode(sid, v);
        // 远程同步
        SyncSessionAgentAsync(sid, v);
        PushUiState();
    }

    /// <summary>进入某个会话时调用：按 settings.json 里保存的偏好恢复模式。</summary>
    private void LoadAgentModeFor(string sessionId)
    {
        // The field is assigned directly, which bypasses the setter's normalization and its
        // PushUiState; only the AgentMode change notification is raised.
        _agentMode = ConfigService.GetAgentMode(sessionId);
        OnPropertyChanged(nameof(AgentMode));
    }

    /// <summary>进入某个会话时调用：按 settings.json 里保存的偏好恢复模型，没有则保留当前 SelectedModel。</summary>
    private void LoadSessionModelFor(string sessionId)
    {
        var modelId = ConfigService.GetSessionModel(sessionId);
        if (string.IsNullOrEmpty(modelId)) return;
        // 只接受当前模型列表里可用（未 disabled）的 id，否则会话保留当前模型。
        var resolved = Models.FirstOrDefault(m => m.Id == modelId && !m.Disabled);
        if (resolved == null) return;
        _suppressModelSwitch = true;     // 仅恢复 UI 偏好，不触发 switch_model
        SelectedModel = resolved;
        _suppressModelSwitch = false;
    }

    // ================================================================
    // 缩放
    // ================================================================

    public int ChatZoomPercent => (int)Math.Round(ConfigService.ChatZoom * 100);

    /// <summary>把存储的缩放应用到主窗口和所有弹出窗口。</summary>
    public void ApplyStoredZoom() => ApplyZoomToAll(ConfigService.ChatZoom);

    /// <summary>统一对主窗口 + 所有弹出窗口应用 WebView2 zoom 系数。</summary>
    private void ApplyZoomToAll(double factor)
    {
        // The main window and each popout get the same factor, e.g. 1.25 for 125 percent.
        _window?.SetZoomFactor(factor);
        foreach (var w in PopoutSurfaces())
            w.SetZoomFactor(factor);
    }

    /// <summary>在当前百分比上步进。</summary>
    public void StepChatZoom(int delta) => SetChatZoomPercent(ChatZoomPercent + delta);

    /// <summary>直接设置缩放百分比（clamp 到 25..500），立即应用并持久化。</summary>
    public void SetChatZoomPercent(int percent)
    {
        // The clamp bounds are 25 and 500; StepChatZoom(+10) at 495 asks for 505 and stores 500.
        if (percent < 25) percent = 25;
        if (percent > 500) percent = 500;
        // The value is stored as a factor, so 125 percent is saved as 1.25 and applied to every
        // window.
        ConfigService.SetChatZoom(percent / 100.0);
        ApplyZoomToAll(percent / 100.0);
        OnPropertyChanged(nameof(ChatZoomPercent));
        PushUiState();
    }

    /// <summary>原生 WebView2 已经应用了缩放，这里只持久化并通知 UI 刷新，不再调 SetZoomFactor。</summary>
    public void SetChatZoomFromNative(int percent)
    {
        // Only the persisted value and the UI state change here; popout windows are not rezoomed
        // by this path.
        if (percent < 25) percent = 25;
        if (percent > 500) percent = 500;
        ConfigService.SetChatZoom(percent / 100.0);
        OnPropertyChanged(nameof(ChatZoomPercent));
        PushUiState();
    }


    private void SetActiveSession()
    {
        // IsActive is set only on the row matching _sessionId, and IsStreaming is copied from each
        // row's own stream state.
        foreach (var s in Sessions)
        {
            s.IsActive = s.Id == _sessionId;
            s.IsStreaming = StreamsFor(s.Id).Streaming;
        }
    }

    private void MarkSessionOpened(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return;
        // The opened flag is read before it is marked, so the first open can be detected.
        var wasOpened = ConfigService.IsSessionOpened(sessionId);
        ConfigService.MarkSessionOpened(sessionId);
        var item = Sessions.FirstOrDefault(x => x.Id == sessionId);
        if (item != null && !item.Opened) item.Opened = true;
        // 仅首次打开时推一次 uiState。
        if (!wasOpened)
            PushUiState();
    }

    private void RefreshLiveList()
    {
        SetActiveSession();
        PushUiState();
    }

    private void MarkSessionUnread(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return;
        // The in-memory set and the persisted count both record the session, and each call adds
        // one to the count (2 becomes 3). A shown session gets a delayed clear right away.
        _unreadSessions.Add(sessionId);
        var next = ConfigService.GetUnreadCount(sessionId) + 1;
        ConfigService.SetUnreadCount(sessionId, next);
        if (sessionId == _sessionId)
            ScheduleUnreadClear(sessionId);
    }

    private void ScheduleUnreadClear(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return;
        // There is nothing to clear when the session is not in the set and its stored count is 0.
        if (!_unreadSessions.Contains(sessionId) && ConfigService.GetUnreadCount(sessionId) == 0)
            return;
        // Each schedule bumps a per-session generation, and the delayed callback clears only when
        // the generation is unchanged. A schedule at 0 s (token 1) and another at 2 s (token 2)
        // means the callback at 3 s sees 2 and skips, and the one at 5 s clears.
        var token = (_unreadClearTokens.TryGetValue(sessionId, out var prev) ? prev : 0) + 1;
        _unreadClearTokens[sessionId] = token;
        // The continuation runs after 3 s off the UI thread, so the check and the clear are
        // marshalled to the dispatcher.
        _ = Task.Delay(TimeSpan.FromSeconds(3)).ContinueWith(_ =>
            Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                if (_unreadClearTokens.TryGetValue(sessionId, out var current) && current == token)
                {
                    _unreadSessions.Remove(sessionId);
                    ConfigService.ClearUnreadCount(sessionId);
                    PushUiState();
                }
            }));
    }

    // 还没出现在服务端会话列表中的当前会话，先占一行（标题用约定值）
    private void EnsureSessionInList()
    {
        // A session already in the list is left alone; otherwise a placeholder row titled "New
        // session" is inserted at the top, marked opened and active, with both times set to now in
        // Unix milliseconds.
        if (Sessions.Any(s => s.Id == _sessionId)) return;
        var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        ConfigService.MarkSessionOpened(_sessionId);
        Sessions.Insert(0, new SessionInfo
        {
            Id = _sessionId,
            Title = "New session",
            IsActive = true,
            Opened = true,
            StartTime = ts,
            EndTime = ts,
        });
    }

    /// <summary>
    /// Creates a session in the current workspace on the local server and makes it the shown one:
    /// its folder is recorded, the event stream for the folder is ensured, the per-session sync
    /// marks are cleared so model and agent are sent again, and the page starts empty.
    /// </summary>
    public async Task NewSessionAsync()
    {
        // Nothing happens before the client is ready and the local server exists.
        if (!IsReady || _server == null) return;
        var dir = _workspacePath;
        string id;
        // A failed create logs, shows a toast and keeps the current session shown.
        try { id = await _server.CreateSessionAsync(dir); }
        catch (Exception ex)
        {
            DebugLog("[Session] create failed: " + ex.Message);
            NotifyToast("新建会话失败：" + ex.Message, "error");
            return;
        }
        // An empty id returns silently, leaving the current session as it was.
        if (string.IsNullOrEmpty(id)) return;
        // The folder is recorded and the event stream for it is awaited before the new id becomes
        // the shown session.
        SetSessionDir(id, dir);
        await EnsureSseForAsync(dir);
        _sessionId = id;
        _syncedSessionId = "";
        _syncedAgentSessionId = "";
        MarkSessionOpened(id);
        EnsureSessionInList();
        SetActiveSession();
        // The page is emptied by script, and processing is cleared, because the new session starts
        // with no messages.
        _window?.RunScriptAsync("window.clerk.clearMessages()");
        IsProcessing = false;
        PushUiState();
    }

    /// <summary>Opens a new session in dir with the text selected on the page as its first message.</summary>
    public Task<(bool Ok, string Message)> CreateSessionFromSelectionAsync(string dir, string text) =>
        CreateSessionWithTextAsync(dir, text);

    /// <summary>Opens a new session in dir with a whole assistant reply as its first message.</summary>
    public Task<(bool Ok, string Message)> CreateSessionFromReplyAsync(string dir, string text) =>
        CreateSessionWithTextAsync(dir, text);

    private async Task<(bool Ok, string Message)> CreateSessionWithTextAsync(string dir, string text)
    {
        // Text is trimmed, and whitespace-only text fails with a message instead of creating a
        // session.
        var body = (text ?? "").Trim();
        if (body.Length == 0) return (false, "内容为空");
        var folder = string.IsNullOrWhiteSpace(dir) ? _workspacePath : dir.Trim();
        if (!Directory.Exists(folder)) return (false, "目录不存在：" + folder);
        // The workspace is switched only when the normalized folder differs from the current one,
        // ignoring case.
        if (!string.Equals(NormDir(folder), NormDir(_workspacePath), StringComparison.OrdinalIgnoreCase))
            await SwitchWorkspaceAsync(folder);
        await NewSessionAsync();
        if (string.IsNullOrEmpty(_sessionId)) return (false, "新建会话失败");
        await SendTextAsync(body);
        return (true, "已新建会话");
    }

    public ICommand NewSessionCommand { get; }
    public ICommand SendCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand SelectWorkspaceCommand { get; }
    public ICommand LogoutCommand { get; }

    private void RefreshGitRepos(string workspacePath)
    {
        // A failed scan leaves an empty repo list and a log line instead of throwing to the
        // caller.
        try { _gitRepos = GitWorkspaceService.Scan(workspacePath); }
        catch (Exception ex) { _gitRepos = new List<GitRepoInfo>(); DebugLog("[Git] scan failed: " + ex.Message); }
    }

    /// <summary>重新扫描当前工作空间的 git 仓库并返回 JSON。</summary>
    public string RescanGitReposJson()
    {
        // The repos are rescanned and the UI state is pushed before the fresh list is returned as
        // JSON.
        RefreshGitRepos(_workspacePath);
        PushUiState();
        return System.Text.Json.JsonSerializer.Serialize(_gitRepos);
    }

    public string GitStatusJson(string repoPath)
    {
        var path = ResolveGitRepoPath(repoPath);
        // An unknown repo serializes as ok false with an empty error, so the page gets the same
        // shape either way.
        if (string.IsNullOrEmpty(path)) return System.Text.Json.JsonSerializer.Serialize(new { ok = false, error = "" });
        var st = Services.GitWorkspaceService.GetStatus(path);
        return System.Text.Json.JsonSerializer.Serialize(new { ok = st.Ok, branch = st.Branch, remote = st.Remote, ahead = st.Ahead, behind = st.Behind, error = st.Error });
    }

    public async Task GitPullAsync(string repoPath)
    {
        var repo = FindGitRepo(repoPath);
        // Each git action starts a new session whose first message is a prompt built from the
        // repo.
        if (repo == null) { NotifyToast("没有找到要拉取的 git 仓库", "info"); return; }
        await StartGitSessionAsync(BuildPullRequirement(repo));
    }

    public async Task GitCommitPushAsync(string repoPath)
    {
        var repo = FindGitRepo(repoPath);
        if (repo == null) { NotifyToast("没有找到要提交的 git 仓库", "info"); return; }
        await StartGitSessionAsync(BuildCommitPushRequirement(repo));
    }

    public async Task GitPullAllAsync()
    {
        // Zero repos shows a toast, and one repo delegates to the single-repo pull. More than one
        // repo builds a single prompt that lists each path and name.
        if (_gitRepos.Count == 0) { NotifyToast("当前工作区没有 git 仓库", "info"); return; }
        if (_gitRepos.Count == 1) { await GitPullAsync(_gitRepos[0].Path); return; }
        var sb = new StringBuilder();
        sb.AppendLine("请依次对下面每个仓库执行 git pull --ff-only，并逐个汇报结果；某个仓库失败不影响其它仓库：");
        foreach (var r in _gitRepos) sb.AppendLine($"- {r.Path}（{r.Name}）");
        sb.AppendLine();
        sb.AppendLine("要求同单仓拉取：不自动 merge / rebase / reset，分叉或未提交改动时停止并说明。");
        await StartGitSessionAsync(sb.ToString().Trim());
    }

    private async Task StartGitSessionAsync(string text)
    {
        // Git sessions need a ready client and a code workspace; the message space refuses them.
        if (!IsReady) { NotifyToast("本地服务还没就绪，请稍后再试", "info"); return; }
        if (_messageSpace) { NotifyToast("消息空间不支持 Git 操作", "info"); return; }
        try
        {
            // Any exception from creating or sending is caught here and shown as a toast, so
            // callers never see it.
            await NewSessionAsync();
            if (string.IsNullOrEmpty(_sessionId)) { NotifyToast("新建会话失败，请稍后再试", "error"); return; }
            await SendTextAsync(text);
        }
        catch (Exception ex)
        {
            DebugLog("[Git] start session failed: " + ex.Message);
            NotifyToast("启动 Git 会话失败：" + ex.Message, "error");
        }
    }

    private GitRepoInfo? FindGitRepo(string repoPath)
    {
        // The repo list is scanned lazily when empty. A blank path picks the first repo; any other
        // path must match a repo path, ignoring case.
        if (_gitRepos.Count == 0) RefreshGitRepos(_workspacePath);
        if (string.IsNullOrWhiteSpace(repoPath)) return _gitRepos.FirstOrDefault();
        return _gitRepos.FirstOrDefault(r => string.Equals(r.Path, repoPath, StringComparison.OrdinalIgnoreCase));
    }

    private string? ResolveGitRepoPath(string repoPath)
    {
        return FindGitRepo(repoPath)?.Path;
    }

    private static string RepoLine(GitRepoInfo repo)
    {
        var sb = new StringBuilder();
        // For path D:\src\app, name app and branch main, this produces
        // 工作区：D:\src\app（仓库：app，分支：main）; the branch part is left out when empty.
        sb.Append("工作区：").Append(repo.Path).Append("（仓库：").Append(repo.Name);
        if (!string.IsNullOrEmpty(repo.Branch)) sb.Append("，分支：").Append(repo.Branch);
        sb.Append("）");
        return sb.ToString();
    }

    private static string BuildPullRequirement(GitRepoInfo repo)
    {
        var sb = new StringBuilder();
        sb.AppendLine("请帮我拉取最新代码：在当前工作区执行 git pull --ff-only。");
        sb.AppendLine("1. " + RepoLine(repo));
        sb.AppendLine("2. 未被跟踪的文件不影响拉取，不要因此停止；只有拉取会覆盖已跟踪的本地改动、或与远程分叉导致快进失败时，才停下来说明原因（不要 merge / rebase / reset）。");
        sb.AppendLine("3. 完成后一句话汇报：已是最新 / 拉到了几个新提交，以及当前分支。");
        // Trim drops the trailing newline that the last AppendLine added.
        return sb.ToString().Trim();
    }

    private static string BuildCommitPushRequirement(GitRepoInfo repo)
    {
        var sb = new StringBuilder();
        sb.AppendLine("请帮我提交并推送代码：先 git status / git diff 了解改动，生成一条简洁、符合仓库风格的提交信息，再执行 git add -A、git commit、git push（没有 upstream 时用 git push -u origin <分支>）。");
        sb.AppendLine("1. " + RepoLine(repo));
        sb.AppendLine("2. 不要额外修改代码；遇到冲突、认证失败或推送被拒再停下来说明原因。");
        sb.AppendLine("3. 完成后汇报：提交了哪些文件、提交信息、是否推送成功。");
        // Trim drops the trailing newline that the last AppendLine added.
        return sb.ToString().Trim();
    }

    // --- IM 工作空间 ---

    internal static string ImFilesDir => Path.Combine(ConfigService.DataHome, "im-files");

    /// <summary>
    /// Each access builds a new service instance, and it is null until a token service exists.
    /// </summary>
    private ImApiService? ImApi => _tokenService == null ? null : new ImApiService(_tokenService, SiteUrl);
    internal ClientChangelogApiService? ChangelogApi => _tokenService == null ? null : new ClientChangelogApiService(_tokenService, SiteUrl);

    /// <summary>从 Admin 拉取与当前账号绑定的消息会话（跨工作空间）。</summary>
    public async Task RefreshImConversationsAsync()
    {
        var api = ImApi;
        if (api == null)
        {
            _imConversationsLoaded = true;
            return;
        }
        // The exchange is a re-entry guard: a call made while a refresh is running returns at once
        // without touching the loaded flag.
        if (Interlocked.Exchange(ref _imRefreshBusy, 1) == 1) return;
        // The loaded flag is false during the fetch. The finally block sets it back even on
        // failure, releases the guard and pushes state.
        _imConversationsLoaded = false;
        try
        {
            var list = await api.GetConversationsAsync();
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _imConversations.Clear();
                _imConversations.AddRange(list);
            });
        }
        catch (Exception ex) { DebugLog("[IM] refresh failed: " + ex.Message); }
        finally
        {
            _imConversationsLoaded = true;
            Interlocked.Exchange(ref _imRefreshBusy, 0);
            PushUiState();
        }
    }

    /// <summary>
    /// One page of IM messages; matches ImApiService.GetMessagesAsync's default limit, and a full
    /// page means older messages may follow.
    /// </summary>
    private const int ImPageSize = 50;

    /// <summary>打开一条消息会话：切到消息空间（即时），载入最新一页并标记已读。</summary>
    public void OpenImConversation(string conversationId) => _ = OpenImConversationAsync(conversationId);

    private async Task OpenImConversationAsync(string conversationId)
    {
        if (string.IsNullOrEmpty(conversationId)) return;
        try
        {
            // Opening switches to the instant message space first when another space or filter is
            // showing.
            if (!_messageSpace || _messageFilter != "instant")
                await OpenMessageSpaceAsync("instant");
            // The old messages are cleared on the dispatcher and pushed before the fetch, so the
            // page shows the newly chosen conversation while it loads.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _imActiveConversationId = conversationId;
                _imMessages.Clear();
                _imHasMore = false;
            });
            PushUiState();
            var api = ImApi;
            if (api == null) return;
            var list = await api.GetMessagesAsync(conversationId, null, ImPageSize);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Another conversation opened while this page loaded: its view wins.
                if (_imActiveConversationId != conversationId) return;
                _imMessages.Clear();
                // Messages are kept oldest first. A page of 50 sets _imHasMore true, and 49 sets
                // it false.
                _imMessages.AddRange(list.OrderBy(m => m.CreatedAt));
                _imHasMore = list.Count >= ImPageSize;
            });
            // Read marking happens only after the page is shown; a failure in it is logged inside
            // MarkImReadAsync.
            await MarkImReadAsync(api, conversationId);
        }
        catch (Exception ex) { DebugLog("[IM] open conversation failed: " + ex.Message); }
        // This push sits outside the try, so the page refreshes even after a failure.
        PushUiState();
    }

    /// <summary>只关当前对话（本地状态），不向 IM 后端发请求；调用方自行刷新界面。</summary>
    private void CloseImConversation()
    {
        // Only local state is reset, including the loading flag, so a later load-more starts
        // clean.
        _imActiveConversationId = "";
        _imMessages.Clear();
        _imHasMore = false;
        _imLoadingMore = false;
    }

    /// <summary>在当前对话里发一条文本消息。</summary>
    public void SendImMessage(string text)
    {
        var conv = _imActiveConversationId;
        // The conversation is captured now, so a send still goes to it even if the user switches
        // away before the request runs.
        if (string.IsNullOrEmpty(conv) || string.IsNullOrWhiteSpace(text)) return;
        _ = SendImAsync(conv, api => api.SendAsync(conv, "text", text));
    }

    /// <summary>与某位用户发起（或继续）1:1 聊天，并打开该会话。</summary>
    public void StartImChat(string peerUserId) => _ = StartImChatAsync(peerUserId);

    private async Task StartImChatAsync(string peerUserId)
    {
        var api = ImApi;
        if (api == null || string.IsNullOrEmpty(peerUserId)) return;
        try
        {
            // The order is get or create, open the instant space with the current conversation
            // closed, refresh the list so a new conversation appears, then open it.
            var conv = await api.GetOrCreateAsync(peerUserId);
            if (conv == null || string.IsNullOrEmpty(conv.Id)) { NotifyToast("发起聊天失败", "error"); return; }
            await OpenMessageSpaceAsync("instant", closeIm: true);
            await RefreshImConversationsAsync();
            await OpenImConversationAsync(conv.Id);
        }
        catch (Exception ex)
        {
            DebugLog("[IM] start chat failed: " + ex.Message);
            NotifyToast("发起聊天失败：" + ex.Message, "error");
        }
    }

    /// <summary>载入当前对话中最早一条之前的一页；没有更多或正在载入时不做事。</summary>
    public void LoadMoreImMessages() => _ = LoadMoreImMessagesAsync();

    private async Task LoadMoreImMessagesAsync()
    {
        var conv = _imActiveConversationId;
        var api = ImApi;
        // Load-more needs an open conversation, a known older page, no load in flight and at least
        // one message to use as a cursor.
        if (api == null || string.IsNullOrEmpty(conv) || !_imHasMore || _imLoadingMore || _imMessages.Count == 0) return;
        _imLoadingMore = true;
        try
        {
            // The oldest loaded CreatedAt is the cursor for the older page.
            var before = _imMessages.Min(m => m.CreatedAt);
            var list = await api.GetMessagesAsync(conv, before, ImPageSize);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (_imActiveConversationId != conv) return;
                // Messages already loaded are skipped by Id, so an overlap at the page boundary
                // does not duplicate; the rest go to the front in time order.
                var known = _imMessages.Select(m => m.Id).ToHashSet();
                _imMessages.InsertRange(0, list.Where(m => !known.Contains(m.Id)).OrderBy(m => m.CreatedAt));
                _imHasMore = list.Count >= ImPageSize;
            });
        }
        catch (Exception ex) { DebugLog("[IM] load more failed: " + ex.Message); }
        finally { _imLoadingMore = false; }
        PushUiState();
    }

    /// <summary>
    /// 选图片（kind="image"）或文件发到当前对话。Images over ImMaxImageBytes and files over
    /// ImMaxFileBytes are skipped with a toast; the rest are sent one by one.
    /// </summary>
    public async Task PickImFilesAsync(string kind)
    {
        var conv = _imActiveConversationId;
        if (string.IsNullOrEmpty(conv)) return;
        // A kind equal to ImKindImage selects the image filter and image sending; any other kind
        // sends plain files.
        var image = kind == ImKindImage;
        var dlg = new OpenFileDialog
        {
            Title = image ? "选择要发送的图片" : "选择要发送的文件",
            Multiselect = true,
            Filter = image ? "图片|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp" : "所有文件|*.*",
        };
        // A cancelled dialog sends nothing.
        if (dlg.ShowDialog() != true) return;
        // Files are read and sent one at a time; a failure shows a toast for that file and the
        // loop goes on.
        foreach (var path in dlg.FileNames)
        {
            try
            {
                var bytes = await File.ReadAllBytesAsync(path);
                await SendImAttachmentAsync(conv, image ? ImKindImage : ImKindFile, Path.GetFileName(path), bytes, path);
            }
            catch (Exception ex) { NotifyToast($"发送「{Path.GetFileName(path)}」失败：{ex.Message}", "error"); }
        }
    }

    /// <summary>拖进消息会话的文件（base64 内容）：图片按图片发，其余按文件发。</summary>
    public void SendImDropped(string name, string base64)
    {
        var conv = _imActiveConversationId;
        if (string.IsNullOrEmpty(conv) || string.IsNullOrEmpty(base64)) return;
        try
        {
            // A blank name becomes "file", and GetFileName strips any directory part.
            var fileName = string.IsNullOrWhiteSpace(name) ? "file" : Path.GetFileName(name);
            var kind = IsImageFile(fileName) ? ImKindImage : ImKindFile;
            // Invalid base64 throws here and is shown as a toast; the send itself is not awaited,
            // and its errors are handled inside SendImAsync.
            _ = SendImAttachmentAsync(conv, kind, fileName, Convert.FromBase64String(base64), null);
        }
        catch (Exception ex) { NotifyToast("发送失败：" + ex.Message, "error"); }
    }

    /// <summary>
    /// Sends one attachment as a data URL. An empty file or one over the kind's limit is skipped
    /// with a toast. A local source path is remembered for the sent message, so opening it later
    /// needs no decode.
    /// </summary>
    private async Task SendImAttachmentAsync(string conv, string kind, string name, byte[] bytes, string? localPath)
    {
        var limit = kind == ImKindImage ? ImMaxImageBytes : ImMaxFileBytes;
        if (bytes.Length == 0 || bytes.Length > limit)
        {
            // The limit is shown in whole MB by integer division, so 10485760 bytes prints 10, and
            // a limit of 15 MB minus one byte would print 14.
            NotifyToast($"已跳过「{name}」：为空或超过 {limit / (1024 * 1024)}MB 大小限制", "error");
            return;
        }
        var mime = GetMimeType(name);
        // The whole file goes inline as base64, with the MIME type taken from the file name.
        var dataUrl = $"data:{mime};base64,{Convert.ToBase64String(bytes)}";
        var sent = await SendImAsync(conv, api => api.SendAttachmentAsync(conv, kind, name, mime, bytes.Length, dataUrl));
        // Only a send that succeeded and had a local source records the path under the returned
        // message id.
        if (sent != null && !string.IsNullOrEmpty(localPath)) _imAttachmentPaths[sent.Id] = localPath;
    }

    /// <summary>
    /// Runs one send and appends the reply to the open conversation when it is still the one
    /// shown. A failure is shown as a toast and gives null.
    /// </summary>
    private async Task<ImMessageItem?> SendImAsync(string conv, Func<ImApiService, Task<ImMessageItem>> send)
    {
        var api = ImApi;
        if (api == null) return null;
        try
        {
            // A null result is not appended. A returned message is added only while its
            // conversation is still open and its id is not already present, for example after a
            // notification's page fetch already added it.
            var sent = await send(api);
            if (sent != null)
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (_imActiveConversationId == conv && !_imMessages.Any(m => m.Id == sent.Id)) _imMessages.Add(sent);
                });
            // The conversation list refresh is not awaited; its re-entry guard drops it when
            // another refresh is running.
            _ = RefreshImConversationsAsync();
            PushUiState();
            return sent;
        }
        catch (Exception ex)
        {
            DebugLog("[IM] send failed: " + ex.Message);
            NotifyToast("发送失败：" + ex.Message, "error");
            return null;
        }
    }

    /// <summary>用系统默认程序打开消息附件（首次打开时落盘到 im-files）。</summary>
    public void OpenImAttachment(string messageId)
    {
        // A null path means ImAttachmentFile has already shown a toast.
        var path = ImAttachmentFile(messageId);
        if (path != null) TryOpen(path);
    }

    /// <summary>把消息附件另存到用户选择的位置。</summary>
    public void SaveImAttachment(string messageId)
    {
        var path = ImAttachmentFile(messageId);
        if (path == null) return;
        // The suggested name is the stored file's name, and Copy overwrites an existing target.
        var dlg = new SaveFileDialog { FileName = Path.GetFileName(path), Filter = "所有文件|*.*" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            File.Copy(path, dlg.FileName, overwrite: true);
            Notify($"已保存：{dlg.FileName}");
        }
        catch (Exception ex) { NotifyToast("保存失败：" + ex.Message, "error"); }
    }

    /// <summary>
    /// Local file of a message's attachment: the remembered path when it still exists, otherwise
    /// the payload's data URL written once to ImFilesDir/&lt;message id&gt;/&lt;name&gt;. Null (with
    /// a toast) when the message is not loaded or carries no decodable data.
    /// </summary>
    private string? ImAttachmentFile(string messageId)
    {
        if (string.IsNullOrEmpty(messageId)) return null;
        // A remembered path is reused only while the file still exists; otherwise the file is
        // rebuilt from the loaded message's payload.
        if (_imAttachmentPaths.TryGetValue(messageId, out var known) && File.Exists(known)) return known;
        try
        {
            var msg = _imMessages.FirstOrDefault(m => m.Id == messageId);
            var payload = string.IsNullOrEmpty(msg?.PayloadJson) ? null : JsonNode.Parse(msg.PayloadJson);
            var dataUrl = payload?["dataUrl"]?.GetValue<string>() ?? "";
            // The base64 data follows the first comma; for data:text/plain;base64,QQ== that is
            // QQ==. A missing comma or prefix means no usable data.
            var comma = dataUrl.IndexOf(',');
            if (!dataUrl.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || comma < 0)
            {
                NotifyToast("附件不可用", "error");
                return null;
            }
            // The stored name and the message-id folder pass through SafePathSegment, with
            // fallbacks when the name is absent.
            var name = Storage.SafePathSegment.From(payload?["name"]?.GetValue<string>(), "attachment", 100);
            var dir = Path.Combine(ImFilesDir, Storage.SafePathSegment.From(messageId, "message", 100));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name);
            // Existing files are not rewritten, so later opens reuse the first write.
            if (!File.Exists(path)) File.WriteAllBytes(path, Convert.FromBase64String(dataUrl.Substring(comma + 1)));
            _imAttachmentPaths[messageId] = path;
            return path;
        }
        catch (Exception ex)
        {
            DebugLog("[IM] attachment failed: " + ex.Message);
            NotifyToast("附件不可用", "error");
            return null;
        }
    }

    /// <summary>
    /// Payload JSON as the page gets it: the attachment's data URL is dropped (the file is opened
    /// or saved through the host), so the UI state stays small. Text messages and unparsable
    /// payloads pass through unchanged.
    /// </summary>
    private static string ImPayloadForUi(ImMessageItem m)
    {
        if (string.IsNullOrEmpty(m.PayloadJson)) return "";
        try
        {
            // Payloads that are not objects or have no dataUrl key are returned unchanged.
            if (JsonNode.Parse(m.PayloadJson) is not JsonObject obj || !obj.Remove("dataUrl")) return m.PayloadJson;
            return obj.ToJsonString();
        }
        catch { return m.PayloadJson; }
    }

    /// <summary>
    /// 收到 im-message 通知：刷新会话列表；通知所指的正是当前打开的对话时，拉最新一页补上新消息并标记已读。
    /// </summary>
    private async Task OnImMessageAsync(string? conversationId)
    {
        try
        {
            // The list refresh runs first for any notification; fetching messages happens only for
            // the conversation that is open.
            await RefreshImConversationsAsync();
            var api = ImApi;
            if (api == null || string.IsNullOrEmpty(conversationId) || conversationId != _imActiveConversationId) return;
            var list = await api.GetMessagesAsync(conversationId, null, ImPageSize);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (_imActiveConversationId != conversationId) return;
                var known = _imMessages.Select(m => m.Id).ToHashSet();
                // New messages not yet loaded are appended at the end in time order, so a message
                // already added by a send is not repeated.
                _imMessages.AddRange(list.Where(m => !known.Contains(m.Id)).OrderBy(m => m.CreatedAt));
            });
            await MarkImReadAsync(api, conversationId);
            PushUiState();
        }
        catch (Exception ex) { DebugLog("[IM] new message handling failed: " + ex.Message); }
    }

    /// <summary>Marks a conversation read on the server and zeroes its local unread count.</summary>
    private async Task MarkImReadAsync(ImApiService api, string conversationId)
    {
        // A failed server call logs and returns early, so the local unread count stays as it was.
        try { await api.MarkReadAsync(conversationId); }
        catch (Exception ex) { DebugLog("[IM] mark read failed: " + ex.Message); return; }
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var conv = _imConversations.FirstOrDefault(c => c.Id == conversationId);
            if (conv != null) conv.Unread = 0;
        });
    }

    /// <summary>
    /// 重连后的未读提示：刷新消息会话，有未读时弹一个消息气泡，点击打开消息空间（即时）。
    /// </summary>
    private async Task ShowUnreadSummaryAsync()
    {
        try
        {
            await RefreshImConversationsAsync();
            // The count comes from the list just refreshed. Two conversations with 3 and 4 unread
            // give 2 个会话共有 7 条未读消息.
            var unread = _imConversations.Where(c => c.Unread > 0).ToList();
            if (unread.Count == 0) return;
            var total = unread.Sum(c => c.Unread);
            NotifyMessageBalloon("未读消息", $"{unread.Count} 个会话共有 {total} 条未读消息",
                () => OpenMessageSpace("instant"));
        }
        catch (Exception ex) { DebugLog("[IM] unread summary failed: " + ex.Message); }
    }
}
