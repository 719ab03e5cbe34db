/*
 * Reads the user's profile, model provider settings and tool server list from the management site.
 * Every call uses GetWithRetryAsync, which issues a GET through a client from TokenService and
 * refreshes the token and repeats once on 401. Responses are read with JsonNode, so missing fields
 * fall back to defaults, and failures become null or an empty result instead of exceptions.
 * Diagnostics go through LogService.Write at Info level, so under the default Warn level they
 * appear only as context before a later Error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Cynevan.Clerk.Standard.ClerkClient.Models;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    public class ManagementApiService
    {
        private readonly TokenService _tokenService;
        private readonly string _siteUrl;

        /// <summary>
        /// Endpoint paths are appended directly to siteUrl, so a trailing slash there doubles the
        /// slash in every request URL.
        /// </summary>
        public ManagementApiService(TokenService tokenService, string siteUrl = "https://admin.service.example")
        {
            _tokenService = tokenService;
            _siteUrl = siteUrl;
        }

        public async Task<UserProfile> GetProfileAsync()
        {
            try
            {
                var (status, body) = await GetWithRetryAsync(_siteUrl + "/api/account/my-profile");
                Log($"[Profile] status={status} len={body.Length}");
                if (body.Length < 500) Log($"[Profile] body={body}");

                // A 401 here means the refresh-and-retry already failed; callers get null, as for
                // any network or parse failure.
                if (status == HttpStatusCode.Unauthorized) return null;

                var json = JsonNode.Parse(body);
                return new UserProfile
                {
                    Username = json?["userName"]?.GetValue<string>() ?? json?["username"]?.GetValue<string>() ?? "",
                    Email = json?["email"]?.GetValue<string>() ?? "",
                    Name = json?["name"]?.GetValue<string>() ?? "",
                    Surname = json?["surname"]?.GetValue<string>() ?? ""
                };
            }
            catch
            {
                return null;
            }
        }

        public async Task<LlmConfigsFetchResult> GetLlmConfigsAsync()
        {
            // Returned on every path and never null: empty on 401 or early failure, partly filled
            // if parsing fails midway, since items are added as they are read.
            var result = new LlmConfigsFetchResult();
            try
            {
                var (status, body) = await GetWithRetryAsync(_siteUrl + "/api/agent/llm-configs");
                Log($"[LLM] status={status} len={body.Length}");

                if (status == HttpStatusCode.Unauthorized) return result;

                var json = JsonNode.Parse(body);

                // Reasons are collected before items, so they survive a response with no items
                // array; blank entries are skipped.
                var blockedReasons = json?["blockedReasons"]?.AsArray();
                if (blockedReasons != null)
                {
                    foreach (var r in blockedReasons)
                    {
                        var s = r?.GetValue<string>();
                        if (!string.IsNullOrWhiteSpace(s)) result.BlockedReasons.Add(s);
                    }
                }

                var items = json?["items"]?.AsArray();
                // No items array means an empty list, not a failure.
                if (items == null) return result;

                foreach (var item in items)
                {
                    var item2 = new LlmConfigItem
                    {
                        ProviderId = item?["providerId"]?.GetValue<string>() ?? "",
                        ProviderName = item?["providerName"]?.GetValue<string>() ?? "",
                        ApiKey = item?["apiKey"]?.GetValue<string>() ?? "",
                        BaseUrl = item?["baseUrl"]?.GetValue<string>() ?? "",
                        ExpiresAtUtc = TryGetExpiresAtUtc(item)
                    };

                    var models = item?["models"]?.AsArray();
                    if (models != null)
                    {
                        foreach (var m in models)
                        {
                            var id = m?["id"]?.GetValue<string>() ?? "";
                            var name = m?["name"]?.GetValue<string>() ?? "";
                            // A missing kind becomes 0, equal to LlmModelDef.KindChat; missing
                            // limits become 0.
                            var kind = m?["kind"]?.GetValue<int>() ?? 0;
                            var vision = m?["supportsVision"]?.GetValue<bool>() ?? false;
                            var context = m?["contextWindow"]?.GetValue<int>() ?? 0;
                            var output = m?["outputLimit"]?.GetValue<int>() ?? 0;

                            // Models without an id are dropped; a provider left with no models is
                            // still added.
                            if (!string.IsNullOrEmpty(id))
                                item2.Models.Add(new LlmModelDef(id, name)
                                {
                                    Kind = kind,
                                    SupportsVision = vision,
                                    ContextWindow = context,
                                    OutputLimit = output
                                });
                        }
                    }

                    result.Items.Add(item2);
                }

                Log($"[LLM] {result.Items.Count} providers loaded, blocked={result.BlockedReasons.Count}");
            }
            catch { }

            return result;
        }

        private static DateTime? TryGetExpiresAtUtc(JsonNode item)
        {
            try
            {
                // Text with Z stays UTC, and text with an offset such as +08:00 is converted to
                // the same instant in UTC. Text without zone information keeps its clock time and
                // is labelled UTC without shifting. Absent, unparseable or non-string values give
                // null.
                var raw = item?["expiresAtUtc"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(raw)) return null;
                if (DateTime.TryParse(raw, null, DateTimeStyles.RoundtripKind, out var parsed))
                    return parsed.Kind == DateTimeKind.Unspecified
                        ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
                        : parsed.ToUniversalTime();
                return null;
            }
            catch
            {
                return null;
            }
        }

        public async Task<List<McpServerEntry>> GetMcpServersAsync()
        {
            try
            {
                var (status, body) = await GetWithRetryAsync(_siteUrl + "/api/mcp-servers/my");
                Log($"[MCP] status={status} len={body.Length}");

                // Null means failure (auth, non-2xx, empty body or exception), so callers can tell
                // it from an empty list, which means success with no servers.
                if (status == HttpStatusCode.Unauthorized) return null;
                if (!IsSuccess(status) || string.IsNullOrWhiteSpace(body)) return null;

                var root = JsonNode.Parse(body);
                // Accepts a bare JSON array or an object holding the array under items.
                var array = root as JsonArray
                            ?? root?["items"] as JsonArray;
                var list = new List<McpServerEntry>();
                if (array == null) return list;

                foreach (var item in array)
                {
                    var name = item?["name"]?.GetValue<string>() ?? "";
                    // displayName falls back to name, and enabled defaults to true.
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    list.Add(new McpServerEntry
                    {
                        Name = name,
                        DisplayName = item?["displayName"]?.GetValue<string>() ?? name,
                        ToolPrefix = item?["toolPrefix"]?.GetValue<string>() ?? "",
                        Endpoint = item?["endpoint"]?.GetValue<string>() ?? "",
                        Enabled = item?["enabled"]?.GetValue<bool>() ?? true
                    });
                }

                Log($"[MCP] {list.Count} servers loaded");
                return list;
            }
            catch (Exception ex)
            {
                // Logged at Error, unlike the other diagnostics here, which also flushes buffered
                // context lines into the log.
                LogService.Error("[MgmtApi] [MCP] load failed: " + ex.Message);
                return null;
            }
        }

        private static bool IsSuccess(HttpStatusCode status) => (int)status >= 200 && (int)status < 300;

        // on 401, silently refresh token and retry once
        private async Task<(HttpStatusCode, string)> GetWithRetryAsync(string url)
        {
            var (code, body) = await DoGetAsync(url);
            if (code == HttpStatusCode.Unauthorized)
            {
                // If the refresh or the second request throws, the first 401 result is returned;
                // an exception from the first request propagates to the caller's catch.
                try
                {
                    await _tokenService.RefreshAsync();
                    (code, body) = await DoGetAsync(url);
                }
                catch
                {
                }
            }

            return (code, body);
        }

        private async Task<(HttpStatusCode, string)> DoGetAsync(string url)
        {
            // A client is built per request and disposed afterwards, so the retry after
            // RefreshAsync goes out through a newly created client.
            using (var client = await _tokenService.CreateClientAsync())
            {
                var resp = await client.GetAsync(url);
                // The body is read for every status; callers decide what a non-success code means.
                var body = await resp.Content.ReadAsStringAsync();
                return (resp.StatusCode, body);
            }
        }

        private static void Log(string msg) => LogService.Write("[MgmtApi] " + msg);
    }

    /// <summary>
    /// One provider entry from the llm-configs response: key, base URL, optional UTC expiry and its
    /// models.
    /// </summary>
    public class LlmConfigItem
    {
        public string ProviderId { get; set; } = "";
        public string ProviderName { get; set; } = "";
        public string ApiKey { get; set; } = "";
        public string BaseUrl { get; set; } = "";
        public DateTime? ExpiresAtUtc { get; set; }
        public List<LlmModelDef> Models { get; set; } = new List<LlmModelDef>();
    }

    public class NonChatModelDef
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string ProviderId { get; set; } = "";
        public string ProviderName { get; set; } = "";
        public int Kind { get; set; }
        public string KindLabel { get; set; } = "";
    }

    /// <summary>
    /// Kind holds the integer from the response, compared against KindChat and KindImage.
    /// </summary>
    public class LlmModelDef
    {
        public const int KindChat = 0;
        public const int KindImage = 1;

        public string Id { get; set; }
        public string Name { get; set; }
        public int Kind { get; set; }
        public bool SupportsVision { get; set; }
        public int ContextWindow { get; set; }
        public int OutputLimit { get; set; }

        /// <summary>
        /// Only Id and Name are set here; the parser fills the rest through an initializer.
        /// </summary>
        public LlmModelDef(string id, string name)
        {
            Id = id;
            Name = name;
        }
    }
}
