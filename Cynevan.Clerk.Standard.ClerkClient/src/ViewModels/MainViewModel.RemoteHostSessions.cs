/*
 * Mirrors local sessions to each connected remote device (RemoteHost). SendHostReadyAsync relays a
 * "ready" event and then the session list. SendHostSessionsAsync fetches up to 100 sessions, keeps
 * those under the device's workspace that pass the list rules, backfills pinned sessions, sorts
 * them and relays them, then forces a status push; failed or empty lists go to
 * ScheduleSessionsRetry. A per-host timer polls running ids every 3 seconds and, on a change,
 * schedules a debounced list push. host.Gate guards LastUserAt, RunningSince, LastStatusIds, the
 * user message id sets and the hold buffer, while SessionsPushScheduled and SessionsRetries are
 * read and written outside it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>debounce：把会话列表的频繁刷新请求合并成一次，400ms 后推送给该设备。</summary>
        private void ScheduleSessionsPush(RemoteHost host)
        {
            // Calls arriving while a push is pending are dropped, because the pending push reads
            // fresh data only when it runs and so covers them too.
            if (host.SessionsPushScheduled) return;
            host.SessionsPushScheduled = true;
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try { await System.Threading.Tasks.Task.Delay(400); } catch { }
                // The flag is cleared before sending, so a change that arrives during the send
                // schedules a new push instead of being swallowed.
                host.SessionsPushScheduled = false;
                await SendHostSessionsAsync(host);
            });
        }

        /// <summary>会话发生增删改（pin 切换、prompt 新建等）时，唤醒所有连着的 remote worker 刷新列表。</summary>
        private void PushSessionsToRemoteHosts()
        {
            // With no connected devices there is nothing to schedule.
            if (_remoteHosts.Count == 0) return;
            // The values are copied with ToList, so hosts can be added or removed while this loop
            // runs.
            foreach (var host in _remoteHosts.Values.ToList())
                ScheduleSessionsPush(host);
        }

        /// <summary>worker 完成 init 后：发送 ready（工作区 / 模型 / 当前潜在 busy 状态）。</summary>
        private async System.Threading.Tasks.Task SendHostReadyAsync(RemoteHost host)
        {
            // Workspaces and models are projected to lowercase-named anonymous objects, so the
            // relayed JSON uses those field names.
            var workspaces = BuildWorkspaceReport()
                .Select(x => new { name = x.Name, path = x.Path, lastUsed = x.LastUsed }).ToList();
            // Disabled models are never offered to the device.
            var models = Models.Where(m => !m.Disabled)
                .Select(m => new { id = m.Id, name = m.DisplayName, supportsImage = m.SupportsImage }).ToList();
            // A null answer is passed through unchanged as running: null.
            bool? busy = await _server.IsSessionBusyAsync(host.LocalSessionId, host.Workspace);
            await RelayEventAsync(host, "ready", new
            {
                workspace   = host.Workspace,
                sessionId   = host.LocalSessionId,
                workspaces,
                model       = host.ModelName,
                modelId     = host.ModelId,
                supportsImage = host.ModelSupportsImage,
                running     = busy,
                wsRoots     = true,
                pin         = true,
                models,
            });
            // The list follows straight after readiness, so the device gets both in one exchange.
            await SendHostSessionsAsync(host);
        }

        /// <summary>
        /// 推送指定工作区下的会话列表：按工作区目录与列表规则过滤，置顶会话越出列表时回填，
        /// 排序后发给该设备，并附带推送运行状态。
        /// </summary>
        private async System.Threading.Tasks.Task SendHostSessionsAsync(RemoteHost host)
        {
            try
            {
                // Both paths are normalised the same way before the prefix test, e.g. "C:\Work\"
                // becomes "C:/Work", which then matches a directory "c:/work/sub" because the
                // comparison ignores case.
                string root = host.Workspace.Replace('\\', '/').TrimEnd('/');

                // 运行中会话集合；HTTP 失败时回退上一份，避免瞬时错误误清状态。
                var running = await GetHostRunningIdsAsync(host);
                // With no previous status either, the set is empty and no session counts as
                // running in this push.
                var runningSet = running ?? (host.LastStatusIds != null
                    ? new HashSet<string>(host.LastStatusIds, StringComparer.Ordinal)
                    : new HashSet<string>(StringComparer.Ordinal));
                // Read once, so the backfill and the sort use the same pinned list.
                System.Collections.Generic.IReadOnlyList<string> pinnedIds = ConfigService.PinnedSessionIds;
                // Holds every in-workspace id from the page, including those the list rules later
                // drop, so the backfill does not fetch them again and backfilled nodes can be
                // de-duplicated against it.
                var pageIds = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                var entries = new System.Collections.Generic.List<(SessionInfo info, JsonObject json, long lastUserAt)>();
                PinnedSessionBackfill.Result backfill;

                // 100 is the page size requested for this workspace.
                using (var resp = await _http.GetAsync(_server.SessionsUrl(host.Workspace, 100)))
                {
                    // A failed fetch relays an empty list carrying the status code (e.g. "HTTP
                    // 500"), queues a retry and returns before any status push.
                    if (!resp.IsSuccessStatusCode)
                    {
                        ScheduleSessionsRetry(host);
                        await RelayEventAsync(host, "sessions", new
                        {
                            sessions = new JsonArray(),
                            current = host.LocalSessionId,
                            error = "HTTP " + (int)resp.StatusCode
                        });
                        return;
                    }
                    if (resp.IsSuccessStatusCode)
                    {
                        // A body that is not a JSON array leaves entries empty, so an empty list
                        // is sent and a retry is scheduled further down.
                        var arr = JsonNode.Parse(await resp.Content.ReadAsStringAsync()) as JsonArray;
                        if (arr != null)
                            foreach (var n in arr!)
                            {
                                // The try is per node, so one malformed entry (e.g. an id that is
                                // not a string) is skipped without losing the rest of the page.
                                try
                                {
                                    string id = n?["id"]?.GetValue<string>() ?? "";
                                    if (string.IsNullOrEmpty(id)) continue;
                                    var dir = (n?["directory"]?.GetValue<string>() ?? "").Replace('\\', '/').TrimEnd('/');
                                    // Sessions outside the workspace are left out of pageIds too,
                                    // so a pinned one among them can still be backfilled.
                                    if (!dir.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;

                                    pageIds.Add(id);
                                    long createdMs = ReadUnixMs(n?["time"]?["created"]);
                                    long updatedMs = ReadUnixMs(n?["time"]?["updated"]);
                                    string title = n?["title"]?.GetValue<string>() ?? "";
                                    string parentId = n?["parentID"]?.GetValue<string>() ?? "";
                                    // Whether the device's current session or pinned sessions
                                    // survive filtering is decided by ShouldInclude, which gets
                                    // both flags.
                                    bool isActive = string.Equals(id, host.LocalSessionId, StringComparison.Ordinal);

                                    bool pinned = ConfigService.IsSessionPinned(id);
                                    if (!RemoteSessionListRules.ShouldInclude(createdMs, updatedMs, title, pinned, isActive))
                                        continue;
                                    if (pinned)
                                        title = RemoteSessionListRules.ResolvePinnedTitle(title, ConfigService.GetSessionTitle(id));
                                    // Concierge takes precedence, then a task flag or any parentID
                                    // makes the session "task", otherwise it is "chat".
                                    string kind = ConfigService.IsConciergeSession(id) ? "concierge" : (ConfigService.IsTaskSession(id) || !string.IsNullOrEmpty(parentId) ? "task" : "chat");

                                    // 最后一条用户输入时间取 host.LastUserAt；运行中但尚无记录时用 RunningSince 兜底
                                    // （首次记为会话更新时间，没有则取当前时间）。
                                    long lastUserAt;
                                    lock (host.Gate)
                                    {
                                        if (!host.LastUserAt.TryGetValue(id, out lastUserAt))
                                            lastUserAt = 0L;
                                        // Example: a running session with no recorded user input
                                        // and updated = 5000 gets 5000 stored in RunningSince.
                                        // Later pushes reuse that value, so its position stays
                                        // stable until PushHostSessionStatusAsync prunes it once
                                        // the session stops running.
                                        if (runningSet.Contains(id) && lastUserAt <= 0L)
                                            if (!host.RunningSince.TryGetValue(id, out lastUserAt))
                                            {
                                                lastUserAt = updatedMs > 0 ? updatedMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                                                host.RunningSince[id] = lastUserAt;
                                            }
                                    }

                                    // Each tuple keeps SessionInfo for sorting, the ready-made
                                    // JSON for output, and lastUserAt for the stream flags.
                                    entries.Add((new SessionInfo
                                    {
                                        Id = id,
                                        Title = title,
                                        StartTime = createdMs,
                                        EndTime = updatedMs,
                                        IsPinned = pinned
                                    },
                                        new JsonObject
                                        {
                                            ["id"] = id, ["title"] = title,
                                            ["time"] = updatedMs > 0 ? FormatSessionTime(updatedMs) : "",
                                            ["updatedAt"] = updatedMs,
                                            ["kind"] = kind, ["pinned"] = pinned,
                                            ["lastUserAt"] = lastUserAt
                                        },
                                        lastUserAt));
                                }
                                catch { }
                            }
                    }
                }

                // 置顶会话落在 list 上下文之外则回填（公共逻辑）。
                backfill = await PinnedSessionBackfill.FetchAsync(
                    _http, pinnedIds, pageIds, pageIds, root, SessionDirOf, SetSessionDir,
                    ConfigService.ForgetSession, DebugLog, TimeSpan.FromSeconds(3));
                // Logged only when some pinned sessions were outside the page.
                if (backfill.Missing > 0) DebugLog("[remote] pinned outside page=" + backfill.Missing + " backfilled=" + backfill.Nodes.Count);
                foreach (var n in backfill.Nodes)
                    try
                    {
                        string id = n?["id"]?.GetValue<string>() ?? "";
                        // Add returns false for ids already listed, so a backfilled node never
                        // duplicates a page entry.
                        if (string.IsNullOrEmpty(id) || !pageIds.Add(id)) continue;
                        long createdMs = ReadUnixMs(n?["time"]?["created"]);
                        long updatedMs = ReadUnixMs(n?["time"]?["updated"]);
                        string parentId = n?["parentID"]?.GetValue<string>() ?? "";
                        // Backfilled sessions skip ShouldInclude, are always marked pinned and get
                        // lastUserAt 0, so they never receive a RunningSince fallback.
                        string title = RemoteSessionListRules.ResolvePinnedTitle(n?["title"]?.GetValue<string>(), ConfigService.GetSessionTitle(id));
                        string kind = ConfigService.IsConciergeSession(id) ? "concierge" : (ConfigService.IsTaskSession(id) || !string.IsNullOrEmpty(parentId) ? "task" : "chat");
                        entries.Add((new SessionInfo
                        {
                            Id = id,
                            Title = title,
                            StartTime = createdMs,
                            EndTime = updatedMs,
                            IsPinned = true
                        },
                            new JsonObject
                            {
                                ["id"] = id,
                                ["title"] = title,
                                ["time"] = updatedMs > 0 ? FormatSessionTime(updatedMs) : "",
                                ["updatedAt"] = updatedMs,
                                ["kind"] = kind,
                                ["pinned"] = true,
                                ["lastUserAt"] = 0L
                            },
                            0L));
                    }
                    catch { }

                var sessions = new JsonArray();
                // With no entries the empty array is relayed as is and the sort is skipped.
                if (entries.Count > 0)
                {
                    var byId = entries.ToDictionary(e => e.info.Id, StringComparer.Ordinal);
                    // Flags are computed once per id from lastUserAt and the running set, and the
                    // sort only looks them up.
                    var flags = entries.ToDictionary(e => e.info.Id, e => ToStreamFlags(e, runningSet), StringComparer.Ordinal);
                    foreach (var s in SessionListRules.Sort(entries.Select(e => e.info), pinnedIds, id => flags[id]))
                    {
                        // Output order comes from Sort, while each element reuses the JSON built
                        // earlier.
                        sessions.Add(byId[s.Id].json);
                    }
                }
                await RelayEventAsync(host, "sessions", new
                {
                    sessions,
                    current = host.LocalSessionId
                });
                // The status is pushed with the same running set as the list. If that set was a
                // fallback (running null), a successful fresh fetch here triggers another list
                // push so the list catches up with real state.
                if (await PushHostSessionStatusAsync(host, false, running) && running == null) ScheduleSessionsPush(host);
                // Only a non-empty list resets the retry budget, so a workspace that stays empty
                // stops retrying once the cap is reached.
                if (sessions.Count > 0) host.SessionsRetries = 0; else ScheduleSessionsRetry(host);
            }
            catch (Exception ex)
            {
                // Any other failure still answers the device with an empty list and the error
                // text, then retries.
                DebugLog("[remote] host sessions failed: " + ex.Message);
                await RelayEventAsync(host, "sessions", new
                {
                    sessions = new JsonArray(),
                    current = host.LocalSessionId,
                    error = ex.Message
                });
                ScheduleSessionsRetry(host);
            }
        }

        /// <summary>
        /// 取单会话的 directory，判断其是否属于该 host 的工作区；属于时记下会话目录。
        /// </summary>
        private async System.Threading.Tasks.Task<bool> HostSessionBelongsToWorkspaceAsync(RemoteHost host, string sessionId)
        {
            try
            {
                // The request uses a relative path, so it depends on _http having a base address.
                using var resp = await _http.GetAsync("/session/" + Uri.EscapeDataString(sessionId));
                if (!resp.IsSuccessStatusCode) return false;
                var n = JsonNode.Parse(await resp.Content.ReadAsStringAsync());
                string dir = (n?["directory"]?.GetValue<string>() ?? "").Replace('\\', '/').TrimEnd('/');
                string root = host.Workspace.Replace('\\', '/').TrimEnd('/');
                // A session outside the workspace returns false and leaves no directory recorded.
                if (!dir.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;
                // The normalised directory is recorded only for sessions that pass the workspace
                // check.
                SetSessionDir(sessionId, dir);
                return true;
            }
            catch (Exception ex) { DebugLog("[remote] check pin session failed: " + sessionId + " " + ex.Message); return false; }
        }

        /// <summary>拉取本设备所属工作区的运行中会话 ID 集合（并入排队提问与正在处理中的会话）。</summary>
        private async Task<HashSet<string>?> GetHostRunningIdsAsync(RemoteHost host)
        {
            // Null signals a failed fetch and is passed up so callers can fall back to the last
            // known set.
            var running = await _server.GetRunningSessionIdsAsync(host.Workspace);
            if (running == null) return null;
            try
            {
                // Sessions with queued questions or being drained count as running even when the
                // server reports them idle. An error while merging leaves the server's set as it
                // was.
                foreach (var id in _questionQueues.Keys.Concat(_drainingSessions).ToList())
                    if (!string.IsNullOrEmpty(id)) running.Add(id);
            }
            catch { }
            return running;
        }

        /// <summary>
        /// 直接推送当前运行状态（sessions.status）。
        /// onlyIfChanged 为真时先与上次结果集合比对，无变化则跳过推送（由定时器调用）；
        /// 为假时强制推送（会话列表推送时调用）。
        /// </summary>
        private async Task<bool> PushHostSessionStatusAsync(RemoteHost host, bool onlyIfChanged = false, HashSet<string>? running = null)
        {
            // Fetches only when the caller did not pass a set, so a list push and its status push
            // share one result.
            running ??= await GetHostRunningIdsAsync(host);
            if (running == null) return false;
            lock (host.Gate)
            {
                // The first poll after starting, or after LastStatusIds is cleared, always pushes
                // because there is nothing to compare with.
                if (onlyIfChanged && host.LastStatusIds != null && host.LastStatusIds.SetEquals(running)) return false;
                host.LastStatusIds = running;
                // Timestamps of sessions that stopped running are dropped, so a later run starts
                // with a fresh fallback time.
                foreach (var id in host.RunningSince.Keys.ToList()) if (!running.Contains(id)) host.RunningSince.Remove(id);
            }
            // Relayed after the lock is released, with the set flattened to an id array.
            await RelayEventAsync(host, "sessions.status", new { ids = running.ToArray() });
            return true;
        }

        /// <summary>
        /// 为该设备的 host 启动一个独立的定时器：每 3 秒查询运行状态，
        /// 有变化时只向这台设备推送 sessions.status 并刷新会话列表。
        /// </summary>
        private void StartHostStatusWatch(RemoteHost host)
        {
            lock (host.Gate)
            {
                // Starting twice is a no-op while a timer exists.
                if (host.StatusTimer != null) return;
                host.StatusTimer = new System.Threading.Timer(async _ =>
                {
                    // A tick for a host that has been removed stops its own timer.
                    if (!_remoteHosts.ContainsKey(host.Sid)) { StopHostStatusWatch(host); return; }
                    // Ticks fire every 3 s even while an async poll is still awaiting, so this
                    // flag skips a tick rather than letting two polls overlap.
                    if (System.Threading.Interlocked.Exchange(ref host.StatusPolling, 1) == 1) return;
                    try
                    {
                        // A changed status also refreshes the list through the 400 ms debounce.
                        if (await PushHostSessionStatusAsync(host, onlyIfChanged: true)) ScheduleSessionsPush(host);
                    }
                    catch (Exception ex) { DebugLog("[remote] host status poll failed: " + ex.Message); }
                    finally { System.Threading.Interlocked.Exchange(ref host.StatusPolling, 0); }
                }, null, 3000, 3000);
            }
        }
        /// <summary>
        /// 停止定时器，释放资源，并清空 LastStatusIds。
        /// </summary>
        private void StopHostStatusWatch(RemoteHost host)
        {
            lock (host.Gate)
            {
                // Errors from disposing are ignored, so the fields below are always reset.
                try { host.StatusTimer?.Dispose(); } catch { }
                host.StatusTimer = null;
                // Clearing the last set makes the first poll after a restart push unconditionally.
                host.LastStatusIds = null;
            }
        }

        // 会话拉取失败或为空时，间隔 2 秒重试，次数有上限；设备断开后不再重试。
        private void ScheduleSessionsRetry(RemoteHost host)
        {
            // The cap is MaxSessionsRetries. The counter resets only when a non-empty list is
            // sent.
            if (host.SessionsRetries >= MaxSessionsRetries) return;
            host.SessionsRetries++;
            int delay = 2000;
            _ = Task.Run(async () =>
            {
                try { await Task.Delay(delay); } catch { }
                // A host that has disconnected ends the retry chain.
                if (!_remoteHosts.ContainsKey(host.Sid)) return;
                await SendHostSessionsAsync(host);
            });
        }

        // 读取 time.created/time.updated 的毫秒值；兼容秒级与毫秒级的数值或字符串
        private static long ReadUnixMs(JsonNode? node)
        {
            try
            {
                if (node == null) return 0;
                double v;
                var kind = node.GetValueKind();
                if (kind == System.Text.Json.JsonValueKind.Number) { v = node.AsValue().TryGetValue<double>(out var d) ? d : 0; }
                else if (kind == System.Text.Json.JsonValueKind.String) { v = double.TryParse(node.GetValue<string>(), out var d) ? d : 0; }
                else return 0;
                // Missing, non-numeric, zero or negative values all become 0, which callers treat
                // as no time.
                if (v <= 0) return 0;
                // 自动识别单位：< 1e11 为秒级；< 1e14 为毫秒级；更大的视作微秒级折算
                if (v < 1e11) return (long)(v * 1000);
                if (v < 1e14) return (long)v;
                return (long)(v / 1000);
            }
            catch { return 0; }
        }

        // 本地化的简洁时间标签（毫秒级 Unix 时间戳 -> 「MM-dd HH:mm」）
        private static string FormatSessionTime(long ms)
        {
            try
            {
                // Values outside the supported range throw here and produce an empty label.
                var dto = DateTimeOffset.FromUnixTimeMilliseconds(ms);
                var local = dto.LocalDateTime;
                // Uses the machine's local time zone and omits the year.
                return local.ToString("MM-dd HH:mm");
            }
            catch { return ""; }
        }

        /// <summary>短间隔轮询 GET /message 登记 user 消息 id，直到出现本次提交的新 user 消息为止。</summary>
        private async System.Threading.Tasks.Task MarkUserMessagesAsync(RemoteHost host)
        {
            try
            {
                // 最多 12 次，首次等待 120ms，之后每次 130ms
                for (int i = 0; i < 12; i++)
                {
                    // Twelve attempts span about 120 + 11 × 130 = 1550 ms before giving up without
                    // an error.
                    await System.Threading.Tasks.Task.Delay(i == 0 ? 120 : 130);
                    // Stops at the first pass that finds a newly submitted user message.
                    if (await MarkUserMessagesOnceAsync(host)) break;
                }
            }
            catch (Exception ex) { DebugLog("[remote] mark user messages failed: " + ex.Message); }
        }

        /// <summary>拉一次 GET /message，把其中 role=user 的 info.id 与 part.id 登记进对应 host 的 UserMsgIds / UserPartIds。</summary>
        private async System.Threading.Tasks.Task<bool> MarkUserMessagesOnceAsync(RemoteHost host)
        {
            // Always reads the messages of the device's current local session.
            using var resp = await _http.GetAsync("/session/" + Uri.EscapeDataString(host.LocalSessionId) + "/message");
            if (!resp.IsSuccessStatusCode) return false;
            var arr = JsonNode.Parse(await resp.Content.ReadAsStringAsync()) as JsonArray;
            if (arr == null) return false;
            bool shouldRelease = false;
            lock (host.Gate)
            {
                // 全部 user 消息都登记；只有新登记且创建于 PromptSentAtMs 前 3 秒之后的消息才返回 true。
                foreach (var n in arr)
                {
                    if ((n?["info"]?["role"]?.GetValue<string>() ?? "") != "user") continue;
                    string id = n?["info"]?["id"]?.GetValue<string>() ?? "";
                    if (!string.IsNullOrEmpty(id))
                    {
                        long created = n?["info"]?["time"]?["created"]?.GetValue<long>() ?? 0;
                        // Add is false for ids seen before, so only a new message can release.
                        // Example: PromptSentAtMs 10000 accepts created 7500 (≥ 7000) but not
                        // 6900, and created 0 never releases. A non-integer created value throws
                        // and ends the polling loop through the caller's catch.
                        if (host.UserMsgIds.Add(id) && created > 0 && created >= host.PromptSentAtMs - 3000) shouldRelease = true;
                        if (n?["parts"] is JsonArray parts)
                            foreach (var part in parts)
                            {
                                var pid = part?["id"]?.GetValue<string>() ?? "";
                                // Every user part id is recorded and removed from PendingByPart,
                                // even for messages that do not trigger release.
                                if (!string.IsNullOrEmpty(pid)) { host.UserPartIds.Add(pid); host.PendingByPart.Remove(pid); }
                            }
                    }
                }
            }
            // False when no new, recent user message was seen, so the caller polls again.
            return shouldRelease;
        }

        /// <summary>释放该设备 host 当前 HoldBuffer 中的事件（按顺序经 OnRemoteHostSse 回放）。</summary>
        private void ReleaseHold(RemoteHost host)
        {
            List<(string type, JsonNode data)> replay;
            // Holding is cleared and the buffer is copied and emptied in one locked step. The
            // events are then replayed in their original order outside the lock.
            lock (host.Gate) { host.Holding = false; replay = host.HoldBuffer.ToList(); host.HoldBuffer.Clear(); }
            foreach (var (type, data) in replay) OnRemoteHostSse(host, new SseEventArgs { EventType = type, Data = data });
        }
    }
}
