/*
 * Wraps the task server's worker HTTP endpoints so that a desktop client can register, send
 * heartbeats, pull and claim tasks, upload results and dispatch chat messages. Each public method
 * gets its own HTTP client from the token service, builds a JsonObject or multipart body, sends
 * one request and then disposes the client. The response is read leniently: missing or unparseable
 * fields fall back to empty strings, zero, null or DateTime.MinValue rather than throwing. Most
 * calls fail through EnsureSuccessStatusCode. The workers and chat-dispatch calls instead read the
 * body first, so they can throw an InvalidOperationException carrying the server's error message.
 * The only state shared across calls is the token service and the site URL.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    /// <summary>
    /// Client 侧 Worker API 服务：负责向 Server 注册、心跳并拉取任务。
    /// JSON 采用 JsonObject 显式构建。
    /// </summary>
    public class WorkerApiService
    {
        /// <summary>
        /// Supplies a fresh client for every request, and each method disposes that client through
        /// its using declaration when the method ends.
        /// </summary>
        private readonly TokenService _tokenService;
        /// <summary>
        /// Request URLs are built by appending a path that starts with "/" directly to this value.
        /// </summary>
        private readonly string _siteUrl;

        public WorkerApiService(TokenService tokenService, string siteUrl)
        {
            _tokenService = tokenService;
            _siteUrl = siteUrl;
        }

        /// <summary>
        /// 将 Skill 报告列表序列化为 JsonArray，用于 register/heartbeat 的 skills 字段。
        /// </summary>
        private static JsonArray BuildSkillsArray(List<WorkerSkillReport>? skills)
        {
            // A null list yields an empty array, so the result is never null.
            var arr = new JsonArray();
            if (skills is null) return arr;

            foreach (var s in skills)
            {
                // Copies each skill's five properties one to one. A null string property becomes a
                // JSON null here, unlike gitRemote in the workspace builder.
                arr.Add(new JsonObject
                {
                    ["slug"] = s.Slug,
                    ["name"] = s.Name,
                    ["origin"] = s.Origin,
                    ["sourceSkillId"] = s.SourceSkillId,
                    ["isManaged"] = s.IsManaged,
                });
            }
            return arr;
        }

        /// <summary>
        /// Serializes workspace reports for the register and heartbeat "workspaces" field. A null
        /// list yields an empty array.
        /// </summary>
        private static JsonArray BuildWorkspacesArray(List<WorkerWorkspaceReport>? workspaces)
        {
            var arr = new JsonArray();
            if (workspaces is null) return arr;

            foreach (var w in workspaces)
            {
                // Only gitRemote is coerced to an empty string when null; name and path go out as
                // given.
                arr.Add(new JsonObject
                {
                    ["name"] = w.Name,
                    ["path"] = w.Path,
                    ["lastUsed"] = w.LastUsed,
                    ["isTaskWorkspace"] = w.IsTaskWorkspace,
                    ["gitRemote"] = w.GitRemote ?? "",
                });
            }
            return arr;
        }

        /// <summary>
        /// 注册 Worker，返回 (WorkerId, McpToken)。
        /// <paramref name="requestNewToken"/> 为 true 时请求重新生成 Token。
        /// </summary>
        public async Task<WorkerRegisterResult> RegisterAsync(
            string machineName, string clientVersion, string capabilities, string workspaceRoot,
            List<WorkerSkillReport>? skills = null, long tokenToday = 0, long tokenTotal = 0,
            bool requestNewToken = false,
            List<WorkerWorkspaceReport>? workspaces = null,
            bool? allowRemoteControl = null, bool? allowRemoteDesktop = null,
            string? osVersion = null)
        {
            using var _ = await _tokenService.CreateClientAsync();
            // Optional values get concrete defaults here: osVersion becomes "" and both remote
            // flags become false. HeartbeatAsync instead sends these same fields as JSON null when
            // they are not given.
            var body = new JsonObject
            {
                ["machineName"] = machineName,
                ["clientVersion"] = clientVersion,
                ["osVersion"] = osVersion ?? "",
                ["capabilities"] = capabilities,
                ["workspaceRoot"] = workspaceRoot,
                ["tokenToday"] = tokenToday,
                ["tokenTotal"] = tokenTotal,
                ["requestNewToken"] = requestNewToken,
                ["allowRemoteControl"] = allowRemoteControl ?? false,
                ["allowRemoteDesktop"] = allowRemoteDesktop ?? false,
            };
            // Leaving out the argument omits the key entirely, while an empty list sends an empty
            // array. The server can therefore tell "no report" apart from "no skills".
            if (skills is not null)
                body["skills"] = BuildSkillsArray(skills);
            if (workspaces is not null)
                body["workspaces"] = BuildWorkspacesArray(workspaces);
            var resp = await _.PostAsync($"{_siteUrl}/api/worker/register",
                new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"));
            resp.EnsureSuccessStatusCode();
            // Expects an object with "id" and "mcpToken". Either one may be missing, and that
            // property of the result is then null.
            var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync());
            var idStr = json?["id"]?.GetValue<string>();
            // An id that is absent or not a valid GUID gives a null WorkerId instead of an
            // exception.
            return new WorkerRegisterResult
            {
                WorkerId = Guid.TryParse(idStr, out var g) ? g : null,
                McpToken = json?["mcpToken"]?.GetValue<string>(),
            };
        }

        /// <summary>
        /// 注销 Worker 注册（传入 workerId 时带上该参数）。
        /// </summary>
        public async Task UnregisterAsync(Guid? workerId)
        {
            using var client = await _tokenService.CreateClientAsync();
            // Without a workerId the request carries no query string, and the server decides which
            // registration to remove.
            var url = $"{_siteUrl}/api/worker/unregister";
            if (workerId.HasValue)
                url += $"?workerId={workerId.Value}";
            (await client.PostAsync(url, null)).EnsureSuccessStatusCode();
        }

        /// <summary>
        /// 发送心跳，返回服务端返回的 WorkerId。
        /// </summary>
        public async Task<Guid?> HeartbeatAsync(Guid workerId, string machineName, string clientVersion, string status, Guid? currentTaskId,
            List<WorkerSkillReport>? skills = null, long tokenToday = 0, long tokenTotal = 0,
            string? sessionId = null, string? sessionState = null, DateTime? sessionActivityAt = null,
            List<WorkerWorkspaceReport>? workspaces = null,
            bool? allowRemoteControl = null, bool? allowRemoteDesktop = null,
            string? osVersion = null)
        {
            using var _ = await _tokenService.CreateClientAsync();
            // osVersion and the two allow flags are stored as-is, so null arguments serialize as
            // "key":null. sessionId and sessionState are always sent, as "" when null.
            var body = new JsonObject
            {
                ["workerId"] = workerId.ToString(),
                ["machineName"] = machineName,
                ["clientVersion"] = clientVersion,
                ["osVersion"] = osVersion,
                ["status"] = status,
                ["tokenToday"] = tokenToday,
                ["tokenTotal"] = tokenTotal,
                ["sessionId"] = sessionId ?? "",
                ["sessionState"] = sessionState ?? "",
                ["allowRemoteControl"] = allowRemoteControl,
                ["allowRemoteDesktop"] = allowRemoteDesktop,
            };
            // currentTaskId is omitted rather than sent as null when the worker is idle.
            if (currentTaskId.HasValue)
                body["currentTaskId"] = currentTaskId.Value.ToString();
            // The "o" format writes round-trip ISO 8601 text, including the offset or "Z" implied
            // by the DateTime's Kind.
            if (sessionActivityAt.HasValue)
                body["sessionActivityAt"] = sessionActivityAt.Value.ToString("o");
            if (skills is not null)
                body["skills"] = BuildSkillsArray(skills);
            if (workspaces is not null)
                body["workspaces"] = BuildWorkspacesArray(workspaces);
            var resp = await _.PostAsync($"{_siteUrl}/api/worker/heartbeat",
                new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"));
            resp.EnsureSuccessStatusCode();
            // Returns the id the server echoes back. This is null when the field is missing or not
            // a GUID, so the caller can compare it with the id it sent.
            var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync());
            var idStr = json?["id"]?.GetValue<string>();
            return Guid.TryParse(idStr, out var g) ? g : null;
        }

        /// <summary>
        /// 上报任务执行失败及原因。
        /// </summary>
        public async Task ReportTaskFailureAsync(Guid workerId, string taskId, string reason)
        {
            using var _ = await _tokenService.CreateClientAsync();
            // A null reason is sent as an empty string. A non-success status throws
            // HttpRequestException.
            var body = new JsonObject
            {
                ["workerId"] = workerId.ToString(),
                ["reason"] = reason ?? "",
            };
            (await _.PostAsync($"{_siteUrl}/api/worker/tasks/{taskId}/fail",
                new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")))
                .EnsureSuccessStatusCode();
        }

        /// <summary>
        /// 获取当前 Worker 的任务列表（简要信息），供客户端展示。
        /// </summary>
        public async Task<List<WorkerTaskInfo>> GetMyTasksAsync(Guid? workerId = null)
        {
            using var _ = await _tokenService.CreateClientAsync();
            // Guid.Empty is treated like no id, so both null and an empty GUID request the
            // unfiltered task list.
            var url = workerId.HasValue && workerId.Value != Guid.Empty
                ? $"{_siteUrl}/api/worker/tasks?workerId={workerId.Value}"
                : $"{_siteUrl}/api/worker/tasks";
            var resp = await _.GetAsync(url);
            resp.EnsureSuccessStatusCode();

            var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync());
            // A literal JSON null gives an empty list. A response that is an object rather than an
            // array makes AsArray throw.
            var arr = json?.AsArray();
            var result = new List<WorkerTaskInfo>();
            if (arr is null) return result;

            // Each element is mapped field by field, and missing fields get neutral defaults. For
            // example, an element with only "id":"t1" gives Title "", Status 0, AssigneeId null
            // and CreationTime DateTime.MinValue.
            foreach (var t in arr)
            {
                result.Add(new WorkerTaskInfo
                {
                    Id = t?["id"]?.GetValue<string>() ?? "",
                    Title = t?["title"]?.GetValue<string>() ?? "",
                    Status = t?["status"]?.GetValue<int>() ?? 0,
                    ExecutionMode = t?["executionMode"]?.GetValue<int>() ?? 0,
                    Kind = t?["kind"]?.GetValue<int>() ?? 0,
                    WorkspacePath = t?["workspacePath"]?.GetValue<string>() ?? "",
                    AssigneeType = t?["assigneeType"]?.GetValue<int>() ?? 0,
                    AssigneeId = Guid.TryParse(t?["assigneeId"]?.GetValue<string>(), out var ag) ? ag : null,
                    AssigneeName = t?["assigneeName"]?.GetValue<string>() ?? "",
                    InstanceSeq = t?["instanceSeq"]?.GetValue<int>() ?? 0,
                    CreationTime = DateTime.TryParse(t?["creationTime"]?.GetValue<string>(), out var dt) ? dt : DateTime.MinValue,
                });
            }
            return result;
        }

        /// <summary>
        /// 返回服务器是否可达（健康检查端点，5 秒超时）。
        /// </summary>
        public async Task<bool> IsServerReachableAsync()
        {
            // Any failure, including a timeout, a failed client creation or a network error, is
            // reported as false instead of being thrown.
            try
            {
                using var client = await _tokenService.CreateClientAsync();
                // The 5-second cancellation covers only the GET request, not the earlier call to
                // create the client.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
                using var resp = await client.GetAsync($"{_siteUrl}/health-status", cts.Token);
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// 获取服务端的 Worker 机器清单。
        /// 返回原始 JSON，由调用方反序列化。
        /// </summary>
        public async Task<string> GetWorkersJsonAsync()
        {
            using var _ = await _tokenService.CreateClientAsync();
            var resp = await _.GetAsync($"{_siteUrl}/api/worker/workers");
            // The body is read before the status is checked, so that on failure ExtractError can
            // pull the server's message from it.
            var json = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(ExtractError(json, resp.StatusCode));
            return json;
        }

        /// <summary>
        /// 对话派发：将消息投递到目标机。
        /// 返回 taskId / 目标机 / 是否在线。
        /// </summary>
        public async Task<ChatDispatchResult> ChatDispatchAsync(string machineName, string text, string workspacePath, string sessionId)
        {
            using var _ = await _tokenService.CreateClientAsync();
            // Null arguments are sent as empty strings, so every key is always present.
            var body = new JsonObject
            {
                ["machineName"] = machineName ?? "",
                ["text"] = text ?? "",
                ["workspacePath"] = workspacePath ?? "",
                ["sessionId"] = sessionId ?? "",
            };
            var resp = await _.PostAsync($"{_siteUrl}/api/worker/chat-dispatch",
                new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"));
            var json = await resp.Content.ReadAsStringAsync();
            // Throws InvalidOperationException with the server's message instead of
            // HttpRequestException, which lets callers show the text directly.
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(ExtractError(json, resp.StatusCode));
            // Online defaults to false when the field is missing, so an incomplete response reads
            // as "target offline".
            var node = JsonNode.Parse(json);
            return new ChatDispatchResult
            {
                TaskId = node?["taskId"]?.GetValue<string>() ?? "",
                MachineName = node?["machineName"]?.GetValue<string>() ?? "",
                Online = node?["online"]?.GetValue<bool>() ?? false,
                Title = node?["title"]?.GetValue<string>() ?? "",
                WorkspacePath = node?["workspacePath"]?.GetValue<string>() ?? "",
            };
        }

        /// <summary>
        /// 查询一次对话派发任务的执行状态与结果。
        /// </summary>
        public async Task<ChatDispatchStatus> GetChatDispatchStatusAsync(string taskId)
        {
            using var _ = await _tokenService.CreateClientAsync();
            // Polls one dispatch. The caller repeats this call until the Status value shows
            // completion. UpdatedAt is kept as the raw server string and is not parsed.
            var resp = await _.GetAsync($"{_siteUrl}/api/worker/chat-dispatch/{taskId}");
            var json = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(ExtractError(json, resp.StatusCode));
            var node = JsonNode.Parse(json);
            return new ChatDispatchStatus
            {
                TaskId = node?["taskId"]?.GetValue<string>() ?? "",
                Status = node?["status"]?.GetValue<int>() ?? 0,
                Title = node?["title"]?.GetValue<string>() ?? "",
                MachineName = node?["machineName"]?.GetValue<string>() ?? "",
                WorkspacePath = node?["workspacePath"]?.GetValue<string>() ?? "",
                ResultMarkdown = node?["resultMarkdown"]?.GetValue<string>() ?? "",
                UpdatedAt = node?["updatedAt"]?.GetValue<string>() ?? "",
            };
        }

        /// <summary>从错误信封里提取 error.message，失败则退化为状态码文案。</summary>
        private static string ExtractError(string json, System.Net.HttpStatusCode status)
        {
            try
            {
                // A null body becomes "", which fails to parse and so lands in the catch. Parse
                // errors, a missing error.message and whitespace-only messages all fall through to
                // the fallback.
                var msg = JsonNode.Parse(json ?? "")?["error"]?["message"]?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(msg)) return msg!;
            }
            catch
            {
            }
            // The fallback text includes the numeric status code, for example 503 for Service
            // Unavailable.
            return $"请求失败（{(int)status}）";
        }

        /// <summary>
        /// 获取任务详情 Markdown。
        /// </summary>
        public async Task<string> FetchDetailMdAsync(string taskId)
        {
            using var _ = await _tokenService.CreateClientAsync();
            // Returns the raw Markdown body unchanged. A non-success status throws
            // HttpRequestException.
            var resp = await _.GetAsync($"{_siteUrl}/api/worker/tasks/{taskId}/detail.md");
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// 领取任务。
        /// </summary>
        public async Task ClaimAsync(Guid workerId, string taskId)
        {
            // The worker id goes in the query string, and the task id goes in the path.
            using var _ = await _tokenService.CreateClientAsync();
            (await _.PostAsync($"{_siteUrl}/api/worker/tasks/{taskId}/claim?workerId={workerId}", null))
                .EnsureSuccessStatusCode();
        }

        /// <summary>
        /// 上传执行结果（Markdown + 本地图片/文件）。
        /// </summary>
        public async Task UploadResultAsync(string taskId, string markdown, IReadOnlyList<string> imagePaths, IReadOnlyList<string>? filePaths = null)
        {
            using var _ = await _tokenService.CreateClientAsync();
            // The form owns the file parts added to it, and disposing the form at the end of the
            // method also disposes them.
            using var form = new MultipartFormDataContent();

            // The Markdown text always goes in the "md" part. Images and other files follow under
            // their own field names.
            form.Add(new StringContent(markdown), "md");

            AddFiles(form, "images", imagePaths);
            // A null filePaths list adds nothing, so the upload can carry Markdown and images
            // only.
            AddFiles(form, "files", filePaths);

            var resp = await _.PostAsync($"{_siteUrl}/api/worker/tasks/{taskId}/result", form);
            resp.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Appends one part per existing file under the given field name, using the file name as
        /// the part's file name.
        /// </summary>
        private static void AddFiles(MultipartFormDataContent form, string fieldName, IReadOnlyList<string>? paths)
        {
            if (paths is null) return;
            foreach (var path in paths)
            {
                // Blank paths and files that do not exist are skipped silently, so the upload can
                // carry fewer attachments than requested.
                if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) continue;
                // The whole file is read into memory before it is sent.
                var content = new ByteArrayContent(System.IO.File.ReadAllBytes(path));
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(MimeByExtension(System.IO.Path.GetExtension(path)));
                form.Add(content, fieldName, System.IO.Path.GetFileName(path));
            }
        }

        /// <summary>
        /// The match ignores case, so "SHOT.PNG" gives ".PNG", which matches as ".png" and maps to
        /// image/png. An empty or unknown extension falls back to application/octet-stream.
        /// </summary>
        private static string MimeByExtension(string ext) => (ext ?? "").ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".pdf" => "application/pdf",
            ".txt" or ".log" => "text/plain",
            ".md" => "text/markdown",
            ".csv" => "text/csv",
            ".json" => "application/json",
            ".zip" => "application/zip",
            _ => "application/octet-stream",
        };
    }

    /// <summary>
    /// Result of registration. Either property is null when the server leaves it out, or when the
    /// id is not a valid GUID.
    /// </summary>
    public class WorkerRegisterResult
    {
        public Guid? WorkerId { get; set; }
        public string? McpToken { get; set; }
    }

    /// <summary>
    /// 任务简要信息，用于客户端 UI 展示。
    /// </summary>
    public class WorkerTaskInfo
    {
        /// <summary>
        /// Properties default to "", 0, null or DateTime.MinValue when the server leaves the field
        /// out.
        /// </summary>
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public int Status { get; set; }
        public int ExecutionMode { get; set; }
        public int Kind { get; set; }
        public string WorkspacePath { get; set; } = "";
        public int AssigneeType { get; set; }
        public Guid? AssigneeId { get; set; }
        public string AssigneeName { get; set; } = "";
        public int InstanceSeq { get; set; }
        public DateTime CreationTime { get; set; }

        /// <summary>
        /// AssigneeType 为 0 时对所有 Worker 可见；为 3 时仅 AssigneeId 命中的那台 Worker 可见。
        /// </summary>
        public bool IsAssignedTo(Guid? myWorkerId)
        {
            // Type 3 needs both ids present and equal. For example, AssigneeId X with myWorkerId
            // null gives false.
            if (AssigneeType == 3) return AssigneeId.HasValue && myWorkerId.HasValue && AssigneeId.Value == myWorkerId.Value;
            if (AssigneeType == 0) return true;
            // Any assignee type other than 0 or 3 is never treated as assigned to this worker.
            return false;
        }
    }

    /// <summary>
    /// 对话派发结果：服务端返回的 Task ID + 路由命中情况。
    /// </summary>
    public class ChatDispatchResult
    {
        public string TaskId { get; set; } = "";

        /// <summary>
        /// 服务端命中的目标机 MachineName。
        /// </summary>
        public string MachineName { get; set; } = "";

        /// <summary>
        /// 目标机当前是否判在线。
        /// </summary>
        public bool Online { get; set; }

        public string Title { get; set; } = "";
        public string WorkspacePath { get; set; } = "";
    }

    /// <summary>
    /// 对话派发任务状态回查结果。
    /// </summary>
    public class ChatDispatchStatus
    {
        /// <summary>
        /// Filled from the chat-dispatch status endpoint. Missing fields stay "" or 0, so an empty
        /// ResultMarkdown can mean either no result yet or no field returned.
        /// </summary>
        public string TaskId { get; set; } = "";
        public int Status { get; set; }
        public string Title { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string WorkspacePath { get; set; } = "";
        public string ResultMarkdown { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
    }
}
