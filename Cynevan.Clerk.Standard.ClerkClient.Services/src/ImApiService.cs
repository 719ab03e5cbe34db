/*
 * Wraps the server's instant-messaging endpoints for the client. Each public call gets a fresh
 * authorized HttpClient from TokenService and sends one request to a path under the configured
 * site URL. It throws on a non-success status and turns the JSON reply into ImConversationItem or
 * ImMessageItem objects. Parsing goes through the GetString, GetInt and GetDate helpers, which
 * substitute "", 0 or default for missing or wrongly typed fields. Calls share no state beyond the
 * token service, the base URL and the static serializer options.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    /// <summary>
    /// 站内消息客户端服务（与服务端 IM API 对接）。
    /// 复用 TokenService.CreateClientAsync 创建带鉴权的 HttpClient。
    /// </summary>
    public class ImApiService
    {
        private readonly TokenService _tokenService;
        private readonly string _siteUrl;

        /// <summary>
        /// siteUrl is prefixed verbatim to every path, so it should carry no trailing slash, or
        /// each request gets a double slash.
        /// </summary>
        public ImApiService(TokenService tokenService, string siteUrl = "https://admin.portal.example")
        {
            _tokenService = tokenService;
            _siteUrl = siteUrl;
        }

        public async Task<List<ImConversationItem>> GetConversationsAsync()
        {
            using HttpClient client = await _tokenService.CreateClientAsync();
            HttpResponseMessage resp = await client.GetAsync(_siteUrl + "/api/im/conversations");
            // A non-success status throws HttpRequestException before the body is read, so
            // ParseConversations only ever sees successful replies.
            resp.EnsureSuccessStatusCode();
            string json = await resp.Content.ReadAsStringAsync();
            return ParseConversations(json);
        }

        /// <summary>
        /// Expects a top-level JSON array. A non-array root or a parse error midway lands in the
        /// catch, and the items collected so far are returned, so an empty or non-JSON reply yields
        /// an empty list rather than an exception.
        /// </summary>
        internal static List<ImConversationItem> ParseConversations(string json)
        {
            var list = new List<ImConversationItem>();
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                foreach (JsonElement el in doc.RootElement.EnumerateArray())
                {
                    var item = new ImConversationItem
                    {
                        Id = GetString(el, "id"),
                        Unread = GetInt(el, "unread"),
                    };
                    // peer and lastMessage are optional; when either is absent, Peer or the Last*
                    // fields are simply left unassigned.
                    if (el.TryGetProperty("peer", out JsonElement peerEl))
                    {
                        // Online is true only for a JSON literal true; false, null, the string
                        // "true" or a missing field all give false.
                        item.Peer = new ImPeerItem
                        {
                            Id = GetString(peerEl, "id"),
                            UserName = GetString(peerEl, "userName"),
                            DisplayName = GetString(peerEl, "displayName"),
                            Online = peerEl.TryGetProperty("online", out JsonElement onlineEl) && onlineEl.ValueKind == JsonValueKind.True,
                        };
                    }
                    if (el.TryGetProperty("lastMessage", out JsonElement lmEl))
                    {
                        item.LastMessageKind = GetString(lmEl, "kind");
                        item.LastPreview = GetString(lmEl, "preview");
                        item.LastSenderId = GetString(lmEl, "senderId");
                        item.LastAt = GetDate(lmEl, "at");
                    }
                    list.Add(item);
                }
            }
            catch { /* malformed payload, return whatever we have */ }
            return list;
        }

        public async Task<ImConversationItem> GetOrCreateAsync(string peerUserId)
        {
            using HttpClient client = await _tokenService.CreateClientAsync();
            // The camelCase policy keeps the anonymous member name, so the body sent is
            // {"peerUserId":"..."}.
            string body = JsonSerializer.Serialize(new { peerUserId }, JsonOpts);
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            HttpResponseMessage resp = await client.PostAsync(_siteUrl + "/api/im/conversations", content);
            resp.EnsureSuccessStatusCode();
            string json = await resp.Content.ReadAsStringAsync();
            // This endpoint returns a single conversation object. Wrapping it in brackets lets the
            // array loop in ParseConversations handle it, and null comes back when that object
            // can't be parsed.
            var list = ParseConversations("[" + json + "]");
            return list.Count > 0 ? list[0] : null;
        }

        public async Task<List<ImMessageItem>> GetMessagesAsync(string conversationId, DateTime? before = null, int limit = 50)
        {
            using HttpClient client = await _tokenService.CreateClientAsync();
            // The conversation id is escaped so that an id containing "/" or "?" stays one path
            // segment; limit is an integer and goes in as is.
            string url = $"{_siteUrl}/api/im/conversations/{Uri.EscapeDataString(conversationId)}/messages?limit={limit}";
            if (before.HasValue)
            {
                // The round-trip "o" format keeps full precision and the kind marker. A CreatedAt
                // from GetDate is UTC, so it is sent with a trailing Z, and the oldest loaded
                // message's time can be passed back to fetch the page before it.
                url += "&before=" + Uri.EscapeDataString(before.Value.ToString("o"));
            }
            HttpResponseMessage resp = await client.GetAsync(url);
            resp.EnsureSuccessStatusCode();
            string json = await resp.Content.ReadAsStringAsync();
            // Same tolerance as ParseConversations: a malformed body returns whatever messages
            // were read before the failure.
            var list = new List<ImMessageItem>();
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                foreach (JsonElement el in doc.RootElement.EnumerateArray())
                {
                    list.Add(new ImMessageItem
                    {
                        Id = GetString(el, "id"),
                        ConversationId = GetString(el, "conversationId"),
                        SenderId = GetString(el, "senderId"),
                        Mine = el.TryGetProperty("mine", out JsonElement mineEl) && mineEl.ValueKind == JsonValueKind.True,
                        Kind = GetString(el, "kind"),
                        Text = GetString(el, "text"),
                        PayloadJson = GetString(el, "payloadJson"),
                        CreatedAt = GetDate(el, "createdAt"),
                    });
                }
            }
            catch { }
            return list;
        }

        public async Task<ImMessageItem> SendAsync(string conversationId, string kind, string text, string payloadJson = "")
        {
            using HttpClient client = await _tokenService.CreateClientAsync();
            // payloadJson defaults to "", so plain text messages still send the field; the body is
            // {"kind":..,"text":..,"payloadJson":..}.
            string body = JsonSerializer.Serialize(new { kind, text, payloadJson }, JsonOpts);
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            HttpResponseMessage resp = await client.PostAsync(
                _siteUrl + "/api/im/conversations/" + Uri.EscapeDataString(conversationId) + "/messages", content);
            resp.EnsureSuccessStatusCode();
            string json = await resp.Content.ReadAsStringAsync();
            // ParseMessage returns null when the reply isn't parseable JSON, so this can return
            // null even after a successful status.
            return ParseMessage(json);
        }

        /// <summary>
        /// 上传图片/文件附件。kind="image"|"file"；文本为空，payload 为 base64 数据内嵌 JSON。
        /// </summary>
        internal static string BuildAttachmentPayload(string name, string mime, long size, string dataUrl)
        {
            // The result is a JSON string that SendAsync then embeds as the string value of
            // payloadJson, so it travels double-encoded. dataUrl carries the whole file, so
            // request size grows with the attachment.
            return JsonSerializer.Serialize(new { name, mime, size, dataUrl }, JsonOpts);
        }

        public Task<ImMessageItem> SendAttachmentAsync(string conversationId, string kind, string name, string mime, long size, string dataUrl)
        {
            // Attachments always go out with empty text; every file detail lives in the payload.
            return SendAsync(conversationId, kind, "", BuildAttachmentPayload(name, mime, size, dataUrl));
        }

        /// <summary>
        /// Mirrors the per-element mapping in GetMessagesAsync for a single-object root; the two
        /// must be kept in step when fields change.
        /// </summary>
        private static ImMessageItem ParseMessage(string json)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                JsonElement el = doc.RootElement;
                return new ImMessageItem
                {
                    Id = GetString(el, "id"),
                    ConversationId = GetString(el, "conversationId"),
                    SenderId = GetString(el, "senderId"),
                    Mine = el.TryGetProperty("mine", out JsonElement mineEl) && mineEl.ValueKind == JsonValueKind.True,
                    Kind = GetString(el, "kind"),
                    Text = GetString(el, "text"),
                    PayloadJson = GetString(el, "payloadJson"),
                    CreatedAt = GetDate(el, "createdAt"),
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Posts with no body; success is judged only by the status code, and the response is
        /// disposed unread.
        /// </summary>
        public async Task MarkReadAsync(string conversationId)
        {
            using HttpClient client = await _tokenService.CreateClientAsync();
            using HttpResponseMessage resp = await client.PostAsync(
                _siteUrl + "/api/im/conversations/" + Uri.EscapeDataString(conversationId) + "/read",
                content: null);
            resp.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Only JSON strings count; numbers, booleans, null or an absent property all give "",
        /// never null.
        /// </summary>
        private static string GetString(JsonElement el, string name)
            => el.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";

        /// <summary>
        /// Non-numeric or missing values give 0. A fractional or out-of-range number makes GetInt32
        /// throw, which the callers' catch blocks absorb.
        /// </summary>
        private static int GetInt(JsonElement el, string name)
            => el.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

        /// <summary>
        /// Parses with an offset and normalizes to UTC: a value ending in +08:00 comes back eight
        /// hours earlier with Kind Utc. Missing or unparsable values give default(DateTime).
        /// </summary>
        private static DateTime GetDate(JsonElement el, string name)
            => el.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
               && DateTimeOffset.TryParse(v.GetString(), out DateTimeOffset d) ? d.UtcDateTime : default;

        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };
    }
}
