/*
 * Injects client-side notices into chat sessions and keeps model access keys current. A dispatched
 * task's status is fetched, turned into a directive by the planner, appended as a persona event,
 * and marked reported in the dispatch store so each status is posted only once. If the target
 * session is busy, the directive waits in a per-session queue that is drained one item at a time.
 * Update and post-upgrade notices fetch a changelog range, cut it to a size-capped digest and post
 * it as a prompt. A background loop reloads model configs near key expiry or after a pull
 * interval, otherwise probes the current key, and restarts the server when the fetched fingerprint
 * differs from the applied one.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Views;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Exits early when there is no token service, the id is unknown, or the stored entry
        /// already holds a terminal status, so finished tasks are never queried again. A failed
        /// status call is logged and swallowed, so a caller looping over many tasks keeps going.
        /// </summary>
        private async Task ReportDispatchedTaskAsync(string taskId)
        {
            if (_tokenService == null || string.IsNullOrWhiteSpace(taskId)) return;
            var dispatches = ChatDispatchStore.LoadAll();
            if (!dispatches.TryGetValue(taskId, out var entry) || entry == null) return;
            if (ChatDispatchPlanner.IsTerminalStatus(entry.ReportedStatus)) return;

            ChatDispatchStatus status;
            try
            {
                var api = new WorkerApiService(_tokenService, SiteUrl);
                status = await api.GetChatDispatchStatusAsync(taskId);
            }
            catch (Exception ex)
            {
                DebugLog("[dispatch] status failed: " + ex.Message);
                return;
            }

            // ShouldReport compares the last reported status with the fetched one, so an unchanged
            // status posts nothing.
            if (!ChatDispatchPlanner.ShouldReport(entry.ReportedStatus, status.Status)) return;

            var directive = ChatDispatchPlanner.BuildResultDirective(entry, status, SiteUrl);
            if (directive == null) return;
            // MarkReported runs only when the append returned true; a failed append leaves the
            // entry unreported, and a later reconcile pass tries it again.
            if (await AppendMessageEventAsync(MsgKindTaskDispatch, PersonaTitle(MsgKindTaskDispatch), directive))
                ChatDispatchStore.MarkReported(taskId, status.Status);
        }

        /// <summary>Append a client-injected (persona) event directly to a session's chat,
        /// or queue it to be flushed once the session finishes the current reply.</summary>
        private async Task<bool> AppendToSessionAsync(string sessionId, string dirHint, string directive)
        {
            // Returns false with no side effects for a missing id or blank text. A true result
            // means either sent or queued, so a queued directive already counts as success.
            if (string.IsNullOrEmpty(sessionId) || string.IsNullOrWhiteSpace(directive)) return false;
            // Directory fallback order is the session's known directory, then the caller's hint,
            // then the current workspace; a session with neither ends up using _workspacePath.
            var dir = SessionDirOf(sessionId);
            if (string.IsNullOrEmpty(dir)) dir = dirHint ?? "";
            if (string.IsNullOrEmpty(dir)) dir = _workspacePath;

            // If that session is busy (actively streaming or awaiting approval), defer
            // the prompt — sending one ourselves would race the worker or hit its
            // already-replying guard. It's flushed when the session goes idle.
            var owner = StreamsFor(sessionId);
            if (owner.Streaming || owner.PendingAsks.Count > 0)
            {
                // The lock is shared with DrainTaskReportsAsync, which removes from the same
                // dictionary. Each session's list keeps arrival order, and identical directives
                // are not merged.
                lock (_pendingTaskReports)
                {
                    if (!_pendingTaskReports.TryGetValue(sessionId, out var queue))
                        _pendingTaskReports[sessionId] = queue = new List<string>();
                    queue.Add(directive);
                }
                return true;
            }
            try
            {
                // The event stream for the directory is awaited before the prompt is sent. The
                // session list refresh afterwards is started without being awaited.
                MarkSessionRunning(sessionId, "build", directive);
                await EnsureSseForAsync(dir);
                // The prompt is a single text part sent under the "build" agent.
                await _server.SendPromptAsync(sessionId,
                    new object[] { new { type = "text", text = directive } }, "build", null, null);
                LoadSessionsAsync();
                return true;
            }
            catch (Exception ex)
            {
                DebugLog("[dispatch] append result failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Takes only the first queued directive per call, so each call delivers at most one
        /// report. If the session is busy again, AppendToSessionAsync re-queues it at the tail,
        /// behind any later directives.
        /// </summary>
        private async Task DrainTaskReportsAsync(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId)) return;
            string directive = null;
            lock (_pendingTaskReports)
            {
                if (_pendingTaskReports.TryGetValue(sessionId, out var q) && q.Count > 0)
                {
                    directive = q[0];
                    q.RemoveAt(0);
                    // Empty lists are removed, so the dictionary only holds sessions with pending
                    // reports.
                    if (q.Count == 0) _pendingTaskReports.Remove(sessionId);
                }
            }
            if (directive == null) return;
            string dirHint = null;
            // The hint comes from the first store entry whose SessionId matches. A store read
            // failure leaves it null, so AppendToSessionAsync falls back to other directories.
            try { dirHint = ChatDispatchStore.LoadAll().Values.FirstOrDefault(e => e.SessionId == sessionId)?.SessionDir; }
            catch { }
            await AppendToSessionAsync(sessionId, dirHint, directive);
        }

        /// <summary>After login, report any dispatched task whose result was already
        /// posted before this run.</summary>
        public async Task ReconcileChatDispatchesAsync()
        {
            if (_tokenService == null) return;
            // A fixed 3-second wait runs before the store is read.
            try { await Task.Delay(TimeSpan.FromSeconds(3)); } catch { }
            // Iterates over a list copy of the store values while ReportDispatchedTaskAsync
            // updates the store. Each task's errors are swallowed separately, so one failure does
            // not stop the rest.
            foreach (var e in ChatDispatchStore.LoadAll().Values.ToList())
            {
                if (ChatDispatchPlanner.IsTerminalStatus(e.ReportedStatus)) continue;
                try { await ReportDispatchedTaskAsync(e.TaskId); } catch { }
            }
        }
        public async Task BeginClientUpdateSessionAsync(string latest)
        {
            // Always remember the version; only surface it in chat once the app is ready.
            if (!string.IsNullOrEmpty(latest)) _updateLatestVersion = latest;
            // The version is kept even before the app is ready; the chat notice is posted only
            // once IsReady is true.
            if (!IsReady) return;

            // Deliver an update notice into the chat history as a client-injected event
            // so the agent can relay it to the user.
            var current = ClientUpdateService.CurrentVersionText;
            var digest = "";
            var lastRun = ConfigService.LastRunVersion;
            // A digest is fetched only with a token service, a recorded last-run version, and a
            // latest version newer than it. Any fetch error leaves the digest empty, and the short
            // notice is used instead.
            if (_tokenService != null && !string.IsNullOrEmpty(lastRun)
                && ClientUpdateService.IsNewer(latest, lastRun))
            {
                try
                {
                    var range = await new ClientChangelogApiService(_tokenService, SiteUrl).GetRangeAsync(lastRun, latest, ChangelogReleaseLimit);
                    digest = BuildChangelogDigest(range);
                }
                catch { }
            }
            // The short variant just announces the version. The long one embeds the digest and
            // asks for a few highlights. Both tell the agent not to ask about upgrading or call
            // the upgrade tool.
            var directivePrompt = string.IsNullOrEmpty(digest)
                ? $"【系统提示】检测到 Clerk 客户端新版本 {latest}（当前 {current}）。请用一两句话向用户展示此消息即可；不要询问是否升级，客户端会单独显示升级确认卡片；不要调用 client_upgrade。"
                : $"【系统提示】检测到 Clerk 客户端新版本 {latest}（当前 {current}）。\n本次更新内容（来自客户端更新日志）：\n\n{digest}\n\n请用两三句话向用户总结这些新功能（挑最重要的 3-5 条，不要逐条照抄更新日志）；不要询问是否升级，客户端会单独显示升级确认卡片；不要调用 client_upgrade。";

            var replied = await AppendMessageEventAsync(MsgKindClientUpdate, PersonaTitle(MsgKindClientUpdate), directivePrompt);
            // The client shows its own upgrade confirmation card.
            _pendingUpdateVersion = latest;
            if (replied) TryShowPendingClientUpdateQuestionAsync();
        }

        /// <summary>One-time post-upgrade session message: picks up a pending changelog
        /// range and asks the agent to summarise it for the user.</summary>
        private async Task RunUpgradeDigestAsync()
        {
            // The flag is set before any await, so the method runs once per instance even when it
            // later returns early or throws.
            if (_upgradeDigestChecked) return;
            _upgradeDigestChecked = true;

            var current = ClientUpdateService.CurrentVersionText;
            var prev = ConfigService.LastRunVersion;
            var from = ConfigService.PendingChangelogFrom;
            // If no pending range was recorded, rebuild it from the last version
            // this install actually ran.
            if (string.IsNullOrEmpty(from) && ClientUpdateService.IsNewer(current, prev))
            {
                from = prev;
                ConfigService.SavePendingChangelogFrom(from);
            }
            // Persist this run's version for the next upgrade diff.
            if (!string.IsNullOrEmpty(current) && !string.Equals(prev, current, StringComparison.Ordinal))
                ConfigService.SaveLastRunVersion(current);

            if (string.IsNullOrEmpty(from) || _tokenService == null) return;

            try { await Task.Delay(2000); } catch { }
            var changelog = new ClientChangelogApiService(_tokenService, SiteUrl);
            // Exceptions from the range fetch are not caught here, so the pending marker survives
            // and the next run retries.
            var releases = await changelog.GetRangeAsync(from, current, ChangelogReleaseLimit);
            if (releases.Count == 0)
            {
                DebugLog("[Upgrade] no changelog entries for " + from + " -> " + current);
                // An empty range clears the pending marker for good, so it is not retried.
                ConfigService.SavePendingChangelogFrom("");
                return;
            }
            var digest = BuildChangelogDigest(releases);
            // The digest can be empty even with releases when the first release's block alone
            // exceeds the 6000-character cap.
            if (string.IsNullOrEmpty(digest))
            {
                DebugLog("[Upgrade] changelog digest empty after truncation");
                ConfigService.SavePendingChangelogFrom("");
                return;
            }

            var auto = ConfigService.AutoUpgrade;
            var kindText = "【系统提示】Clerk 客户端已从 v" + from + " 升级到 v" + current + "。" + (auto ? "本次为自动升级（后台下载并重启完成）。" : "客户端已完成升级。") + "\n以下是这段时间的更新日志（仅客户端功能更新）：\n\n" + digest + "\n\n请用简洁中文向用户总结这次升级带来的新功能：挑 3-6 条最重要的，用短句说明对用户有什么好处；不要逐条照抄更新日志，不要罗列版本号；不要调用任何工具，不要询问是否升级。最后用一句话说明「更多细节可查看客户端更新日志」。";

            var posted = await AppendMessageEventAsync(MsgKindClientUpdate, PersonaTitle(MsgKindClientUpdate), kindText);
            if (!posted) return;
            // Cleared only after a successful post, so a failed post is retried on the next run.
            ConfigService.SavePendingChangelogFrom("");
            App.ShowUpgradedBalloon(current, auto);
            DebugLog("[Upgrade] changelog digest posted: " + from + " -> " + current + " (" + releases.Count + " releases)");
        }
        /// <summary>
        /// Each release is built as a whole block and appended only if the running total stays
        /// within 6000 characters. It stops at the first block that does not fit, so later, smaller
        /// blocks are not tried. Example: blocks of 2500, 3000 and 800 give 5500, then 6300, so the
        /// third is dropped. Blank details are skipped; item text is not checked.
        /// </summary>
        private static string BuildChangelogDigest(IReadOnlyList<ClientChangelogRelease> releases)
        {
            const int MaxChars = 6000;
            var sb = new StringBuilder();
            foreach (var r in releases)
            {
                var block = new StringBuilder();
                block.AppendLine("### v" + r.Version + "（" + r.Date + "）");
                if (!string.IsNullOrWhiteSpace(r.Theme)) block.AppendLine("主题：" + r.Theme);
                foreach (var d in r.Items)
                {
                    block.AppendLine("- " + d.Text);
                    foreach (var detail in d.Details)
                    {
                        if (!string.IsNullOrWhiteSpace(detail)) block.AppendLine("  - " + detail);
                    }
                }
                if (sb.Length + block.Length > MaxChars) break;
                sb.Append(block);
            }
            // TrimEnd drops the trailing line break left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>Loads the user's LLM configurations and applies them.
        /// Reports whether the configs were rotated.</summary>
        private async Task<LlmConfigLoadResult> LoadLlmConfigsAsync()
        {
            try
            {
                if (_tokenService == null) return LlmConfigLoadResult.Failed;

                var fetch = await new ManagementApiService(_tokenService, SiteUrl).GetLlmConfigsAsync();
                _llmBlockedReasons = fetch.BlockedReasons;
                // Blocked only when no items came back and at least one reason did. Partial
                // blocking still loads the remaining items, and the reasons are kept for the
                // notice.
                _llmBlockedAll = fetch.Items.Count == 0 && fetch.BlockedReasons.Count > 0;
                if (_llmBlockedAll)
                {
                    DebugLog("[LlmQuota] all providers blocked: " + string.Join(" | ", fetch.BlockedReasons));
                    return LlmConfigLoadResult.Blocked;
                }

                var items = fetch.Items;
                if (items.Count == 0) return LlmConfigLoadResult.Failed;

                var fingerprint = FingerprintLlmConfigs(items);
                // A change counts as rotation only after an earlier fingerprint exists. The first
                // successful load returns Loaded, and a later key change returns Rotated.
                var rotated = !string.IsNullOrEmpty(_llmConfigFingerprint)
                              && fingerprint != _llmConfigFingerprint;
                _llmConfigFingerprint = fingerprint;
                _llmLastFetchedConfigs = items;
                _lastLlmConfigPullUtc = DateTime.UtcNow;
                // The earliest expiry among items that carry one. The MaxValue placeholder for
                // "none" becomes null, so the watcher falls back to its 60-second delay.
                _llmKeyExpiresAtUtc = items.Where(c => c.ExpiresAtUtc.HasValue)
                    .Select(c => c.ExpiresAtUtc.Value)
                    .DefaultIfEmpty(DateTime.MaxValue)
                    .Min();
                if (_llmKeyExpiresAtUtc == DateTime.MaxValue) _llmKeyExpiresAtUtc = null;
                ConfigService.ApplyRemoteConfigs(items);
                return rotated ? LlmConfigLoadResult.Rotated : LlmConfigLoadResult.Unchanged;
            }
            catch (Exception ex)
            {
                DebugLog("Load LLM configs failed: " + ex.Message);
                return LlmConfigLoadResult.Failed;
            }
        }

        private string BuildLlmBlockedText()
        {
            // Blank reasons are dropped and the rest bulleted; duplicates are removed after
            // prefixing, which is the same as removing them before.
            var reasons = string.Join("\n", _llmBlockedReasons
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(r => "· " + r)
                .Distinct());
            return "模型额度不足，已暂停使用：\n" + reasons;
        }

        private async Task ShowLlmBlockedNoticeAsync(bool force = false)
        {
            if (!_llmBlockedAll) return;
            var text = BuildLlmBlockedText();
            // The same text is shown only once unless force is set. _llmBlockedNoticeShown is not
            // reset here, so a repeat needs force or different reasons.
            if (!force && text == _llmBlockedNoticeShown) return;
            _llmBlockedNoticeShown = text;

            NotifyToast("模型额度不足，已暂停使用", type: "error");
            try
            {
                if (_window != null)
                    await _window.RunScriptAsync($"addMsg('error',{JsStr(text)})");
            }
            catch { }
        }

        /// <summary>
        /// Sorting by provider id with ordinal order makes the result independent of server order;
        /// e.g. b=k2 and a=k1 give "a=k1;b=k2". Any key or provider change alters it.
        /// </summary>
        private static string FingerprintLlmConfigs(List<LlmConfigItem> configs)
        {
            var keys = configs
                .OrderBy(c => c.ProviderId, StringComparer.Ordinal)
                .Select(c => c.ProviderId + "=" + c.ApiKey);
            return string.Join(";", keys);
        }

        private async Task LoadMcpServersAsync()
        {
            try
            {
                if (_tokenService == null) return;
                var servers = await new ManagementApiService(_tokenService, SiteUrl).GetMcpServersAsync();
                // A null result leaves current settings untouched, while an empty list is applied
                // as-is.
                if (servers == null) return;
                ConfigService.SetMcpServers(servers);
                DebugLog($"MCP servers synced: {servers.Count}");
            }
            catch (Exception ex)
            {
                DebugLog("Load MCP servers failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The started flag is never cleared here, so later calls do nothing. The loop runs on the
        /// thread pool: it waits, then ticks. Cancellation ends the wait and breaks the loop; tick
        /// errors are logged and the loop continues.
        /// </summary>
        private void StartLlmKeyWatcher()
        {
            if (_llmKeyWatcherStarted) return;
            _llmKeyWatcherStarted = true;
            try { _llmKeyCts?.Cancel(); } catch { }
            _llmKeyCts = new CancellationTokenSource();
            var ct = _llmKeyCts.Token;
            _ = Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    try { await Task.Delay(NextLlmKeyCheckDelay(), ct); }
                    catch { break; }

                    try { await LlmKeyWatchTickAsync(); }
                    catch (Exception ex)
                    {
                        DebugLog("RefreshLlmKey failed: " + ex.Message);
                    }
                }
            });
        }

        private async Task LlmKeyWatchTickAsync()
        {
            // A near expiry or an elapsed pull interval triggers a full refresh and skips the
            // probe. Otherwise a probe runs at most once per LlmProbeInterval, and a failed probe
            // also triggers a refresh.
            if (!_isReady || _tokenService == null) return;

            var nearExpiry = _llmKeyExpiresAtUtc.HasValue
                && (_llmKeyExpiresAtUtc.Value - DateTime.UtcNow) <= KeyRefreshLead;
            var needPull = (DateTime.UtcNow - _lastLlmConfigPullUtc) >= LlmConfigPullInterval;
            if (nearExpiry || needPull)
            {
                await RefreshLlmKeyIfRotatedAsync();
                return;
            }

            if ((DateTime.UtcNow - _lastLlmKeyProbeUtc) < LlmProbeInterval) return;
            // The timestamp is set before probing, so a slow or failing probe still counts toward
            // the interval.
            _lastLlmKeyProbeUtc = DateTime.UtcNow;

            if (await ProbeCurrentLlmKeyAsync()) return;

            DebugLog("[LlmKey] probe detected invalid key, refreshing in background");
            await RefreshLlmKeyIfRotatedAsync();
        }

        private async Task<bool> ProbeCurrentLlmKeyAsync()
        {
            // Prefers the applied configs and falls back to the last fetched ones. The first
            // config with both a key and a base URL is probed; with none, the key is treated as
            // valid.
            var cfgs = (_llmAppliedConfigs != null && _llmAppliedConfigs.Count > 0)
                ? _llmAppliedConfigs
                : _llmLastFetchedConfigs;
            var probe = cfgs?.FirstOrDefault(c => !string.IsNullOrEmpty(c.ApiKey) && !string.IsNullOrEmpty(c.BaseUrl));
            if (probe == null) return true;

            try
            {
                // Trailing slashes are trimmed so a base ending in "/v1/" becomes ".../v1/models".
                // Only 401 and 403 count as invalid; other statuses and network errors count as
                // valid, so transient failures do not force a refresh.
                var url = probe.BaseUrl.TrimEnd('/') + "/models";
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", probe.ApiKey);
                using var resp = await LlmProbeHttp.SendAsync(req);
                if (resp.StatusCode == HttpStatusCode.Unauthorized
                    || resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    DebugLog($"[LlmKey] probe unauthorized ({(int)resp.StatusCode})");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                DebugLog("[LlmKey] probe error (ignored): " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Waits until the refresh lead before expiry, capped at 60 seconds. With no expiry it
        /// waits 60 seconds. With the lead point 25 seconds away it waits 25; if that point has
        /// passed it waits 5.
        /// </summary>
        private TimeSpan NextLlmKeyCheckDelay()
        {
            const int maxSeconds = 60;
            if (_llmKeyExpiresAtUtc is not DateTime expiresAt) return TimeSpan.FromSeconds(maxSeconds);
            var until = expiresAt - DateTime.UtcNow - KeyRefreshLead;
            if (until <= TimeSpan.Zero) return TimeSpan.FromSeconds(5);
            return until < TimeSpan.FromSeconds(maxSeconds) ? until : TimeSpan.FromSeconds(maxSeconds);
        }

        private async Task RefreshLlmKeyIfRotatedAsync()
        {
            if (!_isReady || _tokenService == null) return;
            var load = await LoadLlmConfigsAsync();
            if (load == LlmConfigLoadResult.Blocked)
            {
                await ShowLlmBlockedNoticeAsync();
                return;
            }
            // Comparing with the applied fingerprint also catches a rotation deferred earlier
            // while busy. In that case _llmConfigFingerprint was already updated but never
            // applied, so a later refresh still restarts, even after a failed load.
            var keyRotated = _llmConfigFingerprint != _llmAppliedFingerprint;
            if (load != LlmConfigLoadResult.Rotated && !keyRotated) return;

            // While a reply or worker session is active, nothing is restarted; a later refresh
            // picks the change up through the fingerprint comparison.
            if (_isProcessing || (_worker?.HasActiveSession ?? false))
            {
                DebugLog("[LlmKey] relay key rotated but busy, defer server reload");
                return;
            }

            await RestartServerForLlmKeyAsync(notify: false);
        }

        private async Task ReconcileConciergeSessionsAsync()
        {
            try
            {
                if (_tokenService == null || _server == null || !_server.IsRunning)
                    return;

                var ids = await new AgentSessionApiService(_tokenService, SiteUrl)
                    .GetConciergeSessionIdsAsync();
                // A null result leaves the stored list untouched. An empty list is still saved
                // before returning.
                if (ids == null) return;

                ConfigService.SetServerConciergeSessions(ids);
                if (ids.Count == 0) return;

                // Sessions are changed on the UI dispatcher. Sessions are only promoted to
                // concierge, never demoted, and the UI is pushed only when something changed.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    bool any = false;
                    foreach (var s in Sessions)
                    {
                        if (!s.IsConcierge && ConfigService.IsConciergeSession(s.Id))
                        {
                            s.IsConcierge = true;
                            any = true;
                        }
                    }
                    if (any) PushUiState();
                });
            }
            catch (Exception ex)
            {
                DebugLog("reconcile concierge sessions failed: " + ex.Message);
            }
        }

        private static DateTime? ParseTs(JsonNode node) => SessionSyncTimes.ParseUtc(node);

        /// <summary>Tears down the background task worker for this login. Idempotent.</summary>
        private void StopWorker()
        {
            // Disposal errors are ignored, and nulling the field makes repeated calls no-ops.
            try { _worker?.Dispose(); } catch { }
            _worker = null;
        }

        // ── Startup steps (async) ──
        private async Task ShowStepsAsync(IReadOnlyList<(string label, string detail)> steps)
        {
            if (_window == null || !_window.PageReady) return;
            // A null detail becomes an empty string. The serialized array is embedded directly as
            // a script literal, and the page call runs only if showSteps exists.
            var json = JsonSerializer.Serialize(
                steps.Select(s => new { label = s.label, detail = s.detail ?? "" }).ToArray());
            await _window.RunScriptAsync($"window.clerk && window.clerk.showSteps && window.clerk.showSteps({json})");
        }

        /// <summary>
        /// Created lazily once. Its callback forwards each step's state to MarkStepAsync, which
        /// updates the page.
        /// </summary>
        private StartupStepRunner StepRunner =>
            _stepRunner ??= new StartupStepRunner(
                (index, state, detail) => MarkStepAsync(index, state, detail),
                logTag: "Start",
                log: DebugLog);

        private Task RunStartupStepAsync(int index, Func<Task> work) =>
            StepRunner.RunAsync(index, work);

        /// <summary>
        /// Readiness is passed as a lambda, so _isReady is read when the runner checks it, not when
        /// the step is queued.
        /// </summary>
        private Task RunGatedStartupStepAsync(int index, Task gate, Func<Task> work) =>
            StepRunner.RunGatedAsync(index, gate, () => _isReady, work);

        private async Task MarkStepAsync(int index, string state, string detail = null)
        {
            if (_window == null || !_window.PageReady) return;
            // A null detail is passed as a script null, not an empty string.
            var detailArg = detail == null ? "null" : JsStr(detail);
            try
            {
                await _window.RunScriptAsync(
                    $"window.clerk && window.clerk.setStep && window.clerk.setStep({index}, '{state}', {detailArg})");
            }
            catch { }
        }

        /// <summary>
        /// Polls every 100 ms until the page is ready, the window is gone, or the timeout passes.
        /// It returns silently on timeout, so callers recheck PageReady, as ShowStepsAsync and
        /// MarkStepAsync do.
        /// </summary>
        private async Task WaitForPageReadyAsync(int timeoutMs = 10000)
        {
            var sw = Stopwatch.StartNew();
            while (_window != null && !_window.PageReady && sw.ElapsedMilliseconds < timeoutMs)
                await Task.Delay(100);
        }

        /// <summary>
        /// Polls every 200 ms for up to 20 seconds and returns nothing either way, so callers
        /// cannot tell a timeout from success.
        /// </summary>
        private async Task WaitForModelsAsync(int timeoutMs = 20000)
        {
            var sw = Stopwatch.StartNew();
            while (!_modelsLoaded && sw.ElapsedMilliseconds < timeoutMs)
                await Task.Delay(200);
        }

        /// <summary>
        /// The URL carries the current limit, so each reload fetches the whole list up to that
        /// size.
        /// </summary>
        private string SessionsUrl() => _server.SessionsUrl(_workspacePath, _sessionListLimit);
        public void RequestMoreSessions()
        {
            if (!_sessionsHasMore) return;
            // Each request raises the limit by 100 (e.g. 100 to 200) and reloads without awaiting.
            // It does nothing once the server reports no more sessions.
            _sessionListLimit += 100;
            LoadSessionsAsync();
        }
    }
}
