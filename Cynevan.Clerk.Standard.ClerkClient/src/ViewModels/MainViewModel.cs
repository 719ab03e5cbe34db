/*
 * Connects the window's state to the local agent server for each chat session. SetProfile chooses
 * the account, switches isolated storage and reloads workspace state when the account changes.
 * Each session maps to a normalized working folder, held in _sessionWorkspace under
 * _sessionWorkspaceLock. That mapping scopes the question and permission queries with ?directory=
 * and decides which event streams stay open in _sseByDir under _sseLock. Running sessions are
 * written to SessionResumeStore so they can resume after an interruption, and
 * MarkInterruptSuppression lets expected aborts be absorbed.
 */
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Services.Remote;
using Cynevan.Clerk.Standard.ClerkClient.Services.RemoteDesktop;
using Cynevan.Clerk.Standard.ClerkClient.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Local agent server. IsRunning gates opening attachments, and GetEventUrl builds each
    /// folder's event stream address.
    /// Creates the local session for a workspace when no reusable one exists, and supplies the
    /// event URL each host's stream connects to.
    /// </summary>
    private ServerManager _server;
    /// <summary>
    /// Shared client. Relative paths such as /question go through it, and every event stream is
    /// built on it.
    /// </summary>
    private HttpClient _http;
    /// <summary>
    /// Stream for the current working folder, or null. EnsureSseForAsync, StopSseFor, StopAllSse
    /// and ReconcileSseAsync set it to an entry of _sseByDir or clear it.
    /// </summary>
    private EventStreamService _activeSse;
    private MainWindow _window;
    /// <summary>
    /// When null, consent version lookups return 0 and consent submission does nothing.
    /// </summary>
    private TokenService _tokenService;
    private WorkerCoordinator _worker;
    private RuntimeResolution _runtimeNode;
    private RuntimeResolution _runtimePython;
    private bool _skillsChangedNeedsServerRestart;
    private System.Timers.Timer _sugTimer;
    private BrowserLoginService _browserLogin;
    private CancellationTokenSource _loginCts;
    private TaskCompletionSource<bool> _loginRetryTcs;
    private string _pendingAuthUrl;
    private bool _upgradeDigestChecked;

    /// <summary>Clerk 官网基址（测试时可环境变量 CLERK_SITE_URL 覆盖）。</summary>
    private static string ResolveSiteUrl()
    {
        var o = Environment.GetEnvironmentVariable("CLERK_SITE_URL");
        // The override applies only in test mode and only when it is not blank. Trailing slashes
        // are trimmed so paths can be appended without doubling the slash.
        if (ConfigService.TestMode && !string.IsNullOrWhiteSpace(o)) return o.TrimEnd('/');
        return "https://admin.portal.example";
    }

    /// <summary>
    /// Rebuilt from ConfigService.DataHome on every read, so it follows whichever data folder is
    /// current.
    /// </summary>
    private static string SuggestionsCacheFile => System.IO.Path.Combine(ConfigService.DataHome, "workspace-suggestions.json");

    private bool _isReady;
    private bool _resumeCheckedOnce;
    private bool _isProcessing;
    private bool _serverUp;
    private CancellationTokenSource _healthCts;
    private bool _isLoading;
    private bool _isLoggingIn;
    private int _reLoginBusy;
    private bool _reLoginPromptSuppressed;
    private bool _modelsLoaded;
    private bool _llmKeyWatcherStarted;
    private CancellationTokenSource _llmKeyCts;
    private bool _llmKeyRestarting;
    private bool _securityPolicyPendingRestart;
    private bool _llmRecovering;
    private int _llmAutoRetryCount;
    private const int MaxLlmAutoRetries = 3;
    private object[] _lastPromptParts;
    /// <summary>
    /// When true, RestoreLocalSessionAsync does nothing.
    /// </summary>
    private bool _messageSpace;
    private bool _selectFirstOnApply;
    private bool _selectFirstSessionHint;
    private CancellationTokenSource _stallCts;
    private int _runningToolCount;
    private bool _sendingFromQueue;
    private CancellationTokenSource _sessionsRefreshCts;
    private DispatcherTimer _uiDeltaTimer;
    private const int WorkspaceHistoryMax = 15;
    private const int MaxSessionsRetries = 15;
    private bool _isSessionsLoading;
    private McpProxyService _mcpProxy;
    private RecordingBarWindow _recordBar;
    private CancellationTokenSource _recordCts;
    private const string VisionModelId = "deepseek-flash";
    private const string DefaultModelId = "deepseek-flash";
    private ModelInfo _selectedModel;
    private bool _suppressModelSwitch;
    private int _imRefreshBusy;
    private bool _imConversationsLoaded;
    private bool _imHasMore;
    private bool _imLoadingMore;
    /// <summary>
    /// 5L * 1024 * 1024 is 5,242,880 bytes. The long suffix keeps the product in 64-bit arithmetic.
    /// </summary>
    internal const long ImMaxImageBytes = 5L * 1024 * 1024;
    /// <summary>
    /// 10L * 1024 * 1024 is 10,485,760 bytes.
    /// </summary>
    internal const long ImMaxFileBytes = 10L * 1024 * 1024;
    private const string ImKindImage = "image";
    /// <summary>
    /// Part type given to each attachment in a prompt's parts list.
    /// </summary>
    private const string ImKindFile = "file";
    /// <summary>
    /// Chinese instruction for a handoff summary. It asks for summary text only, in fixed sections:
    /// goal, completed work and conclusions, hard facts kept verbatim, current state, and next
    /// step. Empty sections are marked, nothing may be invented, and the summary is at most 1500
    /// characters.
    /// </summary>
    private const string SummarySystemPrompt = "你是「会话交接摘要」生成器。用户正在把一个较长的 AI 会话换到新会话继续，请把记录压缩成一份可供后续 AI 无缝接手的摘要。\n要求：\n1) 只输出摘要正文，不要任何前言、寒暄、代码块围栏或「好的」之类的回应。\n2) 按以下分节输出，无内容的节写「（无）」：\n   【目标】用户想达成什么\n   【已完成与结论】已做的关键动作与得到的结论\n   【关键事实】必须原样保留的硬信息：文件/目录路径、命令与参数、URL、ID、版本号、数值、字段名、接口名、报错原文\n   【当前状态与未完成】进行到什么程度、卡在哪、已知的坑\n   【下一步】接下来该做什么（如未明确则写「（未提及）」）\n3) 只压缩、不臆造、不补充建议；原文没提的不要编。\n4) 用中文、条目化短句；总长不超过 1500 字。";
    private const int SummaryTranscriptMaxChars = 60000;
    private const int SummaryRetryMaxChars = 20000;
    private const int SummaryMaxTokens = 8000;
    private const string MsgKindClientUpdate = "client-update";
    private const string MsgKindSkillReview = "skill-review";
    private const string MsgKindTaskDispatch = "task-dispatch";
    private static bool _messagePersonaWritten;
    private bool _llmBlockedAll;
    private DateTime? _llmKeyExpiresAtUtc;
    private bool _skillStepDone;
    private CancellationTokenSource _policyCts;
    private CancellationTokenSource _userSkillCts;
    private CancellationTokenSource _sessionSyncCts;
    private int _sessionSyncRunning;
    private int _userSkillSyncing;
    private SignalRNotifyService _signalR;
    private bool _realtimeConnectedOnce;
    private WeComApiService _wecomApi;
    private bool _wecomBound;
    private bool _wecomHost;
    private ConciergeService _concierge;
    private bool _feedbackComposeActive;
    private StartupStepRunner _stepRunner;
    private string _lastServerStartError;
    /// <summary>
    /// Text asking the model to continue a reply cut off by a client interruption, or to stop and
    /// ask, without repeating finished work. The Chinese paragraph and the English line say the
    /// same thing.
    /// </summary>
    private const string ResumePromptText = "上一条回复因客户端中断（升级 / 意外退出等）没有跑完，请从中断处继续。如果有明确的下一步就继续执行；不确定就停下来向我提问，不要重复已经完成的工作。\nContinue if you have next steps, or stop and ask for clarification if you are unsure how to proceed.";
    private bool _resumePromptRetryScheduled;
    /// <summary>
    /// 50L * 1024 * 1024 is 52,428,800 bytes.
    /// </summary>
    internal const long MaxUploadBytes = 50L * 1024 * 1024;
    private const int MaxPopoutWindows = 5;
    private bool _legacyBackfillStarted;
    private RemoteApiService _remoteApi;
    /// <summary>
    /// When null, every controller op below returns without doing anything.
    /// </summary>
    private RemoteRelayClient _remoteRelay;
    /// <summary>
    /// Pre-incremented before each op, so the first op after a join or recreate (which reset it
    /// to 0) carries 1.
    /// </summary>
    private long _remoteOpSeq;
    /// <summary>
    /// While false, RemoteSendAsync refuses to send and the wait loop keeps running. Join,
    /// switch and leave all set it back to false.
    /// </summary>
    private bool _remoteReady;
    private bool _remoteAllowRemoteDesktop;
    private CancellationTokenSource _remoteWaitCts;
    /// <summary>
    /// When false, RemoteRootUnsupported allows only the current remote workspace (or an empty
    /// root) to be browsed.
    /// </summary>
    private bool _remoteWsRoots;
    private RemoteDesktopApiService _rdApi;
    private WpfRemoteDesktopUi _rdUi;
    private CancellationTokenSource _rdResumeCts;
    private const int RdStateActive = 1;
    private const int RdStateClosed = 2;
    private const int RdStateFailed = 3;
    private RemoteDesktopClient _rdClient;
    private ushort _rdStatsFpsX10;
    private uint _rdStatsKbps;
    private bool _rdTakenOver;
    private bool _rdViewOnly;
    private bool _rdDesktopLocked;
    private bool _rdDesktopSecure;
    private int _rdAutoReconnect;
    private bool _rdUnlockRemember;
    private bool _rdUnlockInFlight;
    private bool _rdUnlockAcked;
    private bool _rdUnlockLegacy;
    private int _rdUnlockToken;
    internal const int ShareModeFull = 0;
    internal const int ShareModeSummary = 1;
    /// <summary>
    /// 20L * 1024 * 1024 is 20,971,520 bytes. The inline limit on the next line is 64 * 1024 =
    /// 65,536 bytes.
    /// </summary>
    internal const long ShareMaxPayloadBytes = 20L * 1024 * 1024;
    internal const long ShareInlineAttachMaxBytes = 64L * 1024;
    private const int ChangelogReleaseLimit = 10;
    private const int MaxFeedbackAttachments = 10;
    private MyCreditsSnapshot _lastCredits;
    private bool _creditsBusy;
    private int _sessionsLoading;
    private int _sessionsReloadPending;
    private TaskCompletionSource<(bool, bool)> _resumePromptTcs;
    private bool _restarting;
    private int _storageMaintenanceStarted;
    private DispatcherTimer _uiPushTimer;
    private bool _autoCreatingSessionForSend;

    public HttpClient HttpClient => _http;

    public UserProfile Profile { get; private set; }

    /// <summary>
    /// Shows ? when there is no profile or the display name is null or empty. The property pattern
    /// matches only a string longer than zero.
    /// </summary>
    public string ProfileDisplay => Profile?.DisplayName is { Length: > 0 } ? Profile.DisplayName : "?";

    /// <summary>登录成功 / 启动恢复时的统一入口：把 profile 暴露到 UI，记住最近登录的账号，
    /// 并切到该账号的隔离存储（有变化时重载工作区状态）。</summary>
    private void SetProfile(UserProfile profile)
    {
        // A profile with a username is saved as the last login and used as is. Without one, a
        // saved last username rebuilds a minimal profile. Otherwise the given value is kept, even
        // if it is null.
        if (profile != null && !string.IsNullOrEmpty(profile.Username))
        {
            ConfigService.SaveLastProfile(profile.Username, profile.DisplayName);
            Profile = profile;
        }
        else if (!string.IsNullOrEmpty(ConfigService.LastUsername))
        {
            Profile = new UserProfile { Username = ConfigService.LastUsername, Name = ConfigService.LastDisplayName };
        }
        else
        {
            Profile = profile;
        }
        try
        {
            // The workspace state is reloaded only when SwitchAccount returns true. A failure is
            // logged, and the display name refresh below still runs.
            if (ConfigService.SwitchAccount(Profile?.Username)) ReloadAccountWorkspaceState();
        }
        catch (Exception ex) { DebugLog("SwitchAccount failed: " + ex.Message); }
        OnPropertyChanged(nameof(ProfileDisplay));
    }

    public string ServerCurrentVersionText
    {
        get
        {
            try
            {
                // Prefers the name of the folder holding the server executable, so a path like
                // …/X/server.exe gives X. The file's version resource is read only when that
                // folder name is empty.
                var p = _server?.ServerPath ?? _serverPath;
                if (!string.IsNullOrEmpty(p))
                {
                    var dir = Path.GetDirectoryName(p);
                    var name = string.IsNullOrEmpty(dir) ? "" : Path.GetFileName(dir);
                    if (!string.IsNullOrEmpty(name)) return name;
                    if (File.Exists(p))
                    {
                        var fv = FileVersionInfo.GetVersionInfo(p).FileVersion;
                        if (!string.IsNullOrEmpty(fv)) return fv;
                    }
                }
            }
            catch { }
            // Fallback text meaning unknown. It is also returned when any path or file call
            // throws.
            return "未知";
        }
    }
    public async Task<int> GetServerConsentVersionAsync(string machineName)
    {
        // Returns 0 both when there is no token service and when the request throws. A caller
        // cannot tell an unrecorded consent from a failed lookup.
        if (_tokenService == null) return 0;
        try { return await new PrivacyConsentApiService(_tokenService, SiteUrl).GetMyVersionAsync(machineName); }
        catch { return 0; }
    }
    public async Task SubmitConsentAsync(int version, string machineName)
    {
        // Does nothing without a token service, and request failures are swallowed.
        if (_tokenService == null) return;
        try { await new PrivacyConsentApiService(_tokenService, SiteUrl).SubmitAsync(version, machineName); }
        catch { }
    }

    public string CurrentSessionId => _sessionId;

    /// <summary>与服务端对账会话的待答复请求（question / permission）：补上缺的、移除服务端已不再有的；
    /// 若是当前会话且仍有待答复请求则重放到 UI。</summary>
    private async Task RestorePendingAsksAsync(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return;
        var sid = sessionId;
        try
        {
            // The fetch runs on the calling context. The merge then goes through RunOnUi, so the
            // per-session ask lists change on the UI thread.
            var (items, queriedKinds) = await FetchPendingAsksAsync(sid);
            RunOnUi(() =>
            {
                var st = StreamsFor(sid);
                // keep holds kind|id keys the server still reports, such as question|q1. A
                // question and a permission with the same id stay distinct.
                var keep = new HashSet<string>(StringComparer.Ordinal);
                var added = 0;
                foreach (var (kind, props) in items)
                {
                    var id = props["id"]?.GetValue<string>() ?? "";
                    // Entries without an id could never be matched again, so they are skipped.
                    if (string.IsNullOrEmpty(id)) continue;
                    keep.Add(kind + "|" + id);
                    if (!st.PendingAsks.Any(x => x.Kind == kind && x.Props?["id"]?.GetValue<string>() == id))
                    {
                        st.PendingAsks.Add(new PendingAsk { Kind = kind, Props = props });
                        added++;
                    }
                }
                // Only kinds whose query answered are pruned, so a thrown permission query leaves
                // local permission asks alone. Example: local question|a and permission|b, server
                // returns only question|a, and both kinds were queried; b is removed.
                var removed = st.PendingAsks.RemoveAll(a =>
                    queriedKinds.Contains(a.Kind) && !keep.Contains(a.Kind + "|" + a.Props?["id"]?.GetValue<string>()));
                if (added > 0 || removed > 0)
                    LogService.Warn($"[Ask] {sid}: 与服务端对账，新增 {added} 个、移除 {removed} 个，保留 {st.PendingAsks.Count} 个待答复请求");
                // The ask state is refreshed even when nothing changed. Asks are replayed only for
                // the session currently on screen.
                RefreshSessionAskState(sid);
                if (string.Equals(sid, _sessionId, StringComparison.Ordinal) && st.PendingAsks.Count > 0)
                    ReplayPendingAsks(sid, null);
            });
        }
        catch (Exception ex)
        {
            DebugLog("[Ask] restore failed: " + ex.Message);
        }
    }

    private Task ReconcilePendingAsksAsync(string sessionId) => RestorePendingAsksAsync(sessionId);

    /// <summary>拉取会话的待答复请求：每种先按会话目录查，无结果再不带目录查。
    /// 返回结果与成功查询过的种类。</summary>
    private async Task<(List<(string kind, JsonObject props)> items, HashSet<string> queriedKinds)> FetchPendingAsksAsync(string sessionId)
    {
        var result = new List<(string kind, JsonObject props)>();
        var queried = new HashSet<string>(StringComparer.Ordinal);
        var dir = SessionDirOf(sessionId);
        // The folder is URI-escaped, so C:/work dir becomes C%3A%2Fwork%20dir.
        var suffix = string.IsNullOrEmpty(dir) ? "" : "?directory=" + Uri.EscapeDataString(dir);
        foreach (var (path, kind) in new[] { ("/question", "question"), ("/permission", "permission") })
        {
            // The folder-scoped URL is tried first and the bare path second, stopping at the first
            // URL that returns items. When the folder is unknown, both entries are the bare path,
            // so the same request can be sent twice.
            foreach (var url in new[] { path + suffix, path })
            {
                List<JsonObject> list;
                // A throwing request does not mark the kind as queried. A kind counts as queried
                // once any URL answers, even with an error status, because FetchAsksAsync turns
                // that into an empty list.
                try { list = await FetchAsksAsync(sessionId, url); }
                catch { continue; }
                queried.Add(kind);
                if (list.Count > 0)
                {
                    foreach (var o in list) result.Add((kind, o));
                    break;
                }
            }
        }
        return (result, queried);
    }

    private async Task<List<JsonObject>> FetchAsksAsync(string sessionId, string url)
    {
        using (var resp = await _http.GetAsync(url))
        {
            // A non-success status yields an empty list instead of an exception. The caller treats
            // that as an answered query with no asks.
            if (!resp.IsSuccessStatusCode) return new List<JsonObject>();
            return PendingAskParser.Filter(await resp.Content.ReadAsStringAsync(), sessionId);
        }
    }

    private async Task<bool> HasServerPendingAskAsync(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return false;
        // True when at least one ask of any kind comes back. Queries that throw contribute
        // nothing.
        return (await FetchPendingAsksAsync(sessionId)).items.Count > 0;
    }

    private static void RunOnUi(Action action)
    {
        // Dispatcher.Invoke blocks until the action has run on the UI thread. Without an
        // application or dispatcher, the action runs inline on the calling thread.
        var app = Application.Current;
        if (app?.Dispatcher != null)
        {
            app.Dispatcher.Invoke(action);
            return;
        }
        action();
    }

    public void OpenSessionAttachment(string sessionId, string messageId, string partId)
    {
        // Fire and forget: the task is discarded. The async method therefore catches its own
        // failures after the server check.
        _ = OpenSessionAttachmentAsync(sessionId, messageId, partId);
    }

    private async Task OpenSessionAttachmentAsync(string sessionId, string messageId, string partId)
    {
        var sid = (sessionId ?? "").Trim();
        // A blank or null session id falls back to the current session.
        if (sid.Length == 0) sid = _sessionId ?? "";
        // Needs a running server and a client. Otherwise only an error toast is shown.
        if (_server == null || !_server.IsRunning || _http == null)
        {
            NotifyToast("附件不可用", "error", null, null);
            return;
        }
        try
        {
            // default passes CancellationToken.None, so the fetch cannot be cancelled from here.
            var res = await SessionAttachmentService.FetchAsync(_http, sid, messageId, partId, default);
            if (!res.Ok || string.IsNullOrEmpty(res.Path))
            {
                NotifyToast(string.IsNullOrEmpty(res.Message) ? "附件不可用" : res.Message, "error", null, null);
                return;
            }
            await OpenFileAsync(res.Path);
        }
        catch (Exception ex)
        {
            DebugLog("[History] open attachment failed: " + ex.Message);
            NotifyToast("打开失败：" + ex.Message, "error", null, null);
        }
    }

    // ---- 多会话并发运行：每会话的工作目录归属与流式状态 ----

    /// <summary>记录会话所属工作目录（按它反查会话对应的 SSE）。</summary>
    private void SetSessionDir(string sessionId, string dir)
    {
        // Empty ids or folders are ignored, so this method never clears a mapping. Folders are
        // stored normalized, so SessionDirOf results and stream keys agree.
        if (string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(dir)) return;
        lock (_sessionWorkspaceLock)
            _sessionWorkspace[sessionId] = NormDir(dir);
    }

    /// <summary>工作目录归属的线程安全快照（避免枚举时与 Set 竞态）。</summary>
    private System.Collections.Generic.Dictionary<string, string> SnapshotSessionWorkspace()
    {
        lock (_sessionWorkspaceLock)
            return new System.Collections.Generic.Dictionary<string, string>(_sessionWorkspace, System.StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>取（懒建）会话的流式状态桶。</summary>
    private SessionStreamState StreamsFor(string sessionId)
    {
        // Null and empty ids share the empty-key bucket. A bucket is created on first use and
        // kept, so later calls for the same id return the same lists.
        var k = string.IsNullOrEmpty(sessionId) ? "" : sessionId;
        if (!_sessionStreams.TryGetValue(k, out var s))
        {
            s = new SessionStreamState();
            _sessionStreams[k] = s;
        }
        return s;
    }

    /// <summary>标记会话的预期中断：把当前轮次的消息 id 记为已中断，
    /// 并经 <see cref="InterruptTerminalGate"/> 打开吸收 session.error/ended 的窗口。</summary>
    private void MarkInterruptSuppression(string sid)
    {
        if (string.IsNullOrEmpty(sid)) return;
        var st = StreamsFor(sid);
        // The aborted set is replaced, not merged. It holds only the message ids of the turn
        // running at the moment of the mark.
        st.AbortedTurnMessageIds.Clear();
        foreach (var id in st.CurrentTurnMessageIds) st.AbortedTurnMessageIds.Add(id);
        // The gate then judges each later error or end event for this session.
        _interruptGate.Mark(sid);
    }

    /// <summary>处理 session.error / session.ended 前判断是否属于预期中断而应吸收。</summary>
    private bool ShouldSuppressInterruptTerminal(string sid, string eventType, JsonNode data)
    {
        var st = StreamsFor(sid);
        // True only when the last finished assistant message belongs to the current turn. It goes
        // to the gate with the abort check, the prompt post time and the current UTC time.
        var hasCompletedInTurn = !string.IsNullOrEmpty(st.LastCompletedAssistantMsgId)
            && st.CurrentTurnMessageIds.Contains(st.LastCompletedAssistantMsgId);
        return _interruptGate.ShouldSuppress(sid, st.PromptPostedAtUtc, eventType,
            IsAbortError(data), hasCompletedInTurn, DateTime.UtcNow);
    }

    private void ClearInterruptSuppression(string sid)
    {
        _interruptGate.Clear(sid);
    }

    /// <summary>把会话记为运行中，供中断后续跑。</summary>
    private void MarkSessionRunning(string sid, string agent = null, string promptText = null)
    {
        if (string.IsNullOrEmpty(sid)) return;
        try
        {
            // Uses the current workspace when the session folder is unknown. The title comes from
            // saved config, then the loaded session list, then empty. Any failure is swallowed, so
            // the caller carries on.
            var dir = SessionDirOf(sid);
            if (string.IsNullOrEmpty(dir)) dir = _workspacePath;
            var title = ConfigService.GetSessionTitle(sid)
                        ?? Sessions.FirstOrDefault(x => x.Id == sid)?.Title
                        ?? "";
            SessionResumeStore.MarkRunning(
                sid,
                dir,
                title,
                ResumeKindOf(sid),
                agent,
                promptText,
                true);
        }
        catch { }
    }

    private static void MarkSessionDone(string sid)
    {
        // Removes the session from the resume store. MarkSessionStopped calls MarkStopped instead.
        try { SessionResumeStore.Remove(sid); } catch { }
    }

    private static void MarkSessionStopped(string sid)
    {
        try { SessionResumeStore.MarkStopped(sid); } catch { }
    }

    /// <summary>按会话种类（任务 / 消息 / 私聊 / 工作）归 kind。</summary>
    private static string ResumeKindOf(string sid)
    {
        // The checks run in order, so a session that is both a task and a message session is
        // recorded as task.
        if (ConfigService.IsTaskSession(sid)) return "task";
        if (ConfigService.IsMessageSession(sid)) return "message";
        if (ConfigService.IsConciergeSession(sid)) return "concierge";
        return "work";
    }

    private static bool IsAbortError(JsonNode data)
    {
        // Either signal is enough: the error name MessageAbortedError or the message Aborted, both
        // compared ignoring case. Missing nodes read as empty strings and give false.
        var name = data?["properties"]?["error"]?["name"]?.GetValue<string>() ?? "";
        var msg  = data?["properties"]?["error"]?["data"]?["message"]?.GetValue<string>() ?? "";
        return name.Equals("MessageAbortedError", StringComparison.OrdinalIgnoreCase)
               || msg.Equals("Aborted", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>归一化工作目录（统一分隔符、去尾斜杠）。</summary>
    private static string NormDir(string p) => (p ?? "").Replace('\\', '/').TrimEnd('/');

    /// <summary>sessionId 所属工作目录（未知时为空）。</summary>
    private string SessionDirOf(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return "";
        lock (_sessionWorkspaceLock)
            return _sessionWorkspace.TryGetValue(sessionId, out var d) ? d : "";
    }

    private EventStreamService ActiveSse()
    {
        // Reads the map without changing _activeSse. Returns null when no workspace is set or the
        // workspace has no stream.
        if (string.IsNullOrEmpty(_workspacePath)) return null;
        lock (_sseLock)
            return _sseByDir.TryGetValue(NormDir(_workspacePath), out var s) ? s : null;
    }

    /// <summary>确保某工作目录有 SSE：已有则返回；没有则建并 ConnectAsync。
    /// 若它是当前工作目录，同时设为活动 SSE。</summary>
    private async Task<EventStreamService> EnsureSseForAsync(string dir)
    {
        if (string.IsNullOrEmpty(dir)) return null;
        var normDir = NormDir(dir);
        var activeNorm = NormDir(_workspacePath);
        var isActive = string.Equals(normDir, activeNorm, StringComparison.OrdinalIgnoreCase);
        EventStreamService svc;
        // Lookup, creation and registration share one lock, so concurrent calls for the same
        // folder get one instance. Connecting happens outside the lock because it awaits.
        lock (_sseLock)
        {
            if (_sseByDir.TryGetValue(normDir, out svc))
            {
                if (isActive) _activeSse = svc;
                return svc;
            }
            // The idle timeout comes from configured seconds. The handler is attached before
            // ConnectAsync runs.
            svc = new EventStreamService(_http) { IdleTimeout = TimeSpan.FromSeconds(ConfigService.SseIdleSeconds) };
            svc.OnEvent += OnSseEvent;
            _sseByDir[normDir] = svc;
            if (isActive) _activeSse = svc;
        }
        // A failed connect is swallowed and the instance stays in the map, so the next reconcile
        // finds it instead of creating another.
        try { await svc.ConnectAsync(_server.GetEventUrl(dir)); }
        catch { /* 连接失败也保留实例 */ }
        return svc;
    }

    /// <summary>停掉某目录的 SSE；若它是活动 SSE，则重新取当前工作目录的。</summary>
    private void StopSseFor(string dir)
    {
        var normDir = NormDir(dir);
        EventStreamService svc;
        lock (_sseLock)
        {
            // An unknown folder is a no-op.
            if (!_sseByDir.TryGetValue(normDir, out svc)) return;
            _sseByDir.Remove(normDir);
            if (ReferenceEquals(_activeSse, svc)) _activeSse = null;
        }
        // The handler is removed before Stop and Dispose. Errors during teardown are ignored.
        try { svc.OnEvent -= OnSseEvent; svc.Stop(); svc.Dispose(); } catch { }
        // If the stopped stream was the active one, the current folder's stream, if any, becomes
        // active.
        if (_activeSse == null) _activeSse = ActiveSse();
    }

    /// <summary>停掉所有工作目录的 SSE。</summary>
    private void StopAllSse()
    {
        List<EventStreamService> all;
        lock (_sseLock)
        {
            // The map is copied and cleared under the lock, then torn down outside it, so Stop and
            // Dispose never run while _sseLock is held.
            all = _sseByDir.Values.ToList();
            _sseByDir.Clear();
            _activeSse = null;
        }
        foreach (var s in all)
        {
            try { s.OnEvent -= OnSseEvent; s.Stop(); s.Dispose(); } catch { }
        }
    }

    /// <summary>按「需要 SSE 的工作目录集合」与「当前实际持有的 SSE」做差；多出来的停、缺的建。
    /// 「需要 SSE」= 当前工作目录 + 有 live 轮次/待答复的会话归属目录。</summary>
    private async Task ReconcileSseAsync()
    {
        // 各会话目录 + 是否需要实时监听（生成中 / 待答复）。
        // 跳过 Concierge 私聊目录，除非它正是当前工作目录。
        var sessionActivity = new List<(string dir, bool live, bool hasPending)>();
        // Streams for the concierge folder are skipped unless it is the current workspace, so a
        // waiting concierge session alone does not keep one open.
        var conciergeDirNorm = NormDir(Cynevan.Clerk.Standard.ClerkClient.Services.ConciergeService.ConciergeDir);
        var curDirNorm = NormDir(_workspacePath);
        foreach (var kv in _sessionStreams)
        {
            // A session with no known folder gives an empty dir, which ComputeWantedSseDirs
            // ignores.
            var d = SessionDirOf(kv.Key);
            if (string.Equals(NormDir(d), conciergeDirNorm, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(NormDir(d), curDirNorm, StringComparison.OrdinalIgnoreCase))
                continue;
            sessionActivity.Add((d, kv.Value.Streaming, kv.Value.PendingAsks.Count > 0));
        }

        var want = ComputeWantedSseDirs(_workspacePath, sessionActivity);

        // Missing streams are created before extra ones are stopped. The key list is copied under
        // the lock, because each await can let other code change the map.
        foreach (var d in want) await EnsureSseForAsync(d);

        List<string> cur;
        lock (_sseLock) cur = _sseByDir.Keys.ToList();
        // want holds normalized folders compared ignoring case, which matches how the keys were
        // stored.
        foreach (var d in cur) if (!want.Contains(d)) StopSseFor(d);

        // Re-read at the end. It stays null if the current folder has no stream.
        _activeSse = ActiveSse();
    }

    /// <summary>纯函数：给定「当前工作目录」与「按会话的 (工作目录, live, 待答复) 集合」，
    /// 算出「需要保留 SSE 的工作目录集合」——当前工作目录 + 有 live/待答复会话的目录。
    /// 供 <see cref="ReconcileSseAsync"/> 使用。</summary>
    internal static System.Collections.Generic.HashSet<string> ComputeWantedSseDirs(string workspacePath, System.Collections.Generic.IEnumerable<(string dir, bool live, bool hasPending)> sessionActivity)
    {
        // Example: workspace C:\A and sessions (C:/B, live), (C:/C, pending), (C:/D, idle),
        // (empty, live) give {C:/A, C:/B, C:/C}.
        var want = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(workspacePath)) want.Add(NormDir(workspacePath));
        foreach (var activity in sessionActivity)
            if (activity.live || activity.hasPending)
                if (!string.IsNullOrEmpty(activity.dir)) want.Add(NormDir(activity.dir));
        return want;
    }
}
