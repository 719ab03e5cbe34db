/*
 * Coordinates two client-side flows on one partial view model, plus two small helpers for choosing
 * a chat model and checking upload file types. In the first flow, a workplace-messenger bind
 * request becomes either a question card in the local inbox conversation or a tray balloon whose
 * click opens the assistant and tries the card again; the user's answer is sent to the binding
 * API. In the second flow, resume candidates are collected from the interrupted-session ledger and
 * from upgrade intents, and each one is classified against the local server. Candidates are then
 * resumed silently, offered in a page prompt, or retired from the ledger. The page prompt and
 * ResolveResumeSessions share the _resumePromptTcs field: the first waits on it and the second
 * completes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Views;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        // ---- 企业微信远程绑定（服务端确认 / 本地提示） ----
        /// <summary>显示「绑定申请」确认卡片。优先插入当前收信者的消息空间时间线，
        /// 仅在【正在查看消息空间且无活跃 IM 会话】时成立；否则弹出托盘气泡，
        /// 点击后打开助理并展示卡片。</summary>
        public async Task ShowWecomBindCardAsync(Guid bindingId, string wecomUserid)
        {
            try
            {
                // Enrich with device + time before asking.
                string machine = Environment.MachineName;
                // This is the fallback time if the API gives no usable creation time. The same
                // format string is used for the API's time so the card always shows one layout.
                string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // A null API means no server details are fetched, and the card still shows the
                // local machine name and current time.
                var api = EnsureWeComApi();
                if (api != null)
                {
                    var info = await api.GetMineAsync();
                    if (info != null)
                    {
                        machine = string.IsNullOrWhiteSpace(info.MachineName) ? machine : info.MachineName;
                        // A UTC creation time is converted to local time. Local or Unspecified
                        // values are shown as they are, and a default value keeps the fallback
                        // time.
                        if (info.CreationTime != default)
                            time = (info.CreationTime.Kind == DateTimeKind.Utc ? info.CreationTime.ToLocalTime() : info.CreationTime).ToString("yyyy-MM-dd HH:mm:ss");
                    }
                }

                // Local card in the local inbox conversation; answers go through
                // ConfirmWecomBindAsync/RejectWecomBindAsync with the same bindingId.
                var inboxId = ConfigService.GetMessageSession(MsgKindClientUpdate);
                // The card is inserted only when all of these hold: a window exists, the message
                // space is showing, no IM conversation is active, and the current session is the
                // stored client-update inbox. If any of them fails, the balloon path below is
                // used.
                if (_window != null && _messageSpace
                    && string.IsNullOrEmpty(_imActiveConversationId)
                    && !string.IsNullOrEmpty(inboxId) && inboxId == _sessionId)
                {
                    // The card id comes from the binding id in "N" format (32 hex digits, no
                    // hyphens), so repeated calls for one request produce the same card id.
                    var cardId = "local:wecom-bind:" + bindingId.ToString("N");
                    var question = "收到企业微信绑定申请：\n"
                        + "账号：" + (string.IsNullOrWhiteSpace(wecomUserid) ? "—" : wecomUserid) + "\n"
                        + "时间：" + time + "\n"
                        + "目标机器：" + (string.IsNullOrWhiteSpace(machine) ? "本机" : machine) + "\n"
                        + "是否同意绑定？";
                    // The answer callback runs later, when the user picks an option. Its result is
                    // shown through Notify and is not returned to this method.
                    await ShowLocalQuestionAsync(cardId, question, new[] { "同意绑定", "拒绝" }, async (answer) =>
                    {
                        // The answer must exactly match the approve label, compared ordinally. Any
                        // other answer, including text not in the options list, is treated as a
                        // rejection.
                        if (string.Equals(answer, "同意绑定", StringComparison.Ordinal))
                        {
                            // The Guid goes back as its default hyphenated string, which the
                            // Guid.TryParse in ConfirmWecomBindAsync accepts.
                            var (ok, msg) = await ConfirmWecomBindAsync(bindingId.ToString());
                            Notify(ok ? "已同意企业微信绑定。" : "绑定失败：" + msg);
                        }
                        else
                        {
                            var (ok, msg) = await RejectWecomBindAsync(bindingId.ToString());
                            Notify(ok ? "已拒绝企业微信绑定。" : "拒绝失败：" + msg);
                        }
                    });
                    // Returning here means the balloon is shown only when the card could not be
                    // placed.
                    return;
                }

                // Fallback away from the message space: a tray balloon; clicking it opens the assistant
                // and shows the card there.
                App.ShowMessageBalloon("Clerk 企业微信", "收到企业微信绑定申请，点击去确认",
                    () => _ = OpenAssistantAndShowWecomCardAsync(bindingId, wecomUserid ?? ""));
            }
            catch (Exception ex) { DebugLog("[WeCom] show bind card failed: " + ex.Message); }
        }

        /// <summary>
        /// Runs when the balloon is clicked. It re-enters ShowWecomBindCardAsync, so if the card
        /// conditions still fail after the assistant opens, another balloon is shown instead of a
        /// card.
        /// </summary>
        private async Task OpenAssistantAndShowWecomCardAsync(Guid bindingId, string wecomUserid)
        {
            try
            {
                // The card is retried only when OpenAssistantSessionAsync reports success.
                // Otherwise nothing more is shown for this request.
                if (await OpenAssistantSessionAsync(true))
                    await ShowWecomBindCardAsync(bindingId, wecomUserid);
            }
            catch (Exception ex) { DebugLog("[WeCom] open assistant for bind card failed: " + ex.Message); }
        }

        /// <summary>Confirm the bind request.</summary>
        public async Task<(bool ok, string message)> ConfirmWecomBindAsync(string bindingId)
        {
            // A malformed id fails before any network call. The message is returned instead of
            // being thrown, so callers can show it directly.
            if (!Guid.TryParse(bindingId, out var id)) return (false, "无效的绑定请求。");
            var api = EnsureWeComApi();
            if (api == null) return (false, "未登录，无法确认绑定。");
            // The binding state is refreshed only after the confirm call succeeds. An exception
            // from either call, the refresh included, is returned as a failure carrying its
            // message.
            try { await api.ConfirmAsync(id); await RefreshWecomBindingAsync(); return (true, "已同意绑定。"); }
            catch (Exception ex) { return (false, ex.Message); }
        }

        /// <summary>Reject the bind request.</summary>
        public async Task<(bool ok, string message)> RejectWecomBindAsync(string bindingId)
        {
            if (!Guid.TryParse(bindingId, out var id)) return (false, "无效的绑定请求。");
            var api = EnsureWeComApi();
            if (api == null) return (false, "未登录，无法拒绝绑定。");
            // This mirrors ConfirmWecomBindAsync: the refresh runs after a successful reject, and
            // any exception becomes (false, message).
            try { await api.RejectAsync(id); await RefreshWecomBindingAsync(); return (true, "已拒绝绑定。"); }
            catch (Exception ex) { return (false, ex.Message); }
        }

        // Hop onto the WPF UI thread before driving the window.
        private static Task InvokeUiAsync(Func<Task> action)
        {
            // With no WPF Application (for example outside the app), the action runs directly on
            // the calling thread.
            var app = Application.Current;
            if (app == null) return action();
            // Dispatcher.InvokeAsync of a Func<Task> yields a task of a task. Unwrap makes the
            // returned task finish when the inner async work finishes, not when the dispatcher
            // merely starts it.
            return app.Dispatcher.InvokeAsync(action).Task.Unwrap();
        }

        /// <summary>
        /// This is the generic twin of the method above. It uses the same fallback and the same
        /// unwrapping, but returns the inner task's result.
        /// </summary>
        private static Task<T> InvokeUiAsync<T>(Func<Task<T>> action)
        {
            var app = Application.Current;
            if (app == null) return action();
            return app.Dispatcher.InvokeAsync(action).Task.Unwrap();
        }

        /// <summary>
        /// Interrupted-session resume. Each candidate from the ledger is confirmed server-side: it must
        /// still exist, not be a child (child turns are resumed by their parent), and its last message
        /// must not be a completed assistant message. Confirmed sessions resume silently when the user
        /// opted in ("resumeSessionsAuto"); otherwise a prompt in the page offers 继续 / 取消 with a
        /// "don't ask again" toggle. Entries already resolved are dropped from the ledger.
        /// </summary>
        public async Task CheckResumeSessionsAsync()
        {
            // Polls at most 40 times at 250 ms while IsLoading is true, so it waits at most 10
            // seconds. If loading never finishes, the check still goes ahead.
            for (var __w = 0; __w < 40 && IsLoading; __w++) // 载入会话最多 10 秒；仅作最终保险，正常立刻通过
            {
                try { await Task.Delay(250); } catch { }
            }
            try { await Task.Delay(300); } catch { }
            // Pending question queues are restored before the ledger is read, so any pending asks
            // re-registered during classification join an already restored set.
            RestoreQuestionQueuesFromStore();
            List<SessionResumeStore.Entry> interrupted;
            // A failure while reading the ledger is treated as an empty ledger rather than ending
            // the check.
            try { interrupted = SessionResumeStore.LoadInterrupted(24).ToList(); } catch { interrupted = new List<SessionResumeStore.Entry>(); }
            var intents = UpgradeResumeIntent.Load();
            if (intents.Count > 0)
            {
                var existing = new HashSet<string>(interrupted.Select(x => x.Id), StringComparer.Ordinal);
                var injected = 0;
                foreach (var it in intents)
                {
                    // An intent whose id is already in the ledger is skipped, so one session is
                    // never listed twice.
                    if (string.IsNullOrEmpty(it.Id) || existing.Contains(it.Id)) continue;
                    // An intent without a timestamp (AtUtc of 0) is stamped with the current Unix
                    // milliseconds. This makes its idle time about zero, so the staleness check in
                    // ClassifyEntryAsync does not drop it.
                    var t = it.AtUtc > 0 ? it.AtUtc : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    // The upgrade-restart mark is written to the store as well as to the in-memory
                    // entry. ClassifyEntryAsync and the resume loop later clear it through
                    // ClearUpgradeRestart.
                    SessionResumeStore.MarkUpgradeRestart(it.Id);
                    interrupted.Add(new SessionResumeStore.Entry
                    {
                        Id = it.Id, Dir = it.Dir ?? "", Title = it.Title ?? "", Kind = "work",
                        Agent = string.IsNullOrEmpty(it.Agent) ? "build" : it.Agent,
                        StartedAtUtc = t, LastSeenUtc = t,
                        ResumeAfterRestart = true, Stopped = false
                    });
                    injected++;
                }
                // Intents are cleared once they are merged, so a later run does not inject them
                // again.
                UpgradeResumeIntent.Clear();
                LogService.Warn($"[Resume] 升级续跑意图 {intents.Count} 条，补入账本 {injected} 条");
            }
            if (interrupted.Count == 0) { DebugLog("[Resume] 账本为空：本次没有需要恢复的会话"); return; }

            // Verdict per candidate (see ClassifyEntryAsync):
            //   Resume           — provably unfinished: resume silently / ask to confirm
            //   PlatformManaged  — task sessions are retried by the platform: mention it, resume nothing
            //   Defer            — still generating or waiting for an answer: stays in the ledger
            //   Drop             — finished, gone, stale or a child — nothing to resume
            var resumable = new List<SessionResumeStore.Entry>();
            // Platform-managed task sessions are kept apart, because the client lists them in the
            // prompt but never sends them a new turn.
            var platform = new List<SessionResumeStore.Entry>();
            foreach (var e in interrupted)
            {
                switch (await ClassifyEntryAsync(e))
                {
                    case ResumeVerdict.Resume: resumable.Add(e); break;
                    case ResumeVerdict.PlatformManaged: platform.Add(e); break;
                    case ResumeVerdict.Defer: break;
                    // Drop, and any other verdict, retires the ledger entry. Deferred entries stay
                    // in the ledger for a later check.
                    default: MarkSessionDone(e.Id); break;
                }
            }
            DebugLog($"[Resume] 未完成={resumable.Count + platform.Count} 客户端可续={resumable.Count} 平台托管={platform.Count} :: "
                     + string.Join(" | ", resumable.Concat(platform).Select(e => e.Id + "[" + KindLabel(e.Id) + "]" + (string.IsNullOrEmpty(e.Title) ? "" : e.Title))));
            // With nothing the client can resume, platform entries are retired at once and no
            // prompt is shown.
            if (resumable.Count == 0)
            {
                // Platform-managed tasks are retried by the platform; just retire their ledger entries.
                foreach (var e in platform) MarkSessionDone(e.Id);
                DebugLog("[Resume] 仅有平台托管会话，客户端无需续聊");
                return;
            }

            // Upgrade-scheduled restarts: resume silently regardless of the resumeSessionsAuto setting.
            var upgradeRestarts = resumable.Where(e => e.ResumeAfterRestart).ToList();
            if (upgradeRestarts.Count > 0)
            {
                DebugLog($"[Resume] 升级重启后自动续跑 {upgradeRestarts.Count} 个会话");
                await ResumeInterruptedSessionsAsync(upgradeRestarts);
                resumable = resumable.Where(e => !e.ResumeAfterRestart).ToList();
                // Platform entries are retired here and the list is cleared afterwards, so they do
                // not reappear in the prompt below.
                foreach (var e in platform) MarkSessionDone(e.Id); // platform re-drives this
                if (resumable.Count == 0) return;
                platform.Clear();
            }

            // When the user has opted into automatic resume, every remaining entry resumes without
            // a prompt.
            if (ConfigService.ResumeSessionsAuto)
            {
                await ResumeInterruptedSessionsAsync(resumable);
                foreach (var e in platform) MarkSessionDone(e.Id); // platform re-drives; ledger entry is dead weight here
                return;
            }

            // Ledger IDs only drive the resume loop; the prompt itself lists real titles.
            var actionable = resumable.Concat(platform).ToList();
            // The titles given to the page come from DescribeEntry, so task sessions show a note
            // that they will not be run again here.
            var titles = actionable.Select(DescribeEntry).ToList();

            // Ask the page to show the resume card and wait for the user's answer (ResolveResumeSessions).
            var resumeDecision = await ShowResumePromptAsync(titles);
            var result = resumeDecision.result;
            var remember = resumeDecision.remember;
            // A null result means no page, a timeout or an error. The entries stay in the ledger,
            // a toast is shown and a retry is scheduled.
            if (result == null)
            {
                NotifyToast($"检测到 {actionable.Count} 个未完成的会话，是否继续？", "info", "继续", "resume:all");
                ScheduleResumePromptRetry();   // no answer → ping again
            }
            else if (result == true)
            {
                // "Don't ask again" is saved only together with a yes answer.
                if (remember) ConfigService.SaveResumeAuto(true);
                await ResumeInterruptedSessionsAsync(resumable);
                foreach (var e in platform) MarkSessionDone(e.Id);
            }
            else
            {
                // Cancel retires every listed entry, platform entries included, so they are not
                // offered again.
                foreach (var e in actionable) MarkSessionDone(e.Id); // 取消 = don't ask again for these
            }
        }

        /// <summary>Show the resume prompt card in the workspace page, awaiting the user's answer.
        /// Returns no result when the page is not ready, after 10 minutes without an answer, or on error.</summary>
        private async Task<(bool? result, bool remember)> ShowResumePromptAsync(IReadOnlyList<string> titles)
        {
            // Without a ready page there is nothing to answer the prompt, so this returns the same
            // null result as a timeout.
            if (_window == null || !_window.PageReady) return (null, false);
            // Continuations run asynchronously, so ResolveResumeSessions, called from the page
            // side, does not run the rest of this method inline.
            var tcs = new TaskCompletionSource<(bool, bool)>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Storing the completion source in the field is what lets ResolveResumeSessions reach
            // this waiting call.
            _resumePromptTcs = tcs;
            try
            {
                var json = JsonSerializer.Serialize(titles);
                // The page script is run on the UI thread. Its guards make it do nothing when the
                // showResumeSessions hook is absent, which then ends in the 10-minute timeout.
                await InvokeUiAsync(() => _window.RunScriptAsync(
                    "window.clerk && window.clerk.showResumeSessions && window.clerk.showResumeSessions(" + JsStr(json) + ")"));
                // The prompt waits at most 10 minutes. After that it returns a null result even if
                // the card is still on the page.
                if (await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromMinutes(10))) != tcs.Task)
                    return (null, false);
                var (proceed, remember) = await tcs.Task;
                return (proceed, remember);
            }
            catch (Exception ex)
            {
                DebugLog("[Resume] html prompt failed: " + ex.Message);
                return (null, false);
            }
            finally
            {
                // The field is cleared on every exit, so a late answer finds null and TrySetResult
                // is never called on the old source.
                _resumePromptTcs = null;
            }
        }

        /// <summary>Called with the user's answer to the resume card.</summary>
        public void ResolveResumeSessions(bool proceed, bool remember)
            => _resumePromptTcs?.TrySetResult((proceed, remember));

        /// <summary>If the user ignored the prompt, ping again once after a short delay (the original toast
        /// is transient). Re-runs CheckResumeSessionsAsync.</summary>
        private void ScheduleResumePromptRetry()
        {
            // The flag makes a repeat call a no-op while it is set.
            if (_resumePromptRetryScheduled) return;
            _resumePromptRetryScheduled = true;
            Task.Run(async () =>
            {
                try { await Task.Delay(TimeSpan.FromSeconds(30)); } catch { return; }
                // After 30 seconds the whole check runs again on the UI dispatcher, and that run
                // re-classifies the ledger from the start.
                Application.Current?.Dispatcher.InvokeAsync(() => _ = CheckResumeSessionsAsync());
            });
        }

        /// <summary>
        /// Resumes the ledger's unfinished sessions without asking, reusing the same validator but
        /// without the auto-resume age window.
        /// </summary>
        public async Task ResumeInterruptedSessionsAsync()
        {
            // This runs without a prompt and with no upgrade-intent merging. Only ledger entries
            // are considered.
            var entries = SessionResumeStore.LoadInterrupted(24);
            var resumable = new List<SessionResumeStore.Entry>();
            foreach (var e in entries)
            {
                // The true flag skips the two-hour window, so old but truly unfinished sessions
                // can still resume here.
                switch (await ClassifyEntryAsync(e, true))
                {
                    case ResumeVerdict.Resume: resumable.Add(e); break;
                    // Here platform-managed and deferred entries both stay in the ledger. Only
                    // dropped entries are retired.
                    case ResumeVerdict.PlatformManaged: break;
                    case ResumeVerdict.Defer: break;
                    default: MarkSessionDone(e.Id); break;
                }
            }
            if (resumable.Count == 0) return;
            await ResumeInterruptedSessionsAsync(resumable);
        }

        /// <summary>
        /// Per-candidate verdict shared by both resume paths. A session that no longer exists is
        /// dropped; task sessions are platform-managed; child sessions are resumed by their parent.
        /// </summary>
        private async Task<ResumeVerdict> ClassifyEntryAsync(SessionResumeStore.Entry e, bool allowStale = false)
        {
            // Checks run in this order: exists, busy, pending ask, upgrade mark, truly unfinished,
            // staleness, task, child. The first rule that matches decides the verdict.
            if (e == null || string.IsNullOrEmpty(e.Id)) return ResumeVerdict.Drop;
            var (sessionExists, isChild) = await GetSessionMetaAsync(e.Id);
            // A session the server no longer returns, or any failure while fetching it, drops the
            // entry.
            if (!sessionExists) { DebugLog("[Resume] 会话不存在，跳过 " + e.Id); return ResumeVerdict.Drop; }
            // Re-read the live runtime status: resuming a conversation that is still generating would send
            // a second prompt into the same session. Defer instead; a later re-check resumes it.
            bool? liveBusy = null;
            // A failed status query leaves liveBusy as null, and the check then carries on as if
            // the session were idle.
            try { liveBusy = _server != null ? await _server.IsSessionBusyAsync(e.Id, e.Dir) : (bool?)null; } catch { }
            if (liveBusy == true) { DebugLog("[Resume] 运行时仍在生成，稍后再判 " + e.Id); return ResumeVerdict.Defer; }
            if (await HasServerPendingAskAsync(e.Id))
            {
                // The server still holds a pending question for this session: never auto-resume across it.
                // Keep the ledger entry and re-register the question.
                DebugLog("[Resume] 会话在等待用户回答提问/授权，保留账本不续跑 " + e.Id);
                // The pending question is registered again so the user can still answer it, and
                // the entry is deferred instead of resumed.
                await RestorePendingAsksAsync(e.Id);
                return ResumeVerdict.Defer;
            }
            var idleHours = SessionResumeStore.IdleHours(e);
            // Open 中断恢复会话 over at most 2h.
            var stale = !allowStale && !SessionResumeStore.WithinAutoResumeWindow(e, 2);
            // Upgrade-restart entries skip the unfinished, task and child checks. Only staleness
            // can stop them.
            if (e.ResumeAfterRestart)
            {
                if (stale)
                {
                    LogService.Warn($"[Resume] 升级续跑标记已过期（最后活动 {idleHours:0.0} 小时前），跳过并清除 {e.Id}");
                    // An expired upgrade mark is cleared as well as dropped, so it cannot force a
                    // later resume.
                    SessionResumeStore.ClearUpgradeRestart(e.Id);
                    return ResumeVerdict.Drop;
                }
                LogService.Warn($"[Resume] 升级重启后续跑 {e.Id}（最后活动 {idleHours:0.0} 小时前）");
                return ResumeVerdict.Resume;
            }
            // The server's message history decides: a session whose last turn already completed is
            // dropped even if the ledger lists it.
            if (!await IsTrulyUnfinishedAsync(e.Id))
            {
                DebugLog("[Resume] 已收尾，跳过 " + e.Id);
                return ResumeVerdict.Drop;
            }
            if (stale)
            {
                LogService.Warn($"[Resume] 中断已超过 2 小时（最后活动 {idleHours:0.0} 小时前），不自动续跑 {e.Id}");
                return ResumeVerdict.Drop;
            }
            // The task check comes after the staleness check, so a stale task session is dropped
            // and never becomes PlatformManaged.
            if (ConfigService.IsTaskSession(e.Id))
            {
                // Task turns are retried by the platform (失败重试 / 脚本重起) — never re-issue them.
                DebugLog("[Resume] 任务会话交由平台重试，跳过 " + e.Id);
                return ResumeVerdict.PlatformManaged;
            }
            if (isChild)
            {
                DebugLog("[Resume] 子会话交由父会话派生，跳过 " + e.Id);
                return ResumeVerdict.Drop;
            }
            LogService.Warn($"[Resume] 判定为未跑完，可续跑 {e.Id}（最后活动 {idleHours:0.0} 小时前）");
            return ResumeVerdict.Resume;
        }

        /// <summary>GET /session/{id} → (sessionExists, isChild). Any error reads as "does not exist".</summary>
        private async Task<(bool exists, bool isChild)> GetSessionMetaAsync(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId)) return (false, false);
            try
            {
                // The id is escaped because it is placed inside the URL path.
                using var resp = await _http.GetAsync("/session/" + Uri.EscapeDataString(sessionId));
                if (!resp.IsSuccessStatusCode) return (false, false);
                var obj = JsonNode.Parse(await resp.Content.ReadAsStringAsync());
                // If parentID is present but not a string, GetValue throws, and the catch reports
                // the session as not existing.
                var parent = obj?["parentID"]?.GetValue<string>();
                return (true, !string.IsNullOrEmpty(parent));
            }
            catch { return (false, false); }
        }

        /// <summary>Deep check: the session's last message is a user message, or an assistant message that
        /// has not completed — i.e. the process really was interrupted mid-work.</summary>
        private async Task<bool> IsTrulyUnfinishedAsync(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId)) return false;
            try
            {
                using var resp = await _http.GetAsync("/session/" + Uri.EscapeDataString(sessionId) + "/message");
                if (!resp.IsSuccessStatusCode) return false;
                var arr = (JsonNode.Parse(await resp.Content.ReadAsStringAsync()))?.AsArray();
                // An unreadable body or an empty message list counts as finished.
                if (arr == null || arr.Count == 0) return false;
                var last = arr[arr.Count - 1];
                var role = last?["info"]?["role"]?.GetValue<string>() ?? "";
                // A trailing user message means the reply never started, so the session is
                // unfinished.
                if (role == "user") return true;
                if (role != "assistant") return false;
                // An assistant message that carries an error counts as finished, so a failed turn
                // is not replayed.
                if (last?["info"]?["error"] != null) return false;
                // For example, an assistant message with no time.completed means generation was
                // cut off, and this returns true.
                return last?["info"]?["time"]?["completed"] == null;
            }
            catch { return false; }
        }

        private async Task ResumeInterruptedSessionsAsync(IReadOnlyList<SessionResumeStore.Entry> entries)
        {
            int resumed = 0;
            foreach (var e in entries)
            {
                try
                {
                    // An entry without a directory runs in the current workspace, and an entry
                    // without an agent uses "build".
                    var dir = string.IsNullOrEmpty(e.Dir) ? _workspacePath : e.Dir;
                    var agent = string.IsNullOrEmpty(e.Agent) ? "build" : e.Agent;
                    // Point this session at the right workspace directory and subscribe to its events,
                    // then issue a plain user turn to continue where it left off.
                    SetSessionDir(e.Id, dir);
                    await EnsureSseForAsync(dir);
                    MarkSessionRunning(e.Id, agent, ResumePromptText);

                    await _server.SendPromptAsync(e.Id, new object[] { new { type = "text", text = ResumePromptText } }, agent);
                    // The upgrade mark is cleared only after the prompt is sent. If the send
                    // fails, the catch retires the whole entry instead.
                    SessionResumeStore.ClearUpgradeRestart(e.Id);
                    resumed++;
                    LogService.Warn($"[Resume] 已续跑 {e.Id}（{KindLabel(e.Id)}）dir={dir}");
                }
                catch (Exception ex)
                {
                    LogService.Warn($"[Resume] 续跑失败 {e.Id}：{ex.Message}");
                    // A failed resume retires its ledger entry, so the next check does not try it
                    // again.
                    MarkSessionDone(e.Id);
                }
            }
            // The session list is reloaded and a toast shown only when at least one session
            // resumed. A failed reload is ignored.
            if (resumed > 0)
            {
                try { await LoadSessionsAsync(); } catch { }
                NotifyToast($"已继续 {resumed} 个未完成的会话", "success");
            }
        }

        // Session kind label: task / message / concierge / work.
        private static string KindLabel(string id)
            => ConfigService.IsTaskSession(id) ? "task"
            : ConfigService.IsMessageSession(id) ? "message"
            : ConfigService.IsConciergeSession(id) ? "concierge"
            : "work";

        // What one candidate looks like in the prompt: the session's real title, with its kind noted.
        private static string DescribeEntry(SessionResumeStore.Entry e)
        {
            // The id stands in when the ledger has no title.
            var title = string.IsNullOrEmpty(e.Title) ? e.Id : e.Title;
            return KindLabel(e.Id) switch
            {
                "task" => title + "　（任务会话：由系统自动重试，不在此重复执行）",
                "concierge" => title + "　（助理消息）",
                "message" => title + "　（消息）",
                _ => title,
            };
        }

        /// <summary>
        /// An empty id does nothing. A null or empty sessionId targets the conversation currently
        /// shown.
        /// </summary>
        public void SelectModelById(string id, string? sessionId = null)
        {
            if (string.IsNullOrEmpty(id)) return;
            var target = string.IsNullOrEmpty(sessionId) ? _sessionId : sessionId;
            // Disabled or unknown model ids change nothing, and no per-session binding is written.
            var model = Models.FirstOrDefault(m => m.Id == id && !m.Disabled);
            if (model != null)
            {
                // Also update the toolbar/statusbar only when that conversation is the one being served.
                if (string.Equals(target, _sessionId, StringComparison.Ordinal))
                {
                    SelectedModel = model;
                    SaveLastModel(id);
                }
                // Keep every conversation bound to the model chosen for it.
                ConfigService.SetSessionModel(target, id);
                // The UI state is pushed for every successful selection, including ones for
                // background sessions.
                PushUiState();
            }
        }

        /// <summary>仅允许指定的附件格式上传；返回是否通过校验。</summary>
        public static bool IsUploadExtensionAllowed(string path)
        {
            // GetExtension returns the extension with its leading dot, such as ".pdf" for "a.pdf".
            // A null path is read as having no extension.
            string ext = System.IO.Path.GetExtension(path ?? "");
            return AllowedUploadExt.Contains(ext);
        }
    }
}
