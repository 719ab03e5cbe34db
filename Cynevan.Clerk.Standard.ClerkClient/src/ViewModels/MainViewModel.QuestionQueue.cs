/*
 * Manages per-session queues of follow-up questions and the live stream state around them.
 * RunDrainAsync drains one queued item: it waits for the server to stop listing the session as
 * running, sends the item through SendQueuedPromptAsync, and puts it back at the queue front on
 * any failure. Every queue change is written through PersistQuestionQueue, and
 * RestoreQuestionQueuesFromStore rebuilds the queues at start. Stopping, upgrade preparation and
 * SSE handling all share the per-session SessionStreamState objects, the _queueHeldStreaming set
 * and the resume ledger, so a stop or an upgrade decides from the same Streaming flags that SSE
 * events and drains set. SSE events update the ledger first and are then forwarded to the WebView
 * on the dispatcher, while UpdatePartSnapshot keeps each session's live snapshot of reasoning,
 * text and tool parts.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Views;

public partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Drains one dequeued item for sid. On the first two attempts it waits up to 6 s for the
    /// server to report the session idle; if the session stays busy, it returns the item to the
    /// front with DrainAttempts incremented and schedules another drain with 800. Every failure
    /// path clears the held-streaming mark and the session's Streaming flag before requeueing, so
    /// the session is no longer shown as generating.
    /// </summary>
    private async Task RunDrainAsync(string sid, QueuedQuestion item)
    {
        try
        {
            await Task.Delay(150);
            // Worked case: with DrainAttempts 0 or 1 the idle wait runs. With DrainAttempts 2 the
            // check is skipped, so a session that stays busy still gets its question sent on the
            // third try.
            if (item.DrainAttempts < 2 && !await WaitSessionIdleAsync(sid, 6000))
            {
                DebugLog($"[Queue] session still busy, requeue sid={sid} attempt={item.DrainAttempts + 1}");
                _queueHeldStreaming.Remove(sid);
                StreamsFor(sid).Streaming = false;
                RequeueFront(sid, item with { DrainAttempts = item.DrainAttempts + 1 });
                ScheduleQueueDrain(sid, 800);
                return;
            }

            // A false result means the prompt did not go out, so the item returns to the front
            // unchanged; its attempt count is not bumped on this path.
            if (!await SendQueuedPromptAsync(sid, item))
            {
                _queueHeldStreaming.Remove(sid);
                StreamsFor(sid).Streaming = false;
                RequeueFront(sid, item);
            }
        }
        catch (Exception ex)
        {
            DebugLog("DrainQuestionQueue failed: " + ex.Message);
            _queueHeldStreaming.Remove(sid);
            StreamsFor(sid).Streaming = false;
            RequeueFront(sid, item);
        }
        finally
        {
            // Runs on every path, including the early return and the exception path, so sid never
            // stays in the draining set after this call.
            _drainingSessions.Remove(sid);
        }
    }

    /// <summary>
    /// 排空前等待服务端不再把 sid 当作「正在回答」。查询失败时放行，避免卡死。
    /// </summary>
    private async Task<bool> WaitSessionIdleAsync(string sid, int maxWaitMs)
    {
        // With no server or no sid there is nothing to poll, so the wait passes immediately.
        if (_server == null || string.IsNullOrEmpty(sid)) return true;
        var dir = SessionDirOf(sid);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < maxWaitMs)
        {
            // Asks only about the session's own directory when one is known; otherwise it passes
            // null.
            var running = await _server.GetRunningSessionIdsAsync(
                string.IsNullOrEmpty(dir) ? null : dir);
            // A non-null set that lacks sid means the server considers the session idle.
            if (running != null && !running.Contains(sid))
                return true;
            // A null result is treated as a failed query. Example: with 200 ms polls, a query that
            // fails from the start passes at the first check made after 1500 ms have elapsed.
            if (running == null && sw.ElapsedMilliseconds >= 1500)
                return true;
            await Task.Delay(200);
        }
        // Reached only when the server kept listing sid as running for the whole maxWaitMs.
        return false;
    }

    /// <summary>
    /// Sends one queued question and returns true when it was accepted or was empty. For the
    /// session in the main view it goes through SendTextAsync with _sendingFromQueue set. Other
    /// sessions get a direct prompt post with the directive prepended, and their stream state is
    /// prepared as a new turn.
    /// </summary>
    private async Task<bool> SendQueuedPromptAsync(string sid, QueuedQuestion item)
    {
        var text = (item.Text ?? "").Trim();
        // Blank text counts as sent, so an empty item is dropped instead of being requeued.
        if (text.Length == 0) return true;

        if (sid == _sessionId)
        {
            // The flag covers only the SendTextAsync call and is reset in finally even if that
            // call throws.
            _sendingFromQueue = true;
            try
            {
                await SendTextAsync(text, item.Directive, null);
            }
            finally
            {
                _sendingFromQueue = false;
            }

            // Success for the visible session is judged by IsProcessing after SendTextAsync
            // returns. If processing started, the hold mark is removed; otherwise Streaming is
            // cleared and false makes the caller requeue.
            if (IsProcessing)
                _queueHeldStreaming.Remove(sid);
            else
                StreamsFor(sid).Streaming = false;
            return IsProcessing;
        }

        // A background send needs a ready server; otherwise the item is reported unsent and the
        // caller requeues it.
        if (!IsReady || _server == null)
        {
            StreamsFor(sid).Streaming = false;
            return false;
        }

        // Example: Directive "Be brief" with text "why?" sends "Be brief", a blank line, then
        // "why?". A blank directive sends the text alone.
        var sent = string.IsNullOrWhiteSpace(item.Directive)
            ? text
            : item.Directive.Trim() + "\n\n" + text;
        var parts = new object[] { new { type = "text", text = sent } };
        // An empty agent falls back to "build", the same default used when the queue is persisted
        // and restored.
        var agent = string.IsNullOrEmpty(item.Agent) ? "build" : item.Agent;
        var dir = SessionDirOf(sid);
        // A session with no known directory uses the workspace path.
        if (string.IsNullOrEmpty(dir)) dir = _workspacePath;

        // The stream state is reset and marked streaming before the post, so events of the new
        // turn start from an empty snapshot. LastUserMsgMs holds the send time in Unix
        // milliseconds.
        var st = StreamsFor(sid);
        ResetAutoResumeAttempts(sid);
        st.Reset();
        st.Streaming = true;
        st.LastUserMsgMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        _queueHeldStreaming.Remove(sid);
        MarkSessionRunning(sid, agent, item.Text);
        PushUiState();

        try
        {
            // The SSE subscription for the directory is ensured before anything is posted.
            // PromptPostedAtUtc and FirstReasoningLogged are set just before the post.
            await EnsureSseForAsync(dir!);
            st.PromptPostedAtUtc = DateTime.UtcNow;
            st.FirstReasoningLogged = false;
            await _server.SendPromptAsync(sid, parts, agent);
            return true;
        }
        catch (Exception ex)
        {
            // On failure the Streaming flag is dropped and a toast is shown; returning false sends
            // the item back to the queue front.
            DebugLog("后台追问发送失败: " + ex.Message);
            st.Streaming = false;
            PushUiState();
            NotifyToast("后台追问发送失败：" + ex.Message, "error");
            return false;
        }
    }

    /// <summary>
    /// Puts an item back at the head, so it stays ahead of newer questions. It creates the queue if
    /// the session had none, then persists and refreshes the UI.
    /// </summary>
    private void RequeueFront(string sid, QueuedQuestion item)
    {
        if (string.IsNullOrEmpty(sid)) return;
        if (!_questionQueues.TryGetValue(sid, out var queue))
            _questionQueues[sid] = queue = new LinkedList<QueuedQuestion>();

        queue.AddFirst(item);
        PersistQuestionQueue(sid);
        PushUiState();
    }

    /// <summary>
    /// Writes the session's queue to QuestionQueueStore, or removes the session's entry when the
    /// queue is missing or empty, so the store mirrors memory. Null directives are stored as empty
    /// strings and empty agents as "build"; storage errors are swallowed.
    /// </summary>
    private void PersistQuestionQueue(string sid)
    {
        if (string.IsNullOrEmpty(sid)) return;
        try
        {
            if (_questionQueues.TryGetValue(sid, out var q) && q.Count > 0)
            {
                var dir = SessionDirOf(sid);
                if (string.IsNullOrEmpty(dir))
                    dir = _workspacePath;
                QuestionQueueStore.SaveSession(sid, dir!, q.Select(x => new QuestionQueueStore.Item
                {
                    Id = x.Id,
                    Text = x.Text,
                    Directive = x.Directive ?? "",
                    Agent = string.IsNullOrEmpty(x.Agent) ? "build" : x.Agent
                }).ToList());
            }
            else
                QuestionQueueStore.RemoveSession(sid);
        }
        catch { }
    }

    /// <summary>
    /// Rebuilds in-memory queues from the store. Items are appended after anything already queued,
    /// blank texts are skipped, a missing id gets a new GUID, and an id already present is not
    /// added twice. Restored items start with DrainAttempts 0, and a saved directory is registered
    /// for its session.
    /// </summary>
    private void RestoreQuestionQueuesFromStore()
    {
        Dictionary<string, QuestionQueueStore.Entry> snap;
        // An unreadable store restores nothing and leaves the UI untouched.
        try { snap = QuestionQueueStore.LoadAll(); }
        catch { return; }
        if (snap.Count == 0) return;

        var restoredSessions = 0;
        var restoredItems = 0;
        foreach (var kv in snap)
        {
            var sid = kv.Key;
            var entry = kv.Value;
            if (string.IsNullOrEmpty(sid) || entry == null || entry.Items.Count == 0)
                continue;
            if (!string.IsNullOrEmpty(entry.Dir))
                SetSessionDir(sid, entry.Dir);
            if (!_questionQueues.TryGetValue(sid, out var q))
                _questionQueues[sid] = q = new LinkedList<QueuedQuestion>();
            foreach (var item in entry.Items)
            {
                if (string.IsNullOrWhiteSpace(item.Text)) continue;
                var id = string.IsNullOrEmpty(item.Id)
                    ? Guid.NewGuid().ToString("N")
                    : item.Id;
                if (q.Any(x => x.Id == id)) continue;
                q.AddLast(new QueuedQuestion(
                    id,
                    item.Text,
                    string.IsNullOrEmpty(item.Directive) ? null : item.Directive,
                    string.IsNullOrEmpty(item.Agent) ? "build" : item.Agent,
                    0));
                restoredItems++;
            }
            // A session whose stored items were all blank or duplicates leaves no empty queue
            // behind.
            if (q.Count == 0)
                _questionQueues.Remove(sid);
            else
                restoredSessions++;
        }
        if (restoredItems > 0)
            DebugLog($"[Queue] 已从本地缓存恢复 {restoredSessions} 个会话 / {restoredItems} 条待发送追问");
        PushUiState();
    }

    /// <summary>
    /// Projects a session's queue into anonymous objects with id and text, in queue order. An empty
    /// sid or an unknown session gives an empty list.
    /// </summary>
    private List<object> PendingQuestionsFor(string? sid)
    {
        if (string.IsNullOrEmpty(sid) ||
            !_questionQueues.TryGetValue(sid, out var q) ||
            q.Count == 0)
            return new List<object>();

        return q.Select(x => new { id = x.Id, text = x.Text }).Cast<object>().ToList();
    }

    /// <summary>
    /// Drops all queue state in memory, including the held-streaming and draining marks and the
    /// interrupt gate, and cancels pending debounced drains. The persisted store is not changed
    /// here.
    /// </summary>
    private void ClearQuestionQueues()
    {
        _questionQueues.Clear();
        _queueHeldStreaming.Clear();
        _drainingSessions.Clear();
        _interruptGate.ClearAll();
        foreach (var cts in _queueDrainDebounce.Values)
        {
            try { cts.Cancel(); } catch { }
        }
        _queueDrainDebounce.Clear();
    }

    /// <summary>
    /// Maps a file extension, case-insensitively, to a MIME type. Source and text formats all map
    /// to text/plain, and unknown extensions map to application/octet-stream.
    /// </summary>
    private static string GetMimeType(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            ".svg" => "image/svg+xml",
            ".pdf" => "application/pdf",
            ".txt" or ".md" or ".json" or ".xml" or ".html" or ".css" or ".js" or ".ts" or ".cs" or ".yml"
            or ".yaml" or ".csv" or ".log" => "text/plain",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Reads the whole file on a worker thread and returns it as a base64 data URL.
    /// </summary>
    private static async Task<string> ToDataUrlAsync(string path, string mime)
    {
        var bytes = await Task.Run(() => File.ReadAllBytes(path));
        return $"data:{mime};base64,{Convert.ToBase64String(bytes)}";
    }

    /// <summary>
    /// Builds an absolute file URI; new Uri throws on a relative path.
    /// </summary>
    private static string ToFileUrl(string path) => new Uri(path).AbsoluteUri;

    /// <summary>
    /// Stops the session in the main view. Buffered text deltas are flushed into the stream state
    /// before it is reset, then the server is asked to abort and the assistant bubble is closed in
    /// the view.
    /// </summary>
    public async Task StopAsync()
    {
        if (!CanStop) return;
        UserStopped = true;
        MarkSessionStopped(_sessionId);
        var st = StreamsFor(_sessionId);
        FlushTextDeltas(st);
        st.Reset();
        RefreshSessionAskState(_sessionId);

        if (!string.IsNullOrEmpty(_sessionId))
        {
            // Errors from the abort request are ignored, since the local state is already marked
            // stopped.
            try { (await _http!.PostAsync($"/session/{_sessionId}/abort", null)).Dispose(); }
            catch { }
        }

        _window?.RunScriptAsync("flushDelta()");
        _window?.RunScriptAsync("finishAssistant()");
        IsProcessing = false;
        // After 3 s the queue drain is posted to the dispatcher. _sessionId is read when the delay
        // ends, not when the stop was requested.
        _ = Task.Delay(3000).ContinueWith(_ => Application.Current?.Dispatcher.InvokeAsync(() => DrainQuestionQueue(_sessionId)));
    }

    /// <summary>
    /// 客户端升级 / 重装前调用：本地累积客户端（跳码仍常驻、SSE 在内存）上的
    /// 跳码/上次仍常驻，若直接被杀
    /// 整棵进程树，那些会话就只剩一条「已中断」的 abort，跳码/上次就丢了。
    ///
    /// 但有个关键约束本方法**绝不能破坏**（这是用户踩过的坑）：
    /// AI 是后台保活的，只要会话仍在服务端生成，升级窗口只是客户端不在线，**不代表 AI 没在跑完**。
    /// 所以：
    /// - **会话正在服务端生成（busy）→ 不 abort！** 只标记 <see cref="SessionResumeStore.MarkUpgradeRestart"/>，
    ///   新客户端会通过 GetRunning 恢复对AI流式输出继续**续跑**。
    /// - **本地认为在跑、但服务端其实已空闲 → 清掉陈旧「生成中」标记，不标重启续跑**
    ///   （防止账本/队列卡死；AI 本来就已结束，rehydrate 会回到可输入空闲态）。
    /// - 只有服务端状态查不到时，才按本地「生成中」标记视为仍在跑，标记续跑。
    ///
    /// 这样升级表现与 abort 标记一致地「快速续跑」，而不会出现上轮那种「刚开始继续就被打断」。
    /// </summary>
    internal async Task PrepareClientUpgradeAsync()
    {
        // Collects the sessions whose Streaming flag is set, excluding those held only by the
        // queue. It iterates over a copy of the dictionary.
        var localRunning = new List<string>();
        try
        {
            foreach (var kv in new Dictionary<string, SessionStreamState>(_sessionStreams))
                if (!string.IsNullOrEmpty(kv.Key) && kv.Value.Streaming && !_queueHeldStreaming.Contains(kv.Key))
                    localRunning.Add(kv.Key);
        }
        catch { }

        if (localRunning.Count == 0)
        {
            DebugLog("[Upgrade] 没有正在生成的会话，无需收尾");
            return;
        }

        // Makes one running-set query per distinct session directory. A failed query stores null
        // for that directory, so its sessions fall back to the local flag.
        var statusByDir = new Dictionary<string, HashSet<string>?>(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in localRunning
                     .Select(SessionDirOf)
                     .Where(d => !string.IsNullOrEmpty(d))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .ToList())
        {
            HashSet<string>? set = null;
            try { set = await _server!.GetRunningSessionIdsAsync(dir); }
            catch { }
            statusByDir[dir!] = set;
        }

        HashSet<string>? globalStatus = null;
        // The global query is used only when none of the running sessions had a directory.
        if (statusByDir.Count == 0)
        {
            try { globalStatus = await _server!.GetRunningSessionIdsAsync(null); }
            catch { }
        }

        var reallyRunning = new List<string>();
        var staleClear = new List<string>();
        foreach (var sid in localRunning)
        {
            var dir = SessionDirOf(sid);
            HashSet<string>? status = null;
            // Example: sid lives in D1 and the D1 query returned {a, b}. If sid is a or b it goes
            // to reallyRunning, otherwise to staleClear; if the D1 query returned null, sid counts
            // as running.
            if (!string.IsNullOrEmpty(dir) && statusByDir.TryGetValue(dir!, out var bySet))
                status = bySet;
            else if (globalStatus != null)
                status = globalStatus;

            if (status == null)
            {
                // 服务端 status 不可查时退化为旧行为：按「本地标记 + 内存渲染」判断。
                reallyRunning.Add(sid);
                continue;
            }

            if (status.Contains(sid))
                reallyRunning.Add(sid);
            else
                staleClear.Add(sid);
        }

        // 服务端已空闲却仍带「生成中」标记（含只渲染未收尾的陈旧标记）：清掉，不标 Done/Stopped。
        if (staleClear.Count > 0)
        {
            foreach (var sid in staleClear)
                StreamsFor(sid).Streaming = false;
            PushUiState();
            LogService.Warn("[Upgrade] 清除陈旧「生成中」标记：" + string.Join(",", staleClear));
        }

        if (reallyRunning.Count == 0)
        {
            DebugLog("[Upgrade] 没有真正在跑的会话，无需标记续跑");
            return;
        }

        // 只把**真正还在跑**的会话标记续跑；绝不 abort（AI 后台保活，升级窗口跑完不用管）。
        _upgradeResumeSessionIds.Clear();
        _upgradeResumeSessionIds.AddRange(reallyRunning);

        var intentItems = new List<UpgradeResumeIntent.Item>();
        foreach (var sid in reallyRunning)
        {
            SessionResumeStore.MarkUpgradeRestart(sid);
            // Each intent item falls back to the workspace path and to the title from the session
            // list, and its agent is always "build".
            intentItems.Add(new UpgradeResumeIntent.Item
            {
                Id = sid,
                Dir = string.IsNullOrEmpty(SessionDirOf(sid)) ? _workspacePath : SessionDirOf(sid),
                Title = ConfigService.GetSessionTitle(sid) ?? Sessions.FirstOrDefault(x => x.Id == sid)?.Title ?? "",
                Agent = "build"
            });
        }
        UpgradeResumeIntent.Save(intentItems);
        LogService.Warn($"[Upgrade] 已标记 {reallyRunning.Count} 个会话「重启后续跑」（不 abort）：{string.Join(",", reallyRunning)}");
    }

    /// <summary>
    /// Undoes PrepareClientUpgradeAsync: it clears each recorded upgrade-restart mark, logs the
    /// rollback when there were any, and clears the saved intent. Errors are swallowed.
    /// </summary>
    internal void ClearUpgradeResumeMarks()
    {
        try
        {
            foreach (var sid in _upgradeResumeSessionIds)
                SessionResumeStore.ClearUpgradeRestart(sid);
            if (_upgradeResumeSessionIds.Count > 0)
                LogService.Warn("[Upgrade] 升级未完成，已回滚续跑标记：" + string.Join(",", _upgradeResumeSessionIds));
            _upgradeResumeSessionIds.Clear();
            UpgradeResumeIntent.Clear();
        }
        catch { }
    }

    /// <summary>停止指定会话。</summary>
    public async Task StopSessionAsync(string? sessionId)
    {
        // Works for any session id and escapes the id in the URL. Stream state is reset only after
        // the abort request, and the view update depends on whether the id is the main view's
        // session.
        if (string.IsNullOrEmpty(sessionId)) return;
        MarkSessionStopped(sessionId);

        try
        {
            (await _http!.PostAsync($"/session/{Uri.EscapeDataString(sessionId)}/abort", null)).Dispose();
        }
        catch { }

        StreamsFor(sessionId).Reset();
        RefreshSessionAskState(sessionId);
        if (sessionId == _sessionId)
        {
            _window?.RunScriptAsync("flushDelta()");
            _window?.RunScriptAsync("finishAssistant()");
            IsProcessing = false;
        }
        else
        {
            // Each surface that renders this background session gets its bubble closed; then the
            // agent sessions, the live list and the UI state are refreshed.
            foreach (var s in RenderSurfacesFor(sessionId))
            {
                s.RunScriptAsync("flushDelta()");
                s.RunScriptAsync("finishAssistant()");
            }
            SyncAgentSessionsAsync(false);
            RefreshLiveList();
            PushUiState();
        }
    }

    /// <summary>
    /// Persists theme and font size, then reapplies the WPF theme and pushes the UI state.
    /// </summary>
    public void ApplyThemeAndFont(string theme, string fontSize)
    {
        ConfigService.SaveTheme(theme);
        ConfigService.SaveFontSize(fontSize);
        ThemeManager.ApplyWpfTheme();
        PushUiState();
    }

    /// <summary>
    /// Whitelists only the directory derived from the first non-empty line of paths.
    /// </summary>
    public void AddPermissionWhitelist(string type, string paths)
    {
        var dir = FirstDirectory(paths);
        ConfigService.AddPermissionWhitelist(type, dir);
    }

    /// <summary>
    /// Example: "C:\src\app\*.cs" is cut at '*' to "C:\src\app\", whose directory name is
    /// "C:\src\app". A bare "logs" has no directory part and is returned as it is, and blank input
    /// gives "". Only the first non-empty line is used.
    /// </summary>
    private static string FirstDirectory(string paths)
    {
        if (string.IsNullOrWhiteSpace(paths)) return "";
        foreach (var raw in paths.Split('\n'))
        {
            var p = raw.Trim();
            if (p.Length == 0) continue;
            var glob = p.IndexOfAny(new[] { '*', '?', '[', '{' });
            if (glob >= 0)
                p = p.Substring(0, glob);
            var dir = Path.GetDirectoryName(p);
            if (string.IsNullOrEmpty(dir))
                dir = p;
            return dir;
        }
        return "";
    }

    public void SaveConfirmSkip(bool deleteSession, bool deleteSkill, bool deleteMessage)
    {
        ConfigService.SaveConfirmSkip(deleteSession, deleteSkill, deleteMessage);
        PushUiState();
    }

    /// <summary>拼装「连接健康」悬停文案（本地服务 / 云端 / 网络）。</summary>
    public string BuildHealthText()
    {
        // Builds three status lines for the local service, the cloud and the network, then adds
        // one hint chosen in this order: local service and network both down, local service down,
        // cloud down, network down. With everything up there is no hint.
        static string Line(string name, bool ok) => $"{name}：{(ok ? "正常" : "异常")}";
        var text = Line("本地服务", _serverUp) + "\n" + Line("云端", _cloudUp) + "\n" + Line("网络", _networkUp);
        if (!_serverUp && !_networkUp)
            text += "\n建议：检查网络后，重启本地服务。";
        else if (!_serverUp)
            text += "\n建议：本地 Clerk 服务未连接，可在用户菜单中重启本地服务。";
        else if (!_cloudUp)
            text += "\n云端连接已断开，正在自动重连。";
        else if (!_networkUp)
            text += "\n网络不可达，请检查本机网络连接。";
        return text;
    }

    public void Notify(string text)
    {
        // The text goes through JsStr before it is embedded in the script call.
        _window?.RunScriptAsync($"addMsg('system',{JsStr(text)})");
    }

    /// <summary>
    /// Runs on the SSE source's thread. Content events lift resume suppression before the ledger is
    /// updated, so the same event can mark the session running. Whether the sender is the active
    /// SSE source is captured before the hop to the dispatcher, and nothing is forwarded until the
    /// WebView is ready.
    /// </summary>
    private void OnSseEvent(object? sender, SseEventArgs e)
    {
        if (e.EventType is "message.part.updated" or "message.part.delta" or "message.updated")
            ClearResumeSuppression(e.SessionId);
        TrackResumeLedger(e);
        if (_window?.WebViewReady != true) return;
        var isActiveSource = ReferenceEquals(sender, _activeSse);
        Application.Current?.Dispatcher?.InvokeAsync(() => ForwardToWebView(e, isActiveSource));
    }

    private void TrackResumeLedger(SseEventArgs e)
    {
        // 任意会话回合结束（含只渲染未收尾的）清除生成中账本；纯静默静待仍按真实状态。
        try
        {
            var sid = e.SessionId;
            if (string.IsNullOrEmpty(sid)) return;
            // A suppressed session skips every ledger update.
            if (IsResumeSuppressed(sid)) return;
            switch (e.EventType)
            {
                case "message.part.updated":
                case "message.part.delta":
                case "message.updated":
                    SessionResumeStore.MarkRunning(sid, SessionDirOf(sid));
                    break;
                case "session.idle":
                    SessionResumeStore.MarkDone(sid);
                    break;
                case "session.error":
                    // An error during a pending upgrade restart leaves the ledger unchanged, so
                    // the restart mark survives. Otherwise, abort errors mark the session Stopped
                    // and other errors mark it Done.
                    if (SessionResumeStore.IsUpgradeRestartPending(sid))
                        break;
                    if (IsAbortError(e.Data))
                        SessionResumeStore.MarkStopped(sid);
                    else
                        SessionResumeStore.MarkDone(sid);
                    break;
            }
        }
        catch { }
    }

    /// <summary>
    /// Tracks running tool parts by part id across SSE updates. A status of running or pending adds
    /// the id and stamps the activity time; any other status removes it. The count is published
    /// with Volatile.Write.
    /// </summary>
    private void TrackToolRunning(SseEventArgs e)
    {
        if (e.EventType != "message.part.updated") return;
        var part = e.Data?["properties"]?["part"];
        if (part?["type"]?.GetValue<string>() != "tool") return;
        var partId = part?["id"]?.GetValue<string>() ?? "";
        if (string.IsNullOrEmpty(partId)) return;
        var status = part?["state"]?["status"]?.GetValue<string>() ?? "";
        if (status is "running" or "pending")
        {
            _runningToolParts.Add(partId);
            _lastToolActivityUtc = DateTime.UtcNow;
        }
        else
        {
            _runningToolParts.Remove(partId);
        }

        Volatile.Write(ref _runningToolCount, _runningToolParts.Count);
    }

    /// <summary>
    /// Empties the set and zeroes the count, and also sets the activity time to now.
    /// </summary>
    private void ResetToolRunning()
    {
        _runningToolParts.Clear();
        Volatile.Write(ref _runningToolCount, 0);
        _lastToolActivityUtc = DateTime.UtcNow;
    }

    /// <summary>回合结束等确定性场合清零。</summary>
    private void ClearToolRunning() => ResetToolRunning();

    // ══ 增量更新辅助：LiveParts snapshot 维护 ═════════════════════════
    /// <summary>根据单个 SSE 事件刷新该会话 LiveParts 快照（视图未打开时仍需推进，保证今日预览完整）。</summary>
    private void UpdatePartSnapshot(SessionStreamState st, SseEventArgs e)
    {
        // Adds the part's message id to the current turn unless that message belongs to an aborted
        // turn.
        var part = e.Data?["properties"]?["part"];
        var t = part?["type"]?.GetValue<string>() ?? "";
        var mid = part?["messageID"]?.GetValue<string>() ?? "";
        if (!string.IsNullOrEmpty(mid) && !st.AbortedTurnMessageIds.Contains(mid))
            st.CurrentTurnMessageIds.Add(mid);

        // 真 user part：归入 UserPartIds 并踢出 Live 快照；swept user 仅靠 messageID 丢弃其 Live。
        if (HistoryTurnBuilder.IsUserOwnedPart(part, st.UserMsgIds))
        {
            var pid = part?["id"]?.GetValue<string>() ?? "";
            if (!string.IsNullOrEmpty(pid))
            {
                st.UserPartIds.Add(pid);
                if (st.LiveById.TryGetValue(pid, out var existingUser))
                {
                    st.LiveById.Remove(pid);
                    st.LiveOrder.Remove(existingUser);
                }
            }
            return;
        }

        // Reasoning and text parts are keyed by part id, and each update replaces the whole text.
        // Times overwrite only when positive, so an event without an end time keeps any earlier
        // end.
        if (t is "reasoning" or "text")
        {
            var id = part?["id"]?.GetValue<string>() ?? "";
            var txt = part?["text"]?.GetValue<string>() ?? "";
            if (string.IsNullOrEmpty(id)) return;
            if (!st.LiveById.TryGetValue(id, out var existing))
            {
                existing = new LivePart { Type = t, Id = id, MessageID = part?["messageID"]?.GetValue<string>() ?? "" };
                st.LiveById[id] = existing;
                st.LiveOrder.Add(existing);
            }
            existing.Type = t;
            existing.Text = txt;
            var start = part?["time"]?["start"]?.GetValue<long>() ?? 0;
            var end = part?["time"]?["end"]?.GetValue<long>() ?? 0;
            if (start > 0) existing.Start = start;
            if (end > 0) existing.End = end;
        }
        else if (t is "tool" or "subtask")
        {
            // question/permission 已由 server.question.asked/server.permission.asked 统一上屏并独立取消，
            // 工具气泡是噪声 → 完全跳过，不污染 Live/今日预览/历史（根治问答后多出一个工具）。
            var toolName = e.Data?["properties"]?["part"]?["tool"]?.GetValue<string>() ?? t;
            if (toolName is "question" or "permission") return;

            // Tool parts are keyed by callID, not by part id; an event without a callID is
            // ignored.
            var callID = e.Data?["properties"]?["part"]?["callID"]?.GetValue<string>() ?? "";
            if (string.IsNullOrEmpty(callID)) return;
            if (!st.LiveById.TryGetValue(callID, out var existing))
            {
                existing = new LivePart { Type = "tool", Id = callID, MessageID = part?["messageID"]?.GetValue<string>() ?? "" };
                st.LiveById[callID] = existing;
                st.LiveOrder.Add(existing);
            }
            existing.Type = "tool";
            existing.Tool = e.Data?["properties"]?["part"]?["tool"]?.GetValue<string>() ?? t;
            existing.Title = e.Data?["properties"]?["part"]?["state"]?["title"]?.GetValue<string>() ?? existing.Tool;
            // The earlier output is kept in PrevOutput before it is replaced.
            existing.PrevOutput = existing.Output;
            existing.Output = e.Data?["properties"]?["part"]?["state"]?["output"]?.GetValue<string>() ?? "";
            // A missing status is treated as "done".
            existing.Status = e.Data?["properties"]?["part"]?["state"]?["status"]?.GetValue<string>() ?? "done";
            var toolStart = e.Data?["properties"]?["part"]?["state"]?["time"]?["start"]?.GetValue<long>() ?? 0;
            var toolEnd = e.Data?["properties"]?["part"]?["state"]?["time"]?["end"]?.GetValue<long>() ?? 0;
            if (toolStart > 0)
                existing.Start = toolStart;
            if (toolEnd > 0)
                existing.End = toolEnd;
            var inputNode = e.Data?["properties"]?["part"]?["state"]?["input"];
            if (inputNode != null)
            {
                // Object input is flattened to one line per property. Example: {"path":"a"}
                // becomes path: "a" followed by a newline. Any other kind of input uses ToString.
                if (inputNode.GetValueKind() == JsonValueKind.Object)
                {
                    existing.Input = "";
                    foreach (var kvp in inputNode.AsObject())
                        existing.Input += kvp.Key + ": " + kvp.Value?.ToJsonString(ToolJsonOptions) + "\n";
                }
                else
                {
                    existing.Input = inputNode.ToString();
                }
            }
            // Recounts running or pending tools over the whole snapshot, not only the part just
            // updated.
            st.RunningToolCount = st.LiveById.Values.Count(p => p.Type == "tool" && (p.Status == "running" || p.Status == "pending"));
        }
        // step-start / step-finish 忽略
    }

    /// <summary>
    /// Removes every live part of the given message, walking backwards so RemoveAt keeps the
    /// remaining indexes valid. Each removed part's id is recorded in UserPartIds; an empty message
    /// id does nothing.
    /// </summary>
    private static void DropUserLiveParts(SessionStreamState st, string? messageId)
    {
        if (string.IsNullOrEmpty(messageId)) return;
        for (int i = st.LiveOrder.Count - 1; i >= 0; i--)
        {
            var p = st.LiveOrder[i];
            if (!string.Equals(p.MessageID, messageId, StringComparison.Ordinal)) continue;
            st.LiveOrder.RemoveAt(i);
            if (!string.IsNullOrEmpty(p.Id))
            {
                st.LiveById.Remove(p.Id);
                st.UserPartIds.Add(p.Id);
            }
        }
    }
}
