/*
 * Keeps the client's record of task sessions in line with the server and runs the controller side
 * of a remote session over a relay connection. ReconcileTaskSessionsAsync merges the server's
 * task-session ids with a one-time scan of message prefixes, stores them through ConfigService,
 * and then sets IsTask on matching entries in Sessions. RemoteBeginAsync clears old state,
 * connects the relay, creates a server session and joins it. From then on the relay handlers
 * registered in EnsureRemoteRelayAsync update the shared _remote* fields, _remoteHosts and
 * _rdDownloads, and drive the page through RunUi. Events for any sid other than _remoteSid are
 * ignored by the event handler, so _remoteSid must be set before joining.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Services.Remote;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        // —— 任务会话归属对账 ——
        // 本端某会话是任务执行会话（IsTask）的判定依赖服务器的
        // task-session.json 与本地 task-sessions.json 映射。两者都可能在
        // 「任务刚创建」与「本端 ConfigService 落地」之间存在竞态窗口，
        // 导致当前会话在会话列表里漏掉「任务」标识、任务列表里也看不到它。
        // 即使判定结果本身正确，只要某条推送在服务端标识写入前到达，本端就会
        // 永久误判为普通会话。这里作为「校验按钮」的等价物：以**服务器**
        // task-session.json 中所有任务会话 id 为准（本端 IsTask 的唯一权威），
        // 每次会话列表加载后再对账一遍，把 IsTask 与服务器对齐，
        // 并回补本端映射。后续任何推送都会沿用 Sessions 里的 IsTask，不会再漂。
        private async Task ReconcileTaskSessionsAsync(bool includeBackfill = true)
        {
            // Every failure below is logged and swallowed, so reconciliation never throws into its
            // caller.
            try
            {
                // Without a login token and a running local server nothing happens, not even the
                // cache overwrite below.
                if (_tokenService == null || _server == null || !_server.IsRunning) return;

                // 1. 服务端标记的任务会话全集（用户对账按钮的等价物）
                var serverTaskIds = new HashSet<string>(StringComparer.Ordinal);
                // Stays null only when the API call throws. A successful but empty list still
                // overwrites the cache with an empty set.
                List<string> fetched = null;
                try
                {
                    // A fresh API service is built on each call with the current SiteUrl.
                    var api = new AgentSessionApiService(_tokenService, SiteUrl);
                    fetched = await api.GetTaskSessionIdsAsync();
                }
                catch (Exception fex) { DebugLog("reconcile task ids failed: " + fex.Message); }
                if (fetched != null)
                {
                    // Null or empty ids are skipped, and the ordinal HashSet collapses duplicates.
                    foreach (var tid in fetched)
                        if (!string.IsNullOrEmpty(tid)) serverTaskIds.Add(tid);
                    // 用服务端权威覆盖本端缓存：消除旧缓存长期把别人的会话
                    // 显示成「任务」（以及反过来漏掉任务）的杂音。失败/为 null
                    // 时保留现有缓存，不影响正常使用。
                    ConfigService.SetServerTaskSessions(serverTaskIds);
                }

                // 2. 扫描式兜底：反复以旧任务模板创建会话后，其 task-session.json
                //    可能已被清理（或当初就由旧客户端直写、不经服务端 API）。
                //    此时服务端标记与本端缓存都不含任何条目，会话列表里也不显示，
                //    导致用户完全看不到这些重复任务会话、也无法清理。
                //    识别特征：消息首条 user 文本带 marker 前缀（任务执行固定格式）。
                var newly = new List<string>();
                // Set once the session list request succeeds; it decides whether backfill is
                // marked done or only its attempt time is recorded.
                bool scanOk = false;
                // The scan runs only when requested, not yet done and not cooling down. A failed
                // attempt records only its time and leaves the done flag unset.
                if (includeBackfill
                    && !ConfigService.TaskBackfillDone
                    && !ConfigService.IsTaskBackfillCoolingDown)
                {
                    try
                    {
                        // One request lists the workspace sessions, with 2000 passed as the count,
                        // and a successful pass marks backfill done.
                        var count = 2000;
                        using (var sresp = await _http.GetAsync(_server.SessionsUrl(_workspacePath, count)))
                        {
                            if (sresp.IsSuccessStatusCode)
                            {
                                // Success is judged by the status code alone.
                                scanOk = true;
                                // A body that is not a JSON array leaves no candidates, yet the
                                // pass still counts as successful.
                                var arr = JsonNode.Parse(await sresp.Content.ReadAsStringAsync())?.AsArray();
                                if (arr != null)
                                {
                                    var candidates = new List<string>();
                                    foreach (var it in arr)
                                    {
                                        // Entries without an id are skipped.
                                        var sid = it?["id"]?.GetValue<string>();
                                        if (string.IsNullOrEmpty(sid)) continue;
                                        if (ConfigService.IsTaskSession(sid)) continue; // 本端已知
                                        if (serverTaskIds.Contains(sid)) continue;       // 服务端标记
                                        candidates.Add(sid);
                                    }
                                    DebugLog($"[Backfill] scanning {candidates.Count} session(s) in {_workspacePath}");
                                    // The gate keeps at most six message requests in flight.
                                    // Select starts every candidate task at once, but each waits
                                    // on the gate before its request. The gate is disposed only
                                    // after WhenAll, so every Release has already run.
                                    using (var gate = new SemaphoreSlim(6))
                                    {
                                        await Task.WhenAll(candidates.Select(async sid =>
                                        {
                                            // Release is in finally, so a failed request or parse
                                            // still frees its slot for the next candidate.
                                            await gate.WaitAsync();
                                            try
                                            {
                                                // Fetches every message of one candidate session;
                                                // non-success responses and non-array bodies skip
                                                // it.
                                                using (var mresp = await _http.GetAsync("/session/" + sid + "/message"))
                                                {
                                                    if (!mresp.IsSuccessStatusCode) return;
                                                    var msgs = JsonNode.Parse(await mresp.Content.ReadAsStringAsync())?.AsArray();
                                                    if (msgs == null) return;
                                                    // Only the first user message decides. The loop
                                                    // breaks after inspecting it whether or not the
                                                    // marker matches, so later messages are never
                                                    // checked.
                                                    foreach (var m in msgs)
                                                    {
                                                        if (m?["info"]?["role"]?.GetValue<string>() != "user") continue;
                                                        // The first text part of that message is used. With
                                                        // no parts or no text part, txt stays empty and
                                                        // fails the prefix test.
                                                        var parts = m?["parts"] as JsonArray;
                                                        string txt = "";
                                                        if (parts != null)
                                                            foreach (var p in parts)
                                                                if (p?["type"]?.GetValue<string>() == "text")
                                                                { txt = p?["text"]?.GetValue<string>() ?? ""; break; }
                                                        // The comparison is ordinal, so the marker must
                                                        // match exactly, character for character.
                                                        if (!txt.StartsWith("🤖 任务执行｜", StringComparison.Ordinal)) break;
                                                        // Candidate tasks finish concurrently on pool
                                                        // threads, and List is not thread-safe, hence the
                                                        // lock.
                                                        lock (newly) { newly.Add(sid); }
                                                        break;
                                                    }
                                                }
                                            }
                                            catch { }
                                            finally { gate.Release(); }
                                        }));
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception bfe) { DebugLog("task backfill failed: " + bfe.Message); }
                    // When the status succeeded, the scan is recorded as done even if parsing
                    // later threw.
                    if (scanOk)
                    {
                        ConfigService.SetTaskBackfillDone();
                        // The client version is stored alongside the done flag.
                        ConfigService.SetTaskBackfillVersion(ClientVersion);
                    }
                    else
                    {
                        // Any failure before a successful status lands here, including an
                        // exception from the list request.
                        ConfigService.SetTaskBackfillAttemptNow();
                    }
                }

                // 把扫描结果一并落盘，保证服务端暂时失败时不会把漏网会话丢失
                ConfigService.MarkTaskSessions(serverTaskIds.Concat(newly));

                // Both sets were already persisted above; the UI pass is skipped only when neither
                // found anything.
                if (serverTaskIds.Count == 0 && newly.Count == 0) return;
                DebugLog($"task reconcile: server={serverTaskIds.Count}, backfill={newly.Count}");

                // 3. 把 IsTask 与服务器及回补结果对齐并刷新 UI
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Sessions is read and changed on the dispatcher thread.
                    bool changed = false;
                    foreach (var s in Sessions)
                    {
                        // Only promotes false to true. A session missing from the server list
                        // keeps an IsTask already set in Sessions. The check goes through
                        // ConfigService, which was just given both the server ids and the backfill
                        // ids.
                        if (!s.IsTask && ConfigService.IsTaskSession(s.Id))
                        {
                            s.IsTask = true;
                            changed = true;
                        }
                    }
                    // The UI is pushed only when at least one flag flipped.
                    if (changed) PushUiState();
                });
            }
            catch (Exception ex) { DebugLog("reconcile task sessions failed: " + ex.Message); }
        }
        // —— 远程桌面（控制端）——
        // 控制端通过 relay 连接加入远程会话，
        // 并把远端事件推回页面的 window.clerk.remoteEvent(...)。
        /// <summary>
        /// Server API used here to ping, create, close and mark remote sessions ready.
        /// </summary>
        private RemoteApiService RemoteApi
        {
            // Created on first use and cached, so the token service and SiteUrl in effect at that
            // moment are the ones kept.
            get => _remoteApi ?? (_remoteApi = new RemoteApiService(_tokenService, SiteUrl));
        }

        /// <summary>
        /// When true, leaving a remote session never restores a local one.
        /// </summary>
        public bool IsRemoteController => _remoteSid != Guid.Empty;

        // ---------------- 控制端 ----------------

        public async Task<string> RemoteBeginAsync(string workerId, string machineName, bool allowRemoteDesktop)
        {
            // Failures come back as JSON built by FailJson rather than as exceptions, so the page
            // always gets a result string.
            try
            {
                if (_tokenService == null) return FailJson("尚未登录，请先登录。");
                // workerId must parse as a Guid; it is sent to CreateAsync as the target.
                if (!Guid.TryParse(workerId, out var wid))
                    return FailJson("机器标识无效，请刷新列表后重试。");
                // 禁止把本机设为被控端。
                if (string.Equals(machineName, ConfigService.ReportMachineName,
                    StringComparison.OrdinalIgnoreCase))
                    return FailJson("不能把本机设为被控端，请选择其它机器。");

                // 建立新会话前先清理本机旧的残留自连接，
                // 防止旧占位会话仍以本机为 target 而阻塞清理新会话。
                try { await CleanupStaleSelfSessionsAsync("stale-self-before-begin"); } catch { }

                // 结束旧会话（若存在）
                await RemoteLeaveAsync("switch");

                // 1) 建立 relay 连接，用于控制会话
                await EnsureRemoteRelayAsync();

                // 2) 显示等待覆盖层
                await RunUi("window.clerk.remoteEnter(" + JsonSerializer.Serialize(
                    new { machine = machineName, workspace = "", workerId = workerId, sid = "", allowRemoteDesktop }) + ")");

                // 3) 创建服务器会话
                var info = await RemoteApi.CreateAsync(wid, null, ConfigService.ReportMachineName , ConfigService.WorkerId);
                // No server session: the method returns failure here, before any remote state
                // fields are assigned.
                if (info == null) return FailJson("建立控制会话失败。");

                // _remoteSid is set before JoinAsync so that events arriving right after joining
                // pass OnRemoteEvent's sid filter. It also makes IsRemoteController true.
                _remoteSid = info.Id;
                _remoteMachine = machineName;
                _remoteWorkspace = info.WorkspacePath;
                _remoteCurrentSessionId = "";
                // Prefix increment in OnRemotePeerState means the first op sent carries sequence
                // 1.
                _remoteOpSeq = 0;
                // Stays false until a ready event arrives; peer-state handling and the overlays
                // depend on it.
                _remoteReady = false;
                _remoteWorkerId = wid;
                _remoteAllowRemoteDesktop = allowRemoteDesktop;
                _remotePeerState = "";

                // 4) 通过 relay 加入会话
                await _remoteRelay.JoinAsync(info.Id, true, ConfigService.WorkerId ?? Guid.Empty);

                // Started after joining. StartRemoteWaitLoop cancels any earlier loop first.
                StartRemoteWaitLoop(info.Id);
                DebugLog($"[remote] controller begin sid={info.Id} -> {machineName} @ {info.WorkspacePath}");
                return SuccessJson("已连接后台，等待对端上线…");
            }
            catch (Exception ex)
            {
                // Any step that throws tears down whatever was set up through RemoteLeaveAsync
                // before reporting the message.
                DebugLog("[remote] begin failed: " + ex.Message);
                await RemoteLeaveAsync("error");
                return FailJson(ex.Message);
            }
        }

        /// <summary>
        /// 关闭本机上残留的自连接远程会话（controller 或 target 是本机）。
        /// 启动时 / 准备新建会话前调用，确保旧的残留自连接被清理掉，
        /// 避免其空的 target 把本机标记为 busy target，阻塞远程 ws 通道。
        /// 按机器名而非 workerId 识别本机。
        /// 不处理 settle 中的 worker，因为远程连接仍需要使用。
        /// </summary>
        public async Task CleanupStaleSelfSessionsAsync(string reason)
        {
            // Not logged in: no server call is made.
            if (_tokenService == null) return;
            var localName = ConfigService.ReportMachineName;
            // Without a local machine name nothing can be matched, so nothing is closed.
            if (string.IsNullOrWhiteSpace(localName)) return;
            try
            {
                // Lists the active sessions on the server and matches this machine by name,
                // case-insensitively, as RemoteBeginAsync does.
                var sessions = await RemoteApi.GetActiveAsync();
                foreach (var s in sessions)
                {
                    var selfController = string.Equals(s.ControllerMachineName, localName, StringComparison.OrdinalIgnoreCase);
                    var selfTarget = string.Equals(s.TargetMachineName, localName, StringComparison.OrdinalIgnoreCase);
                    // Sessions naming neither side as this machine are left alone.
                    if (!selfController && !selfTarget) continue;
                    // 保留本机当前正在使用的会话
                    if (selfController && s.Id == _remoteSid) continue;
                    // Sessions this machine is currently hosting in _remoteHosts are kept.
                    if (selfTarget && _remoteHosts.ContainsKey(s.Id)) continue;
                    // 受控端保留 State 为 0 的会话，远程连接仍需使用。
                    if (selfTarget && s.State == 0) continue;
                    // Each close has its own try, so one failed close does not stop the rest.
                    try
                    {
                        await RemoteApi.CloseAsync(s.Id, reason);
                        DebugLog($"[remote] stale self session closed sid={s.Id} selfController={selfController} selfTarget={selfTarget} reason={reason}");
                    }
                    catch (Exception closeEx)
                    {
                        DebugLog($"[remote] close stale self session sid={s.Id} failed: {closeEx.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure to list sessions is logged and closes nothing.
                DebugLog("[remote] cleanup stale self sessions failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The relay is created once, and its four handlers are subscribed only at creation, so
        /// reconnecting never adds duplicate subscriptions. StartAsync runs only while the relay is
        /// disconnected.
        /// </summary>
        private async Task EnsureRemoteRelayAsync()
        {
            if (_remoteRelay == null)
            {
                _remoteRelay = new RemoteRelayClient();
                _remoteRelay.OnPeerState += OnRemotePeerState;
                _remoteRelay.OnRemoteEvent += OnRemoteEvent;
                _remoteRelay.OnRemoteOp += OnRemoteOp;
                _remoteRelay.OnSessionClosed += OnRemoteSessionClosed;
            }
            if (!_remoteRelay.IsConnected)
            {
                // A factory is passed instead of a token, so the relay gets the token from
                // _tokenService each time it calls it.
                Func<Task<string>> tokenFactory = () => _tokenService.GetAccessTokenAsync();
                await _remoteRelay.StartAsync(SiteUrl, tokenFactory);
            }
        }

        /// <summary>
        /// Handles presence for both roles. Controller presence matters for sessions this machine
        /// hosts, and target presence matters for the session it controls.
        /// </summary>
        private void OnRemotePeerState(string sid, string role, string state)
        {
            DebugLog($"[remote] peer {role} state={state} sid={sid}");
            // Unparseable sids are logged and then ignored.
            if (!Guid.TryParse(sid, out var guid)) return;

            // 事件来自本机作为受控端的会话的控制端：
            // 跟踪掉线时间，回线后补发 ready。
            if (role == "controller" && _remoteHosts.TryGetValue(guid, out var hostSession))
            {
                // Stamps the offline time and starts a detached 95-second release timer.
                if (state == "offline")
                {
                    hostSession.ControllerOfflineSince = DateTime.UtcNow;
                    // 控制端 95 秒内未回线则释放本地受控会话
                    _ = ReleaseHostIfControllerGoneAsync(hostSession);
                }
                else
                {
                    // 控制端回线（重连到后台的后台连接）。
                    // 补发一条 ready，让它的 ws 通道重新建立。
                    hostSession.ControllerOfflineSince = null;
                    // Any state other than offline counts as back online. Clearing the stamp makes
                    // a pending release timer give up.
                    _ = ResendHostReadyAsync(hostSession);
                }
            }
            // 事件来自本机控制会话的受控端：
            // 根据 _remotePeerState 更新控制端 UI。
            if (role == "target" && guid == _remoteSid)
            {
                // On ready, a sync op is requested only while no ready event has yet been
                // received.
                if (state == "ready")
                {
                    _remotePeerState = "ready";
                    if (!_remoteReady)
                    {
                        // 尚未收到 ready 事件时请求受控端同步。
                        _ = _remoteRelay?.SendOpAsync(guid, ++_remoteOpSeq, "sync", new { });
                    }
                }
                else if (state == "offline" || state == "waiting")
                {
                    // Offline and waiting both map to offline. Only the first transition updates
                    // the page, so repeated offline reports do not redraw it.
                    if (_remotePeerState != "offline")
                    {
                        _remotePeerState = "offline";
                        // Before ready the waiting overlay is shown; after ready the peer-offline
                        // notice is shown.
                        if (!_remoteReady)
                        {
                            // 尚未就绪：显示等待对端上线的覆盖层
                            RunUi("window.clerk.remoteWaiting(" + JsonSerializer.Serialize(_remoteMachine) + ")");
                        }
                        else
                        {
                            RunUi("window.clerk.remotePeerOffline(" + JsonSerializer.Serialize(_remoteMachine) + ")");
                        }
                    }
                }
                else if (state == "online" && _remotePeerState != "online")
                {
                    // 受控端重新上线，ready 事件随后到达并恢复工作台视图。
                    _remotePeerState = "online";
                    // Shown only when the state actually changes to online; the later ready event
                    // restores the workspace view.
                    RunUi("window.clerk.remoteConnecting()");
                }
            }
        }

        /// <summary>
        /// 控制端掉线 95 秒后仍未回线时，停止本机对应的受控会话并释放资源。
        /// </summary>
        private async Task ReleaseHostIfControllerGoneAsync(RemoteHost host)
        {
            // Any exception, including one from stopping the host, is swallowed.
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(95));
                // 会话已结束或已被替换则退出。
                if (!_remoteHosts.TryGetValue(host.Sid, out var current) || current != host) return;
                // Example: offline at 0 s, back at 30 s clears the stamp, so at 95 s this check
                // returns and hosting continues.
                if (!host.ControllerOfflineSince.HasValue) return; // controller 已回线
                // Stops the host and passes controller-timeout as the reason.
                await StopRemoteHostAsync(host, "controller-timeout");
            }
            catch { }
        }

        /// <summary>
        /// 控制端回线后重发 ready 负载与会话历史。
        /// </summary>
        private async Task ResendHostReadyAsync(RemoteHost host)
        {
            // A failure in either send is logged only.
            try
            {
                // 重发 ready + history：ready 保障本地覆盖层退出和 URL 还可打开；
                // history 补回服务端暂不可用期间丢失的消息同步（如服务器重启）。
                await SendHostReadyAsync(host);
                // Runs after ready completes, so the controller gets the ready payload before the
                // history.
                await SendHostHistoryAsync(host);
            }
            catch (Exception ex) { DebugLog("[remote] resend ready failed: " + ex.Message); }
        }

        /// <summary>
        /// Both branches can run for one sid. The controller side resets its state, and a hosted
        /// session with that id is stopped.
        /// </summary>
        private void OnRemoteSessionClosed(string sid, string reason)
        {
            if (!Guid.TryParse(sid, out var guid)) return;
            if (guid == _remoteSid)
            {
                // Clears every per-session controller field so a later begin starts from a clean
                // state.
                DebugLog("[remote] controller session closed: " + reason);
                CancelRemoteWait();
                _remoteSid = Guid.Empty;
                _remoteReady = false;
                _remoteWsRoots = false;
                _remoteCurrentSessionId = "";
                _remotePeerState = "";
                // The relay is told to forget this sid before the page is informed.
                _remoteRelay?.Forget(guid);
                RunUi("window.clerk.remoteClosed(" + JsonSerializer.Serialize(reason) + ")");
            }
            // Stopping is detached; its result is not awaited here.
            if (_remoteHosts.TryGetValue(guid, out var host))
            {
                _ = StopRemoteHostAsync(host, reason);
            }
        }

        /// <summary>
        /// Only events for the session this machine controls are handled; all others are dropped.
        /// </summary>
        private void OnRemoteEvent(string sid, long seq, string type, JsonElement payload)
        {
            if (!Guid.TryParse(sid, out var guid) || guid != _remoteSid) return;
            switch (type)
            {
                case "ready":
                    // Marks ready before parsing fields, which also stops the wait loop.
                    _remoteReady = true;
                    CancelRemoteWait();
                    _remotePeerState = "ready";
                    // payload 可能携带 sessionId / model / supportsImage 字段。
                    _remoteWorkspace = payload.TryGetProperty("workspace", out var ws) ? ws.GetString() ?? "" : _remoteWorkspace;
                    if (payload.TryGetProperty("sessionId", out var sidEl)) _remoteCurrentSessionId = sidEl.GetString() ?? "";
                    if (payload.TryGetProperty("model", out var modelEl)) _remoteModelName = modelEl.GetString() ?? "";
                    // supportsImage changes only for a JSON true or false. A missing field or any
                    // other kind keeps the previous value.
                    if (payload.TryGetProperty("supportsImage", out var supportsImageEl) && supportsImageEl.ValueKind == JsonValueKind.True)
                    {
                        _remoteModelSupportsImage = true;
                    }
                    else if (payload.TryGetProperty("supportsImage", out var supportsImageFalseEl) && supportsImageFalseEl.ValueKind == JsonValueKind.False)
                    {
                        _remoteModelSupportsImage = false;
                    }
                    // 受控端是否声明支持 wsRoots。
                    _remoteWsRoots = payload.TryGetProperty("wsRoots", out var wsEl) && wsEl.ValueKind == JsonValueKind.True;
                    // The raw payload is handed to the page as a JavaScript literal.
                    RunUi($"window.clerk.remoteReady({payload.GetRawText()})");
                    break;
                case "sessions":
                    // Keeps the remote current session id in step with the list sent to the page.
                    if (payload.TryGetProperty("current", out var cur))
                        _remoteCurrentSessionId = cur.GetString() ?? "";
                    RunUi("window.clerk.remoteEvent(" + JsonSerializer.Serialize(new { type, payload }) + ")");
                    break;
                case "history":
                    // 通过 C# 逐块推送会话历史，避免巨大的 JSON 一次性执行造成卡死。
                    _ = AppendRemoteHistoryAsync(payload);
                    break;
                case "history_error":
                    // 加载失败时撤销 history-pending 标志，并提示错误。
                    {
                        // Clears the pending flag first, then shows an error toast with the peer's
                        // message, if any.
                        var emsg = payload.TryGetProperty("message", out var messageEl) ? messageEl.GetString() ?? "" : "";
                        RunUi("window.clerk.remoteHistoryLoaded();"
                            + "window.clerk.toast(" + JsonSerializer.Serialize("加载会话失败：" + emsg) + ",'error')");
                        break;
                    }
                case "resend_start":
                    // 转发给前端处理。
                    RunUi("window.clerk.remoteEvent(" + JsonSerializer.Serialize(new { type, payload }) + ")");
                    break;
                case "ws_files":
                    RunUi("window.clerk.rdFiles(" + payload.GetRawText() + ")");
                    break;
                // Creates or replaces the download state for root plus path, so a repeated begin
                // for one file discards chunks received earlier.
                case "ws_file_begin":
                    {
                        var root = payload.TryGetProperty("root", out var rootEl) ? rootEl.GetString() ?? "" : "";
                        var p = payload.TryGetProperty("path", out var pathEl) ? pathEl.GetString() ?? "" : "";
                        var name = payload.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "";
                        // Missing size or count default to 0, which the chunk handler treats as
                        // undeclared.
                        var size = payload.TryGetProperty("size", out var sizeEl) ? sizeEl.GetInt64() : 0;
                        var count = payload.TryGetProperty("count", out var countEl) ? countEl.GetInt32() : 0;
                        _rdDownloads[RemoteFsKey(root, p)] = new RemoteDownloadState { Name = name, Size = size, Count = count };
                        break;
                    }
                // Examples: count 3 and size 10 give limit 3, so index 3 is dropped. Count 0 and
                // size 5 give limit 5. Count 8 and size 4 give limit 4. With both at 0, the limit
                // is list length plus one, so only the next slot can be filled.
                case "ws_file_chunk":
                    {
                        var root = payload.TryGetProperty("root", out var rootEl) ? rootEl.GetString() ?? "" : "";
                        var p = payload.TryGetProperty("path", out var pathEl) ? pathEl.GetString() ?? "" : "";
                        var idx = payload.TryGetProperty("index", out var indexEl) ? indexEl.GetInt32() : -1;
                        var b64 = payload.TryGetProperty("b64", out var b64El) ? b64El.GetString() ?? "" : "";
                        if (idx >= 0 && !string.IsNullOrEmpty(b64) && _rdDownloads.TryGetValue(RemoteFsKey(root, p), out var st))
                        {
                            // 分片序号不得超出 ws_file_begin 声明的分片数；每个分片至少 1 字节，亦不得超出声明的大小。
                            long limit = st.Count > 0 ? st.Count : (st.Size > 0 ? st.Size : st.Parts.Count + 1L);
                            if (st.Size > 0 && st.Size < limit) limit = st.Size;
                            if (idx >= limit) break;
                            try
                            {
                                while (st.Parts.Count <= idx) st.Parts.Add(Array.Empty<byte>());
                                // Invalid base64 is swallowed and leaves the slot as it was.
                                st.Parts[idx] = Convert.FromBase64String(b64);
                            }
                            catch { }
                        }
                        break;
                    }
                case "ws_file_end":
                    {
                        var root = payload.TryGetProperty("root", out var rootEl) ? rootEl.GetString() ?? "" : "";
                        var p = payload.TryGetProperty("path", out var pathEl) ? pathEl.GetString() ?? "" : "";
                        var name = payload.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "";
                        // Saving is detached; it removes the state itself, so the key is still
                        // present here.
                        _ = SaveRemoteDownloadAsync(RemoteFsKey(root, p), p, name);
                        break;
                    }
                case "ws_file_error":
                    {
                        var root = payload.TryGetProperty("root", out var rootEl) ? rootEl.GetString() ?? "" : "";
                        var p = payload.TryGetProperty("path", out var pathEl) ? pathEl.GetString() ?? "" : "";
                        // When the peer sends no error text, a default message is used.
                        var err = payload.TryGetProperty("error", out var errorEl) ? errorEl.GetString() ?? "" : "下载失败";
                        // Drops any partial chunks, then reports the error to the page with an
                        // empty name and destination.
                        _rdDownloads.Remove(RemoteFsKey(root, p));
                        RunUi("window.clerk.rdFileDownloaded(" + JsonSerializer.Serialize(p) + "," + JsonSerializer.Serialize("") + "," + JsonSerializer.Serialize("") + ",'error'," + JsonSerializer.Serialize(err) + ")");
                        break;
                    }
                case "ws_uploaded":
                    RunUi("window.clerk.rdFileUploaded(" + payload.GetRawText() + ")");
                    break;
                // Unknown types go to the page unchanged, wrapped with their type.
                default:
                    RunUi("window.clerk.remoteEvent(" + JsonSerializer.Serialize(new { type, payload }) + ")");
                    break;
            }
        }

        /// <summary>
        /// The state is removed before writing, so chunks arriving afterwards find no entry and are
        /// ignored.
        /// </summary>
        private async Task SaveRemoteDownloadAsync(string key, string path, string name)
        {
            if (!_rdDownloads.TryGetValue(key, out var st)) return;
            _rdDownloads.Remove(key);
            // The name from the end event wins over the one from begin. GetFileName drops any
            // directory part, so "a/b/report.txt" becomes "report.txt" in the chosen folder.
            var safeName = Path.GetFileName(string.IsNullOrWhiteSpace(name) ? st.Name : name);
            if (string.IsNullOrWhiteSpace(safeName)) safeName = "download";
            try
            {
                // Padding slots count as zero bytes. With a declared size the total must match
                // exactly; with size 0 whatever arrived is written.
                var total = st.Parts.Sum(p => p?.Length ?? 0);
                if (st.Size > 0 && total != st.Size)
                    throw new InvalidOperationException("文件分片不完整，请重试");
                var bytes = new byte[total];
                int offset = 0;
                foreach (var part in st.Parts)
                {
                    // Null slots are skipped when the bytes are joined.
                    if (part == null) continue;
                    Buffer.BlockCopy(part, 0, bytes, offset, part.Length);
                    offset += part.Length;
                }
                // 下载到用户下载目录。
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    if (string.IsNullOrEmpty(dir)) dir = Path.GetTempPath();
                }
                Directory.CreateDirectory(dir);
                var dest = Path.Combine(dir, safeName);
                // On a name clash a time suffix is added, so report.txt becomes, for example,
                // report-143005.txt.
                if (File.Exists(dest))
                    dest = Path.Combine(dir, Path.GetFileNameWithoutExtension(safeName) + "-" + DateTime.Now.ToString("HHmmss") + Path.GetExtension(safeName));
                // The write runs on a pool thread.
                await Task.Run(() => File.WriteAllBytes(dest, bytes));
                await RunUi("window.clerk.rdFileDownloaded(" + JsonSerializer.Serialize(path) + "," + JsonSerializer.Serialize(safeName) + "," + JsonSerializer.Serialize(dest) + ")");
            }
            catch (Exception ex)
            {
                // The page is told about the failure along with the exception message; no file
                // path is sent.
                await RunUi("window.clerk.rdFileDownloaded(" + JsonSerializer.Serialize(path) + "," + JsonSerializer.Serialize(safeName) + "," + JsonSerializer.Serialize("") + ",'error'," + JsonSerializer.Serialize(ex.Message) + ")");
            }
        }

        /// <summary>
        /// Parses the payload into a JsonArray and builds the timeline off the UI thread. It then
        /// streams script chunks, each built within MaxScriptChars, between begin and end calls
        /// that share one token.
        /// </summary>
        private async Task AppendRemoteHistoryAsync(JsonElement payload)
        {
            try
            {
                try
                {
                    // A payload that is not an array sends no history, but remoteHistoryLoaded
                    // still runs.
                    JsonArray arr = JsonNode.Parse(payload.GetRawText()) as JsonArray;
                    if (arr != null)
                    {
                        HistoryTimeline timeline = await Task.Run(() => HistoryTurnBuilder.Build(arr, true, true, false));
                        if (timeline != null && timeline.Entries.Count > 0)
                        {
                            // The random token ties the begin, append and end calls of this one
                            // load together.
                            string token = "remote-" + Guid.NewGuid().ToString("N");
                            await RunUi("window.clerk.remoteHistoryBegin('" + token + "')");
                            foreach (string chunk in HistoryJsBatcher.BuildChunks(timeline, HistoryJsBatcher.MaxScriptChars))
                                await RunUi("window.clerk.appendHistory('" + token + "',[" + chunk + "])");
                            await RunUi("window.clerk.endHistoryLoad('" + token + "')");
                        }
                    }
                }
                catch (Exception bex) { DebugLog("[remote] history append failed: " + bex.Message); }
            }
            finally
            {
                // 清除 history-pending 标志，前端才能安全刷新工作台。
                // 空 history 时也清除，避免切换后标志残留阻塞后续刷新。
                await RunUi("window.clerk.remoteHistoryLoaded()");
            }
        }

        /// <summary>
        /// Only one wait loop runs at a time; the previous one is cancelled before the new token
        /// source is stored.
        /// </summary>
        private void StartRemoteWaitLoop(Guid sid)
        {
            CancelRemoteWait();
            var cts = new CancellationTokenSource();
            _remoteWaitCts = cts;
            // Detached; it stops when CancelRemoteWait cancels this token.
            _ = RemoteWaitLoopAsync(sid, cts.Token);
        }

        /// <summary>
        /// Cancel comes before Dispose, each guarded, and the field is cleared so repeated calls do
        /// nothing.
        /// </summary>
        private void CancelRemoteWait()
        {
            try { _remoteWaitCts?.Cancel(); } catch { }
            try { _remoteWaitCts?.Dispose(); } catch { }
            _remoteWaitCts = null;
        }
    }
}
