/*
 * Keeps per-account folder state (recent folders, default folder, last model) in small local files
 * and drives the folder menu actions and the switch between the message view and the work view. It
 * also runs the built-in helper, which turns a topic into a fixed prompt for a dedicated helper
 * session, or handles the topic locally when the local service is not ready or that session cannot
 * be opened. Confirmation cards for upgrading and unbinding are shown through window scripts. Each
 * card's answer callback is stored in _localQuestionHandlers under the card id, guarded by
 * _localQuestionGate. Feedback mode captures a screenshot first, opens the helper session,
 * attaches the image, gathers pasted uploads and, on a confirmed submit, packs the attachments as
 * base64 JSON. UI work goes through InvokeUiAsync or the dispatcher, and most file errors are
 * swallowed, so a missing or unreadable file gives an empty result instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Views;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
    /// <summary>
    /// Main view model — manages state and coordinates services.
    /// </summary>
    public partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>读取最近工作区列表；自动剔除已不存在的目录。</summary>
        private static List<string> LoadWorkspaceHistory()
        {
            // The list is declared outside the try, so a read error partway through still returns
            // the folders gathered so far, and a missing file gives an empty list.
            var list = new List<string>();
            try
            {
                if (File.Exists(WorkspaceHistoryFile))
                    foreach (var ln in File.ReadAllLines(WorkspaceHistoryFile))
                    {
                        // Each line is trimmed and normalized before checks. Entries that
                        // normalize to empty or point to a folder that no longer exists are
                        // dropped. When two lines normalize to paths that differ only in letter
                        // case, only the first is kept, so the saved most-recent-first order
                        // survives.
                        var d = ConfigService.NormalizeWorkspacePath(ln.Trim());
                        if (!string.IsNullOrEmpty(d) && Directory.Exists(d) &&
                            !list.Exists(x => string.Equals(x, d, StringComparison.OrdinalIgnoreCase)))
                            list.Add(d);
                    }
            }
            catch
            {
            }

            return list;
        }

        /// <summary>账号内工作区/偏好随 config / ClerkServices 一起切换，本地 default_workspace.txt 不参与。</summary>
        private void ReloadAccountWorkspaceState()
        {
            try
            {
                // The default folder is loaded first and the initial pick second. An empty history
                // is seeded with that pick, so the menu is never blank while a usable folder
                // exists.
                _defaultWorkspace = LoadDefaultWorkspace();
                var pick = LoadInitialDirectory();
                _workspaceHistory = LoadWorkspaceHistory();
                if (_workspaceHistory.Count == 0 && Directory.Exists(pick))
                    _workspaceHistory.Add(pick);
                // The switch happens only when the pick exists and differs from the current path
                // (ignoring case). Reloading the same account therefore does not reset the server
                // work directory or rescan git repositories.
                if (!string.IsNullOrEmpty(pick) && Directory.Exists(pick) &&
                    !string.Equals(ConfigService.NormalizeWorkspacePath(pick), _workspacePath, StringComparison.OrdinalIgnoreCase))
                {
                    // The normalized path is assigned before the server and the git refresh read
                    // it, and before the property notifications fire. This keeps the field, the
                    // server and the bound UI pointing at the same folder.
                    _workspacePath = ConfigService.NormalizeWorkspacePath(pick);
                    _server.WorkDir = _workspacePath;
                    RefreshGitRepos(_workspacePath);
                    OnPropertyChanged(nameof(WorkspacePath));
                    OnPropertyChanged(nameof(WorkspaceDisplay));
                }
            }
            catch (Exception ex)
            {
                // Any failure leaves the previous workspace in place and is only logged.
                DebugLog($"ReloadAccountWorkspaceState failed: {ex.Message}");
            }
        }

        private static void SaveWorkspaceHistory(IEnumerable<string> dirs)
        {
            try
            {
                // The parent folder is created first because WriteAllLines does not create
                // directories. Write errors are ignored, so the in-memory history stays correct
                // but may not be persisted.
                var d = Path.GetDirectoryName(WorkspaceHistoryFile);
                if (!string.IsNullOrEmpty(d)) Directory.CreateDirectory(d);
                File.WriteAllLines(WorkspaceHistoryFile, dirs);
            }
            catch
            {
            }
        }

        /// <summary>将目录记入最近访问（去重置顶、截断、持久化）。</summary>
        private void RecordWorkspace(string path)
        {
            // Moves a folder to the front. With history [B, A, C] and a limit of 3, recording A
            // gives [A, B, C], and recording D then gives [D, A, B, C], trimmed to [D, A, B].
            if (string.IsNullOrEmpty(path))
                return;
            var norm = ConfigService.NormalizeWorkspacePath(path);
            if (norm.Length == 0)
                return;
            // Both sides are normalized before comparing, so an older entry saved in a different
            // form or case is replaced instead of duplicated.
            _workspaceHistory.RemoveAll(d =>
                string.Equals(ConfigService.NormalizeWorkspacePath(d), norm, StringComparison.OrdinalIgnoreCase));
            _workspaceHistory.Insert(0, norm);
            if (_workspaceHistory.Count > WorkspaceHistoryMax)
                _workspaceHistory.RemoveRange(WorkspaceHistoryMax, _workspaceHistory.Count - WorkspaceHistoryMax);
            SaveWorkspaceHistory(_workspaceHistory);
        }

        /// <summary>
        /// Returns null when the file is missing, holds only whitespace, or cannot be read, so
        /// callers must keep their own fallback model.
        /// </summary>
        private static string? LoadLastModel()
        {
            try
            {
                if (File.Exists(LastModelFile))
                {
                    var m = File.ReadAllText(LastModelFile).Trim();
                    if (!string.IsNullOrEmpty(m))
                        return m;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// The directory is created before writing. Any failure is ignored, so the choice is simply
        /// not remembered.
        /// </summary>
        private static void SaveLastModel(string modelId)
        {
            try
            {
                var d = Path.GetDirectoryName(LastModelFile);
                if (!string.IsNullOrEmpty(d)) Directory.CreateDirectory(d);
                File.WriteAllText(LastModelFile, modelId);
            }
            catch
            {
            }
        }

        // ---- 工作区菜单（顶栏下拉：选择/默认/最近） ----

        /// <summary>工具栏"选择目录"：浏览新目录并切换工作区。</summary>
        public async Task SelectWorkspaceAsync()
        {
            // The picker opens at the current folder. An empty result means the user cancelled.
            var picked = ModernFolderPicker.Pick(_window, "选择工作目录", _workspacePath);
            if (string.IsNullOrEmpty(picked))
                return;
            // 已经在用这个目录（含系统小助手）：只显示其聊天，绝不重启 catpaw、丢上下文。
            if (string.Equals(picked, _workspacePath, StringComparison.OrdinalIgnoreCase))
            {
                RecordWorkspace(picked);
                PushUiState();
                _window?.FocusInput();
                return;
            }

            await ApplyWorkspaceAsync(picked);
        }

        /// <summary>repos 菜单"移除"：只从列表删除，绝不碰磁盘目录。</summary>
        public void RemoveWorkspaceFromHistory(string path)
        {
            // Entries are compared as raw strings ignoring case, not normalized. The path passed
            // in must therefore match the stored normalized form apart from letter case.
            if (string.IsNullOrEmpty(path))
                return;
            // 只从最近workspace列表移除目录引用，绝不删磁盘目录
            _workspaceHistory.RemoveAll(d => string.Equals(d, path, StringComparison.OrdinalIgnoreCase));
            SaveWorkspaceHistory(_workspaceHistory);
            PushUiState();
        }

        /// <summary>"打开"按钮：用系统文件管理器打开该目录。</summary>
        public void OpenWorkspaceFolder(string path)
        {
            // An empty argument falls back to the current folder. Folders that do not exist are
            // ignored silently.
            var p = string.IsNullOrEmpty(path) ? _workspacePath : path;
            if (string.IsNullOrEmpty(p) || !Directory.Exists(p))
                return;
            try
            {
                // UseShellExecute makes the shell open the folder in the system file manager
                // instead of trying to run it as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = p, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                DebugLog($"OpenWorkspaceFolder failed: {ex.Message}");
            }
        }

        /// <summary>复制工作区路径到剪贴板，并提示一条消息。</summary>
        public void CopyWorkspacePath(string path)
        {
            // Same fallback as opening: an empty argument means the current folder.
            var p = string.IsNullOrEmpty(path) ? _workspacePath : path;
            if (string.IsNullOrEmpty(p))
                return;

            try
            {
                // When the clipboard write fails, nothing is shown, so the confirmation message
                // appears only after a successful copy.
                if (!ClipboardService.TrySetText(p))
                    return;
                _window?.RunScriptAsync($"addMsg('system',{JsStr("已复制路径：" + p)})");
            }
            catch (Exception ex)
            {
                DebugLog($"CopyWorkspacePath failed: {ex.Message}");
            }
        }

        /// <summary>"设为默认"：设为默认工作区；再次点击当前默认则取消。</summary>
        public void SetDefaultWorkspace(string path)
        {
            // Works as a toggle. Clearing is checked first and does not require the folder to
            // exist, so a default whose folder was deleted can still be unset.
            if (string.IsNullOrEmpty(path))
                return;

            // Toggle: clicking current default removes default
            if (string.Equals(path, _defaultWorkspace, StringComparison.OrdinalIgnoreCase))
            {
                _defaultWorkspace = "";
                SaveDefaultWorkspace(null);
                PushUiState();
                _window?.RunScriptAsync($"addMsg('system',{JsStr("已取消默认工作区：" + path)})");
                return;
            }

            // Normal: set new default
            if (!Directory.Exists(path))
                return;
            // The path is stored as given, not normalized. Later toggling depends on the caller
            // passing the same string apart from letter case.
            _defaultWorkspace = path;
            SaveDefaultWorkspace(path);
            PushUiState();
            _window?.RunScriptAsync($"addMsg('system',{JsStr("已设为默认工作区：" + path)})");
        }

        /// <summary>第一次进入工作区时标记使用说明已自动打开过（只弹一次，再进不弹）。</summary>
        public void MarkGuideSeen()
        {
            try
            {
                // Saves the guide-seen marker and then refreshes UI state so the page stops
                // opening the guide automatically. Errors are ignored.
                ConfigService.SaveGuideSeenVersion(null);
                PushUiState();
            }
            catch
            { }
        }

        public string DefaultWorkspace => _defaultWorkspace;

        /// <summary>当前是否在工作区的消息模式界面（而非工作模式 ACP）。</summary>
        public bool IsMessageSpace => _messageSpace;

        public string MessageFilter => _messageFilter;

        /// <summary>当前工作目录：优先最近访问里选过的，回落到初始/当前目录。</summary>
        public string WorkDir
        {
            // Returns _workDir when it is set, otherwise the current workspace path. It is empty
            // only when both are empty.
            get
            {
                if (!string.IsNullOrEmpty(_workDir))
                    return _workDir;
                return _workspacePath;
            }
        }

        /// <summary>打开工作区消息界面。</summary>
        public void OpenMessageSpace(string filter) => _ = OpenMessageSpaceAsync(filter, closeIm: true);

        /// <summary>dock 行"对应工作目录"：切回该目录的工作模式。</summary>
        public void OpenWorkSpace() => _ = OpenWorkSpaceAsync();

        /// <summary>
        /// Outside the message view this only focuses the input, because the work view is already
        /// showing.
        /// </summary>
        private async Task OpenWorkSpaceAsync()
        {
            // 顶栏工作区标签：只在消息界面里回到工作区（对齐 catpawViewButton）。
            if (!_messageSpace)
            { _window?.FocusInput(); return; }
            // A missing or deleted folder shows an error message instead of switching.
            var dir = WorkDir;
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            { _window?.RunScriptAsync($"addMsg('error',{JsStr("没有可用的工作目录，请先添加工作区。")})"); return; }
            // 切回工作区界面（清掉消息界面态；该目录由 ApplyWorkspaceAsync 已置顶于最近列表）
            CloseImConversation();
            _messageSpace = false;
            _selectFirstOnApply = false;
            _selectFirstSessionHint = false;
            await ApplyWorkspaceAsync(dir);
            PushUiState();
        }

        /// <summary>点击托盘"Clerk 客户端更新"或服务端 client-update ask 时调用：复用或新建固定 kind 的会话并弹更新卡。</summary>
        public async Task OpenClientUpdateSessionAsync()
        {
            // A helper session is created only when the service is ready and none is stored yet.
            // The stored id is then read again, because creation may have saved one.
            if (IsReady && string.IsNullOrEmpty(ConfigService.GetMessageSession(MsgKindClientUpdate)))
                await BeginClientUpdateSessionAsync(_updateLatestVersion);
            var sess = ConfigService.GetMessageSession(MsgKindClientUpdate);
            if (!string.IsNullOrEmpty(sess) && IsReady)
            {
                await OpenMessageSpaceAsync("instant", closeIm: true);
                await LoadSessionHistoryAsync(sess);
                await TryShowPendingClientUpdateQuestionAsync();
                return;
            }

            // When no session exists or the service is not ready, this falls back to a plain
            // update check.
            CheckForUpdate();
        }

        // ---- 应用小助手（determin 分支移植）----

        /// <summary>本地兜底问答：在应用小助手会话里以卡片展示回复，不触发 agent。</summary>
        public async Task AskAssistantAsync(string topic)
        {
            // The topic is trimmed and lowercased, and null becomes empty, which AssistantPrompt
            // maps to the guide prompt.
            topic = (topic ?? "").Trim().ToLowerInvariant();
            try
            {
                if (topic == "feedback")
                {
                    await ComposeFeedbackAsync();
                    return;
                }

                // Any topic other than feedback ends feedback mode, which also removes a pending
                // screenshot upload and deletes its file.
                ClearFeedbackCompose();
                if (!IsReady)
                {
                    FallbackAssistant(topic);
                    return;
                }

                // If the helper session cannot be opened, the same local fallback is used as when
                // the service is not ready.
                var ok = await OpenAssistantSessionAsync();
                if (!ok)
                {
                    FallbackAssistant(topic);
                    return;
                }

                var text = AssistantPrompt(topic);
                // While a reply is still being processed or streamed in the current session, the
                // prompt is queued instead of sent, so two requests never run at once in that
                // session.
                if (IsProcessing || StreamsFor(_sessionId).Streaming)
                {
                    EnqueueQuestion(text, null);
                    NotifyToast("应用小助手正在回复，问题已排队", "info");
                    return;
                }

                await SendTextAsync(text);
            }
            catch (Exception ex)
            {
                DebugLog($"[Assistant] ask failed: {ex.Message}");
                FallbackAssistant(topic);
            }
        }

        /// <summary>
        /// Maps the normalized topic to a fixed prompt. Unknown or empty topics get the guide
        /// prompt.
        /// </summary>
        private static string AssistantPrompt(string topic) => topic switch
        {
            "update" => "当前客户端是什么版本，有没有新版本？如果有，提问我是否升级。\n（请先调用 client_update_check 核对版本；若有新版本，再用 client_update_ask 让我选择是否升级。）",
            "guide" => "我想了解使用说明，有哪些模块？",
            "feedback" => "我想提反馈意见",
            "wecom" => "我的企业微信绑定状态是什么？如果没绑定，怎么绑定？如果已绑定，怎么解绑？",
            _ => "使用指南",
        };

        /// <summary>
        /// Local handling that needs no helper session. Unknown topics open the guide, the same as
        /// "guide".
        /// </summary>
        private void FallbackAssistant(string topic)
        {
            try
            {
                switch (topic)
                {
                    case "update":
                        // The version check is started without awaiting it. It reports its own
                        // failures through Notify.
                        AskVersionWithUpdateCardAsync();
                        break;
                    case "guide":
                        OpenGuideNow();
                        break;
                    case "feedback":
                        _ = OpenFeedbackWithAsync("");
                        break;
                    case "wecom":
                        NotifyToast("应用小助手暂不可用，请稍后重试", "info");
                        break;
                    default:
                        OpenGuideNow();
                        break;
                }
            }
            catch (Exception ex)
            {
                DebugLog($"[Assistant] fallback failed: {ex.Message}");
            }
        }

        /// <summary>
        /// The helper session is stored under the same message kind as the client-update session,
        /// so update cards and helper answers share one conversation.
        /// </summary>
        private async Task<bool> OpenAssistantSessionAsync(bool showPendingCards = true)
        {
            var sid = await GetOrCreateMessageSessionAsync(MsgKindClientUpdate, PersonaTitle(MsgKindClientUpdate));
            if (string.IsNullOrEmpty(sid))
                return false;
            // After the history loads and a fixed 500 ms pause, any open chat conversation is
            // closed. The history is reloaded only if the active session is no longer the
            // helper's; otherwise only UI state is refreshed.
            await OpenMessageSpaceAsync("instant", closeIm: true);
            await LoadSessionHistoryAsync(sid);
            await Task.Delay(500);
            CloseImConversation();
            if (!string.Equals(_sessionId, sid, StringComparison.Ordinal))
                await LoadSessionHistoryAsync(sid);
            else
                PushUiState();
            // The pending upgrade and binding cards are started without awaiting them. Feedback
            // mode passes false so those cards do not appear over the feedback prompt.
            if (showPendingCards)
            {
                _ = TryShowPendingClientUpdateQuestionAsync();
                _ = TryShowPendingWecomCardAsync();
            }
            return true;
        }

        /// <summary>反馈入口：内打开应用小助手会话，进入反馈模式。</summary>
        public async Task ComposeFeedbackAsync()
        {
            try
            {
                // When the service is not ready, the modal feedback box is used instead, because
                // it handles its own screenshot and sending.
                if (!IsReady)
                {
                    // 本地服务未就绪：退回反馈框模态（它自带截图 + 发送）。
                    await OpenFeedbackWithAsync("");
                    return;
                }
                // The screenshot is taken before the helper session is opened, so it shows the
                // screen the user was on rather than the helper chat.
                await CapturePendingFeedbackShotAsync();
                if (!await OpenAssistantSessionAsync(showPendingCards: false))
                {
                    await OpenFeedbackWithAsync("");
                    return;
                }

                // The mode flag is set and old attachments are cleared before the new screenshot
                // is added, so only this round's files are submitted.
                _feedbackComposeActive = true;
                _feedbackAttachments.Clear();
                var shotAttached = await AttachPendingFeedbackShotAsync();
                var hint = shotAttached
                    ? "反馈模式：已附上当前界面截图，请补充反馈问题；截图可直接粘贴，发送后我会帮你整理并确认提交。"
                    : "反馈模式：请补充反馈问题，截图可直接粘贴；发送后我会帮你整理并确认提交。";
                // The null-coalescing fallback keeps InvokeUiAsync supplied with a task when the
                // window is gone.
                await InvokeUiAsync(() => _window?.RunScriptAsync($"window.clerk.systemHint({JsStr(hint)})") ?? Task.CompletedTask);
                await InvokeUiAsync(() => _window?.RunScriptAsync("window.clerk.prefillInput('反馈问题：')") ?? Task.CompletedTask);
                NotifyToast(shotAttached
                    ? "已进入反馈模式：已附上当前界面截图，请补充问题后发送"
                    : "已进入反馈模式：请补充问题，截图可直接粘贴", "info");
            }
            catch (Exception ex)
            {
                DebugLog($"[Feedback] compose failed: {ex.Message}");
                await OpenFeedbackWithAsync("");
            }
        }

        /// <summary>
        /// The answer callback is registered under the lock before the card is shown. Reusing an id
        /// replaces the earlier callback, and a null window or blank id shows nothing.
        /// </summary>
        private async Task ShowLocalQuestionAsync(string id, string question, string[] options, Func<string, Task> onAnswer)
        {
            if (_window == null || string.IsNullOrWhiteSpace(id))
                return;
            lock (_localQuestionGate)
                _localQuestionHandlers[id] = onAnswer;
            // The page receives a one-element array holding a single-choice question.
            var json = JsonSerializer.Serialize(new[] { new { question, options, multiple = false } });
            await InvokeUiAsync(() => _window.RunScriptAsync($"window.clerk.showQuestion({JsStr(id)},{json})"));
        }

        private async Task<bool> EnsureAssistantSessionForLocalCardAsync()
        {
            // The current view is reused only when the message view is showing the stored helper
            // session and no chat conversation is open. In every other case the session is opened
            // without pending cards.
            var sess = ConfigService.GetMessageSession(MsgKindClientUpdate);
            if (_messageSpace && !string.IsNullOrEmpty(sess) && string.IsNullOrEmpty(_imActiveConversationId)
                && string.Equals(_sessionId, sess, StringComparison.Ordinal))
                return true;
            return await OpenAssistantSessionAsync(showPendingCards: false);
        }

        private async Task TryShowPendingClientUpdateQuestionAsync()
        {
            // Re-shows a remembered upgrade card only when a pending version exists and the helper
            // session is the one on screen. It reuses _pendingUpdateQid so the card keeps its
            // original id.
            if (string.IsNullOrWhiteSpace(_pendingUpdateVersion))
                return;
            var sess = ConfigService.GetMessageSession(MsgKindClientUpdate);
            if (!_messageSpace || string.IsNullOrEmpty(sess) || !string.Equals(_sessionId, sess, StringComparison.Ordinal))
                return;
            await ShowClientUpdateQuestionAsync(_pendingUpdateVersion, unique: false, _pendingUpdateQid);
        }

        /// <summary>本地核对版本后在应用小助手会话里显示升级确认卡片；sync 或远端 ask 均走同一卡片。</summary>
        private async Task AskVersionWithUpdateCardAsync()
        {
            try
            {
                // The results are checked in order: environment not supported, check error, no
                // newer version. Only when all three pass is the latest version stored and a new,
                // unique upgrade card shown.
                var check = await ClientUpdateService.CheckForUpdateAsync();
                if (!check.Supported)
                {
                    Notify($"当前版本 {check.CurrentVersion}；{check.Error ?? "当前环境不支持在线检查更新。"}");
                    return;
                }
                if (!string.IsNullOrEmpty(check.Error))
                {
                    Notify($"当前版本 {check.CurrentVersion}，检查更新失败：{check.Error}");
                    return;
                }
                if (!check.HasUpdate || string.IsNullOrWhiteSpace(check.LatestVersion))
                {
                    Notify($"当前版本 {check.CurrentVersion}，已是最新版本。");
                    return;
                }
                _updateLatestVersion = check.LatestVersion;
                var required = check.IsUpdateRequired ? "，且属于必须升级的版本" : "";
                Notify($"当前版本 {check.CurrentVersion}，最新版本 {check.LatestVersion}，有新版本{required}。请在下方选择是否升级：");
                await ShowClientUpdateQuestionAsync(check.LatestVersion, unique: true);
            }
            catch (Exception ex)
            {
                Notify($"检查更新失败：{ex.Message}");
            }
        }

        private async Task ShowClientUpdateQuestionAsync(string version, bool unique = false, string? qid = null)
        {
            // Builds the card id from the version. With "2.1.0" the id is "local:update:2.1.0",
            // and with unique set a 32-character hex suffix is added. A caller-supplied qid is
            // used unchanged.
            var v = string.IsNullOrWhiteSpace(version) ? "新版本" : version;
            var id = string.IsNullOrWhiteSpace(qid) ? "local:update:" + v + (unique ? ":" + Guid.NewGuid().ToString("N") : "") : qid;
            // Older upgrade callbacks are removed before the new one is registered, so the new
            // card's callback survives the prefix sweep while earlier cards stop responding.
            if (unique) await SupersedeLocalQuestionsAsync("local:update:", "已由新的升级提示取代");
            _pendingUpdateQid = id;
            var q = $"发现 Clerk 新版本 {v}（当前 v{ClientVersion}），是否立即升级？升级会重启客户端。";
            await ShowLocalQuestionAsync(id, q, new[] { "立即升级", "稍后再说" }, async answer =>
            {
                // The pending state is cleared on any answer, so
                // TryShowPendingClientUpdateQuestionAsync will not show the card again.
                _pendingUpdateVersion = "";
                _pendingUpdateQid = "";
                if (!string.Equals(answer, "立即升级", StringComparison.Ordinal))
                {
                    Notify("已选择稍后升级。");
                    return;
                }
                Notify("正在升级 Clerk 客户端…");
                // BeginUpgradeAsync returns an error text on failure. An empty result means the
                // upgrade went ahead, and only a failure is reported back.
                var errMsg = await ClientUpdateService.BeginUpgradeAsync(s => DebugLog($"[Update] {s}"));
                if (!string.IsNullOrEmpty(errMsg))
                {
                    NotifyToast(errMsg, "error");
                    Notify($"升级未完成：{errMsg}");
                }
            });
        }

        private async Task SupersedeLocalQuestionsAsync(string prefix, string doneText)
        {
            lock (_localQuestionGate)
            {
                // The matching keys are copied with ToList so the dictionary is not changed while
                // its keys are being read.
                foreach (var k in _localQuestionHandlers.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
                    _localQuestionHandlers.Remove(k);
            }
            if (_window == null)
                return;
            try
            {
                // The script checks that the page functions exist first, so a page that has not
                // finished loading causes no script error.
                await _window.RunScriptAsync(
                    $"window.clerk && window.clerk.supersedeQuestions && window.clerk.supersedeQuestions({JsStr(prefix)},{JsStr(doneText)})");
            }
            catch (Exception ex)
            {
                DebugLog($"[Ask] supersede local questions failed: {ex.Message}");
            }
        }

        /// <summary>服务端 ask 指令：在应用小助手会话里弹【是否升级到 vX】卡。</summary>
        public async Task<string> AskClientUpdateAsync(string? latest = null)
        {
            // Without an argument, the version found by the last local check is used. A version
            // equal to the running one, ignoring case, is rejected.
            var version = string.IsNullOrWhiteSpace(latest) ? _updateLatestVersion : latest;
            if (string.IsNullOrWhiteSpace(version))
                return "没有可用的新版本信息。";
            if (string.Equals(version, ClientVersion, StringComparison.OrdinalIgnoreCase))
                return "当前已是最新版本。";
            // The version is saved as pending before the session opens. If opening fails, the card
            // can still appear the next time the helper session is shown.
            _pendingUpdateVersion = version;
            if (!await EnsureAssistantSessionForLocalCardAsync())
                return "无法打开应用小助手，暂时不能显示升级确认。";
            await ShowClientUpdateQuestionAsync(version, unique: true);
            return "已显示升级确认卡片。";
        }

        public async Task<string> AskWecomUnbindAsync()
        {
            try
            {
                if (!IsReady)
                    return "本地服务未就绪，暂时无法解绑。";
                if (!await EnsureAssistantSessionForLocalCardAsync())
                    return "无法打开应用小助手，暂时不能显示解绑确认。";
                // Each unbind card gets a fresh id and is never superseded, so earlier unbind
                // cards stay answerable.
                var id = "local:wecom-unbind:" + Guid.NewGuid().ToString("N");
                var q = "确认解绑当前企业微信？解绑后将无法再通过企业微信与 Clerk 对话。";
                await ShowLocalQuestionAsync(id, q, new[] { "确认解绑", "取消" }, async answer =>
                {
                    if (!string.Equals(answer, "确认解绑", StringComparison.Ordinal))
                        return;
                    // When the chat API is unavailable, the confirmation does nothing.
                    var api = EnsureWeComApi();
                    if (api == null)
                        return;
                    try
                    {
                        await api.UnbindAsync();
                        // The binding state is refreshed before the success message, so the UI
                        // already shows the account as unbound.
                        await RefreshWecomBindingAsync();
                        Notify("企业微信已解绑。");
                    }
                    catch (Exception ex)
                    {
                        NotifyToast($"解绑失败：{ex.Message}", "error");
                        Notify("解绑失败：" + ex.Message);
                    }
                });
                return "已显示解绑确认卡片，请在卡片中选择。";
            }
            catch (Exception ex)
            {
                return "显示解绑确认失败：" + ex.Message;
            }
        }

        /// <summary>把待用的界面截图写入 temp/feedback，并附到反馈附件与上传列表。</summary>
        private async Task<bool> AttachPendingFeedbackShotAsync()
        {
            if (string.IsNullOrEmpty(_pendingFeedbackShot))
                return false;
            try
            {
                // The stored base64 PNG is decoded. Invalid base64 reaches the catch and returns
                // false, and an empty image also returns false.
                var bytes = Convert.FromBase64String(_pendingFeedbackShot);
                if (bytes.Length == 0)
                    return false;

                var dir = Path.Combine(ClerkServices.AppPaths.RootDir, "temp", "feedback");
                Directory.CreateDirectory(dir);
                // The file name uses local time to the second, so two captures in the same second
                // share a name and the later one overwrites the earlier.
                var name = $"反馈截图-{DateTime.Now:yyyyMMdd-HHmmss}.png";
                var path = Path.Combine(dir, name);
                await Task.Run(() => File.WriteAllBytes(path, bytes));

                // Any earlier feedback screenshot is removed first, including its file, so only
                // one screenshot upload exists at a time.
                RemoveFeedbackShotUpload();
                _feedbackShotPath = path;
                var shot = new UploadedFile
                {
                    Name = name,
                    Path = path,
                    LocalOnly = true,
                };
                _feedbackAttachments.Add(shot);
                // Without a WPF application the screenshot is kept only as a feedback attachment
                // and not shown in the upload list.
                if (Application.Current == null)
                    return true;
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    UploadedFiles.Add(shot);
                    PushUploads();
                });
                return true;
            }
            catch (Exception ex)
            {
                DebugLog($"[Feedback] attach screenshot failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>Empties the upload list of the shown session and redraws the chips. Runs on the UI thread.</summary>
        private void ClearUploads()
        {
            UploadedFiles.Clear();
            PushUploads();
        }

        private void RemoveFeedbackShotUpload()
        {
            // The field is cleared before the work is done, so repeated calls become no-ops.
            var p = _feedbackShotPath;
            _feedbackShotPath = "";
            if (string.IsNullOrEmpty(p))
                return;
            _feedbackAttachments.RemoveAll(a => string.Equals(a.Path, p, StringComparison.OrdinalIgnoreCase));
            try
            {
                // The upload list belongs to the UI thread, so off that thread the clear is sent
                // to the dispatcher.
                var disp = Application.Current?.Dispatcher;
                if (disp != null && !disp.CheckAccess())
                    disp.Invoke(() => ClearUploads());
                else
                    ClearUploads();
            }
            catch
            { }
            try
            {
                if (File.Exists(p))
                    File.Delete(p);
            }
            catch
            { }
        }

        private void ClearFeedbackCompose()
        {
            _feedbackComposeActive = false;
            _feedbackAttachments.Clear();
            RemoveFeedbackShotUpload();
        }

        /// <summary>
        /// Outside feedback mode nothing is copied. Inside it, uploaded files that still exist on
        /// disk are added once per path, so images pasted into the chat become feedback
        /// attachments.
        /// </summary>
        private void RememberFeedbackAttachments()
        {
            if (!_feedbackComposeActive)
                return;
            foreach (var f in UploadedFiles)
            {
                if (string.IsNullOrEmpty(f.Path) || !File.Exists(f.Path))
                    continue;
                if (_feedbackAttachments.Any(x => string.Equals(x.Path, f.Path, StringComparison.OrdinalIgnoreCase)))
                    continue;
                _feedbackAttachments.Add(new UploadedFile { Name = f.Name, Path = f.Path });
            }
        }

        public async Task<string> SubmitConversationalFeedbackAsync(string text, bool confirm)
        {
            // Without confirm set, or with empty text, nothing is sent and the reason is returned
            // as text.
            if (!confirm)
                return "需要用户明确确认后再提交。";
            var body = (text ?? "").Trim();
            if (body.Length == 0)
                return "反馈内容为空，未提交。";
            var shots = new List<object>();
            long payloadBytes = 0;
            // Files missing, empty or larger than ImMaxFileBytes are skipped. The loop stops at
            // the first file that would push the running total past ShareMaxPayloadBytes, so later
            // smaller files are dropped as well.
            foreach (var f in _feedbackAttachments)
            {
                try
                {
                    if (!File.Exists(f.Path))
                        continue;
                    var fi = new FileInfo(f.Path);
                    if (fi.Length <= 0 || fi.Length > ImMaxFileBytes)
                        continue;
                    if (shots.Count >= MaxFeedbackAttachments)
                        break;
                    if (payloadBytes + fi.Length > ShareMaxPayloadBytes)
                        break;
                    payloadBytes += fi.Length;
                    var data = File.ReadAllBytes(f.Path);
                    shots.Add(new
                    {
                        name = string.IsNullOrWhiteSpace(f.Name) ? Path.GetFileName(f.Path) : f.Name,
                        contentType = GetMimeType(f.Path),
                        data = Convert.ToBase64String(data),
                    });
                }
                catch (Exception ex)
                {
                    // A file that cannot be read is logged and skipped, and the rest are still
                    // sent.
                    DebugLog($"[Feedback] read attachment failed: {ex.Message}");
                }
            }
            // With no usable files an empty string is sent instead of "[]".
            var shot = shots.Count == 0 ? "" : JsonSerializer.Serialize(shots);
            var (ok, msg) = await SubmitFeedbackAsync(body, "", shot);
            // Feedback state is cleared only on success. After a failure the attachments remain,
            // so a retry sends the same files.
            if (ok)
            {
                ClearFeedbackCompose();
                return "已提交反馈到云端。";
            }
            return "提交失败：" + msg;
        }

        public string CancelFeedbackCompose()
        {
            ClearFeedbackCompose();
            return "已取消反馈，未提交。";
        }

        private async Task CapturePendingFeedbackShotAsync()
        {
            if (_window == null)
                return;
            try
            {
                // The capture runs on the UI thread. Its time is stored in UTC so
                // OpenFeedbackWithAsync can test its age, and a failed capture leaves any earlier
                // screenshot in place.
                var png = await InvokeUiAsync(() => _window.CaptureChatAsync());
                if (png is { Length: > 0 })
                {
                    _pendingFeedbackShot = Convert.ToBase64String(png);
                    _pendingFeedbackShotAt = DateTime.UtcNow;
                }
            }
            catch (Exception ex)
            {
                DebugLog($"[Assistant] capture feedback shot failed: {ex.Message}");
            }
        }

        /// <summary>
        /// 带参数打开反馈窗：可预填文字 + 自动挂载界面截图（fillInput + addFiles）。<br/>
        /// shot：base64 PNG 字符串。传 null 且最近截过图时用就近截图，否则现场截一张。
        /// </summary>
        public async Task<string> OpenFeedbackWithAsync(string? text = null, string? shot = null)
        {
            if (_window == null)
                return "窗口未就绪";
            // An explicit shot wins. Otherwise a pending screenshot younger than two minutes is
            // reused, and failing that a new capture is taken.
            var useShot = shot ?? "";
            if (string.IsNullOrEmpty(useShot)
                && !string.IsNullOrEmpty(_pendingFeedbackShot)
                && (DateTime.UtcNow - _pendingFeedbackShotAt) < TimeSpan.FromMinutes(2))
            {
                useShot = _pendingFeedbackShot;
            }
            // A failed capture is ignored and the box opens without an image.
            if (string.IsNullOrEmpty(useShot))
            {
                try
                {
                    var png = await InvokeUiAsync(() => _window.CaptureChatAsync());
                    if (png is { Length: > 0 })
                        useShot = Convert.ToBase64String(png);
                }
                catch
                {
                }
            }
            try
            {
                // Text and image are passed as escaped JS string literals.
                var script = $"window.clerk.openFeedbackWith({JsStr(text ?? "")},{JsStr(useShot)})";
                await InvokeUiAsync(() => _window.RunScriptAsync(script));
                return string.IsNullOrEmpty(useShot) ? "已打开反馈提交框" : "已打开反馈提交框（已带上当前截图）";
            }
            catch (Exception ex)
            {
                return "打开反馈提交框失败：" + ex.Message;
            }
        }

        // 使用说明：新引导；OpenGuideNow 极简入口，OpenGuideFull 完整指南
        public void OpenGuideNow() => _ = InvokeUiAsync(() =>
            _window == null ? Task.CompletedTask : _window.RunScriptAsync("window.clerk.openGuideNow()"));

        public void OpenGuideFull() => _ = InvokeUiAsync(() =>
            _window == null ? Task.CompletedTask : _window.RunScriptAsync("window.clerk.openGuideFull()"));

        public async Task<string> GetGuideDocJsonAsync()
        {
            // The guide document is fetched and its fields packed into a small JSON object,
            // including any error text for the page to show.
            var doc = await GuideDocService.GetFullAsync(false);
            return JsonSerializer.Serialize(new
            {
                version = doc.Version,
                updatedAt = doc.UpdatedAt,
                content = doc.Content,
                source = doc.Source,
                error = doc.Error,
            });
        }

        private async Task TryShowPendingWecomCardAsync()
        {
            // Only a binding in the pending state shows the bind card. Lookup errors are ignored,
            // so no card appears.
            var api = EnsureWeComApi();
            if (api == null)
                return;
            try
            {
                var bind = await api.GetMineAsync();
                if (bind != null && bind.State == WeComBindingInfo.Pending)
                    await ShowWecomBindCardAsync(bind.Id, bind.WecomUserid);
            }
            catch { }
        }
    }
}
