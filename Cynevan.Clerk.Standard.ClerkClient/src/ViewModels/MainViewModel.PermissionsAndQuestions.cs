/*
 * Handles the server's permission and question prompts for agent sessions. Each reply removes the
 * matching entry from the session's PendingAsks, refreshes the ask state, updates the concierge
 * and the rendered card, then POSTs the answer to the /permission or /question endpoint with the
 * session's directory query. A permission ask can be rejected by enterprise policy, matched
 * against a resident whitelist, auto-approved with a fallback to a manual card, or answered by the
 * user. Question ids starting with "local:" go to in-process handlers instead of the server. The
 * rest holds shared constants, JSON reply helpers, transcript-export state and the per-session and
 * per-remote-run state classes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Views;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Resolved once, when the type is initialized, by ResolveSiteUrl.
    /// </summary>
    internal static readonly string SiteUrl = ResolveSiteUrl();

    #region 用户选题授权（permission.asked 处理）

    public async Task ReplyPermissionAsync(string permId, string reply, string? sessionId = null)
    {
        // Calls with an empty id or reply do nothing. Local state is changed before the HTTP call,
        // so the card closes at once even if the POST fails, and a failure is only logged, never
        // retried or shown again.
        if (string.IsNullOrEmpty(permId) || string.IsNullOrEmpty(reply))
        {
            return;
        }
        // A null or empty sessionId falls back to the current _sessionId; the methods below use
        // the same pattern.
        var sid = string.IsNullOrEmpty(sessionId) ? _sessionId : sessionId!;
        // Matches on Kind "permission" and the "id" property of the stored props; an entry whose
        // Props has no "id" never matches and stays queued.
        StreamsFor(sid).PendingAsks.RemoveAll(x => x.Kind == "permission" && x.Props?["id"]?.GetValue<string>() == permId);
        RefreshSessionAskState(sid);
        // Label mapping: "reject" gives rejected, "always" gives always allowed, and any other
        // reply value gives allowed.
        var label = reply == "reject" ? "已拒绝" : reply == "always" ? "已总是允许" : "已允许";
        _concierge?.ClearAskByOpencodeId(permId, label);
        ResolvePermissionCard(permId, reply, label, sid);
        try
        {
            // The body is {"reply": reply}; DirQueryFor(sid) appends the session's directory query
            // to the path.
            using var resp = await _http.PostAsJsonAsync("/permission/" + permId + "/reply" + DirQueryFor(sid), new { reply });
            if (!resp.IsSuccessStatusCode)
            {
                DebugLog($"[Perm] reply failed id={permId} reply={reply} status={(int)resp.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            DebugLog("[Perm] reply failed id=" + permId + " reply=" + reply + ": " + ex.Message);
        }
    }

    /// <summary>自动回复「总是允许」；失败时回落到人工授权卡片。</summary>
    private async Task AutoReplyPermissionAsync(string permId, JsonNode? props = null, string? sessionId = null)
    {
        // Unlike ReplyPermissionAsync, the pending list and card change only after a successful
        // POST. On a non-success status or an exception, the ask is queued again and a manual card
        // is shown, unless props is null, in which case nothing further happens.
        var sid = string.IsNullOrEmpty(sessionId) ? _sessionId : sessionId!;
        // The concierge entry is cleared with a null label up front, whatever the outcome of the
        // POST.
        _concierge?.ClearAskByOpencodeId(permId, null);
        // status stays 0 when the POST throws, so the fallback log shows status=0 for exceptions.
        var status = 0;
        var ok = false;
        try
        {
            using var resp = await _http.PostAsJsonAsync("/permission/" + permId + "/reply" + DirQueryFor(sid), new { reply = "always" });
            status = (int)resp.StatusCode;
            ok = resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            DebugLog("[Perm] auto-reply exception id=" + permId + ": " + ex.Message);
        }
        if (ok)
        {
            DebugLog("[Perm] auto-reply ok id=" + permId);
            StreamsFor(sid).PendingAsks.RemoveAll(x => x.Kind == "permission" && x.Props?["id"]?.GetValue<string>() == permId);
            RefreshSessionAskState(sid);
            ResolvePermissionCard(permId, "always", "已自动允许", sid);
            return;
        }
        DebugLog($"[Perm] auto-reply failed id={permId} status={status}（回落到人工授权卡片）");
        if (props is null)
        {
            return;
        }
        var permission = props["permission"]?.GetValue<string>() ?? "unknown";
        var patterns = "";
        if (props["patterns"] is JsonArray pats && pats.Count > 0)
        {
            // Patterns are shown one per line; a null element becomes an empty line.
            patterns = string.Join("\n", pats.Select(p => p?.GetValue<string>() ?? ""));
        }
        // Adds the ask only if no permission with this id is already queued for the session, so
        // repeated failures never duplicate it.
        if (!StreamsFor(sid).PendingAsks.Any(x => x.Kind == "permission" && x.Props?["id"]?.GetValue<string>() == permId))
        {
            StreamsFor(sid).PendingAsks.Add(new PendingAsk { Kind = "permission", Props = props });
        }
        RefreshSessionAskState(sid);
        ShowPermissionCard(permId, permission, patterns, false, sid);
    }

    /// <summary>按企业安全策略判定 permission.asked；无生效策略时返回 null。</summary>
    private static string? DecideAskByPolicy(JsonNode? props)
    {
        // Null means no policy decision: props is null or no enforcing policy is active. The
        // request is judged as the concierge judges its own: every pattern is checked, a deny for
        // any one wins, otherwise an ask for any one, so allow needs all of them allowed.
        if (props is null) return null;
        var patterns = props["patterns"] is JsonArray pats ? pats.Select(p => p?.GetValue<string>() ?? "").ToList() : new List<string>();
        return Services.ConciergeService.DecideAskByPolicy(props["permission"]?.GetValue<string>() ?? "", patterns);
    }

    private void ShowPolicyBlocked(string message)
    {
        try
        {
            // Invoke blocks the caller until the dialog is closed; any exception from the
            // dispatcher or the dialog is swallowed.
            CurrentDispatcher().Invoke(() => MessageBox.Show(_window!, message, "企业安全策略", MessageBoxButton.OK, MessageBoxImage.Exclamation));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Prefers the application's dispatcher and falls back to the calling thread's dispatcher when
    /// Application.Current is null.
    /// </summary>
    private static Dispatcher CurrentDispatcher() => Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

    /// <summary>拦截处置为「拒绝」时，记录审计、收起授权卡片并直接回传拒绝。</summary>
    private async Task RejectByPolicyAsync(string permId, JsonNode? props = null, string? sessionId = null)
    {
        // The pending entry, the audit record and the card are all settled before the POST, so the
        // denial is recorded and shown even if the reject request fails.
        var sid = string.IsNullOrEmpty(sessionId) ? _sessionId : sessionId!;
        StreamsFor(sid).PendingAsks.RemoveAll(x => x.Kind == "permission" && x.Props?["id"]?.GetValue<string>() == permId);
        RefreshSessionAskState(sid);
        var permission = props?["permission"]?.GetValue<string>() ?? "";
        var path = "";
        if (props?["patterns"] is JsonArray pats && pats.Count > 0)
        {
            path = pats[0]?.GetValue<string>() ?? "";
        }
        // Bash asks put the first pattern in the command slot of the audit record and leave the
        // path empty; other asks do the reverse. For example, bash "rm x" records command "rm x"
        // and path "".
        var isBash = string.Equals(permission, "bash", StringComparison.OrdinalIgnoreCase);
        SecurityAuditReporter.Record("permission-denied", permission, isBash ? path : "", isBash ? "" : path, "", "deny");
        ResolvePermissionCard(permId, "reject", "已被企业安全策略拒绝", sid);
        try
        {
            using var resp = await _http.PostAsJsonAsync("/permission/" + permId + "/reply" + DirQueryFor(sid), new { reply = "reject" });
            if (!resp.IsSuccessStatusCode)
            {
                DebugLog($"[Perm] policy-reject failed id={permId} status={(int)resp.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            DebugLog("[Perm] policy-reject failed id=" + permId + ": " + ex.Message);
        }
    }

    #endregion

    #region 企业安全策略的人工授权拒绝联动（与 permission.asked 共用解析）

    /// <summary>判断 permission.asked 属性是否被常驻白名单命中。</summary>
    private static bool PermissionWhitelisted(JsonNode? props)
    {
        if (props is null)
        {
            // Null props are never whitelisted.
            return false;
        }
        var permission = props["permission"]?.GetValue<string>() ?? "";
        var patterns = new List<string>();
        if (props["patterns"] is JsonArray pats)
        {
            foreach (var p in pats)
            {
                var s = p?.GetValue<string>();
                // Null and blank patterns are dropped before the lookup, so ["", "a"] is checked
                // as ["a"].
                if (!string.IsNullOrWhiteSpace(s))
                {
                    patterns.Add(s!);
                }
            }
        }
        return ConfigService.IsPermissionWhitelisted(permission, patterns);
    }

    #endregion

    #region 结构化提问卡（question.asked 处理）

    private void ShowQuestionCard(string questionId, List<(string Question, List<string> Options, bool Multiple)> questions, string? sessionId = null)
    {
        // Renders into every surface showing the session and returns early when there is none.
        var sid = string.IsNullOrEmpty(sessionId) ? _sessionId : sessionId!;
        var surfaces = RenderSurfacesFor(sid);
        if (surfaces.Count == 0)
        {
            return;
        }
        // Questions become a JSON array of {question, options, multiple} objects passed as the
        // second script argument; JsStr quotes the id for the first.
        var json = JsonSerializer.Serialize(questions.Select(q => new { question = q.Question, options = q.Options, multiple = q.Multiple }));
        // The guard on window.clerk.showQuestion makes the script a no-op on a page that lacks it.
        var script = "window.clerk && window.clerk.showQuestion && window.clerk.showQuestion(" + JsStr(questionId) + "," + json + ")";
        foreach (var surface in surfaces)
        {
            // RunScriptAsync is not awaited, so the loop does not wait for one surface before the
            // next.
            surface.RunScriptAsync(script);
        }
    }

    public async Task ReplyQuestionAsync(string questionId, string answersJson, string? sessionId = null)
    {
        // answersJson holds one string array per question, for example [["Yes"],["A","B"]].
        if (string.IsNullOrEmpty(questionId))
        {
            return;
        }
        var sid = string.IsNullOrEmpty(sessionId) ? _sessionId : sessionId!;
        // A handler is taken out under the lock, so each local answer is delivered at most once; a
        // second reply finds no handler and only returns.
        if (questionId.StartsWith("local:", StringComparison.Ordinal))
        {
            Func<string, Task>? handler;
            lock (_localQuestionGate)
            {
                _localQuestionHandlers.TryGetValue(questionId, out handler);
                _localQuestionHandlers.Remove(questionId);
            }
            var answer = "";
            try
            {
                // Local handlers receive only the first choice of the first question; for example,
                // [["Yes","No"]] gives "Yes", while malformed or empty JSON gives "".
                answer = JsonSerializer.Deserialize<List<string[]>>(answersJson)?.FirstOrDefault()?.FirstOrDefault() ?? "";
            }
            catch
            {
            }
            if (handler != null)
            {
                await handler(answer);
            }
            return;
        }
        // Server questions leave the pending list before the reply is sent, whether or not the
        // POST succeeds.
        StreamsFor(sid).PendingAsks.RemoveAll(x => x.Kind == "question" && x.Props?["id"]?.GetValue<string>() == questionId);
        RefreshSessionAskState(sid);
        List<string[]>? answers = null;
        try
        {
            answers = JsonSerializer.Deserialize<List<string[]>>(answersJson);
        }
        catch
        {
        }
        // Null, unparsable or empty answers count as cancellation and go to /reject instead of
        // /reply; for example, "[]" rejects.
        var cancelled = answers == null || answers.Count == 0;
        _concierge?.ClearAskByOpencodeId(questionId, cancelled ? "已取消该提问" : "已回答");
        if (cancelled)
        {
            try
            {
                (await _http.PostAsync("/question/" + questionId + "/reject" + DirQueryFor(sid), null)).Dispose();
            }
            catch
            {
            }
            return;
        }
        // Responses are disposed at once; status codes and exceptions are ignored for both
        // question endpoints.
        try
        {
            (await _http.PostAsJsonAsync("/question/" + questionId + "/reply" + DirQueryFor(sid), new { answers })).Dispose();
        }
        catch
        {
        }
    }

    #endregion

    private static readonly TimeSpan SugTtl = TimeSpan.FromHours(1);
    /// <summary>
    /// UnsafeRelaxedJsonEscaping leaves non-ASCII text such as Chinese and HTML-sensitive
    /// characters unescaped in the output.
    /// </summary>
    private static readonly JsonSerializerOptions ToolJsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly TimeSpan KeyRefreshLead = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan LlmProbeInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan LlmConfigPullInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// One static client with an 8-second timeout is shared by every instance.
    /// </summary>
    private static readonly HttpClient LlmProbeHttp = new() { Timeout = TimeSpan.FromSeconds(8) };
    // 用户技能触发建议：两次建议触发之间的最小间隔（每 60 秒最多一次）。
    private static readonly TimeSpan UserSkillTriggerDebounce = TimeSpan.FromSeconds(60);
    /// <summary>允许作为消息附件上传的本地文件扩展名。</summary>
    private static readonly HashSet<string> AllowedUploadExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp",
        ".txt", ".md", ".csv", ".json", ".log", ".xml", ".yaml", ".yml", ".ini", ".toml", ".cfg", ".conf",
        ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".pdf", ".html", ".htm",
        ".js", ".ts", ".jsx", ".tsx", ".css", ".cs", ".py", ".java", ".c", ".cpp", ".h", ".hpp",
        ".go", ".rs", ".php", ".rb", ".sh", ".sql",
        ".zip", ".rar", ".7z"
    };
    /// <summary>可作为图片附件上传的扩展名。</summary>
    private static readonly HashSet<string> ImageUploadExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp"
    };
    private static readonly TimeSpan MarketVersionSyncInterval = TimeSpan.FromMinutes(30);
    // 自动续跑退避座位（秒）：30 -> 60 -> 120 -> 300。
    private static readonly int[] AutoResumeBackoffSeconds = [30, 60, 120, 300];

    /// <summary>
    /// FailJson, FailureJson and ErrorJson all produce {"success":false,"message":msg}; OkJson and
    /// NotOkJson use an "ok" key instead.
    /// </summary>
    internal static string FailJson(string msg) => JsonSerializer.Serialize(new { success = false, message = msg });

    private Task RunResumeCheckAsync() => CheckResumeSessionsAsync();

    /// <summary>
    /// True when the kind is not in _runtimeDeclined.
    /// </summary>
    private bool RuntimeNotDeclined(RuntimeKind k) => !_runtimeDeclined.Contains(k);

    private void OnRuntimeDownloadProgress((long Received, long Total) pr)
    {
        // Progress with an unknown or zero total is ignored.
        if (pr.Total <= 0) { return; }
        // Marshalled to the UI thread without waiting, and forwarded only once the page reports
        // ready; for example, (512,1024) runs setProgress(512,1024).
        Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            if (_window?.PageReady == true)
            {
                _window.RunScriptAsync($"window.clerk && window.clerk.setProgress && window.clerk.setProgress({pr.Received},{pr.Total})");
            }
        });
    }

    /// <summary>
    /// Every status is logged and also shown as loading text on the UI thread.
    /// </summary>
    private void OnRuntimeStatus(string s) { DebugLog("[Runtime] " + s); Application.Current?.Dispatcher.InvokeAsync(() => ShowLoading(s)); }

    internal static string SuccessJson(string msg) => JsonSerializer.Serialize(new { success = true, message = msg });
    internal static string FailureJson(string msg) => JsonSerializer.Serialize(new { success = false, message = msg });
    internal static string ErrorJson(string msg) => JsonSerializer.Serialize(new { success = false, message = msg });
    internal static string OkJson() => JsonSerializer.Serialize(new { ok = true, message = "" });
    internal static string NotOkJson(string msg) => JsonSerializer.Serialize(new { ok = false, message = msg });

    /// <summary>导出会话文本时的累积状态。</summary>
    private struct TranscriptState
    {
        /// <summary>
        /// The struct is passed by ref, so changes made in FlushPendingAnswer reach the caller's
        /// copy.
        /// </summary>
        public StringBuilder sb;
        public string pendingAnswer;
        public long pendingAnswerTime;
    }

    /// <summary>
    /// pendingAnswer must be set to a string before the first flush, because the struct's default
    /// leaves it null and .Length would throw. An empty buffer writes nothing.
    /// </summary>
    private static void FlushPendingAnswer(ref TranscriptState a)
    {
        if (a.pendingAnswer.Length == 0) { return; }
        string ts;
        // A time of 0 or less yields a heading with no timestamp.
        if (a.pendingAnswerTime > 0)
        {
            // Epoch milliseconds are converted to local time; for example, 1700000000000 prints as
            // that instant in the machine's zone.
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(a.pendingAnswerTime);
            dt = dt.ToLocalTime();
            ts = dt.ToString("yyyy-MM-dd HH:mm:ss");
        }
        else ts = "";
        // Writes a "## Clerk" heading, a blank line, the trimmed text and a blank line, then
        // clears the buffer and time for the next answer.
        a.sb.AppendLine("## Clerk" + (ts.Length > 0 ? " · " + ts : ""));
        a.sb.AppendLine();
        a.sb.AppendLine(a.pendingAnswer.Trim());
        a.sb.AppendLine();
        a.pendingAnswer = "";
        a.pendingAnswerTime = 0;
    }

    /// <summary>
    /// Keeps only letters and digits and lowercases them, with null treated as empty; for example,
    /// "Web-Search_2" becomes "websearch2".
    /// </summary>
    internal static string NormalizeKey(string s) => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    /// <summary>
    /// Trims, keeps the text after the last '/' and lowercases it: "a/B/Tool" gives "tool", and a
    /// trailing slash as in "a/b/" gives "". Backslashes are not treated as separators.
    /// </summary>
    internal static string LastPathSegment(string s)
    {
        var t = (s ?? "").Trim();
        var i = t.LastIndexOf('/');
        if (i >= 0) { t = t.Substring(i + 1); }
        return t.ToLowerInvariant();
    }
    private sealed class SuggestionCacheEntry
    {
        public DateTime GeneratedAtUtc { get; set; }
        public List<string> Items { get; set; } = new();
    }

    #region 离线消息队列（CLERK）
    /// <summary>离线消息队列项。</summary>
    private sealed record QueuedQuestion(string Id, string Text, string Directive, string Agent, int DrainAttempts = 0);

    /// <summary>流式追加阶段的流动部件。</summary>
    private sealed class LivePart
    {
        public string Id = "";
        public string MessageID = "";
        public string Type = "";
        public string Text = "";
        public string Tool = "";
        public string Title = "";
        public string Input = "";
        public string Output = "";
        /// <summary>
        /// A new part starts as "done" unless the streaming code sets another status.
        /// </summary>
        public string Status = "done";
        public int SentChars;
        public long Start, End;
        public string PrevOutput = "";
    }
    #endregion

    /// <summary>某次服务器发起的用户选题项（授权或提问）。</summary>
    private sealed class PendingAsk
    {
        /// <summary>
        /// Kind is "permission" or "question" in the code above; Props is the event's property
        /// object, whose "id" is used to find and remove the entry.
        /// </summary>
        public string Kind = "";
        public JsonNode? Props;
        public string Id => Props?["id"]?.GetValue<string>() ?? "";
    }

    /// <summary>会话流式状态：按 sessionId 存放，各会话之间零共享。</summary>
    private sealed class SessionStreamState
    {
        /// <summary>本会话流是否活跃。</summary>
        public bool Streaming;
        /// <summary>上次收到本会话事件的时刻。</summary>
        public DateTime LastEventUtc = DateTime.UtcNow;
        public bool InterruptedTailNotified;
        public readonly Dictionary<string, string> PartTypes = new();
        public readonly HashSet<string> ReasoningSet = new();
        public readonly List<(string Cid, string Chunk)> PendingDeltas = new();
        public readonly Dictionary<string, LivePart> LiveById = new();
        public readonly List<LivePart> LiveOrder = new();
        public readonly List<PendingAsk> PendingAsks = new();
        /// <summary>user 角色 messageID / partID。</summary>
        public readonly HashSet<string> UserMsgIds = new(StringComparer.Ordinal);
        public readonly HashSet<string> UserPartIds = new(StringComparer.Ordinal);
        /// <summary>最近一条用户消息的时刻（epoch ms，未发送为 0）。</summary>
        public long LastUserMsgMs;
        /// <summary>上次发送提问的时刻（UTC）。</summary>
        public DateTime? PromptPostedAtUtc;
        /// <summary>本轮首条 reasoning 是否已打日志。</summary>
        public bool FirstReasoningLogged;
        public readonly HashSet<string> CurrentTurnMessageIds = new(StringComparer.Ordinal);
        public string LastCompletedAssistantMsgId = "";
        public readonly HashSet<string> AbortedTurnMessageIds = new(StringComparer.Ordinal);
        /// <summary>当前正在运行的工具数。</summary>
        public int RunningToolCount;
        /// <summary>
        /// Puts the session into waiting for the reply to a prompt sent on its behalf (auto-resume):
        /// the turn snapshot starts empty and Streaming is set, unless a turn is already streaming.
        /// </summary>
        public void EnterWaitIfCurrent()
        {
            if (Streaming) return;
            Reset();
            Streaming = true;
            PromptPostedAtUtc = DateTime.UtcNow;
        }

        /// <summary>复位会话流式状态。</summary>
        public void Reset()
        {
            // Reset clears the turn's streaming data and pending asks, so unanswered asks are
            // dropped locally; LastUserMsgMs and AbortedTurnMessageIds keep their values.
            Streaming = false;
            // 业务超时从复位时刻重新算起。
            LastEventUtc = DateTime.UtcNow;
            InterruptedTailNotified = false;
            PromptPostedAtUtc = null;
            FirstReasoningLogged = false;
            PartTypes.Clear();
            ReasoningSet.Clear();
            PendingDeltas.Clear();
            LiveById.Clear();
            LiveOrder.Clear();
            PendingAsks.Clear();
            // The running tool count restarts at zero, together with the cleared live parts.
            RunningToolCount = 0;
            UserMsgIds.Clear();
            UserPartIds.Clear();
            CurrentTurnMessageIds.Clear();
            LastCompletedAssistantMsgId = "";
            // 不复位 AbortedTurnMessageIds
        }
    }

    /// <summary>编辑员工后安装的技能工作包：Ready 事件到达时取出处理。</summary>
    private sealed class PendingSkillInstall
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public bool OpenPanel { get; set; }
        public int? PolicyMode { get; set; }
    }

    /// <summary>「一个 run 挂一个本地宿主」的宿主上下文，键 = 远端会话 ID。</summary>
    private sealed partial class RemoteHost
    {
        /// <summary>
        /// One instance per remote run; the fields below hold its event stream, ordered relay queue
        /// and the timers for flushing and status polling.
        /// </summary>
        public Guid Sid;
        public bool ModelSupportsImage;
        public EventStreamService? Sse;
        public long Seq;
        // 转发串行化：批量入队、单泵按序发送。
        public Channel<RelayItem>? RelayQueue;
        /// <summary>
        /// Pump task that drains RelayQueue in order.
        /// </summary>
        public Task? RelayPump;
        public long RoundStartedMs;
        public bool RoundSawAssistantContent;
        public long AbortAtMs; // abort 置位时刻（0=无标记）
        public System.Timers.Timer? FlushTimer;
        public bool Holding;
        /// <summary>
        /// Epoch milliseconds, as with RoundStartedMs and AbortAtMs.
        /// </summary>
        public long PromptSentAtMs;
        public bool SessionsPushScheduled;
        public int SessionsRetries;
        public DateTime? ControllerOfflineSince;
        public System.Threading.Timer? StatusTimer;
        public int StatusPolling;
        /// <summary>
        /// Null until a first set of status ids is stored.
        /// </summary>
        public HashSet<string>? LastStatusIds;
    }
}
