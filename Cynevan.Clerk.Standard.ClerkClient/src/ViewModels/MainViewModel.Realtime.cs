/*
 * Connects the realtime notification channel to the UI and keeps the connection indicators
 * current. StartRealtimeAsync rebuilds the channel, subscribes its events and creates the chat API
 * and conversation services if they are missing, attaching local-model callbacks to the
 * conversation service before connecting with a token it fetches on demand. Each notification
 * passes through OnRealtimeNotify, which chooses a balloon click action by type and then a
 * follow-up, such as a chat refresh, a persona message or a panel re-render. The server, cloud and
 * network flags are shared state: the channel state handler and the 15-second health loop write
 * them, and PushConnState sends them to the WebView. One-time sweeps delete leftover sessions, and
 * the share methods read and act on the received-shares inbox.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Views;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Can be called again to reconnect: the previous channel is disposed and a new one is
        /// subscribed, so no instance ever gets its handlers attached twice. Any failure, including
        /// one during service setup, is logged and marks the cloud indicator down rather than
        /// propagating to the caller.
        /// </summary>
        private async Task StartRealtimeAsync()
        {
            try
            {
                _signalR?.Dispose();
                _signalR = new SignalRNotifyService();
                _signalR.OnNotify += OnRealtimeNotify;
                // 实时通道状态 → 顶栏三色（服务器 / 云 / 网络）
                _signalR.OnStateChanged += OnCloudStateChanged;

                // WeCom relay 消息
                _signalR.OnWecomChat += OnWecomChat;
                _signalR.OnWecomBindPending += OnWecomBindPending;

                // 初始化企微 API 服务
                if (_tokenService != null && _wecomApi == null)
                {
                    // Created only once. Later restarts keep the existing instance, which captured
                    // the token service and site URL when it was built.
                    _wecomApi = new WeComApiService(_tokenService, SiteUrl);
                }

                // 初始化对话服务
                if (_tokenService != null && _concierge == null)
                {
                    // Receives getters rather than values, so the conversation service always
                    // reads the current server, token service, channel and workspace. This matters
                    // because _signalR is replaced on every restart while _concierge survives
                    // them.
                    _concierge = new ConciergeService(
                        () => _server,
                        () => _tokenService,
                        () => _signalR,
                        () => _workspacePath,
                        WorkspaceHistory
                    );
                }

                // 对话服务通知会话变化 → 刷新 WebView 侧栏
                if (_concierge != null)
                {
                    // The conversation service raises this event, possibly off the UI thread, so
                    // the work is marshalled to the dispatcher. When there is no application or
                    // dispatcher, the null-conditional calls skip it silently.
                    _concierge.OnSessionsChanged = () =>
                    {
                        System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
                        {
                            // Requests a session-list refresh and then pushes the whole UI state
                            // again.
                            RequestSessionsRefresh(400); PushUiState();
                        });
                    };
                }

                // Concierge ↔ 本地 LLM 桥接
                if (_concierge != null)
                {
                    _concierge.InstantReplyProvider = GenerateInstantReplyAsync;
                }
                if (_concierge != null)
                {
                    _concierge.RouteProvider = GenerateRouteAsync;
                }
                if (_concierge != null)
                {
                    _concierge.AskInterpreterProvider = InterpretPendingAskAsync;
                }
                if (_concierge != null)
                {
                    _concierge.VisionProvider = DescribeImageAsync;
                }
                if (_concierge != null)
                {
                    // Evaluated on every call, so the conversation service follows later changes
                    // to the model selection. It returns null when nothing is selected, when the
                    // model is disabled, or when either identifier is empty.
                    _concierge.ModelProvider = () =>
                    {
                        var sel = _selectedModel;
                        if (sel == null || sel.Disabled || string.IsNullOrEmpty(sel.ProviderId) || string.IsNullOrEmpty(sel.Id))
                        {
                            return null;
                        }
                        return new ConciergeModel(sel.ProviderId, sel.Id);
                    };
                }
                // 对话服务的状态浮窗
                if (_concierge != null)
                {
                    _concierge.OnOverlayMessage = OnConciergeOverlay;
                }
                // 对话追问被回答
                if (_concierge != null)
                {
                    _concierge.OnAskResolved = OnConciergeAskResolved;
                }

                // Passed as a factory, so a token is requested each time the channel asks for one
                // instead of being captured once here.
                Func<Task<string>> realtimeTokenSource = () => _tokenService.GetAccessTokenAsync();
                await _signalR.StartAsync(SiteUrl, realtimeTokenSource);

                DebugLog("Realtime (SignalR) connected");

                // Reached only after a successful connect. An exception from StartAsync skips it.
                StartRemoteDesktopResumeWatcher();
            }
            catch (Exception ex)
            {
                DebugLog("Realtime start failed: " + ex.Message);
                _cloudUp = false;
                PushConnState();
            }
        }

        /// <summary>
        /// Only the exact state string "connected" counts as up. Every other state marks the cloud
        /// indicator down.
        /// </summary>
        private void OnCloudStateChanged(string state)
        {
            DebugLog("Realtime (SignalR) state: " + state);
            _cloudUp = state == "connected";
            if (state == "connected")
            {
                // Each connect fetches the inbox again, so shares announced while the client was
                // disconnected still appear.
                RefreshReceivedSharesAsync();
                // The first connection after launch only sets the flag. Later reconnects show the
                // unread summary at most once per 60 seconds: reconnects at 0 s and 45 s show one
                // summary, and a third at 70 s shows another.
                if (!_realtimeConnectedOnce)
                {
                    // 应用刚启动的首次建立连接 — 不弹未读提示
                    _realtimeConnectedOnce = true;
                }
                else if ((DateTime.UtcNow - _lastUnreadSummaryUtc).TotalSeconds >= 60)
                {
                    // 重新连接后才弹未读提示（最多 60s 弹一次）
                    _lastUnreadSummaryUtc = DateTime.UtcNow;
                    // Fire-and-forget. The timestamp is set before the call, so a slow or failing
                    // summary still counts toward the 60-second window.
                    _ = ShowUnreadSummaryAsync();
                }
            }
            PushConnState();
        }

        // ---- SignalR 通知处理 ----

        private void OnRealtimeNotify(NotifyPayload p)
        {
            // Type comparisons ignore case. Remote types are matched first and return early, so
            // they never reach the balloon logic below.
            DebugLog("Realtime notify: type=" + p.Type + " title=" + p.Title);

            // 远程协助请求
            if (string.Equals(p.Type, "remote-request", StringComparison.OrdinalIgnoreCase))
            {
                _ = HandleRemoteRequestAsync(p);
                return;
            }
            if (string.Equals(p.Type, "remote-closed", StringComparison.OrdinalIgnoreCase))
            {
                // A close for the session this client is controlling marks it taken over and
                // closes the local client. Any other non-blank RefId, including one that is not a
                // GUID, goes to OnRemoteSessionClosed with the body as the reason, defaulting to
                // "taken-over". A blank RefId is ignored.
                if (!string.IsNullOrWhiteSpace(p.RefId) && Guid.TryParse(p.RefId, out var closedSid) && closedSid == _rdControllerSid)
                {
                    _rdTakenOver = true;
                    _rdClient?.CloseAsync("taken-over");
                }
                else if (!string.IsNullOrWhiteSpace(p.RefId))
                {
                    OnRemoteSessionClosed(p.RefId, string.IsNullOrWhiteSpace(p.Body) ? "taken-over" : p.Body);
                }
                return;
            }
            if (string.Equals(p.Type, "remote-desktop-request", StringComparison.OrdinalIgnoreCase))
            {
                _ = HandleRemoteDesktopRequestAsync(p);
                return;
            }
            // Catches every other type that begins with "remote", so none of them gets a balloon.
            if (p.Type != null && p.Type.StartsWith("remote", StringComparison.OrdinalIgnoreCase))
            {
                // 其它远程事件不在此处理
                return;
            }

            // 用户技能变更 → 触发同步
            if (string.Equals(p.Type, "userSkillChanged", StringComparison.OrdinalIgnoreCase))
            {
                // A skill change only triggers a sync; it shows no balloon and no message.
                TriggerUserSkillSync("realtime", true);
                return;
            }

            var title = string.IsNullOrEmpty(p.Title) ? "Clerk" : p.Title;
            Action? balloonOpen = null;
            if (string.Equals(p.Type, "im-message", StringComparison.OrdinalIgnoreCase))
            {
                // RefId is copied into a local, so the click opens the conversation known when the
                // notification arrived.
                var conv = p.RefId ?? "";
                balloonOpen = () => OpenImConversation(conv);
            }
            else if (string.Equals(p.Type, MsgKindSkillReview, StringComparison.OrdinalIgnoreCase))
            {
                balloonOpen = () => OpenPersonaMessage(MsgKindSkillReview); // 点气泡打开「技能审核」会话
            }
            else if (string.Equals(p.Type, "task-notify", StringComparison.OrdinalIgnoreCase))
            {
                // 派发产生的任务动态 → 点它打开那条派发会话(ChatDispatchStore 映射)；非派发则开 task-dispatch 人格消息
                var mapped = ChatDispatchStore.LoadAll().TryGetValue(p.RefId ?? "", out var dpTask) ? dpTask : null;
                // The dispatch store is read when the notification arrives, not when the balloon
                // is clicked. A RefId found there opens that dispatch's chat session. Otherwise,
                // including a null RefId (looked up as an empty string), the task-dispatch persona
                // conversation opens.
                balloonOpen = mapped != null ? (() => LoadSessionHistory(mapped.SessionId))
                                             : new Action(() => OpenPersonaMessage(MsgKindTaskDispatch));
            }
            else if (string.Equals(p.Type, "skill-share", StringComparison.OrdinalIgnoreCase))
            {
                var refId = p.RefId ?? "";
                balloonOpen = () => OpenShareConversation(refId);
            }
            else if (string.Equals(p.Type, "skill-recommend", StringComparison.OrdinalIgnoreCase))
            {
                // 审核通过/拒绝 → 打开「技能审核」人格会话
                balloonOpen = () => OpenPersonaMessage(MsgKindSkillReview);
            }
            else if (string.Equals(p.Type, "skill-draft", StringComparison.OrdinalIgnoreCase))
            {
                // 审核技能包收到 → 打开「技能审核」人格会话查看
                balloonOpen = () => OpenPersonaMessage(MsgKindSkillReview);
            }
            else
            {
                // Unrecognised types end here with no balloon and no follow-up.
                return;
            }
            // Chat messages show their balloon at once; every other handled type waits 5 seconds
            // before showing its balloon.
            if (string.Equals(p.Type, "im-message", StringComparison.OrdinalIgnoreCase))
            {
                if (balloonOpen != null)
                    NotifyMessageBalloon(title, p.Body ?? "", balloonOpen);
                else
                    NotifyTray(title, p.Body ?? "");
            }
            else
            {
                NotifyBalloonAfterDelayAsync(title, p.Body ?? "", balloonOpen, TimeSpan.FromSeconds(5));
            }

            // IM 新消息
            if (string.Equals(p.Type, "im-message", StringComparison.OrdinalIgnoreCase))
            {
                OnImMessageAsync(p.RefId);
            }
            // 技能审核结果 → 刷新审核面板
            else if (string.Equals(p.Type, MsgKindSkillReview, StringComparison.OrdinalIgnoreCase))
            {
                // Each step of the script is guarded with &&, so a page without the refresh
                // function does nothing. Exceptions are swallowed.
                try { _window?.RunScriptAsync("window.clerk && window.clerk.refreshSkillReview && window.clerk.refreshSkillReview()"); } catch { }
                // 同步本地市场版本
                SyncLocalMarketVersionsAsync();
                // 让「技能审核」人格用 Local LLM 把审核结果解读给用户听（系统消息，非用户输入）
                var bodyText = $"【系统提示】技能审核结果：{p.Title}。{p.Body}\n请用一两句话向用户展示该审核结果；若被驳回，简要说明应如何修改。不要执行其它任何操作。";
                // The review result is wrapped as a system prompt and appended to the skill-review
                // persona session, so that persona states it to the user. Fire-and-forget.
                _ = AppendMessageEventAsync(MsgKindSkillReview, PersonaTitle(MsgKindSkillReview), bodyText);
            }
            // 派发结果上报通知派发来源会话；本地未保留 RefId 时才按人格宣读。
            else if (string.Equals(p.Type, "task-notify", StringComparison.OrdinalIgnoreCase))
            {
                // The dispatch store is read again here. A known RefId is reported back to the
                // session that dispatched it; otherwise the task-dispatch persona relays the
                // update.
                if (ChatDispatchStore.LoadAll().ContainsKey(p.RefId ?? ""))
                    _ = ReportDispatchedTaskAsync(p.RefId ?? "");
                else
                {
                    var bodyText = $"【系统提示】任务动态：{p.Title}：{p.Body}\n请用一两句话向用户转达这条任务动态。不要执行其它任何操作。";
                    _ = AppendMessageEventAsync(MsgKindTaskDispatch, PersonaTitle(MsgKindTaskDispatch), bodyText);
                }
            }
            // 分享相关 → 刷新列表
            else if (string.Equals(p.Type, "skill-share", StringComparison.OrdinalIgnoreCase))
            {
                _ = RefreshImConversationsAsync();
                RefreshReceivedSharesAsync();
            }
            // 审核通过 / 审核技能包 → 用服务器数据重渲气泡
            else if (string.Equals(p.Type, "skill-recommend", StringComparison.OrdinalIgnoreCase))
            {
                // Both kinds re-render from server data rather than from the notification body.
                RenderSkillRecommendationFromServerAsync(true, false);
            }
            else if (string.Equals(p.Type, "skill-draft", StringComparison.OrdinalIgnoreCase))
            {
                RenderSkillDraftFromServerAsync(true, false);
            }
        }

        // ---- Startup sweeps (migration / debt cleanup) ----

        /// <summary>
        /// 迁移清理：删除所有 share:* 人格会话（一次性）。
        /// </summary>
        private async Task SweepSharePersonasAsync()
        {
            // A persisted flag makes this run once. The flag is set only after the loop finishes,
            // so an exception while enumerating leaves it unset and the sweep runs again on the
            // next start. Individual delete failures do not block the flag.
            if (Cynevan.Clerk.Standard.ClerkClient.Services.ConfigService.SharePersonaSweepDone) return;
            try
            {
                var shareKinds = Cynevan.Clerk.Standard.ClerkClient.Services.ConfigService.MessageSessionKinds
                    .Where(k => k.StartsWith("share:", StringComparison.Ordinal)).ToList();
                foreach (var kind in shareKinds)
                {
                    var sid = Cynevan.Clerk.Standard.ClerkClient.Services.ConfigService.GetMessageSession(kind);
                    // The mapping is cleared before the delete, so the persona no longer points at
                    // the session even if deletion fails.
                    Cynevan.Clerk.Standard.ClerkClient.Services.ConfigService.SetMessageSession(kind, null);
                    if (!string.IsNullOrEmpty(sid))
                    {
                        try { await DeleteSessionAsync(sid, null); } catch { }
                    }
                }
                Cynevan.Clerk.Standard.ClerkClient.Services.ConfigService.SetSharePersonaSweepDone();
                if (shareKinds.Count > 0) DebugLog($"[Message] share persona sweep done, removed {shareKinds.Count} session(s).");
                // Reloads the session list so removed sessions disappear from the UI.
                LoadSessionsAsync();
            }
            catch (Exception ex) { DebugLog("[Message] share persona sweep failed: " + ex.Message); }
        }
        // 清理存量的遗留会话：删除标题含「【系统提示】」或「检测到新版本」的会话；门控（一次性）。
        private async Task SweepLegacyMessageSessionsAsync()
        {
            // A persisted flag makes this run once; it is set after all deletions have been
            // attempted.
            if (Cynevan.Clerk.Standard.ClerkClient.Services.ConfigService.MessageLegacySweepDone) return;
            try
            {
                // Scans every workspace in history plus the messages and conversation directories.
                // Blanks and case-insensitive duplicates are dropped, so each directory is queried
                // once.
                var dirs = _workspaceHistory
                    .Concat(new[] { ConfigService.MessagesDir, Cynevan.Clerk.Standard.ClerkClient.Services.ConciergeService.ConciergeDir })
                    .Where(d => !string.IsNullOrWhiteSpace(d))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                var victims = new List<(string Id, string Directory)>();
                foreach (var dir in dirs)
                {
                    try
                    {
                        using var resp = await _http.GetAsync(_server.SessionsUrl(dir, 200));
                        // A non-success response, a non-array body or any exception skips only
                        // that directory.
                        if (!resp.IsSuccessStatusCode) continue;
                        var arr = JsonNode.Parse(await resp.Content.ReadAsStringAsync())?.AsArray();
                        if (arr == null) continue;
                        foreach (var item in arr)
                        {
                            var sid = item?["id"]?.GetValue<string>() ?? "";
                            if (string.IsNullOrEmpty(sid)) continue;
                            // A locally stored title overrides the server title, so a session
                            // renamed locally is judged by its local name.
                            var displayTitle = ConfigService.GetSessionTitle(sid)
                                            ?? item?["title"]?.GetValue<string>() ?? "";
                            if (displayTitle.Contains("【系统提示】") || displayTitle.Contains("检测到新版本"))
                                victims.Add((sid, dir));
                        }
                    }
                    catch { }
                }

                // Deletion starts only after every directory has been scanned. Failed deletes are
                // ignored, so the logged count is the number of candidates found, not the number
                // of confirmed deletions.
                foreach (var (sid, dir) in victims)
                {
                    try { await DeleteSessionAsync(sid, dir); } catch { }
                }

                Cynevan.Clerk.Standard.ClerkClient.Services.ConfigService.SetMessageLegacySweepDone();
                DebugLog($"[Message] legacy sweep done, removed {victims.Count} legacy update session(s).");
            }
            catch (Exception ex) { DebugLog("[Message] legacy sweep failed: " + ex.Message); }
        }

        /// <summary>拉取收件箱中待处理的分享并推送到 WebView。</summary>
        public async Task RefreshReceivedSharesAsync()
        {
            try
            {
                // Without a token service this returns quietly. Only items with Status 0 or 1 are
                // pushed, and errors are swallowed, so the WebView keeps its previous list.
                if (_tokenService == null) return;
                var pending = (await GetReceivedSharesAsync())
                    .Where(s => s.Status == 0 || s.Status == 1).ToList();
                PushShares(pending);
            }
            catch { }
        }

        private void PushShares(List<SkillShareItem> shares)
        {
            if (_window == null || !_window.WebViewReady) return;
            try
            {
                // Serialized with camelCase property names and passed inline as the argument of
                // the script call.
                var json = JsonSerializer.Serialize(shares, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
                _window.RunScriptAsync("window.clerk && window.clerk.setShares && window.clerk.setShares(" + json + ")");
            }
            catch { }
        }

        // ---- 连接状态监测（服务器 / 网络，每 15 秒） ----

        private void StartHealthWatcher()
        {
            // Cancels any earlier loop before starting a new one, so repeated calls leave a single
            // active loop.
            try { _healthCts?.Cancel(); } catch { }
            _healthCts = new CancellationTokenSource();
            var ct = _healthCts.Token;
            _ = Task.Run(async () =>
            {
                // Each pass checks server health, probes the network, pushes the indicators and
                // then reconciles stale streaming. A failure in any step skips the rest of that
                // pass but not the loop.
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        var healthy = await _server.IsHealthyAsync(ct);
                        if (healthy != _serverUp)
                        {
                            _serverUp = healthy;
                        }
                        await CheckNetworkAsync(ct);
                        PushConnState();
                        await ReconcileStaleStreamingAsync(ct);
                    }
                    catch { }
                    try
                    {
                        // Cancellation during the wait throws and ends the loop.
                        await Task.Delay(TimeSpan.FromSeconds(15), ct);
                    }
                    catch
                    {
                        break;
                    }
                }
            });
        }

        /// <summary>
        /// One pass of the stall watchdog, run by the health loop: while the server is up,
        /// sessions that still show streaming but have been silent past StallPolicy's limit are
        /// collected and reclaimed on the UI thread. While it is down nothing is reclaimed; the
        /// reconnect restarts the idle clocks.
        /// </summary>
        private async Task ReconcileStaleStreamingAsync(CancellationToken ct)
        {
            var app = Application.Current;
            if (app == null || !_serverUp || ct.IsCancellationRequested) return;
            await app.Dispatcher.InvokeAsync(() =>
            {
                var dead = new List<string>();
                CollectStalledSessions(DateTime.UtcNow, dead);
                if (dead.Count > 0) ReclaimStalledSessions(dead);
            });
        }

        private async Task CheckNetworkAsync(CancellationToken ct)
        {
            try
            {
                // Each probe uses a new client with a 6-second timeout and sends a HEAD request to
                // the site URL, reading headers only.
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(6) })
                using (var req = new HttpRequestMessage(HttpMethod.Head, SiteUrl))
                {
                    var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                    // Any HTTP answer counts as reachable: 2xx passes IsSuccessStatusCode, and
                    // every status from 300 up passes the second test. Only exceptions, such as a
                    // timeout or cancellation, mark the network down.
                    _networkUp = resp.IsSuccessStatusCode || (int)resp.StatusCode >= 300;
                }
            }
            catch
            {
                _networkUp = false;
            }
        }

        private void PushConnState()
        {
            if (_window == null || !_window.WebViewReady) return;
            try
            {
                // Produces {"server":…,"cloud":…,"network":…} from the three shared flags,
                // whichever code last wrote them.
                var json = JsonSerializer.Serialize(new { server = _serverUp, cloud = _cloudUp, network = _networkUp });
                _window.RunScriptAsync("window.clerk && window.clerk.setConn && window.clerk.setConn(" + json + ")");
            }
            catch { }
        }

        // ---- 分享（公开市场 + 收件箱）----

        /// <summary>供 JS 用户目录搜索。</summary>
        public async Task<List<ShareUser>> SearchDirectoryAsync(string q)
        {
            if (_tokenService == null) return new List<ShareUser>();
            // Returns an empty list when not signed in or on any error, so the caller never
            // receives an exception.
            try { return await new SkillShareApiService(_tokenService, SiteUrl).SearchUsersAsync(q); }
            catch { return new List<ShareUser>(); }
        }

        /// <summary>获取收件箱（收到的分享）。</summary>
        public async Task<List<SkillShareItem>> GetReceivedSharesAsync()
        {
            if (_tokenService == null) return new List<SkillShareItem>();
            // Returns an empty list when not signed in or on any error.
            try { return await new SkillShareApiService(_tokenService, SiteUrl).GetReceivedAsync(); }
            catch { return new List<SkillShareItem>(); }
        }

        /// <summary>接受/下载/忽略分享。</summary>
        public async Task<(bool ok, string msg)> ShareActionAsync(string id, string action)
        {
            try
            {
                if (_tokenService == null) return (false, "未登录");
                var api = new SkillShareApiService(_tokenService, SiteUrl);
                // Accept and decline call the API and return fixed messages. Unknown actions
                // return false with a message.
                if (action == "accept") { await api.AcceptAsync(id); return (true, "已接受"); }
                if (action == "decline") { await api.DeclineAsync(id); return (true, "已忽略"); }
                if (action == "download")
                {
                    // 取分享详情 → 下载市场技能 → 解压到本地 → 上报完成
                    var all = await api.GetReceivedAsync();
                    var item = all.FirstOrDefault(x => x.Id == id);
                    if (item == null) return (false, "分享不存在");
                    var zipBytes = await new SkillApiService(_tokenService, SiteUrl).DownloadMarketSkillAsync(item.SkillId);
                    var localSlug = MarketSlugify(item.SkillName);
                    // The archive is extracted under a slug derived from the skill name, and that
                    // slug is then linked to the market skill id. If a later step throws, the
                    // files stay extracted but the share is not marked downloaded.
                    SkillLocalStore.ExtractSkill(zipBytes, localSlug);
                    SkillSyncStore.MarkMarket(localSlug, item.SkillId, null, item.SkillName, null, null, null);
                    await api.MarkDownloadedAsync(id);
                    // Runs only after the server has recorded the download, so the sync picks up
                    // the newly installed skill.
                    TriggerUserSkillSync("share-install", false);
                    return (true, "已下载到本地：" + localSlug);
                }
                return (false, "未知操作");
            }
            catch (Exception ex) { return (false, "操作失败：" + ex.Message); }
        }
    }
}
