/*
 * Wraps the server's remote-desktop session endpoints over HTTP. Every call gets a fresh client
 * from the token service, disposes it afterwards, reads the body as text and deserializes it with
 * case-insensitive options. Creating, accepting and ticketing throw InvalidOperationException
 * carrying the server's error message or a Chinese fallback. The lookup calls turn failures into
 * empty results, and closing ignores the outcome.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services.RemoteDesktop
{
    /// <summary>
    /// Mirrors the session JSON; State, Kind and ConsentMode are kept as raw integers with no
    /// mapping in this code.
    /// </summary>
    public class RemoteDesktopSessionInfo
    {
        public Guid Id { get; set; }
        public Guid ControllerUserId { get; set; }
        public Guid ControllerWorkerId { get; set; }
        public string ControllerMachineName { get; set; } = "";
        public Guid TargetUserId { get; set; }
        public Guid TargetWorkerId { get; set; }
        public string TargetMachineName { get; set; } = "";
        public int State { get; set; }
        public DateTime CreationTime { get; set; }
        public int Kind { get; set; }
        public bool ViewOnly { get; set; }
        public int ConsentMode { get; set; }
        public int MonitorIndex { get; set; }
        public string EndReason { get; set; } = "";
    }

    /// <summary>
    /// ExpiresAt is filled from the response; TicketAsync does not check it.
    /// </summary>
    public class RemoteDesktopTicketInfo
    {
        public string Ticket { get; set; } = "";
        public DateTime ExpiresAt { get; set; }
    }

    public class RemoteDesktopApiService
    {
        /// <summary>
        /// Case-insensitive matching lets camelCase response properties bind to these PascalCase
        /// classes.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        private readonly TokenService _tokenService;
        private readonly string _siteUrl;

        public RemoteDesktopApiService(TokenService tokenService, string siteUrl)
        {
            _tokenService = tokenService;
            _siteUrl = siteUrl;
        }

        /// <summary>
        /// The anonymous body's property names become the JSON field names, so controllerMachine is
        /// sent as controllerMachineName. Optional arguments left null are still sent, as null
        /// values.
        /// </summary>
        public async Task<RemoteDesktopSessionInfo> CreateAsync(Guid targetWorkerId, bool viewOnly, int monitorIndex, string? controllerMachine = null, Guid? controllerWorkerId = null, string? clientVersion = null)
        {
            using var client = await _tokenService.CreateClientAsync();
            var body = new { targetWorkerId, viewOnly, monitorIndex, controllerMachineName = controllerMachine, controllerWorkerId, clientVersion };
            using var resp = await client.PostAsJsonAsync(_siteUrl + "/api/remote/desktop/sessions", body);
            // The body is read before the status check so that error text can be searched for a
            // server message.
            var text = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(ErrorMessage(text, "建立远程桌面会话失败"));
            // A body that is the JSON literal null deserializes to null and is also turned into an
            // error.
            return JsonSerializer.Deserialize<RemoteDesktopSessionInfo>(text, JsonOptions)
                ?? throw new InvalidOperationException("建立远程桌面会话失败（响应为空）");
        }

        /// <summary>
        /// A non-success status yields an empty list instead of throwing, so an empty result covers
        /// both no sessions and a failed request.
        /// </summary>
        public async Task<List<RemoteDesktopSessionInfo>> GetActiveAsync()
        {
            using var client = await _tokenService.CreateClientAsync();
            using var resp = await client.GetAsync(_siteUrl + "/api/remote/desktop/sessions/active");
            var text = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                return new List<RemoteDesktopSessionInfo>();
            return JsonSerializer.Deserialize<List<RemoteDesktopSessionInfo>>(text, JsonOptions)
                ?? new List<RemoteDesktopSessionInfo>();
        }

        /// <summary>
        /// Returns null on a non-success status and also when the body is the JSON literal null.
        /// Malformed JSON on a success status throws JsonException.
        /// </summary>
        public async Task<RemoteDesktopSessionInfo?> GetAsync(Guid sid)
        {
            using var client = await _tokenService.CreateClientAsync();
            using var resp = await client.GetAsync($"{_siteUrl}/api/remote/desktop/sessions/{sid}");
            var text = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                return null;
            return JsonSerializer.Deserialize<RemoteDesktopSessionInfo>(text, JsonOptions);
        }

        public async Task<RemoteDesktopSessionInfo> AcceptAsync(Guid sid, bool viewOnly, int consentMode)
        {
            using var client = await _tokenService.CreateClientAsync();
            var body = new { viewOnly, consentMode };
            using var resp = await client.PostAsJsonAsync($"{_siteUrl}/api/remote/desktop/sessions/{sid}/accept", body);
            var text = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(ErrorMessage(text, "确认远程桌面会话失败"));
            return JsonSerializer.Deserialize<RemoteDesktopSessionInfo>(text, JsonOptions)
                ?? throw new InvalidOperationException("确认远程桌面会话失败（响应为空）");
        }

        /// <summary>
        /// role is passed through as given; the returned ticket string is what
        /// RemoteDesktopClient.ConnectAsync appends to the websocket URL.
        /// </summary>
        public async Task<RemoteDesktopTicketInfo> TicketAsync(Guid sid, string role)
        {
            using var client = await _tokenService.CreateClientAsync();
            var body = new { role };
            using var resp = await client.PostAsJsonAsync($"{_siteUrl}/api/remote/desktop/sessions/{sid}/ticket", body);
            var text = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(ErrorMessage(text, "换取桌面会话票据失败"));
            return JsonSerializer.Deserialize<RemoteDesktopTicketInfo>(text, JsonOptions)
                ?? throw new InvalidOperationException("换取桌面会话票据失败（响应为空）");
        }

        /// <summary>
        /// The status is not checked, so a rejected close throws nothing; only transport errors
        /// surface.
        /// </summary>
        public async Task CloseAsync(Guid sid, string reason)
        {
            using var client = await _tokenService.CreateClientAsync();
            var body = new { reason };
            using var resp = await client.PostAsJsonAsync($"{_siteUrl}/api/remote/desktop/sessions/{sid}/close", body);
            await resp.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Looks for a body shaped like {"error":{"message":"..."}}. An empty or non-JSON body, a
        /// missing property, a non-object error or a non-string message all yield fallback, because
        /// every parse error is swallowed.
        /// </summary>
        private static string ErrorMessage(string body, string fallback)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var e)
                    && e.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                    return m.GetString() ?? fallback;
            }
            catch { }
            return fallback;
        }
    }
}
