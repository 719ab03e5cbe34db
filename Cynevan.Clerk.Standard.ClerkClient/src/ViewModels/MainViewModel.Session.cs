/*
 * Turns a chat session into a handoff summary and continues the work in a fresh session, keeps one
 * long-lived assistant session per system-message kind, and lists or dispatches chat tasks to the
 * account's other machines. SummarizeAndNewSessionAsync calls SummarizeSessionAsync, creates a
 * sibling session in the same directory, switches the view model's current-session state to it and
 * sends the summary as its first prompt. GetOrCreateMessageSessionAsync, MessageSessionExistsAsync
 * and AppendMessageEventAsync share the kind-to-session registry in ConfigService and all live in
 * ConfigService.MessagesDir. DispatchToMachineAsync queues the remote task, records it in
 * ChatDispatchStore and reports it to the dispatch assistant session through
 * AppendMessageEventAsync.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Services.Remote;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
    // MainViewModel 的“会话交接 / 系统消息人设 / 跨机器派发”部分。
    public partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        // ---- 会话总结 ----

        /// <summary>
        /// The session's messages as the export's Markdown (## 我 / ## Clerk, without reasoning or
        /// tool detail), or an error text when they cannot be read.
        /// </summary>
        private async Task<(string Transcript, string Error)> ReadSessionTranscriptAsync(string sid)
        {
            try
            {
                using var resp = await _http.GetAsync("/session/" + Uri.EscapeDataString(sid) + "/message");
                if (!resp.IsSuccessStatusCode)
                    return ("", "读取会话记录失败（HTTP " + (int)resp.StatusCode + "）");
                if (JsonNode.Parse(await resp.Content.ReadAsStringAsync()) is not JsonArray arr)
                    return ("", "会话记录无法识别");
                var sb = new StringBuilder();
                AppendSessionMarkdown(sb, arr);
                var text = sb.ToString();
                return (text, string.IsNullOrWhiteSpace(text) ? "会话还没有可总结的内容" : "");
            }
            catch (Exception ex)
            {
                return ("", "读取会话记录失败：" + ex.Message);
            }
        }

        /// <summary>The first prompt of the continuation session: the handoff summary and what to do with it.</summary>
        private static string BuildSummarySeed(string summary) =>
            "以下是上一个会话的交接摘要。请先阅读并据此接续工作；需要时再向我确认。\n\n" + summary.Trim();

        // 把会话记录压缩成交接摘要；返回 (摘要, 错误说明)，成功时错误为空。
        private async Task<(string Summary, string Error)> SummarizeSessionAsync(string sid)
        {
            // An empty or whitespace transcript ends the summary at once, and the read error is
            // passed through as the error text.
            var (transcript, readError) = await ReadSessionTranscriptAsync(sid);
            if (string.IsNullOrWhiteSpace(transcript))
                return ("", readError);

            // Only the tail of an over-long transcript is kept, because the latest turns matter
            // most for a handoff; if the limit were 8,000, a 10,000-character transcript would
            // keep characters 2,000 onward. The truncated flag later tells the model that earlier
            // content was omitted.
            bool truncated = transcript.Length > SummaryTranscriptMaxChars;
            if (truncated)
                transcript = transcript.Substring(transcript.Length - SummaryTranscriptMaxChars);

            // The light model is used when BuildLightLlm returns one, otherwise the regular model;
            // if neither exists, no request is made.
            var llm = BuildLightLlm() ?? BuildLlm();
            if (llm == null)
                return ("", "没有可用的模型，总结已取消");

            string summary = "";
            string? summaryError = null;
            bool retryShort = false;
            int attempt = 0;
            // There are at most two attempts, and the loop breaks on the first non-empty reply;
            // the first attempt sends the whole kept transcript.
            while (attempt < 2)
            {
                // 第二次为压缩重试：只取末尾较短的一段，并要求更短的输出。
                string body = retryShort
                    ? transcript.Substring(Math.Max(0, transcript.Length - SummaryRetryMaxChars))
                    : transcript;
                // On the retry, the system prompt gains a fifth rule that caps the summary at 600
                // characters and keeps only key conclusions and next steps.
                string systemPrompt = retryShort
                    ? SummarySystemPrompt + "\n5) 本次为压缩重试：总长控制在 600 字以内，只保留最关键的结论与下一步。"
                    : SummarySystemPrompt;
                // The user prompt explains the transcript markup, and it adds the
                // earlier-content-omitted note only when the text was cut by the length limit or
                // by the retry.
                string userPrompt = "以下是会话记录（格式：## 我 = 用户提问，## Clerk = AI 回答；已省略思考过程与工具执行细节"
                    + (truncated || retryShort ? "，更早的内容已省略" : "")
                    + "）：\n\n" + body;
                try
                {
                    // Each attempt gets its own 120-second timeout; a cancelled request throws, is
                    // caught below and counts as a failed attempt.
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120)))
                    {
                        var reply = await llm.CompleteAsync(systemPrompt, userPrompt, SummaryMaxTokens, cts.Token);
                        // A null reply is treated like an empty one, so it records an error and
                        // moves on to the retry.
                        summary = reply?.Trim() ?? "";
                        if (!string.IsNullOrWhiteSpace(summary))
                            break;
                        summaryError = "模型返回为空";
                        DebugLog($"[Summarize] empty content (attempt={attempt + 1}, short={retryShort})");
                    }
                }
                catch (Exception ex)
                {
                    summaryError = ex.Message;
                    DebugLog($"[Summarize] llm failed (attempt={attempt + 1}, short={retryShort}): {ex.Message}");
                }
                // Both an empty reply and an exception reach this point, so the second attempt is
                // always the shortened one.
                retryShort = true;
                attempt++;
            }

            // summaryError holds the failure from the last attempt; the fallback text covers the
            // case where no error was recorded.
            if (string.IsNullOrWhiteSpace(summary))
                return ("", "总结失败：" + (summaryError ?? "返回为空"));
            return (summary, "");
        }

        // 总结当前会话，并在同目录新建会话、以摘要作为首条消息继续；旧会话保留。
        public async Task SummarizeAndNewSessionAsync(string sessionId)
        {
            // Returns without any toast while the client is not ready; an empty sessionId means
            // the current session.
            if (!_isReady) return;
            string sid = string.IsNullOrEmpty(sessionId) ? _sessionId : sessionId;
            if (string.IsNullOrEmpty(sid))
            {
                NotifyToast("没有可总结的会话", "error", null, null);
                return;
            }
            // A session that is still generating cannot be summarized, because its transcript
            // would be incomplete.
            if (StreamsFor(sid).Streaming)
            {
                NotifyToast("该会话正在生成中，请先停止再总结", "error", null, null);
                return;
            }

            NotifyToast("正在总结当前会话…", "info", null, null);
            var (summary, error) = await SummarizeSessionAsync(sid);
            if (string.IsNullOrWhiteSpace(summary))
            {
                NotifyToast(error, "error", null, null);
                return;
            }

            // The continuation lives in the same directory as the old session, or in the current
            // workspace when that directory is unknown.
            string dir = SessionDirOf(sid);
            if (string.IsNullOrEmpty(dir))
                dir = _workspacePath;

            string newId;
            try
            {
                newId = await _server.CreateSessionAsync(dir);
            }
            catch (Exception ex)
            {
                DebugLog("[Summarize] create session failed: " + ex.Message);
                NotifyToast("新建会话失败：" + ex.Message, "error", null, null);
                return;
            }
            // An empty id without an exception is also treated as a failed creation, and the
            // summary is discarded.
            if (string.IsNullOrEmpty(newId))
            {
                NotifyToast("新建会话失败，总结已取消", "error", null, null);
                return;
            }

            // 新会话沿用旧标题（截断到 24 字）并加「（续）」。
            try
            {
                // The title comes first from the stored title, then from the Sessions list, then
                // empty; trailing dots are stripped. A 30-character title becomes its first 24
                // characters plus the continuation suffix, and an empty title sets none. Any
                // exception here only costs the title.
                var title = (ConfigService.GetSessionTitle(sid) ?? Sessions.FirstOrDefault(x => x.Id == sid)?.Title ?? "")
                    .Trim().TrimEnd('.').Trim();
                if (title.Length > 0)
                {
                    if (title.Length > 24)
                        title = title.Substring(0, 24);
                    ConfigService.SetSessionTitle(newId, title + "（续）");
                }
            }
            catch
            {
            }

            // This switches the current session to the new one. Clearing the synced ids and mode
            // makes the following sync calls push model and agent settings again, and the agent
            // mode is forced back to build.
            SetSessionDir(newId, dir);
            _sessionId = newId;
            _syncedSessionId = "";
            _syncedAgentSessionId = "";
            _syncedAgentMode = "";
            _agentMode = "build";
            OnPropertyChanged("AgentMode");
            MarkSessionOpened(newId);
            EnsureSessionInList();
            // The old conversation is cleared from the web view before the seed message is shown.
            _window?.RunScriptAsync("window.clerk.clearMessages()");
            IsProcessing = false;
            PushUiState();

            // The two sync calls run before the prompt, so the new session carries the current
            // model and agent settings.
            string seed = BuildSummarySeed(summary);
            await SyncSessionModelAsync(null, null);
            await SyncSessionAgentAsync(null, null);
            object[] parts = new object[] { new { type = "text", text = seed } };
            // The seed is recorded as the last prompt (parts, agent, session) like any user-sent
            // prompt, and no user message id is known yet.
            _lastPromptParts = parts;
            _lastPromptAgent = _agentMode;
            _lastPromptSessionId = newId;
            _lastUserMessageId = "";
            // The seed is echoed as a user bubble. startAssistant is awaited so the assistant
            // placeholder exists before streaming starts.
            _window?.RunScriptAsync("addMsg('user'," + JsStr(seed) + ")");
            if (_window != null)
                await _window.RunScriptAsync("startAssistant()");

            // The stream state is reset and flagged as streaming, and IsProcessing is set before
            // sending; the catch block below undoes both if sending fails.
            var stream = StreamsFor(newId);
            stream.Reset();
            stream.Streaming = true;
            stream.LastUserMsgMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            IsProcessing = true;
            MarkSessionRunning(newId, "build", seed);
            try
            {
                // The event subscription for the directory is ensured before the prompt goes out,
                // so the reply's events can be received.
                await EnsureSseForAsync(dir);
                await _server.SendPromptAsync(newId, parts, "build", null, null);
            }
            catch (Exception ex)
            {
                // The new session is kept even when the seed fails to send; the error is shown in
                // the chat and as a toast, and the session list is reloaded.
                StreamsFor(newId).Streaming = false;
                IsProcessing = false;
                DebugLog("[Summarize] send seed failed: " + ex.Message);
                _window?.RunScriptAsync("addMsg('error'," + JsStr("启动新会话失败：" + ex.Message) + ")");
                NotifyToast("新会话已建好，但摘要下发失败：" + ex.Message, "error", null, null);
                _ = LoadSessionsAsync();
                return;
            }
            // The list reload is not awaited, so the success toast shows right away.
            _ = LoadSessionsAsync();
            NotifyToast("已在新会话继续（旧会话已保留）", "success", null, null);
        }

        // ---- 系统消息人设会话 ----

        internal static string PersonaTitle(string kind)
        {
            // Maps a system-message kind to the display title of its assistant session; any other
            // kind gets the generic title.
            switch (kind)
            {
                case MsgKindClientUpdate:
                    return "应用小助手";
                case MsgKindSkillReview:
                    return "技能大师";
                case MsgKindTaskDispatch:
                    return "任务调度员";
                default:
                    return "系统消息";
            }
        }

        // 在消息目录写入人设说明 AGENTS.md（进程内只写一次）。
        private static void EnsureMessagePersonaFile()
        {
            // The static flag is set before writing, so a failed write is not retried during this
            // process.
            if (_messagePersonaWritten) return;
            _messagePersonaWritten = true;
            try
            {
                Directory.CreateDirectory(ConfigService.MessagesDir);
                // Markdown instructions for the assistant in the messages directory, covering tool
                // order, confirmations and which actions need an explicit request. Each first call
                // in a process overwrites the file.
                string content =
                    "# Clerk 消息人设\r\n\r\n" +
                    "本目录存放客户端系统消息人设会话：应用小助手 / 技能大师 / 任务派发员。\r\n\r\n" +
                    "## 通用规则\r\n\r\n" +
                    "- 你是 Clerk 客户端的「应用小助手」，负责版本更新、使用指南、反馈意见、企业微信绑定四类问题。\r\n" +
                    "- 先判断用户意图，再调用对应工具；不要凭记忆编造版本号、功能入口或绑定状态。\r\n" +
                    "- 回答用中文、短句、分步骤；能给操作路径就给路径（例如：头像菜单 → 设置 → 版本）。\r\n" +
                    "- 工具失败或没有数据时如实说明，并给出下一步建议；不要假装成功。\r\n" +
                    "- 用户没有要求时，不要主动执行有副作用的操作（升级、解绑、提交反馈等）。\r\n\r\n" +
                    "## 版本更新\r\n\r\n" +
                    "- 用户问版本、有没有新版本、更新了什么、最近更新、更新日志时，先调用 `client_update_check`。\r\n" +
                    "- 有更新时，再调用 `client_changelog`（scope 可用 `after_current` 或 `latest`），按版本分组挑 3-6 条最重要的内容说明。\r\n" +
                    "- 没有更新时，明确说当前已是最新版本，不要编造新版本号。\r\n" +
                    "- 有更新时，调用 `client_update_ask` 显示升级确认卡片（单选：立即升级 / 稍后再说），不要再用 `question` 工具询问；卡片会直接处理升级。\r\n" +
                    "- 只有用户明确说「直接升级 / 现在就升」时才调用 `client_upgrade`；升级会重启客户端，提醒用户保存工作。\r\n" +
                    "- 工具失败时说明失败原因，不要猜测版本号。\r\n\r\n" +
                    "## 使用指南\r\n\r\n" +
                    "- 用户从菜单问「我想了解使用说明，有哪些模块？」时：调用 `client_guide_read`（无参数）获取目录，列出可了解的模块（不要贴全文），再用 `question` 让用户选择想了解的模块（可自定义输入）。\r\n" +
                    "- 用户选定模块后，调用 `client_guide_read(section=模块名)` 读取该节，按指南内容回答；不要一次贴完整篇指南。\r\n" +
                    "- 用户问具体操作时，用 `client_guide_read(query=问题关键词)` 查找相关章节，只依据指南回答；指南没有覆盖时明确说「指南里没有写」，建议提交反馈或联系管理员。\r\n" +
                    "- **只有用户明确说「打开完整指南 / 看全文 / 弹窗」时，才调用 `client_guide_open`。** 普通问答和菜单点进来都不要自动打开完整指南。\r\n\r\n" +
                    "## 反馈意见\r\n\r\n" +
                    "- 用户从菜单进入反馈模式后，会看到输入框已预填「反馈问题：」，并已自动附上当前界面截图；用户补充问题并可能粘贴截图/文件。不要调用 `client_feedback_form` 弹窗，也不要自动提交。\r\n" +
                    "- 帮用户整理反馈：优先问清现象、复现步骤、期望结果、影响范围；不要追问敏感信息。可以适当追问 1-2 个关键点。\r\n" +
                    "- 整理成一段反馈后，用 `question` 让用户选择「提交 / 继续修改 / 取消」；**用户明确选择提交后，才调用 `client_feedback_submit`（confirm=true）**。附件会自动使用用户在对话中粘贴的截图/文件，不需要再让用户上传。\r\n" +
                    "- 用户选择取消时，调用 `client_feedback_cancel`，不要提交。\r\n" +
                    "- 提交成功后告知「已提交到云端」；提交失败保留内容，说明失败原因并允许重试。\r\n" +
                    "- **只有用户明确说「弹窗 / 打开提交框 / 用表单」时，才调用 `client_feedback_form`。** 普通反馈不要弹窗。\r\n\r\n" +
                    "## 企业微信绑定\r\n\r\n" +
                    "- 用户问「企业微信怎么绑定 / 有没有绑定 / 绑定状态」时，必须先调用 `client_wecom_status`。\r\n" +
                    "- 回答开头先明确当前状态：已绑定 / 未绑定 / 有待确认申请。\r\n" +
                    "- 已绑定：展示企业微信账号、绑定机器、绑定时间；问用户是否需要解绑；不要给“生成绑定码”的步骤。\r\n" +
                    "- 未绑定：调用 `client_wecom_bind_code` 生成 6 位绑定码。回复时必须告诉用户在手机企业微信里找到机器人「Clerk Bit」，并原样发送完整指令 `Clerk 绑定 <绑定码>`（例如 `Clerk 绑定 123456`）——「绑定」两个字不能省略，也不能只让用户发送 6 位数字；10 分钟内有效。\r\n" +
                    "- 已有待确认申请：提示用户使用界面上的确认卡片；不要重复生成绑定码。\r\n" +
                    "- 用户要解绑时调用 `client_wecom_unbind`；客户端会显示 question 单选确认卡片，用户确认后才会真正解绑，不要再用 question 工具重复询问。\r\n" +
                    "- 不要索要密码、验证码；不要替用户点击同意/拒绝绑定；不要编造绑定状态。\r\n";
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(Path.Combine(ConfigService.MessagesDir, "AGENTS.md"), content, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                LogService.Error("[Message] write persona AGENTS.md failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reapplies the persona title to each registered message session; kinds with no registered
        /// session are skipped.
        /// </summary>
        private static void RefreshPersonaTitles()
        {
            foreach (var kind in new[] { MsgKindClientUpdate, MsgKindSkillReview, MsgKindTaskDispatch })
            {
                var sid = ConfigService.GetMessageSession(kind);
                if (!string.IsNullOrEmpty(sid))
                    ConfigService.SetSessionTitle(sid, PersonaTitle(kind));
            }
        }

        // 取已登记且仍存在的人设会话；否则在消息目录新建一个并登记。
        private async Task<string?> GetOrCreateMessageSessionAsync(string kind, string title)
        {
            // Reuse requires a registered id that the server still lists; otherwise a new session
            // is created, registered and titled.
            if (string.IsNullOrEmpty(kind)) return null;
            try
            {
                var existing = ConfigService.GetMessageSession(kind);
                bool exists = !string.IsNullOrEmpty(existing);
                // The registry alone is not trusted: the id must still appear in the server's
                // session listing.
                if (exists)
                    exists = await MessageSessionExistsAsync(existing);
                if (exists)
                {
                    ConfigService.SetSessionTitle(existing, title);
                    await EnsureSseForAsync(ConfigService.MessagesDir);
                    return existing;
                }
                // Reusing an existing session works before the client is ready, but creating one
                // does not.
                if (!_isReady) return null;

                var dir = ConfigService.MessagesDir;
                try
                {
                    // A failure to create the directory is ignored, and session creation is still
                    // attempted.
                    Directory.CreateDirectory(dir);
                }
                catch
                {
                }
                var id = await _server.CreateSessionAsync(dir);
                if (string.IsNullOrEmpty(id)) return null;
                SetSessionDir(id, dir);
                // Registering kind to id is what lets later calls reuse this session.
                ConfigService.SetMessageSession(kind, id);
                ConfigService.SetSessionTitle(id, title);
                await EnsureSseForAsync(dir);
                _ = LoadSessionsAsync();
                return id;
            }
            catch (Exception ex)
            {
                // Any failure, including from the server call, yields null, which callers treat as
                // no session.
                DebugLog("[Message] get-or-create persona session failed: " + ex.Message);
                return null;
            }
        }

        private async Task<bool> MessageSessionExistsAsync(string sessionId)
        {
            try
            {
                // Lists the messages directory's sessions (200 is passed to SessionsUrl) and looks
                // for an exact ordinal id match. A non-success status, a non-array body or any
                // exception counts as not existing.
                using (var resp = await _http.GetAsync(_server.SessionsUrl(ConfigService.MessagesDir, 200)))
                {
                    if (!resp.IsSuccessStatusCode) return false;
                    var sessions = JsonNode.Parse(await resp.Content.ReadAsStringAsync())?.AsArray();
                    if (sessions == null) return false;
                    return sessions.Any(s => string.Equals(s?["id"]?.GetValue<string>(), sessionId, StringComparison.Ordinal));
                }
            }
            catch
            {
                return false;
            }
        }

        // 向人设会话追加一条事件指令；会话失效时清掉登记并重试一次。
        private async Task<bool> AppendMessageEventAsync(string kind, string title, string directive)
        {
            // At most two tries; the second one runs only if sending failed on the first.
            int attempt = 0;
            while (attempt < 2)
            {
                var id = await GetOrCreateMessageSessionAsync(kind, title);
                if (string.IsNullOrEmpty(id)) return false;
                try
                {
                    var dir = SessionDirOf(id);
                    if (string.IsNullOrEmpty(dir))
                        dir = ConfigService.MessagesDir;
                    // The directory is passed as an escaped query parameter on the reject calls,
                    // and it is omitted when empty.
                    var dirQuery = string.IsNullOrEmpty(dir) ? "" : "?directory=" + Uri.EscapeDataString(dir);

                    // 先拒掉挂起的提问，避免新指令被未答的 question 卡住。
                    var stream = StreamsFor(id);
                    // Each pending question is rejected on the server first, so an unanswered
                    // question cannot block the new directive. ToList snapshots the list, asks
                    // without an id are skipped, and reject errors are ignored.
                    foreach (var ask in stream.PendingAsks.Where(a => a.Kind == "question").ToList())
                    {
                        var questionId = ask.Props?["id"]?.GetValue<string>();
                        if (string.IsNullOrEmpty(questionId)) continue;
                        try
                        {
                            (await _http.PostAsync("/question/" + questionId + "/reject" + dirQuery, null)).Dispose();
                        }
                        catch
                        {
                        }
                    }
                    // All pending asks are cleared locally, not only questions.
                    stream.PendingAsks.Clear();

                    object[] parts = new object[] { new { type = "text", text = directive } };
                    // The session is marked running before the prompt is sent, and the directive
                    // always runs in build mode.
                    MarkSessionRunning(id, "build", directive);
                    await _server.SendPromptAsync(id, parts, "build", null, null);
                    await EnsureSseForAsync(dir);
                    _ = LoadSessionsAsync();
                    return true;
                }
                catch (Exception ex)
                {
                    DebugLog("[Message] append event failed (attempt " + attempt + "): " + ex.Message);
                    // The registration is cleared only when the session has disappeared, so the
                    // next loop's GetOrCreate builds a new one; otherwise the retry uses the same
                    // session again.
                    if (!await MessageSessionExistsAsync(id))
                        ConfigService.SetMessageSession(kind, null);
                }
                attempt++;
            }
            return false;
        }

        // ---- 跨机器派发 ----

        public async Task<string> ListMachinesJsonAsync()
        {
            // Always returns a JSON array string; it stays empty when there is no token service,
            // the worker list can't be parsed, or an exception occurs.
            var result = new JsonArray();
            try
            {
                if (_tokenService == null)
                    return result.ToJsonString();

                var workerApi = new WorkerApiService(_tokenService, SiteUrl);
                var workersJson = await workerApi.GetWorkersJsonAsync();
                var workers = JsonNode.Parse(workersJson)?.AsArray();
                if (workers == null)
                    return result.ToJsonString();

                // 正在远程控制中的机器：角色 / 对端机器 / 状态。
                var busyByMachine = new Dictionary<string, (string Role, string With, int State)>(StringComparer.OrdinalIgnoreCase);
                // Remote-control status is optional: if fetching it fails, every machine is
                // reported as not busy.
                try
                {
                    foreach (var remote in await new RemoteApiService(_tokenService, SiteUrl).GetActiveAsync())
                    {
                        if (!string.IsNullOrWhiteSpace(remote.TargetMachineName))
                            busyByMachine[remote.TargetMachineName] = ("target", remote.ControllerMachineName ?? "", remote.State);
                        if (!string.IsNullOrWhiteSpace(remote.ControllerMachineName))
                            busyByMachine[remote.ControllerMachineName] = ("controller", remote.TargetMachineName ?? "", remote.State);
                    }
                }
                catch
                {
                }

                foreach (var worker in workers)
                {
                    // Null entries and workers without a machine name are skipped.
                    if (worker == null) continue;
                    var machineName = worker["machineName"]?.GetValue<string>() ?? "";
                    if (string.IsNullOrWhiteSpace(machineName)) continue;

                    // 任务工作区在前，其次最近使用，再按名称排序。
                    var entries = new List<(int Rank, string Name, JsonObject Node)>();
                    // Workspaces are ranked with task workspaces at 0, last used at 1 and others
                    // at 2, then sorted by name case-insensitively. Entries without a path are
                    // dropped, and a missing name falls back to the last path segment, so a path
                    // ending in the folder app with a trailing backslash gives app.
                    if (worker["workspaces"] is JsonArray workspaceNodes)
                    {
                        foreach (var ws in workspaceNodes)
                        {
                            var path = ws?["path"]?.GetValue<string>() ?? "";
                            if (string.IsNullOrWhiteSpace(path)) continue;
                            bool isTaskWorkspace = ws?["isTaskWorkspace"]?.GetValue<bool>() ?? false;
                            bool lastUsed = ws?["lastUsed"]?.GetValue<bool>() ?? false;
                            var name = ws?["name"]?.GetValue<string>() ?? Path.GetFileName(path.TrimEnd('\\', '/'));
                            entries.Add((isTaskWorkspace ? 0 : lastUsed ? 1 : 2, name ?? "", new JsonObject
                            {
                                ["name"] = name,
                                ["path"] = path,
                                ["lastUsed"] = lastUsed,
                                ["isTaskWorkspace"] = isTaskWorkspace,
                                ["gitRemote"] = ws?["gitRemote"]?.GetValue<string>() ?? ""
                            }));
                        }
                    }
                    var workspaces = new JsonArray();
                    foreach (var entry in entries.OrderBy(x => x.Rank).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                        workspaces.Add(entry.Node);

                    // The busy fields fall back to empty strings and a state of -1 when the
                    // machine has no active remote session.
                    bool busy = busyByMachine.TryGetValue(machineName, out var busyInfo);
                    // The output object is built fresh with defaults for missing fields; isLocal
                    // compares against this client's reported machine name, ignoring case.
                    result.Add(new JsonObject
                    {
                        ["id"] = worker["id"]?.GetValue<string>() ?? "",
                        ["machineName"] = machineName,
                        ["clientVersion"] = worker["clientVersion"]?.GetValue<string>() ?? "",
                        ["online"] = IsWorkerOnline(worker["heartbeatAt"]?.GetValue<string>()),
                        ["allowRemoteControl"] = worker["allowRemoteControl"]?.GetValue<bool>() ?? false,
                        ["allowRemoteDesktop"] = worker["allowRemoteDesktop"]?.GetValue<bool>() ?? false,
                        ["status"] = worker["status"]?.GetValue<string>() ?? "",
                        ["currentTaskId"] = worker["currentTaskId"]?.GetValue<string>() ?? "",
                        ["isLocal"] = string.Equals(machineName, ConfigService.ReportMachineName, StringComparison.OrdinalIgnoreCase),
                        ["remoteBusy"] = busy,
                        ["remoteBusyRole"] = busy ? busyInfo.Role : "",
                        ["remoteBusyWith"] = busy ? busyInfo.With : "",
                        ["remoteBusyState"] = busy ? busyInfo.State : -1,
                        ["workspaces"] = workspaces
                    });
                }
            }
            catch (Exception ex)
            {
                // A failure partway through returns the machines already added.
                DebugLog("[dispatch] list machines failed: " + ex.Message);
            }
            return result.ToJsonString();
        }

        // 心跳在 5 分钟内视为在线。
        private static bool IsWorkerOnline(string? heartbeatAt)
        {
            // A missing or unparseable heartbeat means offline. A timestamp without an offset is
            // assumed to be UTC, and one with an offset is converted to UTC. A heartbeat 4 minutes
            // old counts as online, and one 6 minutes old does not.
            if (string.IsNullOrWhiteSpace(heartbeatAt)) return false;
            if (DateTime.TryParse(heartbeatAt, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var heartbeat))
                return heartbeat >= DateTime.UtcNow.AddMinutes(-5);
            return false;
        }

        public async Task<string> DispatchToMachineAsync(string machineName, string text, string workspacePath, string sessionId)
        {
            try
            {
                // The checks run in order: permission (a null permission counts as denied),
                // readiness, the three required inputs, no attachments, then the session; the
                // first failure returns an error JSON.
                if (!ConfigService.CanUseTask.GetValueOrDefault())
                    return ErrorJson("当前账号没有任务执行权限（TaskRunner）。");
                if (_tokenService == null || !IsReady)
                    return ErrorJson("本地服务尚未就绪，请稍后再试。");

                var machine = (machineName ?? "").Trim();
                var message = (text ?? "").Trim();
                var workspace = (workspacePath ?? "").Trim();
                if (machine.Length == 0)
                    return ErrorJson("请先选择目标机器。");
                if (message.Length == 0)
                    return ErrorJson("消息内容为空。");
                if (workspace.Length == 0)
                    return ErrorJson("请先选择执行目录。");
                // Dispatch is refused while any file is attached, because only text is sent to the
                // other machine.
                if (UploadedFiles.Count > 0)
                    return ErrorJson("暂不支持向其它机器派发附件，请先移除附件。");

                var sid = string.IsNullOrWhiteSpace(sessionId) ? _sessionId : sessionId;
                if (string.IsNullOrEmpty(sid))
                    return ErrorJson("没有活动会话。");
                // An explicit sessionId must equal the current session, so dispatching from a
                // background session is rejected.
                if (!string.Equals(sid, _sessionId, StringComparison.Ordinal))
                    return ErrorJson("只能在当前会话里派发。");

                var dispatch = await new WorkerApiService(_tokenService, SiteUrl).ChatDispatchAsync(machine, message, workspace, sid);
                // A dispatch without a task id is reported as an error and is not recorded.
                if (string.IsNullOrWhiteSpace(dispatch.TaskId))
                    return ErrorJson("服务端未返回任务 Id。");

                var sessionDir = SessionDirOf(sid);
                if (string.IsNullOrEmpty(sessionDir))
                    sessionDir = _workspacePath;
                // The record links the task to the originating session and its directory, falling
                // back to the current workspace, and it uses the server-returned machine, path and
                // title.
                ChatDispatchStore.Upsert(new ChatDispatchStore.Entry
                {
                    TaskId = dispatch.TaskId,
                    SessionId = sid,
                    SessionDir = sessionDir ?? "",
                    Machine = dispatch.MachineName,
                    WorkspacePath = dispatch.WorkspacePath,
                    Title = dispatch.Title,
                    CreatedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                });

                // The directive uses the values confirmed by the server, adds an offline note when
                // the machine is not online, and asks the assistant to report results in that
                // session.
                var directive = "【任务派发】已派发到 " + dispatch.MachineName + "（任务 " + dispatch.TaskId + "）\n任务：" + dispatch.Title
                    + "\n执行目录：" + dispatch.WorkspacePath
                    + (dispatch.Online ? "" : "\n该机器当前离线，上线后自动执行。")
                    + "\n任务结束后在这里汇报结果要点。";
                // Not awaited: whether the event reaches the dispatch assistant session does not
                // change the success returned here.
                _ = AppendMessageEventAsync(MsgKindTaskDispatch, PersonaTitle(MsgKindTaskDispatch), directive);

                // The success JSON mirrors the dispatch, and its message mentions the offline case
                // so the UI can show it as is.
                return JsonSerializer.Serialize(new
                {
                    success = true,
                    taskId = dispatch.TaskId,
                    title = dispatch.Title,
                    machineName = dispatch.MachineName,
                    workspacePath = dispatch.WorkspacePath,
                    online = dispatch.Online,
                    message = dispatch.Online
                        ? "已派发到 " + dispatch.MachineName
                        : "已派发到 " + dispatch.MachineName + "（当前离线，上线后执行）"
                });
            }
            catch (Exception ex)
            {
                DebugLog("[dispatch] failed: " + ex.Message);
                // Any exception, including from the API call, becomes an error JSON carrying its
                // message, so this method never throws.
                return ErrorJson(ex.Message);
            }
        }
    }
}
