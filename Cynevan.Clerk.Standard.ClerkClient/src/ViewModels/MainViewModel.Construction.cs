/*
 * Runs the main window's view model: it owns the local agent server and its HTTP client, keeps
 * per-session chat, queue, remote-host and skill-install state, and drives the embedded page by
 * running script calls on the window. The constructor loads workspace settings, creates the server
 * manager and wires the commands before any window exists. InitializeWebView attaches the window,
 * and the page helpers do nothing until the window reports PageReady. A background loop refreshes
 * capability and policy every five minutes. VacuumDatabaseAsync stops the server, compacts the
 * database and always attempts a restart before restoring the previous session.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Views;
using WpfMessageBox = System.Windows.MessageBox;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Event-stream connections are keyed by directory without regard to case, so paths that differ
    /// only in letter case map to one entry.
    /// </summary>
    private readonly Dictionary<string, EventStreamService> _sseByDir = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sseLock = new();
    /// <summary>
    /// Skill draft ids are compared case-insensitively, so each id is recorded once whatever its
    /// casing.
    /// </summary>
    private readonly HashSet<string> _shownSkillDraftIds = new(StringComparer.OrdinalIgnoreCase);
    private string _serverPath = "";
    private IReadOnlyList<string> _runtimePathDirs = Array.Empty<string>();
    private readonly HashSet<RuntimeKind> _runtimeDeclined = new();
    /// <summary>
    /// Suggestion cache keys are case-insensitive, and _sugGenerating uses the same comparer so
    /// keys match between the two collections.
    /// </summary>
    private readonly Dictionary<string, SuggestionCacheEntry> _sugCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sugLock = new();
    private readonly HashSet<string> _sugGenerating = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Asks the server for tool ids scoped by DirQuery(). Any exception, non-success status or
    /// empty reply falls back to the ids in SecurityActionCatalog.Tools, so an empty list comes
    /// back only when that catalog is empty too.
    /// </summary>
    private async Task<List<string>> ReadServerToolIdsAsync()
    {
        var ids = new List<string>();
        try
        {
            using var resp = await _http.GetAsync("/experimental/tool/ids" + DirQuery());
            if (resp.IsSuccessStatusCode)
            {
                var node = JsonNode.Parse(await resp.Content.ReadAsStringAsync());
                // Accepts both reply shapes, ["a","b"] or {"tools":["a","b"]}; any other shape
                // leaves arr null and falls through to the fallback.
                var arr = node as JsonArray ?? node?["tools"] as JsonArray;
                if (arr != null)
                {
                    foreach (var item in arr)
                    {
                        // A non-string element throws here; the outer catch ends the loop, and ids
                        // keeps whatever was added before that element.
                        var id = item?.GetValue<string>();
                        // Blank or whitespace-only ids are skipped rather than added.
                        if (!string.IsNullOrWhiteSpace(id)) ids.Add(id!);
                    }
                }
            }
        }
        catch { }
        if (ids.Count == 0)
            ids = Security.SecurityActionCatalog.Tools.Select(t => t.Id).ToList();
        return ids;
    }
    public string ClientVersion { get; } = ClientUpdateService.CurrentVersionText;

    /// <summary>
    /// Takes the name of the folder that holds the server executable, so a path like
    /// C:\x\v7\srv.exe yields "v7". It returns an empty string when there is no server or path, or
    /// when parsing the path throws.
    /// </summary>
    private string ServerVersionText
    {
        get
        {
            try
            {
                var p = _server?.ServerPath;
                return string.IsNullOrEmpty(p) ? "" : Path.GetFileName(Path.GetDirectoryName(p)!) ?? "";
            }
            catch { return ""; }
        }
    }

    /// <summary>
    /// Cancels any earlier loop's token before creating a new one, so repeated calls leave only the
    /// newest loop running. The first pass runs at once; later passes wait five minutes, and a
    /// cancellation during that wait ends the loop.
    /// </summary>
    private void StartPolicyWatcher()
    {
        try { _policyCts?.Cancel(); } catch { }
        _policyCts = new CancellationTokenSource();
        var ct = _policyCts.Token;
        Task.Run(async () =>
        {
            var first = true;
            while (!ct.IsCancellationRequested)
            {
                if (!first)
                {
                    try { await Task.Delay(TimeSpan.FromMinutes(5), ct); }
                    catch { break; }
                }
                first = false;
                try
                {
                    // continue still goes through the five-minute wait, so without a token service
                    // the loop idles and retries instead of ending.
                    if (_tokenService == null) continue;
                    // The steps run in a fixed order, so skill installs queued from the freshly
                    // refreshed policy are processed within the same pass.
                    await RefreshTaskCapabilityAsync(true);
                    await RefreshSecurityPolicyAsync(true);
                    await MaintainSecurityAsync();
                    await QueuePolicySkillInstallsAsync();
                    await TryProcessPendingSkillInstallsAsync();
                    // _lastMarketVersionSyncUtc starts at DateTime.MinValue, so the first pass
                    // always passes this interval check.
                    if (DateTime.UtcNow - _lastMarketVersionSyncUtc >= MarketVersionSyncInterval)
                        await SyncLocalMarketVersionsAsync();
                }
                catch { }
            }
        });
    }

    /// <summary>
    /// Second fallback in RestoreLocalSessionAsync, after the workspace's last remembered
    /// session.
    /// </summary>
    private string _sessionId = "";
    private string _updateLatestVersion = "";
    private string _syncedSessionId = "";
    private string _syncedModelId = "";
    private string _agentMode = "build";
    private string _syncedAgentSessionId = "";
    private string _syncedAgentMode = "";
    private bool _cloudUp = true;
    private bool _networkUp = true;
    private string _defaultWorkspace = "";
    private Task _llmConfigTask = Task.CompletedTask;
    private string _llmConfigFingerprint = "";
    private string _llmAppliedFingerprint = "";
    private string _lastPromptAgent = "build";
    private string _lastPromptSessionId = "";
    private string _lastUserMessageId = "";
    private string _inputText = "";
    /// <summary>
    /// Workspace used to look up the last local session on restore, and the first fallback when
    /// a remote request carries no workspace.
    /// </summary>
    private string _workspacePath = "";
    private string _messageFilter = "instant";
    private string _workDir = "";
    /// <summary>
    /// Both activity stamps start at construction time rather than MinValue, so elapsed-time checks
    /// measure from launch.
    /// </summary>
    private DateTime _lastSseActivity = DateTime.UtcNow;
    private DateTime _lastToolActivityUtc = DateTime.UtcNow;
    private readonly HashSet<string> _runningToolParts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, LinkedList<QueuedQuestion>> _questionQueues = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<string>> _pendingTaskReports = new(StringComparer.Ordinal);
    private readonly HashSet<string> _drainingSessions = new(StringComparer.Ordinal);
    private readonly HashSet<string> _queueHeldStreaming = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CancellationTokenSource> _queueDrainDebounce = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SessionStreamState> _sessionStreams = new();
    private readonly Dictionary<string, string> _sessionWorkspace = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sessionWorkspaceLock = new();
    /// <summary>
    /// Launch time in Unix milliseconds, fixed for the life of this instance.
    /// </summary>
    private readonly long _appStartMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private readonly HashSet<string> _unreadSessions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _unreadClearTokens = new(StringComparer.Ordinal);
    private readonly InterruptTerminalGate _interruptGate = new();
    /// <summary>
    /// Each buffered UI delta is a tuple of four strings.
    /// </summary>
    private readonly List<(string, string, string, string)> _uiDeltaBuf = new();
    private readonly object _uiDeltaGate = new();
    private List<string> _workspaceHistory = new();
    public ObservableCollection<SessionInfo> Sessions { get; } = new ObservableCollection<SessionInfo>();
    public ObservableCollection<UploadedFile> UploadedFiles { get; } = new ObservableCollection<UploadedFile>();
    /// <summary>
    /// The session list starts at 100 entries with _sessionsHasMore true, so the first load assumes
    /// more pages may follow.
    /// </summary>
    private int _sessionListLimit = 100;
    private bool _sessionsHasMore = true;
    private string _sessionsPoolDir = "";
    private readonly DifyProxyService _difyProxy = new();
    private readonly RecorderController _recorder = new();
    public ObservableCollection<ModelInfo> Models { get; } = new ObservableCollection<ModelInfo>();
    private List<GitRepoInfo> _gitRepos = new();
    private readonly List<ImConversationItem> _imConversations = new();
    private readonly List<ImMessageItem> _imMessages = new();
    private string _imActiveConversationId = "";
    private readonly Dictionary<string, string> _imAttachmentPaths = new();
    private List<string> _llmBlockedReasons = new();
    private string _llmBlockedNoticeShown = "";
    private List<LlmConfigItem> _llmLastFetchedConfigs = new();
    private List<LlmConfigItem> _llmAppliedConfigs = new();
    /// <summary>
    /// Stamps set to DateTime.MinValue pass any elapsed-interval check the first time they are
    /// compared.
    /// </summary>
    private DateTime _lastLlmConfigPullUtc = DateTime.MinValue;
    private DateTime _lastLlmKeyProbeUtc = DateTime.MinValue;
    private List<CloudSkillInfo> _cloudSkills = new();
    private readonly List<PendingSkillInstall> _pendingSkillInstalls = new();
    /// <summary>
    /// A one-slot semaphore, so only one holder at a time can get past it.
    /// </summary>
    private readonly SemaphoreSlim _skillInstallGate = new(1, 1);
    private DateTime _lastSessionSyncAt = DateTime.MinValue;
    private DateTime _lastUserSkillTriggerUtc = DateTime.MinValue;
    private DateTime _lastUnreadSummaryUtc = DateTime.MinValue;
    private string _wecomMachineName = "";
    private string _wecomChatId = "";
    private string _pendingFeedbackShot = "";
    private DateTime _pendingFeedbackShotAt = DateTime.MinValue;
    private readonly Dictionary<string, IChatSurface> _popouts = new();
    private readonly HashSet<string> _popoutPending = new();
    private readonly Dictionary<string, ObservableCollection<UploadedFile>> _popoutUploads = new();
    private readonly Dictionary<string, int> _staleStreamingHits = new(StringComparer.Ordinal);
    private readonly List<UploadedFile> _feedbackAttachments = new();
    private readonly Dictionary<string, Func<string, Task>> _localQuestionHandlers = new(StringComparer.Ordinal);
    private readonly object _localQuestionGate = new();
    private Guid _remoteSid = Guid.Empty;
    private string _remoteMachine = "";
    /// <summary>
    /// Compared with the requested root to decide whether browsing is allowed. Also reused, or
    /// passed as null if blank, when the wait loop recreates the session.
    /// </summary>
    private string _remoteWorkspace = "";
    private string _remoteCurrentSessionId = "";
    private bool _remoteModelSupportsImage = true;
    private string _remoteModelName = "";
    private Guid _remoteWorkerId = Guid.Empty;
    private string _remotePeerState = "";
    /// <summary>
    /// Keyed by RemoteFsKey(root, path). An entry is created before ws_download is sent and
    /// removed again only if that send throws.
    /// </summary>
    private readonly Dictionary<string, RemoteDownloadState> _rdDownloads = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, RemoteHost> _remoteHosts = new();
    private readonly Dictionary<Guid, Services.RemoteDesktop.RemoteDesktopHost> _rdHosts = new();
    /// <summary>
    /// Pairs each remote desktop host with its controller's machine name and key.
    /// </summary>
    private readonly Dictionary<Guid, (string Machine, string Key)> _rdHostControllers = new();
    private Guid _rdControllerSid = Guid.Empty;
    private JsonArray _rdMonitors = new();
    private string _rdTargetMachine = "";
    private string _rdTargetWorkerId = "";
    private string _rdUnlockPassword = "";
    private readonly object _rdUnlockSync = new();
    private readonly Dictionary<string, long> _historyLoadSeqByKey = new(StringComparer.Ordinal);
    private readonly object _historyLoadSeqGate = new();
    private readonly Dictionary<string, DateTime> _tokenRefreshAt = new(StringComparer.Ordinal);
    private DateTime _lastCreditsAt = DateTime.MinValue;
    /// <summary>
    /// Each preview cache entry holds a stamp together with rendered HTML and its MIME type, keyed
    /// by ordinal string comparison.
    /// </summary>
    private readonly Dictionary<string, (long Stamp, string Html, string Mime)> _previewCache = new(StringComparer.Ordinal);
    private DateTime _lastMarketVersionSyncUtc = DateTime.MinValue;
    private string _pendingUpdateVersion = "";
    private string _pendingUpdateQid = "";
    private string _feedbackShotPath = "";
    private DateTime _lastComplianceReport = DateTime.MinValue;
    private readonly object _autoResumeGate = new();
    private readonly Dictionary<string, int> _autoResumeAttempts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> _autoResumeNextAtUtc = new(StringComparer.Ordinal);
    private readonly HashSet<string> _autoResuming = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> _resumeSuppressUntilUtc = new(StringComparer.Ordinal);
    private readonly List<string> _upgradeResumeSessionIds = new();
    private readonly PermissionCardTracker _permissionCards = new();

    /// <summary>
    /// The workspace path is loaded before git repos are scanned and before history is read, so an
    /// empty history can be seeded with it. _http is taken from the server manager, which ties
    /// requests to that server instance.
    /// </summary>
    public MainViewModel()
    {
        _defaultWorkspace = LoadDefaultWorkspace();
        _workspacePath = LoadInitialDirectory();
        RefreshGitRepos(_workspacePath);
        _workspaceHistory = LoadWorkspaceHistory();
        // Seeds the history with the initial folder only when no history was saved and the folder
        // exists.
        if (_workspaceHistory.Count == 0 && Directory.Exists(_workspacePath))
            _workspaceHistory.Add(_workspacePath);
        _server = CreateServerManager();
        _http = _server.HttpClient;
        // Send reads InputText when it executes and is enabled only while CanSend holds; Stop
        // follows CanStop, and the other commands are always enabled.
        SendCommand = new RelayCommand(async () => await SendTextAsync(InputText, null, null), () => CanSend);
        StopCommand = new RelayCommand(async () => await StopAsync(), () => CanStop);
        SelectWorkspaceCommand = new RelayCommand(async () => await SelectWorkspaceAsync(), null);
        NewSessionCommand = new RelayCommand(async () => await NewSessionAsync(), null);
        LogoutCommand = new RelayCommand(async () => await LogoutAndReauthAsync(), null);
        LoadSuggestionsCache();
        StartSuggestionsTimer();
    }

    /// <summary>VACUUM 数据库：先停本地服务（否则 vacuum 会锁库），压完一定重启回来。
    /// 一旦 server 已停就必须跑完重启，绝不留置。</summary>
    public async Task<EventLogCleaner.VacuumResult> VacuumDatabaseAsync(Action<string> progress = null, CancellationToken ct = default)
    {
        // Starts from a default result, so a failure that happens only during restart still
        // returns an object.
        var res = new EventLogCleaner.VacuumResult();
        // Captured before the server stops, so the same session can be reopened after the restart.
        var prevSession = _sessionId;
        progress?.Invoke("正在停止本地服务…");
        // Stop errors are swallowed, so compaction is still attempted.
        try { await _server.StopAsync(20000); } catch { }
        try
        {
            try
            {
                progress?.Invoke("正在压缩数据库（文件较大时约需 1~2 分钟）…");
                // Runs the vacuum off the calling thread; a cancellation through ct surfaces as an
                // exception and ends up in res.Error.
                res = await Task.Run(() => EventLogCleaner.Vacuum(true, ct), ct);
                if (res.Ok)
                    ConfigService.SetStorageLastVacuum(DateTime.Now, Math.Max(0L, res.BeforeBytes - res.AfterBytes));
            }
            catch (Exception ex)
            {
                res.Error = ex.Message;
            }
        }
        finally
        {
            // This restart runs whether compaction succeeded, failed or was cancelled, because the
            // server has already been stopped.
            progress?.Invoke("正在重启本地服务…");
            try
            {
                await RestartServerAsync();
                // A restart that returns without the server being ready is turned into an error,
                // so it lands in res.RestartError.
                if (!IsReady)
                    throw new InvalidOperationException("本地服务未就绪");
                if (!string.IsNullOrEmpty(prevSession))
                {
                    // Restores the saved session id and its agent mode before its messages are
                    // reloaded on the UI thread.
                    _sessionId = prevSession;
                    LoadAgentModeFor(prevSession);
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // The load is started inside the dispatcher callback but not awaited, so
                        // the awaited dispatcher call finishes before the messages arrive.
                        LoadSessionMessagesAsync(prevSession, null);
                    });
                }
                // Event streams are reconciled after the session is restored, and then the session
                // list is reloaded.
                await ReconcileSseAsync();
                LoadSessionsAsync();
            }
            catch (Exception ex)
            {
                // Restart failures go to RestartError, separate from compaction failures in Error,
                // so a caller can tell the two apart.
                res.RestartError = ex.Message;
                DebugLog("Vacuum restart failed: " + ex);
            }
        }
        return res;
    }

    public void InitializeWebView(MainWindow window)
    {
        _window = window;
    }

    public void NotifySettingsStatus(string text)
    {
        // The text passes through JsStr, and the script checks that clerk.settingsStatus exists,
        // so the call does nothing when the page lacks it or no window is attached.
        _window?.RunScriptAsync("window.clerk && window.clerk.settingsStatus && window.clerk.settingsStatus(" + JsStr(text ?? "") + ")");
    }

    public void OnPageReady()
    {
        // State is pushed on every ready signal, but the loading overlay is hidden only when the
        // server is ready and the models are loaded.
        PushUiState();
        if (_isReady && _modelsLoaded)
            HideLoadingAsync();
    }

    public void SetRichPasteMode(string mode)
    {
        // Both paste-mode setters save first and then push state, so the page shows the new mode
        // right away.
        ConfigService.SaveSettings(mode);
        PushUiState();
    }

    public void SetImagePasteMode(string mode)
    {
        ConfigService.SaveImagePasteMode(mode);
        PushUiState();
    }

    public void CheckForUpdate()
    {
        // Runs through InvokeUiAsync; without a window it completes at once.
        InvokeUiAsync(() => _window == null
            ? Task.CompletedTask
            : _window.RunScriptAsync("window.clerk && window.clerk.openUpdatePanel && window.clerk.openUpdatePanel()"));
    }

    private void ShowLoading(string text)
    {
        // Calls made before the page is ready are dropped, not queued.
        if (_window == null || !_window.PageReady) return;
        _window.RunScriptAsync("window.clerk && window.clerk.showLoading && window.clerk.showLoading(" + JsStr(text) + ")");
    }

    private Task HideLoadingAsync()
    {
        if (_window == null || !_window.PageReady) return Task.CompletedTask;
        return _window.RunScriptAsync("window.clerk && window.clerk.hideLoading && window.clerk.hideLoading()");
    }

    private Task ShowServerErrorAsync(string detail = null)
    {
        if (_window == null || !_window.PageReady) return Task.CompletedTask;
        // A blank detail becomes an empty string, and any other detail is trimmed before encoding.
        var text = string.IsNullOrWhiteSpace(detail) ? "" : detail.Trim();
        return _window.RunScriptAsync("window.clerk && window.clerk.showServerError && window.clerk.showServerError(" + JsStr(text) + ")");
    }

    /// <summary>
    /// Runs the start sequence that the page shows as its step list (StartupSteps): the realtime
    /// channel and the MCP proxy come up and model configs begin loading, the local server starts
    /// in its own step, then the boot tasks of StartBootTasks run and each step reports one of them.
    /// Steps that need the server are skipped when it did not come up. Last, the background
    /// loops and the one-time sweeps start.
    /// </summary>
    public async Task StartAsync()
    {
        WarnAboutOtherInstances();
        await WaitForPageReadyAsync();
        await ShowStepsAsync(StartupSteps.All);
        StartRealtime();
        EnsureMcpProxy();
        _llmConfigTask = LoadLlmConfigsAsync();
        await RunStartupStepAsync(StartupSteps.StartServer, async () =>
        {
            await StartServerAsync();
            if (!IsReady) throw new InvalidOperationException(LastServerStartError ?? "本地服务未就绪");
        });
        var boot = StartBootTasks();
        await Task.WhenAll(
            RunStartupStepAsync(StartupSteps.RegisterCloud, () => boot.Worker),
            RunStartupStepAsync(StartupSteps.LoadLlmConfigs, () => boot.Llm),
            RunStartupStepAsync(StartupSteps.LoadSkills, () => boot.Skills),
            RunGatedStartupStepAsync(StartupSteps.RestoreSession, Task.CompletedTask, () => boot.Restore),
            RunGatedStartupStepAsync(StartupSteps.ReconcileTaskSessions, Task.CompletedTask, () => boot.Restore),
            RunGatedStartupStepAsync(StartupSteps.LoadSessions, Task.CompletedTask, () => boot.Sessions),
            RunGatedStartupStepAsync(StartupSteps.WaitModels, Task.CompletedTask, () => boot.Models));
        if (IsReady) await HideLoadingAsync();
        else await ShowServerErrorAsync(LastServerStartError);

        StartHealthWatcher();
        StartPolicyWatcher();
        StartLlmKeyWatcher();
        StartUserSkillWatcher();
        StartSessionSyncWatcher();
        StartStorageMaintenance();
        _ = SyncSkillsInBackgroundAsync();
        if (!IsReady) return;
        _ = ReconcileConciergeSessionsAsync();
        _ = SweepSharePersonasAsync();
        _ = SweepLegacyMessageSessionsAsync();
        _ = RunUpgradeDigestAsync();
        _ = EnsureSkillMasterShownAsync();
    }

    public void Restart()
    {
        // Starts the restart without awaiting it; its errors are logged inside
        // RestartStartupAsync.
        RestartStartupAsync();
    }

    private async Task RestartStartupAsync()
    {
        // The _restarting flag turns away a second restart while one is running, and finally
        // clears it so a failed restart does not block later ones.
        if (_restarting) return;
        _restarting = true;
        try
        {
            // Event streams are stopped before StartAsync runs again.
            StopAllSse();
            await StartAsync();
        }
        catch (Exception ex)
        {
            DebugLog("RestartStartup failed: " + ex.Message);
        }
        finally
        {
            _restarting = false;
        }
    }
}
