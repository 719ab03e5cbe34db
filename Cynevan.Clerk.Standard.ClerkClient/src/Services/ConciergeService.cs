/*
 * Relays chat messages between a phone user and assistant and execution sessions on a local
 * server. Each message is handled under a per-chat lock. It is first checked against pending
 * permission and question asks, then routed to a workspace scope and a topic, and sent to that
 * topic's assistant session in the control directory. The assistant calls back through
 * HandleLocalTool, where dispatch reuses or creates an execution session in the project folder and
 * queues work while that session is busy. Per-directory event streams drive everything else: idle
 * and error events reach OnSessionDoneAsync, and asks reach HandleAskCoreAsync. Dictionaries
 * guarded by _gate link sessions to chats, execution sessions to topics, and in-flight calls to
 * the stall watchdog and the debounced interrupt redelivery.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>
/// 企业微信「本机助理」的通道侧实现。
///
/// - 每条企微消息先交给【助理会话】理解，必要时由助理调用 dispatch 工具派发到对应目录的【执行会话】。
/// - 执行会话的授权/提问、完成结果都回到助理会话改写后再发给用户。
/// </summary>
public class ConciergeService
{
    // === 状态 ===
    readonly Func<ServerManager?> _serverProvider;
    readonly Func<TokenService?> _tokenProvider;
    readonly Func<SignalRNotifyService?> _signalRProvider;
    /// <summary>
    /// Invoked on every read by ListWorkspaces and CurrentWorkspace, so changes to the desktop's
    /// current folder take effect without rebuilding the service.
    /// </summary>
    readonly Func<string> _workspaceProvider;
    /// <summary>
    /// History directories are offered after the current workspace; ListWorkspaces treats a null
    /// list as empty.
    /// </summary>
    readonly IReadOnlyList<string> _history;

    /// <summary>最近一次派发的执行会话 ID</summary>
    string? _activeExecutionSessionId;

    // 会话变化时通知桌面端刷新历史列表
    public Action? OnSessionsChanged;

    /// <summary>
    /// Consulted only when RouteProvider is missing, throws or returns null, and only for messages
    /// without attachments; a non-null reply becomes a route with no scope and the reply's intent.
    /// </summary>
    public Func<string, Task<ConciergeInstantReply?>>? InstantReplyProvider;
    /// <summary>
    /// First choice for routing. Exceptions are swallowed and a null result falls through to the
    /// instant reply or the default Work route.
    /// </summary>
    public Func<ConciergeRouteInput, Task<ConciergeRouteResult?>>? RouteProvider;
    /// <summary>
    /// Read each time a prompt is sent, so a model change applies to the next turn; a null model
    /// passes null provider and model ids to the server.
    /// </summary>
    public Func<ConciergeModel?>? ModelProvider;
    /// <summary>
    /// Raised after each overlay entry is stored; subscriber exceptions are swallowed so recording
    /// never breaks the reply flow.
    /// </summary>
    public Action<string, ConciergeOverlayMessage>? OnOverlayMessage;
    /// <summary>
    /// Told how each ask ended: "cancel" when the server refused the reply, "ok" for answered
    /// questions, or the permission reply string.
    /// </summary>
    public Action<ConciergeAskResolved>? OnAskResolved;
    /// <summary>
    /// Receives the ask as JSON from BuildAskJson plus the user's raw text, and returns JSON that
    /// ParseDecision reads; without it every ask reply is treated as not understood.
    /// </summary>
    public Func<string, string, Task<string?>>? AskInterpreterProvider;
    /// <summary>
    /// Gets the attachment's base64 and mime type and returns a text description; null, empty or a
    /// thrown exception all produce the "could not read image" line instead.
    /// </summary>
    public Func<string, string, Task<string?>>? VisionProvider;

    /// <summary>
    /// Sent when the server rejects a reply to an ask, meaning it was already handled elsewhere or
    /// its session ended.
    /// </summary>
    const string AskStaleHint = "⚠️ 这条授权/提问已失效（可能已在 PC 端处理或会话已结束），本次回复已忽略。";
    /// <summary>
    /// Sent when a message was judged not to answer any pending ask, after all of that chat's asks
    /// have been cleared.
    /// </summary>
    const string AskDroppedHint = "（刚才那条授权/提问已搁置，需要时到 PC 端继续处理）";
    /// <summary>
    /// Done text passed to OnAskResolved whenever the server refused the reply.
    /// </summary>
    const string AskStaleDoneText = "该请求已失效（已在 PC 端处理或会话已结束）";

    /// <summary>
    /// Scope key for conversations with no project; compared case-insensitively and displayed as
    /// the generic label.
    /// </summary>
    public const string GeneralScope = "general";

    /// <summary>
    /// Fires every 60 seconds on a thread-pool thread, so CheckStalled has to take _gate itself.
    /// </summary>
    readonly System.Threading.Timer _watchdog;

    /// <summary>
    /// Enforced after each turn by EnforceTopicCap, which keeps only the five most recently active
    /// topics of a scope.
    /// </summary>
    const int MaxTopicsPerScope = 5;

    /// <summary>
    /// Wraps the callback so a failing subscriber cannot abort the reply path that follows it.
    /// </summary>
    void RaiseAskResolved( PendingAsk ask, string state, string answersJson, string doneText )
    {
        try { OnAskResolved?.Invoke( new ConciergeAskResolved( ask.SessionId, ask.Id, ask.Kind, state, answersJson, doneText ) ); }
        catch { }
    }

    /// <summary>
    /// Guards almost every mutable collection and field here; _sessionDirs is the exception and is
    /// locked on itself.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// Fallback chat for DispatchAsync when no active turn chat is set.
    /// </summary>
    string _lastChatId = "";
    /// <summary>
    /// Set only by the switch_workspace tool; when non-empty it overrides the provider in
    /// CurrentWorkspace.
    /// </summary>
    string _currentWorkspace = "";

    /// <summary>当前回合所属的聊天、项目目录与话题会话（派发时使用）。</summary>
    string _activeTurnChat = "";
    /// <summary>
    /// Overwritten by every message just before its prompt is sent, so a dispatch tool call reads
    /// whichever turn was set last.
    /// </summary>
    string _activeTurnProject = "";
    /// <summary>
    /// Also updated to the session that actually received the prompt, which may be a recreated one.
    /// </summary>
    string _activeTurnTopicSession = "";

    /// <summary>会话 → 所属聊天（助理会话与执行会话）</summary>
    readonly Dictionary<string, string> _chatBySession = new( StringComparer.Ordinal );
    /// <summary>执行会话 → 其话题会话</summary>
    readonly Dictionary<string, string> _execTopic = new( StringComparer.Ordinal );

    /// <summary>事件流：分目录</summary>
    readonly Dictionary<string, EventStreamService> _streamsByDir = new( StringComparer.OrdinalIgnoreCase );

    /// <summary>执行会话标记</summary>
    readonly HashSet<string> _executionSessions = new( StringComparer.Ordinal );
    /// <summary>派发发现同一执行会话忙时，进它的排队（按会话）。</summary>
    readonly Dictionary<string, Queue<DispatchJob>> _execQueue = new( StringComparer.Ordinal );

    /// <summary>
    /// 新消息打断时，被打断的助理会话（其 idle 不回执）
    /// </summary>
    readonly HashSet<string> _interrupted = new( StringComparer.Ordinal );

    /// <summary>
    /// 连发消息排队：chatId -> 待重投的消息（同会话被打断时，去抖后只重投最新一条）。
    /// </summary>
    readonly Dictionary<string, Queue<InterruptItem>> _interruptQueue = new( StringComparer.Ordinal );

    /// <summary>
    /// 打断后等待重投：chatId -> 被打断的会话。
    /// </summary>
    readonly Dictionary<string, string> _pendingRedirect = new( StringComparer.Ordinal );

    /// <summary>连发打断的去抖计时：chatId -> 最近一次打断的取消源。</summary>
    readonly Dictionary<string, CancellationTokenSource> _interruptDrain = new( StringComparer.Ordinal );

    /// <summary>去重：每个会话的 idle 只回执一次（同一次 abort 会同时触发 session.idle 与 session.error）</summary>
    readonly HashSet<string> _doneNotified = new( StringComparer.Ordinal );

    /// <summary>聊天 -> 待回复的授权/提问列表（后进先答）</summary>
    readonly Dictionary<string, List<PendingAsk>> _pendingAskByChat = new( StringComparer.Ordinal );

    /// <summary>按聊天串行处理消息。</summary>
    readonly Dictionary<string, SemaphoreSlim> _chatLocks = new( StringComparer.Ordinal );

    /// <summary>
    /// 助理追问「先处理哪个工作目录」的候选项，用户回目录名或序号。
    /// </summary>
    readonly Dictionary<string, PendingClarify> _pendingClarify = new( StringComparer.Ordinal );

    /// <summary>
    /// 正在进行的会话调用，用于卡住检测与完成回执
    /// </summary>
    readonly Dictionary<string, InFlight> _inFlight = new( StringComparer.Ordinal );

    // 派发按「聊天+话题」串行
    readonly Dictionary<string, SemaphoreSlim> _dispatchLocks = new(StringComparer.Ordinal);
    /// <summary>
    /// Session id to directory; supplies the directory query for permission replies and the
    /// concierge-session listing, and is locked on itself rather than _gate.
    /// </summary>
    readonly Dictionary<string, string> _sessionDirs = new(StringComparer.Ordinal);

    /// <summary>
    /// Stores the providers instead of their values so the server, SignalR and workspace are looked
    /// up on each use.
    /// </summary>
    public ConciergeService( Func<ServerManager?> serverProvider, Func<TokenService?> tokenProvider,
        Func<SignalRNotifyService?> signalRProvider, Func<string> workspaceProvider, IReadOnlyList<string> history )
    {
        _serverProvider = serverProvider;
        _tokenProvider = tokenProvider;
        _signalRProvider = signalRProvider;
        _workspaceProvider = workspaceProvider;
        _history = history;
        // The first stall check runs 60 seconds after construction and then every 60 seconds.
        _watchdog = new System.Threading.Timer( _ => CheckStalled(), null, TimeSpan.FromSeconds( 60 ), TimeSpan.FromSeconds( 60 ) );
    }

    /// <summary>
    /// Fixed control folder for assistant sessions; it is excluded from the workspace list and
    /// refused as a dispatch target.
    /// </summary>
    public static string ConciergeDir => Path.Combine( ConfigService.DataHome, "concierge" );

    /// <summary>
    /// Compares full paths case-insensitively after trimming trailing separators, so a path to the
    /// control folder ending in a backslash still matches.
    /// </summary>
    public static bool IsConciergeDir( string? path )
    {
        if ( string.IsNullOrWhiteSpace( path ) ) return false;
        try
        {
            // GetFullPath throws on malformed input; the catch turns that into "not the control
            // folder".
            var a = Path.GetFullPath( path ).TrimEnd( '\\', '/' );
            var b = Path.GetFullPath( ConciergeDir ).TrimEnd( '\\', '/' );
            return string.Equals( a, b, StringComparison.OrdinalIgnoreCase );
        }
        catch { return false; }
    }

    /// <summary>按安全策略决定授权：allow / deny / null（无强制策略或未命中）。</summary>
    internal static string? DecideAskByPolicy( string permType, List<string> patterns )
    {
        // Returns null when no enforcing policy exists, which lets the caller fall back to
        // auto-allow and the whitelist.
        if ( !SecurityPolicyService.HasEnforcingPolicy ) return null;
        // Every pattern is checked: a deny for any one wins, otherwise an ask for any one is kept,
        // so allow needs every pattern allowed; an empty pattern list is checked as an empty string.
        var overall = "allow";
        foreach ( var pattern in patterns.Count > 0 ? patterns : new List<string> { "" } )
        {
            string d;
            // A null permission type becomes an empty string here and is then decided by tool name
            // in the default branch.
            switch ( (permType ?? "").ToLowerInvariant() )
            {
                // Shell requests are decided by command text, file and directory tools by path, and
                // every other type by its tool name.
                case "bash":
                    d = SecurityPolicyService.DecideCommand( pattern );
                    break;
                case "read":
                case "edit":
                case "glob":
                case "grep":
                case "list":
                case "external_directory":
                    d = SecurityPolicyService.DecidePath( pattern );
                    break;
                default:
                    return SecurityPolicyService.DecideTool( permType );
            }
            if ( d == "deny" ) return "deny";
            if ( d != "allow" ) overall = d;
        }
        return overall;
    }

    /// <summary>
    /// Lazily creates one single-slot semaphore per chat under _gate, so concurrent first messages
    /// get the same instance; entries are never removed.
    /// </summary>
    SemaphoreSlim ChatLock( string chatId )
    {
        lock (_gate)
        {
            if (!_chatLocks.TryGetValue(chatId, out var sem))
                _chatLocks[chatId] = sem = new SemaphoreSlim(1, 1);
            return sem;
        }
    }

    /// <summary>可派发的工作目录：当前目录 + 历史目录（去重，排除助理目录与策略不允许的目录）。</summary>
    public List<string> ListWorkspaces()
    {
        // Builds the list of dispatchable folders: current workspace first, then history, skipping
        // blanks, the control folder and folders the policy forbids.
        var result = new List<string>();
        // Case-insensitive de-duplication: a current "D:\proj" and a history "d:\proj" yield a
        // single entry, the first one seen.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string? p)
        {
            if (string.IsNullOrWhiteSpace(p)) return;
            p = p.Trim();
            if (IsConciergeDir(p)) return;              // 排除「助理」控制目录
            if (!SecurityPolicyService.IsWorkspaceAllowed(p)) return;  // 工作目录白名单（策略模式）
            if (seen.Add(p)) result.Add(p);
        }
        Add(_workspaceProvider());
        foreach (var p in _history ?? Array.Empty<string>()) Add(p);
        return result;
    }

    /// <summary>
    /// The switched workspace wins. Otherwise the provider's folder is used, and "" is returned
    /// when that folder is the control folder or null.
    /// </summary>
    public string CurrentWorkspace
    {
        get
        {
            lock (_gate)
            {
                if (!string.IsNullOrEmpty(_currentWorkspace)) return _currentWorkspace;
                var ws = _workspaceProvider();
                return IsConciergeDir(ws) ? "" : (ws ?? "");
            }
        }
    }

    // === 入口：手机发来一条消息 ===

    /// <summary>
    /// 手机发来的消息。一律先交给「助理」理解，再由助理决定派发到哪个项目执行。
    /// attachments 为手机/企微端上传的附件（图片/文档等）。
    /// forceNewSession：强制新建会话（不再续接旧会话）。
    /// isRedelivery：打断重投的标记——会话忙不再重新打断，直接续接会话发送。
    /// </summary>
    public async Task HandleMobileMessageAsync(string chatId, string text, IReadOnlyList<NotifyAttachment>? attachments = null, bool forceNewSession = false, bool isRedelivery = false)
    {
        // Messages without a chat id are dropped silently.
        if (string.IsNullOrWhiteSpace(chatId)) return;

        // 同一聊天串行处理，避免并发来消息拿到同一段状态。
        var gate = ChatLock(chatId);
        // Waits for the previous message of this chat to finish routing and sending. The lock does
        // not cover the session's whole run; IsCommBusy handles sessions that are still running.
        await gate.WaitAsync();
        try
        {
            await HandleMobileMessageCoreAsync( chatId, text, attachments, forceNewSession, isRedelivery );
        }
        catch (Exception ex)
        {
            // Any unexpected error is logged and the user gets a generic retry message; a failing
            // notification is swallowed too.
            LogService.Error( $"[wecom] handle failed: {ex.Message}" );
            try { await NotifyAsync( chatId, $"处理消息时出错，请稍后重试。" ); } catch { }
        }
        finally
        {
            // Released in finally so one failed message cannot block the chat for good.
            gate.Release();
        }
    }

    /// <summary>
    /// Steps run in a fixed order: ensure the server, try pending asks, restore a clarification,
    /// route, pick the scope and topic, interrupt a busy session, optionally cold-start a new
    /// session, send the prompt, mark it in flight, announce switches, save the thread. Early
    /// returns skip the final save.
    /// </summary>
    async Task HandleMobileMessageCoreAsync( string chatId, string text,
            IReadOnlyList<NotifyAttachment>? attachments, bool forceNewSession = false, bool isRedelivery = false )
    {
        // 记录最近的聊天，派发时作为回执目标的兜底
        lock (_gate) _lastChatId = chatId;

        // 强制新建会话
        bool needNewSession = forceNewSession;

        // Without a server no state is touched; the user is told the local assistant is not ready.
        var server = _serverProvider();
        if (server == null)
        {
            await NotifyAsync(chatId, $"本机助理未就绪，请确认 Clerk 客户端正在运行。");
            return;
        }
        // Start failures are ignored here; later server calls fail and reach the outer error
        // handler.
        try { if (!server.IsRunning) await server.StartAsync(); }
        catch { }

        // 跨端授权/提问：若本聊天有待回复的授权/提问，先尝试把这条消息当作答复，
        // 答复或需重问时停止，不进入助理。
        switch (await TryResolvePendingsAsync( chatId, text ))
        {
            // An answered ask consumes the message, so it never reaches the assistant.
            case PendingOutcome.Answered:
                return;
            // An ask reply that was not understood has already been re-asked, so the message stops
            // here as well.
            case PendingOutcome.Reask:
                return;
            // None covers both "no asks pending" and "all asks were dropped as a new message"; in
            // both cases the message is routed normally.
            case PendingOutcome.None: break;
        }

        // Attachments change routing: no instant reply, no clarification question, and a different
        // default acknowledgement.
        bool hasAttachments = attachments != null && attachments.Count > 0;

        // Loaded per message; scope and topic changes made below are persisted only by the save at
        // the end of this method.
        var thread = ConfigService.GetConciergeThread(chatId);
        var workspaces = ListWorkspaces();

        // === 助理：意图理解 + 派发路由 ===

        // 用户在回复「先处理哪个工作目录」的追问：还原原话，并按选定目录处理。
        var clarifyScope = (string?)null;
        // Checked before routing. A reply of "2" to a two-candidate question restores the earlier
        // message text and selects the second candidate as scope.
        if ( TryTakeClarify( chatId, text, out var originalText, out var resolvedScope ) )
        {
            text = originalText;
            clarifyScope = resolvedScope;
        }

        ConciergeRouteResult route;
        if (!string.IsNullOrEmpty(clarifyScope))
        {
            // A synthetic Work route for the chosen folder, so the router is not asked again about
            // a message whose folder is already known.
            route = new ConciergeRouteResult(
                clarifyScope, null, null, ConciergeIntent.Work,
                $"好，按「{DisplayScope(clarifyScope)}」处理。", false, false, null);
        }
        else
        {
            // Recent topics are passed as hints so the router can return an existing topic id.
            route = await RouteAsync(thread, text, workspaces, hasAttachments,
                BuildTopicHints( thread ) );
        }

        // Set when the scope is inherited; it makes topic selection prefer the previously used
        // session.
        bool followedPrevious = false;                      // 本条是否承接了上一段对话

        // A route to the general scope counts as "no scope", the same as an empty one.
        bool hasScope = !string.IsNullOrEmpty(route.Scope) && !IsGeneralScope(route.Scope);
        bool hasTopicLabel = !string.IsNullOrEmpty(route.TopicLabel);
        string targetScope;
        if (hasScope)
        {
            // A path that is neither a known workspace nor an existing folder is still used as
            // given.
            targetScope = NormalizeWorkspace(route.Scope!, workspaces) ?? route.Scope!;
        }
        else
        {
            // 有歧义：先问用户处理哪个目录。
            if (route.Ambiguous)
            {
                // A clarification is asked only with at least two candidates and no attachments,
                // because PendingClarify stores only the text.
                if ((route.Candidates?.Count ?? 0) >= 2 && !hasAttachments)
                {
                    SaveClarify( chatId, text, route.Candidates!.ToList() );
                    await NotifyAsync( chatId,
                        $"你这条同时涉及：{string.Join( " / ", route.Candidates!.Select( DisplayScope ) )}。先处理哪个？回目录名或序号即可。" );
                    return;
                }
            }

            // 没给出工作目录也没给出话题：沿用上一次的工作目录。
            if (!hasTopicLabel && !string.IsNullOrEmpty(thread.LastScope))
            {
                // Inherits the last scope only when the router gave neither a scope nor a topic
                // label; a label alone lands in the general scope.
                targetScope = thread.LastScope;
                followedPrevious = true;
            }
            else
            {
                // Also reached when the thread has no previous scope yet.
                targetScope = GeneralScope;
            }
        }

        // 取/建当前目录下的工作状态
        if (!thread.Scopes.TryGetValue(targetScope, out var scopeState))
            thread.Scopes[targetScope] = scopeState = new ConfigService.ConciergeScopeState();

        // Millisecond timestamp shared by the topic and scope updates below, so the just-used
        // topic ranks newest in EnforceTopicCap.
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Captured before ActiveScope is updated at the end, so the "switched to" notice can
        // compare old and new.
        var prevActiveScope = thread.ActiveScope;

        // 承接上一段对话：优先回到上一次使用的话题会话。
        ConfigService.ConciergeTopicState? topic = null;
        if (followedPrevious)
        {
            // Fallback order: the scope's previous session, its current session, the thread's last
            // session, then the most recently active topic that has any session.
            topic = scopeState.Topics.FirstOrDefault(x => !string.IsNullOrEmpty(x.SessionId) && x.SessionId == scopeState.PrevSessionId)
                ?? scopeState.Topics.FirstOrDefault(x => !string.IsNullOrEmpty(x.SessionId) && x.SessionId == scopeState.SessionId)
                ?? scopeState.Topics.FirstOrDefault(x => !string.IsNullOrEmpty(x.SessionId) && x.SessionId == thread.LastSessionId)
                ?? scopeState.Topics.Where(x => !string.IsNullOrEmpty(x.SessionId)).OrderByDescending(x => x.LastActivityUtc).FirstOrDefault();
            // No topic with a session exists, so the turn is treated as a fresh routing result.
            if (topic == null) followedPrevious = false;
        }
        // May append a new topic to the scope, which can push the count over the cap.
        topic ??= ResolveTopic(scopeState, route, text);

        // 话题会话正忙：打断并在去抖后重投最新一条
        var currentSid = topic.SessionId;
        // Redelivered messages skip this check; otherwise a redelivery would abort the session it
        // was meant to restart.
        if (!isRedelivery && !string.IsNullOrEmpty(currentSid) && IsCommBusy( chatId, currentSid ))
        {
            // The message is queued for debounced redelivery rather than handled now.
            await InterruptAsync( chatId, currentSid, text, attachments );
            return;
        }

        // Splits this chat's in-flight sessions into assistant sessions and execution sessions.
        var (activeComm, activeExec) = ActiveTreeOf( chatId );
        // When only execution sessions are running for this chat, the message goes to a new
        // assistant session.
        if ( activeComm.Count == 0 && activeExec.Count > 0 ) needNewSession = true;

        // Read before the topic is activated below, so a change of topic inside the same scope can
        // be detected.
        var prevActiveTopicId = scopeState.ActiveTopicId;

        // 新建会话时带上旧会话的摘要用于衔接
        string? coldStart = null;
        // A cold start applies only when the topic already had a session and the turn is not a
        // plain follow-up; redeliveries always qualify.
        if (needNewSession && !string.IsNullOrEmpty(topic.SessionId) && (!followedPrevious || isRedelivery))
        {
            // A stored summary is reused; otherwise one is built from the old session's last
            // messages.
            coldStart = string.IsNullOrWhiteSpace(topic.Summary)
                ? await BuildSummaryAsync( topic.SessionId )
                : topic.Summary;
            // The old id is kept as PrevSessionId so a later follow-up can find this topic.
            topic.PrevSessionId = topic.SessionId;
            topic.Summary = coldStart ?? "";
            // Clearing the id makes the next block create a new session.
            topic.SessionId = "";
        }

        string sessionId = topic.SessionId;
        if (string.IsNullOrEmpty(sessionId))
        {
            // Creates the control folder and rewrites its persona file before the session is
            // created there.
            try { Directory.CreateDirectory(ConciergeDir); } catch { }
            WritePersona();
            sessionId = await server.CreateSessionAsync(ConciergeDir) ?? "";
            // A failed creation stops the turn with a notice; the thread is not saved.
            if (string.IsNullOrEmpty(sessionId)) { await NotifyAsync(chatId, "创建会话失败，请稍后重试。"); return; }
            SetDir(sessionId, ConciergeDir);
            ConfigService.MarkConciergeSession(sessionId);
            // Connects the control folder's event stream before any prompt is sent, so the
            // session's idle event can be received.
            await EnsureStreamForDirAsync(server, ConciergeDir);
            // Lets the desktop refresh its history list to show the new session.
            try { OnSessionsChanged?.Invoke(); } catch { }
            topic.SessionId = sessionId;
        }

        topic.LastActivityUtc = nowMs;
        // Makes this topic the scope's active one, so later messages without a topic label return
        // to it.
        scopeState.ActiveTopicId = topic.TopicId;
        scopeState.SessionId = topic.SessionId;
        scopeState.LastActivityUtc = nowMs;
        // 话题数量限制
        EnforceTopicCap( scopeState );

        // Records the directory again for a reused session whose mapping may be missing after a
        // restart.
        SetDir( sessionId, ConciergeDir );

        // Set before sending, so a dispatch tool call made by this prompt reads this chat, scope
        // and topic session.
        lock (_gate) { _activeTurnChat = chatId; _activeTurnProject = targetScope; _activeTurnTopicSession = sessionId; }
        // An inherited or new scope counts as a switch only when an earlier scope existed and
        // differs, ignoring case.
        var scopeChanged = !string.IsNullOrEmpty(prevActiveScope) && !string.Equals(prevActiveScope, targetScope, StringComparison.OrdinalIgnoreCase);
        // A topic change is announced only when the scope did not change, so the user gets at most
        // one switch notice.
        var topicChanged = !scopeChanged && !string.IsNullOrEmpty(prevActiveTopicId) && !string.Equals(prevActiveTopicId, topic.TopicId, StringComparison.Ordinal);

        await EnsureStreamForDirAsync(server, ConciergeDir);
        // Mapped before the prompt, so events from this session resolve to the chat.
        lock (_gate) _chatBySession[sessionId] = chatId;

        var parts = await BuildPromptPartsAsync( text, attachments );
        // The system lead goes in front of the user's text and attachment parts.
        parts.Insert( 0, new { type = "text", text = BuildLead( targetScope, topic.Label, coldStart ) } );

        string usedSid;
        try
        {
            // May return a different id when the original session was missing and had to be
            // recreated.
            usedSid = await SendPromptWithRecoveryAsync( server, sessionId, ConciergeDir, parts.ToArray() );
        }
        catch (Exception ex)
        {
            // Send failures are reported to the user and end the turn without saving the thread.
            await NotifyAsync( chatId, "启动执行失败：" + ex.Message );
            return;
        }

        // Stores the session actually used, so the next message continues in the recreated
        // session.
        topic.SessionId = usedSid;                       // 换了会话要记下来
        scopeState.SessionId = usedSid;
        // Maps the used id as well, since a recreated session has no mapping yet.
        lock (_gate) { _chatBySession[usedSid] = chatId; _activeTurnTopicSession = usedSid; }

        // Registers the turn for stall detection and clears the done flag, so this turn's idle
        // event is reported.
        MarkInFlight(usedSid, chatId);

        // 目录或话题变了 → 提示一句
        if (scopeChanged) await NotifyAsync(chatId, $"已切到「{DisplayScope(targetScope)}」。");
        else if (topicChanged) await NotifyAsync(chatId, $"已切到话题「{TopicDisplay(topic)}」。");

        // ActiveScope drives switch detection and LastScope drives inheritance on the next
        // message.
        thread.ActiveScope = targetScope;
        thread.LastScope = targetScope;
        thread.LastSessionId = usedSid;

        // The only save of the thread in this method.
        ConfigService.SaveConciergeThread(thread);
    }

    /// <summary>
    /// Routing order: the route provider, then an instant reply for messages without attachments,
    /// then a default Work route with a short acknowledgement.
    /// </summary>
    async Task<ConciergeRouteResult> RouteAsync( ConfigService.ConciergeThreadState thread, string text, List<string> workspaces,
        bool hasAttachments, IReadOnlyList<ConciergeTopicHint> topics )
    {
        if ( RouteProvider != null )
        {
            try
            {
                var routed = await RouteProvider( new ConciergeRouteInput( text, workspaces, thread.ActiveScope ?? "", hasAttachments, topics ) );
                if ( routed != null ) return routed;
            }
            catch { }
        }
        if ( !hasAttachments && InstantReplyProvider != null )
        {
            try
            {
                var instant = await InstantReplyProvider( text );
                if ( instant != null )
                    return new ConciergeRouteResult( null, null, null, instant.Intent, instant.Text, false, false, null );
            }
            catch { }
        }
        // The default route has no scope, no topic and no ambiguity, so the caller inherits the
        // last scope or uses the general one.
        return new ConciergeRouteResult( null, null, null, ConciergeIntent.Work,
            hasAttachments ? "收到附件，我这就看" : "收到，我这就去办", false, false, null );
    }

    static bool IsGeneralScope( string? scope )
        => string.Equals( scope, GeneralScope, StringComparison.OrdinalIgnoreCase );

    /// <summary>
    /// Returns the known workspace spelling when the trimmed path matches case-insensitively; for
    /// example "d:\proj/" with "D:\Proj" known returns "D:\Proj".
    /// </summary>
    static string? NormalizeWorkspace( string path, List<string> workspaces )
    {
        if ( string.IsNullOrWhiteSpace( path ) ) return null;
        var p = path.Trim().TrimEnd( '\\', '/' );
        var known = workspaces.FirstOrDefault( w => string.Equals( w.TrimEnd( '\\', '/' ), p, StringComparison.OrdinalIgnoreCase ) );
        if ( !string.IsNullOrEmpty( known ) ) return known;
        // An unknown path is accepted only if it exists on disk; otherwise null makes the caller
        // keep the raw route scope.
        try { if ( Directory.Exists( p ) ) return p; } catch { }
        return null;
    }

    /// <summary>
    /// Shows the last folder name. "D:\work\app\" shows "app"; a drive root such as "C:\" has no
    /// file name, so the full scope is shown.
    /// </summary>
    static string DisplayScope( string? scope )
    {
        if ( string.IsNullOrEmpty( scope ) || IsGeneralScope( scope ) ) return "通用";
        try
        {
            var name = Path.GetFileName( scope.TrimEnd( '\\', '/' ) );
            return string.IsNullOrEmpty( name ) ? scope : name;
        }
        catch { return scope; }
    }

    /// <summary>
    /// Only one clarification is kept per chat; a new one replaces the old.
    /// </summary>
    void SaveClarify( string chatId, string originalText, List<string> candidates )
    {
        lock ( _gate )
            _pendingClarify[chatId] = new PendingClarify { OriginalText = originalText, Candidates = candidates, AtUtc = DateTime.UtcNow };
    }

    /// <summary>取出并匹配「先处理哪个目录」的回复（序号、目录名或完整路径；10 分钟内有效）。</summary>
    bool TryTakeClarify( string chatId, string reply, out string originalText, out string? scope )
    {
        // Outputs start empty so every false return leaves them blank.
        originalText = "";
        scope = null;
        PendingClarify? pending;
        lock ( _gate )
        {
            // The entry is removed before it is validated, so any single reply consumes it, even
            // one that is expired or does not match.
            if ( !_pendingClarify.TryGetValue( chatId, out pending ) ) return false;
            _pendingClarify.Remove( chatId );
        }
        if ( pending == null ) return false;
        // Clarifications older than ten minutes are ignored, and the reply is routed as a normal
        // message.
        if ( DateTime.UtcNow - pending.AtUtc > TimeSpan.FromMinutes( 10 ) ) return false;

        var t = reply.Trim();
        // A number is read as a 1-based candidate index; "0" or a number past the end falls
        // through to the name matching.
        if ( int.TryParse( t, out var n ) && n >= 1 && n <= pending.Candidates.Count )
        {
            originalText = pending.OriginalText;
            scope = pending.Candidates[n - 1];
            return true;
        }
        // Match order: exact folder name, exact full path, then containment either way. With
        // candidates ending in "web" and "api", a reply containing "api" picks the api folder.
        var hit = pending.Candidates.FirstOrDefault( c => DisplayScope( c ).Equals( t, StringComparison.OrdinalIgnoreCase ) )
            ?? pending.Candidates.FirstOrDefault( c => c.Equals( t, StringComparison.OrdinalIgnoreCase ) )
            ?? pending.Candidates.FirstOrDefault( c => t.Contains( DisplayScope( c ), StringComparison.OrdinalIgnoreCase )
                || DisplayScope( c ).Contains( t, StringComparison.OrdinalIgnoreCase ) );
        if ( hit != null )
        {
            originalText = pending.OriginalText;
            scope = hit;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Builds the instructions sent before every user message: the role, the scope, the dispatch
    /// rules with the workspace to pass, the topic and an optional summary of the earlier session.
    /// </summary>
    static string BuildLead( string scope, string? topicLabel, string? coldStart )
    {
        var sb = new StringBuilder();
        sb.Append( "[系统] 你是用户电脑上的「Clerk 助理」，只负责与用户沟通：澄清、确认、回执、派发，必要时直接答。回答用中文、简洁。\n" );
        if ( IsGeneralScope( scope ) )
            sb.Append( "本会话为通用沟通（未指定项目）；若用户的事涉及某个项目，先确认目录再 dispatch。\n" );
        else
            sb.Append( "本会话对应的项目工作目录：" + scope + "。\n" );
        // For the general scope the workspace is a placeholder, so the assistant must name a real
        // project path in its dispatch call.
        sb.Append( "原则：任何需要读取/修改文件、执行命令、联网查资料、长时间分析、发布部署等\"干活\"，一律调用 dispatch 工具并显式传 workspace=\""
            + (IsGeneralScope( scope ) ? "<项目完整路径>" : scope) + "\"；不要在助理里自己动手做长活。\n" );
        sb.Append( "只有寒暄、概念解释、一句能答完的简单确认才直接回答；否则一律派发。派发后必须回复用户一句简短说明（≤20字）。\n" );
        if ( !string.IsNullOrWhiteSpace( topicLabel ) )
            sb.Append( "本会话是该项目下的「" + topicLabel + "」这件事，请围绕它沟通。\n" );
        // The summary is cut to 1500 characters with an ellipsis.
        if ( !string.IsNullOrWhiteSpace( coldStart ) )
            sb.Append( "\n[上一段对话摘要，用于衔接]\n" ).Append( Truncate( coldStart, 1500 ) ).Append( '\n' );
        return sb.ToString();
    }

    static string TopicDisplay(ConfigService.ConciergeTopicState topic)
    {
        if (!string.IsNullOrWhiteSpace(topic.Label))
            return topic.Label;
        return "默认话题";
    }

    /// <summary>
    /// Flattens line breaks and keeps at most 16 characters; a 20-character message becomes its
    /// first 16 characters plus "…", and an empty one becomes the new-topic label.
    /// </summary>
    static string DeriveTopicLabel(string text)
    {
        var line = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        if (line.Length == 0) return "新话题";
        return line.Length <= 16 ? line : line[..16] + "…";
    }

    /// <summary>
    /// 把助理路由结果落到具体话题：先按话题 ID 命中，不命中则用标签包含匹配，
    /// 有标签但未命中则新建话题；无标签时取当前活动话题或最近话题，
    /// 最后才用用户原话摘要新建。
    /// </summary>
    static ConfigService.ConciergeTopicState ResolveTopic(ConfigService.ConciergeScopeState scopeState, ConciergeRouteResult route, string text)
    {
        // A router-supplied topic id wins when it still exists in this scope.
        if (!string.IsNullOrEmpty(route.TopicId))
        {
            var byId = scopeState.Topics.FirstOrDefault(x => x.TopicId == route.TopicId);
            if (byId != null) return byId;
        }

        var label = (route.TopicLabel ?? "").Trim();
        if (!string.IsNullOrEmpty(label))
        {
            // Labels match by case-insensitive containment either way, so a label "login" finds an
            // existing topic labelled "login bug".
            var existing = scopeState.Topics.FirstOrDefault(x =>
                !string.IsNullOrWhiteSpace(x.Label)
                && (x.Label.Contains(label, StringComparison.OrdinalIgnoreCase) || label.Contains(x.Label, StringComparison.OrdinalIgnoreCase)));
            if (existing != null)
                return existing;

            // New topic ids are "t-" followed by the first 8 hex digits of a new GUID.
            var created = new ConfigService.ConciergeTopicState
            {
                TopicId = "t-" + Guid.NewGuid().ToString("N")[..8],
                Label = label,
            };
            scopeState.Topics.Add(created);
            return created;
        }

        // Without a label the active topic is used, then the most recently active one.
        var activeById = scopeState.Topics.FirstOrDefault(x => x.TopicId == scopeState.ActiveTopicId)
            ?? scopeState.Topics.OrderByDescending(x => x.LastActivityUtc).FirstOrDefault();
        if (activeById != null) return activeById;

        // Only an empty scope reaches this point; its first topic is labelled from the user's
        // text.
        var fresh = new ConfigService.ConciergeTopicState
        {
            TopicId = "t-" + Guid.NewGuid().ToString("N")[..8],
            Label = DeriveTopicLabel(text),
        };
        scopeState.Topics.Add(fresh);
        return fresh;
    }

    /// <summary>
    /// Keeps the five topics with the newest LastActivityUtc. With six topics the oldest is
    /// removed; the current topic was just stamped, so it survives.
    /// </summary>
    static void EnforceTopicCap( ConfigService.ConciergeScopeState scopeState )
    {
        if ( scopeState.Topics.Count <= MaxTopicsPerScope ) return;
        var keep = scopeState.Topics.OrderByDescending( x => x.LastActivityUtc )
            .Take( MaxTopicsPerScope ).ToHashSet();
        scopeState.Topics.RemoveAll( x => !keep.Contains( x ) );
    }

    /// <summary>
    /// Lists topics from all scopes that have a session and were active within the last 24 hours,
    /// newest first, at most 20.
    /// </summary>
    List<ConciergeTopicHint> BuildTopicHints( ConfigService.ConciergeThreadState thread )
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var hints = new List<ConciergeTopicHint>();
        foreach ( var scope in thread.Scopes )
        {
            foreach ( var topic in scope.Value.Topics )
            {
                // 只列有会话的话题
                if ( string.IsNullOrEmpty( topic.SessionId ) ) continue;
                // Whole minutes since the last activity, clamped at zero; a topic never stamped
                // gets 99999 and is filtered out by the next check.
                var mins = topic.LastActivityUtc > 0 ? (int) Math.Max( 0, (now - topic.LastActivityUtc) / 60000 ) : 99999;
                if ( mins > 24 * 60 ) continue;
                hints.Add( new ConciergeTopicHint( scope.Key, topic.TopicId, topic.Label, mins ) );
            }
        }
        return hints.OrderBy( x => x.MinutesAgo ).Take( 20 ).ToList();
    }

    /// <summary>
    /// 发送提示；会话已失效（404 / Not Found）时在对应目录重建会话并重发，返回实际使用的会话 ID。
    /// </summary>
    async Task<string> SendPromptWithRecoveryAsync( ServerManager server, string sessionId, string scope, object[] parts )
    {
        // Sends with the "build" agent and the current model; on a missing-session error it
        // recreates the session once and resends the same parts.
        var model = ModelProvider?.Invoke();
        try
        {
            await server.SendPromptAsync( sessionId, parts, "build", model?.ProviderId, model?.ModelId );
            return sessionId;
        }
        catch ( Exception ex ) when ( LooksLikeSessionMissing( ex ) )
        {
            // A general scope maps to the control folder; current callers pass the control folder
            // itself, which is used as given.
            var dir = IsGeneralScope( scope ) ? ConciergeDir : scope;
            LogService.Warn( $"[wecom] 会话 {sessionId} 已失效（{ex.Message}），在 {dir} 重建后重试" );
            // Forgets the stale id in stored config before replacing it.
            ConfigService.ForgetSession( sessionId );
            var newSid = await server.CreateSessionAsync( dir );
            // A bare throw rethrows the original not-found exception when the recreation yields no
            // id.
            if ( string.IsNullOrEmpty( newSid ) ) throw;
            SetDir( newSid, dir );
            ConfigService.MarkConciergeSession( newSid );
            // The new session's folder stream must be connected before the resend, or its events
            // would be missed.
            await EnsureStreamForDirAsync( server, dir );
            try { OnSessionsChanged?.Invoke(); } catch { }
            await server.SendPromptAsync( newSid, parts, "build", model?.ProviderId, model?.ModelId );
            return newSid;
        }
    }

    /// <summary>取会话最近 8 条用户/助理文本作为衔接摘要。</summary>
    async Task<string?> BuildSummaryAsync( string sessionId )
    {
        // Any failure, including HTTP, parse or a null server, yields null, and callers then start
        // without a summary.
        try
        {
            using var resp = await _serverProvider()!.HttpClient.GetAsync( "/session/" + sessionId + "/message" );
            if ( !resp.IsSuccessStatusCode ) return null;
            var messages = JsonNode.Parse( await resp.Content.ReadAsStringAsync() )?.AsArray();
            if ( messages == null ) return null;

            var lines = new List<string>();
            foreach ( var m in messages )
            {
                var role = m?["info"]?["role"]?.GetValue<string>();
                // Only user and assistant messages count; other roles and messages without text
                // parts are skipped.
                if ( role != "user" && role != "assistant" ) continue;
                var sb = new StringBuilder();
                foreach ( var part in m?["parts"]?.AsArray() ?? new JsonArray() )
                {
                    if ( part?["type"]?.GetValue<string>() == "text" )
                        sb.Append( part?["text"]?.GetValue<string>() ?? "" );
                }
                var body = sb.ToString().Trim();
                if ( body.Length == 0 ) continue;
                // Each message is cut to 300 characters and prefixed with the speaker.
                lines.Add( (role == "user" ? "用户：" : "助理：") + Truncate( body, 300 ) );
            }
            if ( lines.Count == 0 ) return null;
            // Keeps the last eight lines; the joined result is then cut to 1600 characters.
            var tail = lines.Count > 8 ? lines.Skip( lines.Count - 8 ).ToList() : lines;
            return Truncate( string.Join( "\n", tail ), 1600 );
        }
        catch { return null; }
    }

    /// <summary>
    /// Every received attachment is saved here under a unique name.
    /// </summary>
    public static string AttachmentsDir => Path.Combine( ConciergeDir, "attachments" );

    /// <summary>
    /// 组装提示：正文 + 附件。图片交给看图模型描述并落盘；小文本文件直接内联；其余落盘后给出本地路径。
    /// </summary>
    async Task<List<object>> BuildPromptPartsAsync( string text, IReadOnlyList<NotifyAttachment>? attachments )
    {
        // The user's text is always the first part. Images are described and saved, small text
        // files are inlined, and other files are saved with a path hint; image descriptions and
        // the hint come after the inlined files.
        var parts = new List<object> { new { type = "text", text } };
        LogService.Write( $"[wecom-att] attachments={attachments?.Count ?? 0}" );
        // Without attachments the prompt is just the text part.
        if ( attachments == null || attachments.Count == 0 ) return parts;

        var dir = AttachmentsDir;
        try { Directory.CreateDirectory( dir ); } catch { }

        var hint = new StringBuilder();
        var imageDescriptions = new List<string>();
        foreach ( var att in attachments )
        {
            try
            {
                // Logs the size and the first bytes in hex to help diagnose mismatched mime types.
                LogService.Write( $"[wecom-att] mime={att.Mime} name={att.Name} b64len={(att.Base64 == null ? 0 : att.Base64.Length)} magic={MagicHex( att.Base64 )}" );
                if ( string.IsNullOrWhiteSpace( att.Base64 ) ) continue;
                // Invalid base64 throws and is caught per attachment, so the other attachments are
                // still processed.
                var bytes = Convert.FromBase64String( att.Base64 );
                var mime = string.IsNullOrWhiteSpace( att.Mime ) ? "application/octet-stream" : att.Mime;
                var name = string.IsNullOrWhiteSpace( att.Name ) ? "attachment" : att.Name;

                // Images are saved even when described, so an execution session can still open the
                // file.
                if ( mime.StartsWith( "image/", StringComparison.OrdinalIgnoreCase ) )
                {
                    string? desc = null;
                    if ( VisionProvider != null )
                    {
                        try { desc = await VisionProvider( att.Base64, mime ); }
                        catch { desc = null; }
                    }
                    LogService.Write( $"[wecom-att] image desc empty={string.IsNullOrWhiteSpace( desc )} descLen={(desc == null ? 0 : desc.Length)}" );
                    if ( !string.IsNullOrWhiteSpace( desc ) )
                        imageDescriptions.Add( "【图片 " + name + " 内容】" + desc );
                    else
                        imageDescriptions.Add( "【图片】用户发了一张图片（" + name + "），当前模型不支持看图或识别失败。" );
                    var imagePath = SaveAttachment( dir, name, bytes );
                    hint.AppendLine( $"[图片附件] 名称：{name}；本地路径：{imagePath}；类型：{mime}；大小：{bytes.Length} 字节" );
                    continue;
                }

                // Only text files up to 256 KiB (262144 bytes) are inlined; larger ones are saved
                // and listed.
                if ( mime.StartsWith( "text/", StringComparison.OrdinalIgnoreCase ) && bytes.Length <= 256 * 1024 )
                {
                    var content = TryDecodeText( bytes );
                    if ( content != null )
                    {
                        parts.Add( new { type = "text", text = "【文件 " + name + "】\n" + content } );
                        continue;
                    }
                }

                var path = SaveAttachment( dir, name, bytes );
                hint.AppendLine( $"[附件] 名称：{name}；本地路径：{path}；类型：{mime}；大小：{bytes.Length} 字节" );
            }
            catch ( Exception ex )
            {
                LogService.Error( "[wecom-att] handle failed: " + ex.Message );
            }
        }

        // Image descriptions are appended after all inlined file contents.
        foreach ( var d in imageDescriptions )
            parts.Add( new { type = "text", text = d } );

        // The closing instruction tells the agent to inspect saved files with tools instead of
        // guessing their content.
        if ( hint.Length > 0 )
        {
            hint.Append( "请自行判断上述文件的类型，并使用合适的工具（read / bash，必要时用 python 库如 pdfplumber / python-docx / openpyxl / python-pptx，或 ffmpeg）读取并分析其内容，不要臆测。" );
            parts.Add( new { type = "text", text = hint.ToString() } );
        }
        return parts;
    }

    /// <summary>
    /// Replaces invalid file-name characters in the stem and adds an 8-hex-digit random suffix, so
    /// repeated names such as "report.pdf" never overwrite each other.
    /// </summary>
    static string SaveAttachment( string dir, string name, byte[] bytes )
    {
        var stem = Path.GetFileNameWithoutExtension( name );
        var ext = Path.GetExtension( name );
        if ( string.IsNullOrWhiteSpace( stem ) ) stem = "attachment";
        foreach ( var c in Path.GetInvalidFileNameChars() )
            stem = stem.Replace( c, '_' );
        var path = Path.Combine( dir, stem + "_" + Guid.NewGuid().ToString( "N" )[..8] + ext );
        File.WriteAllBytes( path, bytes );
        return path;
    }

    /// <summary>
    /// Decodes the whole buffer as UTF-8; null signals a decoding exception.
    /// </summary>
    static string? TryDecodeText( byte[] bytes )
    {
        try { return Encoding.UTF8.GetString( bytes ); }
        catch { return null; }
    }

    /// <summary>
    /// Returns "-" for no data, "short" plus the length below 8 bytes, "err" for bad base64,
    /// otherwise the first 8 bytes as dash-separated hex.
    /// </summary>
    static string MagicHex( string? b64 )
    {
        try
        {
            if ( string.IsNullOrWhiteSpace( b64 ) ) return "-";
            var bytes = Convert.FromBase64String( b64 );
            if ( bytes.Length < 8 ) return "short" + bytes.Length;
            return BitConverter.ToString( bytes, 0, 8 );
        }
        catch { return "err"; }
    }

    /// <summary>
    /// Treats any exception whose message contains "404" or "Not Found" as a missing session, which
    /// triggers recreation.
    /// </summary>
    static bool LooksLikeSessionMissing( Exception ex )
    {
        var msg = ex.Message ?? "";
        return msg.IndexOf( "404", StringComparison.Ordinal ) >= 0
            || msg.IndexOf( "Not Found", StringComparison.OrdinalIgnoreCase ) >= 0;
    }

    /// <summary>
    /// Stores the entry first and notifies listeners with the stored message; both steps swallow
    /// errors.
    /// </summary>
    void RecordOverlay( string sessionId, string role, string text, string kind, long? tsOverride = null )
    {
        try
        {
            var msg = ConciergeOverlayStore.Add( sessionId, role, text, kind, tsOverride );
            try { OnOverlayMessage?.Invoke( sessionId, msg ); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Drops every in-memory link to the session, including execution sessions that reported to it
    /// as their topic, and its persisted execution bindings.
    /// </summary>
    public void ForgetSession( string sessionId )
    {
        if ( string.IsNullOrEmpty( sessionId ) ) return;
        lock ( _gate )
        {
            _chatBySession.Remove( sessionId );
            _inFlight.Remove( sessionId );
            _execTopic.Remove( sessionId );
            _execQueue.Remove( sessionId );
            _interrupted.Remove( sessionId );
            _doneNotified.Remove( sessionId );
            // Cancels any pending redirect aimed at this session, so IsCommBusy no longer treats
            // it as busy.
            foreach ( var chat in _pendingRedirect.Where( kv => kv.Value == sessionId ).Select( kv => kv.Key ).ToList() )
                _pendingRedirect.Remove( chat );
            foreach ( var exec in _execTopic.Where( kv => kv.Value == sessionId ).Select( kv => kv.Key ).ToList() )
                _execTopic.Remove( exec );
        }
        try { ConfigService.RemoveConciergeExecBindingsForExec( sessionId ); } catch { }
    }

    /// <summary>
    /// Rewrites the persona file in the control folder each time a new assistant session is created
    /// there.
    /// </summary>
    void WritePersona()
    {
        try
        {
            File.WriteAllText( Path.Combine( ConciergeDir, "AGENTS.md" ),
                "# 助理（Concierge）\n\n你是「助理」，负责与用户沟通（澄清/确认/回执/派发），通过企业微信对话。\n"
                + "- 只有寒暄、概念解释、一句能答完的简单确认才直接回答；其余一律调用 `dispatch` 工具派发到对应工作目录执行。\n"
                + "- `dispatch` 必须显式传 `workspace=<目标工作目录完整路径>`。\n"
                + "- 派发后回复用户一句简短说明；不要臆测文件内容，读不到就说读不到。\n"
                + "- 回复用中文、简洁。\n",
                Encoding.UTF8 );
        }
        catch { }
    }

    /// <summary>为该目录建立 SSE 长连接（每个目录一条连接，已连则复用）。</summary>
    async Task EnsureStreamForDirAsync(ServerManager server, string dir)
    {
        // One stream per trimmed folder, keyed case-insensitively. A connected stream returns at
        // once; a disconnected one is reconnected, not replaced, so its handler is attached only
        // once.
        var name = string.IsNullOrWhiteSpace(dir) ? "" : dir.Trim();
        EventStreamService? stream;
        lock (_gate)
        {
            if (_streamsByDir.TryGetValue(name, out var existing) && existing.IsConnected) return;
            if (!_streamsByDir.TryGetValue(name, out stream))
            {
                stream = new EventStreamService(server.HttpClient) { IdleTimeout = TimeSpan.FromSeconds(ConfigService.SseIdleSeconds) };
                stream.OnEvent += OnSseEvent;
                _streamsByDir[name] = stream;
            }
        }
        // An empty folder connects without a directory parameter; connection errors are swallowed.
        try { await stream.ConnectAsync(server.GetEventUrl(string.IsNullOrEmpty(name) ? null : name)); } catch { }
    }

    /// <summary>停止所有目录的事件流。</summary>
    public void StopStreams()
    {
        // Snapshots and clears under the lock, then stops the streams outside it, so event
        // handlers waiting on _gate cannot deadlock with the stop.
        List<EventStreamService> streams;
        lock (_gate)
        {
            streams = _streamsByDir.Values.ToList();
            _streamsByDir.Clear();
        }
        foreach (var s in streams)
        {
            try { s.OnEvent -= OnSseEvent; s.Stop(); s.Dispose(); } catch { }
        }
    }

    // === 全局事件分发 ===

    void OnSseEvent(object? sender, SseEventArgs e)
    {
        // The resume ledger sees every event, including those for sessions not linked to a chat.
        TrackResumeLedger(e);

        // 连接断开/重连：刷新所有进行中会话的活跃时间，避免误报「卡住」
        if ( e.EventType is "!disconnect" or "!reconnect" )
        {
            // A dropped or resumed connection refreshes every in-flight timer, since events may
            // have been missed and the sessions are not known to be stalled.
            TouchAllInFlight();
            return;
        }

        var sid = e.SessionId;
        if (string.IsNullOrEmpty(sid)) return;

        string? chatId;
        lock (_gate) { _chatBySession.TryGetValue(sid, out chatId); }
        // Events for sessions not mapped to a chat are ignored.
        if (chatId == null) return;

        // 事件流的任何进展就刷新该会话的活跃时间——长回合不会误报「卡住」
        TouchInFlight(sid);

        if (e.EventType == "session.idle" || e.EventType == "session.error")
        {
            // Fire and forget; OnSessionDoneAsync deduplicates the idle and error events that a
            // single abort raises.
            _ = OnSessionDoneAsync(sid, chatId, e.EventType == "session.error");
        }
        else if (e.EventType == "permission.asked" || e.EventType == "question.asked"
            || e.EventType == "permission_v2.asked" || e.EventType == "question_v2.asked")
        {
            // 授权请求 / 向用户提问
            _ = HandleAskAsync( sid, chatId, e );
        }
    }

    // 会话运行状态记录（用于重启后续接）
    static void TrackResumeLedger(SseEventArgs e)
    {
        // Message events mark the session as running and idle or error mark it done, so runs can
        // be resumed after a restart.
        try
        {
            var sid = e.SessionId;
            if (string.IsNullOrEmpty(sid)) return;
            switch (e.EventType)
            {
                case "message.part.updated":
                case "message.part.delta":
                case "message.updated":
                    SessionResumeStore.MarkRunning(sid, ConciergeDir, null, "concierge", null, null, false);
                    break;
                case "session.idle":
                case "session.error":
                    SessionResumeStore.MarkDone( sid );
                    break;
            }
        }
        catch { }
    }

    async Task HandleAskAsync( string sessionId, string chatId, SseEventArgs e )
    {
        // Asks from the event stream are rewritten through the assistant session and use the
        // recorded session directory.
        await HandleAskCoreAsync( sessionId, chatId, e.Data?["properties"], e.EventType, true, null );
    }

    /// <summary>外部（非本服务事件流）转来的授权/提问，直接发给用户。</summary>
    public async Task HandleExternalAskAsync( string sessionId, string dir, string chatId, JsonNode? props, string eventType )
    {
        // Asks without a session or chat are dropped; errors are logged rather than thrown to the
        // caller.
        if ( string.IsNullOrWhiteSpace( sessionId ) || string.IsNullOrWhiteSpace( chatId ) ) return;
        try
        {
            await HandleAskCoreAsync( sessionId, chatId, props, eventType, false, dir );
        }
        catch ( Exception ex )
        {
            LogService.Error( "[wecom] external ask failed: " + ex.Message );
        }
    }

    /// <summary>
    /// 授权/提问：授权先按安全策略与自动允许/白名单处理，其余记为待回复并通知用户
    /// （rewriteViaConcierge 时交给助理会话改写成面向用户的话）。
    /// </summary>
    async Task HandleAskCoreAsync( string sessionId, string chatId, JsonNode? props, string eventType, bool rewriteViaConcierge, string? dirOverride )
    {
        // Permissions go through policy, then auto-allow or whitelist, and are otherwise stored as
        // pending and shown; questions are always stored and shown.
        try
        {
            // An unknown session gives "", which sends replies without a directory query.
            var dir = string.IsNullOrWhiteSpace( dirOverride ) ? SessionDirOf( sessionId ) : dirOverride;

            if ( eventType.StartsWith( "permission", StringComparison.Ordinal ) )
            {
                var permissionId = props?["id"]?.GetValue<string>() ?? "";
                if ( string.IsNullOrEmpty( permissionId ) ) return;
                // The same permission id can arrive twice (for example a v1 and a v2 event); only
                // the first is handled.
                if ( HasPending( chatId, "permission", permissionId ) ) return;

                var type = props?["permission"]?.GetValue<string>() ?? "permission";
                var patterns = new List<string>();
                if ( props?["patterns"] is JsonArray pats )
                    foreach ( var p in pats ) { var x = p?.GetValue<string>(); if ( !string.IsNullOrEmpty( x ) ) patterns.Add( x ); }

                // Policy is checked before auto-allow, so a deny from policy cannot be overridden
                // by the whitelist.
                var decision = DecideAskByPolicy( type, patterns );
                if ( decision == "allow" )
                {
                    // A policy allow answers "always", so the same request is not asked again in
                    // that session.
                    try { await ReplyPermissionAsync( permissionId, "always", dir ); } catch { }
                    return;
                }
                if ( decision == "deny" )
                {
                    try { await ReplyPermissionAsync( permissionId, "reject", dir ); } catch { }
                    return;
                }
                // Auto-allow and the whitelist apply only when policy made no decision.
                if ( decision == null
                    && (ConfigService.AutoAllowPermission || ConfigService.IsPermissionWhitelisted( type, patterns )) )
                {
                    try { await ReplyPermissionAsync( permissionId, "always", dir ); } catch { }
                    return;
                }

                // At most eight patterns are shown to keep the message short.
                var shown = patterns.Count > 0 ? "\n" + string.Join( "\n", patterns.Take( 8 ) ) : "";
                var prompt = "🙋 需要授权：" + type + shown + "\n回复「允许」/「总是允许」/「拒绝」即可继续。";
                var ask = new PendingAsk
                {
                    Kind = "permission",
                    Id = permissionId,
                    Dir = dir,
                    SessionId = sessionId,
                    PermissionType = type,
                    Patterns = patterns,
                    PromptText = prompt,
                };
                // Stored before notifying, so a quick user reply can already match it.
                AddPending( chatId, ask );

                if ( rewriteViaConcierge )
                {
                    // When the asking session is itself the topic session, the instruction would
                    // go back to the session that is waiting; null sends the raw prompt instead.
                    var comm = CommSessionFor( chatId, sessionId );
                    var instruction = "[系统] 你派发出去的执行会话正在等待用户授权，原始提示如下：\n" + prompt
                        + "\n\n请改写成一句【面向用户】的自然语言回复：说明需要什么授权、以及用户可以回复「允许 / 总是允许 / 拒绝」。务必保留这三个可回复选项；不要直接粘贴原始 JSON；不要再次派发。";
                    await ReportViaConciergeAsync( chatId, comm == sessionId ? null : comm, instruction, prompt );
                    return;
                }
                await NotifyAsync( chatId, prompt );
                return;
            }

            // Questions without an id are ignored, as are duplicates per chat.
            var questionId = props?["id"]?.GetValue<string>() ?? "";
            if ( string.IsNullOrEmpty( questionId ) ) return;
            if ( HasPending( chatId, "question", questionId ) ) return;

            var pending = new PendingAsk { Kind = "question", Id = questionId, Dir = dir, SessionId = sessionId };
            var sb = new StringBuilder( "🙋 助理需要你确认：\n" );
            if ( props?["questions"] is JsonArray questionsList )
            {
                // Questions are numbered from 1 and options listed as "1.A / 2.B"; MatchOne
                // accepts these numbers in replies.
                int index = 0;
                foreach ( var item in questionsList )
                {
                    index++;
                    var question = new AskQuestion { Text = item?["question"]?.GetValue<string>() ?? "" };
                    question.Multiple = item?["multiple"]?.GetValue<bool>() ?? false;
                    sb.AppendLine( $"{index}. {question.Text}" );
                    if ( item?["options"] is JsonArray optionsList )
                        foreach ( var option in optionsList )
                        {
                            var label = option?["label"]?.GetValue<string>();
                            if ( !string.IsNullOrEmpty( label ) )
                                question.Options.Add( label );
                        }
                    if ( question.Options.Count > 0 )
                        sb.AppendLine( "   选项：" + string.Join( " / ", question.Options.Select( ( l, idx ) => $"{idx + 1}.{l}" ) ) );
                    pending.Questions.Add( question );
                }
            }
            // With several questions the user is asked to answer line by line with the question
            // number.
            if ( pending.Questions.Count > 1 )
                sb.AppendLine( "（多题：请按序号逐行回复，如「1. 你的回答」）" );
            var questionText = sb.ToString().TrimEnd();
            pending.PromptText = questionText;
            AddPending( chatId, pending );

            if ( rewriteViaConcierge )
            {
                var comm = CommSessionFor( chatId, sessionId );
                var instruction = "[系统] 你派发出去的执行会话向你提问，原始内容如下：\n" + questionText
                    + "\n\n请改写成面向用户的自然语言提问：保留原有的问题与可选项（含序号）与回复方式；不要直接粘贴原始 JSON；不要再次派发、不要替用户回答。";
                await ReportViaConciergeAsync( chatId, comm == sessionId ? null : comm, instruction, questionText );
                return;
            }
            await NotifyAsync( chatId, questionText );
        }
        catch { }
    }

    /// <summary>
    /// Returns false on a non-success status; transport exceptions propagate to the caller.
    /// </summary>
    async Task<bool> ReplyPermissionAsync(string permId, string reply, string? dir)
    {
        var client = _serverProvider()!;
        var info = new JsonObject { ["reply"] = reply }.ToJsonString();
        using var resp = await client.HttpClient.PostAsync($"/permission/{permId}/reply{DirQuery( dir )}", new StringContent(info, Encoding.UTF8, "application/json"));
        return resp.IsSuccessStatusCode;
    }

    /// <summary>
    /// Builds an escaped query, for example "D:\p" becomes "?directory=D%3A%5Cp"; empty gives "".
    /// </summary>
    static string DirQuery( string? dir )
        => string.IsNullOrEmpty( dir ) ? "" : $"?directory=" + Uri.EscapeDataString( dir );

    string SessionDirOf(string sessionId)
    {
        lock (_gate) return _sessionDirs.TryGetValue(sessionId, out var dir) ? dir : "";
    }

    // === 跨端提问 / 授权：用户在企微答复 → 回复原 agent ===

    /// <summary>用解释模型把用户的话解读成对某条授权/提问的答复，并回复给服务端。</summary>
    async Task<AskOutcome> ResolveAskAsync( string chatId, PendingAsk ask, string text )
    {
        // The interpreter turns free text into an intent; without one, every reply is treated as
        // not understood.
        string? decisionJson = null;
        try
        {
            if ( AskInterpreterProvider != null )
                decisionJson = await AskInterpreterProvider( BuildAskJson( ask ), text ?? "" );
        }
        catch { }

        // A null decision covers a missing interpreter, unparsable JSON or an unknown intent, and
        // repeats the original prompt.
        var decision = ParseDecision( decisionJson, ask );
        if ( decision == null )
        {
            var reask = string.IsNullOrEmpty( ask.PromptText )
                ? "🙋 没太理解你的回复，请再说一次。"
                : ask.PromptText + "\n（没太理解，请按上面的方式再回复一次）";
            try { await NotifyAsync( chatId, reask ); } catch { }
            return AskOutcome.Reask;
        }
        // A new message leaves this ask pending and lets the caller try the next ask.
        if ( decision.Intent == "new_message" ) return AskOutcome.NewMessage;

        try
        {
            if ( ask.Kind == "permission" )
            {
                // ParseDecision only returns once, always or reject for permissions, so "once" is
                // just a fallback.
                var reply = decision.PermissionReply ?? "once";
                // A refused reply means the ask is stale: it is removed, reported as cancelled and
                // the user is told the reply was ignored.
                if ( !await ReplyPermissionAsync( ask.Id, reply, ask.Dir ) )
                {
                    RemovePending( chatId, ask );
                    RaiseAskResolved( ask, "cancel", "", AskStaleDoneText );
                    await NotifyAsync( chatId, AskStaleHint );
                    return AskOutcome.Answered;
                }
                RaiseAskResolved( ask, reply, "",
                    reply == "reject" ? "已在企微端拒绝" : reply == "always" ? "已在企微端始终允许" : "已在企微端允许一次" );
                await NotifyAsync( chatId, reply == "reject" ? "已拒绝。" : reply == "always" ? "已总是允许，继续执行。" : "已允许，继续执行。" );
                return AskOutcome.Answered;
            }

            var server = _serverProvider()!;
            // Rejecting a question posts to the reject endpoint; any failure is handled as a stale
            // ask.
            if ( decision.Reject )
            {
                bool rejected = false;
                try
                {
                    using var resp = await server.HttpClient.PostAsync( $"/question/{ask.Id}/reject{DirQuery( ask.Dir )}", null );
                    rejected = resp.IsSuccessStatusCode;
                }
                catch { }
                if ( !rejected )
                {
                    RemovePending( chatId, ask );
                    RaiseAskResolved( ask, "cancel", "", AskStaleDoneText );
                    await NotifyAsync( chatId, AskStaleHint );
                    return AskOutcome.Answered;
                }
                RaiseAskResolved( ask, "cancel", "", "已在企微端拒绝该提问" );
                await NotifyAsync( chatId, "已拒绝该提问。" );
                return AskOutcome.Answered;
            }

            var answersArr = new JsonArray();
            var flat = new List<string>();
            var answers = decision.Answers ?? new List<List<string>>();
            // At least one answer slot is sent even when the ask carried no parsed questions.
            int count = Math.Max( 1, ask.Questions.Count );
            for ( int q = 0; q < count; q++ )
            {
                var question = q < ask.Questions.Count ? ask.Questions[q] : null;
                var picked = new List<string>();
                // Each raw answer is mapped to option labels, or kept as trimmed text. With
                // options "Yes" and "No", an answer "1" is sent as "Yes".
                if ( q < answers.Count )
                {
                    foreach ( var raw in answers[q] )
                    {
                        var matched = MatchOptions( question, raw );
                        if ( matched.Count > 0 ) picked.AddRange( matched );
                        else if ( !string.IsNullOrWhiteSpace( raw ) ) picked.Add( raw.Trim() );
                    }
                }
                // A question without any answer gets an empty string, so the array keeps one entry
                // per question.
                if ( picked.Count == 0 ) picked.Add( "" );
                var arr = new JsonArray();
                foreach ( var x in picked )
                {
                    arr.Add( JsonValue.Create( x ) );
                    if ( !string.IsNullOrWhiteSpace( x ) ) flat.Add( x );
                }
                answersArr.Add( arr );
            }

            var body = new JsonObject { ["answers"] = answersArr }.ToJsonString();
            using ( var resp = await server.HttpClient.PostAsync( $"/question/{ask.Id}/reply{DirQuery( ask.Dir )}",
                new StringContent( body, Encoding.UTF8, "application/json" ) ) )
            {
                // A non-success status is treated as stale, the same as for permissions.
                if ( !resp.IsSuccessStatusCode )
                {
                    RemovePending( chatId, ask );
                    RaiseAskResolved( ask, "cancel", "", AskStaleDoneText );
                    await NotifyAsync( chatId, AskStaleHint );
                    return AskOutcome.Answered;
                }
                // The answers JSON goes to listeners; the done text lists the non-empty answers
                // joined with "、".
                RaiseAskResolved( ask, "ok", answersArr.ToJsonString(),
                    flat.Count > 0 ? "已在企微端回答：" + string.Join( "、", flat ) : "已在企微端回答" );
                await NotifyAsync( chatId, "已记录你的回答，继续执行。" );
                return AskOutcome.Answered;
            }
        }
        catch { return AskOutcome.Reask; }
    }

    /// <summary>后进先答：逐条尝试把消息当作答复；都不是答复时清空待回复并提示已搁置。</summary>
    async Task<PendingOutcome> TryResolvePendingsAsync( string chatId, string text )
    {
        // Works on a snapshot, so asks added while the interpreter runs are not tried for this
        // message.
        var pendings = PendingsOf( chatId );
        if ( pendings.Count == 0 ) return PendingOutcome.None;

        // Newest ask first: the last stored ask is the most likely one the user is answering.
        foreach ( var pa in Enumerable.Reverse( pendings ) )
        {
            var outcome = await ResolveAskAsync( chatId, pa, text );
            if ( outcome == AskOutcome.Answered )
            {
                RemovePending( chatId, pa );
                return PendingOutcome.Answered;
            }
            // A not-understood reply stops at the first ask it was tried on; older asks are not
            // tried.
            if ( outcome == AskOutcome.Reask ) return PendingOutcome.Reask;
        }

        // Every ask judged the message a new one, so all of them are dropped and the message is
        // routed normally.
        lock ( _gate ) _pendingAskByChat.Remove( chatId );
        try { await NotifyAsync( chatId, AskDroppedHint ); } catch { }
        return PendingOutcome.None;
    }

    /// <summary>
    /// Static hook that sees every outgoing message before it is sent through SignalR.
    /// </summary>
    internal static Action<string, string>? NotifyObserver { get; set; }

    /// <summary>
    /// Internal hooks that expose private state and steps directly, without the event stream or the
    /// chat lock.
    /// </summary>
    internal int TestPendingCount( string chatId )
    {
        lock ( _gate ) return _pendingAskByChat.TryGetValue( chatId, out var list ) ? list.Count : 0;
    }

    internal Task<PendingOutcome> TestResolveAsync( string chatId, string text ) => TryResolvePendingsAsync( chatId, text );

    internal Task TestOnSessionDoneAsync( string sessionId, string chatId, bool error ) => OnSessionDoneAsync( sessionId, chatId, error );

    internal ConciergeModel? TestCurrentModel() => ModelProvider?.Invoke();

    internal Task<ConciergeTurnOutcome> TestTurnOutcomeAsync( string sessionId ) => GetTurnOutcomeAsync( sessionId );

    internal Task<string> TestSendPromptAsync( string sessionId, string scope, object[] parts )
        => SendPromptWithRecoveryAsync( _serverProvider()!, sessionId, scope, parts );

    internal void TestSetActiveTurn( string? chatId, string? project, string? topicSession )
    {
        lock ( _gate )
        {
            _activeTurnChat = chatId ?? "";
            _activeTurnProject = project ?? "";
            _activeTurnTopicSession = topicSession ?? "";
        }
    }

    internal Task<string> TestDispatchAsync( JsonObject? args ) => DispatchAsync( args );

    internal int TestExecQueueCount( string sessionId )
    {
        lock ( _gate ) return _execQueue.TryGetValue( sessionId, out var q ) ? q.Count : 0;
    }

    /// <summary>
    /// Serializes the ask for the interpreter; a permission becomes kind, permissionType and
    /// patterns, a question list becomes question, multiple and options per item.
    /// </summary>
    static string BuildAskJson( PendingAsk ask )
    {
        var obj = new JsonObject { ["kind"] = ask.Kind };
        if ( ask.Kind == "permission" )
        {
            obj["permissionType"] = ask.PermissionType;
            var pats = new JsonArray();
            foreach ( var p in ask.Patterns ) pats.Add( p );
            obj["patterns"] = pats;
        }
        else
        {
            var questions = new JsonArray();
            foreach ( var q in ask.Questions )
            {
                var qo = new JsonObject { ["question"] = q.Text, ["multiple"] = q.Multiple };
                var opts = new JsonArray();
                foreach ( var o in q.Options ) opts.Add( o );
                qo["options"] = opts;
                questions.Add( qo );
            }
            obj["questions"] = questions;
        }
        return obj.ToJsonString();
    }

    /// <summary>
    /// Reads the JSON between the first "{" and the last "}", so surrounding prose is tolerated.
    /// Intent must be new_message or answer; anything else returns null.
    /// </summary>
    static AskDecision? ParseDecision( string? json, PendingAsk ask )
    {
        if ( string.IsNullOrWhiteSpace( json ) ) return null;
        try
        {
            var s = json.Trim();
            int start = s.IndexOf( '{' );
            int end = s.LastIndexOf( '}' );
            if ( start < 0 || end <= start ) return null;
            if ( JsonNode.Parse( s.Substring( start, end - start + 1 ) ) is not JsonObject obj ) return null;

            var intent = obj["intent"]?.GetValue<string>()?.Trim().ToLowerInvariant() ?? "";
            if ( intent == "new_message" ) return new AskDecision( "new_message", null, null, false );
            if ( intent != "answer" ) return null;

            if ( ask.Kind == "permission" )
            {
                var reply = obj["reply"]?.GetValue<string>()?.Trim().ToLowerInvariant() ?? "";
                // Any permission reply other than once, always or reject is treated as not
                // understood.
                if ( reply != "once" && reply != "always" && reply != "reject" ) return null;
                return new AskDecision( "answer", reply, null, false );
            }

            bool reject = false;
            // A reject field of the wrong type is ignored rather than failing the parse.
            try { reject = obj["reject"]?.GetValue<bool>() ?? false; } catch { }
            if ( reject ) return new AskDecision( "answer", null, null, true );

            var answers = new List<List<string>>();
            if ( obj["answers"] is JsonArray arr )
            {
                foreach ( var p in arr )
                {
                    var one = new List<string>();
                    // Each answer may be an array or a single string; empty strings are dropped
                    // but the slot is kept, so positions still line up with questions.
                    if ( p is JsonArray inner )
                    {
                        foreach ( var v in inner )
                        {
                            var t = v?.GetValue<string>();
                            if ( !string.IsNullOrEmpty( t ) ) one.Add( t );
                        }
                    }
                    else
                    {
                        var single = p?.GetValue<string>();
                        if ( !string.IsNullOrEmpty( single ) ) one.Add( single );
                    }
                    answers.Add( one );
                }
            }
            // An answer intent with no answers is treated as not understood.
            if ( answers.Count == 0 ) return null;
            return new AskDecision( "answer", null, answers, false );
        }
        catch { return null; }
    }

    /// <summary>
    /// For multiple-choice questions the text is split on common separators. With options A, B and
    /// C, "1、3" yields A and C; if no piece matches, the whole text is matched as one answer.
    /// </summary>
    static List<string> MatchOptions( AskQuestion? q, string raw )
    {
        var result = new List<string>();
        if ( q == null || q.Options.Count == 0 || string.IsNullOrWhiteSpace( raw ) ) return result;
        if ( q.Multiple )
        {
            foreach ( var piece in raw.Split( new[] { ',', '，', '、', ' ', ';', '；', '/', '|' }, StringSplitOptions.RemoveEmptyEntries ) )
            {
                var m = MatchOne( q.Options, piece.Trim() );
                if ( !string.IsNullOrEmpty( m ) ) result.Add( m );
            }
            if ( result.Count > 0 ) return result;
        }
        var single = MatchOne( q.Options, raw.Trim() );
        if ( !string.IsNullOrEmpty( single ) ) result.Add( single );
        return result;
    }

    /// <summary>
    /// Exact label first, so an option literally named "2" wins over index 2; then a 1-based
    /// number; then case-insensitive containment either way.
    /// </summary>
    static string? MatchOne( List<string> options, string text )
    {
        if ( string.IsNullOrWhiteSpace( text ) ) return null;
        var exact = options.FirstOrDefault( o => string.Equals( o, text, StringComparison.OrdinalIgnoreCase ) );
        if ( !string.IsNullOrEmpty( exact ) ) return exact;
        if ( int.TryParse( text, out var n ) && n >= 1 && n <= options.Count ) return options[n - 1];
        return options.FirstOrDefault( o => text.Contains( o, StringComparison.OrdinalIgnoreCase ) || o.Contains( text, StringComparison.OrdinalIgnoreCase ) );
    }

    /// <summary>
    /// 会话一轮结束：执行会话的结果交给其话题会话改写后发给用户，并继续该执行会话的排队任务；
    /// 助理会话的回答直接发给用户。
    /// </summary>
    async Task OnSessionDoneAsync( string sessionId, string chatId, bool error )
    {
        // Handles the end of a turn: execution results are rewritten by their topic session,
        // assistant answers go straight to the user, and queued dispatches continue.
        try
        {
            lock ( _gate )
            {
                // Only the first idle or error per turn passes; MarkInFlight clears the flag for
                // the next turn.
                if ( !_doneNotified.Add( sessionId ) ) return;
                // An aborted session's events are swallowed once; the done flag was already set
                // above, so its second event is ignored as well.
                if ( _interrupted.Remove( sessionId ) ) return;
            }
            // The turn no longer counts for the stall watchdog.
            ClearInFlight( sessionId );

            lock ( _gate )
            {
                // Asks of a finished session can no longer be answered, so they are removed from
                // every chat.
                foreach ( var key in _pendingAskByChat.Keys.ToList() )
                {
                    var list = _pendingAskByChat[key];
                    list.RemoveAll( p => p.SessionId == sessionId );
                    if ( list.Count == 0 ) _pendingAskByChat.Remove( key );
                }
            }

            string? topicSession;
            // Only execution sessions have a topic link; assistant sessions take the direct path
            // below.
            lock ( _gate ) _execTopic.TryGetValue( sessionId, out topicSession );

            var outcome = await GetTurnOutcomeAsync( sessionId );
            var text = outcome.Text?.Trim() ?? "";
            // No text means failure: the user gets the error notice, and an execution session
            // still moves on to its queue.
            if ( string.IsNullOrEmpty( text ) )
            {
                var notice = BuildTurnFailureNotice( outcome.ErrorText, error );
                if ( !string.IsNullOrEmpty( topicSession ) )
                {
                    RecordOverlay( topicSession, "assistant", notice, "exec" );
                    await NotifyAsync( chatId, notice );
                    await DrainExecQueueAsync( sessionId );
                    return;
                }
                await NotifyAsync( chatId, notice );
                return;
            }

            if ( !string.IsNullOrEmpty( topicSession ) )
            {
                RecordOverlay( topicSession, "assistant", text, "exec" );
                // The raw result, cut to 1500 characters, becomes the scope summary used for later
                // cold starts.
                try { ConfigService.SetConciergeScopeSummaryForSession( topicSession, Truncate( text, 1500 ) ); } catch { }
                var instruction = "[系统] 你之前派发给执行会话的任务已经结束。下面是它的原始输出（面向机器，可能含 JSON / 代码 / 日志，仅供你理解）：\n---\n"
                    + text
                    + "\n---\n\n请把它改写成一条【面向用户】的自然语言回复，直接发给用户。要求：\n1) 用自然语言概括结论与关键数据，**不要直接粘贴原始 JSON / 代码 / 日志 / 文件内容**；\n2) 简洁（一般 1~3 句）、友好；\n3) 不要再次派发、不要调用 dispatch、不要出现“系统 / 整理 / 原始结果”等字样；\n4) 若结果为空或执行失败，如实用自然语言说明。";
                // The rewrite runs as a new turn in the topic session, whose idle then takes the
                // direct path and sends the rewritten text.
                await ReportViaConciergeAsync( chatId, topicSession, instruction, text );
                // Only after reporting is the next queued job for this execution session started.
                await DrainExecQueueAsync( sessionId );
                return;
            }

            try
            {
                // The assistant session's recent conversation becomes the scope summary for later
                // cold starts.
                var summary = await BuildSummaryAsync( sessionId );
                if ( !string.IsNullOrWhiteSpace( summary ) )
                    ConfigService.SetConciergeScopeSummaryForSession( sessionId, summary );
            }
            catch { }
            await NotifyAsync( chatId, text );
        }
        catch { }
    }

    /// <summary>
    /// The observer always sees the message; it is sent only when SignalR exists, cut to 3500 UTF-8
    /// bytes.
    /// </summary>
    async Task NotifyAsync( string chatId, string text )
    {
        try { NotifyObserver?.Invoke( chatId, text ); } catch { }
        var signalR = _signalRProvider();
        if ( signalR != null )
            await signalR.SendWecomReplyAsync( chatId, TruncateBytes( text, 3500 ) );
    }

    /// <summary>该聊天用于和用户沟通的话题会话：执行会话的所属话题，否则当前回合的话题会话。</summary>
    string? CommSessionFor( string chatId, string sourceSessionId )
    {
        // An execution session reports to its own topic; otherwise the current turn's topic is
        // used, but only if that turn belongs to this chat.
        lock ( _gate )
        {
            if ( !string.IsNullOrEmpty( sourceSessionId ) && _execTopic.TryGetValue( sourceSessionId, out var topic ) && !string.IsNullOrEmpty( topic ) )
                return topic;
            if ( string.Equals( _activeTurnChat, chatId, StringComparison.Ordinal ) && !string.IsNullOrEmpty( _activeTurnTopicSession ) )
                return _activeTurnTopicSession;
        }
        return null;
    }

    /// <summary>把指令发给话题会话，由助理改写后回复用户；无话题会话或失败时直接发 fallbackText。</summary>
    async Task ReportViaConciergeAsync( string chatId, string? commSessionId, string instruction, string fallbackText )
    {
        // Without a topic session, or when sending fails, the raw fallback text goes straight to
        // the user.
        if ( string.IsNullOrWhiteSpace( chatId ) ) return;
        if ( string.IsNullOrWhiteSpace( commSessionId ) )
        {
            await NotifyAsync( chatId, fallbackText );
            return;
        }
        try
        {
            var server = _serverProvider()!;
            if ( !server.IsRunning ) await server.StartAsync();
            await EnsureStreamForDirAsync( server, ConciergeDir );
            // Maps the session to the control folder and the chat before sending, so its events
            // reach this chat.
            SetDir( commSessionId, ConciergeDir );
            lock ( _gate ) _chatBySession[commSessionId] = chatId;
            var parts = new object[] { new { type = "text", text = instruction } };
            var usedSid = await SendPromptWithRecoveryAsync( server, commSessionId, ConciergeDir, parts );
            lock ( _gate ) _chatBySession[usedSid] = chatId;
            // Marks the rewrite turn in flight, so its idle is reported and it is watched for
            // stalls.
            MarkInFlight( usedSid, chatId );
        }
        catch ( Exception ex )
        {
            LogService.Error( "[wecom] report to concierge failed: " + ex.Message );
            await NotifyAsync( chatId, fallbackText );
        }
    }

    /// <summary>
    /// Binary search for the longest prefix within the byte limit. For 2000 three-byte characters
    /// and a 3500-byte limit, the prefix is 1166 characters (3498 bytes) followed by the ellipsis.
    /// </summary>
    static string TruncateBytes( string s, int maxBytes )
    {
        if ( string.IsNullOrEmpty( s ) ) return s;
        var enc = Encoding.UTF8;
        if ( enc.GetByteCount( s ) <= maxBytes ) return s;
        int lo = 0, hi = s.Length;
        while ( lo < hi )
        {
            int mid = (lo + hi + 1) / 2;
            if ( enc.GetByteCount( s.Substring( 0, mid ) ) <= maxBytes ) lo = mid;
            else hi = mid - 1;
        }
        return s.Substring( 0, lo ) + "…";
    }

    /// <summary>
    /// Returns a copy, so callers can iterate while the stored list changes.
    /// </summary>
    List<PendingAsk> PendingsOf( string chatId )
    {
        lock ( _gate )
            return _pendingAskByChat.TryGetValue( chatId, out var list ) ? list.ToList() : new List<PendingAsk>();
    }

    /// <summary>
    /// Appends, so the newest ask is last and is tried first.
    /// </summary>
    void AddPending( string chatId, PendingAsk ask )
    {
        lock ( _gate )
        {
            if ( !_pendingAskByChat.TryGetValue( chatId, out var list ) )
            {
                list = new List<PendingAsk>();
                _pendingAskByChat[chatId] = list;
            }
            list.Add( ask );
        }
    }

    void RemovePending( string chatId, PendingAsk ask )
    {
        lock ( _gate )
        {
            if ( _pendingAskByChat.TryGetValue( chatId, out var list ) )
            {
                list.Remove( ask );
                if ( list.Count == 0 ) _pendingAskByChat.Remove( chatId );
            }
        }
    }

    /// <summary>
    /// Matches on kind and id, so a permission and a question with the same id do not collide.
    /// </summary>
    bool HasPending( string chatId, string kind, string opencodeId )
    {
        lock ( _gate )
            return _pendingAskByChat.TryGetValue( chatId, out var list )
                && list.Any( p => p.Kind == kind && string.Equals( p.Id, opencodeId, StringComparison.Ordinal ) );
    }

    /// <summary>授权/提问已在 PC 端处理：清掉企微端的待回复，并告知相关聊天。</summary>
    public void ClearAskByOpencodeId( string opencodeId, string? pcAnswer = null )
    {
        // Removes the ask from every chat. Chats are notified only when the answer given on the PC
        // is supplied, each on its own thread-pool task.
        if ( string.IsNullOrWhiteSpace( opencodeId ) ) return;
        var affected = new List<string>();
        lock ( _gate )
        {
            foreach ( var key in _pendingAskByChat.Keys.ToList() )
            {
                var list = _pendingAskByChat[key];
                if ( list.RemoveAll( p => string.Equals( p.Id, opencodeId, StringComparison.Ordinal ) ) > 0 )
                    affected.Add( key );
                if ( list.Count == 0 ) _pendingAskByChat.Remove( key );
            }
        }
        if ( string.IsNullOrWhiteSpace( pcAnswer ) ) return;
        var msg = BuildPcAnsweredHint( pcAnswer );
        foreach ( var chat in affected )
        {
            var cid = chat;
            _ = Task.Run( async () =>
            {
                try { await NotifyAsync( cid, msg ); } catch { }
            } );
        }
    }

    internal static string BuildPcAnsweredHint( string pcAnswer )
        => "💻 这条授权/提问已在 PC 端处理（" + pcAnswer + "），企微端已关闭，你可以直接发新消息。";

    /// <summary>
    /// Starts or restarts tracking, clears the done flag and resets Reported, so each turn can be
    /// reported and warned about once.
    /// </summary>
    void MarkInFlight( string sessionId, string chatId )
    {
        if ( string.IsNullOrEmpty( sessionId ) || string.IsNullOrEmpty( chatId ) ) return;
        lock ( _gate )
        {
            _doneNotified.Remove( sessionId );
            _inFlight[sessionId] = new InFlight { ChatId = chatId, LastActivityUtc = DateTime.UtcNow, Reported = false };
        }
    }

    void TouchInFlight( string sessionId )
    {
        lock ( _gate )
        {
            // Only tracked sessions are touched; untracked events change nothing.
            if ( _inFlight.TryGetValue( sessionId, out var f ) ) f.LastActivityUtc = DateTime.UtcNow;
        }
    }

    void TouchAllInFlight()
    {
        lock ( _gate )
        {
            var now = DateTime.UtcNow;
            foreach ( var f in _inFlight.Values ) f.LastActivityUtc = now;
        }
    }

    /// <summary>
    /// Called when a turn ends or is interrupted, so the watchdog stops watching it.
    /// </summary>
    void ClearInFlight( string sessionId )
    {
        lock ( _gate ) _inFlight.Remove( sessionId );
    }

    /// <summary>该聊天进行中的会话：(话题会话, 执行会话)。</summary>
    (List<string>, List<string>) ActiveTreeOf( string chatId )
    {
        // Sessions flagged as execution sessions go in the second list; all others count as
        // assistant sessions.
        lock ( _gate )
        {
            var comm = new List<string>();
            var exec = new List<string>();
            foreach ( var kv in _inFlight )
            {
                if ( !string.Equals( kv.Value.ChatId, chatId, StringComparison.Ordinal ) ) continue;
                if ( _executionSessions.Contains( kv.Key ) ) exec.Add( kv.Key );
                else comm.Add( kv.Key );
            }
            return (comm, exec);
        }
    }

    /// <summary>
    /// Execution sessions never count as busy here. A pending redirect does, so a message arriving
    /// during the debounce window replaces the queued one instead of starting a turn.
    /// </summary>
    bool IsCommBusy( string chatId, string sessionId )
    {
        if ( string.IsNullOrEmpty( sessionId ) ) return false;
        lock ( _gate )
        {
            if ( _executionSessions.Contains( sessionId ) ) return false;
            if ( _inFlight.ContainsKey( sessionId ) ) return true;
            return _pendingRedirect.TryGetValue( chatId, out var redirect ) && string.Equals( redirect, sessionId, StringComparison.Ordinal );
        }
    }

    /// <summary>打断正在进行的话题会话，只保留最新一条消息，去抖后重投。</summary>
    async Task InterruptAsync( string chatId, string targetSid, string text, IReadOnlyList<NotifyAttachment>? atts )
    {
        // Flags the session before aborting, so the idle or error caused by the abort is swallowed
        // and not reported.
        if ( string.IsNullOrEmpty( targetSid ) ) return;
        lock ( _gate ) _interrupted.Add( targetSid );
        ClearInFlight( targetSid );
        try
        {
            (await _serverProvider()!.HttpClient.PostAsync( "/session/" + targetSid + "/abort", null )).Dispose();
        }
        catch { }

        // The redirect keeps the session busy until the redelivery finishes, and the aborted
        // session's asks are removed with it.
        lock ( _gate )
        {
            _pendingRedirect[chatId] = targetSid;
            if ( _pendingAskByChat.TryGetValue( chatId, out var asks ) )
            {
                asks.RemoveAll( p => p.SessionId == targetSid );
                if ( asks.Count == 0 ) _pendingAskByChat.Remove( chatId );
            }
        }

        lock ( _gate )
        {
            // The queue is cleared before adding, so only the latest message survives a burst.
            if ( !_interruptQueue.TryGetValue( chatId, out var q ) )
                _interruptQueue[chatId] = q = new Queue<InterruptItem>();
            else
                q.Clear();
            q.Enqueue( new InterruptItem { Text = text, Atts = atts, SessionId = targetSid } );
        }

        LogService.Write( $"[wecom] 打断会话 sid={targetSid} chat={chatId}（同会话连发，只保留最新一条）" );
        // Waits 500 ms, so quick follow-up messages collapse into one redelivery.
        ScheduleInterruptDrain( chatId, 500 );
    }

    /// <summary>
    /// Cancels the previous timer for the chat. Messages at 0, 200 and 400 ms leave only the last
    /// timer, which fires at 900 ms with the newest text.
    /// </summary>
    void ScheduleInterruptDrain( string chatId, int delayMs = 500 )
    {
        CancellationTokenSource cts;
        lock ( _gate )
        {
            if ( _interruptDrain.TryGetValue( chatId, out var prev ) ) prev.Cancel();
            cts = new CancellationTokenSource();
            _interruptDrain[chatId] = cts;
        }

        _ = Task.Run( async () =>
        {
            try { await Task.Delay( delayMs, cts.Token ); }
            catch ( OperationCanceledException ) { return; }
            // Also covers a cancellation that lands just after the delay completes.
            if ( cts.IsCancellationRequested ) return;

            InterruptItem? item = null;
            lock ( _gate )
            {
                if ( _interruptQueue.TryGetValue( chatId, out var q ) && q.Count > 0 )
                {
                    item = q.Dequeue();
                    if ( q.Count == 0 ) _interruptQueue.Remove( chatId );
                }
            }
            if ( item == null ) return;

            try
            {
                LogService.Write( $"[wecom] 打断重投 chat={chatId} 旧会话={item.SessionId}" );
                // Redelivers with forceNewSession and isRedelivery, so the message starts a new
                // session with a summary of the aborted one and is not interrupted again.
                await HandleMobileMessageAsync( chatId, item.Text, item.Atts, true, true );
                LogService.Write( $"[wecom] 打断重投完成 chat={chatId}" );
            }
            catch ( Exception ex )
            {
                LogService.Error( "[wecom] interrupt drain failed: " + ex.Message );
            }
            finally
            {
                lock ( _gate )
                {
                    // Clears the redirect only if this run is still the latest for the chat and
                    // the redirect still points at the same session.
                    if ( _interruptDrain.TryGetValue( chatId, out var current ) && ReferenceEquals( current, cts )
                        && _pendingRedirect.TryGetValue( chatId, out var redirect )
                        && string.Equals( redirect, item.SessionId, StringComparison.Ordinal ) )
                        _pendingRedirect.Remove( chatId );
                }
            }
        } );
    }

    /// <summary>看门狗：超过 StallAfter 无进展的会话提示一次用户（等待用户回复授权/提问的不算）。</summary>
    void CheckStalled()
    {
        // Notices are collected under the lock and sent outside it.
        var notices = new List<(string ChatId, string Text)>();
        lock ( _gate )
        {
            var now = DateTime.UtcNow;
            foreach ( var kv in _inFlight )
            {
                var f = kv.Value;
                // Already-reported turns and those active within 15 minutes are skipped.
                if ( f.Reported || now - f.LastActivityUtc <= StallAfter ) continue;
                // A session waiting on the user's ask is not stalled; its timer is reset instead.
                if ( _pendingAskByChat.TryGetValue( f.ChatId, out var asks )
                    && asks.Any( a => string.Equals( a.SessionId, kv.Key, StringComparison.Ordinal ) ) )
                {
                    f.LastActivityUtc = now;
                }
                else
                {
                    // Reported keeps the warning to one per turn.
                    f.Reported = true;
                    notices.Add( (f.ChatId, "⏳ 这个任务似乎卡住了（超过 15 分钟没有任何进展）。你可以回复「停止」中止它，或稍后重试。") );
                }
            }
        }
        foreach ( var (chat, text) in notices )
            _ = NotifyAsync( chat, text );
    }

    /// <summary>
    /// Tries up to six times, 300 ms apart, and returns the latest user message creation time, or 0
    /// when none is found or on error.
    /// </summary>
    async Task<long> GetLastUserMessageCreatedMsAsync( string sessionId )
    {
        try
        {
            var server = _serverProvider()!;
            for ( int attempt = 0; attempt < 6; attempt++ )
            {
                using var resp = await server.HttpClient.GetAsync( "/session/" + sessionId + "/message" );
                if ( resp.IsSuccessStatusCode )
                {
                    var messages = JsonNode.Parse( await resp.Content.ReadAsStringAsync() )?.AsArray() ?? new JsonArray();
                    long latest = 0;
                    foreach ( var m in messages )
                    {
                        if ( m?["info"]?["role"]?.GetValue<string>() != "user" ) continue;
                        var created = m?["info"]?["time"]?["created"]?.GetValue<long>() ?? 0;
                        if ( created > latest ) latest = created;
                    }
                    if ( latest > 0 ) return latest;
                }
                await Task.Delay( 300 );
            }
        }
        catch { }
        return 0;
    }

    /// <summary>取最后一条用户消息之后的助理文本与错误。</summary>
    async Task<ConciergeTurnOutcome> GetTurnOutcomeAsync( string sessionId )
    {
        // Collects the text of every assistant message after the last user message; any failure
        // gives an outcome with neither text nor error.
        try
        {
            using var resp = await _serverProvider()!.HttpClient.GetAsync( "/session/" + sessionId + "/message" );
            if ( !resp.IsSuccessStatusCode ) return new ConciergeTurnOutcome( null, null );
            var messages = JsonNode.Parse( await resp.Content.ReadAsStringAsync() )?.AsArray();
            if ( messages == null ) return new ConciergeTurnOutcome( null, null );

            var list = messages.ToList();
            // With no user message the index is -1, so every message is scanned.
            int lastUser = list.FindLastIndex( m => m?["info"]?["role"]?.GetValue<string>() == "user" );
            string? errorText = null;
            var sb = new StringBuilder();
            for ( int i = lastUser + 1; i < list.Count; i++ )
            {
                var msg = list[i];
                var info = msg?["info"];
                if ( info?["role"]?.GetValue<string>() != "assistant" ) continue;
                foreach ( var part in msg?["parts"]?.AsArray() ?? new JsonArray() )
                {
                    if ( part?["type"]?.GetValue<string>() == "text" )
                        sb.Append( part?["text"]?.GetValue<string>() ?? "" );
                }
                var err = ExtractErrorText( info?["error"] );
                // The last non-empty error seen wins.
                if ( !string.IsNullOrWhiteSpace( err ) ) errorText = err;
            }
            return new ConciergeTurnOutcome( sb.Length > 0 ? sb.ToString() : null, errorText );
        }
        catch { return new ConciergeTurnOutcome( null, null ); }
    }

    /// <summary>
    /// Looks for the message in data.message, then message, then the error message inside
    /// data.responseBody, and finally the error name.
    /// </summary>
    private static string? ExtractErrorText( JsonNode? error )
    {
        if ( error == null ) return null;
        try
        {
            string? m = error["data"]?["message"]?.GetValue<string>() ?? error["message"]?.GetValue<string>();
            // OpenAICompatible 错误常把真正原因放在 data.responseBody.error.message
            if ( string.IsNullOrWhiteSpace( m ) )
            {
                var rb = error["data"]?["responseBody"]?.GetValue<string>();
                if ( !string.IsNullOrWhiteSpace( rb ) )
                {
                    try { m = JsonNode.Parse( rb )?["error"]?["message"]?.GetValue<string>(); } catch { }
                }
            }
            if ( string.IsNullOrWhiteSpace( m ) )
                m = error["data"]?["name"]?.GetValue<string>() ?? error["name"]?.GetValue<string>();
            return string.IsNullOrWhiteSpace( m ) ? null : m.Trim();
        }
        catch { return null; }
    }

    /// <summary>本轮没有产出文本时给用户的提示。</summary>
    static string BuildTurnFailureNotice( string? errorText, bool sessionError )
    {
        // Without a known reason the notice depends only on whether the session reported an error.
        var reason = ShortErrorReason( errorText );
        if ( string.IsNullOrEmpty( reason ) )
            return sessionError
                ? "⚠️ 这次没能完成（会话报错，本轮没有任何输出）。请稍后重发；若反复出现，到 PC 端看下会话详情。"
                : "⚠️ 本轮没有产出任何内容。请重发一次；若反复出现，到 PC 端看下会话详情。";
        return $"⚠️ 这次没能完成：{reason}\n（本轮没有任何输出，所以看不到回答不是没收到，是执行失败了。）\n可稍后重发；若反复出现，请在 PC 端把「助理」会话的模型切换为其它可用模型。";
    }

    /// <summary>把模型错误归纳成一句简短原因。</summary>
    static string ShortErrorReason( string? raw )
    {
        // Checks in a fixed order: auth, quota, timeout, server error. "Request timed out" becomes
        // the timeout reason; anything unrecognized is shown cut to 120 characters.
        if ( string.IsNullOrWhiteSpace( raw ) ) return "";
        var s = raw.Replace( '\r', ' ' ).Replace( '\n', ' ' ).Trim();
        if ( s.Contains( "Invalid token", StringComparison.OrdinalIgnoreCase ) || s.Contains( "401" ) )
            return "模型调用被拒（401 Invalid token：凭证或该模型当前不可用）";
        if ( s.Contains( "额度", StringComparison.Ordinal ) || s.Contains( "quota", StringComparison.OrdinalIgnoreCase ) || s.Contains( "402" ) )
            return "模型额度不足";
        if ( s.Contains( "timed out", StringComparison.OrdinalIgnoreCase ) || s.Contains( "timeout", StringComparison.OrdinalIgnoreCase ) || s.Contains( "超时", StringComparison.Ordinal ) )
            return "模型响应超时";
        if ( s.Contains( "Database error", StringComparison.OrdinalIgnoreCase ) )
            return "模型服务端异常（Database error）";
        return Truncate( s, 120 );
    }

    /// <summary>
    /// Cuts by characters, not bytes, and adds "…" only when text was removed.
    /// </summary>
    static string Truncate( string s, int n )
        => string.IsNullOrEmpty( s ) || s.Length <= n ? s : s[..n] + "…";

    /// <summary>助理会话的本地工具。未知工具返回 null。</summary>
    public string? HandleLocalTool( string name, JsonObject? args )
    {
        // Tools called by the assistant session. Stop and dispatch run in the background and
        // report later through events; unknown names return null.
        try
        {
            switch ( name )
            {
                case "list_workspaces":
                    return JsonSerializer.Serialize( ListWorkspaces() );

                case "switch_workspace":
                {
                    // Accepts either a path or a name argument.
                    var path = args?["path"]?.GetValue<string>() ?? args?["name"]?.GetValue<string>() ?? "";
                    if ( string.IsNullOrWhiteSpace( path ) ) return "缺少 path。";
                    // Matches a full path first, then a bare folder name, both ignoring case.
                    var match = ListWorkspaces().FirstOrDefault( p => p.Equals( path, StringComparison.OrdinalIgnoreCase ) )
                        ?? ListWorkspaces().FirstOrDefault( p => Path.GetFileName( p.TrimEnd( '\\', '/' ) ).Equals( path, StringComparison.OrdinalIgnoreCase ) );
                    if ( match == null )
                        return "未找到工作目录：" + path + "。可选：" + string.Join( " | ", ListWorkspaces() );
                    // The switched folder is used by dispatch only when neither the call nor the
                    // turn names a workspace.
                    lock ( _gate ) _currentWorkspace = match;
                    return "已切换工作目录到 " + match;
                }

                case "get_status":
                {
                    lock ( _gate )
                    {
                        // Reports only the last dispatched execution session.
                        return _activeExecutionSessionId == null ? "当前没有正在执行的会话。" : "正在执行：" + _activeExecutionSessionId;
                    }
                }

                case "stop_execution":
                    // Returns at once; the abort runs in the background.
                    _ = StopActiveAsync();
                    return "正在停止…";

                case "dispatch":
                    // Returns at once; failures are later reported to the chat by DispatchAsync
                    // itself.
                    _ = DispatchAsync( args );
                    return "已开始派发，稍后汇报进展。";

                default:
                    return null;
            }
        }
        catch ( Exception ex )
        {
            return "工具执行失败：" + ex.Message;
        }
    }

    /// <summary>
    /// 派发到执行会话：同一话题在同目录已有执行会话时复用（忙则排队），否则新建。
    /// </summary>
    async Task<string> DispatchAsync( JsonObject? args )
    {
        // Captures the turn context up front, since another message may overwrite it while this
        // call waits for the lock.
        string chatId, turnProject, turnTopic;
        lock ( _gate )
        {
            chatId = !string.IsNullOrEmpty( _activeTurnChat ) ? _activeTurnChat : _lastChatId;
            turnProject = _activeTurnProject;
            turnTopic = _activeTurnTopicSession;
        }

        try
        {
            // Accepts text or prompt, and workspace or path, as argument names.
            var text = args?["text"]?.GetValue<string>() ?? args?["prompt"]?.GetValue<string>() ?? "";
            var requested = args?["workspace"]?.GetValue<string>() ?? args?["path"]?.GetValue<string>() ?? "";
            // Precedence: the explicit workspace, then the turn's scope, then CurrentWorkspace.
            var ws = !string.IsNullOrWhiteSpace( requested ) ? requested
                : !string.IsNullOrWhiteSpace( turnProject ) ? turnProject
                : CurrentWorkspace;
            if ( string.IsNullOrWhiteSpace( text ) ) return "缺少 text。";
            if ( string.IsNullOrWhiteSpace( ws ) ) return "未指定工作目录：请在 dispatch 里显式传 workspace=<目标目录完整路径>。";
            if ( IsConciergeDir( ws ) ) return "不能派发到「助理」控制目录，请指定一个真实的工作目录。";

            // Dispatches run one at a time per chat and topic session; calls without a chat run
            // one at a time per workspace.
            var lockKey = !string.IsNullOrEmpty( chatId ) ? chatId + "|" + turnTopic : "|" + ws;
            var dispatchGate = DispatchLock( lockKey );
            await dispatchGate.WaitAsync();
            try
            {
                var server = _serverProvider()!;
                if ( !server.IsRunning ) await server.StartAsync();
                await EnsureStreamForDirAsync( server, ws );

                var job = new DispatchJob { Text = text, ChatId = chatId ?? "", TurnTopic = turnTopic ?? "", Workspace = ws };
                // The persisted binding remembers which execution session serves this chat and
                // topic.
                var binding = !string.IsNullOrEmpty( chatId ) && !string.IsNullOrEmpty( turnTopic )
                    ? ConfigService.GetConciergeExecBinding( chatId, turnTopic )
                    : null;
                // A bound session is reused only for the same folder, compared ignoring case and
                // trailing separators.
                var reuseSid = binding != null && !string.IsNullOrEmpty( binding.ExecSessionId )
                    && !IsConciergeDir( binding.Workspace ) && SameDir( binding.Workspace, ws )
                    ? binding.ExecSessionId
                    : null;

                if ( !string.IsNullOrEmpty( reuseSid ) )
                {
                    // Restores the in-memory links, which may be missing after a restart.
                    SetDir( reuseSid, ws );
                    lock ( _gate )
                    {
                        _activeExecutionSessionId = reuseSid;
                        _executionSessions.Add( reuseSid );
                        if ( !string.IsNullOrEmpty( chatId ) ) _chatBySession[reuseSid] = chatId;
                        if ( !string.IsNullOrEmpty( turnTopic ) ) _execTopic[reuseSid] = turnTopic;
                    }
                    ConfigService.MarkConciergeSession( reuseSid );

                    // Only a confirmed busy state queues the job; an unknown state sends
                    // immediately.
                    if ( await server.IsSessionBusyAsync( reuseSid, ws ) == true )
                    {
                        lock ( _gate )
                        {
                            if ( !_execQueue.TryGetValue( reuseSid, out var q ) )
                                _execQueue[reuseSid] = q = new Queue<DispatchJob>();
                            q.Enqueue( job );
                        }
                        // The queued job is started by DrainExecQueueAsync when this session's
                        // turn ends.
                        return "已排队到同一执行会话 " + reuseSid + "（等当前任务结束后自动执行）。";
                    }

                    var usedSid = await SendDispatchPromptWithRecoveryAsync( server, reuseSid, ws, job, chatId );
                    return "已派发到 " + ws + "（复用会话 " + usedSid + "）。";
                }

                // 会话用项目目录（而非「助理」控制目录）
                var sid = await server.CreateSessionAsync( ws );
                // The new session runs in the project folder, not the control folder.
                SetDir( sid, ws );
                lock ( _gate )
                {
                    _activeExecutionSessionId = sid;
                    _executionSessions.Add( sid );
                    if ( !string.IsNullOrEmpty( chatId ) ) _chatBySession[sid] = chatId;
                    if ( !string.IsNullOrEmpty( turnTopic ) ) _execTopic[sid] = turnTopic;
                }
                ConfigService.MarkConciergeSession( sid );
                // Stores the binding so later dispatches in this topic reuse the session.
                if ( !string.IsNullOrEmpty( chatId ) && !string.IsNullOrEmpty( turnTopic ) )
                    ConfigService.SetConciergeExecBinding( chatId, turnTopic, sid, ws );
                try { OnSessionsChanged?.Invoke(); } catch { }
                await SendDispatchPromptWithRecoveryAsync( server, sid, ws, job, chatId );
                return "已派发到 " + ws + "（会话 " + sid + "）。";
            }
            finally
            {
                dispatchGate.Release();
            }
        }
        catch ( Exception ex )
        {
            // Failures are both sent to the chat and returned to the assistant's tool result.
            if ( !string.IsNullOrEmpty( chatId ) )
                await NotifyAsync( chatId, "派发失败：" + ex.Message );
            return "派发失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Lazily creates one single-slot semaphore per key under _gate; entries are never removed.
    /// </summary>
    SemaphoreSlim DispatchLock( string key )
    {
        lock ( _gate )
        {
            if ( !_dispatchLocks.TryGetValue( key, out var sem ) )
                _dispatchLocks[key] = sem = new SemaphoreSlim( 1, 1 );
            return sem;
        }
    }

    /// <summary>向执行会话发送派发任务；会话已失效时在同目录重建并重发，返回实际使用的会话 ID。</summary>
    async Task<string> SendDispatchPromptWithRecoveryAsync( ServerManager server, string sid, string ws, DispatchJob job, string? chatId )
    {
        // Marks the session in flight only after a successful send, so a failed send leaves no
        // stale watchdog entry.
        var model = ModelProvider?.Invoke();
        try
        {
            await server.SendPromptAsync( sid, new object[] { new { type = "text", text = job.Text } }, "build", model?.ProviderId, model?.ModelId );
            MarkInFlight( sid, chatId ?? "" );
            return sid;
        }
        catch ( Exception ex ) when ( LooksLikeSessionMissing( ex ) )
        {
            // A missing session loses its stored binding, links and queued jobs before it is
            // recreated.
            LogService.Warn( $"[wecom] 执行会话 {sid} 已失效（{ex.Message}），在 {ws} 重建" );
            try { ConfigService.ForgetSession( sid ); } catch { }
            ConfigService.RemoveConciergeExecBindingsForExec( sid );
            lock ( _gate )
            {
                _executionSessions.Remove( sid );
                _chatBySession.Remove( sid );
                _execTopic.Remove( sid );
                _execQueue.Remove( sid );
            }

            // A bare throw rethrows the original exception when the new session gets no id.
            var newSid = await server.CreateSessionAsync( ws );
            if ( string.IsNullOrEmpty( newSid ) ) throw;
            SetDir( newSid, ws );
            lock ( _gate )
            {
                _activeExecutionSessionId = newSid;
                _executionSessions.Add( newSid );
                if ( !string.IsNullOrEmpty( chatId ) ) _chatBySession[newSid] = chatId;
                if ( !string.IsNullOrEmpty( job.TurnTopic ) ) _execTopic[newSid] = job.TurnTopic;
            }
            ConfigService.MarkConciergeSession( newSid );
            if ( !string.IsNullOrEmpty( chatId ) && !string.IsNullOrEmpty( job.TurnTopic ) )
                ConfigService.SetConciergeExecBinding( chatId, job.TurnTopic, newSid, ws );
            try { OnSessionsChanged?.Invoke(); } catch { }

            // Reads the model again, in case it changed during the recovery.
            model = ModelProvider?.Invoke();
            await server.SendPromptAsync( newSid, new object[] { new { type = "text", text = job.Text } }, "build", model?.ProviderId, model?.ModelId );
            MarkInFlight( newSid, chatId ?? "" );
            return newSid;
        }
    }

    /// <summary>执行会话一轮结束后，取出它排队的下一个任务继续执行。</summary>
    async Task<bool> DrainExecQueueAsync( string sessionId )
    {
        // Starts one queued job per finished turn; the next job waits for the turn after that.
        DispatchJob job;
        lock ( _gate )
        {
            if ( !_execQueue.TryGetValue( sessionId, out var q ) || q.Count == 0 )
            {
                // Removes an empty queue entry so the dictionary does not grow.
                _execQueue.Remove( sessionId );
                return false;
            }
            job = q.Dequeue();
            if ( q.Count == 0 ) _execQueue.Remove( sessionId );
        }

        try
        {
            var server = _serverProvider()!;
            if ( !server.IsRunning ) await server.StartAsync();
            await EnsureStreamForDirAsync( server, job.Workspace );
            var usedSid = await SendDispatchPromptWithRecoveryAsync( server, sessionId, job.Workspace, job, job.ChatId );
            lock ( _gate )
            {
                _activeExecutionSessionId = usedSid;
                _executionSessions.Add( usedSid );
                if ( !string.IsNullOrEmpty( job.ChatId ) ) _chatBySession[usedSid] = job.ChatId;
                if ( !string.IsNullOrEmpty( job.TurnTopic ) ) _execTopic[usedSid] = job.TurnTopic;
                // After recovery the old id no longer reports to the topic.
                if ( !string.Equals( usedSid, sessionId, StringComparison.Ordinal ) ) _execTopic.Remove( sessionId );
            }
            return true;
        }
        catch ( Exception ex )
        {
            LogService.Error( "[wecom] drain exec queue failed: " + ex.Message );
            if ( !string.IsNullOrEmpty( job.ChatId ) )
            {
                try { await NotifyAsync( job.ChatId, "排队任务启动失败：" + ex.Message ); } catch { }
            }
            // Returns true even on failure, because the job was taken from the queue.
            return true;
        }
    }

    /// <summary>
    /// Blank values never match, so a binding without a folder is never reused.
    /// </summary>
    static bool SameDir( string? a, string? b )
    {
        if ( string.IsNullOrWhiteSpace( a ) || string.IsNullOrWhiteSpace( b ) ) return false;
        return string.Equals( a.Trim().TrimEnd( '\\', '/' ), b.Trim().TrimEnd( '\\', '/' ), StringComparison.OrdinalIgnoreCase );
    }

    /// <summary>
    /// Aborts only the last dispatched execution session and drops its queued jobs; the abort's
    /// idle event then ends the turn as usual.
    /// </summary>
    async Task<string> StopActiveAsync()
    {
        string? sid;
        lock ( _gate ) sid = _activeExecutionSessionId;
        if ( string.IsNullOrEmpty( sid ) ) return "没有正在执行的会话。";
        try
        {
            (await _serverProvider()!.HttpClient.PostAsync( "/session/" + sid + "/abort", null )).Dispose();
            lock ( _gate )
            {
                _activeExecutionSessionId = null;
                _execQueue.Remove( sid );
            }
            return "已停止。";
        }
        catch ( Exception ex )
        {
            return "停止失败：" + ex.Message;
        }
    }

    void SetDir( string sessionId, string dir )
    {
        // Uses its own lock, separate from _gate.
        lock ( _sessionDirs ) _sessionDirs[sessionId] = dir;
    }

    /// <summary>
    /// 助理目录下的会话（话题会话）ID 列表。
    /// </summary>
    public List<string> ConciergeTopicSessionIds
    {
        // Lists the sessions recorded under the control folder, meaning the assistant topic
        // sessions.
        get
        {
            lock (_sessionDirs)
            {
                return _sessionDirs.Where(kv => IsConciergeDir(kv.Value)).Select(kv => kv.Key).ToList();
            }
        }
    }

    /// <summary>
    /// With the 60-second timer, a warning arrives between 15 and 16 minutes after the last
    /// activity.
    /// </summary>
    static readonly TimeSpan StallAfter = TimeSpan.FromMinutes( 15 );

    /// <summary>派发给执行会话的任务（执行会话忙时排队）</summary>
    sealed class DispatchJob
    {
        /// <summary>
        /// Snapshot of one dispatch call, so a queued job keeps its chat, topic and folder after
        /// the turn changes.
        /// </summary>
        public string Text = "";
        public string ChatId = "";
        public string TurnTopic = "";
        public string Workspace = "";
    }

    /// <summary>打断后延迟重投的参数快照。</summary>
    sealed class InterruptItem
    {
        /// <summary>
        /// The latest message of a burst, with the session that was aborted for it.
        /// </summary>
        public IReadOnlyList<NotifyAttachment>? Atts;
        public string Text = "";
        public string SessionId = "";
    }

    /// <summary>
    /// Multiple lets MatchOptions split one answer into several options.
    /// </summary>
    sealed class AskQuestion
    {
        public bool Multiple;
        public string Text = "";
        public List<string> Options = new();
    }

    /// <summary>待用户回复的授权/提问</summary>
    sealed class PendingAsk
    {
        /// <summary>
        /// Kind is "permission" or "question"; Id is the server-side id used in the reply URL.
        /// </summary>
        public string Kind = "";
        public string Id = "";
        /// <summary>
        /// Folder used for the directory query when replying.
        /// </summary>
        public string Dir = "";
        public string SessionId = "";
        public List<AskQuestion> Questions = new();
        public string PermissionType = "";
        public List<string> Patterns = new();
        /// <summary>
        /// Shown again when a reply is not understood.
        /// </summary>
        public string PromptText = "";
    }

    sealed class PendingClarify
    {
        /// <summary>
        /// Checked against the ten-minute limit in TryTakeClarify.
        /// </summary>
        public DateTime AtUtc;
        public string OriginalText = "";      // 用户发的消息原文
        public List<string> Candidates = [];  // 候选的工作目录
    }

    /// <summary>
    /// 正在进行的会话调用
    /// </summary>
    sealed class InFlight
    {
        /// <summary>
        /// Refreshed by events and reconnects; compared with StallAfter by the watchdog.
        /// </summary>
        public DateTime LastActivityUtc;
        /// <summary>
        /// Set after one stall warning; reset by MarkInFlight.
        /// </summary>
        public bool Reported;
        public string ChatId = "";
    }

    /// <summary>
    /// Exactly one shape is filled: a permission reply, a reject flag, or per-question answers;
    /// new_message carries none.
    /// </summary>
    sealed record AskDecision( string Intent, string? PermissionReply, List<List<string>>? Answers, bool Reject );

    /// <summary>
    /// NewMessage means the text is not a reply to this ask.
    /// </summary>
    enum AskOutcome
    {
        Answered = 0,
        Reask = 1,
        NewMessage = 2,
    }

    /// <summary>
    /// Result for the whole chat: None lets the message be routed, and the other two stop it.
    /// </summary>
    internal enum PendingOutcome
    {
        None = 0,
        Answered = 1,
        Reask = 2,
    }
}
