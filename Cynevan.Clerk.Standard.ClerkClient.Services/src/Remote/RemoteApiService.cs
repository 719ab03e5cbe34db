/*
 * Wraps the server's remote-session REST endpoints. Each call gets a client from the token
 * service, builds its URL from the site base, and reads JSON replies into RemoteSessionInfo with
 * case-insensitive matching. Failures are handled differently per call: create throws with the
 * server's message, listing falls back to an empty list, and ping returns null. Ready and close
 * read the reply without checking its status.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
namespace Cynevan.Clerk.Standard.ClerkClient.Services.Remote
{
    /// <summary>
    /// 控制会话信息 —— 与 ClerkServer 的 RemoteSession 对齐（同一份真相）。
    /// </summary>
    public class RemoteSessionInfo
    {
        /// <summary>
        /// Mirrors the server's session record. String fields absent from the JSON stay empty
        /// rather than null, and State is kept as the raw integer the server sends.
        /// </summary>
        public Guid Id { get; set; }
        public Guid ControllerWorkerId { get; set; }
        public Guid TargetWorkerId { get; set; }
        public string ControllerMachineName { get; set; } = "";
        public string TargetMachineName { get; set; } = "";
        public string WorkspacePath { get; set; } = "";
        public int State { get; set; }
        public string LocalSessionId { get; set; } = "";
        public string EndReason { get; set; } = "";
    }

    /// <summary>
    /// 控制会话 REST 调用（ClerkClient 端）。
    /// </summary>
    public class RemoteApiService
    {
        private readonly TokenService _tokenService;
        private readonly string _siteUrl;

        public RemoteApiService(TokenService tokenService, string siteUrl)
        {
            _tokenService = tokenService;
            _siteUrl = siteUrl;
        }

        /// <summary>以控制方身份向目标方预占一条控制会话。</summary>
        public async Task<RemoteSessionInfo> CreateAsync(Guid targetWorkerId, string workspacePath, string? controllerMachine = null, Guid? controllerWorkerId = null)
        {
            // The client and the response are disposed at the end of each call, so nothing is held
            // between requests.
            using var client = await _tokenService.CreateClientAsync();
            using var resp = await client.PostAsJsonAsync($"{_siteUrl}/api/remote/sessions",
                new { targetWorkerId, workspacePath, controllerMachineName = controllerMachine, controllerWorkerId });
            var body = await resp.Content.ReadAsStringAsync();
            // On failure the body goes to ErrorMessage, so the exception text is the server's own
            // message when it has one, and otherwise the fixed fallback.
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(ErrorMessage(body, "建立控制会话失败"));
            // The success body is read as a RemoteSessionInfo; a literal JSON null would yield
            // null here.
            return JsonSerializer.Deserialize<RemoteSessionInfo>(body, JsonOptions);
        }

        /// <summary>列出本机关联的进行中控制会话（控制方 / 目标方）。</summary>
        public async Task<List<RemoteSessionInfo>> GetActiveAsync()
        {
            using var client = await _tokenService.CreateClientAsync();
            using var resp = await client.GetAsync($"{_siteUrl}/api/remote/sessions/active");
            var body = await resp.Content.ReadAsStringAsync();
            // A failed request returns an empty list, so callers get the same result for "no
            // active sessions" and for "query failed".
            if (!resp.IsSuccessStatusCode)
                return new List<RemoteSessionInfo>();
            return JsonSerializer.Deserialize<List<RemoteSessionInfo>>(body, JsonOptions) ?? new List<RemoteSessionInfo>();
        }

        /// <summary>目标方：Clerk 就绪并建 Tab 后汇报。</summary>
        public async Task ReadyAsync(Guid sid, string localSessionId, string workspacePath)
        {
            using var client = await _tokenService.CreateClientAsync();
            using var resp = await client.PostAsJsonAsync($"{_siteUrl}/api/remote/sessions/{sid}/ready",
                new { id = sid, localSessionId, workspacePath });
            // The body is drained but the status code is not inspected, so only exceptions from
            // the HTTP call itself reach the caller.
            await resp.Content.ReadAsStringAsync();
        }

        /// <summary>刷新心跳：返回会话最新状态；null = 查询失败（调用方不把它当空闲）。</summary>
        public async Task<RemoteSessionInfo?> PingAsync(Guid sid)
        {
            using var client = await _tokenService.CreateClientAsync();
            using var resp = await client.PostAsJsonAsync($"{_siteUrl}/api/remote/sessions/{sid}/ping", new { });
            var body = await resp.Content.ReadAsStringAsync();
            // Returning null keeps a failed query apart from a session that is merely idle.
            if (!resp.IsSuccessStatusCode)
                return null;
            return JsonSerializer.Deserialize<RemoteSessionInfo>(body, JsonOptions);
        }

        /// <summary>主动结束会话；再次调用幂等（无会话也视为成功）。</summary>
        public async Task CloseAsync(Guid sid, string reason)
        {
            using var client = await _tokenService.CreateClientAsync();
            using var resp = await client.PostAsJsonAsync($"{_siteUrl}/api/remote/sessions/{sid}/close", new { reason });
            await resp.Content.ReadAsStringAsync();
        }

        /// <summary>把 FieryApi 错误体里的 message 取出来；解析不到就用兜底文案。</summary>
        private static string ErrorMessage(string body, string fallback)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                // Expects a body shaped like {"error":{"message":"..."}}. A non-JSON body, or a
                // root that isn't an object, throws; the empty catch swallows it and the fallback
                // is returned.
                if (doc.RootElement.TryGetProperty("error", out var err)
                    && err.TryGetProperty("message", out var msg)
                    && msg.ValueKind == JsonValueKind.String)
                    return msg.GetString() ?? fallback;
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Case-insensitive matching lets camelCase server fields such as "targetWorkerId" bind to
        /// the PascalCase properties.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    }
}
