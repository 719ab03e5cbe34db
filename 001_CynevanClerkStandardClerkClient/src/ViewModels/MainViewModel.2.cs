using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Views;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    private void RefreshSessionAskState(string? sessionId)
    {
        var key = string.IsNullOrEmpty(sessionId) ? _sessionId : sessionId;
        var st = StreamsFor(sessionId);
        var needsAnswer = st.PendingAsks.Any(a => a.Kind == "question");
        var needsPermission = st.PendingAsks.Any(a => a.Kind == "permission");
        Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            var item = Sessions.FirstOrDefault(x => x.Id == key);
            if (item == null)
            {
                PushUiState();
                return;
            }
            if (item.NeedsAnswer == needsAnswer && item.NeedsPermission == needsPermission) return;
            item.NeedsAnswer = needsAnswer;
            item.NeedsPermission = needsPermission;
            PushUiState();
        });
    }

    private void ClearPendingAsks(string? sessionId)
    {
        StreamsFor(sessionId).PendingAsks.Clear();
        RefreshSessionAskState(sessionId);
    }

    private void FlushPendingDeltas(SessionStreamState st, string? sid = null)
    {
        foreach (var (partId, text) in st.PendingDeltas)
        {
            if (string.IsNullOrEmpty(text) || st.UserPartIds.Contains(partId)) continue;
            if (st.PartTypes.TryGetValue(partId, out var partType) && partType == "reasoning")
            {
                st.ReasoningSet.Add(partId);
                QueueUiDelta(sid, "reasoning", partId, text);
            }
            else
            {
                QueueUiDelta(sid, "text", partId, text);
            }
        }
        st.PendingDeltas.Clear();
    }

    private void FlushTextDeltas(SessionStreamState st, string? sid = null)
    {
        FlushPendingDeltas(st, sid);
        FlushUiDelta(sid);
    }

    private static void DebugLog(string msg)
    {
        LogService.Write(msg);
    }

    // UI 增量合并：多个 delta 先进缓冲区，由 80ms 定时器合批刷新到界面。
    private void QueueUiDelta(string? sid, string kind, string partId, string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        lock (_uiDeltaGate)
        {
            _uiDeltaBuf.Add((sid ?? "", kind ?? "text", partId ?? "", text));
        }
        var app = Application.Current;
        if (app?.Dispatcher == null) return;
        app.Dispatcher.Invoke(() =>
        {
            if (_uiDeltaTimer == null)
            {
                _uiDeltaTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
                _uiDeltaTimer.Tick += (_, _) => FlushUiDelta();
            }
            if (!_uiDeltaTimer.IsEnabled)
                _uiDeltaTimer.Start();
        });
    }

    private void FlushUiDelta(string? sessionId = null)
    {
        List<(string, string, string, string)> batch;
        lock (_uiDeltaGate)
        {
            if (sessionId == null)
            {
                if (_uiDeltaBuf.Count == 0)
                {
                    _uiDeltaTimer?.Stop();
                    return;
                }
                batch = _uiDeltaBuf.Select(x => (x.Item1 ?? "", x.Item2, x.Item3, x.Item4)).ToList();
                _uiDeltaBuf.Clear();
            }
            else
            {
                batch = _uiDeltaBuf
                    .Where(x => string.Equals(x.Item1 ?? "", sessionId, StringComparison.Ordinal))
                    .Select(x => (sessionId, x.Item2, x.Item3, x.Item4))
                    .ToList();
                if (batch.Count == 0) return;
                _uiDeltaBuf.RemoveAll(x => string.Equals(x.Item1 ?? "", sessionId, StringComparison.Ordinal));
            }
        }

        foreach (var group in batch.GroupBy(x => x.Item1))
        {
            var sb = new StringBuilder();
            string? curKind = null;
            var curPart = "";
            var text = new StringBuilder();

            void Emit()
            {
                if (text.Length == 0) return;
                if (curKind == "reasoning")
                    sb.Append("appendReasoning(" + JsStr(text.ToString()) + "," + JsStr(curPart) + ");");
                else
                    sb.Append("appendDelta(" + JsStr(text.ToString()) + "," + JsStr(curPart) + ");");
                text.Clear();
            }

            foreach (var (_, kind, part, chunk) in group)
            {
                if (kind != curKind || !string.Equals(part, curPart, StringComparison.Ordinal))
                {
                    Emit();
                    curKind = kind;
                    curPart = part;
                }
                text.Append(chunk);
            }
            Emit();
            if (sb.Length == 0) continue;
            var script = sb.ToString();
            foreach (var surface in RenderSurfacesFor(group.Key))
                surface.RunScriptAsync(script);
        }
    }

    private static string LastDirFile => ConfigService.LastWorkspaceFile;
    private static string LastModelFile => ConfigService.LastModelFile;

    private static string WorkspaceHistoryFile => ConfigService.WorkspaceHistoryFile;
    private static string DefaultWorkspaceFile => ConfigService.DefaultWorkspaceFile;

    public bool IsReady { get => _isReady; set { _isReady = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanSend)); } }

    public IReadOnlyList<string> WorkspaceHistory => _workspaceHistory;

    public string WorkspacePath
    {
        get => _workspacePath;
        set
        {
            _messageSpace = false;
            _workspacePath = value;
            SaveLastDirectory();
            RecordWorkspace(value);
            RefreshGitRepos(value);
            OnPropertyChanged();
            OnPropertyChanged(nameof(WorkspaceDisplay));
            PushUiState();
            // 远程工作空间建议：后台刷新
            EnsureWorkspaceSuggestionsAsync(force: false);
        }
    }
    /// <summary>工具条按钮显示：消息空间时显示「消息」，否则显示工作空间文件夹名。</summary>
    public string WorkspaceDisplay
    {
        get
        {
            if (_messageSpace) return "消息";
            return string.IsNullOrEmpty(_workspacePath) ? "" : Path.GetFileName(_workspacePath);
        }
    }

    public bool IsProcessing
    {
        get => _isProcessing;
        set
        {
            _isProcessing = value;
            if (value) StartStallWatchdog();
            else StopStallWatchdog();
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanSend));
            OnPropertyChanged(nameof(CanStop));
            SetActiveSession();
            PushUiState();
        }
    }

    public bool IsLoading { get => _isLoading; set { _isLoading = value; OnPropertyChanged(); } }
    public bool IsLoggingIn { get => _isLoggingIn; private set { _isLoggingIn = value; OnPropertyChanged(); } }

    public bool CanSend => IsReady && !IsProcessing && !string.IsNullOrWhiteSpace(InputText);
    public bool CanStop => IsProcessing;

    /// <summary>后台仍在流式生成的会话标题。</summary>
    public List<string> GetExecutingSessionTitles()
    {
        var list = new List<string>();
        foreach (var kv in _sessionStreams)
        {
            if (string.IsNullOrEmpty(kv.Key)) continue;
            if (!kv.Value.Streaming) continue;
            if (_queueHeldStreaming.Contains(kv.Key)) continue;
            var title = ConfigService.GetSessionTitle(kv.Key)
                        ?? Sessions.FirstOrDefault(s => s.Id == kv.Key)?.Title;
            list.Add(string.IsNullOrWhiteSpace(title) ? "未命名会话" : title.Trim());
        }
        return list;
    }

    // ================================================================
    // Stall watchdog —— 应用级保险丝，防止"Executing 永久转圈"
    // ================================================================
    private void StartStallWatchdog()
    {
        StopStallWatchdog();
        _lastSseActivity = DateTime.UtcNow;
        var app = Application.Current;
        if (app?.Dispatcher != null && !app.Dispatcher.CheckAccess())
            app.Dispatcher.Invoke(() => ResetToolRunning());
        else
            ResetToolRunning();
        _stallCts = new CancellationTokenSource();
        var token = _stallCts.Token;
        Task.Run(() => RunStallWatchdogAsync(token), token);
    }

    private async Task RunStallWatchdogAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try { await Task.Delay(15000, token); }
            catch { return; }
            if (token.IsCancellationRequested) return;
            var sec = StallDetectionSeconds();
            if (sec <= 0) continue;       // 设置为 0 = 禁用看门狗
            var idle = (DateTime.UtcNow - _lastSseActivity).TotalSeconds;
            if (idle < sec) continue;
            if (HasRunningTool()) continue;   // 工具运行时沉默是正常的
            DebugLog($"[Watchdog] session idle {idle:0}s, no running tool, resetting UI");
            // 复位 UI
            System.Windows.Application.Current?.Dispatcher.Invoke(() => ResetToolRunning());
            IsProcessing = false;
            break;
        }
    }

    /// <summary>Silence, in seconds, after which the watchdog resets the UI; 0 turns it off.</summary>
    private static int StallDetectionSeconds() => StallPolicy.SilenceLimitSeconds(false);

    /// <summary>True while a tool of the shown session is running, when silence is normal.</summary>
    private bool HasRunningTool() => StreamsFor(_sessionId).RunningToolCount > 0;

    private void StopStallWatchdog()
    {
        _stallCts?.Cancel();
        _stallCts?.Dispose();
        _stallCts = null;
    }


    public string InputText
    {
        get => _inputText;
        set { _inputText = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanSend)); }
    }

    public bool IsSessionsLoading { get => _isSessionsLoading; set { _isSessionsLoading = value; OnPropertyChanged(); } }

    /// <summary>
    /// Its Id, ProviderId, DisplayName and SupportsImage are copied into each new RemoteHost
    /// when hosting starts.
    /// </summary>
    public ModelInfo? SelectedModel
    {
        get => _selectedModel;
        set
        {
            if (_selectedModel?.Id == value?.Id) return;
            _selectedModel = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedModelDisplay));
            if (value != null && !_suppressModelSwitch && _isReady)
                SwitchModelAsync(value);
            PushUiState();
        }
    }

    public string SelectedModelDisplay => _selectedModel?.DisplayName ?? "Loading models...";

    /// <summary>当前 Agent 模式：build（可改代码）/ plan（只读规划）。</summary>
    public string AgentMode
    {
        get => _agentMode;
        private set
        {
            var v = value == "plan" ? "plan" : "build";
            if (_agentMode == v) return;
            _agentMode = v;
            OnPropertyChanged();
            PushUiState();
        }
    }

    /// <summary>UI 切换调用：写 settings.json + 内存 + 推 UI state。</summary>
    public void SetAgentMode(string mode, string? sessionId = null)
    {
        var v = mode == "plan" ? "plan" : "build";
        var sid = string.IsNullOrEmpty(sessionId) ? _sessionId : sessionId;
        if (string.Equals(sid, _sessionId, StringComparison.Ordinal))
            AgentMode = v;
        ConfigService.SetAgentMode(sid, v);
        // 远程同步
        SyncSessionAgentAsync(sid, v);
        PushUiState();
    }

    /// <summary>进入某个会话时调用：按 settings.json 里保存的偏好恢复模式。</summary>
    private void LoadAgentModeFor(string sessionId)
    {
        _agentMode = ConfigService.GetAgentMode(sessionId);
        OnPropertyChanged(nameof(AgentMode));
    }

    /// <summary>进入某个会话时调用：按 settings.json 里保存的偏好恢复模型，没有则保留当前 SelectedModel。</summary>
    private void LoadSessionModelFor(string sessionId)
    {
        var modelId = ConfigService.GetSessionModel(sessionId);
        if (string.IsNullOrEmpty(modelId)) return;
        // 只接受当前模型列表里可用（未 disabled）的 id，否则会话保留当前模型。
        var resolved = Models.FirstOrDefault(m => m.Id == modelId && !m.Disabled);
        if (resolved == null) return;
        _suppressModelSwitch = true;     // 仅恢复 UI 偏好，不触发 switch_model
        SelectedModel = resolved;
        _suppressModelSwitch = false;
    }

    // ================================================================
    // 缩放
    // ================================================================

    public int ChatZoomPercent => (int)Math.Round(ConfigService.ChatZoom * 100);

    /// <summary>把存储的缩放应用到主窗口和所有弹出窗口。</summary>
    public void ApplyStoredZoom() => ApplyZoomToAll(ConfigService.ChatZoom);

    /// <summary>统一对主窗口 + 所有弹出窗口应用 WebView2 zoom 系数。</summary>
    private void ApplyZoomToAll(double factor)
    {
        _window?.SetZoomFactor(factor);
        foreach (var w in PopoutSurfaces())
            w.SetZoomFactor(factor);
    }

    /// <summary>在当前百分比上步进。</summary>
    public void StepChatZoom(int delta) => SetChatZoomPercent(ChatZoomPercent + delta);

    /// <summary>直接设置缩放百分比（clamp 到 25..500），立即应用并持久化。</summary>
    public void SetChatZoomPercent(int percent)
    {
        if (percent < 25) percent = 25;
        if (percent > 500) percent = 500;
        ConfigService.SetChatZoom(percent / 100.0);
        ApplyZoomToAll(percent / 100.0);
        OnPropertyChanged(nameof(ChatZoomPercent));
        PushUiState();
    }

    /// <summary>原生 WebView2 已经应用了缩放，这里只持久化并通知 UI 刷新，不再调 SetZoomFactor。</summary>
    public void SetChatZoomFromNative(int percent)
    {
        if (percent < 25) percent = 25;
        if (percent > 500) percent = 500;
        ConfigService.SetChatZoom(percent / 100.0);
        OnPropertyChanged(nameof(ChatZoomPercent));
        PushUiState();
    }


    private void SetActiveSession()
    {
        foreach (var s in Sessions)
        {
            s.IsActive = s.Id == _sessionId;
            s.IsStreaming = StreamsFor(s.Id).Streaming;
        }
    }

    private void MarkSessionOpened(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return;
        var wasOpened = ConfigService.IsSessionOpened(sessionId);
        ConfigService.MarkSessionOpened(sessionId);
        var item = Sessions.FirstOrDefault(x => x.Id == sessionId);
        if (item != null && !item.Opened) item.Opened = true;
        // 仅首次打开时推一次 uiState。
        if (!wasOpened)
            PushUiState();
    }

    private void RefreshLiveList()
    {
        SetActiveSession();
        PushUiState();
    }

    private void MarkSessionUnread(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return;
        _unreadSessions.Add(sessionId);
        var next = ConfigService.GetUnreadCount(sessionId) + 1;
        ConfigService.SetUnreadCount(sessionId, next);
        if (sessionId == _sessionId)
            ScheduleUnreadClear(sessionId);
    }

    private void ScheduleUnreadClear(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return;
        if (!_unreadSessions.Contains(sessionId) && ConfigService.GetUnreadCount(sessionId) == 0)
            return;
        var token = (_unreadClearTokens.TryGetValue(sessionId, out var prev) ? prev : 0) + 1;
        _unreadClearTokens[sessionId] = token;
        _ = Task.Delay(TimeSpan.FromSeconds(3)).ContinueWith(_ =>
            Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                if (_unreadClearTokens.TryGetValue(sessionId, out var current) && current == token)
                {
                    _unreadSessions.Remove(sessionId);
                    ConfigService.ClearUnreadCount(sessionId);
                    PushUiState();
                }
            }));
    }

    // 还没出现在服务端会话列表中的当前会话，先占一行（标题用约定值）
    private void EnsureSessionInList()
    {
        if (Sessions.Any(s => s.Id == _sessionId)) return;
        var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        ConfigService.MarkSessionOpened(_sessionId);
        Sessions.Insert(0, new SessionInfo
        {
            Id = _sessionId,
            Title = "New session",
            IsActive = true,
            Opened = true,
            StartTime = ts,
            EndTime = ts,
        });
    }

    public ICommand NewSessionCommand { get; }
    public ICommand SendCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand SelectWorkspaceCommand { get; }
    public ICommand LogoutCommand { get; }

    private void RefreshGitRepos(string workspacePath)
    {
        try { _gitRepos = GitWorkspaceService.Scan(workspacePath); }
        catch (Exception ex) { _gitRepos = new List<GitRepoInfo>(); DebugLog("[Git] scan failed: " + ex.Message); }
    }

    /// <summary>重新扫描当前工作空间的 git 仓库并返回 JSON。</summary>
    public string RescanGitReposJson()
    {
        RefreshGitRepos(_workspacePath);
        PushUiState();
        return System.Text.Json.JsonSerializer.Serialize(_gitRepos);
    }

    public string GitStatusJson(string repoPath)
    {
        var path = ResolveGitRepoPath(repoPath);
        if (string.IsNullOrEmpty(path)) return System.Text.Json.JsonSerializer.Serialize(new { ok = false, error = "" });
        var st = Services.GitWorkspaceService.GetStatus(path);
        return System.Text.Json.JsonSerializer.Serialize(new { ok = st.Ok, branch = st.Branch, remote = st.Remote, ahead = st.Ahead, behind = st.Behind, error = st.Error });
    }

    public async Task GitPullAsync(string repoPath)
    {
        var repo = FindGitRepo(repoPath);
        if (repo == null) { NotifyToast("没有找到要拉取的 git 仓库", "info"); return; }
        await StartGitSessionAsync(BuildPullRequirement(repo));
    }

    public async Task GitCommitPushAsync(string repoPath)
    {
        var repo = FindGitRepo(repoPath);
        if (repo == null) { NotifyToast("没有找到要提交的 git 仓库", "info"); return; }
        await StartGitSessionAsync(BuildCommitPushRequirement(repo));
    }

    public async Task GitPullAllAsync()
    {
        if (_gitRepos.Count == 0) { NotifyToast("当前工作区没有 git 仓库", "info"); return; }
        if (_gitRepos.Count == 1) { await GitPullAsync(_gitRepos[0].Path); return; }
        var sb = new StringBuilder();
        sb.AppendLine("请依次对下面每个仓库执行 git pull --ff-only，并逐个汇报结果；某个仓库失败不影响其它仓库：");
        foreach (var r in _gitRepos) sb.AppendLine($"- {r.Path}（{r.Name}）");
        sb.AppendLine();
        sb.AppendLine("要求同单仓拉取：不自动 merge / rebase / reset，分叉或未提交改动时停止并说明。");
        await StartGitSessionAsync(sb.ToString().Trim());
    }

    private async Task StartGitSessionAsync(string text)
    {
        if (!IsReady) { NotifyToast("本地服务还没就绪，请稍后再试", "info"); return; }
        if (_messageSpace) { NotifyToast("消息空间不支持 Git 操作", "info"); return; }
        try
        {
            await NewSessionAsync();
            if (string.IsNullOrEmpty(_sessionId)) { NotifyToast("新建会话失败，请稍后再试", "error"); return; }
            await SendTextAsync(text);
        }
        catch (Exception ex)
        {
            DebugLog("[Git] start session failed: " + ex.Message);
            NotifyToast("启动 Git 会话失败：" + ex.Message, "error");
        }
    }

    private GitRepoInfo? FindGitRepo(string repoPath)
    {
        if (_gitRepos.Count == 0) RefreshGitRepos(_workspacePath);
        if (string.IsNullOrWhiteSpace(repoPath)) return _gitRepos.FirstOrDefault();
        return _gitRepos.FirstOrDefault(r => string.Equals(r.Path, repoPath, StringComparison.OrdinalIgnoreCase));
    }

    private string? ResolveGitRepoPath(string repoPath)
    {
        return FindGitRepo(repoPath)?.Path;
    }

    private static string RepoLine(GitRepoInfo repo)
    {
        var sb = new StringBuilder();
        sb.Append("工作区：").Append(repo.Path).Append("（仓库：").Append(repo.Name);
        if (!string.IsNullOrEmpty(repo.Branch)) sb.Append("，分支：").Append(repo.Branch);
        sb.Append("）");
        return sb.ToString();
    }

    private static string BuildPullRequirement(GitRepoInfo repo)
    {
        var sb = new StringBuilder();
        sb.AppendLine("请帮我拉取最新代码：在当前工作区执行 git pull --ff-only。");
        sb.AppendLine("1. " + RepoLine(repo));
        sb.AppendLine("2. 未被跟踪的文件不影响拉取，不要因此停止；只有拉取会覆盖已跟踪的本地改动、或与远程分叉导致快进失败时，才停下来说明原因（不要 merge / rebase / reset）。");
        sb.AppendLine("3. 完成后一句话汇报：已是最新 / 拉到了几个新提交，以及当前分支。");
        return sb.ToString().Trim();
    }

    private static string BuildCommitPushRequirement(GitRepoInfo repo)
    {
        var sb = new StringBuilder();
        sb.AppendLine("请帮我提交并推送代码：先 git status / git diff 了解改动，生成一条简洁、符合仓库风格的提交信息，再执行 git add -A、git commit、git push（没有 upstream 时用 git push -u origin <分支>）。");
        sb.AppendLine("1. " + RepoLine(repo));
        sb.AppendLine("2. 不要额外修改代码；遇到冲突、认证失败或推送被拒再停下来说明原因。");
        sb.AppendLine("3. 完成后汇报：提交了哪些文件、提交信息、是否推送成功。");
        return sb.ToString().Trim();
    }

    // --- IM 工作空间 ---

    internal static string ImFilesDir => Path.Combine(ConfigService.DataHome, "im-files");

    private ImApiService? ImApi => _tokenService == null ? null : new ImApiService(_tokenService, "https://admin.portal.example");

    /// <summary>从 Admin 拉取与当前账号绑定的消息会话（跨工作空间）。</summary>
    public async Task RefreshImConversationsAsync()
    {
        var api = ImApi;
        if (api == null)
        {
            _imConversationsLoaded = true;
            return;
        }
        if (Interlocked.Exchange(ref _imRefreshBusy, 1) == 1) return;
        _imConversationsLoaded = false;
        try
        {
            var list = await api.GetConversationsAsync();
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _imConversations.Clear();
                _imConversations.AddRange(list);
            });
        }
        catch (Exception ex) { DebugLog("[IM] refresh failed: " + ex.Message); }
        finally
        {
            _imConversationsLoaded = true;
            Interlocked.Exchange(ref _imRefreshBusy, 0);
            PushUiState();
        }
    }
}
