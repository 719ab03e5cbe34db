/*
 * Handles startup housekeeping, the background task worker, the workplace messenger bridge and a
 * few small UI commands for the main view model. EnsureWorker builds a single WorkerCoordinator
 * and wires its callbacks: new task sessions go to MarkTaskSession, and questions asked in worker
 * sessions go through OnWorkerSessionAsk to ForwardAskToWeComAsync. RefreshTaskCapabilityAsync
 * reads the user's roles and, when messenger use is allowed, refreshes the binding.
 * ApplyWecomBinding then sets _wecomBound, _wecomHost and _wecomChatId, which decide whether
 * mobile chats and forwarded questions are handled on this machine. UI changes are marshalled to
 * the dispatcher and reach the WebView through PushUiState and NotifyToast.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Services.Remote;
using Cynevan.Clerk.Standard.ClerkClient.Views;
using Cynevan.Clerk.Standard.Secrets;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Logs one warning when other processes named Clerk or ClerkBit are running from a path
        /// containing the "Apps\2.0" segment. The current process is excluded. Every failure is
        /// swallowed, so startup never depends on this check.
        /// </summary>
        private static void WarnAboutOtherInstances()
        {
            try
            {
                var me = Process.GetCurrentProcess();
                var others = new List<string>();
                foreach (var name in new[] { "Clerk", "ClerkBit" })
                {
                    foreach (var p in Process.GetProcessesByName(name))
                    {
                        try
                        {
                            if (p.Id == me.Id) continue;
                            // Reading MainModule can throw for processes without access rights or
                            // ones that have exited. In that case path stays empty and the filter
                            // on the next line skips the process.
                            string path = ""; try { path = p.MainModule?.FileName ?? ""; } catch { }
                            // Same-named processes whose executable path lacks this segment are
                            // not reported.
                            if (path.IndexOf("Apps\\2.0", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            others.Add(p.ProcessName + "(pid=" + p.Id + ") " + path);
                        }
                        catch { }
                        finally { p.Dispose(); }
                    }
                }
                // Nothing is logged when no matching process was found.
                if (others.Count > 0)
                    LogService.Warn("[Start] 检测到另一个 Clerk 客户端实例仍在运行："
                        + string.Join(" | ", others) + "；两个客户端会各自注册 worker / 抢任务，建议只保留一个。");
            }
            catch { }
        }

        private void StartStorageMaintenance()
        {
            // CompareExchange flips _storageMaintenanceStarted from 0 to 1, so only the first
            // caller gets past this line and maintenance is scheduled at most once per instance.
            if (Interlocked.CompareExchange(ref _storageMaintenanceStarted, 1, 0) != 0)
                return;
            // The work runs on the thread pool after a 20-second delay. Exceptions are logged
            // rather than rethrown, so a failure never reaches the caller.
            _ = Task.Run(async () =>
            {
                try { await Task.Delay(TimeSpan.FromSeconds(20)); } catch { }
                try { RunStorageMaintenance(); }
                catch (Exception ex) { DebugLog("[Storage] maintenance failed: " + ex.Message); }
            });
        }

        private void RunStorageMaintenance()
        {
            // Does nothing at all when EventLogCleaner.Exists is false.
            if (!EventLogCleaner.Exists) return;
            int days = ConfigService.StorageAutoCleanDays;
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // A days value of 0 or less disables auto clean. Comparing against the stored local
            // date string limits the clean to one run per calendar day. Only a successful run
            // records the date, so a failed run is retried on the next start.
            if (days > 0 && ConfigService.StorageLastAutoCleanDate != today)
            {
                // Example: days=30 gives the Unix millisecond timestamp 30 days before now (UTC),
                // and CleanBefore removes rows older than that.
                var cutoff = DateTimeOffset.UtcNow.AddDays(-days).ToUnixTimeMilliseconds();
                var r = EventLogCleaner.CleanBefore(cutoff);
                if (r.Ok)
                {
                    // Orphan purge and an incremental vacuum (argument 4000) follow only a
                    // successful clean. The clean date is stored after them.
                    EventLogCleaner.PurgeOrphanEvents();
                    EventLogCleaner.TryIncrementalVacuum(4000);
                    ConfigService.SetStorageLastAutoClean(DateTime.Now);
                    DebugLog($"[Storage] auto clean days={days} rows={r.DeletedRows} freed={r.FreedBytes}");
                }
                else
                    DebugLog("[Storage] auto clean failed: " + r.Error);
            }
            long total = EventLogCleaner.TotalBytes;
            const long ThresholdBytes = 300L * 1024 * 1024;
            // The threshold is 300 MiB (314,572,800 bytes). The toast appears only when the store
            // is at least that large and no vacuum was ever recorded, and it offers the
            // "vacuum-db" action. It goes through the dispatcher because this method runs on a
            // thread-pool thread.
            if (total >= ThresholdBytes && ConfigService.StorageLastVacuumAt == null)
            {
                System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                    NotifyToast($"会话库较大（{StorageService.FormatSize(total)}），建议压缩以提升速度", type: "info", actionLabel: "压缩", actionId: "vacuum-db"));
            }
        }

        /// <summary>
        /// Runs a diagnostic through the real chat pipeline. It sends the same small PNG first with
        /// a model that lacks image support, then with one that has it. It then reads the session's
        /// messages back from the local server and logs the part types of each user message and the
        /// start of each assistant reply. All output goes to DebugLog. Any exception ends the test
        /// with an ERROR entry.
        /// </summary>
        private async Task SelfTestVisionAsync()
        {
            DebugLog("==== SelfTestVision: start ====");
            try
            {
                // Waits for models to load for at most 40 × 500 ms = 20 s, then continues either
                // way; readiness is checked on the next line.
                for (int i = 0; i < 40 && !_modelsLoaded; i++) await Task.Delay(500);
                if (!_isReady) { DebugLog("SelfTestVision: not ready"); return; }
                // Creates a new session and stores it in _sessionId, so the test replaces the
                // current session. This requires _workspacePath to be set.
                _sessionId = await _server.CreateSessionAsync(_workspacePath!);
                DebugLog("SelfTestVision: session " + _sessionId);
                // Uses a fixed temp file name, so each run overwrites the previous image.
                string pngPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "selftest-vision.png");
                System.IO.File.WriteAllBytes(pngPath, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAgAAAAICAYAAADED76LAAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAAAoSURBVChTfcixDQAACMOwns7nZUMZIgYvTiZ9aZImaZImaZImaZ50ARNHX8GbwR7lAAAAAElFTkSuQmCC"));

                // 1) 先用一个非视觉模型发图片（模拟之前"无 image modality"的场景）。
                var nonVision = Models.FirstOrDefault(m => !m.Disabled && !m.SupportsImage);
                var vision = Models.FirstOrDefault(m => !m.Disabled && m.SupportsImage);
                DebugLog("SelfTestVision: nonVision=" + nonVision?.Id + " vision=" + vision?.Id);
                // Both kinds of model are required; if either is missing the test logs a skip and
                // returns.
                if (nonVision == null || vision == null) { DebugLog("SelfTestVision: skip（当前没有可用的非视觉/视觉模型）"); return; }

                // The 800 ms pause after switching models comes before the attachment is added.
                // UploadedFiles is changed on the dispatcher thread before SendTextAsync is
                // called.
                SelectModelById(nonVision.Id, null);
                await Task.Delay(800);
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => { UploadedFiles.Add(new UploadedFile { Name = "t.png", Path = pngPath }); });
                await SendTextAsync("能看见图吗？");
                // Waits up to 45 s for IsProcessing to clear before the second round.
                await WaitIdleAsync(45000);

                // 2) 再用视觉模型发图片，看它能否描述。
                SelectModelById(vision.Id, null);
                await Task.Delay(800);
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => { UploadedFiles.Add(new UploadedFile { Name = "t.png", Path = pngPath }); });
                await SendTextAsync("这张图什么颜色？一个词回答");
                await WaitIdleAsync(45000);

                // 3) 检查会话里两条 user 消息到底带了几个 image 块（是否图片丢了）。
                var json = await (await _http!.GetAsync("/session/" + _sessionId + "/message")).Content.ReadAsStringAsync();
                // Expects a JSON array of messages with info and parts. The model id sits under
                // info.model.modelID for user messages but directly under info.modelID for
                // assistant messages.
                var arr = System.Text.Json.Nodes.JsonNode.Parse(json)?.AsArray();
                if (arr != null)
                    foreach (var m in arr)
                    {
                        string? role = m?["info"]?["role"]?.GetValue<string>();
                        if (role == "user")
                        {
                            string? model = m?["info"]?["model"]?["modelID"]?.GetValue<string>();
                            // A message without a parts array logs an empty list instead of
                            // failing.
                            string? parts = string.Join(",", (m?["parts"]?.AsArray() ?? new JsonArray()).Select(p => p?["type"]?.GetValue<string>()));
                            DebugLog("SelfTestVision: [user " + model + "] parts=" + parts);
                        }
                        else if (role == "assistant")
                        {
                            string? model = m?["info"]?["modelID"]?.GetValue<string>();
                            string? text = string.Join(" ", (m?["parts"]?.AsArray() ?? new JsonArray()).Where(p => p?["type"]?.GetValue<string>() == "text").Select(p => p?["text"]?.GetValue<string>()));
                            // Only the first 80 characters of the reply text are logged.
                            if (text.Length > 80) text = text.Substring(0, 80);
                            DebugLog("SelfTestVision: [assistant " + model + "] " + text);
                        }
                    }
            }
            catch (Exception ex) { DebugLog("SelfTestVision: ERROR " + ex); }
            DebugLog("==== SelfTestVision: end ====");
        }

        /// <summary>
        /// Polls IsProcessing every 500 ms until it clears or timeoutMs has passed, then always
        /// waits one more second. A timeout returns normally, so callers cannot tell it apart from
        /// an idle session.
        /// </summary>
        private async Task WaitIdleAsync(int timeoutMs = 45000)
        {
            var sw = Stopwatch.StartNew();
            while (IsProcessing && sw.ElapsedMilliseconds < timeoutMs) await Task.Delay(500);
            await Task.Delay(1000);
        }

        // —— 后台任务 worker ——

        /// <summary>启动本机 Worker。</summary>
        private void StartWorker()
        {
            // Without a token service, or when WorkerEnabled is false, no worker is created or
            // started.
            if (_tokenService == null) return;
            if (!ConfigService.WorkerEnabled)
            {
                DebugLog("Worker disabled on this machine (WorkerEnabled=false)");
                return;
            }
            EnsureWorker();
            if (_worker == null) return;
            try
            {
                _worker.IsEnabled = true;   // 即时拉任务
                _worker.Start();
                // The credential check is fire-and-forget, so StartWorker returns right after
                // Start.
                PreflightWorkerCredentialAsync();
            }
            catch (Exception ex)
            {
                DebugLog("StartWorker failed: " + ex.Message);
            }
        }

        /// <summary>后台探活并（必要时）建凭证，不阻塞调用方。</summary>
        private void PreflightWorkerCredentialAsync()
        {
            // Copies _worker into a local so the background task keeps using the same instance
            // even if the field changes.
            var worker = _worker;
            if (worker == null) return;
            _ = Task.Run(async () =>
            {
                try
                {
                    bool ok = await worker.EnsureCredentialAsync();
                    DebugLog("worker credential preflight: " + (ok ? "ok" : "failed"));
                }
                catch (Exception ex)
                {
                    DebugLog("worker credential preflight failed: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Records whether this account may run tasks (ConfigService.CanUseTask, which also
        /// rewrites the task skills and instructions). With manageWorker the background worker is
        /// started or stopped to match. Messenger use is recorded in ConfigService.CanUseWecom; its
        /// binding is refreshed by the caller.
        /// </summary>
        private void ApplyTaskCapabilityRoles(bool allowed, bool wecomAllowed, bool manageWorker)
        {
            ConfigService.SetCanUseTask(allowed);
            ConfigService.SetCanUseWecom(wecomAllowed);
            if (manageWorker)
            {
                if (allowed) StartWorker();
                else StopWorker();
            }
            PushUiState();
        }

        /// <summary>
        /// TaskRunner or admin allows tasks; WecomUsers or admin allows messenger use. Roles are
        /// applied on the UI thread, through InvokeAsync when called from another thread. The
        /// binding is refreshed only when messenger use is allowed; otherwise the current binding
        /// state is left unchanged. Errors are only logged.
        /// </summary>
        private async Task RefreshTaskCapabilityAsync(bool manageWorker = true)
        {
            try
            {
                if (_tokenService == null) return;
                var roles = await _tokenService.GetRolesAsync();
                bool allowed = roles.Contains("TaskRunner") || roles.Contains("admin");
                bool wecomAllowed = roles.Contains("WecomUsers") || roles.Contains("admin");
                var dispatcher = System.Windows.Application.Current;
                if (dispatcher?.Dispatcher != null && !dispatcher.Dispatcher.CheckAccess())
                    await dispatcher.Dispatcher.InvokeAsync(() => ApplyTaskCapabilityRoles(allowed, wecomAllowed, manageWorker));
                else
                    ApplyTaskCapabilityRoles(allowed, wecomAllowed, manageWorker);
                if (wecomAllowed) await RefreshWecomBindingAsync();
            }
            catch (Exception ex)
            {
                DebugLog("RefreshTaskCapability failed: " + ex.Message);
            }
        }

        private void MarkTaskSession(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId)) return;
            // The config mark is written first, so it persists even if the UI update below fails
            // or the session is not yet in the list.
            ConfigService.MarkTaskSession(sessionId);
            try
            {
                System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
                {
                    // When the session is missing from Sessions, only the persisted mark takes
                    // effect; PushUiState still runs.
                    var s = Sessions.FirstOrDefault(x => x.Id == sessionId);
                    if (s != null && !s.IsTask) s.IsTask = true;
                    PushUiState();
                });
            }
            catch { /* UI 刷新失败不影响后台认领 */ }
        }

        /// <summary>取 Worker 状态上报的工作区列表——「平台 TaskWorkspaces ∪ 本机常用工作区」。</summary>
        private List<WorkerWorkspaceReport> BuildWorkspaceReport()
        {
            // Configured task workspaces come first and are all flagged IsTaskWorkspace. The
            // current workspace and the history follow. The seen set removes duplicates
            // case-insensitively. The 30-entry cap is checked only in the second loop, so task
            // workspaces are never cut. Example: with 5 task workspaces, at most 25 history
            // entries are added.
            var list = new List<WorkerWorkspaceReport>();
            try
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in ConfigService.TaskWorkspaces.ToList())
                {
                    // Name is the last path segment after trailing separators are trimmed, e.g.
                    // "C:\src\app\" gives "app".
                    if (!string.IsNullOrWhiteSpace(p) && seen.Add(p))
                        list.Add(new WorkerWorkspaceReport { Name = Path.GetFileName(p.TrimEnd('\\', '/')), Path = p, LastUsed = string.Equals(p, _workspacePath, StringComparison.OrdinalIgnoreCase), IsTaskWorkspace = true, GitRemote = TryReadGitRemote(p) });
                }
                var all = WorkspaceHistory.ToList();
                // The current workspace goes to the front so it is reported before history
                // entries.
                if (!string.IsNullOrEmpty(_workspacePath)) all.Insert(0, _workspacePath);
                foreach (var p in all)
                {
                    if (!string.IsNullOrWhiteSpace(p) && seen.Add(p))
                    {
                        list.Add(new WorkerWorkspaceReport { Name = Path.GetFileName(p.TrimEnd('\\', '/')), Path = p, LastUsed = string.Equals(p, _workspacePath, StringComparison.OrdinalIgnoreCase), IsTaskWorkspace = ConfigService.IsTaskWorkspace(p), GitRemote = TryReadGitRemote(p) });
                        if (list.Count >= 30) break;
                    }
                }
            }
            catch { }
            // If something throws partway, the entries collected so far are still returned.
            return list;
        }

        /// <summary>从工作区的 .git/config 读取 origin 的 url（不调 git）。</summary>
        private static string? TryReadGitRemote(string dir)
        {
            // Scans .git/config line by line without running git. Every section header resets
            // inOrigin, which is set only for a header that reads [remote "origin"] once spaces
            // are removed. The first url key in that section returns the trimmed text after the
            // first '=', e.g. "url = X" gives "X". Returns null when there is no file, no origin
            // url, or a read error.
            try
            {
                var cfg = Path.Combine(dir, ".git", "config");
                if (!File.Exists(cfg)) return null;
                bool inOrigin = false;
                foreach (var line in File.ReadAllLines(cfg))
                {
                    var t = line.Trim();
                    if (t.StartsWith("["))
                        inOrigin = t.Replace(" ", "").StartsWith("[remote\"origin\"]", StringComparison.OrdinalIgnoreCase);
                    else if (inOrigin && t.StartsWith("url", StringComparison.OrdinalIgnoreCase))
                    {
                        int eq = t.IndexOf('=');
                        if (eq >= 0) return t.Substring(eq + 1).Trim();
                    }
                }
            }
            catch { /* 忽略 */ }
            return null;
        }

        // ==================== 企业微信 ================

        private void OnWecomChat(string chatId, string text, List<NotifyAttachment> attachments)
        {
            // 只在绑定所指的那台机器上处理；其它机器收到的消息直接忽略。
            if (!_wecomHost)
            {
                // Only the machine holding the binding handles mobile chats; others log which
                // machine holds it and stop.
                DebugLog($"[wecom] mobile chat ignored: binding is on {(_wecomMachineName.Length > 0 ? _wecomMachineName : "another machine")}");
                return;
            }
            // Remembers the latest non-blank chatId, which ForwardAskToWeComAsync uses as its
            // target.
            if (!string.IsNullOrWhiteSpace(chatId)) _wecomChatId = chatId;
            DebugLog($"[wecom] mobile chat={chatId} attCount={attachments?.Count ?? 0}");

            // Handling runs on the thread pool so the event callback returns at once.
            _ = Task.Run(() => HandleMobileMessageAsync(chatId, text, attachments));
        }

        /// <summary>Worker 会话里出现提问时，转推到企业微信。</summary>
        private void OnWorkerSessionAsk(string sessionId, string? dir, JsonNode? question, string eventType)
        {
            // Fire-and-forget; ForwardAskToWeComAsync catches and logs its own exceptions.
            _ = ForwardAskToWeComAsync(sessionId, dir, question, eventType);
        }

        /// <summary>把某个会话的提问转推到企业微信绑定的目标。只有这台机器是绑定者且已有对话 chatId 时才转发。</summary>
        private async Task ForwardAskToWeComAsync(string? sessionId, string? dir, JsonNode? question, string eventType)
        {
            try
            {
                var concierge = _concierge;
                if (concierge == null) return;
                // Forwarding requires, in order: a concierge, a session id, this machine as
                // binding host, and a known chat id. Concierge sessions are never forwarded. Task
                // sessions follow WeComAskForTaskSessions and all others follow
                // WeComAskForChatSessions.
                if (string.IsNullOrWhiteSpace(sessionId) || !_wecomHost || string.IsNullOrWhiteSpace(_wecomChatId)) return;
                if (ConfigService.IsConciergeSession(sessionId)) return;
                bool isTask = ConfigService.IsTaskSession(sessionId);
                if (isTask ? !ConfigService.WeComAskForTaskSessions : !ConfigService.WeComAskForChatSessions) return;
                // The directory falls back from the given dir to the session's recorded dir, then
                // to the current workspace, and to an empty string if all are blank.
                var effDir = !string.IsNullOrWhiteSpace(dir) ? dir : (!string.IsNullOrWhiteSpace(SessionDirOf(sessionId)) ? SessionDirOf(sessionId) : _workspacePath);
                await concierge.HandleExternalAskAsync(sessionId, effDir ?? "", _wecomChatId, question, eventType);
                DebugLog($"[wecom-ask] forwarded sid={sessionId} task={isTask} type={eventType}");
            }
            catch (Exception ex) { DebugLog("[wecom-ask] forward failed: " + ex.Message); }
        }

        /// <summary>
        /// Hands the message to the concierge. On failure it tries to send a fixed error reply to
        /// the same chat through _signalR, and a failure of that reply is ignored. A missing
        /// concierge is only logged and no reply is sent.
        /// </summary>
        private async Task HandleMobileMessageAsync(string chatId, string text, List<NotifyAttachment>? attachments)
        {
            try
            {
                if (_concierge == null)
                {
                    DebugLog("[wecom] concierge not ready");
                    return;
                }
                await _concierge.HandleMobileMessageAsync(chatId, text, attachments);
            }
            catch (Exception ex)
            {
                DebugLog("[wecom] handle failed: " + ex.Message);
                try
                {
                    if (_signalR != null)
                        await _signalR.SendWecomReplyAsync(chatId, "处理消息时出错，请稍后重试。");
                }
                catch { }
            }
        }

        private async Task<string?> DescribeImageAsync(string base64, string mime)
        {
            try
            {
                // Uses whichever model is selected at call time. It returns null rather than
                // throwing when the model, provider or id is missing, when the model lacks image
                // support, or on any error.
                var model = _selectedModel;
                DebugLog($"[vision] enter model={model?.Id ?? "null"} provider={model?.ProviderId} supportsImage={model?.SupportsImage} " +
                         $"mime={mime} b64len={(base64 == null ? 0 : base64.Length)}");
                if (model == null || string.IsNullOrEmpty(model.ProviderId) || string.IsNullOrEmpty(model.Id))
                { DebugLog("[vision] return null: model or providerId or id missing"); return null; }
                if (!model.SupportsImage)
                { DebugLog("[vision] return null: model does not support image"); return null; }
                var llm = new LlmCompletionService(model.ProviderId, model.Id);
                // The request is cancelled after 60 seconds; the resulting exception is caught
                // below and turns into null.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                var result = await llm.CompleteVisionAsync(
                    "你是视觉理解助手。用简洁、准确的中文描述用户发来的图片内容，提取关键信息（文字、数据、结构、界面元素等）。",
                    "请描述这张图片的内容",
                    base64,
                    mime,
                    cts.Token);
                DebugLog($"[vision] success len={(result == null ? 0 : result.Length)}");
                return result;
            }
            catch (Exception ex)
            {
                DebugLog("[vision] error: " + ex.GetType().Name + " - " + ex.Message);
                return null;
            }
        }

        private void OnWecomBindPending(string bindingId, string wecomUserid, string machineName)
        {
            // Binding ids that are not GUIDs are dropped. The card is shown fire-and-forget.
            if (!Guid.TryParse(bindingId, out var id)) return;
            _ = ShowWecomBindCardAsync(id, wecomUserid);
        }

        private WeComApiService? EnsureWeComApi() =>
            _tokenService == null ? null : (_wecomApi ??= new WeComApiService(_tokenService, SiteUrl));

        public async Task RefreshWecomBindingAsync()
        {
            try
            {
                var api = EnsureWeComApi();
                // With no API the binding is cleared through ApplyWecomBinding(null), which resets
                // every flag.
                if (api == null) { ApplyWecomBinding(null); return; }
                ApplyWecomBinding(await api.GetMineAsync());
            }
            catch (Exception ex) { DebugLog("[wecom] refresh binding failed: " + ex.Message); }
        }

        /// <summary>把绑定状态落到本机：是否已绑定、是不是绑定在“本机”、最近一次对话的 chatId。</summary>
        private void ApplyWecomBinding(WeComBindingInfo? info)
        {
            // Only State 1 counts as bound. _wecomHost needs both a binding and a machine name
            // matching this machine. While bound, a blank LastChatId keeps the previous chat id;
            // when unbound, the chat id is cleared.
            _wecomBound = info != null && info.State == 1;
            _wecomMachineName = info?.MachineName ?? "";
            _wecomHost = _wecomBound && IsThisMachine(_wecomMachineName);
            if (_wecomBound)
            {
                if (!string.IsNullOrWhiteSpace(info!.LastChatId)) _wecomChatId = info.LastChatId;
            }
            else _wecomChatId = "";
            DebugLog($"[wecom] bound={_wecomBound} host={_wecomHost} machine={_wecomMachineName} state={info?.State}");
            PushUiState();
        }

        /// <summary>
        /// Matches, case-insensitively, either the configured report name or the OS machine name. A
        /// blank name never matches.
        /// </summary>
        private static bool IsThisMachine(string machineName) =>
            !string.IsNullOrWhiteSpace(machineName)
            && (string.Equals(machineName, ConfigService.ReportMachineName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(machineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase));

        public bool IsWeComBound => _wecomBound;

        // ----------------------------------------------------------
        // Worker lifecycle
        // ----------------------------------------------------------

        private void EnsureWorker()
        {
            // 把 SecretTool 的 TaskId 校验接到 worker 真实状态上。
            if (_tokenService == null || _worker != null) return;
            // The worker is created at most once. It receives getters rather than values, so it
            // reads the current server, workspace and proxy each time it uses them.
            try
            {
                var api = new WorkerApiService(_tokenService, SiteUrl);
                _worker = new WorkerCoordinator(api,
                    () => _server,
                    () => _workspacePath,
                    () => _mcpProxy,
                    BuildWorkspaceReport)
                {
                    // 真正跑任务时才确保 opencode 运行时就绪。
                    EnsureRuntimesForExecution = EnsureRuntimesForExecutionAsync
                };
                // Because the worker is created only once, this subscription is never added twice.
                _worker.OnTaskSessionCreated += MarkTaskSession;
                _worker.OnSessionAsk = OnWorkerSessionAsk;
                // A task id is accepted only while the worker reports it active. Claims reported
                // by McpProxyService are passed to the worker and do nothing while no worker
                // exists.
                SecretToolHost.TaskIdValidator = id => _worker != null && _worker.IsTaskActive(id);
                SecretToolHost.CurrentTaskIdProvider = null;
                McpProxyService.TaskClaimed = id =>
                {
                    _worker?.MarkTaskClaimed(id);
                };
            }
            catch (Exception ex)
            {
                DebugLog("Create worker failed: " + ex.Message);
            }
        }

        private async Task RegisterWorkerAsync()
        {
            // Registration also follows WorkerEnabled. When there is no token service,
            // EnsureWorker leaves _worker null and nothing is registered.
            if (!ConfigService.WorkerEnabled) return;
            EnsureWorker();
            if (_worker != null)
            {
                try { await _worker.RegisterOnceAsync(); }
                catch (Exception ex) { DebugLog("Register worker failed: " + ex.Message); }
            }
        }

        /// <summary>删除消息：远程控制时转发给被控端，否则调用 OpenCode API 逐条删除。</summary>
        /// <param name="messageIdsJson">需要删除的 OpenCode 消息 ID 的 JSON 数组。</param>
        public async Task DeleteMessageAsync(string messageIdsJson)
        {
            string[]? messageIds = null;
            // Invalid JSON or an empty array deletes nothing.
            try { messageIds = System.Text.Json.JsonSerializer.Deserialize<string[]>(messageIdsJson); } catch { }
            if (messageIds == null || messageIds.Length == 0) return;
            // As remote controller, the request goes to the controlled side as a delete_message op
            // with the next op sequence number and the UI shows history loading. It needs a
            // session id and a relay, and nothing is deleted locally.
            if (IsRemoteController)
            {
                if (_remoteSid == Guid.Empty || _remoteRelay == null) return;
                await RunUi("window.clerk.remoteHistoryLoading()");
                await _remoteRelay.SendOpAsync(_remoteSid, ++_remoteOpSeq, "delete_message", new { ids = messageIds });
                return;
            }
            // Sends one DELETE per id with the id URL-escaped. Blank ids are skipped. Errors and
            // non-success statuses are swallowed per id, so the remaining ids are still tried.
            foreach (var id in messageIds)
            {
                if (string.IsNullOrEmpty(id)) continue;
                try
                {
                    using var resp = await _http!.DeleteAsync("/session/" + _sessionId + "/message/" + Uri.EscapeDataString(id));
                    resp.EnsureSuccessStatusCode();
                }
                catch { }
            }
        }

        /// <summary>发一条桌面 toast。WebView 未就绪/脚本未注入时静默丢弃。</summary>
        private void NotifyToast(string text, string type = "info", string? actionLabel = null, string? actionId = null)
        {
            // The toast is dropped while the window or its WebView is not ready. The script checks
            // that window.clerk.toast exists before calling it. Arguments are escaped with JsStr.
            // The action pair is added only when actionLabel is non-null, with a null actionId
            // sent as "". Example: NotifyToast("hi") runs toast("hi","info").
            if (_window == null || !_window.WebViewReady) return;
            try
            {
                var args = "window.clerk && window.clerk.toast && window.clerk.toast(" + JsStr(text) + "," + JsStr(type) +
                    (actionLabel != null ? "," + JsStr(actionLabel) + "," + JsStr(actionId ?? "") : "") + ")";
                _ = _window.RunScriptAsync(args);
            }
            catch { }
        }

        public void CopyClipboard(string? text)
        {
            // Empty text does nothing. Success and failure each show a toast, and a failure also
            // logs err.
            if (string.IsNullOrEmpty(text)) return;
            if (ClipboardService.TrySetText(text, out var err))
                NotifyToast("已复制到剪贴板", type: "success");
            else
            {
                DebugLog("CopyClipboard failed: " + err);
                NotifyToast("复制失败：" + err, type: "error");
            }
        }

        /// <summary>重命名会话：写入本地标题别名。</summary>
        public void RenameSession(string sessionId, string? title)
        {
            if (string.IsNullOrEmpty(sessionId)) return;
            // The title is saved through config as passed, including null. The in-memory title is
            // trimmed and becomes "" for null. PushUiState then refreshes the view.
            ConfigService.SetSessionTitle(sessionId, title);
            var session = Sessions.FirstOrDefault(x => x.Id == sessionId);
            if (session != null) session.Title = (title ?? "").Trim();
            PushUiState();
        }
    }
}
