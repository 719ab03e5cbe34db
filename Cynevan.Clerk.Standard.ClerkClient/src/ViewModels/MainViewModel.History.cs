/*
 * Loads a chat session's message history from the local backend, decides whether that session is
 * still running, interrupted or idle, and renders it into the main window or a popup surface in
 * chunks. Every load takes a per-surface sequence number. Appending and live attach stop as soon
 * as a newer load for the same surface starts or the shown session changes. Switching workspace
 * runs a policy check, clears the session list and screen, resets session state, reconciles live
 * streams, then restores or creates a session for the new folder. The remaining members turn
 * messages into Markdown, build share texts and files, list received shares as JSON, and total
 * assistant tokens into the usage store.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Views;
using Microsoft.Web.WebView2.Core;
using System.Linq;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>收件箱用：返回领衔接收的分享 JSON 数组（id/title/mode/status/fromName/creationTime）。失败返回空数组。</summary>
    public async Task<string> GetReceivedSessionSharesJsonAsync()
    {
        // Without a share service the method returns an empty JSON array instead of throwing,
        // which is the same result as any failure below.
        var svc = SessionShareApi;
        if (svc == null) return "[]";
        try
        {
            var list = await svc.GetReceivedAsync();
            // Projects each share to an object with lowercase keys, so the page gets fixed field
            // names. fromName uses the display name and falls back to the user name when the
            // display name is null or whitespace.
            return JsonSerializer.Serialize(list.Select(x => new
            {
                id = x.Id,
                title = x.Title,
                mode = x.Mode,
                status = x.Status,
                fromName = string.IsNullOrWhiteSpace(x.FromDisplayName) ? x.FromUserName : x.FromDisplayName,
                creationTime = x.CreationTime
            }));
        }
        catch (Exception ex)
        {
            // The failure is only logged, so the caller cannot tell it apart from having no
            // shares.
            DebugLog("[Share] list received failed: " + ex.Message);
            return "[]";
        }
    }

    /// <summary>本机最权威的会话标题（给跨用户分享文案用）：优先本地标题缓存，
    /// 再退到会话列表；都没有时退"会话"。决不空。</summary>
    internal string SessionTitleOf(string sid)
    {
        // An empty fallback is passed so that an empty result means nothing usable was cached, and
        // the loaded session list is tried next.
        var cached = SessionTitleOrDefault(Services.ConfigService.GetSessionTitle(sid), "");
        if (cached.Length == 0)
        {
            // Searches only the currently loaded Sessions, so this is null when the session is not
            // in that list.
            var inList = Sessions.FirstOrDefault(x => x.Id == sid)?.Title;
            cached = SessionTitleOrDefault(inList, "");
        }
        // The fixed last fallback is what keeps the returned title from ever being empty.
        return cached.Length > 0 ? cached : "会话";
    }

    /// <summary>去掉尾部句号并截短；空或纯标点一律用 fallback。</summary>
    private static string SessionTitleOrDefault(string? raw, string fallback)
    {
        // Trims, strips trailing ASCII periods, then trims again. For example "Report..  " becomes
        // "Report", and "..." becomes empty, which selects the fallback.
        var t = (raw ?? "").Trim().TrimEnd('.').Trim();
        if (t.Length == 0) return fallback ?? "";
        // Keeps only the first 24 characters with no ellipsis, so a 30-character title loses its
        // last 6.
        if (t.Length > 24) t = t[..24];
        return t;
    }

    /// <summary>
    /// Seed text for when the transcript travels as an attachment. It asks the receiving agent to
    /// explain the session and wait without acting.
    /// </summary>
    internal static string BuildShareSeedFullAttached(string fromName, string title)
    {
        return fromName + " 分享了会话「" + title + "」，完整转录见本条消息的附件。\n" +
               "请先通读附件，用几句话向我说明这个会话在做什么、结论是什么；先不要执行其中的任何操作，等我的下一步安排。";
    }

    /// <summary>
    /// Same request as the attached variant, but points the agent at a local file path, inserted
    /// verbatim, and tells it to read that file first.
    /// </summary>
    internal static string BuildShareSeedFullByPath(string fromName, string title, string path)
    {
        return fromName + " 分享了会话「" + title + "」，完整转录已保存到本地文件：" + path + "\n" +
               "请先用 read 工具通读该文件，用几句话向我说明这个会话在做什么、结论是什么；先不要执行其中的任何操作，等我的下一步安排。";
    }

    /// <summary>
    /// Puts the summary inline between blank lines, followed by the same request to explain the
    /// session and wait.
    /// </summary>
    internal static string BuildShareSeedSummary(string fromName, string title, string summary)
    {
        return fromName + " 分享了会话「" + title + "」的摘要：\n\n" + summary + "\n\n" +
               "——请先了解这个会话（用几句话向我说明它在做什么、结论是什么），先不要执行其中的任何操作，等我的下一步安排。";
    }

    internal static string BuildSharePreview(string payload, int mode)
    {
        // Each line is trimmed and stripped of leading #, >, *, - and spaces, and empty lines are
        // dropped. For example "## Plan\n- step one" becomes "Plan step one".
        var lines = (payload ?? "").Split('\n').Select(l => l.Trim().TrimStart('#', '>', '*', '-', ' ').Trim()).Where(l => l.Length > 0).ToList();
        var joined = string.Join(" ", lines);
        // Control characters and the zero-width range U+200B–U+200F become spaces, and the next
        // step collapses whitespace runs to one space.
        joined = System.Text.RegularExpressions.Regex.Replace(joined, @"[\u0000-\u001F\u007F\u200B-\u200F]+", " ");
        joined = System.Text.RegularExpressions.Regex.Replace(joined, @"\s{2,}", " ").Trim();
        // ShareModeFull gets the full-transcript label, and any other mode gets the summary label.
        if (joined.Length == 0) joined = mode == ShareModeFull ? "完整会话转录" : "会话摘要";
        // Caps the preview at 120 characters plus an ellipsis, so it is never longer than 121
        // characters.
        if (joined.Length > 120) joined = joined.Substring(0, 120) + "…";
        return joined;
    }

    /// <summary>
    /// Supplies the file-name stem that WriteSessionShareFile combines with a timestamp.
    /// </summary>
    internal static string SanitizeShareFileName(string title) => Storage.SafePathSegment.From(title, "会话分享", 60);

    /// <summary>把会话转录写成 md 文件，返回完整路径（失败抛出，调用方负责降级）。</summary>
    internal static string? WriteSessionShareFile(string dir, string title, string fromName, string payload)
    {
        // A blank payload writes nothing and returns null, so callers must handle null as well as
        // the exceptions thrown by the IO below.
        if (string.IsNullOrWhiteSpace(payload)) return null;
        Directory.CreateDirectory(dir);
        var safeTitle = SanitizeShareFileName(title);
        // The stamp has minute resolution, so two shares with the same title in the same minute
        // collide; the loop below resolves that.
        var now = DateTime.Now.ToString("yyyyMMdd-HHmm");
        var fileName = safeTitle + "-" + now + ".md";
        var path = Path.Combine(dir, fileName);
        // Tries suffixes -2 through -100, e.g. "Title-<stamp>.md" then "Title-<stamp>-2.md". If
        // all of them exist, the loop stops at -100 and that file is overwritten.
        for (var i = 2; File.Exists(path) && i <= 100; i++)
        {
            fileName = safeTitle + "-" + now + "-" + i + ".md";
            path = Path.Combine(dir, fileName);
        }
        var header = "> 由 " + fromName + " 分享的会话转录（会话标题：" + title + "，时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "）\n\n";
        // Writes UTF-8 without a byte-order mark, with the quoted header line in front of the
        // transcript.
        File.WriteAllText(path, header + payload, new UTF8Encoding(false));
        return path;
    }

    /// <summary>切换工作目录：清空对话，让后端按新工作目录重建会话（同机器不同目录 = 不同独立 agent）</summary>
    public async Task SwitchWorkspaceAsync(string path)
    {
        // Normalizes before comparing so the current folder is recognized however it is spelled. A
        // path that normalizes to empty is ignored.
        path = ConfigService.NormalizeWorkspacePath(path);
        if (string.IsNullOrEmpty(path))
            return;

        // Choosing the current folder again, compared case-insensitively, only refocuses input and
        // keeps the conversation.
        if (string.Equals(path, _workspacePath, StringComparison.OrdinalIgnoreCase))
        {
            _window?.FocusInput();
            return;
        }

        // A folder that no longer exists is removed from history (every case-insensitive match),
        // the history is saved and pushed to the UI, and an error is shown. The current workspace
        // stays as it was.
        if (!Directory.Exists(path))
        {
            _workspaceHistory.RemoveAll(d => string.Equals(d, path, StringComparison.OrdinalIgnoreCase));
            SaveWorkspaceHistory(_workspaceHistory);
            PushUiState();
            _window?.RunScriptAsync("addMsg('error'," + JsStr("工作目录不存在：" + path) + ")");
            return;
        }

        // Only folders that exist and differ from the current one reach the policy check and the
        // actual switch.
        await ApplyWorkspaceAsync(path);
    }

    /// <summary>底层：应用工作目录切换（用于启动恢复 / 切换）。
    /// 不在企业策略允许范围内的目录会被拦截并提示。</summary>
    private async Task ApplyWorkspaceAsync(string path)
    {
        // Normalizes again because startup restore calls this method directly, without going
        // through SwitchWorkspaceAsync.
        path = ConfigService.NormalizeWorkspacePath(path);
        if (string.IsNullOrEmpty(path))
            return;

        // A denied folder records an audit event and shows the block notice. No session, list or
        // path state changes.
        if (!Services.SecurityPolicyService.IsWorkspaceAllowed(path))
        {
            Services.SecurityAuditReporter.Record("workspace-blocked", "workspace", "", path, "allowed-root", "deny");
            ShowPolicyBlocked("企业安全策略不允许把该目录作为工作区：\n\n" + path + "\n\n如需使用，请联系管理员在「安全与合规 → 安全策略」里加入允许目录。");
            return;
        }

        // 离开 IM 会话/群，回到后端 agent 会话（切换工作目录会重建后端会话）
        CloseImConversation();
        // Cleared so the old progress state doesn't carry over; it is recomputed from the new
        // session's stream state further down.
        IsProcessing = false;

        // 换目录 = 换一棵会话树：先清掉上一个目录的列表，并清屏（清屏同时取消旧会话
        // 视图的在途解析），避免在新目录下把上一个目录的长会话覆盖回来。
        Sessions.Clear();
        WorkspacePath = path;
        _window?.RunScriptAsync("window.clerk.clearMessages()");

        // Before the backend is ready, only the list, path and screen are reset; no session is
        // restored or created.
        if (_isReady)
        {
            // Emptying the session and synced-agent fields makes the steps below treat this as
            // having no session. The agent mode is reset to "build", and the change is raised by
            // hand because the field is written directly.
            _sessionId = "";
            _syncedAgentSessionId = "";
            _syncedAgentMode = "";
            _agentMode = "build";
            OnPropertyChanged("AgentMode");

            // 切目录时也要 reconcile：上一目录的会话树里可能正有在流，目录一换就失去进度监听。
            await ReconcileSseAsync();

            // _selectFirstOnApply skips restoring the workspace's last session. It is a one-shot
            // flag, cleared whichever branch runs.
            if (!_selectFirstOnApply)
                await RestoreLastSessionAsync();
            _selectFirstOnApply = false;

            // If restore found nothing or was skipped, a new backend session is created in the
            // workspace. A failure is swallowed and leaves _sessionId empty.
            if (string.IsNullOrEmpty(_sessionId))
            {
                try { _sessionId = await _server.CreateSessionAsync(_workspacePath); } catch { }
            }
            // 对话视图跑在「当前工作目录」这棵后端会话树里
            SetSessionDir(_sessionId, _workspacePath);
            // 以后端忙闲为准：当前会话若真在跑，进度条/流式状态要接上
            IsProcessing = StreamsFor(_sessionId).Streaming;
            // Not awaited, so the session list reloads in the background after the switch returns.
            LoadSessionsAsync();
        }

        _window?.FocusInput();
    }

    // 会话打开 = 最新加载：每次打开/换会话 +1，出去可标记途中结果为过期。
    // - LoadSessionHistoryAsync = 主窗口会话区
    // - LoadSessionMessagesAsync(surface != null) = 某个会话弹窗内的切换和补齐

    /// <summary>点击会话 → 加载历史消息</summary>
    public void LoadSessionHistory(string sessionId)
    {
        // Discards the task so UI callers are not blocked. LoadSessionMessagesAsync catches its
        // own failures.
        _ = LoadSessionHistoryAsync(sessionId);
    }

    /// <summary>「最新加载」序列号键：主窗口与每个弹窗各自一条，避免 ESC 单击后台主窗口时
    /// 全局 _sessionId/_historyLoadSeq 抢跑，把弹窗自己的加载取消标成过期（staleHistory）。</summary>
    private static string HistoryLoadKey(string sessionId, IChatSurface? surface)
    {
        // Each popup is keyed by its own SessionId, falling back to the argument when that is
        // null, e.g. "popup:s1". All main-window loads share "main".
        return surface != null ? "popup:" + (surface.SessionId ?? sessionId) : "main";
    }

    private long NextHistoryLoadSeq(string key)
    {
        // Reading and incrementing happen under one lock, so two loads on the same key never get
        // the same number.
        lock (_historyLoadSeqGate)
        {
            // 返回本次加载专属的递增编号。后台解析和主线程追加前都靠它判断是否过期。
            _historyLoadSeqByKey.TryGetValue(key, out var cur);
            // A key seen for the first time reads 0, so its first load gets number 1.
            var next = cur + 1;
            _historyLoadSeqByKey[key] = next;
            return next;
        }
    }

    /// <summary>当前仍是该加载请求。主窗口同时确认会话未切走；弹窗只认自己的 seq。</summary>
    private bool IsCurrentHistoryLoad(long seq, string sessionId, IChatSurface? surface = null)
    {
        var key = HistoryLoadKey(sessionId, surface);
        lock (_historyLoadSeqGate)
        {
            // 后台解析和主线程追加之间有时间差；必须确认这个会话仍是当前展示目标。
            if (!_historyLoadSeqByKey.TryGetValue(key, out var cur) || cur != seq)
                return false;
        }
        // A matching number is not enough on its own. The main window also requires _sessionId to
        // still match, and a popup requires its surface's SessionId, so opening another session
        // invalidates the load immediately.
        return surface != null
            ? string.Equals(sessionId, surface.SessionId, StringComparison.Ordinal)
            : string.Equals(sessionId, _sessionId, StringComparison.Ordinal);
    }

    /// <summary>打开历史会话并探测是否仍在流式：无锁列消息 → 有忙任务则解析至今并 attach SSE。
    /// 先 Clear 再 Load：会话 A 的在途运行不会混进 B。</summary>
    public async Task LoadSessionHistoryAsync(string sessionId)
    {
        // 已被弹出的会话由它自己的窗口打开，这里只聚焦
        if (!string.IsNullOrEmpty(sessionId) && _popouts.TryGetValue(sessionId, out var popped))
        {
            // Returns before _sessionId is touched, so the main window keeps showing its current
            // session.
            popped.ActivateWindow();
            return;
        }

        // Set before any await, so main-window loads already in flight fail IsCurrentHistoryLoad
        // from this point.
        _sessionId = sessionId;
        // 仅关对话：不请求 IM 后端离线（连去离线会极慢，且客户端注销会自然断连），
        // LoadSessionsAsync 重载只读列表，不碰连接状态。
        CloseImConversation();
        MarkSessionOpened(sessionId);
        ScheduleUnreadClear(sessionId);
        if (!_messageSpace && !string.IsNullOrEmpty(_workspacePath))
            ConfigService.SetLastSessionForWorkspace(_workspacePath, sessionId);

        LoadAgentModeFor(sessionId);
        LoadSessionModelFor(sessionId);

        SetActiveSession();
        // This bump marks any earlier main-window load stale before the clear.
        // LoadSessionMessagesAsync takes its own number too, so the "main" key advances by two per
        // open.
        NextHistoryLoadSeq(HistoryLoadKey(sessionId, null));

        // The clear is awaited before loading so the new session's entries are never mixed into
        // the old view.
        if (_window != null)
            await _window.RunScriptAsync("window.clerk.clearMessages()");
        await LoadSessionMessagesAsync(sessionId);

        // LoadSessionMessagesAsync may have overwritten Streaming with the resolved liveness, so
        // the progress state follows that result.
        var state = StreamsFor(sessionId);
        IsProcessing = state.Streaming;
        DrainQuestionQueue(sessionId);
        PushUiState();
    }

    /// <summary>Retranslate 后，按需刷新当前展示会话的静态消息（不启 SSE、不影响进度条）。</summary>
    public void ReloadCurrentSessionForDisplay()
    {
        // Skipped while anything is processing or streaming, so a redisplay never clears a live
        // view.
        if (string.IsNullOrEmpty(_sessionId) || _isProcessing || StreamsFor(_sessionId).Streaming)
            return;
        _ = ReloadCurrentSessionForDisplayAsync(_sessionId);
    }

    private async Task ReloadCurrentSessionForDisplayAsync(string sessionId)
    {
        // Bumps the "main" key first so any main-window load still running turns stale before the
        // screen is cleared.
        NextHistoryLoadSeq(HistoryLoadKey(sessionId, null));
        if (_window != null)
            await _window.RunScriptAsync("window.clerk.clearMessages()");
        await LoadSessionMessagesAsync(sessionId);
    }

    /// <summary>加载会话消息：拉取历史、后台解析上色、追加到视图，并按后端忙闲挂接实况。</summary>
    private async Task LoadSessionMessagesAsync(string sessionId, IChatSurface? surface = null)
    {
        // A popup surface takes precedence over the main window. With neither available, nothing
        // is loaded.
        var target = surface ?? (IChatSurface?)_window;
        if (target == null) return;

        var seqKey = HistoryLoadKey(sessionId, surface);
        var loadSeq = NextHistoryLoadSeq(seqKey);
        // A fresh token per load is passed to every begin, append and end script call made for
        // this load.
        var token = Guid.NewGuid().ToString("N");

        try { await target.RunScriptAsync("window.clerk.beginHistoryLoad(" + JsStr(token) + "," + JsStr(sessionId) + ")"); } catch { /* ignore */ }

        try
        {
            // Fetches every message of the session. A non-success status throws into the outer
            // catch, and the finally still ends the page's history load.
            using var resp = await _http.GetAsync("/session/" + sessionId + "/message");
            resp.EnsureSuccessStatusCode();
            var json = await resp.Content.ReadAsStringAsync();

            // 解析 + 上色 + 追加：状态集中在下面的 HistorySnapshot 里
            var st = StreamsFor(sessionId);
            var skipProcess = ConfigService.SkipHistoryProcess;
            // The snapshot starts from zeroed fields; Parse fills in the message array, the tail
            // flags, the timestamps and the token totals, and BuildTimeline the timeline.
            var ctx = new HistorySnapshot { Json = json, SkipProcess = skipProcess };
            await Task.Run(ctx.Parse);

            // Seconds since the last activity, clamped at 0 against clock skew; e.g. 4500 ms ago
            // gives 4.5. Without an activity timestamp the value is infinity.
            var secsSinceActivity = ctx.LastActivityMs > 0
                ? Math.Max(0, (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ctx.LastActivityMs) / 1000.0)
                : double.PositiveInfinity;
            var live = await ResolveSessionLiveStateAsync(sessionId, ctx.ServerRunning, st, secsSinceActivity, ctx.TailToolRunning);
            var interrupted = SessionLivenessResolver.IsInterrupted(live);
            var running = SessionLivenessResolver.IsRunning(live);

            if (live == SessionLiveState.LocalUnknown)
            {
                // 忙闲不明：以服务端历史或本地流式状态判定运行中
                running = ctx.ServerRunning || st.Streaming;
                // For example, a user message at 1000 ms with history completed at 2000 ms and a
                // complete tail sets running to false, even though Streaming is still set.
                if (st.Streaming && !ctx.ServerRunning && ctx.LastCompleted > 0 && st.LastUserMsgMs > 0 && st.LastUserMsgMs < ctx.LastCompleted)
                    running = false; // 用户发了消息后 AI 已回复（lastCompleted > 发送时刻）→ 不是旧流式，忽略客户端推断
            }

            if (ctx.Messages != null)
            {
                // 后台纯计算（上色+装配）必须在线程池，绝不占 UI 线程。
                var keepTail = running || interrupted;
                // keepTail is true exactly when the session is running or interrupted, and it goes
                // to the colorize job together with the parse results.
                await Task.Run(() => ctx.BuildTimeline(keepTail));
            }

            // Only a parsed timeline leads to appending and live-state changes. Without one, only
            // the pending asks are restored.
            if (ctx.Timeline != null)
            {
                // Checked before any script runs, so a session switched during background parsing
                // leaves the view to the newer load.
                if (!IsCurrentHistoryLoad(loadSeq, sessionId, surface))
                {
                    DebugLog($"[History] {sessionId}: stale load #{loadSeq}, skip append");
                    return;
                }
                // Append 并等就绪（helper 内部会检查过期）
                await AppendHistoryAsync(ctx.Timeline, token, sessionId, () => IsCurrentHistoryLoad(loadSeq, sessionId, surface), surface);
                if (!IsCurrentHistoryLoad(loadSeq, sessionId, surface))
                {
                    DebugLog($"[History] {sessionId}: session switched during append, skip live attach");
                    return;
                }

                // 历史 DOM 已就绪 → 挂实况（主窗口 + 弹窗各自执行）
                try
                {
                    // Overwrites the local streaming flag with the resolved result. Only the main
                    // window drives IsProcessing; popups never change it.
                    st.Streaming = running;
                    if (surface == null)
                        IsProcessing = running;

                    if (running)
                    {
                        // Reset while running so that a later interrupted result can be marked
                        // again.
                        st.InterruptedTailNotified = false;
                        if (target != null)
                        {
                            var liveStart = ctx.TurnStart;
                            var rendered = Services.LiveSnapshotPolicy.BuildRenderedIds(ctx.Timeline);
                            // An incomplete tail continues the last assistant entry; otherwise a
                            // fresh assistant entry starts. Both use turnStart as the live start
                            // time.
                            await target.RunScriptAsync(ctx.TailIncomplete
                                ? $"window.clerk && window.clerk.startLiveFromTail && window.clerk.startLiveFromTail({JsStr(token)},{liveStart})"
                                : $"window.clerk && window.clerk.startFreshAssistant && window.clerk.startFreshAssistant({JsStr(token)},{liveStart})");
                            DebugLog($"[History] {sessionId}: attach live tail start={liveStart} rendered={rendered.Count}");
                            // Ids already present in the appended timeline are passed with the
                            // snapshot, which goes into the container just started.
                            ApplyLiveSnapshot(st, resetContainer: false, rendered: rendered, surface: target);
                        }
                    }
                    else if (interrupted)
                    {
                        // 运行时已清空但历史末尾还是未完成档 assistant/tool → 中断残留（升级/崩溃）
                        if (!st.InterruptedTailNotified && target != null)
                        {
                            // The flag is set before the script runs, so the interrupted mark is
                            // sent at most once per stream state, even if the script fails.
                            st.InterruptedTailNotified = true;
                            try { await target.RunScriptAsync("window.clerk && window.clerk.markLastAssistantInterrupted && window.clerk.markLastAssistantInterrupted()"); }
                            catch { /* ignore */ }
                        }
                        LogService.Warn("[History] " + sessionId + ": 运行时已空闲，历史末尾为中断残留（升级/崩溃），按「已中断」展示");
                        PushUiState();
                    }

                    if (ctx.Timeline.SkippedParts > 0)
                        LogService.Write($"[History] {sessionId}: skip process {ctx.Timeline.SkippedParts} parts / {ctx.Timeline.SkippedChars} chars");

                    // Stores the session totals computed during parsing, then refreshes the
                    // credits display.
                    TokenUsageStore.SetSession(sessionId, ctx.SessionInput, ctx.SessionOutput);
                    PushCreditsAsync();
                }
                finally
                {
                    await EndHistoryLoadAsync(token, target);
                }
            }

            // 仍是当前加载时，恢复并重放该会话待回答的提问
            if (IsCurrentHistoryLoad(loadSeq, sessionId, surface))
            {
                // Runs only while this load is still current, including loads that produced no
                // timeline.
                await RestorePendingAsksAsync(sessionId);
                ReplayPendingAsks(sessionId, target);
            }
        }
        catch
        {
            // 切换/失焦时取消属正常，忽略
        }
        finally
        {
            await EndHistoryLoadAsync(token, target);
        }
    }

    /// <summary>结合 GET /session/status 与历史尾部状态，区分运行、中断残留与本地活动等待。</summary>
    private async Task<SessionLiveState> ResolveSessionLiveStateAsync(string sessionId, bool historyTailIncomplete, SessionStreamState st, double secondsSinceActivity, bool tailToolRunning = false)
    {
        bool? busy = null;
        // A null result means busy is unknown, and it is passed to the resolver that way.
        try { busy = await _server.IsSessionBusyAsync(sessionId, SessionDirOf(sessionId)); }
        catch { /* 后端忙闲不可知 */ }

        // A prompt posted in the last 10 seconds counts as local activity; 3 seconds ago is true,
        // 12 seconds ago is false.
        var localPosted = st.PromptPostedAtUtc.HasValue
            && (DateTime.UtcNow - st.PromptPostedAtUtc.Value).TotalSeconds < 10;

        // A tool counts as running if the history tail shows one or the local running-tool counter
        // is above zero.
        var localToolRunning = tailToolRunning || st.RunningToolCount > 0;

        // 决策表/判据统一在 SessionLivenessResolver（只算输入、不改任何状态）。
        var localPendingAsk = st.PendingAsks.Count > 0;
        return SessionLivenessResolver.Resolve(historyTailIncomplete, busy, localPosted, secondsSinceActivity, localToolRunning, localPendingAsk);
    }

    /// <summary>把上色后的历史 DOM 追加进当前视图。
    /// 长历史会拆成 ≤192KB 的 chunk 顺序追加，避免单次 ExecuteScriptAsync 卡 UI。</summary>
    private async Task AppendHistoryAsync(HistoryTimeline timeline, string token, string sessionId, Func<bool>? stillCurrent = null, IChatSurface? surface = null)
    {
        var target = surface ?? (IChatSurface?)_window;
        if (target == null) return;

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var chunks = 0;
        try
        {
            // Returns before the begin call, so a stale load sends nothing to the page.
            if (stillCurrent != null && !stillCurrent())
                return; // 上色完成后防过期再检一次

            await target.RunScriptAsync("window.clerk.beginHistoryLoad(" + JsStr(token) + "," + JsStr(sessionId) + ")");

            var chunkList = Services.HistoryJsBatcher.BuildChunks(timeline, Services.HistoryJsBatcher.MaxScriptChars);

            foreach (var batch in chunkList)
            {
                // Checked before every chunk, so a switch mid-append stops after the chunk in
                // flight; chunks already appended stay in the view.
                if (stillCurrent != null && !stillCurrent())
                {
                    DebugLog("[History] append aborted: stale load");
                    return;
                }
                await target.RunScriptAsync("window.clerk.appendHistory(" + JsStr(token) + ",[" + batch + "])");
                chunks++;
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the timing line below is still written with however
            // many chunks went through.
            DebugLog("[History] append failed: " + ex.Message);
        }

        DebugLog($"[History] append {timeline.Entries.Count} entries / {chunks} chunks in {sw.ElapsedMilliseconds}ms");
    }

    private async Task EndHistoryLoadAsync(string token, IChatSurface? surface = null)
    {
        var target = surface ?? (IChatSurface?)_window;
        // Does nothing without a target or token, and a failing end script is ignored.
        if (target == null || string.IsNullOrEmpty(token))
            return;
        try { await target.RunScriptAsync("window.clerk.endHistoryLoad(" + JsStr(token) + ")"); }
        catch { /* ignore */ }
    }

    /// <summary>把会话完整历史转成 Markdown（给分享/根级复制用）。从后端 /session/:id/message 抓取。</summary>
    public async Task<string> BuildSessionMarkdownAsync(string sessionId, string? title = null)
    {
        var sb = new StringBuilder();
        var t = (title ?? "").Trim();
        sb.AppendLine(t.Length > 0 ? "# Clerk 会话导出 [" + t + "]" : "# Clerk 会话导出");
        sb.AppendLine();
        // An empty session id returns just the heading and a blank line.
        if (string.IsNullOrEmpty(sessionId)) return sb.ToString();
        try
        {
            using var resp = await _http.GetAsync("/session/" + Uri.EscapeDataString(sessionId) + "/message");
            // A non-success status or a non-array body also returns only the heading; exceptions
            // are logged and do the same.
            if (!resp.IsSuccessStatusCode) return sb.ToString();
            var json = await resp.Content.ReadAsStringAsync();
            var arr = JsonNode.Parse(json)?.AsArray();
            if (arr == null) return sb.ToString();
            AppendSessionMarkdown(sb, arr);
        }
        catch (Exception ex)
        {
            DebugLog("BuildSessionMarkdown failed: " + ex.Message);
        }
        return sb.ToString();
    }

    /// <summary>把会话消息数组转成 Markdown：用户/AI 各一块，AI 连续多条只保留最后一段文本。
    /// user 可能是多段 text，过滤 synthetic 后一并拼起。</summary>
    internal static void AppendSessionMarkdown(StringBuilder sb, JsonArray arr)
    {
        // Holds the latest assistant text and its completion time until the next user message or
        // the end of the array.
        var pendingAnswer = "";
        long pendingAnswerTime = 0;

        void FlushAnswer()
        {
            if (pendingAnswer.Length == 0) return;
            // A zero timestamp drops the " · time" suffix from the heading.
            var t = pendingAnswerTime > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(pendingAnswerTime).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") : "";
            sb.AppendLine("## Clerk" + (t.Length > 0 ? " · " + t : ""));
            sb.AppendLine();
            sb.AppendLine(pendingAnswer.Trim());
            sb.AppendLine();
            pendingAnswer = "";
            pendingAnswerTime = 0;
        }

        foreach (var m in arr)
        {
            var role = m?["info"]?["role"]?.GetValue<string>() ?? "";
            var time = m?["info"]?["time"]?["created"]?.GetValue<long>() ?? 0L;
            // Falls back to the created time when no completed time is present.
            var completed = m?["info"]?["time"]?["completed"]?.GetValue<long>() ?? time;
            var parts = m?["parts"]?.AsArray();

            if (role == "user")
            {
                FlushAnswer();
                var text = "";
                foreach (var p in parts ?? new JsonArray())
                {
                    // Joins non-synthetic text parts with newlines. A user message made only of
                    // synthetic parts still gets a heading, with an empty body.
                    if (p?["type"]?.GetValue<string>() == "text" && !Services.HistoryTurnBuilder.IsSynthetic(p))
                        text += (text.Length > 0 ? "\n" : "") + p?["text"]?.GetValue<string>();
                }
                var t = time > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(time).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") : "";
                sb.AppendLine("## 我" + (t.Length > 0 ? " · " + t : ""));
                sb.AppendLine();
                sb.AppendLine(text);
                sb.AppendLine();
            }
            else if (role == "assistant")
            {
                foreach (var p in parts ?? new JsonArray())
                {
                    if (p?["type"]?.GetValue<string>() != "text") continue;
                    var t = p?["text"]?.GetValue<string>() ?? "";
                    // Each later non-empty text part overwrites the earlier one, even across
                    // consecutive assistant messages. For example, "Checking…" followed by "Done."
                    // exports only "Done.", stamped with the second message's completion time.
                    if (t.Length > 0) { pendingAnswer = t; pendingAnswerTime = completed; }
                }
            }
        }
        // Flushes an assistant answer that ends the array with no user message after it.
        FlushAnswer();
    }

    /// <summary>确保目标会话已加载：与当前会话不同则加载并稍等</summary>
    public async Task EnsureSessionLoadedAsync(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId))
            return;

        // 不能用「DOM 非空」判断（上一会话消息仍会留在页面上会误跳过）
        // 只要当前会话与目标不一致，就必须加载
        if (sessionId != _sessionId)
        {
            LoadSessionHistory(sessionId);
            // The load is not awaited; this fixed 500 ms wait does not guarantee the history has
            // finished appending.
            await Task.Delay(500);
        }
    }

    /// <summary>从历史统计会话 token 并刷新会话额度显示</summary>
    private async Task RefreshSessionTokensAsync(string sessionId)
    {
        try
        {
            if (string.IsNullOrEmpty(sessionId))
                return;
            // 节流：同一会话最近 15 秒已拉取过就跳过，避免重复全量 JSON 解析
            var now = DateTime.UtcNow;
            // Throttle: calls at 0 s and 10 s mean the second is skipped, while a call at 20 s
            // proceeds. The timestamp is stored before fetching, so a failed fetch also blocks
            // retries for 15 s.
            if (_tokenRefreshAt.TryGetValue(sessionId, out var last) && (now - last).TotalSeconds < 15)
                return;
            _tokenRefreshAt[sessionId] = now;

            JsonArray? arr;
            long inTok, outTok;
            using (var resp = await _http.GetAsync("/session/" + sessionId + "/message"))
            {
                if (!resp.IsSuccessStatusCode) return;
                var json = await resp.Content.ReadAsStringAsync();
                arr = JsonNode.Parse(json)?.AsArray();
                inTok = 0; outTok = 0;
                if (arr != null)
                {
                    foreach (var m in arr)
                    {
                        // Only assistant messages are summed, and missing token fields count as 0.
                        if (m?["info"]?["role"]?.GetValue<string>() != "assistant") continue;
                        inTok += m?["info"]?["tokens"]?["input"]?.GetValue<long>() ?? 0L;
                        outTok += m?["info"]?["tokens"]?["output"]?.GetValue<long>() ?? 0L;
                    }
                }
                // The totals replace the stored values for this session rather than adding to
                // them.
                Cynevan.Clerk.Standard.ClerkClient.Services.TokenUsageStore.SetSession(sessionId, inTok, outTok);
                PushCreditsAsync();
                return;
            }
        }
        catch { /* ignore */ }
    }
}
