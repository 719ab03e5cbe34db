/*
 * Loads the agent server's conversation list into Sessions, keeps only rows under the current
 * workspace (plus pinned and message rows), backfills pinned conversations outside the page, and
 * re-sorts the list on the UI thread. Overlapping loads are merged through two interlocked flags,
 * and RequestSessionsRefresh debounces calls through a shared cancellation source. After a load in
 * message space, previews are fetched per conversation and cached by end time. Pending question
 * and permission asks are replayed into cards or auto-answered, and cached live parts are redrawn
 * as one batched script. FetchModelsAsync waits for the configuration task, then polls the
 * provider endpoint until a keyed provider appears.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Services.Extensions;
using Cynevan.Clerk.Standard.ClerkClient.Views;
using Microsoft.Web.WebView2.Core;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
public partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>重开/切回会话时回放悬而未决的 ask：question 弹问答卡；
    /// permission 按策略自动允许/拒绝，未定则看全局自动允许或白名单，否则弹权限卡。
    /// surface 为 null 时以当前会话为准。</summary>
    private void ReplayPendingAsks(string sessionId, IChatSurface surface = null)
    {
        // With no surface, the currently open session is the target. Asks for any other session
        // are skipped here rather than drawn into the wrong view.
        var activeId = surface == null ? _sessionId : surface.SessionId;
        if (!string.Equals(sessionId, activeId, StringComparison.Ordinal)) return;
        foreach (var ask in StreamsFor(sessionId).PendingAsks)
        {
            var props = ask.Props;
            if (props == null) continue;
            if (ask.Kind == "question")
            {
                // A missing id becomes an empty string, and the check below then drops the whole
                // question card.
                var requestId = props["id"]?.GetValue<string>() ?? "";
                var questions = new List<(string, List<string>, bool)>();
                if (props["questions"] is JsonArray qarr)
                {
                    foreach (var q in qarr)
                    {
                        var question = q?["question"]?.GetValue<string>() ?? "";
                        var options = new List<string>();
                        if (q?["options"] is JsonArray oarr)
                        {
                            foreach (var opt in oarr)
                            {
                                var label = opt?["label"]?.GetValue<string>();
                                if (label != null) options.Add(label);
                            }
                        }
                        // Each entry is (question text, option labels, multiple-choice flag).
                        // Options without a label are dropped, and "multiple" defaults to false.
                        questions.Add((question, options, q?["multiple"]?.GetValue<bool>() ?? false));
                    }
                }
                // The card is shown only when at least one question parsed and the request has an
                // id.
                if (questions.Count > 0 && !string.IsNullOrEmpty(requestId))
                    ShowQuestionCard(requestId, questions, sessionId);
            }
            else if (ask.Kind == "permission")
            {
                var requestId = props["id"]?.GetValue<string>() ?? "";
                var permission = props["permission"]?.GetValue<string>() ?? "unknown";
                var patterns = "";
                if (props["patterns"] is JsonArray parr && parr.Count > 0)
                    patterns = string.Join("\n", parr.Select(p => p?.GetValue<string>() ?? ""));
                // A permission without an id is skipped before any policy runs, so it is neither
                // answered nor shown.
                if (string.IsNullOrEmpty(requestId)) continue;
                // An explicit "allow" or "deny" from the policy always wins. The global auto-allow
                // and the whitelist apply only when the policy returns null. Any other value falls
                // through to the permission card.
                var decision = DecideAskByPolicy(props);
                if (decision == "allow")
                    AutoReplyPermissionAsync(requestId, props, sessionId);
                else if (decision == "deny")
                    RejectByPolicyAsync(requestId, props, sessionId);
                else if (decision == null && (ConfigService.AutoAllowPermission || PermissionWhitelisted(props)))
                    AutoReplyPermissionAsync(requestId, props, sessionId);
                else
                    ShowPermissionCard(requestId, permission, patterns, true, sessionId);
            }
        }
    }

    /// <summary>用缓存的快照回填指定表面并作用于新 DOM（不写 LiveParts；幂等）。
    /// SSE Snapshot 是不完整的实时流（无原文回填前缀/后缀），只作补充。
    /// rendered 非空时跳过已渲染 part（一击加载：先画回填）。surface 为 null 时用 _window。</summary>
    private void ApplyLiveSnapshot(SessionStreamState st, bool resetContainer,
                                   System.Collections.Generic.ISet<string> rendered = null,
                                   IChatSurface surface = null)
    {
        // With no surface and no _window there is nothing to draw into, so the method exits before
        // touching the stream state.
        IChatSurface win = surface ?? _window;
        if (win == null) return;
        var sb = new System.Text.StringBuilder();
        // All parts are collected into one script string and sent in a single RunScriptAsync call.
        // startAssistant() comes first so the parts land in a fresh assistant container.
        if (resetContainer) sb.Append("startAssistant();");
        int replayed = 0, skippedBackfill = 0;
        foreach (var lp in st.LiveOrder)
        {
            // Parts that the backfill already drew are counted and skipped, so the two sources
            // never draw the same part twice.
            if (LiveSnapshotPolicy.AlreadyRendered(lp.Id, lp.MessageID, rendered))
            {
                skippedBackfill++;
                continue;
            }
            if (lp.Type == "reasoning")
            {
                // PartTypes and ReasoningSet are written with the same values on every replay, so
                // running the snapshot again leaves them unchanged.
                st.PartTypes[lp.Id] = "reasoning";
                st.ReasoningSet.Add(lp.Id);
                sb.Append($"addReasoning({JsStr(lp.Text)},{JsStr(lp.Id)},{lp.Start},{lp.End});");
            }
            else if (lp.Type == "tool")
            {
                // Question and permission tool parts are not drawn as tool cards. They are also
                // left out of the replayed count.
                if (lp.Tool == "question" || lp.Tool == "permission") continue;
                st.PartTypes[lp.Id] = "tool";
                // Example: a 70,000-character output sends the first 64,000 characters plus the
                // notice, and the truncated flag is true. SentChars records the length actually
                // sent, notice included, while PrevOutput keeps the full output.
                const int maxToolOut = HistoryTurnBuilder.MaxToolOutputChars;
                bool trunc = lp.Output.Length > maxToolOut;
                string safe = trunc ? lp.Output.Substring(0, maxToolOut) + "\n…（输出过长，已省略剩余部分）" : lp.Output;
                lp.SentChars = safe.Length;
                lp.PrevOutput = lp.Output;
                sb.Append($"updateTool({JsStr(lp.Id)},{JsStr(lp.Tool)},{JsStr(lp.Title)},{JsStr(lp.Input.Trim())},{JsStr(safe)},'{lp.Status}',{(trunc ? "true" : "false")},{lp.Start},{lp.End});");
            }
            else if (lp.Type == "text")
            {
                st.PartTypes[lp.Id] = "text";
                sb.Append("setPartText(" + JsStr(lp.Id) + "," + JsStr(lp.Text) + ");");
            }
            // Part types other than reasoning, tool and text still count as replayed, although no
            // script is added for them.
            replayed++;
        }
        if (skippedBackfill > 0)
            DebugLog($"[History] live snapshot replay {replayed} parts, skipped {skippedBackfill} already-rendered");
        // When resetContainer is true the batch is never empty, so the container is reset even if
        // every part was skipped.
        if (sb.Length == 0) return;
        win.RunScriptAsync(sb.ToString());
    }

    private void RequestSessionsRefresh(int delayMs = 400)
    {
        // Debounce: each call cancels the previous pending delay. Example: calls at 0, 100 and 200
        // ms with the default delay produce a single load at about 600 ms.
        _sessionsRefreshCts?.Cancel();
        var cts = new CancellationTokenSource();
        _sessionsRefreshCts = cts;
        _ = Task.Run(async () =>
        {
            // A cancelled delay throws, and any exception here simply ends this attempt without
            // loading.
            try { await Task.Delay(delayMs, cts.Token); } catch { return; }
            // This check catches a cancel that arrives after the delay has already finished.
            if (!cts.IsCancellationRequested)
                _ = LoadSessionsAsync();
        });
    }

    private async Task LoadSessionsAsync()
    {
        // Only one load runs at a time. A caller that loses the exchange sets the pending flag,
        // and the running load issues one follow-up refresh when it ends.
        if (Interlocked.CompareExchange(ref _sessionsLoading, 1, 0) != 0)
        {
            // 已有 load 在跑：记下一次“合流刷新”，load 结束后立刻补跑（否则会丢掉这次会话列表刷新）
            Interlocked.Exchange(ref _sessionsReloadPending, 1);
            return;
        }
        IsSessionsLoading = true; // UI 绑定属性：pinned-only reload 时侧栏顶部显示"载入中…"，避免空白感
        try
        {
            // 分段加载：首次 100 条，用户滚动到底再加载更早的（见 LoadOlderSessions）
            if (!string.Equals(NormDir(_workspacePath), _sessionsPoolDir, StringComparison.OrdinalIgnoreCase))
            {
                // Switching workspace resets paging to the first 100 rows and assumes there may be
                // more.
                _sessionsPoolDir = NormDir(_workspacePath);
                _sessionListLimit = 100;
                _sessionsHasMore = true;
            }
            int requestLimit = _sessionListLimit;
            // Any HTTP or parse failure goes to the catch below. The flag reset and follow-up code
            // after it still run, because the catch swallows the exception.
            using var resp = await _http.GetAsync(_server.SessionsUrl(_workspacePath, requestLimit));
            resp.EnsureSuccessStatusCode();
            var json = await resp.Content.ReadAsStringAsync();
            var arr = JsonNode.Parse(json)?.AsArray();
            if (arr != null)
            {
                // Example: a limit of 100 with 100 rows returned sets hasMore; 57 rows returned
                // clears it.
                _sessionsHasMore = arr.Count >= requestLimit; // 整页填满才可能还有；实际翻页仍由滚动触底触发
                // Slashes and the trailing separator are normalised so the prefix test matches
                // both path styles. StartsWith also accepts subdirectories of the workspace.
                var currentDir = _workspacePath.Replace('\\', '/').TrimEnd('/');
                bool hasPendingTitle = false;
                var conciergeDir = ConciergeService.ConciergeDir.Replace('\\', '/').TrimEnd('/');
                var currentDirIds = new HashSet<string>();
                var listIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (var node in arr)
                {
                    var dir = (node?["directory"]?.GetValue<string>() ?? "").Replace('\\', '/').TrimEnd('/');
                    var sid = node?["id"]?.GetValue<string>() ?? "";
                    // The directory map is filled for every returned row, including rows outside
                    // the workspace, so later lookups by id can find their directory.
                    SetSessionDir(sid, dir);
                    if (!string.IsNullOrEmpty(sid)) listIds.Add(sid);
                    if (dir.StartsWith(currentDir, StringComparison.OrdinalIgnoreCase))
                    {
                        // 秘书会话：捡捞前缓存（落到秘书目录的无标记会话 = 旧版启动器记录）
                        if (string.Equals(dir, conciergeDir, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(sid))
                            ConfigService.MarkConciergeSession(sid);
                        // In message space, only rows with a message kind or in the concierge
                        // directory join the keep set. Otherwise every row under the workspace
                        // does.
                        if (!_messageSpace || !string.IsNullOrEmpty(ConfigService.GetMessageKind(sid)) || string.Equals(dir, conciergeDir, StringComparison.OrdinalIgnoreCase))
                            if (!string.IsNullOrEmpty(sid)) currentDirIds.Add(sid); // 核心列表仍包含消息会话
                    }
                }
                // This is a snapshot of the rows already shown, taken before any await. Both the
                // backfill and the keep rules use it.
                var displayedIds = new HashSet<string>(Sessions.Select(x => x.Id), StringComparer.Ordinal);
                // 置顶会话跨目录/窗口外/秘书 backfill 已抽离为可单测的 PinnedSessionBackfill（FetchAsync）
                var fetched = await PinnedSessionBackfill.FetchAsync(_http, ConfigService.PinnedSessionIds, listIds, displayedIds, currentDir, id => SessionDirOf(id), (id, d) => SetSessionDir(id, d), id => ConfigService.ForgetSession(id), s => DebugLog(s), TimeSpan.FromSeconds(3));
                var pinnedBackfill = fetched; // (KeepIds, Nodes, Missing)
                if (pinnedBackfill.Missing > 0) DebugLog("[Sessions] pinned outside page=" + pinnedBackfill.Missing + " backfilled=" + pinnedBackfill.Nodes.Count);
                // SessionListBuilder turns the page's rows and the pinned backfill into SessionInfo
                // rows and merges them into Sessions.
                var builder = new SessionListBuilder
                {
                    Nodes = arr, ConciergeDir = conciergeDir, CurrentDir = currentDir,
                    PinnedBackfill = pinnedBackfill, CurrentDirIds = currentDirIds, Owner = this,
                };
                var pinnedExtras = builder.PinnedExtras;
                if (pinnedBackfill.Nodes.Count > 0)
                {
                    // UI 线程：Directory.Exists（各会话独立目录可能过万，逐项 stat，需截止时间）→ 注入 pinnedExtras
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // One 2-second deadline covers all nodes. After it passes, built rows are
                        // no longer added, and task rows or rows without an id are always left
                        // out.
                        var dl = DateTime.UtcNow.AddMilliseconds(2000);
                        foreach (var node in pinnedBackfill.Nodes)
                        {
                            var built = builder.ToSessionInfo(node, true);
                            if (built != null && !built.IsTask && !String.IsNullOrEmpty(built.Id) && DateTime.UtcNow < dl)
                                pinnedExtras.Add(built);
                        }
                    });
                }
                await Application.Current.Dispatcher.InvokeAsync(builder.UpsertSessions);
                hasPendingTitle = builder.HasPendingTitle;
                // 置顶补取且所属当前工作目录的 id 也要保留（否则置顶行会被上面的目录过滤又丢掉）
                foreach (var s in pinnedExtras) currentDirIds.Add(s.Id);
                // A kept pinned id is protected only if it is already shown in the list.
                foreach (var kid in pinnedBackfill.KeepIds) if (displayedIds.Contains(kid)) currentDirIds.Add(kid);
                // 保留：每个不在 currentDirIds 也不在置顶会话集合里的会话都是被清除的，否则不在 UI 线程跑
                // Directory.Exists 会逐条 stat 各会话独立目录（可能数千甚至上万），拖死 UI 线程导致卡顿
                // StartsWith 会把子路径也算进去，改成精确匹配
                await Application.Current.Dispatcher.InvokeAsync(() => Sessions.RemoveAll(s => !currentDirIds.Contains(s.Id) && !ConfigService.IsSessionPinned(s.Id) && (!Directory.Exists(SessionDirOf(s.Id)) || string.Equals(SessionDirOf(s.Id), ConciergeService.ConciergeDir, StringComparison.OrdinalIgnoreCase))));
                // Subagent rows are always removed, whether or not they are kept or pinned.
                await Application.Current.Dispatcher.InvokeAsync(() => Sessions.RemoveAll(s => string.Equals(s.MessageKind, "subagent", StringComparison.Ordinal)));
                // 按规则重排（置顶/流式/最近用户消息），并把新打开的会话持久化标记
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Ordering comes from SessionListRules using the pin list and each session's
                    // streaming state and last user message time. The collection is then cleared
                    // and refilled in that order.
                    var sorted = SessionListRules.Sort(Sessions, ConfigService.PinnedSessionIds, id =>
                    {
                        var st = StreamsFor(id);
                        return new SessionListRules.StreamFlags(st.Streaming, st.LastUserMsgMs);
                    });
                    Sessions.Clear();
                    foreach (var s in sorted) Sessions.Add(s);
                    // Only ids that are opened in the list but not yet recorded are persisted, so
                    // unchanged rows cause no write.
                    var newlyOpened = Sessions.Where(x => x.Opened && !ConfigService.IsSessionOpened(x.Id)).Select(x => x.Id).ToList();
                    if (newlyOpened.Count > 0) ConfigService.MarkSessionsOpened(newlyOpened);
                });
                // 睡眠/休眠唤醒后 server 端请求多半失败 → 标题一直显示 New session，
                // 加载完成后检测，有变化则自动重载
                if (hasPendingTitle) RetryLoadSessionsAsync();
            }
        }
        catch (Exception ex) { DebugLog("[Sessions] load failed: " + ex.Message); }
        // These resets run on success and on failure alike, so a failed load never leaves the list
        // stuck in loading.
        IsSessionsLoading = false;
        Interlocked.Exchange(ref _sessionsLoading, 0);
        // 期间有合流的刷新请求：立刻补一次，确保后端刚更新的会话操作（如点击归档/取消置顶）能在列表中看到
        if (Interlocked.Exchange(ref _sessionsReloadPending, 0) == 1)
            RequestSessionsRefresh(0);
        // Previews are fetched only in message space, and only after the list has been rebuilt.
        if (_messageSpace) _ = EnsurePreviewsAsync();
        PushUiState();
        if (_selectFirstSessionHint && Sessions.Count > 0)
        {
            // 空工作区兼容过渡提示已移除（热键直接开消息会话）：切页使用本地缓存即时显示，
            // 不再等 /session 刷新或进入首个会话；此处仅保留清理标记，不自动选择。
            _selectFirstSessionHint = false;
        }
    }

    /// <summary>按 Id 合并到内存列表：已存在则就地更新字段（Opened/IsTask/IsConcierge 只升不降），
    /// 否则插入最前。</summary>
    private void UpsertSession(SessionInfo built)
    {
        // Rows are matched by Id with ordinal equality.
        var exist = Sessions.FirstOrDefault(x => x.Id == built.Id);
        if (exist != null)
        {
            exist.Title = built.Title;
            exist.DisplayTime = built.DisplayTime;
            exist.StartTime = built.StartTime;
            exist.EndTime = built.EndTime;
            exist.ParentId = built.ParentId;
            // Opened, IsTask and IsConcierge can only go from false to true. IsPinned and
            // IsArchived are overwritten and can turn false.
            exist.Opened = exist.Opened || built.Opened;
            exist.IsTask = exist.IsTask || built.IsTask;
            exist.IsConcierge = exist.IsConcierge || built.IsConcierge;
            exist.MessageKind = built.MessageKind;
            exist.IsPinned = built.IsPinned;
            exist.IsArchived = built.IsArchived;
        }
        else
        {
            // New rows go to the top, ignoring the sort order that LoadSessionsAsync applies.
            Sessions.Insert(0, built);
        }
    }

    /// <summary>消息会话预览：每条消息会话拉消息列表取末尾 text part 做预览/时间。
    /// 按 EndTime 缓存，同会话不重复拉。失败静默。</summary>
    private async Task EnsurePreviewsAsync()
    {
        try
        {
            // ToList snapshots the message rows, so changes to Sessions during the awaits below do
            // not break the loop.
            var msgs = Sessions.Where(s => !string.IsNullOrEmpty(s.MessageKind) || s.IsConcierge).ToList();
            if (msgs.Count == 0) return;
            bool changed = false;
            foreach (var s in msgs)
            {
                var projectDir = SessionDirOf(s.Id);
                // A session without a known directory is skipped, and nothing is cached for it.
                if (string.IsNullOrEmpty(projectDir)) continue; // 只有列表中出现过才有目录；不维护独立数据库穿透缓存
                // A cache entry stays valid while the session's EndTime is unchanged. A hit copies
                // the cached text and time without a request, and any other EndTime forces a
                // refetch.
                if (_previewCache.TryGetValue(s.Id, out var c) && c.Item1 == s.EndTime)
                {
                    if (s.Preview != c.Item2 || s.PreviewTime != c.Item3) { s.Preview = c.Item2; s.PreviewTime = c.Item3; changed = true; }
                    continue;
                }
                try
                {
                    using var resp = await _http.GetAsync($"/session/{Uri.EscapeDataString(s.Id)}/message?directory={Uri.EscapeDataString(projectDir)}");
                    // A failed response stores nothing, so the next run tries that session again.
                    if (!resp.IsSuccessStatusCode) continue;
                    var json = await resp.Content.ReadAsStringAsync();
                    var (text, ms) = ExtractLastMessagePreview(json);
                    // The message's own creation time is used when present. Otherwise the
                    // session's EndTime is formatted.
                    var time = FormatPreviewTime(ms > 0 ? ms : s.EndTime);
                    _previewCache[s.Id] = (s.EndTime, text, time);
                    changed = true;
                    await Application.Current.Dispatcher.InvokeAsync(delegate
                    {
                        s.Preview = text;
                        s.PreviewTime = time;
                    });
                }
                catch { }
            }
            // The UI state is pushed once at the end, not once per session.
            if (changed) PushUiState();
        }
        catch { }
    }

    /// <summary>从消息端点压缩数组(JSON)取最后一条带可见 text part 的消息，返回 (截断后的文本预览, 该消息 info.time.created 毫秒；
    /// 失败 (空,0))。预览文本：折叠空白/控制符(含零宽)，>60 字截断(+…)。</summary>
    private static (string Text, long TimeMs) ExtractLastMessagePreview(string json)
    {
        try
        {
            var arr = JsonNode.Parse(json)?.AsArray();
            if (arr == null) return ("", 0);
            // Messages are scanned newest first, and within each message the last part first. The
            // first visible, non-synthetic, non-blank text part wins.
            for (int i = arr.Count - 1; i >= 0; i--)
            {
                // A missing creation time yields 0, and the caller then falls back to EndTime.
                long created = arr[i]?["info"]?["time"]?["created"]?.GetValue<long>() ?? 0;
                var parts = arr[i]?["parts"] as JsonArray;
                if (parts == null) continue;
                for (int k = parts.Count - 1; k >= 0; k--)
                {
                    if (parts[k]?["type"]?.GetValue<string>() != "text") continue;
                    if (HistoryTurnBuilder.IsSynthetic(parts[k])) continue;
                    var t = parts[k]?["text"]?.GetValue<string>();
                    if (string.IsNullOrWhiteSpace(t)) continue;
                    // Example: "  Hello\n\n  world  " becomes "  Hello   world  " here, then
                    // "Hello world" after collapsing and trimming.
                    var clean = Regex.Replace(t, @"[\u0000-\u001F\u007F\u200B-\u200F]+", " "); // 折叠控制符/零宽
                    clean = Regex.Replace(clean, @"\s{2,}", " ").Trim();
                    // Example: a 75-character text becomes its first 60 characters plus "…", 61
                    // characters in total.
                    if (clean.Length > 60) clean = clean.Substring(0, 60) + "…";
                    return (clean, created);
                }
            }
        }
        catch { }
        // Malformed JSON, or no usable text part at all, gives an empty preview with time 0.
        return ("", 0);
    }

    /// <summary>预览时间文案：今天→HH:mm，昨天→昨天，更早→MM-dd。ms&lt;=0→空。</summary>
    private static string FormatPreviewTime(long ms)
    {
        if (ms <= 0) return "";
        // Times are converted to local time before the day comparisons.
        var t = DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
        var today = DateTime.Today;
        if (t.Date == today) return t.ToString("HH:mm");
        if (t.Date == today.AddDays(-1)) return "昨天";
        // Older dates show month and day only, so a date from a past year looks like one from this
        // year.
        return t.ToString("MM-dd");
    }

    private async Task RetryLoadSessionsAsync()
    {
        // Up to five attempts, each preceded by a 2-second wait, about 10 seconds at most. An
        // exception uses up an attempt without ending the loop.
        for (int i = 0; i < 5; i++)
        {
            await Task.Delay(2000);
            try
            {
                using var resp = await _http.GetAsync(SessionsUrl());
                resp.EnsureSuccessStatusCode();
                var json = await resp.Content.ReadAsStringAsync();
                var arr = JsonNode.Parse(json)?.AsArray();
                if (arr == null) continue;
                var currentDir = _workspacePath.Replace('\\', '/').TrimEnd('/');
                bool foundChanged = false;
                foreach (var node in arr.OrderByDescending(x => x?["time"]?["updated"]?.GetValue<long>() ?? 0L))
                {
                    var dir = (node?["directory"]?.GetValue<string>() ?? "").Replace('\\', '/').TrimEnd('/');
                    if (!dir.StartsWith(currentDir, StringComparison.OrdinalIgnoreCase)) continue;
                    var sid = node?["id"]?.GetValue<string>() ?? "";
                    var parentId = node?["parentID"]?.GetValue<string>() ?? "";
                    // A session listed as its own parent is treated as top-level.
                    if (parentId == sid) parentId = "";
                    if (!string.IsNullOrEmpty(parentId)) continue;
                    long created = node?["time"]?["created"]?.GetValue<long>() ?? 0;
                    long updated = node?["time"]?["updated"]?.GetValue<long>() ?? created;
                    // Untouched sessions are skipped. When "updated" is missing it defaults to
                    // "created", so those rows are skipped too. Example: created = updated = 1000
                    // is ignored.
                    if (created == updated) continue;
                    var title = node?["title"]?.GetValue<string>() ?? "";
                    // A touched top-level session still without a real title means titles are
                    // pending, so the next attempt runs.
                    if (string.IsNullOrEmpty(title) || title.StartsWith("New session", StringComparison.OrdinalIgnoreCase))
                        { foundChanged = true; break; }
                }
                // Retrying stops early once no pending title is found.
                if (!foundChanged) break;
            }
            catch { }
        }
        // The list is reloaded once, whether titles resolved or the attempts ran out.
        await Application.Current.Dispatcher.InvokeAsync(() => LoadSessionsAsync());
    }

    private async Task FetchModelsAsync()
    {
        // Loading waits for the provider configuration task first. Its failure is ignored so model
        // loading still proceeds.
        try { await _llmConfigTask; } catch { }
        var authKeys = ConfigService.LoadAuthKeys();
        // With no stored keys, no request is made and the model list stays empty, but loading is
        // still marked done.
        if (authKeys.Count == 0) { _modelsLoaded = true; return; }
        // Up to 20 attempts 500 ms apart, so the server has about 10 seconds plus request time to
        // come up.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                using var resp = await _http.GetAsync("/provider");
                resp.EnsureSuccessStatusCode();
                var json = await resp.Content.ReadAsStringAsync();
                var root = JsonNode.Parse(json);
                var providers = root?["all"]?.AsArray();
                if (providers != null)
                {
                    // Models is rebuilt on the UI thread. n counts providers that have a key, even
                    // ones with no models, so an empty Models can still count as a success.
                    var count = await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        int n = 0;
                        Models.Clear();
                        foreach (var p in providers)
                        {
                            var pid = p?["id"]?.GetValue<string>() ?? "";
                            if (string.IsNullOrEmpty(pid) || !authKeys.ContainsKey(pid)) continue;
                            n++;
                            var pname = p?["name"]?.GetValue<string>() ?? pid;
                            // Models come as an object keyed by model key. A missing id or name
                            // falls back to that key.
                            var marr = p?["models"] as JsonObject;
                            if (marr == null) continue;
                            foreach (var kv in marr)
                            {
                                var m = kv.Value;
                                var mid = m?["id"]?.GetValue<string>() ?? kv.Key;
                                var mname = m?["name"]?.GetValue<string>() ?? kv.Key;
                                // These two model ids are never added as chat models.
                                bool isDefaultDisabled = (mid == "deepseek-chat" || mid == "deepseek-reasoner");
                                if (!isDefaultDisabled)
                                {
                                    bool img = false;
                                    // Image support is read from the input capabilities under
                                    // ImKindImage. A missing entry means false.
                                    var capImg = m?["capabilities"]?["input"]?[ImKindImage]?.GetValue<bool>();
                                    if (capImg.HasValue) img = capImg.Value;
                                    Models.Add(new Cynevan.Clerk.Standard.ClerkClient.Models.ModelInfo {
                                        Id = mid, ProviderId = pid, ProviderName = pname, Name = mname,
                                        SupportsImage = img, ContextWindow = ReadContextWindow(m, mid, mname),
                                        PriceLabel = ModelPriceLabel(mid, mname)
                                    });
                                }
                            }
                        }

                        // 非聊天模型：disabled 占位，仅供会话任务分配（隔离模型）选择
                        foreach (var extra in ConfigService.NonChatModels)
                        {
                            // Non-chat entries are added disabled, and an id and provider pair
                            // already present is not duplicated.
                            if (Models.Any(x => x.Id == extra.Id && x.ProviderId == extra.ProviderId)) continue;
                            Models.Add(new Cynevan.Clerk.Standard.ClerkClient.Models.ModelInfo {
                                Id = extra.Id, ProviderId = extra.ProviderId, ProviderName = extra.ProviderName,
                                Name = extra.Name, Disabled = true, KindLabel = extra.KindLabel
                            });
                        }

                        // A model is chosen only when none is selected yet. _suppressModelSwitch
                        // is raised while SelectedModel is assigned and lowered afterwards.
                        if (Models.Count > 0 && _selectedModel == null)
                        {
                            _suppressModelSwitch = true;
                            var lastId = LoadLastModel();
                            // Fallback order: the last saved enabled model, then the enabled
                            // "deepseek-flash", then the first enabled model, then the first entry
                            // even if it is disabled.
                            var last = Models.FirstOrDefault(m => !m.Disabled && m.Id == lastId)
                                    ?? Models.FirstOrDefault(m => !m.Disabled && m.Id == "deepseek-flash")
                                    ?? Models.FirstOrDefault(m => !m.Disabled) ?? Models[0];
                            SelectedModel = last;
                            _suppressModelSwitch = false;
                        }
                        return n;
                    });
                    // Zero keyed providers in the response counts as not ready, and the loop
                    // retries after 500 ms.
                    if (count > 0)
                    {
                        DebugLog($"[Start] models loaded: {Models.Count}");
                        PushUiState();
                        _modelsLoaded = true;
                        _ = EnsureWorkspaceSuggestionsAsync(false);
                        return;
                    }
                }
            }
            catch (Exception) { }
            await Task.Delay(500);
        }
        DebugLog("[Start] models NOT loaded (timeout)");
        // On timeout, loading is still marked done and workspace suggestions still start, as on
        // success, but without a UI state push.
        _modelsLoaded = true;
        _ = EnsureWorkspaceSuggestionsAsync(false);
    }

    /// <summary>模型上下文窗口（tokens）：依次取 limit.context、contextWindow、context_window，
    /// 都没有则兜底 128,000。</summary>
    private static int ReadContextWindow(JsonNode m, string modelId, string modelName)
    {
        try
        {
            // 各供应商自报：models.dev / OpenAI 兼容 /models 返回 limit.context
            var lim = m?["limit"]?["context"]?.GetValue<int>() ?? 0;
            // The first positive value wins in this order: limit.context, contextWindow,
            // context_window. Example: limit.context = 200000 returns 200000.
            if (lim > 0) return lim;
            // 兼容：部分供应商直接挂顶层字段
            var cw = m?["contextWindow"]?.GetValue<int>() ?? 0;
            if (cw > 0) return cw;
            cw = m?["context_window"]?.GetValue<int>() ?? 0;
            if (cw > 0) return cw;
        }
        catch { }
        // Also reached when a field holds a value that is not an int, since GetValue throws before
        // the later fields are tried.
        return 128000;
    }
}
}
