/*
 * Runs a background loop every 30 seconds that registers this machine as a task worker, sends
 * heartbeats carrying the current session state, and dispatches at most one pending assigned task
 * at a time into a new local agent session. A dispatch tells the session to claim and submit the
 * task through MCP tools, then follows the session's event stream. On silence it checks whether
 * the session is still running, aborts it and sends a resume prompt. On an error or stall while
 * the task server is unreachable, it waits for recovery and then resumes. Session fields are
 * shared by the event callback, the wait loop, heartbeats and UI getters under _sessionGate, while
 * _running keeps dispatch single. When a run ends, a task still in status 2 is reported failed,
 * and the session and slot are always released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Cynevan.Clerk.Standard.ClerkClient.Abstractions;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>
/// task-worker 协调器：
/// 注册 worker（服务端发 worker token）→ 心跳 → 接一个分给本 worker 的任务 → 派发到本地 opencode
/// → SSE 监听执行（静默时自动续跑）→ 未提交则上报失败 → 释放占用。
/// </summary>
public class WorkerCoordinator : IDisposable
{
    /// <summary>
    /// Raised for every message passed to Log, before it is written to LogService at the matching
    /// level.
    /// </summary>
    public event Action<string>? OnLog;
    /// <summary>
    /// Raised once per dispatch with the new session id, right after BeginDispatch; handler
    /// exceptions are swallowed.
    /// </summary>
    public event Action<string>? OnTaskSessionCreated;
    /// <summary>
    /// Arguments are task id, the recorded session id (empty when none) and the failure reason sent
    /// to the server.
    /// </summary>
    public event Action<string, string, string>? OnTaskFailed;
    /// <summary>会话要提问/弹权限时的回调（sessionId, 工作目录, properties JSON, eventType）；由接线侧转成待处理请求走队列应答。</summary>
    public Action<string, string, JsonNode?, string>? OnSessionAsk;
    /// <summary>派发前的运行环境确保回调（按注册表逐项确保可用）；由外部注入。</summary>
    public Func<Task>? EnsureRuntimesForExecution;
    /// <summary>
    /// Checked only at the start of each tick, so turning it off stops registration, heartbeats and
    /// new dispatches but leaves an already running dispatch to finish.
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>当前无人值守会话的 session id；没有时返回空串。</summary>
    public string CurrentSessionId { get { lock (_sessionGate) return _sessionId ?? ""; } }

    /// <summary>当前是否存在活动会话。</summary>
    public bool HasActiveSession { get { lock (_sessionGate) return !string.IsNullOrEmpty(_sessionState) && !_sessionState.Equals("Idle", StringComparison.OrdinalIgnoreCase) && !_sessionState.Equals("Error", StringComparison.OrdinalIgnoreCase); } }

    /// <summary>
    /// Together with DispatchWindow: attempts 1, 2 and 3 for a task proceed, and the fourth and
    /// later return true from ShouldSkipDispatch until the entry ages out.
    /// </summary>
    private const int MaxDispatchAttempts = 3;
    /// <summary>
    /// Entries whose first attempt is older than this are purged on the next check, so counting for
    /// that task starts again at 1.
    /// </summary>
    private static readonly TimeSpan DispatchWindow = TimeSpan.FromMinutes(60);
    /// <summary>
    /// A probe result, good or bad, is reused for this long; a failed probe therefore blocks
    /// dispatch for up to a minute.
    /// </summary>
    private static readonly TimeSpan PreflightInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// A dispatched session not marked claimed within this time is aborted by the wait loop.
    /// </summary>
    private static readonly TimeSpan ClaimTimeout = TimeSpan.FromMinutes(5);
    private readonly object _dispatchGate = new();
    /// <summary>
    /// Keyed by task id, case-insensitive; read and written only under _dispatchGate.
    /// </summary>
    private readonly Dictionary<string, DispatchAttempt> _dispatchAttempts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MinValue makes the first EnsureCredentialAsync call always probe.
    /// </summary>
    private DateTime _lastPreflightUtc = DateTime.MinValue;
    private bool _lastPreflightOk = true;

    /// <summary>
    /// Per-task dispatch counter; Warned keeps the pause message to one log line per entry.
    /// </summary>
    private sealed class DispatchAttempt
    {
        public int Count { get; set; }
        public DateTime FirstUtc { get; set; }
        public bool Warned { get; set; }
    }

    private readonly WorkerApiService _api;
    /// <summary>
    /// Called once per dispatch, so each run uses whatever server instance the provider returns at
    /// that moment.
    /// </summary>
    private readonly Func<ServerManager> _serverProvider;
    private readonly Func<string> _workspaceProvider;
    private readonly Func<IMcpWorkerProxy?>? _mcpProxyProvider;
    private readonly Func<List<WorkerWorkspaceReport>?>? _workspacesProvider;
    private CancellationTokenSource? _cts;
    private Task? _loopTask;
    /// <summary>
    /// Null until registration succeeds; TickAsync does nothing past registration while it is null,
    /// and UnregisterAsync resets it.
    /// </summary>
    private Guid? _workerId;
    /// <summary>
    /// Changed only through Interlocked in DispatchTaskAsync; TickAsync reads it to choose Busy or
    /// Online and to skip dispatch.
    /// </summary>
    private int _running;       // 0 空闲，1 正在跑任务（同一时刻只跑一个）
    /// <summary>
    /// Reset whenever a tick finds login no longer required, so the pause warning is logged again
    /// after each new expiry.
    /// </summary>
    private bool _loginExpiredLogged; // 同一会话只提示一次 worker 暂停

    // 当前无人值守会话的可视状态（供 UI 展示，读线程兼写线程 lock(_sessionGate)）
    private readonly object _sessionGate = new();
    private string? _sessionTaskId;
    private string? _sessionId;
    /// <summary>
    /// Empty means no session; IsActiveState treats empty, Idle and Error as inactive and
    /// everything else as active.
    /// </summary>
    private string _sessionState = "";      // Dispatched / Busy / Idle / Error
    private DateTime _sessionActivityUtc;   // 最近一次 SSE 活动
    private DateTime _sessionDispatchedUtc; // 派发时间，用作认领超时基准
    private bool _sessionTaskClaimed;       // 任务是否已被本轮会话认领；决定派发超时要不要回收
    /// <summary>
    /// Kept in ticks and accessed with Interlocked rather than _sessionGate; 0 means no guard.
    /// </summary>
    private long _sessionResumeGuardUntilTicks; // 续跑后的冷却窗口内，收尾事件只更新展示、不触发检测
    private bool _sessionToolRunning;       // 当前是否有工具正在执行：工具执行中没有事件是预期状态，不触发静默判活

    /// <summary>
    /// Sent after an abort or after server recovery so the session continues from where it stopped.
    /// </summary>
    private const string ResumePromptText = "上一条回复因客户端长时间没有收到进度而中断，请从中断处继续。如果有明确的下一步就继续执行；不确定就停下来向我提问，不要重复已经完成的工作。\nContinue if you have next steps, or stop and ask for clarification if you are unsure how to proceed.";

    /// <summary>权限/问题等待用户处理时，不触发内容静默检测。</summary>
    private bool _sessionAskPending;

    /// <summary>
    /// Also refreshes _sessionActivityUtc, so every event routed through here resets the silence
    /// timer used by the wait loop.
    /// </summary>
    private void SetSession(string taskId, string sessionId, string state)
    {
        lock (_sessionGate) { _sessionTaskId = taskId; _sessionId = sessionId; _sessionState = state; _sessionActivityUtc = DateTime.UtcNow; }
    }

    /// <summary>派发时记录会话与派发时间；认领前按这里计算认领超时。</summary>
    internal void BeginDispatch(string taskId, string sessionId)
    {
        // Resets the claimed flag and stamps the dispatch time in one lock, so the claim timeout
        // always measures from this dispatch.
        lock (_sessionGate)
        {
            _sessionTaskId = taskId; _sessionId = sessionId;
            _sessionState = "Dispatched"; _sessionActivityUtc = DateTime.UtcNow;
            _sessionDispatchedUtc = DateTime.UtcNow; _sessionTaskClaimed = false;
        }
    }

    /// <summary>本轮会话认领到了任务：不再按认领超时回收。</summary>
    public void MarkTaskClaimed(string taskId)
    {
        // Ignored unless the id matches the current session's task, so a late claim for an earlier
        // task cannot mark this run as claimed.
        if (string.IsNullOrWhiteSpace(taskId)) return;
        lock (_sessionGate)
        {
            if (!string.IsNullOrEmpty(_sessionTaskId) &&
                string.Equals(_sessionTaskId, taskId, StringComparison.OrdinalIgnoreCase))
                _sessionTaskClaimed = true;
        }
    }

    private bool SessionTaskClaimed() { lock (_sessionGate) return _sessionTaskClaimed; }
    private DateTime SessionDispatchedUtc() { lock (_sessionGate) return _sessionDispatchedUtc; }

    /// <summary>无人值守识别：有任务 id、状态为活动且任务已被认领。</summary>
    internal static bool IsUnattendedTaskSession(string? sessionTaskId, string? sessionState, bool claimed)
        => !string.IsNullOrWhiteSpace(sessionTaskId) && IsActiveState(sessionState ?? "") && claimed;

    /// <summary>测试用：清空无人值守会话占位。</summary>
    internal void ResetSessionForTest() => ClearSession();

    /// <summary>认领超时判定：会话已派发但长时间没被领走 → 该回收。</summary>
    internal static bool ShouldAbandonUnclaimedDispatch(
        DateTime dispatchedUtc, bool claimed, DateTime nowUtc, TimeSpan claimTimeout)
        => !claimed && nowUtc - dispatchedUtc > claimTimeout;

    private void SetToolRunning(bool running) { lock (_sessionGate) _sessionToolRunning = running; }
    private bool SessionToolRunning() { lock (_sessionGate) return _sessionToolRunning; }
    private void SetAskPending(bool pending) { lock (_sessionGate) _sessionAskPending = pending; }

    /// <summary>
    /// Opens a 30-second window: an idle or error event 12 seconds after the guard starts only
    /// marks the session Busy, while one arriving after 31 seconds ends the wait.
    /// </summary>
    private void BeginResumeGuard() => Interlocked.Exchange(ref _sessionResumeGuardUntilTicks, DateTime.UtcNow.AddSeconds(30).Ticks);
    private void ClearResumeGuard() => Interlocked.Exchange(ref _sessionResumeGuardUntilTicks, 0);
    private bool ResumeGuarded() => DateTime.UtcNow.Ticks < Interlocked.Read(ref _sessionResumeGuardUntilTicks);
    private bool SessionAskPending() { lock (_sessionGate) return _sessionAskPending; }

    /// <summary>权限/问题请求生命周期内刷新；它不是模型静默，也不应触发续跑。</summary>
    private void TouchSessionActivity() { lock (_sessionGate) _sessionActivityUtc = DateTime.UtcNow; }

    /// <summary>
    /// The guard is cleared separately because it is stored outside _sessionGate.
    /// </summary>
    private void ClearSession()
    {
        lock (_sessionGate) { _sessionTaskId = null; _sessionId = null; _sessionState = ""; _sessionDispatchedUtc = default; _sessionTaskClaimed = false; _sessionToolRunning = false; _sessionAskPending = false; }
        ClearResumeGuard();
    }

    private DateTime SessionActivityUtc() { lock (_sessionGate) return _sessionActivityUtc; }

    /// <summary>当前无人值守任务的 id；没有活动会话或会话不是无人值守会话时返回 null。</summary>
    public string? CurrentTaskId
    {
        // Unlike IsTaskActive, this requires the claimed flag, so it stays null between dispatch
        // and claim.
        get
        {
            lock (_sessionGate)
                return IsUnattendedTaskSession(_sessionTaskId, _sessionState, _sessionTaskClaimed) ? _sessionTaskId : null;
        }
    }

    /// <summary>指定任务是否正由本地无人值守会话执行。</summary>
    public bool IsTaskActive(string taskId)
    {
        if (string.IsNullOrWhiteSpace(taskId)) return false;
        lock (_sessionGate)
        {
            // Does not check the claimed flag, so a task counts as active from dispatch onward.
            return IsActiveState(_sessionState) && string.Equals(_sessionTaskId, taskId, StringComparison.OrdinalIgnoreCase);
        }
    }

    private static bool IsActiveState(string state)
        => !string.IsNullOrEmpty(state)
           && !state.Equals("Idle", StringComparison.OrdinalIgnoreCase)
           && !state.Equals("Error", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A task id that is not a GUID is reported as null; UpdatedAt is null only when no session is
    /// recorded.
    /// </summary>
    private (Guid? TaskId, string SessionId, string State, DateTime? UpdatedAt) SessionSnapshot()
    {
        lock (_sessionGate)
        {
            return (Guid.TryParse(_sessionTaskId, out var tid) ? tid : null,
                _sessionId ?? "",
                _sessionState,
                string.IsNullOrEmpty(_sessionState) ? null : _sessionActivityUtc);
        }
    }

    /// <summary>
    /// Always prefixes "[worker] " for LogService, while OnLog gets the bare message.
    /// </summary>
    private void Log(string msg, LogLevel level = LogLevel.Info)
    {
        OnLog?.Invoke(msg);
        switch (level)
        {
            case LogLevel.Error: LogService.Error("[worker] " + msg); break;
            case LogLevel.Warn: LogService.Warn("[worker] " + msg); break;
            default: LogService.Write("[worker] " + msg); break;
        }
    }

    /// <summary>
    /// Only stores dependencies; nothing runs until Start.
    /// </summary>
    public WorkerCoordinator(WorkerApiService api, Func<ServerManager> serverProvider, Func<string> workspaceProvider, Func<IMcpWorkerProxy?>? mcpProxyProvider = null, Func<List<WorkerWorkspaceReport>?>? workspacesProvider = null)
    {
        _api = api; _serverProvider = serverProvider; _workspaceProvider = workspaceProvider; _mcpProxyProvider = mcpProxyProvider; _workspacesProvider = workspacesProvider;
    }

    public void Start()
    {
        // A second Start while a loop exists is ignored; after Stop clears _loopTask, Start
        // creates a new loop with a fresh token.
        if (_loopTask != null) return;
        _cts = new CancellationTokenSource();
        _loopTask = Task.Run(() => LoopAsync(_cts.Token));
    }

    public void Stop()
    {
        // Cancelling ends the loop at its next delay and ends a running dispatch's wait loop,
        // which then still runs the unsubmitted-task check and cleanup; this method does not wait
        // for either.
        _cts?.Cancel(); _cts = null; _loopTask = null;
        // 不在这里注销（处理中的会话要继续跑完）。
    }

    /// <summary>
    /// Tick errors are logged, except when login is required, and never stop the loop; there is
    /// always a 30-second pause after each tick.
    /// </summary>
    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await TickAsync(ct); }
            catch (Exception ex) { if (!TokenService.LoginRequired) Log("worker tick error: " + ex.Message, LogLevel.Error); }
            try { await Task.Delay(TimeSpan.FromSeconds(30), ct); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>注册一次；本地缺 token 或强制时要求服务端换新领取。</summary>
    public async Task<bool> RegisterOnceAsync(bool forceNewToken = false)
    {
        // Returns true or throws; a known id skips the server call unless a new token is forced.
        if (_workerId.HasValue && !forceNewToken) return true;
        var (today, total) = LocalTokens();
        // A new token is requested when forced or when no worker token is stored locally.
        var needsTokenRepair = forceNewToken || string.IsNullOrWhiteSpace(ConfigService.WorkerToken);
        var r = await _api.RegisterAsync(
            ConfigService.ReportMachineName,
            ClientVersion(),
            "local-files,tools,skills",
            _workspaceProvider(),
            LocalSkillReport(),
            today,
            total,
            requestNewToken: needsTokenRepair,
            workspaces: _workspacesProvider?.Invoke(),
            allowRemoteControl: ConfigService.AllowRemoteControl,
            allowRemoteDesktop: ConfigService.AllowRemoteDesktop,
            osVersion: ClientOsInfo.Describe());
        // Keeps the previous id when the reply has none.
        _workerId = r.WorkerId ?? _workerId;
        // A returned token is saved with the id; without one, the stored token is saved again only
        // so the changed id is recorded.
        if (!string.IsNullOrWhiteSpace(r.McpToken)) ConfigService.SaveWorkerToken(r.McpToken!, r.WorkerId);
        else if (r.WorkerId.HasValue && ConfigService.WorkerId != r.WorkerId) ConfigService.SaveWorkerToken(ConfigService.WorkerToken, r.WorkerId); // 服务端兜底重建了本地记录
        Log("worker registered: " + _workerId + (forceNewToken ? "（强制换新 token）" : ""));
        return true;
    }

    /// <summary>卡死恢复：强制换新领取 worker token。</summary>
    public async Task<bool> ForceReRegisterAsync()
    {
        try
        {
            // Success means a non-blank token that differs by ordinal comparison from the one
            // before; a registration that keeps the old token returns false.
            var before = ConfigService.WorkerToken;
            await RegisterOnceAsync(forceNewToken: true);
            var after = ConfigService.WorkerToken;
            var tokenChanged = !string.IsNullOrWhiteSpace(after) && !string.Equals(before, after, StringComparison.Ordinal);
            if (tokenChanged)
                Log("已领取新的 worker token（尾号 " + Fingerprint(after!) + "）");
            else
                Log("重新注册未拿到新 token（服务端可能不支持 worker token，或账号/角色异常）", LogLevel.Warn);
            return tokenChanged;
        }
        catch (Exception ex)
        {
            Log("重新注册失败：" + ex.Message, LogLevel.Error);
            return false;
        }
    }

    /// <summary>本轮任务派发前先确认 MCP 凭据可用；不可用自动换新领取凭据后再确认一次。1 分钟结果缓存，不逐任务探测。</summary>
    public async Task<bool> EnsureCredentialAsync()
    {
        // Without an MCP proxy there is nothing to probe, so credentials are treated as usable.
        var proxy = _mcpProxyProvider?.Invoke();
        if (proxy == null) return true;
        if (DateTime.UtcNow - _lastPreflightUtc < PreflightInterval) return _lastPreflightOk;
        try
        {
            // On a failed probe it re-registers with a forced token and probes again only if that
            // produced a new token; otherwise the first failure stands.
            var ok = await proxy.ProbeAsync();
            if (!ok)
            {
                Log("MCP 凭据预检失败（云端未接受当前凭据），触发自愈", LogLevel.Warn);
                if (await ForceReRegisterAsync())
                    ok = await proxy.ProbeAsync();
            }
            // Cached even when false, so the next minute of ticks returns the same result without
            // probing.
            _lastPreflightUtc = DateTime.UtcNow;
            _lastPreflightOk = ok;
            Log(ok ? "MCP 凭据预检：可用" : "MCP 凭据预检：不可用",
                ok ? LogLevel.Info : LogLevel.Warn);
            return ok;
        }
        catch (Exception ex)
        {
            // An exception is cached as a failure, with the same one-minute pause as a failed
            // probe.
            _lastPreflightUtc = DateTime.UtcNow;
            _lastPreflightOk = false;
            Log("MCP 凭据预检异常：" + ex.Message, LogLevel.Error);
            return false;
        }
    }

    /// <summary>
    /// Returns the first up to 10 characters followed by an ellipsis; a six-character token comes
    /// back whole with the ellipsis added.
    /// </summary>
    private static string Fingerprint(string token) => string.IsNullOrWhiteSpace(token)
        ? "(空)"
        : token.Substring(0, Math.Min(10, token.Length)) + "…";

    public async Task UnregisterAsync()
    {
        // The finally block clears the stored token and id even when the server call fails, so the
        // next tick re-registers and, with the token blank, asks for a new one.
        try { await _api.UnregisterAsync(_workerId); Log("worker unregistered: " + _workerId); }
        catch (Exception ex) { Log("unregister failed: " + ex.Message, LogLevel.Warn); }
        finally { ConfigService.SaveWorkerToken("", (Guid?)null); _workerId = null; }
    }

    /// <summary>本客户端登记机器上的 token 消耗（今日, 累计）；读取失败记 0。</summary>
    private static (long, long) LocalTokens()
    {
        // Each pair is summed as input plus output; any exception reports both totals as 0.
        try { var (i1, o1) = TokenUsageStore.GetToday(); var (i2, o2) = TokenUsageStore.GetTotal(); return (i1 + o1, i2 + o2); }
        catch { return (0, 0); }
    }

    /// <summary>本机技能清单（含已禁用；本地管控中的跳过），随注册/心跳上报云端。</summary>
    private static List<WorkerSkillReport> LocalSkillReport()
    {
        // Errors are swallowed, so a failure part-way returns the skills collected so far.
        var list = new List<WorkerSkillReport>();
        try
        {
            foreach (var s in SkillLocalStore.ListLocalSkills(includeManaged: true))
            {
                if (SkillSyncStore.IsLocalOnly(s.Slug)) continue;   // 本地管控中的技能不上报
                var origin = SkillSyncStore.Get(s.Slug);
                list.Add(new WorkerSkillReport
                {
                    Slug = s.Slug,
                    Name = string.IsNullOrEmpty(s.Name) ? s.Slug : s.Name,
                    Origin = s.IsManaged ? "builtin" : s.Origin == "market" ? "market" : "self",
                    SourceSkillId = origin?.SourceSkillId,
                    IsManaged = s.IsManaged,
                });
            }
        }
        catch { }
        return list;
    }

    private static string ClientVersion() => ClerkServices.UpdateService?.CurrentVersionText ?? "0.0.0.0";

    private async Task TickAsync(CancellationToken ct)
    {
        // Order matters: enabled check, login check, registration, heartbeat, then the dispatch
        // gates; each early return leaves the rest for the next tick.
        if (!IsEnabled) return;                       // 开关关着：不注册、不心跳、不领任务
        if (TokenService.LoginRequired)               // 登录只允许用户手动发起；后台任务不弹窗、不虚假心跳。
        {
            if (!_loginExpiredLogged) { _loginExpiredLogged = true; Log("登录已过期，暂停后台任务轮询（请重新登录）", LogLevel.Warn); }
            return;
        }
        _loginExpiredLogged = false;
        if (_workerId == null)
        {
            try { await RegisterOnceAsync(); } catch (Exception ex) { Log("register failed: " + ex.Message, LogLevel.Error); }
        }
        if (_workerId == null) return;

        var (today, total) = LocalTokens();
        var (sTaskId, sSessionId, sState, sActivity) = SessionSnapshot();
        // Sends the session snapshot every tick, so the server sees Dispatched, Busy, Idle or
        // Error as the run progresses.
        var reply = await _api.HeartbeatAsync(_workerId.Value, ConfigService.ReportMachineName, ClientVersion(), _running > 0 ? "Busy" : "Online",
            sTaskId, LocalSkillReport(), today, total, sSessionId, sState, sActivity, _workspacesProvider?.Invoke(), allowRemoteControl: ConfigService.AllowRemoteControl, allowRemoteDesktop: ConfigService.AllowRemoteDesktop, osVersion: ClientOsInfo.Describe());
        // The server may return a different id than the one sent; it replaces the local id and is
        // saved with the existing token.
        if (reply.HasValue && reply.Value != _workerId!.Value)
        {
            // 服务端记录曾丢失、收到心跳后就地重建并回报了新 id：同步本地身份，后续心跳/任务轮询用新 id。
            _workerId = reply.Value;
            ConfigService.SaveWorkerToken(ConfigService.WorkerToken, reply.Value);
            Log("worker id 已刷新为 " + reply.Value + "（服务端兜底重建）");
        }
        // Heartbeats continue during a run, but only one task runs at a time.
        if (_running > 0) return;                                 // 已在跑一个任务
        if (ConfigService.CanUseTask != true) return;             // 该账号不能做任务：静默跳过派发
        if (!await EnsureCredentialAsync())                       // 本轮前凭据预检（1 分钟缓存）：未通过则跳过本轮、下一轮继续
        {
            Log("MCP 凭据不可用，本轮跳过任务派发", LogLevel.Warn);
            return;
        }

        // 取一个等待派发、分给本 worker 的任务（按实例序号、创建时间排序），创建新会话派发到 opencode。
        var myTasks = await _api.GetMyTasksAsync(_workerId);
        // Takes only the first task matching those Status, ExecutionMode, Kind and assignment
        // values, ordered by InstanceSeq and then CreationTime.
        var pending = myTasks
            .Where(t => t.Status == 0 && t.ExecutionMode == 1 && t.Kind == 0 && t.IsAssignedTo(_workerId))
            .OrderBy(t => t.InstanceSeq).ThenBy(t => t.CreationTime)
            .FirstOrDefault();
        // Every selection counts as an attempt, so a task picked again on later ticks without
        // being claimed trips the limit; while it is paused, the tick dispatches nothing.
        if (pending != null && ShouldSkipDispatch(pending.Id, pending.Title)) return;
        // Not awaited, so the tick returns at once; the call runs synchronously up to its first
        // await, so _running is already 1 when the next tick checks it.
        if (pending != null) _ = DispatchTaskAsync(pending.Id, pending.Title, pending.WorkspacePath, ct);
    }

    /// <summary>派发防护：同一任务短时间内反复派发仍未被领取 → 熔断暂停派发（防重派发风暴），并记一条日志。</summary>
    private bool ShouldSkipDispatch(string taskId, string title)
    {
        lock (_dispatchGate)
        {
            var now = DateTime.UtcNow;
            // Expired entries are removed before counting, so the window is measured from each
            // task's first attempt, not as a sliding window.
            foreach (var k in _dispatchAttempts.Where(kv => now - kv.Value.FirstUtc > DispatchWindow).Select(kv => kv.Key).ToList())
                _dispatchAttempts.Remove(k);
            if (!_dispatchAttempts.TryGetValue(taskId, out var a))
            {
                _dispatchAttempts[taskId] = new DispatchAttempt { Count = 1, FirstUtc = now };
                return false;
            }
            // With a limit of 3, Count becomes 4 on the fourth selection, and the log reports 3
            // earlier dispatches.
            a.Count++;
            if (a.Count <= MaxDispatchAttempts) return false;
            if (!a.Warned)
            {
                a.Warned = true;
                Log($"任务 {taskId}（{title}）在 {DispatchWindow.TotalMinutes:0} 分钟内已派发 {a.Count - 1} 次仍未被领取，暂停重派；请检查 MCP 凭据与服务端部署");
            }
            return true;
        }
    }

    private async Task DispatchTaskAsync(string taskId, string title, string? workspacePath, CancellationToken ct)
    {
        // Takes the single run slot atomically; a concurrent call returns without doing anything,
        // and only the finally block releases the slot.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
        EventStreamService? sse = null;
        try
        {
            string workspace;
            // An unusable workspace is reported as a task failure before any session is created,
            // which is why the failure event then carries an empty session id.
            try { workspace = ResolveTaskWorkspace(workspacePath); }
            catch (Exception ex)
            {
                var message = "执行目录不可用：" + ex.Message;
                Log("task " + taskId + " " + message); await FailTaskAsync(taskId, message); return;
            }
            var runDir = TaskRunStore.EnsureDir(taskId);
            // Marks the run directory active; the finally block clears it on every exit path.
            TaskRunStore.SetActive(taskId);
            Log("task " + taskId + " run dir: " + runDir + ", workspace: " + workspace);

            // 派发前确保本地运行环境可用，再开会话
            if (EnsureRuntimesForExecution != null) { try { await EnsureRuntimesForExecution(); } catch { } }

            var server = _serverProvider();
            if (!server.IsRunning) await server.StartAsync();

            var session = await server.CreateSessionAsync(workspace);
            // Recorded before the event stream connects, so heartbeats and the UI show the session
            // immediately and the claim timer starts here.
            BeginDispatch(taskId, session);                         // 记下当前无人值守会话，UI 可据此展示（派发即刻占坑）
            Log("dispatched task " + taskId + " -> session " + session);
            try { OnTaskSessionCreated?.Invoke(session); } catch { }

            // The idle timeout comes from configuration and is set before connecting.
            sse = new EventStreamService(server.HttpClient) { IdleTimeout = TimeSpan.FromSeconds(ConfigService.SseIdleSeconds) };
            // Held in a one-element array so the handler always completes the current source;
            // after a server-down wait the loop replaces element 0, and the next terminal event
            // completes the new one.
            var doneBox = new TaskCompletionSource<bool>[] { new(TaskCreationOptions.RunContinuationsAsynchronously) };
            // Written by the event handler and read by the wait loop, which overwrites it with
            // Stalled, ServerDown or Idle on its own paths.
            var terminal = "Idle";                                // 终止原因：Idle / Error / Stalled / ServerDown
            sse.OnEvent += (_, e) =>
            {
                // Events from other sessions on the same stream are ignored.
                if (e.SessionId != session) return;
                if (e.EventType == "session.idle" || e.EventType == "session.error")
                {
                    if (ResumeGuarded())                          // 续跑指令刚发出时的收尾事件：只更新展示，继续等
                    {
                        SetSession(taskId, session, "Busy");
                        return;
                    }
                    // Clears the tool and ask flags before completing, so nothing stale remains if
                    // the loop waits for server recovery.
                    terminal = e.EventType == "session.error" ? "Error" : "Idle";
                    SetToolRunning(false);
                    SetAskPending(false);
                    SetSession(taskId, session, terminal);
                    doneBox[0].TrySetResult(true);
                }
                else if (!string.IsNullOrEmpty(e.EventType) && !e.EventType.StartsWith("!"))
                {
                    // 工具执行状态随事件维护：pending/running 期间不判静默（长构建可能真安静很久）
                    if (e.EventType == "message.part.updated")
                    {
                        // Only tool parts change the flag: a status of running or pending sets it,
                        // any other status clears it, and non-tool parts leave it as is.
                        var part = e.Data?["properties"]?["part"];
                        if (part?["type"]?.GetValue<string>() == "tool")
                        {
                            var st = part?["state"]?["status"]?.GetValue<string>() ?? "";
                            SetToolRunning(st == "running" || st == "pending");
                        }
                        ClearResumeGuard();                       // 新输出出现，本轮续跑顺利推进
                    }
                    else if (e.EventType == "permission.asked" || e.EventType == "permission_v2.asked"
                        || e.EventType == "question.asked" || e.EventType == "question_v2.asked")
                    {
                        // The ask flag stops silence detection until a later delta, message update
                        // or terminal event clears it.
                        SetAskPending(true);
                        try { OnSessionAsk?.Invoke(session, workspace, e.Data?["properties"], e.EventType); } catch { }
                    }
                    else if (e.EventType == "message.part.delta" || e.EventType == "message.updated")
                    {
                        SetAskPending(false);
                        ClearResumeGuard();                       // 新输出出现，本轮续跑顺利推进
                    }
                    // Every other non-terminal event, ask events included, marks the session Busy
                    // and restarts the silence timer.
                    SetSession(taskId, session, "Busy");           // 有活动 → 刷新活动时间
                }
            };
            // A failed connection is swallowed; the run is then ended only by the claim timeout,
            // the silence check or cancellation.
            try { await sse.ConnectAsync(server.GetEventUrl(workspace), default); } catch { /* 轮询兜底 */ }

            // The prompt includes the task id, workspace and run directory. MarkTaskClaimed must
            // be called with this task id within ClaimTimeout, or the wait loop aborts the
            // session.
            var prompt = "🤖 任务执行｜" + title + "\n" +
                         "1) 先加载 skill `clerk-task-worker`；\n" +
                         "2) 执行目录：" + workspace + "（按任务目标在该目录读写）；本任务产出目录：" + runDir + "（task-detail.md、result.md、img/、附件等过程文件写在这里，不要写进执行目录）；\n" +
                         "3) 调用 MCP 工具 `worker_claim_task` 领取任务 " + taskId + "（返回任务详情 Markdown）；\n" +
                         "4) 如果详情要求方案定稿：先只读调研，调用 `worker_submit_plan` 提交定稿；提交后**立即再调一次 worker_claim_task 重新领取执行阶段**，然后在本次会话里按定稿执行（不要结束会话、不要等待人工确认）；\n" +
                         "5) 按 skill 要求完成执行、自测与留证（结果里带 `report:` 和对照方案的执行过程表）；\n" +
                         "6) 用 `worker_submit_result` 提交结果（图片直接传本机绝对路径，由本地代理上传）；\n" +
                         "7) 遇到无法自行决定的问题用 `worker_mark_input_required` 挂起并说明。";
            await server.SendPromptAsync(session, new object[] { new { type = "text", text = prompt } });

            // 等到会话结束；久不发事件时先确认会话是否仍在运行，再自动续跑；
            // 出错收尾时若服务端不可达，则等服务端恢复后续跑。
            var stallReason = "";          // 终止原因写进失败上报，不发回对话
            // Used only to number resume attempts in the log.
            var resumeCount = 0;
            while (!ct.IsCancellationRequested)
            {
                // Wakes on a terminal event or every 5 seconds; cancellation exits the loop and
                // still leads to the unsubmitted check.
                try { await Task.WhenAny(doneBox[0].Task, Task.Delay(TimeSpan.FromSeconds(5), ct)); }
                catch (OperationCanceledException) { break; }
                if (ct.IsCancellationRequested) break;

                // 认领超时：派发后迟迟没被领走（模型没按说明调 claim）→ 中止会话、回收占位，不挡后续任务。
                if (ShouldAbandonUnclaimedDispatch(
                        SessionDispatchedUtc(), SessionTaskClaimed(), DateTime.UtcNow, ClaimTimeout))
                {
                    stallReason = $"任务在 {(int)ClaimTimeout.TotalMinutes} 分钟内未被领取（worker_claim_task 未完成），结束本次派发";
                    terminal = "Stalled";
                    Log("task " + taskId + " " + stallReason, LogLevel.Warn);
                    try
                    {
                        (await server.HttpClient.PostAsync("/session/" + session + "/abort", null)).Dispose();
                        break;
                    }
                    catch { break; }
                }

                if (doneBox[0].Task.IsCompleted)
                {
                    // 出错/卡住收尾时先确认服务端是否可达：不可达（重启/回收）就不上报失败，等恢复后续跑。
                    var serverDown = terminal == "Error" || terminal == "Stalled";
                    if (serverDown) serverDown = !await _api.IsServerReachableAsync();
                    if (!serverDown) break;
                    terminal = "ServerDown";
                    Log("task " + taskId + " 服务端不可达（重启/回收），暂不上报失败，等待恢复后自动续跑", LogLevel.Warn);
                    SetSession(taskId, session, "Busy");
                    // A fresh completion source is set before waiting, so the next terminal event
                    // after resuming can end the wait again.
                    doneBox[0] = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // False after 20 minutes without recovery or on cancellation, and both are
                    // reported as stalled.
                    if (!await WaitServerRecoverAsync(ct))
                    {
                        stallReason = "服务端长时间不可达";
                        terminal = "Stalled";
                        break;
                    }
                    // Guards only the send; it is cleared again as soon as the resume prompt is
                    // accepted.
                    BeginResumeGuard();
                    try
                    {
                        TouchSessionActivity();
                        await server.SendPromptAsync(session, new object[] { new { type = "text", text = ResumePromptText } });
                        TouchSessionActivity();
                        ClearResumeGuard();
                        Log("task " + taskId + " 服务端已恢复，已发续跑指令");
                        continue;
                    }
                    catch (Exception ex)
                    {
                        ClearResumeGuard();
                        stallReason = "服务端恢复后发送续跑指令失败";
                        terminal = "Stalled";
                        Log("task " + taskId + " " + stallReason + "：" + ex.Message, LogLevel.Error);
                        break;
                    }
                }

                // 权限/问题请求生命周期内不计静默；用户处理并继续后由正文事件再次计时。
                if (SessionAskPending()) { TouchSessionActivity(); continue; }

                var toolRunning = SessionToolRunning();
                // StallPolicy decides from the tool-running flag and the seconds since the last
                // activity; the thresholds live there.
                if (StallPolicy.IsReclaim(false, toolRunning,
                        (DateTime.UtcNow - SessionActivityUtc()).TotalSeconds))
                {
                    // 久不发事件 ≠ 一定卡死：先问服务端这个 session 是否还在运行。
                    var running = await server.GetRunningSessionIdsAsync(workspace, ct);
                    // The session is missing from a known running list, so the turn ended without
                    // a terminal event and the run ends as Idle.
                    if (running != null && !running.Contains(session))
                    {
                        // 会话确实已退出运行 → 当作正常结束收尾（收尾事件可能丢失）
                        Log("task " + taskId + " 静默超时但服务端已不在运行（回合已结束），按收尾处理，不再自动续跑");
                        terminal = "Idle";
                        break;
                    }

                    stallReason = StallPolicy.Reason(toolRunning);
                    Log($"task {taskId} session {stallReason}没有事件，第 {++resumeCount} 次自动续跑", LogLevel.Warn);
                    // Refreshing activity first keeps the next 5-second round from entering this
                    // branch again while the resume is in progress.
                    SetSession(taskId, session, "Busy");             // 行动前先刷新，避免再次进入本分支
                    BeginResumeGuard();
                    try
                    {
                        // 先中止当前那次空闲/挂起的回合，再追发续跑指令。
                        try { (await server.HttpClient.PostAsync("/session/" + session + "/abort", null)).Dispose(); } catch { }
                        // Waits 1.5 seconds for the aborted turn to settle before sending the new
                        // prompt.
                        await Task.Delay(1500, ct);                  // 给会话从 busy 回到 idle 的时间
                        TouchSessionActivity();                      // 追发前刷新
                        await server.SendPromptAsync(session, new object[] { new { type = "text", text = ResumePromptText } });
                        TouchSessionActivity();                      // 追发后刷新
                        // doneBox 保持未完成态 → 继续监听事件/空闲，等这次追发产生的下一轮跑完
                    }
                    catch (Exception ex) { ClearResumeGuard(); terminal = "Stalled"; Log("task " + taskId + " 自动续跑失败：" + ex.Message, LogLevel.Error); break; }
                    continue;
                }
            }
            // The stream is stopped before the unsubmitted check, so late events cannot change
            // terminal or the session state.
            sse.Stop();
            ClearResumeGuard();
            // 兜底：会话结束但任务没被 worker 提交（不论正常 idle 还是异常中断）→ 标记任务失败并上报，避免任务卡在「执行中」。
            await ReportFailureIfUnsubmittedAsync(taskId, terminal, stallReason);
        }
        catch (Exception ex) { Log("task dispatch failed: " + ex.Message, LogLevel.Error); }
        finally { sse?.Stop(); TaskRunStore.ClearActive(taskId); ClearSession(); Interlocked.Exchange(ref _running, 0); }
    }

    /// <summary>等服务端恢复（最多 20 分钟，每 15 秒探测一次）；等待期间刷新活动时间，不触发静默续跑。</summary>
    private async Task<bool> WaitServerRecoverAsync(CancellationToken ct)
    {
        // At most 80 probes: 20 minutes divided by 15-second delays.
        var deadline = DateTime.UtcNow.AddMinutes(20);
        while (!ct.IsCancellationRequested && DateTime.UtcNow < deadline)
        {
            // Touching activity before and after each delay keeps the silence check from firing
            // once the loop resumes.
            TouchSessionActivity();
            try { await Task.Delay(TimeSpan.FromSeconds(15), ct); }
            catch (OperationCanceledException) { return false; }
            TouchSessionActivity();
            if (await _api.IsServerReachableAsync()) return true;
        }
        return false;
    }

    /// <summary>会话结束后检查任务是否已提交；未提交则上报失败原因。</summary>
    private async Task ReportFailureIfUnsubmittedAsync(string taskId, string terminal, string stallReason)
    {
        try
        {
            // Fetches the task list again; a task that is missing or not in status 2 is left as
            // is.
            var myTasks = await _api.GetMyTasksAsync(_workerId);
            var task = myTasks.FirstOrDefault(t => string.Equals(t.Id, taskId, StringComparison.OrdinalIgnoreCase));
            if (task == null) return;                              // 拿不到任务状态就不判
            if (task.Status != 2) return;                          // 2 = 执行中，即未提交
            if (_workerId == null) return;
            // Error and Stalled get their own reasons, with Stalled using stallReason when one was
            // set; Idle and any other value fall to the idle reason.
            var reason = terminal switch
            {
                "Error" => "会话出错终止，未提交结果",
                "Stalled" => (string.IsNullOrEmpty(stallReason) ? "会话长时间无活动" : stallReason) + "，自动续跑也发不出去",
                _ => "会话结束（idle）但未提交结果",
            };
            await _api.ReportTaskFailureAsync(_workerId.Value, taskId, reason);
            Log("reported failure for task " + taskId + ": " + reason);
            // The session is still recorded here because cleanup runs only after this method
            // returns.
            try { OnTaskFailed?.Invoke(taskId, _sessionId ?? "", reason); } catch { }
        }
        catch (Exception ex) { Log("report task failure failed: " + ex.Message, LogLevel.Error); }
    }

    private string ResolveTaskWorkspace(string? workspacePath)
    {
        try
        {
            // Null entries and blank paths are dropped; a null provider or list passes null roots
            // to the policy.
            var roots = _workspacesProvider?.Invoke()?
                .Where(w => w is not null && !string.IsNullOrWhiteSpace(w.Path))
                .Select(w => w.Path)
                .ToList();
            return TaskWorkspacePolicy.Resolve(workspacePath, _workspaceProvider(), roots);
        }
        catch (Exception ex) { throw new InvalidOperationException(ex.Message); }
    }

    private async Task FailTaskAsync(string taskId, string reason)
    {
        try
        {
            // Nothing is reported without a registered worker id.
            if (_workerId == null) return;
            await _api.ReportTaskFailureAsync(_workerId.Value, taskId, reason);
            Log("reported failure for task " + taskId + ": " + reason);
            try { OnTaskFailed?.Invoke(taskId, _sessionId ?? "", reason); } catch { }
        }
        catch (Exception ex) { Log("report task failure failed: " + ex.Message, LogLevel.Error); }
    }

    public void Dispose()
    {
        // Only stops the loop; it does not unregister, and a dispatch already running keeps its
        // slot until it exits.
        Stop();
        GC.SuppressFinalize(this);
    }
}
