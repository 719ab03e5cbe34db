/*
 * Runs a loopback-only HTTP endpoint that takes MCP JSON-RPC POST requests, answers a set of
 * client-side tools in-process and forwards all other requests to the site's /api/mcp endpoint, or
 * to /api/mcp-ext/{name} for /ext/{name}/mcp routes. Each accepted socket is parsed by
 * ReadRequestAsync and checked by IsLocalCaller and the method and path rules. It is then routed
 * through TryHandleLocalToolAsync, then tools/list merging, then ForwardAsync, and the reply
 * passes through RewriteTaskWorkDir and NotifyTaskClaimedIfAny before it is written. ForwardAsync
 * adds 401 recovery (a serialized, cooled-down re-registration through OnAuthFailed, then an OIDC
 * fallback) on top of SendToCloudAsync, which retries transient failures with backoff. Start must
 * run before any connection is accepted, and the static handler properties are shared by every
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Cynevan.Clerk.Standard.ClerkClient.Abstractions;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    // 本地 MCP 代理：
    // 在 127.0.0.1 起一个轻量 HTTP 服务；把收到的 MCP JSON-RPC 原样转发到
    // /api/mcp，并用「本机 worker 身份获得的 workerToken」鉴权（而不是用户 access_token）。
    //
    // 鉴权策略（worker token 轮换自愈）：
    // 优先用 ConfigService.WorkerToken 作 Bearer；一旦收到 401（云端重部署后内存里的 token 可能失效），
    // 就通过 OnAuthFailed 重新注册换一个新 token 再重试一次；仍 401 则退回 OIDC token 再试，依旧 401 才整体返回 401。
    // 重新注册串行化（semaphore）+ 两分钟冷却，避免并发请求把 token 反复覆盖。
    // 若本机没有 worker token（用户未开 worker 模式），就退回用 OIDC token。
    public class McpProxyService : IDisposable, IMcpWorkerProxy
    {
        /// <summary>
        /// Not readonly because RebindTokenService can swap it. It supplies the user access token
        /// for publishing, skills, changelog, binding calls, /ext forwarding, and the fallback path
        /// whenever no worker token is used.
        /// </summary>
        private TokenService _tokenService;
        private readonly WorkerApiService _workerApi;
        /// <summary>
        /// Trailing slashes are trimmed so that concatenations such as _siteUrl + "/api/mcp" never
        /// produce a double slash. A null site URL becomes an empty string.
        /// </summary>
        private readonly string _siteUrl;
        /// <summary>
        /// One HttpClient is shared by every outgoing call and disposed in Dispose. The /ext path
        /// puts its own 50-second cancellation on top of this client's timeout.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Created and bound by Start. Stop stops it, which also ends the accept loop.
        /// </summary>
        private TcpListener _listener;
        /// <summary>
        /// Created by Start and cancelled by Stop. Only AcceptLoopAsync's loop condition reads its
        /// token.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// Set by Start from its argument or from FindFreePort. BaseUrl and IsLocalCaller both
        /// embed it, so the Host header a caller sends must carry this exact port.
        /// </summary>
        public int Port { get; private set; }
        /// <summary>
        /// Lets Start return early on a second call. Stop sets it back to false.
        /// </summary>
        public bool IsRunning { get; private set; }

        // 健康度：用于来源提示；Chat 仍以 codex JSON-RPC 的工具调用结果为准
        public bool IsAuthHealthy { get; private set; } = true;
        /// <summary>最近一次收到上游 401。用它判定「单次工具调用鉴权失败」并自动重连一次。</summary>
        public DateTime LastAuthFailureUtc { get; private set; } = DateTime.MinValue;

        /// <summary>收到 401 且 worker token 已过期时触发；返回 true 表示已重新获得新 token，可重试一次。</summary>
        public Func<Task<bool>> OnAuthFailed { get; set; }

        /// <summary>本机直接处理的 Clerk 会话工具。只匹配这些精确名字；其它工具必须照常转发云端。</summary>
        public static Func<string, JsonObject, string> LocalToolHandler { get; set; }
        /// <summary>
        /// Receives every tools/call whose name starts with "secret_", compared case-insensitively.
        /// A null return lets the request continue through the remaining local routing and, if
        /// unmatched, on to the cloud. Whether it is set also decides whether AppendClientTools
        /// advertises the four secret_* tool definitions.
        /// </summary>
        public static Func<string, JsonObject, string> SecretToolHandler { get; set; }

        /// <summary>Agent 主动认领了一个执行任务（调用 worker_claim_task 且云端确认成功）时触发，参数为任务 id。
        /// 只在真正的认领响应里触发。</summary>
        public static Action<string> TaskClaimed { get; set; }

        /// <summary>来自客户端自动处理（session/share 的 share_session_to_user）的分享相关工具回调。
        /// 由客户端 App 在启动时挂载，返回给模型的中文结果会被拼进 MCP 响应。</summary>
        public static Func<string, string, Task<string>> SkillShareActionHandler { get; set; }
        /// <summary>
        /// Called by HandleShareSessionAsync with the target user name and a mode of exactly "full"
        /// or "summary". A blank return is replaced by a generic completion message.
        /// </summary>
        public static Func<string, string, Task<string>> SessionShareHandler { get; set; }

        /// <summary>
        /// Receives the optional prefill text ("" when absent) and returns the text placed in the
        /// RPC result. When it is unset, client_feedback_form answers with an RPC error.
        /// </summary>
        public static Func<string, Task<string>> ClientFeedbackFormHandler { get; set; }
        /// <summary>
        /// Receives the feedback text and a confirm flag. The flag is true only when the confirm
        /// argument is the JSON boolean true, so an absent value or false both pass false.
        /// </summary>
        public static Func<string, bool, Task<string>> ClientFeedbackSubmitHandler { get; set; }
        /// <summary>
        /// When unset, client_feedback_cancel still succeeds with a fixed "cancelled, not
        /// submitted" text instead of an error, unlike the sibling handlers.
        /// </summary>
        public static Func<Task<string>> ClientFeedbackCancelHandler { get; set; }
        /// <summary>
        /// Called without arguments by client_guide_open. An unset handler yields an RPC error.
        /// </summary>
        public static Func<Task<string>> ClientGuideOpenHandler { get; set; }
        /// <summary>
        /// Shows the unbind confirmation and returns its text. The proxy itself never unbinds.
        /// </summary>
        public static Func<Task<string>> ClientWecomUnbindAskHandler { get; set; }

        /// <summary>
        /// Receives the version string from the latest argument, or "" when the caller omitted it,
        /// and returns the Markdown sent back as the tool result.
        /// </summary>
        public static Func<string, Task<string>> ClientUpdateAskHandler { get; set; }
        /// <summary>
        /// Awaited before the upgrade is dispatched. An exception from it is only logged, and the
        /// upgrade still goes ahead.
        /// </summary>
        public static Func<Task> ClientUpgradePrepareHandler { get; set; }
        /// <summary>
        /// Runs only when BeginUpgradeAsync reports an error string or throws. It undoes whatever
        /// the prepare step left behind, and its own exceptions are swallowed.
        /// </summary>
        public static Func<Task> ClientUpgradeCleanupHandler { get; set; }

        /// <summary>企微生成绑定码成功后弹出验证码窗口。参数：申请 id、企微 userid。
        /// 客户端挂载实现（不引用 UI），未挂载时只回发文本。</summary>
        public static Action<Guid, string> WecomShowCardHandler { get; set; }

        /// <summary>收到企微会话推送 system.moved 时触发，客户端据此刷新企微会话列表。</summary>
        public static Action WecomStateChanged { get; set; }

        /// <summary>本机助理工具集：只处理这几个精确名字，其余工具名原样转发云端。
        /// 显式枚举，不再用 execution_* 通配——避免云端将来新增的同前缀工具被静默当本机工具拦截。</summary>
        private static readonly string[] ConciergeTools =
        {
            "list_workspaces", "switch_workspace", "dispatch", "get_status", "stop_execution"
        };

        /// <summary>
        /// Ordinal, exact comparison against ConciergeTools. For example "get_status" matches but
        /// "Get_Status" does not, and a null or empty name never matches.
        /// </summary>
        private static bool IsConciergeTool(string name) =>
            !string.IsNullOrEmpty(name) && Array.IndexOf(ConciergeTools, name) >= 0;

        // 自愈冷却 + 串行化
        private static readonly TimeSpan HealCooldown = TimeSpan.FromMinutes(2);
        /// <summary>
        /// DateTime.MinValue means no heal has run yet. TryHealAsync skips the cooldown check in
        /// that case, so the first 401 can always trigger a heal.
        /// </summary>
        private DateTime _lastHealUtc = DateTime.MinValue;
        /// <summary>
        /// A count of 1 lets only one TryHealAsync run at a time. Concurrent 401s queue on it
        /// instead of each re-registering.
        /// </summary>
        private readonly SemaphoreSlim _authGate = new SemaphoreSlim(1, 1);

        // 云端转发的退避重试延迟：第 1/2/3 次重发前的等待。总等待 13s（0+1+3+9）。
        // 只在疑似云端重启的传输失败 / 502·503·504 时使用。
        private static readonly TimeSpan[] CloudRetryBackoff =
        {
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(3),
            TimeSpan.FromSeconds(9),
        };

        public McpProxyService(TokenService tokenService, WorkerApiService workerApi, string siteUrl)
        {
            _tokenService = tokenService;
            _workerApi = workerApi;
            _siteUrl = (siteUrl ?? "").TrimEnd('/');
            // The five-minute timeout bounds each single attempt to /api/mcp and the release
            // upload. A timeout surfaces as a TaskCanceledException, which SendToCloudAsync treats
            // as transient.
            _http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        }

        /// <summary>
        /// Probes ports from start up to end minus one by binding a loopback listener and releasing
        /// it at once, then returns the first one that bound. The port is not held after the probe.
        /// </summary>
        public static int FindFreePort(int start = 15300, int end = 15400)
        {
            for (var p = start; p < end; p++)
            {
                try
                {
                    var l = new TcpListener(IPAddress.Loopback, p);
                    l.Start();
                    l.Stop();
                    return p;
                }
                catch { }
            }
            // If every port in the range fails to bind, start is returned anyway. With the
            // defaults that is 15300, and Start's listener bind then reports the failure itself.
            return start;
        }

        public string BaseUrl => $"http://127.0.0.1:{Port}";

        public void Start(int port = 0)
        {
            // While running, a second call does nothing, and the port argument is ignored.
            if (IsRunning) return;
            // Zero or a negative value means "pick one", which delegates to FindFreePort with its
            // default range.
            Port = port > 0 ? port : FindFreePort();
            _cts = new CancellationTokenSource();
            _listener = new TcpListener(IPAddress.Loopback, Port);
            _listener.Start();
            IsRunning = true;
            // Deliberately not awaited. The loop runs in the background, and Start returns as soon
            // as the listener is bound.
            AcceptLoopAsync(_cts.Token);
        }

        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            // The token is never passed to AcceptTcpClientAsync, so cancelling it alone is only
            // seen at the next iteration. In practice Stop's listener.Stop makes the pending
            // accept throw, and the catch-all below ends the loop.
            while (!ct.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    break;
                }
                var c = client;
                // Each connection is handled on the thread pool and never awaited.
                // HandleClientAsync catches its own exceptions, so one failing request cannot end
                // the accept loop.
                _ = Task.Run(() => HandleClientAsync(c));
            }
        }

        /// <summary>
        /// Serves exactly one request per connection. The response always carries Connection:
        /// close, and the using block disposes the client when the method returns.
        /// </summary>
        private async Task HandleClientAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    // Turns off Nagle's algorithm so the separate header and body writes in
                    // WriteResponseAsync go out without delay.
                    client.NoDelay = true;
                    var stream = client.GetStream();
                    var request = await ReadRequestAsync(stream);
                    // A null request means the peer closed before the header block ended, or the
                    // request line was empty. The socket is closed without any response.
                    if (request == null) return;

                    // 只接受本机非浏览器调用：带 Origin 或 Host 不是本机回环地址的请求一律 403
                    if (!IsLocalCaller(request))
                    {
                        // Origin and Host are checked before the method or path, so even a
                        // malformed request from a non-local caller gets 403 rather than 405 or
                        // 404.
                        await WriteResponseAsync(stream, 403, "application/json",
                            "{\"error\":\"forbidden\"}");
                        return;
                    }

                    // 仅接受 MCP JSON-RPC（POST）；其余 GET/OPTIONS 等直接 405，避免 codex 做不必要的请求
                    if (!string.Equals(request.Method, "POST", StringComparison.OrdinalIgnoreCase))
                    {
                        // Every non-POST method, including OPTIONS preflights, ends here with 405,
                        // so no CORS handling exists.
                        await WriteResponseAsync(stream, 405, "application/json",
                            "{\"error\":\"method not allowed\"}");
                        return;
                    }

                    // Drops the query string before matching. For example "/mcp?x=1" becomes
                    // "/mcp" and "/ext/erp/mcp?a=b" becomes "/ext/erp/mcp".
                    var routePath = request.Path.Split('?')[0];

                    // /ext/{name}/mcp：动态接入的外部 MCP（DB/API/ERP…）。
                    // 请求转发到 /api/mcp-ext/{name}；Authorization 由本类注入用户 access token。
                    if (routePath.StartsWith("/ext/", StringComparison.OrdinalIgnoreCase)
                        && routePath.EndsWith("/mcp", StringComparison.OrdinalIgnoreCase))
                    {
                        // Takes what lies between the "/ext/" prefix and the "/mcp" suffix. For
                        // "/ext/erp/mcp" (length 12) this is Substring(5, 12 - 5 - 4 = 3), giving
                        // "erp". For "/ext//mcp" the name is "", which ForwardToExternalAsync
                        // answers with 400.
                        var name = routePath.Substring("/ext/".Length,
                            routePath.Length - "/ext/".Length - "/mcp".Length).Trim('/');
                        var (extStatus, extCt, extBody) = await ForwardToExternalAsync(name, request.Body);
                        // External replies are written back as received. They skip the local
                        // tools, the work-directory rewrite and the claim notification.
                        await WriteResponseAsync(stream, extStatus, extCt, extBody);
                        return;
                    }

                    // Only "/mcp", "/mcp/" and "/" are accepted for the main endpoint, compared
                    // case-sensitively. Any other path, such as "/MCP", gets 404.
                    if (routePath != "/mcp" && routePath != "/mcp/" && routePath != "/")
                    {
                        await WriteResponseAsync(stream, 404, "application/json", "{\"error\":\"not found\"}");
                        return;
                    }

                    // 1) 本地工具：精确名匹配。其余工具原样走云端。
                    var local = await TryHandleLocalToolAsync(request.Body);
                    // tools/list is not a tools/call, so it always reaches this branch. The cloud
                    // list is then fetched and the client's own tool definitions are merged into
                    // it.
                    if (!local.HasValue && IsToolsListCall(request.Body))
                        local = await HandleToolsListAsync(request.Body);
                    // Forwarding to the cloud happens only when neither local step produced a
                    // reply.
                    var (status, contentType, body) = local ?? await ForwardAsync(request.Body);
                    // Runs on local and forwarded replies alike. It only changes replies to
                    // worker_claim_task and worker_get_task_detail calls, and otherwise returns
                    // the body unchanged.
                    body = RewriteTaskWorkDir(request.Body, body);
                    // Sees the body after the rewrite. It only reads the body and never changes
                    // what is written.
                    NotifyTaskClaimedIfAny(request.Body, body);
                    await WriteResponseAsync(stream, status, contentType, body);
                }
                catch (Exception ex)
                {
                    // IOException and ObjectDisposedException, which come from a peer that hangs
                    // up mid-read or mid-write, are dropped silently. Every other exception is
                    // logged, and no response is attempted in either case.
                    if (!(ex is IOException) && !(ex is ObjectDisposedException))
                        LogService.Error("[mcp] 代理处理请求失败：" + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        // Agent 调用 worker_claim_task 后，把认领到的任务 id 告诉常驻监听。
        // 不能等云端心跳：Agent 一旦开始干活，监听必须立刻知道，
        // 否则它自己认领的这份任务会被当成新任务再次拿起来执行。
        // 判准是「确认成功」：isError 不为 true，且返回体里没有 ok=false
        // （后端认领协议写的是 {ok:false, error:...}，注意它不带 isError）。
        internal static void NotifyTaskClaimedIfAny(string requestBody, string responseBody)
        {
            // Copies the static delegate once, so a concurrent reassignment between the null check
            // and the call cannot cause a NullReferenceException.
            var handler = TaskClaimed;
            if (handler == null) return;
            try
            {
                if (string.IsNullOrWhiteSpace(requestBody) || string.IsNullOrWhiteSpace(responseBody)) return;
                var req = JsonNode.Parse(requestBody) as JsonObject;
                // Only a tools/call of worker_claim_task with a non-blank taskId argument can
                // notify. Every other request returns before the response is parsed.
                if (req?["method"]?.GetValue<string>() != "tools/call") return;
                if (req["params"]?["name"]?.GetValue<string>() != "worker_claim_task") return;
                var taskId = req["params"]?["arguments"]?["taskId"]?.GetValue<string>() ?? "";
                if (string.IsNullOrWhiteSpace(taskId)) return;
                var resp = JsonNode.Parse(responseBody) as JsonObject;
                // A JSON-RPC error member means the claim was not confirmed.
                if (resp?["error"] != null) return;
                // An explicit isError of true also means no claim. GetValue<bool> on a non-boolean
                // isError throws, and the outer catch then ends the method without notifying.
                if (resp?["result"] is JsonObject result
                    && result["isError"]?.GetValue<bool>() == true) return;
                // The backend reports a failed claim only inside a text item, for example
                // {"ok":false,"error":"..."}. Each text item whose trimmed text starts with "{" is
                // parsed, and any one with ok false stops the notification. Text that does not
                // start with "{" is ignored.
                if (resp?["result"]?["content"] is JsonArray content)
                {
                    foreach (var c in content)
                    {
                        if (c is not JsonObject co) continue;
                        if (co["type"]?.GetValue<string>() != "text") continue;
                        var txt = co["text"]?.GetValue<string>() ?? "";
                        if (!txt.TrimStart().StartsWith("{", StringComparison.Ordinal)) continue;
                        if (JsonNode.Parse(txt) is JsonObject body && body["ok"]?.GetValue<bool>() == false)
                            return;
                    }
                }
                // Reached only when no check above rejected the reply. A missing result or content
                // array still counts as confirmed. The id is trimmed, so " abc " is reported as
                // "abc".
                handler(taskId.Trim());
            }
            catch { }
        }

        // Worker 拿到任务时：把其中「## 工作目录 ...」一行的占位替换成安全路径并返回，让工作目录路径只在本机出现、不落云端库。
        // 返回响应体（可能被改写；任何解析失败都返回原文，绝不影响原链路）。
        private static string RewriteTaskWorkDir(string requestBody, string responseBody)
        {
            try
            {
                // Every early return hands back the original string instance, so an unmatched
                // reply is passed on byte for byte.
                if (string.IsNullOrWhiteSpace(requestBody) || string.IsNullOrWhiteSpace(responseBody)) return responseBody;
                var req = JsonNode.Parse(requestBody) as JsonObject;
                if (req?["method"]?.GetValue<string>() != "tools/call") return responseBody;
                var toolName = req["params"]?["name"]?.GetValue<string>() ?? "";
                // Only claim and detail replies carry the task text that contains the
                // work-directory placeholder. Every other tool is left alone.
                if (toolName != "worker_claim_task" && toolName != "worker_get_task_detail") return responseBody;
                var taskId = req["params"]?["arguments"]?["taskId"]?.GetValue<string>() ?? "";
                string dir;
                // A task with no locally stored directory is not rewritten. The directory is
                // created before the text is changed, so the path the agent sees already exists on
                // disk.
                if (!TaskRunStore.TryGetDir(taskId, out dir)) return responseBody;
                System.IO.Directory.CreateDirectory(dir);
                var resp = JsonNode.Parse(responseBody) as JsonObject;
                var content = resp?["result"]?["content"] as JsonArray;
                if (content == null) return responseBody;
                var changed = false;
                foreach (var item in content)
                {
                    if (item is not JsonObject obj) continue;
                    if (obj["type"]?.GetValue<string>() != "text") continue;
                    var txt = obj["text"]?.GetValue<string>() ?? "";
                    // Each text item is rewritten on its own. Non-text items and non-object items
                    // are skipped.
                    var rewritten = RewriteTaskText(txt, taskId);
                    if (!string.Equals(rewritten, txt, StringComparison.Ordinal))
                    {
                        obj["text"] = rewritten;
                        changed = true;
                    }
                }
                // The reply is re-serialized only when at least one text item changed. Otherwise
                // the original string is returned, so formatting and escapes stay as the server
                // sent them.
                return changed ? resp!.ToJsonString() : responseBody;
            }
            catch { return responseBody; }
        }

        /// <summary>claim/detail 的 content[].text 里带着云端拼的 detailMd（任务 JSON 的一个字段），
        /// 占位不能直接在 JSON 文本里替换（中文可能被转义）。
        /// 所以先按 JSON 改 detailMd，再把结果当普通文本兜一遍。</summary>
        private static string RewriteTaskText(string text, string taskId)
        {
            // Blank text is returned unchanged before any parsing.
            if (string.IsNullOrWhiteSpace(text)) return text;
            try
            {
                // When the text is a JSON object with a string detailMd, only that field is
                // rewritten and the object is re-serialized. Any other fields keep their values. A
                // parse failure, or an object without detailMd, falls through to the plain-text
                // path.
                if (JsonNode.Parse(text) is JsonObject json && json["detailMd"]?.GetValue<string>() is string detailMd)
                {
                    json["detailMd"] = TaskRunStore.RewriteWorkDir(detailMd, taskId);
                    return json.ToJsonString();
                }
            }
            catch { }
            // The plain-text path runs only when the text contains one of the two escaped heading
            // markers, matched ordinally. Text with neither marker is returned as it is.
            if (!text.AsSpan().Contains("## \u5DE5\u4F5C\u76EE\u5F55".AsSpan(), StringComparison.Ordinal) &&
                !text.AsSpan().Contains("## \u4EA7\u51FA\u76EE\u5F55".AsSpan(), StringComparison.Ordinal)) return text;
            // TaskRunStore decides what the replacement looks like. This method only chooses which
            // text is passed to it.
            return TaskRunStore.RewriteWorkDir(text, taskId);
        }

        /// <summary>本地处理 Clerk 的会话工具：精确名匹配。
        /// 返回 null 表示不是本机工具，交还云端转发。</summary>
        private async Task<(int, string, string)?> TryHandleLocalToolAsync(string body)
        {
            // An empty body returns null, so it falls through to forwarding and is never treated
            // as a local tool.
            if (string.IsNullOrWhiteSpace(body)) return null;
            // The id is read in a separate parse so that the outer catch can still reply with the
            // caller's id after a later step throws.
            var requestId = TryGetRequestId(body);
            try
            {
                var parsed = JsonNode.Parse(body) as JsonObject;
                // Anything other than tools/call, including tools/list, returns null here and is
                // routed by the caller.
                if (parsed?["method"]?.GetValue<string>() != "tools/call") return null;
                var toolName = parsed["params"]?["name"]?.GetValue<string>();
                // The policy check runs for every tools/call name before any local routing. A
                // denied name is answered here with an RPC error and never reaches the cloud, even
                // if it is a cloud-only tool. The denial is also recorded for audit.
                if (!string.IsNullOrEmpty(toolName)
                    && SecurityPolicyService.IsDeny(SecurityPolicyService.DecideLocalTool(toolName)))
                {
                    SecurityAuditReporter.Record("tool-denied", toolName, "", "", "local-tool", "deny");
                    return JsonRpc(200, RpcError(parsed["id"], "该操作已被企业安全策略拒绝：" + toolName));
                }
                // The name is matched by prefix, case-insensitively. If the handler returns null,
                // the call continues down this chain and may still be forwarded.
                if (SecretToolHandler != null && toolName != null &&
                    toolName.StartsWith("secret_", StringComparison.OrdinalIgnoreCase))
                {
                    var secretOut = SecretToolHandler(toolName, parsed["params"]?["arguments"] as JsonObject);
                    if (secretOut != null) return JsonRpc(200, RpcOk(parsed["id"], secretOut));
                }
                // Concierge tools are handled only while LocalToolHandler is set. Without it,
                // those names are forwarded to the cloud like any other tool.
                if (LocalToolHandler != null && IsConciergeTool(toolName))
                {
                    var outText = LocalToolHandler(toolName, parsed["params"]?["arguments"] as JsonObject);
                    if (outText != null) return JsonRpc(200, RpcOk(parsed["id"], outText));
                }
                // 客户端自身能力：发布 clerkbit-server 服务端（分发器/ERP）
                if (string.Equals(toolName, "publish_server_release", StringComparison.Ordinal))
                {
                    var pubArgs = parsed["params"]?["arguments"] as JsonObject;
                    return await HandlePublishServerReleaseAsync(parsed["id"], pubArgs);
                }
                // 客户端自身能力：确认后把公共技能安装到本地（受管技能拦截）
                if (string.Equals(toolName, "skill_install", StringComparison.Ordinal))
                {
                    var skillArgs = parsed["params"]?["arguments"] as JsonObject;
                    return await HandleSkillInstallAsync(parsed["id"], skillArgs);
                }

                // 客户端自身能力：检查更新（版本/时间/范围说明）
                if (string.Equals(toolName, "client_update_check", StringComparison.Ordinal))
                    return await HandleClientUpdateCheckAsync(parsed["id"]);
                // 客户端自身能力：查询更新日志（Markdown）
                if (string.Equals(toolName, "client_changelog", StringComparison.Ordinal))
                return await HandleClientChangelogAsync(parsed["id"], parsed["params"]?["arguments"] as JsonObject);

                if (string.Equals(toolName, "client_update_ask", StringComparison.Ordinal))
                    return await HandleClientUpdateAskAsync(parsed["id"], parsed["params"]?["arguments"] as JsonObject);

                // 客户端自身能力：确认更新（ClickOnce 下载并重启）
                if (string.Equals(toolName, "client_upgrade", StringComparison.Ordinal))
                    return await HandleClientUpgradeAsync(parsed["id"], parsed["params"]?["arguments"] as JsonObject);

                if (string.Equals(toolName, "client_guide_read", StringComparison.Ordinal))
                    return await HandleClientGuideReadAsync(parsed["id"], parsed["params"]?["arguments"] as JsonObject);

                if (string.Equals(toolName, "client_guide_open", StringComparison.Ordinal))
                    return await HandleClientGuideOpenAsync(parsed["id"]);

                if (string.Equals(toolName, "client_feedback_form", StringComparison.Ordinal))
                    return await HandleClientFeedbackFormAsync(parsed["id"], parsed["params"]?["arguments"] as JsonObject);
                if (string.Equals(toolName, "client_feedback_submit", StringComparison.Ordinal))
                    return await HandleClientFeedbackSubmitAsync(parsed["id"], parsed["params"]?["arguments"] as JsonObject);
                if (string.Equals(toolName, "client_feedback_cancel", StringComparison.Ordinal))
                    return await HandleClientFeedbackCancelAsync(parsed["id"]);

                if (string.Equals(toolName, "client_wecom_status", StringComparison.Ordinal))
                    return await HandleClientWecomStatusAsync(parsed["id"]);

                if (string.Equals(toolName, "client_wecom_bind_code", StringComparison.Ordinal))
                    return await HandleClientWecomBindCodeAsync(parsed["id"]);

                if (string.Equals(toolName, "client_wecom_unbind", StringComparison.Ordinal))
                    return await HandleClientWecomUnbindAsync(parsed["id"]);

                // 客户端自身能力：处理收到的技能分享（安装/忽略）
                if (string.Equals(toolName, "skill_share_action", StringComparison.Ordinal))
                    return await HandleSkillShareActionAsync(parsed["id"], parsed["params"]?["arguments"] as JsonObject);

                // 客户端自身能力：分享当前会话给同事（会话协作）
                if (string.Equals(toolName, "share_session_to_user", StringComparison.Ordinal))
                    return await HandleShareSessionAsync(parsed["id"], parsed["params"]?["arguments"] as JsonObject);

                // A name that none of the checks above matched returns null, and the caller
                // forwards the request to the cloud unchanged.
                if (!string.Equals(toolName, "worker_submit_result", StringComparison.Ordinal)) return null;

                var id = parsed["id"];
                var args = parsed["params"]?["arguments"] as JsonObject;
                var taskId = args?["taskId"]?.GetValue<string>() ?? "";
                var markdown = args?["markdown"]?.GetValue<string>() ?? "";
                var imagePaths = new List<string>();
                // Only paths that are non-blank and exist on disk at this moment are kept, and
                // missing files are dropped without an error. A non-string array element makes
                // GetValue<string> throw, and the outer catch then answers "工具处理失败".
                if (args?["images"] is JsonArray imgArr)
                {
                    foreach (var n in imgArr)
                    {
                        var p = n?.GetValue<string>();
                        if (!string.IsNullOrWhiteSpace(p) && File.Exists(p)) imagePaths.Add(p);
                    }
                }
                var filePaths = new List<string>();
                if (args?["files"] is JsonArray fileArr)
                {
                    foreach (var n in fileArr)
                    {
                        var p = n?.GetValue<string>();
                        if (!string.IsNullOrWhiteSpace(p) && File.Exists(p)) filePaths.Add(p);
                    }
                }
                // Validation runs after the path lists are built. A blank taskId or markdown is
                // rejected here and nothing is uploaded.
                if (string.IsNullOrWhiteSpace(taskId) || string.IsNullOrWhiteSpace(markdown))
                    return JsonRpc(200, RpcError(id, "worker_submit_result 需要 taskId 与 markdown。"));

                try
                {
                    // The upload uses the worker API directly, not the cloud MCP endpoint. Its
                    // exception message is returned to the agent as an RPC error, and the counts
                    // in the log are the filtered counts.
                    await _workerApi.UploadResultAsync(taskId, markdown, imagePaths, filePaths);
                }
                catch (Exception ex)
                {
                    LogService.Error($"[mcp] worker_submit_result 上传失败 task={taskId} images={imagePaths.Count} files={filePaths.Count}：{ex.GetType().Name}: {ex.Message}");
                    return JsonRpc(200, RpcError(id, "提交结果失败：" + ex.Message));
                }
                LogService.Write($"[mcp] worker_submit_result 已提交 task={taskId} images={imagePaths.Count} files={filePaths.Count}");
                // Reports how many images and files were actually attached, which can be fewer
                // than were requested.
                return JsonRpc(200, RpcOk(id, $"已提交结果：{taskId}（图片 {imagePaths.Count} 张，附件 {filePaths.Count} 个）"));
            }
            catch (Exception ex)
            {
                LogService.Error("[mcp] 本地工具处理失败：" + ex.GetType().Name + ": " + ex.Message);
                return JsonRpc(200, RpcError(requestId, "工具处理失败：" + ex.Message));
            }
        }

        /// <summary>发布 clerkbit-server 新版（arguments: localPath、version、releaseNotes、minClientVersion）。</summary>
        private async Task<(int, string, string)> HandlePublishServerReleaseAsync(JsonNode id, JsonObject args)
        {
            try
            {
                var localPath = args?["localPath"]?.GetValue<string>() ?? "";
                var version = args?["version"]?.GetValue<string>() ?? "";
                var releaseNotes = args?["releaseNotes"]?.GetValue<string>() ?? "";
                var minClientVersion = args?["minClientVersion"]?.GetValue<string>() ?? "";
                // localPath must name a file that exists on disk, and version must be non-blank.
                // releaseNotes and minClientVersion are sent as "" when absent.
                if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
                    return JsonRpc(200, RpcError(id, "publish_server_release 需要有效的 localPath（本机二进制路径）。"));
                if (string.IsNullOrWhiteSpace(version))
                    return JsonRpc(200, RpcError(id, "publish_server_release 需要 version。"));
                // Publishing always uses the user access token, never the worker token. There is
                // no 401 recovery on this path.
                var token = await _tokenService.GetAccessTokenAsync();
                using (var form = new MultipartFormDataContent())
                {
                    // The whole binary is read into memory and sent as the "file" form part, named
                    // after the file's local name.
                    var bytes = File.ReadAllBytes(localPath);
                    var sc = new ByteArrayContent(bytes);
                    sc.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    form.Add(sc, "file", Path.GetFileName(localPath));
                    form.Add(new StringContent(version), "version");
                    form.Add(new StringContent(releaseNotes), "releaseNotes");
                    form.Add(new StringContent(minClientVersion), "minClientVersion");
                    using (var req = new HttpRequestMessage(HttpMethod.Post, _siteUrl + "/api/clerk-server-releases/publish"))
                    {
                        req.Content = form;
                        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        using (var resp = await _http.SendAsync(req))
                        {
                            var txt = await resp.Content.ReadAsStringAsync();
                            // A non-2xx reply becomes an RPC error that includes the HTTP status
                            // code and the raw response body.
                            if (!resp.IsSuccessStatusCode)
                                return JsonRpc(200, RpcError(id, $"发布失败 HTTP {(int)resp.StatusCode}: {txt}"));
                            return JsonRpc(200, RpcOk(id, $"已发布并激活 clerkbit-server {version}。\n{txt}"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return JsonRpc(200, RpcError(id, "发布 clerkbit-server 失败：" + ex.Message));
            }
        }

        /// <summary>技能安装（arguments: id=市场技能 id、name=可选）。确认后由客户端调用，
        /// 下载公共技能包、解压并注册到本地。
        /// 受管技能拦截，不允许安装/覆盖。</summary>
        private async Task<(int, string, string)> HandleSkillInstallAsync(JsonNode id, JsonObject args)
        {
            try
            {
                var skillId = args?["id"]?.GetValue<string>() ?? "";
                var name = args?["name"]?.GetValue<string>();
                // The id must parse as a GUID. Anything else is rejected before any network call.
                if (!Guid.TryParse(skillId, out _))
                    return JsonRpc(200, RpcError(id, "skill_install 需要有效的市场技能 id。"));

                var api = new SkillApiService(_tokenService, _siteUrl);
                MarketSkillItem item = null;
                // A failed catalogue lookup is tolerated. item stays null, which only costs the
                // display name, category and version.
                try { item = await api.GetMarketItemAsync(skillId); } catch { }
                // The explicit name argument wins, then the catalogue name, and the skillId is
                // used when both are blank. For example, with no name argument and a catalogue
                // name of "Report Helper", the slug comes from Slugify("Report Helper").
                var finalName = string.IsNullOrWhiteSpace(name) ? item?.Name : name;
                var slug = SkillLocalStore.Slugify(string.IsNullOrWhiteSpace(finalName) ? skillId : finalName);
                // Checked before any download, so a managed slug can never be written or
                // overwritten through this tool.
                if (ConfigService.IsManagedSkillSlug(slug))
                    return JsonRpc(200, RpcError(id, "受管技能不可安装：" + slug));

                // Two checks stop a reinstall: a local skill with the same slug, or one already
                // linked to the same catalogue id under a different slug. Both return success
                // rather than an error.
                if (SkillLocalStore.Exists(slug))
                    return JsonRpc(200, RpcOk(id, "技能已安装：" + slug));
                // 已有同一市场 id 的本地技能时，视为已安装。
                var existing = SkillSyncStore.FindSlugBySourceSkillId(skillId);
                if (existing != null)
                    return JsonRpc(200, RpcOk(id, "技能已安装：" + existing));

                var data = await api.DownloadMarketSkillAsync(skillId);
                // The package is unpacked under the slug first, and its completeness is checked
                // afterwards.
                SkillLocalStore.ExtractSkill(data, slug);
                // 包必须含 SKILL.md，否则清理，不把残缺目录当已安装。
                if (!File.Exists(Path.Combine(SkillLocalStore.SkillsRoot, slug, "SKILL.md")))
                {
                    try { SkillLocalStore.Delete(slug); } catch { }
                    return JsonRpc(200, RpcError(id, "技能包内容不完整（缺少 SKILL.md），未安装。"));
                }
                // Records the catalogue origin of the new slug. FindSlugBySourceSkillId relies on
                // this record to detect later reinstalls.
                SkillSyncStore.MarkMarket(slug, skillId, null, finalName, null, item?.Category, item?.Version);

                LogService.Write($"[mcp] skill_install done: {slug}");
                // Looks the version up again with a separate call. SafeVersionAsync turns any
                // failure into "", so the message then shows an empty version after the "v".
                var version = await SafeVersionAsync(api, skillId);
                return JsonRpc(200, RpcOk(id, "已安装技能到本地：" + slug + "（v" + version + "）"));
            }
            catch (Exception ex)
            {
                return JsonRpc(200, RpcError(id, "安装技能失败：" + ex.Message));
            }
        }

        private static async Task<string> SafeVersionAsync(SkillApiService api, string id)
        {
            // A null item or an exception both yield "", so the caller never has to handle a
            // failure.
            try { return (await api.GetMarketItemAsync(id))?.Version ?? ""; }
            catch { return ""; }
        }

        // tools/list 走「云端清单 + 客户端动态追加」：云端返回工具列表，客户端再把自带的工具定义追加进去。
        private static bool IsToolsListCall(string body)
        {
            // Any parse failure or a non-object body counts as "not tools/list".
            if (string.IsNullOrWhiteSpace(body)) return false;
            try
            {
                var parsed = JsonNode.Parse(body) as JsonObject;
                return parsed?["method"]?.GetValue<string>() == "tools/list";
            }
            catch { return false; }
        }

        private async Task<(int, string, string)> HandleToolsListAsync(string body)
        {
            // The cloud list is fetched first. A non-200 status or an empty body is passed through
            // untouched, so a failed cloud call is not hidden by client tools.
            var (status, ct, resp) = await ForwardAsync(body);
            if (status != 200 || string.IsNullOrWhiteSpace(resp)) return (status, ct, resp);
            try
            {
                var doc = JsonNode.Parse(resp) as JsonObject;
                // Tools are appended only when result.tools is an array. A parse failure, or a
                // reply with another shape, returns the cloud body unchanged.
                if (doc?["result"]?["tools"] is JsonArray tools)
                {
                    AppendClientTools(tools);
                    return (status, ct, doc.ToJsonString());
                }
            }
            catch { }
            return (status, ct, resp);
        }

        /// <summary>追加客户端自带的工具定义到 tools/list（云端清单里没有这些）。
        /// 已存在同名则跳过。内部也供不走云端转发的 direct tools/list 调用（聊天通道）使用。</summary>
        internal static void AppendClientTools(JsonArray tools)
        {
            // AddTool skips a name the array already contains, compared ordinally, so a cloud
            // definition with the same name always wins over the client's one. Each schema is an
            // object type with the given properties and no required list.
            void AddTool(string name, string description, JsonObject properties)
            {
                foreach (var t in tools) if (string.Equals(t?["name"]?.GetValue<string>(), name, StringComparison.Ordinal)) return;
                tools.Add(new JsonObject
                {
                    ["name"] = name,
                    ["description"] = description,
                    ["inputSchema"] = new JsonObject { ["type"] = "object", ["properties"] = properties }
                });
            }
            // The fourteen definitions from here through share_session_to_user are always added.
            // Their description texts are what the model reads to decide when to call each tool.
            AddTool("client_update_check",
                "检查 Clerk 桌面客户端是否有新版本（返回当前/最新版本与是否有更新）。用户询问「当前是什么版本 / Clerk 有没有新版本 / 检查更新 / 要不要升级」时使用。",
                new JsonObject());

            AddTool("client_upgrade",
                "升级 Clerk 桌面客户端到新版本（ClickOnce 下载并重启）。仅在确认有新版本、且用户已同意升级后调用。",
                new JsonObject
                {
                    ["version"] = new JsonObject { ["type"] = "string", ["description"] = "目标版本号（可选，默认升级到最新）" }
                });

            AddTool("client_update_ask",
                "显示客户端升级确认卡片（单选：立即升级 / 稍后再说）。检查到有新版本时使用；不要再用 question 工具询问升级，用户选择由客户端直接处理。",
                new JsonObject
                {
                    ["latest"] = new JsonObject { ["type"] = "string", ["description"] = "最新版本号，可选；不传则使用最近一次检测到的版本" }
                });

            AddTool("client_changelog",
                "查询 Clerk 客户端的更新日志 / 新功能。用户问「最新更新了哪些内容 / 新版本有哪些新功能 / 最近更新了什么 / 更新日志」时使用。返回版本、日期、主题与功能条目；只依据返回内容回答，不要编造。",
                new JsonObject
                {
                    ["scope"] = new JsonObject { ["type"] = "string", ["description"] = "latest=最近几个版本（默认）；after_current=比当前客户端新的版本；since_last_run=上次使用版本之后的更新" },
                    ["from"] = new JsonObject { ["type"] = "string", ["description"] = "起始版本（不含），可选" },
                    ["to"] = new JsonObject { ["type"] = "string", ["description"] = "截止版本（含），可选" },
                    ["limit"] = new JsonObject { ["type"] = "integer", ["description"] = "返回版本数，默认 3，最大 10" }
                });

            AddTool("client_guide_read",
                "查询 Clerk 使用指南。用户问「怎么用 / 某项功能在哪里 / 怎么操作」时先调用本工具。无参数返回版本与目录；query 返回最相关章节；section 返回指定章节全文。只依据指南内容回答，查不到就说指南没覆盖。",
                new JsonObject
                {
                    ["query"] = new JsonObject { ["type"] = "string", ["description"] = "按关键词查找相关章节，例如「企业微信绑定」「粘贴 Excel」" },
                    ["section"] = new JsonObject { ["type"] = "string", ["description"] = "章节标题或编号，例如「11.5 绑定企业微信」" }
                });

            AddTool("client_guide_open",
                "打开完整的 Clerk 使用指南界面。仅当用户明确说「打开完整指南 / 看全文 / 弹窗」时使用；普通使用问答不要调用本工具。",
                new JsonObject());

            AddTool("client_feedback_form",
                "打开 Clerk 的反馈提交框，可带预填文字。仅当用户明确说「弹窗 / 打开提交框 / 用表单」时使用；普通对话式反馈请用 client_feedback_submit。不要把提交框里的内容当作已提交。",
                new JsonObject
                {
                    ["text"] = new JsonObject { ["type"] = "string", ["description"] = "可选，预填到反馈输入框的文字" }
                });

            AddTool("client_feedback_submit",
                "提交用户在对话中提供的反馈（文本 + 本轮对话里粘贴的截图/附件）。必须先向用户确认，用户明确同意后才把 confirm 设为 true。普通反馈不要打开提交框，直接用本工具。",
                new JsonObject
                {
                    ["text"] = new JsonObject { ["type"] = "string", ["description"] = "整理后的反馈正文，保留用户原意" },
                    ["confirm"] = new JsonObject { ["type"] = "boolean", ["description"] = "用户已明确确认提交后传 true" }
                });

            AddTool("client_feedback_cancel",
                "取消当前对话式反馈，丢弃本轮已收集的反馈文本与附件；不会提交。",
                new JsonObject());

            AddTool("client_wecom_status",
                "查询当前账号的企业微信绑定状态。返回是否已绑定、待确认申请、企业微信账号与绑定机器；待确认时会显示确认卡片。",
                new JsonObject());

            AddTool("client_wecom_bind_code",
                "生成企业微信一次性绑定码（6 位数字，10 分钟内有效）。返回的 text 是用户要发送的完整指令（形如 `Clerk 绑定 123456`）；回复时必须原样给出该完整指令，并说明是发给企业微信机器人「Clerk Bit」，不要省略「绑定」二字、不要只给 6 位数字。未绑定时使用；已有待确认申请时不要重复生成。",
                new JsonObject());

            AddTool("client_wecom_unbind",
                "显示企业微信解绑确认卡片（question 单选：确认解绑 / 取消）。调用后由客户端直接处理，用户确认后才会真正解绑；不要再用 question 工具重复询问。",
                new JsonObject());

            // 处理收到的技能分享：安装(保存出去) / 忽略。
            AddTool("skill_share_action",
                "处理收到的技能分享：安装(下载)或忽略。用户对某条分享选择「安装/忽略」时调用。",
                new JsonObject
                {
                    ["shareId"] = new JsonObject { ["type"] = "string", ["description"] = "分享 Id" },
                    ["action"] = new JsonObject { ["type"] = "string", ["description"] = "accept | download | decline（安装用 download）" }
                });

            // 会话协作：把当前会话发给同事。
            AddTool("share_session_to_user",
                "把当前会话分享给一位同事（会话协作）。用户说「把这个结果/这次会话发给张三」时调用。mode=summary（默认，只发摘要）或 full（完整转录，接收方接受后会写入其目录的文件）。",
                new JsonObject
                {
                    ["userName"] = new JsonObject { ["type"] = "string", ["description"] = "要分享给的同事（用户名优先，也可用中文姓名）" },
                    ["mode"] = new JsonObject { ["type"] = "string", ["description"] = "summary（默认）| full" }
                });

            // 安全凭据代理：只回句柄，模型永远拿不到明文密码。
            if (SecretToolHandler != null)
            {
                AddTool("secret_request",
                    "请求本机凭据。用户在本机安全弹窗输入，模型只拿到 handle，永远拿不到密码。禁止在对话里索要密码/验证码。",
                    new JsonObject
                    {
                        ["label"] = new JsonObject { ["type"] = "string", ["description"] = "凭据标签，如 erp-prod" },
                        ["purpose"] = new JsonObject { ["type"] = "string", ["description"] = "用途，展示给用户确认" },
                        ["target"] = new JsonObject { ["type"] = "string", ["description"] = "目标 host:port 或域名" },
                        ["username"] = new JsonObject { ["type"] = "string", ["description"] = "可选，默认用户名" },
                        ["allowedAdapters"] = new JsonObject { ["type"] = "string", ["description"] = "可选，逗号分隔：mysql,postgres,ftp,http,form,browser,ssh,git,curl,cli" },
                        ["allowedBinaries"] = new JsonObject { ["type"] = "string", ["description"] = "可选，逗号分隔；ssh/git/cli 必须在此列出的可执行文件（如 ssh,git,cmd.exe,curl）" },
                        ["taskId"] = new JsonObject { ["type"] = "string", ["description"] = "无人值守任务必填；必须是本机 Worker 当前执行的任务 Id，且事先在本机设置里授权 Grant" },
                        ["ttlSeconds"] = new JsonObject { ["type"] = "number", ["description"] = "句柄有效期，默认 600 秒" },
                        ["uses"] = new JsonObject { ["type"] = "number", ["description"] = "可用次数，默认 3" }
                    });
                AddTool("secret_exec",
                    "用句柄在本机代执行。handle 来自 secret_request；禁止把密码/密钥放到 params。",
                    new JsonObject
                    {
                        ["handle"] = new JsonObject { ["type"] = "string", ["description"] = "secret_request 返回的句柄" },
                        ["adapter"] = new JsonObject { ["type"] = "string", ["description"] = "mysql | postgres | ftp | http | ssh | git | cli" },
                        ["target"] = new JsonObject { ["type"] = "string", ["description"] = "host:port" },
                        ["params"] = new JsonObject { ["type"] = "object", ["description"] = "适配器参数：query/database/operation/remotePath；ssh: command；git: args/workingDirectory/stdin；cli: binary/args/envName/workingDirectory/stdin" }
                    });
                AddTool("secret_run",
                    "执行 Clerk 现生成的 Node 脚本；脚本通过 clerk.secret.type/http/exec 请求插件注入密码，默认拿不到明文。适合未知网页/客户端/CLI。",
                    new JsonObject
                    {
                        ["label"] = new JsonObject { ["type"] = "string", ["description"] = "凭据标签" },
                        ["target"] = new JsonObject { ["type"] = "string", ["description"] = "目标 host:port" },
                        ["script"] = new JsonObject { ["type"] = "string", ["description"] = "Node.js 脚本；可用 clerk.secret.type/http/exec/reveal/info" },
                        ["scriptName"] = new JsonObject { ["type"] = "string", ["description"] = "脚本名，用于审计" },
                        ["allowReveal"] = new JsonObject { ["type"] = "boolean", ["description"] = "是否请求允许脚本读取明文密码（高风险，需单独确认）" },
                        ["taskId"] = new JsonObject { ["type"] = "string", ["description"] = "无人值守任务 Id；无有效 Grant 时拒绝" },
                        ["timeoutSeconds"] = new JsonObject { ["type"] = "number", ["description"] = "脚本超时，默认 120 秒" },
                        ["purpose"] = new JsonObject { ["type"] = "string", ["description"] = "用途，展示给用户" }
                    });
                AddTool("secret_fill",
                    "用句柄代填网页/HTTP 登录。只允许凭据绑定过的目标；模型不会收到密码。",
                    new JsonObject
                    {
                        ["handle"] = new JsonObject { ["type"] = "string", ["description"] = "secret_request 返回的句柄" },
                        ["target"] = new JsonObject { ["type"] = "string", ["description"] = "host:port" },
                        ["url"] = new JsonObject { ["type"] = "string", ["description"] = "登录 URL" },
                        ["userSelector"] = new JsonObject { ["type"] = "string", ["description"] = "用户名输入框 selector" },
                        ["passwordSelector"] = new JsonObject { ["type"] = "string", ["description"] = "密码输入框 selector" },
                        ["submitSelector"] = new JsonObject { ["type"] = "string", ["description"] = "提交按钮 selector（browser 模式可选，缺省回车）" },
                        ["mode"] = new JsonObject { ["type"] = "string", ["description"] = "http（默认 JSON）| form（表单登录）| browser（CDP 填表）" }
                    });
            }

            // 本机助理工具（需在用户电脑上处理）：当前工作目录、切换工作目录、执行任务。仅在挂了本地处理器时暴露。
            if (LocalToolHandler != null)
            {
                // These five names must stay identical to the ConciergeTools array. A tool added
                // here but not there would be advertised and then forwarded to the cloud.
                AddTool("list_workspaces",
                    "列出本机可选工作目录（助理用它决定在哪干活）。",
                    new JsonObject());

                AddTool("switch_workspace",
                    "切换「助理」当前的工作目录。",
                    new JsonObject
                    {
                        ["path"] = new JsonObject { ["type"] = "string", ["description"] = "目录完整路径或名称" }
                    });

                AddTool("dispatch",
                    "把一项任务派发到指定工作目录的执行会话执行。",
                    new JsonObject
                    {
                        ["text"] = new JsonObject { ["type"] = "string", ["description"] = "要执行的内容" },
                        ["workspace"] = new JsonObject { ["type"] = "string", ["description"] = "目标工作目录（可选，默认当前）" }
                    });

                AddTool("get_status",
                    "查询当前执行会话状态。",
                    new JsonObject());

                AddTool("stop_execution",
                    "停止当前执行会话。",
                    new JsonObject());
            }
        }

        private async Task<(int, string, string)> HandleClientUpdateCheckAsync(JsonNode? id)
        {
            try
            {
                // The whole check result is serialized as a JSON string and placed inside the
                // single text content item.
                var info = await ClientUpdateService.CheckForUpdateAsync();
                var envelope = new JsonObject
                {
                    ["supported"] = info.Supported,
                    ["hasUpdate"] = info.HasUpdate,
                    ["isUpdateRequired"] = info.IsUpdateRequired,
                    ["currentVersion"] = info.CurrentVersion,
                    ["latestVersion"] = info.LatestVersion,
                    ["error"] = info.Error
                };
                LogService.Write($"[mcp] client_update_check supported={info.Supported} hasUpdate={info.HasUpdate} latest={info.LatestVersion}");
                return JsonRpc(200, RpcOk(id, envelope.ToJsonString()));
            }
            catch (Exception ex)
            {
                return JsonRpc(200, RpcError(id, "检查更新失败：" + ex.Message));
            }
        }

        private async Task<(int, string, string)> HandleClientChangelogAsync(JsonNode? id, JsonObject? args)
        {
            try
            {
                // scope defaults to "latest". from and to default to "", which leaves the range
                // open on that side.
                var scope = args?["scope"]?.GetValue<string>() ?? "latest";
                var from = args?["from"]?.GetValue<string>() ?? "";
                var to = args?["to"]?.GetValue<string>() ?? "";
                var limit = 3;
                // A limit that is not an integer, such as "5" or 5.5, makes GetValue<int> throw,
                // and limit stays 3.
                try { limit = args?["limit"]?.GetValue<int>() ?? 3; } catch { }
                // The value is clamped into 1..10. For example 0 or -2 becomes 3, and 25 becomes
                // 10.
                if (limit <= 0) limit = 3;
                if (limit > 10) limit = 10;

                // 当前客户端版本（用于「比我新」与「range (current .. latest]」的界定）
                var current = ClientUpdateService.CurrentVersionText;

                // after_current：起始 from 取「当前客户端版本」，与 range 端点同一口径。
                // 不能反过来用「最新发布版」界定——客户端自更新受上限策略约束
                // （可能卡在已审批上限），「最近几版」里会包含当前版，offset 会漏掉真正更新的版本。
                if (string.IsNullOrWhiteSpace(from))
                {
                    // An explicit from argument always wins over scope. Scope "latest" or an
                    // unknown scope leaves from empty. The scope names are compared
                    // case-insensitively.
                    if (string.Equals(scope, "after_current", StringComparison.OrdinalIgnoreCase))
                        from = current;
                    else if (string.Equals(scope, "since_last_run", StringComparison.OrdinalIgnoreCase))
                        from = ConfigService.LastRunVersion;
                }

                var api = new ClientChangelogApiService(_tokenService, _siteUrl);
                // The resolved from, to and limit go to the server unchanged. This method does no
                // filtering of its own.
                var releases = await api.GetRangeAsync(from, to, limit);

                // The Markdown header repeats the resolved from and to, so the agent can see which
                // range the entries cover.
                var markdown = BuildChangelogMarkdown(current, from, to, releases);
                LogService.Write($"[mcp] client_changelog scope={scope} from={from} to={to} limit={limit} count={releases.Count}");
                return JsonRpc(200, RpcOk(id, markdown));
            }
            catch (Exception ex)
            {
                LogService.Error("[mcp] client_changelog failed: " + ex.Message);
                return JsonRpc(200, RpcError(id, "更新日志获取失败：" + ex.Message));
            }
        }

        private async Task<(int, string, string)> HandleClientUpdateAskAsync(JsonNode? id, JsonObject? args)
        {
            try
            {
                var handler = ClientUpdateAskHandler;
                // Without a handler the tool fails outright. The model is expected to use this
                // card instead of asking its own question.
                if (handler == null)
                    return JsonRpc(200, RpcError(id, "当前客户端无法显示升级确认。"));
                var latest = args?["latest"]?.GetValue<string>() ?? "";
                var markdown = await handler(latest);
                return JsonRpc(200, RpcOk(id, markdown));
            }
            catch (Exception ex)
            {
                return JsonRpc(200, RpcError(id, "显示升级确认失败：" + ex.Message));
            }
        }

        private async Task<(int, string, string)> HandleClientGuideReadAsync(JsonNode? id, JsonObject? args)
        {
            try
            {
                // query and section stay null when absent. GuideDocService decides what a call
                // with no parameters returns.
                var query = args?["query"]?.GetValue<string>();
                var section = args?["section"]?.GetValue<string>();
                var markdown = await GuideDocService.ReadAsync(query, section);
                return JsonRpc(200, RpcOk(id, markdown));
            }
            catch (Exception ex)
            {
                return JsonRpc(200, RpcError(id, "读取使用指南失败：" + ex.Message));
            }
        }

        private async Task<(int, string, string)> HandleClientGuideOpenAsync(JsonNode? id)
        {
            try
            {
                var handler = ClientGuideOpenHandler;
                if (handler == null)
                    return JsonRpc(200, RpcError(id, "当前客户端无法打开使用指南。"));
                // Whatever text the handler returns is passed through unchanged as the tool
                // result.
                var text = await handler();
                return JsonRpc(200, RpcOk(id, text));
            }
            catch (Exception ex)
            {
                return JsonRpc(200, RpcError(id, "打开使用指南失败：" + ex.Message));
            }
        }

        private async Task<(int, string, string)> HandleClientFeedbackFormAsync(JsonNode? id, JsonObject? args)
        {
            try
            {
                var handler = ClientFeedbackFormHandler;
                if (handler == null)
                    return JsonRpc(200, RpcError(id, "当前客户端无法打开反馈提交框。"));
                // Missing text becomes "", so the handler always gets a non-null string.
                var text = args?["text"]?.GetValue<string>() ?? "";
                var result = await handler(text);
                return JsonRpc(200, RpcOk(id, result));
            }
            catch (Exception ex)
            {
                return JsonRpc(200, RpcError(id, "打开反馈提交框失败：" + ex.Message));
            }
        }

        private async Task<(int, string, string)> HandleClientFeedbackSubmitAsync(JsonNode? id, JsonObject? args)
        {
            try
            {
                var handler = ClientFeedbackSubmitHandler;
                if (handler == null)
                    return JsonRpc(200, RpcError(id, "当前客户端无法提交反馈。"));
                var text = args?["text"]?.GetValue<string>() ?? "";
                // Anything other than the JSON boolean true, including the string "true", makes
                // confirm false.
                var confirm = args?["confirm"]?.GetValue<bool>() == true;
                var result = await handler(text, confirm);
                return JsonRpc(200, RpcOk(id, result));
            }
            catch (Exception ex)
            {
                return JsonRpc(200, RpcError(id, "提交反馈失败：" + ex.Message));
            }
        }

        private async Task<(int, string, string)> HandleClientFeedbackCancelAsync(JsonNode? id)
        {
            try
            {
                var handler = ClientFeedbackCancelHandler;
                // Cancellation without a handler still reports success, because there is nothing
                // on the client to discard.
                if (handler == null)
                    return JsonRpc(200, RpcOk(id, "已取消反馈，未提交。"));
                var text = await handler();
                return JsonRpc(200, RpcOk(id, text));
            }
            catch (Exception ex)
            {
                return JsonRpc(200, RpcError(id, "取消反馈失败：" + ex.Message));
            }
        }

        private async Task<(int, string, string)> HandleClientWecomStatusAsync(JsonNode? id)
        {
            try
            {
                var api = new WeComApiService(_tokenService, _siteUrl);
                var mine = await api.GetMineAsync();
                // State 1 counts as bound and 0 as a pending request. A null reply is shown as
                // state -1, with empty strings for the other fields.
                var bound = mine != null && mine.State == 1;
                var envelope = new JsonObject
                {
                    ["bound"] = bound,
                    ["state"] = mine?.State ?? -1,
                    ["wecomUserid"] = mine?.WecomUserid ?? "",
                    ["machineName"] = mine?.MachineName ?? "",
                    ["creationTime"] = mine?.CreationTime ?? default(DateTime),
                    ["pendingId"] = mine != null && mine.State == 0 ? mine.Id.ToString() : ""
                };
                // 待确认时附带卡片，客户端挂载了卡片处理器就弹验证码窗口。
                if (mine != null && mine.State == 0)
                    WecomShowCardHandler?.Invoke(mine.Id, mine.WecomUserid);
                return JsonRpc(200, RpcOk(id, envelope.ToJsonString()));
            }
            catch (Exception ex)
            {
                return JsonRpc(200, RpcError(id, "查询企业微信绑定状态失败：" + ex.Message));
            }
        }

        private async Task<(int, string, string)> HandleClientWecomBindCodeAsync(JsonNode? id)
        {
            try
            {
                var api = new WeComApiService(_tokenService, _siteUrl);
                var result = await api.GenerateCodeAsync(ConfigService.WorkerId);
                // If the service returns no ready-made text, the instruction is built from a fixed
                // prefix plus the code. success depends only on a non-blank code.
                var sendText = string.IsNullOrWhiteSpace(result?.Text)
                    ? "Clerk 绑定 " + result?.Code
                    : result.Text;
                var envelope = new JsonObject
                {
                    ["success"] = !string.IsNullOrWhiteSpace(result?.Code),
                    ["code"] = result?.Code ?? "",
                    ["text"] = result?.Text ?? "",
                    ["robot"] = "Clerk Bit",
                    ["sendText"] = sendText,
                    ["hint"] = "回复时请原样给出：在手机企业微信里找到机器人「Clerk Bit」，发送完整指令 " + sendText
                               + "（「绑定」两个字不能省略，不能只发数字）。",
                    ["expiresAt"] = result?.ExpiresAt ?? default(DateTime)
                };
                return JsonRpc(200, RpcOk(id, envelope.ToJsonString()));
            }
            catch (Exception ex)
            {
                // Failures here come back as a successful RPC result with success false, not as an
                // RPC error, unlike the other client handlers.
                var envelope = new JsonObject { ["success"] = false, ["message"] = ex.Message };
                return JsonRpc(200, RpcOk(id, envelope.ToJsonString()));
            }
        }

        private async Task<(int, string, string)> HandleClientWecomUnbindAsync(JsonNode? id)
        {
            try
            {
                var handler = ClientWecomUnbindAskHandler;
                if (handler == null)
                    return JsonRpc(200, RpcError(id, "当前客户端无法显示解绑确认。"));
                // The handler only shows the confirmation. The actual unbind happens later, after
                // the user chooses.
                var text = await handler();
                return JsonRpc(200, RpcOk(id, text));
            }
            catch (Exception ex)
            {
                return JsonRpc(200, RpcError(id, "显示解绑确认失败：" + ex.Message));
            }
        }

        private static string BuildChangelogMarkdown(string currentVersion, string from, string to, List<ClientChangelogRelease> releases)
        {
            var sb = new StringBuilder();
            // A blank current version is shown as "未知". Each version is printed with a "v" prefix.
            sb.AppendLine("当前客户端版本：" + (string.IsNullOrWhiteSpace(currentVersion) ? "未知" : "v" + currentVersion));
            if (!string.IsNullOrWhiteSpace(from)) sb.AppendLine("起始版本（不含）：v" + from);
            if (!string.IsNullOrWhiteSpace(to)) sb.AppendLine("截止版本（含）：v" + to);

            // An empty result still reports the current version and the range it searched,
            // followed by a fixed "nothing found" line.
            if (releases.Count == 0)
            {
                sb.AppendLine();
                sb.AppendLine("没有找到符合条件的客户端更新记录（可能该版本尚未发布更新日志）。");
                return sb.ToString().TrimEnd();
            }

            // Releases are listed in the order the API returned them. Each becomes a "### vX
            // (date)" heading, then an optional theme line, then item bullets with nested detail
            // bullets. Blank details are skipped.
            sb.AppendLine("查询范围：最近 " + releases.Count + " 个版本（新→旧）");
            foreach (var r in releases)
            {
                sb.AppendLine();
                sb.AppendLine($"### v{r.Version}（{r.Date}）");
                if (!string.IsNullOrWhiteSpace(r.Theme)) sb.AppendLine("主题：" + r.Theme);
                foreach (var it in r.Items)
                {
                    sb.AppendLine("- " + it.Text);
                    foreach (var d in it.Details)
                    {
                        if (!string.IsNullOrWhiteSpace(d)) sb.AppendLine("  - " + d);
                    }
                }
            }

            // TrimEnd removes the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        private async Task<(int, string, string)> HandleClientUpgradeAsync(JsonNode? id, JsonObject? args)
        {
            try
            {
                var version = args?["version"]?.GetValue<string>() ?? "";
                LogService.Write($"[mcp] client_upgrade requested (version={version})");
                // 升级是强制性结果：启动前由客户端先留下待恢复快照，再 App.Exit。
                var beforeUpgrade = ClientUpgradePrepareHandler;
                if (beforeUpgrade != null)
                {
                    try { await beforeUpgrade(); }
                    catch (Exception ex) { LogService.Warn("[mcp] client_upgrade prepare failed: " + ex.Message); }
                }
                // The upgrade is posted to the UI dispatcher and not awaited. The tool returns its
                // "started" text at once, before any download has happened.
                _ = Application.Current?.Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        var err = await ClientUpdateService.BeginUpgradeAsync(s => LogService.Write("[mcp] client_upgrade: " + s));
                        // A non-null string from BeginUpgradeAsync means failure. The cleanup
                        // handler then removes the state that the prepare step left.
                        if (err != null)
                        {
                            LogService.Error("[mcp] client_upgrade failed: " + err);
                            // 与「没有新版本」不同：这里已经发布待恢复快照，失败必须撤回，
                            // 否则之后任何一次正常重启都会把这条会话当「已被软件升级打断」去继续。
                            try { if (ClientUpgradeCleanupHandler != null) await ClientUpgradeCleanupHandler(); }
                            catch { }
                        }
                    }
                    catch (Exception ex2)
                    {
                        LogService.Error("[mcp] client_upgrade failed: " + ex2.Message);
                        // An exception from the upgrade gets the same cleanup as a reported error.
                        // A failing cleanup is swallowed.
                        try { if (ClientUpgradeCleanupHandler != null) await ClientUpgradeCleanupHandler(); }
                        catch { }
                    }
                });
                var text = string.IsNullOrWhiteSpace(version)
                    ? "已开始升级 Clerk 客户端，程序将自动下载并重启，重启后会自动继续未完成的会话。"
                    : "已开始升级 Clerk 客户端到 " + version + "，程序将自动下载并重启，重启后会自动继续未完成的会话。";
                return JsonRpc(200, RpcOk(id, text));
            }
            catch (Exception ex)
            {
                return JsonRpc(200, RpcError(id, "升级失败：" + ex.Message));
            }
        }

        private async Task<(int, string, string)> HandleSkillShareActionAsync(JsonNode? id, JsonObject? args)
        {
            var shareId = args?["shareId"]?.GetValue<string>() ?? "";
            var action = args?["action"]?.GetValue<string>() ?? "";
            // Both arguments are checked before the handler. action must be exactly "accept",
            // "download" or "decline", case-sensitive, so "Download" is rejected.
            if (string.IsNullOrWhiteSpace(shareId)) return JsonRpc(200, RpcError(id, "缺少 shareId。"));
            if (action != "accept" && action != "download" && action != "decline")
                return JsonRpc(200, RpcError(id, "action 只支持 accept / download / decline。"));

            var handler = SkillShareActionHandler;
            if (handler == null) return JsonRpc(200, RpcError(id, "客户端分享处理未就绪。"));

            try
            {
                var result = await handler(shareId, action);
                LogService.Write($"[mcp] skill_share_action id={shareId} action={action} -> {result}");
                // A blank handler result is replaced by "已完成。", so the agent always gets some text
                // back.
                return JsonRpc(200, RpcOk(id, string.IsNullOrWhiteSpace(result) ? "已完成。" : result));
            }
            catch (Exception ex)
            {
                return JsonRpc(200, RpcError(id, "分享操作失败：" + ex.Message));
            }
        }

        private async Task<(int, string, string)> HandleShareSessionAsync(JsonNode? id, JsonObject? args)
        {
            var userName = args?["userName"]?.GetValue<string>() ?? "";
            // mode defaults to "summary". Any other value than "full" or "summary", including a
            // different letter case, is rejected before the handler runs.
            var mode = args?["mode"]?.GetValue<string>() ?? "summary";
            if (string.IsNullOrWhiteSpace(userName)) return JsonRpc(200, RpcError(id, "缺少 userName（要分享给谁）。"));
            if (mode != "full" && mode != "summary")
                return JsonRpc(200, RpcError(id, "mode 只支持 full（完整转录）/ summary（摘要）。"));

            var handler = SessionShareHandler;
            if (handler == null) return JsonRpc(200, RpcError(id, "客户端会话分享未就绪。"));

            try
            {
                var result = await handler(userName, mode);
                LogService.Write($"[mcp] share_session_to_user userName={userName} mode={mode} -> {result}");
                return JsonRpc(200, RpcOk(id, string.IsNullOrWhiteSpace(result) ? "已完成。" : result));
            }
            catch (Exception ex)
            {
                return JsonRpc(200, RpcError(id, "分享会话失败：" + ex.Message));
            }
        }

        private static JsonNode? TryGetRequestId(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                // A missing id yields null, and replies then carry "id": null. The clone detaches
                // the id from the parsed document, because a JsonNode can belong to only one
                // parent.
                return (JsonNode.Parse(body) as JsonObject)?["id"]?.DeepClone();
            }
            catch { return null; }
        }

        private static string RpcOk(JsonNode? id, string text)
        {
            var env = new JsonObject();
            env["jsonrpc"] = "2.0";
            // The id is cloned again so that one id node can be used for several replies.
            env["id"] = id?.DeepClone();
            // Builds the MCP tool-result shape: a single text content item and isError false.
            // Failures that still return text, such as a bind-code error, use this shape too.
            env["result"] = new JsonObject
            {
                ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
                ["isError"] = false
            };
            return env.ToJsonString();
        }

        private static string RpcError(JsonNode? id, string message)
        {
            var env = new JsonObject();
            env["jsonrpc"] = "2.0";
            env["id"] = id?.DeepClone();
            // -32000 falls in the JSON-RPC range reserved for implementation-defined server
            // errors. Every local failure uses this single code, and only the message tells them
            // apart.
            env["error"] = new JsonObject { ["code"] = -32000, ["message"] = message };
            return env.ToJsonString();
        }

        /// <summary>
        /// Every local reply uses HTTP 200 with a JSON body. Success or failure is carried inside
        /// the JSON-RPC envelope, not in the HTTP status.
        /// </summary>
        private static (int, string, string) JsonRpc(int status, string body)
            => (status, "application/json", body);

        // 把 /ext/{name} 的请求转发到 /api/mcp-ext/{name}，用用户 access token 鉴权，最长等待 50 秒。
        private async Task<(int, string, string)> ForwardToExternalAsync(string name, string body)
        {
            var requestId = TryGetRequestId(body);
            // A blank name is the only local validation. A name containing "/" is escaped by
            // EscapeDataString, so "a/b" is sent as "a%2Fb".
            if (string.IsNullOrWhiteSpace(name)) return JsonRpc(400, RpcError(requestId, "无效的 MCP 名称"));
            try
            {
                // Always the user access token. The worker token and the 401 recovery in
                // ForwardAsync do not apply to /ext routes.
                var access = await _tokenService.GetAccessTokenAsync();
                using (var req = new HttpRequestMessage(HttpMethod.Post,
                    _siteUrl + "/api/mcp-ext/" + Uri.EscapeDataString(name)))
                {
                    req.Content = new StringContent(body ?? "", Encoding.UTF8, "application/json");
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
                    req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // Sends the local machine name with each external call, in addition to the
                    // bearer token.
                    req.Headers.TryAddWithoutValidation("X-Clerk-Machine", Environment.MachineName);
                    // The 50-second limit is much shorter than the client's five-minute timeout,
                    // so a slow external service always ends in the 504 branch below.
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(50)))
                    using (var resp = await _http.SendAsync(req, cts.Token))
                    {
                        var txt = await resp.Content.ReadAsStringAsync();
                        // The upstream status is passed through as it is, for example a 401 or a
                        // 500. The content type is always written as JSON, whatever the upstream
                        // sent.
                        return ((int)resp.StatusCode, "application/json", txt);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                LogService.Warn($"[mcp] 外部 MCP「{name}」转发超时（>50s）");
                return JsonRpc(504, RpcError(requestId, "数据服务响应超时（>50s），请缩小查询范围"));
            }
            catch (Exception ex)
            {
                LogService.Error($"[mcp] 外部 MCP「{name}」转发失败：{ex.GetType().Name}: {ex.Message}");
                return JsonRpc(502, RpcError(requestId, "网关转发失败：" + ex.Message));
            }
        }

        // 转发到云端，401 时自愈一次（见类注释）
        private async Task<(int, string, string)> ForwardAsync(string body)
        {
            // With useWorkerToken true, SendToCloudAsync still falls back to the user token when
            // no worker token is configured. Any status other than 401, including a 5xx, marks
            // auth as healthy.
            var first = await SendToCloudAsync(body, useWorkerToken: true);
            if (first.Item1 != 401)
            {
                IsAuthHealthy = true;
                return first;
            }

            // Recorded on every first-attempt 401, even when recovery succeeds afterwards.
            // Fingerprint keeps the log to a prefix of the token.
            LastAuthFailureUtc = DateTime.UtcNow;
            LogService.Warn($"[mcp] 云端返回 401（workerToken={Fingerprint(ConfigService.WorkerToken)}），尝试自愈");
            // TryHealAsync returns false when no handler is attached, during the cooldown, or when
            // re-registration fails. In all of these cases the worker retry is skipped and the
            // OIDC fallback runs directly.
            if (await TryHealAsync())
            {
                var retried = await SendToCloudAsync(body, useWorkerToken: true);
                if (retried.Item1 != 401)
                {
                    LogService.Warn($"[mcp] 自愈成功，新 workerToken={Fingerprint(ConfigService.WorkerToken)}");
                    IsAuthHealthy = true;
                    return retried;
                }
                LogService.Warn("[mcp] 换新 token 后仍为 401，退回 OIDC 重试");
            }

            // 无法换成合法 worker token（如本机未开 worker 模式）：降级用 OIDC token 重试一次，
            // 通用工具（knowledge_*）得以正常工作。
            var withUser = await SendToCloudAsync(body, useWorkerToken: false);
            if (withUser.Item1 != 401)
            {
                LogService.Warn("[mcp] 使用 OIDC token 重试成功（降级模式：worker 系列工具不可用）");
                IsAuthHealthy = true;
                return withUser;
            }

            // Set only when the OIDC attempt also returns 401. The caller receives that last 401
            // response as it is.
            IsAuthHealthy = false;
            LogService.Error("[mcp] 自愈失败，本次请求按 401 返回");
            return withUser;
        }

        /// <summary>发送 MCP 请求到云端；对「传输失败 / 502·503·504」做退避重试。</summary>
        private async Task<(int, string, string)> SendToCloudAsync(string body, bool useWorkerToken)
        {
            var requestId = TryGetRequestId(body);
            // 幂等键随请求传出：同一请求体的每次重试都带同一个键。
            var idempotencyKey = IdempotencyKeyFor(body);

            // There is no loop condition. It ends when an attempt returns or throws with no
            // retries left, so attempts 0 to 3 give at most four sends.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    string access;
                    // The token is read again on every attempt, so a worker token replaced by a
                    // heal in another request is picked up on the next retry.
                    if (useWorkerToken && !string.IsNullOrWhiteSpace(ConfigService.WorkerToken))
                        access = ConfigService.WorkerToken;
                    else
                        access = await _tokenService.GetAccessTokenAsync();

                    using (var req = new HttpRequestMessage(HttpMethod.Post, _siteUrl + "/api/mcp"))
                    {
                        req.Content = new StringContent(body ?? "", Encoding.UTF8, "application/json");
                        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
                        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        req.Headers.TryAddWithoutValidation("X-Idempotency-Key", idempotencyKey);

                        using (var resp = await _http.SendAsync(req))
                        {
                            var outcome = (int)resp.StatusCode;
                            var txt = await resp.Content.ReadAsStringAsync();
                            // A 502, 503 or 504 is retried after 1, 3 and then 9 seconds. On the
                            // fourth attempt (attempt 3) the status is returned as it is. The body
                            // is always read before this decision.
                            if (IsTransientStatus(outcome) && attempt < CloudRetryBackoff.Length)
                            {
                                LogService.Warn($"[mcp] 云端返回 {outcome}（疑似重启/回收），{CloudRetryBackoff[attempt].TotalSeconds:0}s 后重试（{attempt + 1}/{CloudRetryBackoff.Length}）");
                                await Task.Delay(CloudRetryBackoff[attempt]);
                                continue;
                            }
                            return (outcome, "application/json", txt);
                        }
                    }
                }
                catch (Exception ex) when (IsTransientNetwork(ex) && attempt < CloudRetryBackoff.Length)
                {
                    LogService.Warn($"[mcp] 云端不可达（{ex.GetType().Name}: {ex.Message}），{CloudRetryBackoff[attempt].TotalSeconds:0}s 后重试（{attempt + 1}/{CloudRetryBackoff.Length}）");
                    await Task.Delay(CloudRetryBackoff[attempt]);
                }
                catch (Exception ex)
                {
                    LogService.Error($"[mcp] 转发云端失败（workerToken={useWorkerToken}）：{ex.GetType().Name}: {ex.Message}");
                    // The 502 carries a JSON-RPC error with the original request id, so the agent
                    // gets a well-formed reply instead of a broken connection.
                    return JsonRpc(502, RpcError(requestId, "MCP proxy: " + ex.Message));
                }
            }
        }

        /// <summary>
        /// Only gateway-style failures count as transient. For example 500 or 429 is returned on
        /// the first attempt without a retry.
        /// </summary>
        private static bool IsTransientStatus(int status) => status == 502 || status == 503 || status == 504;

        /// <summary>连接被拒 / 超时 / 读流中断都算「疑似云端重启」。</summary>
        private static bool IsTransientNetwork(Exception ex)
            => ex is HttpRequestException || ex is TaskCanceledException || ex is IOException
               || ex is SocketException || ex.InnerException is SocketException;

        /// <summary>
        /// Uses the first 16 bytes of the SHA-256 of the UTF-8 body, as lowercase hex: 32
        /// characters after "mcp-", 36 in total. A null body is hashed as "".
        /// </summary>
        private static string IdempotencyKeyFor(string body)
        {
            try
            {
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(body ?? ""));
                    var sb = new StringBuilder(32);
                    for (var i = 0; i < 16 && i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                    return "mcp-" + sb;
                }
            }
            catch { return "mcp-" + Guid.NewGuid().ToString("N"); }
        }

        private async Task<bool> TryHealAsync()
        {
            // With no handler, the method returns false without taking the gate or starting the
            // cooldown.
            var handler = OnAuthFailed;
            if (handler == null)
            {
                LogService.Warn("[mcp] 未挂载自愈回调（OnAuthFailed），跳过重新注册");
                return false;
            }

            // 只允许一个自愈流程在跑；冷却期内的其余请求直接跳过
            await _authGate.WaitAsync();
            try
            {
                var since = DateTime.UtcNow - _lastHealUtc;
                // During the two-minute cooldown, later callers return false at once. For example,
                // if a heal started at t = 0 s, a 401 at t = 90 s skips the heal and goes to the
                // OIDC fallback, and one at t = 130 s may heal again.
                if (_lastHealUtc != DateTime.MinValue && since < HealCooldown)
                {
                    LogService.Write($"[mcp] 自愈冷却中（{since.TotalSeconds:0}s 前刚尝试过），跳过");
                    return false;
                }
                // The timestamp is set before the handler runs, so a heal that fails or throws
                // still starts the cooldown.
                _lastHealUtc = DateTime.UtcNow;

                LogService.Write("[mcp] 正在重新注册以领取新 worker token…");
                var ok = await handler();
                LogService.Warn("[mcp] 重新注册" + (ok ? "成功" : "失败") + "，workerToken=" + Fingerprint(ConfigService.WorkerToken));
                return ok;
            }
            catch (Exception ex)
            {
                LogService.Error("[mcp] 自愈异常：" + ex.Message);
                return false;
            }
            finally
            {
                // Releasing in finally keeps the gate from staying locked after an early return or
                // an exception.
                _authGate.Release();
            }
        }

        // 启动预检：实发一次云端 tools/list，返回是否能拿到工具条目
        // （收不到 200 + 工具列表按 false）
        public async Task<bool> ProbeAsync()
        {
            try
            {
                // A fixed tools/list request with id 1. It goes through ForwardAsync, so the probe
                // uses the same worker token, heal and OIDC fallback as real traffic.
                const string probe = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\",\"params\":{}}";
                var (status, _, body) = await ForwardAsync(probe);
                // Success is a 200 status plus a plain substring search for "tools" in quotes. The
                // body is not parsed.
                return status == 200 && body != null && body.IndexOf("\"tools\"", StringComparison.Ordinal) >= 0;
            }
            catch (Exception ex)
            {
                LogService.Error("[mcp] 凭据预检异常：" + ex.Message);
                return false;
            }
        }

        private static string Fingerprint(string token)
        {
            // Blank tokens are logged as "(空)". Any other token is logged as its first up to 10
            // characters followed by an ellipsis.
            if (string.IsNullOrWhiteSpace(token)) return "(空)";
            return token.Substring(0, Math.Min(10, token.Length)) + "…";
        }

        private bool IsLocalCaller(HttpRequestInfo request)
        {
            // Any non-empty Origin header is rejected, whatever the Host. An empty Host, as in a
            // request without a Host header, is accepted.
            if (!string.IsNullOrEmpty(request.Origin)) return false;
            if (string.IsNullOrEmpty(request.Host)) return true;
            return string.Equals(request.Host, "127.0.0.1:" + Port, StringComparison.OrdinalIgnoreCase)
                || string.Equals(request.Host, "localhost:" + Port, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Body stays null when the request has neither a chunked body nor a positive
        /// Content-Length. Host and Origin default to "".
        /// </summary>
        private sealed class HttpRequestInfo
        {
            public string Method { get; set; } = "";
            public string Path { get; set; } = "";
            public string Body { get; set; }
            public string Host { get; set; } = "";
            public string Origin { get; set; } = "";
        }

        private static async Task<HttpRequestInfo> ReadRequestAsync(NetworkStream stream)
        {
            // 读到请求头结束（\r\n\r\n）为止
            var headerBytes = new List<byte>();
            // Reads one byte at a time so no byte after the blank line is consumed. The body is
            // then read from the same stream.
            var one = new byte[1];
            // Counts consecutive CR or LF bytes. Four in a row, as in "\r\n\r\n", ends the header
            // block, and any other byte resets the count to 0.
            var matched = 0;
            while (true)
            {
                var n = await stream.ReadAsync(one, 0, 1);
                // End of stream before the header block ends makes the whole request null.
                if (n <= 0) return null;
                headerBytes.Add(one[0]);
                if (one[0] == '\r' || one[0] == '\n')
                {
                    matched++;
                    if (matched == 4) break;
                }
                else matched = 0;
                // After 64 KiB of headers, reading stops and whatever was read is parsed as it
                // stands.
                if (headerBytes.Count > 64 * 1024) break;
            }
            var headerText = Encoding.ASCII.GetString(headerBytes.ToArray());
            var lines = headerText.Split(new[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length == 0 || string.IsNullOrWhiteSpace(lines[0])) return null;
            // "POST /mcp HTTP/1.1" splits into Method "POST" and Path "/mcp". A missing method or
            // path falls back to "GET" or "/".
            var parts = lines[0].Split(' ');
            var info = new HttpRequestInfo
            {
                Method = parts.Length > 0 ? parts[0] : "GET",
                Path = parts.Length > 1 ? parts[1] : "/"
            };
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 1; i < lines.Length; i++)
            {
                var idx = lines[i].IndexOf(':');
                // Header names are matched case-insensitively, and a later duplicate overwrites an
                // earlier one. Lines without a colon, or with a colon at position 0, are skipped.
                if (idx > 0) headers[lines[i].Substring(0, idx).Trim()] = lines[i].Substring(idx + 1).Trim();
            }

            headers.TryGetValue("Host", out var host);
            headers.TryGetValue("Origin", out var origin);
            info.Host = host ?? "";
            info.Origin = origin ?? "";

            // curl 默认带 Expect: 100-continue：不回这行 curl 会等一会儿才发送 body。
            // 此处立即回 100 Continue。
            if (headers.TryGetValue("Expect", out var expect)
                && expect.IndexOf("100-continue", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The interim 100 response is written before the body is read, so a client waiting
                // for it sends the body straight away.
                var cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                await stream.WriteAsync(cont, 0, cont.Length);
            }

            // chunked 请求体需要解码（codex 发 MCP 请求时不主动用，但保留对客户端行为的兜底）
            if (headers.TryGetValue("Transfer-Encoding", out var te)
                && te.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Chunked encoding takes priority over Content-Length when a request carries both
                // headers.
                info.Body = await ReadChunkedBodyAsync(stream);
            }
            else if (headers.TryGetValue("Content-Length", out var cl)
                && int.TryParse(cl, out var len) && len > 0)
            {
                var buf = new byte[len];
                var read = 0;
                while (read < len)
                {
                    var n = await stream.ReadAsync(buf, read, len - read);
                    // If the stream ends early, only the bytes received are decoded. The short
                    // body is not treated as an error.
                    if (n <= 0) break;
                    read += n;
                }
                info.Body = Encoding.UTF8.GetString(buf, 0, read);
            }
            return info;
        }

        private static async Task<string> ReadChunkedBodyAsync(NetworkStream stream)
        {
            var sb = new StringBuilder();
            while (true)
            {
                var sizeLine = await ReadLineAsync(stream);
                if (sizeLine == null) break;
                // Chunk extensions after ";" are dropped and the size is read as hex. For example
                // "1a;x=y" gives 26 bytes. A size that is not valid hex ends the body with what
                // was read so far.
                var sizeHex = sizeLine.Split(';')[0].Trim();
                if (!int.TryParse(sizeHex, System.Globalization.NumberStyles.HexNumber, null, out var size)) break;
                // The zero-size chunk ends the body. One further line is read, which consumes the
                // blank line or the first trailer line.
                if (size == 0) { await ReadLineAsync(stream); break; } // 结尾 0\r\n + 可选 trailer
                var buf = new byte[size];
                var read = 0;
                while (read < size)
                {
                    var n = await stream.ReadAsync(buf, read, size - read);
                    if (n <= 0) break;
                    read += n;
                }
                // Each chunk is decoded as UTF-8 separately and appended. A short read at end of
                // stream keeps only the bytes received.
                sb.Append(Encoding.UTF8.GetString(buf, 0, read));
                // Consumes the CRLF after each chunk's data so that the next read starts at the
                // next size line.
                await ReadLineAsync(stream); // 吃掉块尾的 \r\n
            }
            return sb.ToString();
        }

        private static async Task<string> ReadLineAsync(NetworkStream stream)
        {
            var bytes = new List<byte>();
            var one = new byte[1];
            var gotAny = false;
            while (true)
            {
                var n = await stream.ReadAsync(one, 0, 1);
                // End of stream returns null only if no byte was read. A partial line is returned
                // as it is.
                if (n <= 0) return gotAny ? Encoding.ASCII.GetString(bytes.ToArray()) : null;
                gotAny = true;
                if (one[0] == '\n') break;
                // LF ends the line. CR bytes are dropped wherever they appear, so "a\rb\n" reads
                // as "ab".
                if (one[0] != '\r') bytes.Add(one[0]);
            }
            return Encoding.ASCII.GetString(bytes.ToArray());
        }

        private static async Task WriteResponseAsync(NetworkStream stream, int status, string contentType, string body)
        {
            // Content-Length is the UTF-8 byte count, not the character count. For example "中"
            // adds 3 bytes, and a null body gives length 0.
            var bytes = Encoding.UTF8.GetBytes(body ?? "");
            // Codes without an entry still write their own number, with "OK" as the reason text.
            var statusText = status switch
            {
                200 => "OK",
                400 => "Bad Request",
                403 => "Forbidden",
                404 => "Not Found",
                405 => "Method Not Allowed",
                502 => "Bad Gateway",
                _ => "OK"
            };
            // Every response declares charset=utf-8 and Connection: close, which matches the
            // one-request-per-connection handling.
            var header = $"HTTP/1.1 {status} {statusText}\r\n"
                         + $"Content-Type: {contentType}; charset=utf-8\r\n"
                         + $"Content-Length: {bytes.Length}\r\n"
                         + "Connection: close\r\n\r\n";
            var headerBytes = Encoding.ASCII.GetBytes(header);
            await stream.WriteAsync(headerBytes, 0, headerBytes.Length);
            await stream.WriteAsync(bytes, 0, bytes.Length);
            await stream.FlushAsync();
        }

        public void Stop()
        {
            // Both steps swallow their exceptions, so calling Stop twice, or before Start, does no
            // harm. Stopping the listener is what ends a pending accept.
            try { _cts?.Cancel(); } catch { }
            try { _listener?.Stop(); } catch { }
            IsRunning = false;
        }

        public void RebindTokenService(TokenService tokenService)
        {
            // A null service is ignored. Calls made after the swap use the new service for user
            // tokens.
            if (tokenService != null) _tokenService = tokenService;
        }

        public void Dispose()
        {
            // Stops listening first, then disposes the shared HttpClient, which means no
            // forwarding is possible after Dispose.
            Stop();
            _http.Dispose();
            _cts?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
