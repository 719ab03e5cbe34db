/*
 * Exposes a COM-visible object that the chat web page's script calls to drive the desktop client.
 * Most public methods forward to the shared MainViewModel and pass the bridge's session scope, so
 * a popped-out session window acts on its own session while the main-window bridge passes null.
 * Steps that need the UI, such as moving the window, file dialogs and folder pickers, run through
 * the owning window's dispatcher. Results for script come back as JSON strings: either a {success,
 * message} object or camel-cased data serialized with one shared options instance. Some flows push
 * script back into the page through the surface, for example to reopen the skill panel or to show
 * a busy overlay while a PDF is rendered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Interop;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.ViewModels;

namespace Cynevan.Clerk.Standard.ClerkClient.Views;

/// <summary>
/// C#↔JS 桥：注入到 WebView2，供 web/chat 的 JS 按钮调用。
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
public class ClerkBridge
{
    // 界面宿主：主窗口或会话窗口（实现 IChatSurface）
    private readonly IChatSurface _surface;
    /// <summary>
    /// Shared view model that receives nearly every call; several bridges can hold the same
    /// instance, one per window, so the per-bridge scope travels as the explicit session argument
    /// rather than as state on the model.
    /// </summary>
    private readonly MainViewModel _vm;
    // 本桥作用域的会话：窗口级桥为会话窗口的 sessionId；主窗口桥为 null（值取当前会话）
    private readonly string? _sid;
    // 主窗口（客户端升级等主窗口独有能力用它做宿主；会话窗口为 null）
    private readonly MainWindow? _main;

    /// <summary>
    /// Read through the surface on each use rather than cached, so it always names the window that
    /// currently hosts this bridge.
    /// </summary>
    private Window Win => _surface.OwnerWindow;
    private string? Sid => _sid ?? _vm.CurrentSessionId;

    // 主窗口桥
    public ClerkBridge(MainWindow window, MainViewModel vm) : this(window, vm, null) { }

    /// <summary>surface：主窗口自身或会话窗口包装；chat 的 C#↔JS 桥。</summary>
    public ClerkBridge(IChatSurface surface, MainViewModel vm, string? sessionId)
    {
        _surface = surface;
        _vm = vm;
        // Empty and null ids both collapse to null, so a later `_sid is null` check cleanly means
        // "main-window bridge" and never sees an empty-string scope.
        _sid = string.IsNullOrEmpty(sessionId) ? null : sessionId;
        // Non-null only when the surface is the main window itself; ClientUpgrade checks this and
        // returns "{}" from a session-window bridge.
        _main = surface as MainWindow;
    }

    /// <summary>
    /// Dispatcher.Invoke runs the state change on the window's UI thread and blocks the caller
    /// until it finishes.
    /// </summary>
    public void Minimize() => Win.Dispatcher.Invoke(() => Win.WindowState = WindowState.Minimized);

    /// <summary>
    /// Only Maximized maps to Normal; a Normal or Minimized window becomes Maximized.
    /// </summary>
    public void ToggleMaximize() => Win.Dispatcher.Invoke(() => Win.WindowState = Win.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);

    /// <summary>
    /// While a login is in progress the close button cancels the login instead of closing the
    /// window, so the first click never tears down the window mid-login.
    /// </summary>
    public void Close() => Win.Dispatcher.Invoke(() => { if (_vm?.IsLoggingIn == true) { _vm.CancelLogin(); } else { Win.Close(); } });

/// <summary>
/// The ready flag is set and the surface notified before the view model hears about it; a
/// main-window bridge then runs the main page-ready path, and a session-window bridge registers
/// itself as the popout for its session.
/// </summary>
public void ReportReady()
    {
        _surface.PageReady = true;
        _surface.NotifyPageReady();
        if (_sid is null) { _vm.OnPageReady(); return; }
        _vm.OnPopoutReady(_sid, _surface);
    }

    public void DragMove()
    {
        // Runs on the UI thread because capture release and the window handle belong to that
        // thread.
        Win.Dispatcher.Invoke(() =>
        {
            try
            {
                // Releasing mouse capture first lets the non-client button-down message start a
                // native move loop, as if the user had pressed on the title bar (HTCAPTION).
                Win32.ReleaseCapture();
                // WindowInteropHelper gives the HWND of the WPF window; a not-yet-created or
                // closing window throws, which the catch ignores.
                Win32.SendMessage(new WindowInteropHelper(Win).Handle, Win32.WM_NCLBUTTONDOWN, new IntPtr(Win32.HTCAPTION), IntPtr.Zero);
            }
            catch
            {
                // 窗口未就绪或正在关闭时忽略。
            }
        });
    }

    /// <summary>
    /// Plain send carries no mode directive; the session argument is null for the main window,
    /// letting the view model pick its own current session.
    /// </summary>
    public void Send(string text) => _vm.SendTextAsync(text, null, _sid);

    // 带消息级模式指令发送（任务模式）
    public void SendMode(string text, string mode) => _vm.SendTextAsync(text, BuildModeDirective(EffectiveMode(mode)), _sid);
    /// <summary>
    /// Queue and interrupt go through the same EffectiveMode then BuildModeDirective path as
    /// SendMode, so the directive text is identical across all three entry points.
    /// </summary>
    public void QueueSend(string text, string mode) => _vm.EnqueueQuestion(text, BuildModeDirective(EffectiveMode(mode)), _sid);
    public void InterruptSend(string text, string mode) => _vm.InterruptWithQuestion(text, BuildModeDirective(EffectiveMode(mode)), _sid);
public void RemoveQueuedQuestion(string id) => _vm.RemoveQueuedQuestion(id, _sid);
    public void UpdateQueuedQuestion(string id, string text) => _vm.UpdateQueuedQuestion(id, text, _sid);
    /// <summary>
    /// Uses the session id supplied by the page, not the bridge's own scope.
    /// </summary>
    public void GenerateFollowups(string sessionId, string question, string answer, string sig) => _vm.GenerateFollowupsAsync(sessionId, question, answer, sig);

    /// <summary>
    /// When CanUseTask is false or null the mode is dropped, which makes BuildModeDirective return
    /// null and sends the message as ordinary chat.
    /// </summary>
    private static string? EffectiveMode(string? mode) => ConfigService.CanUseTask == true ? mode : null;
    private static string? BuildModeDirective(string? mode)
    {
        // Null becomes empty and the value is trimmed and lower-cased, e.g. " Task:Once " becomes
        // "task:once".
        var m = (mode ?? "").Trim().ToLowerInvariant();
        // Anything not starting with "task", such as "chat" or an empty string, yields no
        // directive.
        if (!m.StartsWith("task", StringComparison.Ordinal)) return null;
        // Exact matches pick the once, schedule or iterate directive; any other "task" value, e.g.
        // "task" or "task:weekly", falls to the general directive, which tells the model to pick a
        // scheduled task when the request contains period words.
        return m switch
        {
            "task:once" => "【任务模式】本次请按 skill `clerk-task-creation` 处理：先澄清「目标 / 验收标准 / 怎么测试 / 产出与落盘 / 边界」，用一段话复述并等用户明确确认后再创建；执行机器默认本机（无需先 list_workers）；创建后不要在本会话重复执行（交给本机 Worker）。本次类型=单次执行的任务：确认后用 create_task 创建任务。",
            "task:schedule" => "【任务模式】本次请按 skill `clerk-task-creation` 处理：先澄清「目标 / 验收标准 / 怎么测试 / 产出与落盘 / 边界」，用一段话复述并等用户明确确认后再创建；执行机器默认本机（无需先 list_workers）；创建后不要在本会话重复执行（交给本机 Worker）。本次类型=定时任务：确认后用 create_scheduled_task 创建（schedule 传 5 段 cron 或 daily/weekly/monthly HH:mm，按北京时间）；创建后必须临时改到 1~2 分钟后真实跑通一次，再把周期改回用户要求的。",
            "task:iterate" => "【任务模式】本次请按 skill `clerk-task-creation` 处理：先澄清「目标 / 验收标准 / 怎么测试 / 产出与落盘 / 边界」，用一段话复述并等用户明确确认后再创建；执行机器默认本机（无需先 list_workers）；创建后不要在本会话重复执行（交给本机 Worker）。本次类型=迭代任务：确认后用 create_scheduled_task 创建，schedule 传 iterate:N（N=迭代次数，立即创建 N 条执行实例，不做时间调度），confirmed=true。",
            _ => "【任务模式】本次请按 skill `clerk-task-creation` 处理：先澄清「目标 / 验收标准 / 怎么测试 / 产出与落盘 / 边界」，用一段话复述并等用户明确确认后再创建；执行机器默认本机（无需先 list_workers）；创建后不要在本会话重复执行（交给本机 Worker）。若请求含「每天 / 每周 / 每月 / 到点 / 自动」等周期词，改用 create_scheduled_task 创建定时任务。"
        };
    }
    /// <summary>
    /// Creates a new session without passing the bridge scope.
    /// </summary>
    public void NewSession() => _vm.NewSessionAsync();

    public void SummarizeAndNewSession(string sessionId) => _vm.SummarizeAndNewSessionAsync(sessionId);

    /// <summary>
    /// Order matters: an existing popout wins over everything, then a session-window bridge refuses
    /// to switch, then remote-controller mode attaches instead of loading local history.
    /// </summary>
    public void SelectSession(string id)
    {
        // An empty id is ignored before any lookup.
        if (string.IsNullOrEmpty(id)) return;
        if (_vm.HasPopout(id)) { _vm.ActivatePopout(id); return; }   // 已弹出 → 激活那个窗口
        // Reached only when the session has no popout; a bridge bound to one session never loads
        // another into its window.
        if (_sid != null) return;                                    // 独立会话窗口：不做切换
        if (_vm.IsRemoteController) { _vm.RemoteAttachAsync(id); return; } // 远程总控：SelectSession = Attach
        // Main-window bridge in local mode: load that session's history into the main chat view.
        _vm.LoadSessionHistory(id);
    }

    public void OpenSessionWindow(string sessionId) => _vm.OpenSessionWindow(sessionId);

    public void LoadMoreSessions() => _vm.RequestMoreSessions();

    public void SelectModel(string id) => _vm.SelectModelById(id, _sid);

    public void SetAgentMode(string mode) => _vm.SetAgentMode(mode, _sid);

    /// <summary>
    /// Non-numeric text such as "abc" or "110%" is ignored; a parsed number is passed on unchanged,
    /// so any clamping is left to the view model.
    /// </summary>
    public void SetZoom(string percent)
    {
        if (int.TryParse(percent, out var value))
        {
            _vm.SetChatZoomPercent(value);
        }
    }

    /// <summary>
    /// Relative zoom step; the sign of delta is passed as is.
    /// </summary>
    public void StepZoom(int delta) => _vm.StepChatZoom(delta);

    public void Upload() => _vm.UploadFileAsync(_sid);

    public void PasteImage(string mime, string base64) => _vm.AddPastedImageAsync(mime, base64, _sid);

    /// <summary>
    /// The index is the position in this scope's pending upload list as shown by the page.
    /// </summary>
    public void RemoveUpload(int index) => _vm.RemoveUpload(index, _sid);

    public void OpenUploadItem(int index) => _vm.OpenUploadItem(index, _sid);

    /// <summary>
    /// Opens by path without the bridge scope.
    /// </summary>
    public void OpenFile(string path) => _vm.OpenFileAsync(path);

    public void OpenSessionAttachment(string sessionId, string messageId, string partId)
        => _vm.OpenSessionAttachment(sessionId, messageId, partId);

    // 回复里内嵌的本地图片：把磁盘文件读成 data: URI，前端直接 <img src>。
    public string ReadFileDataUrl(string path)
    {
        // Every failure path, including IO and permission errors, returns an empty string, which
        // the page can treat as "no inline image".
        try
        {
            if (string.IsNullOrWhiteSpace(path)) return "";
            // Surrounding whitespace and double quotes are stripped, so "\"C:\\a b\\x.png\""
            // becomes C:\a b\x.png.
            var p = path.Trim().Trim('"');
            // The extension is matched case-insensitively, so ".PNG" maps to image/png; any
            // non-image extension yields null.
            string? mime = Path.GetExtension(p).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".webp" => "image/webp",
                ".bmp" => "image/bmp",
                ".svg" => "image/svg+xml",
                ".ico" => "image/x-icon",
                _ => null
            };
            if (mime == null) return "";   // 只内嵌图片
            // A missing file returns empty rather than throwing.
            if (!File.Exists(p)) return "";
            var fi = new FileInfo(p);
            // 32L * 1024 * 1024 is 33,554,432 bytes; base64 grows data by about 4/3, so the
            // largest returned string is roughly 44.7 million characters plus the prefix.
            if (fi.Length <= 0 || fi.Length > 32L * 1024 * 1024) return "";   // 空文件或 >32MB 不内嵌
            // The whole file is read into memory and encoded in one step.
            return "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(p));
        }
        catch { return ""; }
    }

    public void OpenExternal(string url) => _vm.OpenExternal(url);

    // "立即安装"：直接用市场 id + 技能名起下载。
    public void InstallMarketSkill(string id, string name)
    {
        // Blank ids do nothing; a null name is passed on as an empty string.
        if (string.IsNullOrWhiteSpace(id)) return;
        _vm.QueueMarketInstall(id, name ?? "", true);
    }

    public void SelectWorkspace() => _vm.SelectWorkspaceAsync();

    public void SwitchWorkspace(string path) => _vm.SwitchWorkspaceAsync(path);
    public void OpenMessageSpace(string filter) => _vm.OpenMessageSpace(filter);
    public void OpenWorkSpace() => _vm.OpenWorkSpace();
    public void OpenImConversation(string conversationId) => _vm.OpenImConversation(conversationId);
    public void SendImMessage(string text) => _vm.SendImMessage(text);
    public void StartImChat(string peerUserId) => _vm.StartImChat(peerUserId);
    public void LoadMoreImMessages() => _vm.LoadMoreImMessages();
    /// <summary>
    /// The returned task is discarded, so the bridge method returns before the picker closes.
    /// </summary>
    public void SendImImages() => _ = _vm.PickImFilesAsync("image");
    public void SendImFiles() => _ = _vm.PickImFilesAsync("file");
    public void SendImDropped(string name, string base64) => _vm.SendImDropped(name, base64);
    public void OpenImAttachment(string messageId) => _vm.OpenImAttachment(messageId);
    public void SaveImAttachment(string messageId) => _vm.SaveImAttachment(messageId);

    /// <summary>
    /// Wraps the view model's (ok, msg) tuple into {success, message} JSON for the page.
    /// </summary>
    public async Task<string> ShareSession(string sessionId, string toUserId, int mode)
    {
        var (ok, msg) = await _vm.ShareSessionAsync(sessionId, toUserId, mode);
        return JsonSerializer.Serialize(new { success = ok, message = msg });
    }

    /// <summary>
    /// The view model already builds the JSON, so it is passed through unchanged.
    /// </summary>
    public Task<string> GetSessionShares() => _vm.GetReceivedSessionSharesJsonAsync();

    public async Task<string> DeclineSessionShare(string id)
    {
        var (ok, msg) = await _vm.DeclineSessionShareAsync(id);
        return JsonSerializer.Serialize(new { success = ok, message = msg });
    }

    public async Task<string> AcceptSessionShare(string id, string dir)
    {
        var (ok, msg) = await _vm.AcceptSessionShareAsync(id, dir);
        return JsonSerializer.Serialize(new { success = ok, message = msg });
    }

    // 系统文件夹选择器（前端原生 <input type=file> 拿不到真实路径）
    public string PickDirectory()
    {
        // Starts empty, so a cancelled picker or a null result becomes an empty path.
        var picked = "";
        // The picker is modal and owned by the host window, so it runs synchronously on the UI
        // thread.
        Win.Dispatcher.Invoke(() =>
        {
            picked = ModernFolderPicker.Pick(Win, "选择打开分享会话的位置") ?? "";
        });
        // Serialized as a JSON string literal, so a cancel returns "\"\"" and backslashes in paths
        // arrive escaped for JSON.parse.
        return JsonSerializer.Serialize(picked);
    }

    public async Task<string> CreateSessionFromSelection(string dir, string text)
    {
        // Creates a session in the chosen directory from selected text and reports {success,
        // message}.
        var (ok, msg) = await _vm.CreateSessionFromSelectionAsync(dir, text);
        return JsonSerializer.Serialize(new { success = ok, message = msg });
    }

    public async Task<string> CreateSessionFromReply(string dir, string text)
    {
        var (ok, msg) = await _vm.CreateSessionFromReplyAsync(dir, text);
        return JsonSerializer.Serialize(new { success = ok, message = msg });
    }

    public void RemoveWorkspace(string path) => _vm.RemoveWorkspaceFromHistory(path);
    public void OpenWorkspaceFolder(string path) => _vm.OpenWorkspaceFolder(path);
    /// <summary>
    /// The text to copy goes to the view model's workspace-path copy method.
    /// </summary>
    public void CopyText(string text) => _vm.CopyWorkspacePath(text);
    public void SetDefaultWorkspace(string path) => _vm.SetDefaultWorkspace(path);

    // 前端工作区面板/设置：Git 项目扫描 + 状态 + 更新/提交推送
    public Task<string> GitScan() => Task.FromResult(_vm.RescanGitReposJson());
    /// <summary>
    /// Task.FromResult only wraps the result; the scan and status work run synchronously on the
    /// calling thread before the task is returned.
    /// </summary>
    public Task<string> GitStatus(string repoPath) => Task.FromResult(_vm.GitStatusJson(repoPath));
    /// <summary>
    /// Pull and commit-push report nothing back to the page from here.
    /// </summary>
    public void GitPull(string repoPath) => _vm.GitPullAsync(repoPath);
    public void GitCommitPush(string repoPath) => _vm.GitCommitPushAsync(repoPath);
    public void GitPullAll() => _vm.GitPullAllAsync();

    // 引导页关闭 → 标记看过；退出登录与登录流程。
    public void MarkGuideSeen() => _vm.MarkGuideSeen();
    /// <summary>
    /// Logout and the login retry/cancel calls forward with no arguments; the view model holds the
    /// login state.
    /// </summary>
    public void Logout() => _vm.LogoutAndReauthAsync();
    public void StartBrowserLogin() => _vm.StartBrowserLogin();
    public void ReopenLoginBrowser() => _vm.ReopenLoginBrowser();
    public void CancelLogin() => _vm.CancelLogin();
    public void RetryLogin() => _vm.RetryLogin();
    public void GiveUpLogin() => _vm.GiveUpLogin();

    // 前端齿轮按钮 → 打开设置面板
    public void OpenSettings() => _surface.RunScriptAsync("window.clerk && window.clerk.openSettingsPanel && window.clerk.openSettingsPanel()");

    /// <summary>前端设置面板读写。</summary>
    public Task<string> SettingsGet() => HtmlSettingsBridge.BuildJsonAsync(_vm);
    /// <summary>
    /// Settings are saved from the page's JSON; the result string comes from the settings bridge.
    /// </summary>
    public Task<string> SettingsSave(string json) => HtmlSettingsBridge.SaveJsonAsync(_vm, json);
    public Task<string> LockServiceUpdate() => HtmlSettingsBridge.LockServiceUpdateAsync();
    public void ToggleTaskWorkspace(string path, bool on) => HtmlSettingsBridge.ToggleTaskWorkspace(path, on);
    /// <summary>
    /// namesJson is passed through as raw JSON text.
    /// </summary>
    public Task<string> McpSaveGrants(string directory, string namesJson) => Task.FromResult(HtmlSettingsBridge.SaveMcpGrants(directory, namesJson));
    /// <summary>
    /// Each folder button opens a fixed directory from the services, not a page-supplied path.
    /// </summary>
    public void OpenDataDir() => HtmlSettingsBridge.OpenDir(ConfigService.HomeDir);
    public void OpenLogsDir() => HtmlSettingsBridge.OpenDir(StorageService.LogsDir);
    public void OpenServerLogsDir() => HtmlSettingsBridge.OpenDir(LogService.ServerLogDir);
    public string ClearTemp() => HtmlSettingsBridge.ClearTemp();
    public Task<string> GetChangelog() => HtmlSettingsBridge.GetChangelogAsync(_vm);
    public Task<string> PermissionSync() => Task.FromResult(HtmlSettingsBridge.PermissionSync());
    public Task<string> AddWhitelist(string type, string directory) => Task.FromResult(HtmlSettingsBridge.AddWhitelist(type, directory));
    public Task<string> RemoveWhitelist(string id) => Task.FromResult(HtmlSettingsBridge.RemoveWhitelist(id));
    public Task<string> ClientCheck() => HtmlSettingsBridge.ClientCheckAsync();
    /// <summary>
    /// From a session-window bridge this returns an empty JSON object without contacting the
    /// upgrade service.
    /// </summary>
    public Task<string> ClientUpgrade() => _main == null ? Task.FromResult("{}") : HtmlSettingsBridge.ClientUpgradeAsync(_vm, _main);
    public Task<string> ServerCheck() => HtmlSettingsBridge.ServerCheckAsync();
    public Task<string> RuntimeCheck(string kind) => HtmlSettingsBridge.RuntimeCheckAsync(kind);
    /// <summary>
    /// Install, unlike check, also receives the view model.
    /// </summary>
    public Task<string> RuntimeInstall(string kind) => HtmlSettingsBridge.RuntimeInstallAsync(_vm, kind);
    public Task<string> LogReport() => HtmlSettingsBridge.ExportLogReportAsync();
    public Task<string> SaveLog(string name) => HtmlSettingsBridge.SaveLogAsync(name);
    public Task<string> ClearStorage(string key) => HtmlSettingsBridge.ClearStorageAsync(_vm, key);
    public Task<string> StorageRecount() => HtmlSettingsBridge.StorageRecountAsync();
    public Task<string> VacuumDatabase() => HtmlSettingsBridge.VacuumDatabaseAsync(_vm);
    public Task<string> StorageCleanEstimate(int days) => HtmlSettingsBridge.StorageCleanEstimateAsync(_vm, days);
    /// <summary>
    /// A no-op unless the surface is the main window; the int is passed through unchanged.
    /// </summary>
    public void PrivacyConsent(int accepted) => (_surface as MainWindow)?.PrivacyConsent(accepted);
    public Task<string> StorageCleanRun(int days) => HtmlSettingsBridge.StorageCleanRunAsync(_vm, days);
    /// <summary>
    /// Opens a modal dialog owned by the host window; any exception while creating or showing it is
    /// swallowed.
    /// </summary>
    public void SecretGrant() { try { new SecretGrantWindow { Owner = Win }.ShowDialog(); } catch { } }
    public string ReadBuiltinPrompt(string key) => HtmlSettingsBridge.ReadBuiltinPrompt(key);

    public void AskAssistant(string topic) => _vm.AskAssistantAsync(topic);
    public void ComposeFeedback() => _vm.ComposeFeedbackAsync();
    /// <summary>前端用户指南。</summary>
    public Task<string> GetGuideDoc() => _vm.GetGuideDocJsonAsync();
    public void OpenFeedbackWith(string text, string shot) => _vm.OpenFeedbackWithAsync(text, shot);
    /// <summary>
    /// Only 1 means true, so 2 or -1 count as false for both flags.
    /// </summary>
    public void ResumeSessions(int proceed, int remember) => _vm.ResolveResumeSessions(proceed == 1, remember == 1);

    // 前端⚙️面板 → Clerk Bit日志：列目录 / 读尾部 / 导出为 txt
    public Task<string> ListLogs() => Task.FromResult(JsonSerializer.Serialize(LogService.List(), SkillJsonOpts));

    /// <summary>
    /// "__report__" is a reserved name that returns the diagnostics report instead of a file; any
    /// other name is resolved to a log file and its tail is read with a limit of 3000.
    /// </summary>
    public Task<string> ReadLog(string name) => Task.FromResult(name == "__report__" ? _vm.BuildDiagnosticsReport() : LogService.ReadTail(LogService.Resolve(name), 3000));

    /// <summary>
    /// Returns {success, message}; message holds the saved path on success, empty on a missing file
    /// or cancel, and the exception text on failure.
    /// </summary>
    public string ExportLog(string name)
    {
        try
        {
            // The reserved "__report__" name exports the diagnostics report instead of copying a
            // file.
            var isReport = name == "__report__";
            var src = isReport ? "" : LogService.Resolve(name);
            // A resolved log file that no longer exists fails before the dialog is shown.
            if (!isReport && !File.Exists(src)) return JsonSerializer.Serialize(new { success = false, message = "" });
            string? saved = null;
            // The save dialog must run on the UI thread; the chosen path is captured into a local
            // for use afterwards.
            Win.Dispatcher.Invoke(() =>
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = isReport ? $"clerk-report-{DateTime.Now:yyyyMMdd-HHmmss}.txt" : Path.GetFileName(src),
                    Filter = "日志文件|*.log;*.txt|所有文件|*.*"
                };
                // Only an explicit OK sets the path; cancel or close leaves it null.
                if (dlg.ShowDialog() == true) saved = dlg.FileName;
            });
            // A cancelled dialog reports failure with an empty message, the same shape as a
            // missing file.
            if (string.IsNullOrEmpty(saved)) return JsonSerializer.Serialize(new { success = false, message = "" });
            // The report is built at save time, so it can differ from what ReadLog showed earlier;
            // a log file is copied with overwrite enabled.
            if (isReport) File.WriteAllText(saved, _vm.BuildDiagnosticsReport());
            else File.Copy(src, saved, true);
            return JsonSerializer.Serialize(new { success = true, message = saved });
        }
        catch (Exception ex) { return JsonSerializer.Serialize(new { success = false, message = ex.Message }); }
    }

    public void SetRichPasteMode(string mode) => _vm.SetRichPasteMode(mode);

    public void SetImagePasteMode(string mode) => _vm.SetImagePasteMode(mode);

    public void Restart() => _vm.Restart();

    public void RestartServer() => _vm.RestartServerAsync();

    /// <summary>
    /// A main-window bridge stops the current run; a session-window bridge stops only its own
    /// session.
    /// </summary>
    public void Stop()
    {
        if (_sid is null) { _vm.StopAsync(); return; }
        // Reached only for session-window bridges.
        _vm.StopSessionAsync(_sid);
    }

    /// <summary>权限请求回答。</summary>
    public void ReplyPermission(string id, string reply) => _vm.ReplyPermissionAsync(id, reply, _sid);

    /// <summary>问题卡提交：answersJson 是答案的 JSON 数组。</summary>
    public void ReplyQuestion(string id, string answersJson) => _vm.ReplyQuestionAsync(id, answersJson, _sid);

    /// <summary>删除消息：messageIdsJson 是消息 id 的 JSON 数组。</summary>
    public void DeleteMessage(string messageIdsJson) => _vm.DeleteMessageAsync(messageIdsJson);

    /// <summary>
    /// Deletes by the page's id, independent of the bridge scope.
    /// </summary>
    public void DeleteSession(string sessionId) => _vm.DeleteSessionAsync(sessionId);

    /// <summary>把 JS 生成的内容复制到剪贴板。</summary>
    public void CopyClipboard(string text) => _vm.CopyClipboard(text);

    public void RenameSession(string id, string title) => _vm.RenameSession(id, title);

    /// <summary>将会话设为常驻/取消。</summary>
    public void SetSessionPinned(string id, bool pinned) => _vm.SetSessionPinned(id, pinned);
    /// <summary>归档会话。</summary>
    public void SetSessionArchived(string id, bool archived) => _vm.SetSessionArchived(id, archived);

    /// <summary>hover 复制按钮重发 / 编辑消息：基于该消息前的上下文再回答。</summary>
    public void ResendMessage(string messageId, string text) => _vm.ResendMessageAsync(messageId, text, _sid);

    /// <summary>恢复一个中断的会话。</summary>
    public void RetrySession(string sessionId) => _vm.RetrySessionAsync(sessionId);

    /// <summary>聊天区空白处拖入文件 / 文件夹。</summary>
    public void DropFile(string name, string base64) => _vm.DropFileAsync(name, base64);

    /// <summary>右下角 Toast 操作按钮：vacuum-db / retry:&lt;sid&gt; / resume: / reveal:&lt;绝对路径&gt;。</summary>
    public void ToastAction(string id)
    {
        // Ids are matched with ordinal, case-sensitive comparison; unknown ids fall through and do
        // nothing.
        if (string.IsNullOrEmpty(id)) return;
        // Exact match only; "vacuum-db:x" is not treated as vacuum.
        if (string.Equals(id, "vacuum-db", StringComparison.Ordinal))
        {
            _ = _vm.VacuumDatabaseAsync();
            return;
        }
        // The text after the prefix is the session id, e.g. "retry:abc" retries session "abc";
        // "retry:" alone passes an empty id.
        if (id.StartsWith("retry:", StringComparison.Ordinal)) { _vm.RetrySessionAsync(id.Substring("retry:".Length)); return; }
        // Any text after "resume:" is ignored; all interrupted sessions are resumed.
        if (id.StartsWith("resume:", StringComparison.Ordinal)) { _ = _vm.ResumeInterruptedSessionsAsync(); return; }
        if (id.StartsWith("reveal:", StringComparison.Ordinal))
        {
            // Everything after "reveal:" is taken as an absolute path, including any further
            // colons such as a drive letter.
            var path = id.Substring("reveal:".Length);
            try
            {
                // For a file, explorer's /select opens the parent folder with the file
                // highlighted; a directory is opened directly; a path that is neither does
                // nothing.
                if (File.Exists(path)) Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
                else if (Directory.Exists(path)) Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
            }
            catch { /* 路径已失效也不让回调报错 */ }
        }
    }

    /// <summary>本地技能列表（JSON）；同时在后台触发用户级技能同步与到期的市场同步。</summary>
    public Task<string> ListLocalSkills()
    {
        // The list is read before the syncs are triggered, so the returned JSON reflects the state
        // before any sync they cause.
        var items = _vm.ListLocalSkills();
        // The "skill-panel" tag is passed as the reason for the sync.
        _vm.TriggerUserSkillSync("skill-panel");
        _vm.TriggerMarketSyncIfDue();
        // Wrapped with Task.FromResult, so listing runs synchronously on the calling thread.
        return Task.FromResult(JsonSerializer.Serialize(items, SkillJsonOpts));
    }

    /// <summary>只读参考技能，与本地技能库分开。</summary>
    public Task<string> ListReferenceSkills()
        => Task.FromResult(JsonSerializer.Serialize(_vm.ListReferenceSkills(), SkillJsonOpts));

    /// <summary>技能库详情面板。</summary>
    public Task<string> GetLocalSkillDetail(string slug)
        => Task.FromResult(JsonSerializer.Serialize(_vm.GetLocalSkillDetail(slug), SkillJsonOpts));

    /// <summary>
    /// Awaited results are serialized camel-cased with the shared options.
    /// </summary>
    public async Task<string> ListCloudSkills()
        => JsonSerializer.Serialize(await _vm.ListCloudSkillsAsync(), SkillJsonOpts);

    /// <summary>
    /// Optional parameters let the page call with only a slug; overwrite defaults to false so the
    /// first attempt can report a conflict.
    /// </summary>
    public async Task<string> UploadSkill(string slug, string? category = null, bool overwrite = false)
    {
        // needConfirm becomes the page's "conflict" flag and status its "conflictName", so the
        // page can ask and then call again with overwrite true.
        var (ok, message, needConfirm, status) = await _vm.UploadSkillAsync(slug, category, overwrite);
        return JsonSerializer.Serialize(new { success = ok, message, conflict = needConfirm, conflictName = status });
    }

    /// <summary>技能市场我的提交列表。</summary>
    public async Task<string> ListMySkillSubmissions()
        => JsonSerializer.Serialize(await _vm.ListMySkillSubmissionsAsync(), SkillJsonOpts);

    public string DeleteSkill(string slug)
    {
        // Deletion runs synchronously and returns {success, message} directly rather than a task.
        var (ok, message) = _vm.DeleteLocalSkill(slug);
        return JsonSerializer.Serialize(new { success = ok, message });
    }

    /// <summary>新技能草稿列表。</summary>
    public async Task<string> ListSkillDrafts()
        => JsonSerializer.Serialize(await _vm.ListSkillDraftsAsync(), SkillJsonOpts);

    public async Task<string> GetSkillDraftDetail(string id)
        => JsonSerializer.Serialize(await _vm.GetSkillDraftDetailAsync(id), SkillJsonOpts);

    /// <summary>采纳草稿 → 创建本地技能。
    /// 成功后推前端重开技能面板并重载草稿列表。</summary>
    public async Task<string> CreateLocalSkill(string id)
    {
        // The two panel scripts run only on success; each guards that the page function exists,
        // and a script failure is ignored so it never changes the returned result.
        var (success, message) = await _vm.CreateLocalSkillFromDraftAsync(id);
        if (success)
        {
            // The first script reopens the skill panel on its local tab; the second, run after it,
            // reloads the draft list.
            try { await _surface.RunScriptAsync("window.clerk && window.clerk.openSkillPanel && window.clerk.openSkillPanel('local')"); } catch { }
            try { await _surface.RunScriptAsync("window.clerk && window.clerk.refreshSkillDrafts && window.clerk.refreshSkillDrafts()"); } catch { }
        }
        return JsonSerializer.Serialize(new { success, message });
    }

    /// <summary>忽略草稿。
    /// 成功后推前端重开技能面板并重载草稿列表。</summary>
    public async Task<string> DismissSkillDraft(string id)
    {
        // Same follow-up as CreateLocalSkill: on success the local skill panel is reopened and
        // then the drafts reloaded.
        var (success, message) = await _vm.DismissSkillDraftAsync(id);
        if (success)
        {
            try { await _surface.RunScriptAsync("window.clerk && window.clerk.openSkillPanel && window.clerk.openSkillPanel('local')"); } catch { }
            try { await _surface.RunScriptAsync("window.clerk && window.clerk.refreshSkillDrafts && window.clerk.refreshSkillDrafts()"); } catch { }
        }
        return JsonSerializer.Serialize(new { success, message });
    }

    /// <summary>草稿详情页入口（主窗面板/会话面板共用）。</summary>
    public void OpenSkillDraft(string id)
    {
        // Blank ids do nothing.
        if (string.IsNullOrWhiteSpace(id)) return;
        // JsonSerializer.Serialize turns the id into a quoted, escaped JS string literal, so
        // quotes or backslashes in it cannot break the script.
        _ = _surface.RunScriptAsync("window.clerk && window.clerk.openSkillDraft && window.clerk.openSkillDraft(" + JsonSerializer.Serialize(id) + ")");
    }

    // ===== 技能转分享（目录用户搜索 + 分享 + 收件箱接收/下载）=====

    public async Task<string> SearchDirectory(string q)
        => JsonSerializer.Serialize(await _vm.SearchDirectoryAsync(q), SkillJsonOpts);

    /// <summary>跨实例：在线机器清单。</summary>
    public Task<string> ListMachines() => _vm.ListMachinesJsonAsync();
    /// <summary>
    /// Remote control calls forward their arguments unchanged; results come back as the view
    /// model's JSON or as plain tasks.
    /// </summary>
    public Task<string> RemoteBegin(string workerId, string machineName, bool allowRemoteDesktop) => _vm.RemoteBeginAsync(workerId, machineName, allowRemoteDesktop);
    public Task<string> RemoteSend(string text, string mode) => _vm.RemoteSendAsync(text, mode);
    public Task RemoteAbort() => _vm.RemoteAbortAsync();
    /// <summary>
    /// Leaving always passes the fixed reason "user-left".
    /// </summary>
    public Task RemoteLeave() => _vm.RemoteLeaveAsync("user-left");
    public Task RestoreLocalSession() => _vm.RestoreLocalSessionAsync();
    public void RemoteFsList(string root, string path) => _vm.RemoteFsListAsync(root, path);
    public void RemoteFsDownload(string root, string path) => _vm.RemoteFsDownloadAsync(root, path);
    public void RemoteFsUpload(string root, string path, string name, string base64) => _vm.RemoteFsUploadAsync(root, path, name, base64);
    public void RemoteSetModel(string modelId, bool supportsImage) => _vm.RemoteSetModelAsync(modelId, supportsImage);
    public void RemoteSetSessionPinned(string sessionId, bool pinned) => _vm.RemoteSetSessionPinnedAsync(sessionId, pinned);
    public void RemoteSyncHistory() => _vm.RemoteSyncHistoryAsync();
    public Task<string> RemoteSwitchWorkspace(string path) => _vm.RemoteSwitchWorkspaceAsync(path);
    public Task RemoteReplyPermission(string id, string reply) => _vm.RemoteReplyPermissionAsync(id, reply);
    public Task RemoteReplyQuestion(string id, string answersJson) => _vm.RemoteReplyQuestionAsync(id, answersJson);
    public Task RemoteDisconnect() => _vm.RemoteDisconnectAllAsync();
    public Task<string> RemoteDesktopOpen(string workerId, string machineName) => _vm.RemoteDesktopOpenAsync(workerId, machineName, 30);
    public Task RemoteDesktopClose() => _vm.RemoteDesktopCloseAsync();
    public Task RemoteDesktopSendInput(string json) => _vm.RemoteDesktopSendInputAsync(json);
    public Task RemoteDesktopSelfTest() => _vm.RemoteDesktopSelfTestAsync();
    public Task RemoteDesktopUnlock(string password, bool remember) => _vm.RemoteDesktopUnlockAsync(password, remember);
    public Task RemoteDesktopUnlockState() => _vm.RemoteDesktopUnlockStateAsync();
    public Task RemoteDesktopUacAction(int action) => _vm.RemoteDesktopUacActionAsync(action);

    /// <summary>
    /// sessionId may be null and is passed through as is.
    /// </summary>
    public Task<string> DispatchToMachine(string machineName, string text, string workspacePath, string? sessionId)
        => _vm.DispatchToMachineAsync(machineName, text, workspacePath, sessionId);

    /// <summary>
    /// Ranks the page's workspace list against the text; any parse or ranking error returns an
    /// empty JSON array.
    /// </summary>
    public string RankWorkspaces(string text, string workspacesJson)
    {
        try
        {
            // A blank argument is treated as an empty array instead of a parse error.
            var list = string.IsNullOrWhiteSpace(workspacesJson) ? "[]" : workspacesJson;
            // Property names match case-insensitively, so "path" and "Path" both bind; a literal
            // "null" deserializes to null and is replaced with an empty list.
            var reports = JsonSerializer.Deserialize<List<WorkerWorkspaceReport>>(list, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<WorkerWorkspaceReport>();
            // Every incoming report is marked as a task workspace before ranking, overriding any
            // value sent by the page.
            foreach (var report in reports) report.IsTaskWorkspace = true;
            var ranked = ChatDispatchPlanner.Rank(text, reports);
            return JsonSerializer.Serialize(ranked, SkillJsonOpts);
        }
        catch { return "[]"; }
    }
    public async Task<string> ShareSkill(string slug, string toUserId, string message)
    {
        var (ok, msg) = await _vm.ShareSkillAsync(slug, toUserId, message);
        return JsonSerializer.Serialize(new { success = ok, message = msg });
    }

    public async Task<string> GetShares()
        => JsonSerializer.Serialize(await _vm.GetReceivedSharesAsync(), SkillJsonOpts);

    /// <summary>收件箱动作。</summary>
    public async Task<string> ShareRespond(string id, string action)
    {
        // The action string is passed unchanged, so the view model decides which inbox actions
        // exist.
        var (ok, msg) = await _vm.ShareActionAsync(id, action);
        return JsonSerializer.Serialize(new { success = ok, message = msg });
    }

    public async Task<string> SyncSkills()
    {
        var (ok, msg) = await _vm.SyncSkillsAsync();
        return JsonSerializer.Serialize(new { success = ok, message = msg });
    }

    // 分享下载。
    public async Task<string> DownloadSkill(string id, string slug)
    {
        var (ok, msg) = await _vm.DownloadSkillAsync(id, slug);
        return JsonSerializer.Serialize(new { success = ok, message = msg });
    }

    /// <summary>
    /// Optional filters and paging default to null, so the page can omit them and the view model
    /// sees "not set".
    /// </summary>
    public async Task<string> SearchMarket(string keyword, string category, string sort, string? requiresApiKey = null, int? skipCount = null, int? maxResultCount = null, string? tier = null)
        => JsonSerializer.Serialize(await _vm.SearchMarketAsync(keyword, category, sort, requiresApiKey, skipCount, maxResultCount, tier), SkillJsonOpts);

    public async Task<string> GetMarketCategories()
        => JsonSerializer.Serialize(await _vm.GetMarketCategoriesAsync(), SkillJsonOpts);

    public async Task<string> MarketDownload(string id, string name)
    {
        var (ok, msg) = await _vm.MarketDownloadAsync(id, name);
        return JsonSerializer.Serialize(new { success = ok, message = msg });
    }

    /// <summary>市场技能详情；取不到时返回 error。</summary>
    public async Task<string> GetMarketDetail(string id)
    {
        // A null detail becomes {error: ...} JSON instead of the literal "null".
        var detail = await _vm.GetMarketDetailAsync(id);
        if (detail is null)
            return JsonSerializer.Serialize(new { error = "加载失败，请稍后重试" }, SkillJsonOpts);
        return JsonSerializer.Serialize(detail, SkillJsonOpts);
    }

    /// <summary>
    /// Recording starts with an empty string argument.
    /// </summary>
    public void StartRecord() => _vm.StartRecord("");

    /// <summary>
    /// The stop task is discarded, so this returns before stopping completes.
    /// </summary>
    public void StopRecord() => _ = _vm.StopRecordAsync();

    public void CancelRecord() => _vm.CancelRecord();

    public void SaveRecord(string name, string md) => _vm.SaveRecord(name, md);

    public void UploadRecord(string category) => _vm.UploadRecordAsync(category);

    /// <summary>取消"正在分析录制"。</summary>
    public void CancelAnalyze() => _vm.CancelAnalyze();

    /// <summary>权限弹窗「始终允许此目录」→ 落进白名单。</summary>
    public void SavePermissionAlways(string type, string paths) => _vm.AddPermissionWhitelist(type, paths);

    /// <summary>删除确认弹窗的“不再提醒”（删除会话/技能/消息）。</summary>
    public void SetConfirmSkip(bool deleteSession, bool deleteSkill, bool deleteMessage) => _vm.SaveConfirmSkip(deleteSession, deleteSkill, deleteMessage);

    /// <summary>
    /// Returns a JSON array of chosen paths; a cancelled dialog returns "[]".
    /// </summary>
    public string PickReferenceFiles()
    {
        var paths = new List<string>();
        // The dialog fills the list on the UI thread; Invoke blocks, so the list is complete
        // before serialization.
        Win.Dispatcher.Invoke(() =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = "选择要引用的文件", Filter = "所有文件|*.*" };
            if (dlg.ShowDialog() == true) paths.AddRange(dlg.FileNames);
        });
        return JsonSerializer.Serialize(paths);
    }

    /// <summary>导出会话为 Markdown 文件。</summary>
    public async Task ExportSessionMarkdown(string sessionId, string title = "")
    {
        // 导出文件名带会话标题
        var prefix = SessionFilePrefix(title);
        // The save dialog is shown before the Markdown is built, so a cancel skips building
        // entirely.
        string? saved = null;
        Win.Dispatcher.Invoke(() =>
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName = $"{prefix}-{DateTime.Now:yyyyMMdd-HHmmss}.md",
                Filter = "Markdown|*.md|文本文件|*.txt|所有文件|*.*",
            };
            if (dlg.ShowDialog() == true) saved = dlg.FileName;
        });
        // Cancel returns quietly with no notification.
        if (string.IsNullOrEmpty(saved)) return;
        try
        {
            // A null result is written as an empty file; build or write errors are reported
            // through Notify, not thrown to the page.
            var md = await _vm.BuildSessionMarkdownAsync(sessionId, title);
            File.WriteAllText(saved, md ?? "");
            _vm.Notify($"已导出：{saved}");
        }
        catch (Exception ex) { _vm.Notify($"导出失败：{ex.Message}"); }
    }

    /// <summary>导出会话为 PDF。</summary>
    public async Task ExportSessionPdf(string sessionId, string title = "")
    {
        // Unlike the Markdown export, content is built before the dialog, so empty content is
        // rejected before any prompt.
        var md = await _vm.BuildSessionMarkdownAsync(sessionId, title);
        await ExportMarkdownAsPdf(SessionFilePrefix(title), md);
    }

    /// <summary>会话标题 → 安全文件名前缀：去掉文件名非法字符，空标题用默认名；超 40 字截断。</summary>
    private static string SessionFilePrefix(string title)
    {
        // Null and whitespace titles both fall back to the plain default prefix.
        var t = (title ?? "").Trim();
        if (t.Length == 0) return "clerk-session";
        // 裁掉 Windows 文件名非法字符（\ / : * ? " < > | 及控制符）
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder(t.Length);
        // Invalid characters are dropped, not replaced, e.g. "Plan: Q3/Q4?" becomes "Plan Q3Q4"
        // and then "clerk-session[Plan Q3Q4]".
        foreach (var ch in t) { if (Array.IndexOf(invalid, ch) < 0) sb.Append(ch); }
        t = sb.ToString().Trim();
        // Cut to 40 characters and trimmed again so no trailing space sits before the closing
        // bracket.
        if (t.Length > 40) t = t.Substring(0, 40).Trim();
        // A title made only of invalid characters, e.g. "???", ends up empty and gets the default
        // prefix.
        return t.Length > 0 ? "clerk-session[" + t + "]" : "clerk-session";
    }

    /// <summary>导出单条消息（气泡 JS 组装的 Markdown 正文）为 Markdown 文件。</summary>
    public Task ExportMessageMarkdown(string markdown) => ExportTextAsMarkdown("clerk-reply", markdown);

    /// <summary>导出单条消息（气泡 JS 组装的 Markdown 正文）为 PDF。</summary>
    public Task ExportMessagePdf(string markdown) => ExportMarkdownAsPdf("clerk-reply", markdown);

    /// <summary>
    /// Runs synchronously and returns a completed task; dialog, write and notification all finish
    /// before it returns.
    /// </summary>
    private Task ExportTextAsMarkdown(string namePrefix, string markdown)
    {
        string? saved = null;
        Win.Dispatcher.Invoke(() =>
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName = $"{namePrefix}-{DateTime.Now:yyyyMMdd-HHmmss}.md",
                Filter = "Markdown|*.md|文本文件|*.txt|所有文件|*.*",
            };
            if (dlg.ShowDialog() == true) saved = dlg.FileName;
        });
        // Cancel writes nothing and shows no notification.
        if (string.IsNullOrEmpty(saved)) return Task.CompletedTask;
        try
        {
            // Null Markdown writes an empty file; a write error is reported through Notify, not
            // thrown.
            File.WriteAllText(saved, markdown ?? "");
            _vm.Notify($"已导出：{saved}");
        }
        catch (Exception ex) { _vm.Notify($"导出失败：{ex.Message}"); }
        return Task.CompletedTask;
    }

    private async Task ExportMarkdownAsPdf(string namePrefix, string markdown)
    {
        // Whitespace-only content is rejected with a notification before any dialog opens.
        if (string.IsNullOrWhiteSpace(markdown)) { _vm.Notify("没有可导出的内容"); return; }
        string? saved = null;
        // The dialog runs on the UI thread; a cancel returns before the busy overlay is shown.
        Win.Dispatcher.Invoke(() =>
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName = $"{namePrefix}-{DateTime.Now:yyyyMMdd-HHmmss}.pdf",
                Filter = "PDF 文档|*.pdf",
            };
            if (dlg.ShowDialog() == true) saved = dlg.FileName;
        });
        if (string.IsNullOrEmpty(saved)) return;
        // The overlay script is not awaited; the finally block always queues the hide, even after
        // a render failure.
        _ = _surface.RunScriptAsync("window.clerk && window.clerk.showBusy && window.clerk.showBusy('正在生成 PDF，请稍候…')");
        try
        {
            // A false result and an exception both end in a failure notification; only true
            // reports the saved path.
            var ok = await PdfExportWindow.RenderMarkdownToPdfAsync(markdown, saved);
            _vm.Notify(ok ? $"已导出：{saved}" : "导出 PDF 失败");
        }
        catch (Exception ex) { _vm.Notify($"导出 PDF 失败：{ex.Message}"); }
        finally { _ = _surface.RunScriptAsync("window.clerk && window.clerk.hideBusy && window.clerk.hideBusy()"); }
    }

    /// <summary>对话窗口截图 → 返回 Base64 PNG。</summary>
    public async Task<string> CaptureScreenshot()
    {
        try
        {
            // Null bytes or any capture error give an empty string, so the page treats empty as
            // "no screenshot".
            var bytes = await _surface.CaptureChatAsync();
            return bytes == null ? "" : Convert.ToBase64String(bytes);
        }
        catch { return ""; }
    }

    public async Task<string> SubmitFeedback(string text, string imageBase64, string attachmentsJson)
    {
        // Submits online and wraps the result as {success, message}; SaveFeedback is the
        // local-file counterpart.
        var (ok, msg) = await _vm.SubmitFeedbackAsync(text, imageBase64, attachmentsJson);
        return JsonSerializer.Serialize(new { success = ok, message = msg });
    }

    /// <summary>
    /// Writes a Markdown note plus optional screenshot and attachments into a folder under the
    /// user's documents directory and returns {success, message} with the note's path.
    /// </summary>
    public string SaveFeedback(string text, string imageBase64, string attachmentsJson)
    {
        try
        {
            // 保存到「我的文档\Clerk Bit 反馈」
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Clerk Bit 反馈");
            // Creating an existing directory is a no-op, so repeated saves reuse the folder.
            Directory.CreateDirectory(dir);
            // One stamp names the note, screenshot and attachments together, so files from the
            // same save sort side by side; two saves within the same second share names and
            // overwrite each other.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var path = System.IO.Path.Combine(dir, $"feedback-{stamp}.md");
            // Null text becomes an empty body; the current client version is included in the
            // header.
            var md = $"# Clerk Bit 反馈意见\n\n时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}\n版本：{ClientUpdateService.CurrentVersionText}\n\n{(text ?? "").Trim()}\n";
            if (!string.IsNullOrEmpty(imageBase64))
            {
                // A bad screenshot, such as invalid base64, is skipped and not linked in the note,
                // while the save goes on.
                try
                {
                    var png = System.IO.Path.Combine(dir, $"feedback-{stamp}.png");
                    File.WriteAllBytes(png, Convert.FromBase64String(imageBase64));
                    md += $"\n截图：{System.IO.Path.GetFileName(png)}\n";
                }
                catch { }
            }
            // Each attachment is written on its own, so one failure does not stop the others.
            foreach (var att in ExtractFeedbackAttachments(attachmentsJson))
            {
                try
                {
                    var safeName = SafeFeedbackFileName(att.Name);
                    // The stamp prefix keeps attachment names distinct from the note and
                    // screenshot.
                    var attachmentPath = System.IO.Path.Combine(dir, $"feedback-{stamp}-{safeName}");
                    File.WriteAllBytes(attachmentPath, att.Bytes);
                    md += $"\n附件：{System.IO.Path.GetFileName(attachmentPath)}\n";
                }
                catch { }
            }
            // The note is written last, so it lists only files that were actually saved.
            File.WriteAllText(path, md);
            return JsonSerializer.Serialize(new { success = true, message = path });
        }
        catch (Exception ex) { return JsonSerializer.Serialize(new { success = false, message = ex.Message }); }
    }

    /// <summary>
    /// Expects an array of {name, data} objects where data is base64; anything else yields fewer or
    /// no entries instead of an error.
    /// </summary>
    private static List<(string Name, byte[] Bytes)> ExtractFeedbackAttachments(string? attachmentsJson)
    {
        var result = new List<(string Name, byte[] Bytes)>();
        // Null or blank input returns an empty list without parsing.
        if (string.IsNullOrWhiteSpace(attachmentsJson)) return result;
        try
        {
            // Parse reads the whole text first, so malformed JSON throws here and the outer catch
            // returns an empty list.
            using var doc = JsonDocument.Parse(attachmentsJson);
            // A non-array root, such as a single object, yields no attachments.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return result;
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                // A missing or non-string name becomes "attachment"; a JSON null name gives a null
                // string, which the add step replaces.
                var name = item.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String
                    ? nameEl.GetString()
                    : "attachment";
                var data = item.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.String
                    ? dataEl.GetString()
                    : null;
                // Items with missing, non-string or empty data are skipped.
                if (string.IsNullOrEmpty(data)) continue;
                // Invalid base64 skips just that item; earlier items stay in the list.
                try { result.Add((name ?? "attachment", Convert.FromBase64String(data))); } catch { }
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Reduces a page-supplied name to its last path segment and a valid file name of at most 120
    /// characters.
    /// </summary>
    private static string SafeFeedbackFileName(string? name)
    {
        // Backslashes are turned into forward slashes so both separators are handled by the single
        // LastIndexOf below.
        var safe = (name ?? "").Replace('\\', '/');
        var slash = safe.LastIndexOf('/');
        // Only the last segment survives, e.g. "C:\\tmp\\a:b.txt" becomes "a:b.txt" and then
        // "a_b.txt" after replacement.
        if (slash >= 0) safe = safe.Substring(slash + 1);
        // Invalid characters are replaced with underscores rather than dropped, keeping the name's
        // length and shape.
        foreach (var bad in System.IO.Path.GetInvalidFileNameChars()) safe = safe.Replace(bad, '_');
        // Leading and trailing dots are removed, so "..." becomes empty and falls back to
        // "attachment".
        safe = safe.Trim().Trim('.');
        if (safe.Length == 0) safe = "attachment";
        // The last 120 characters are kept, so the extension survives a long name.
        if (safe.Length > 120) safe = safe.Substring(safe.Length - 120);
        return safe;
    }

    /// <summary>主题外观与字号。</summary>
    public void ApplyTheme(string? theme, string? fontSize) => _vm.ApplyThemeAndFont(theme, fontSize);

    /// <summary>
    /// Shared camel-case options used for list and detail JSON sent to the page; the {success,
    /// message} replies use anonymous types whose property names are already lower-case.
    /// </summary>
    private static readonly JsonSerializerOptions SkillJsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
