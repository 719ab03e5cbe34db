/*
 * Sends chat completion requests to an OpenAI-compatible endpoint chosen by provider id and model
 * id. Every call resolves the API key and base URL from auth.json through LoadProviderAuth, falls
 * back to ConfigService.Providers for the URL, and posts to "<base>/chat/completions" with a
 * Bearer header. CompleteAsync waits for one full JSON reply, CompleteStreamAsync reads
 * server-sent event lines and reports each text delta as it arrives, and CompleteVisionAsync adds
 * an inline image to the user message. All instances share one static HttpClient.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>
/// OpenAI 兼容聊天补全服务。
/// baseUrl/apiKey 按 providerId 从 auth.json 读取；auth.json 中缺少 baseUrl 时回落到 ConfigService 的内置表。
/// </summary>
public class LlmCompletionService : ILlmCompletion
{
    /// <summary>
    /// Shared by every instance and every call, so its 300-second timeout applies to all requests.
    /// </summary>
    private static readonly HttpClient Http;
    static LlmCompletionService()
    {
        // 确保启用 TLS1.2，否则 TLS1.2-only 端点会连接失败。
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        Http = new HttpClient { Timeout = TimeSpan.FromSeconds(300) };  // 长回答留足时间
    }

    private readonly string _providerId;
    private readonly string _modelId;

    public LlmCompletionService(string providerId, string modelId)
    {
        _providerId = providerId;
        _modelId = modelId;
    }

    /// <summary>
    /// maxTokens 0 means the max_tokens field is left out of the request.
    /// </summary>
    public Task<string> CompleteAsync(string system, string user, CancellationToken cancellationToken = default)
        => CompleteAsync(system, user, maxTokens: 0, cancellationToken);

    public async Task<string> CompleteAsync(string system, string user, int maxTokens,
                                            CancellationToken cancellationToken = default)
    {
        HttpRequestMessage req = BuildRequest(system, user, stream: false, maxTokens: maxTokens);
        using HttpResponseMessage resp = await Http.SendAsync(req, cancellationToken);
        string body = await resp.Content.ReadAsStringAsync();
        // The body is read before the status check so the error message can include up to 400
        // characters of it.
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"LLM 调用失败({(int)resp.StatusCode}): {Truncate(body, 400)}");

        // A reply that isn't a JSON object gives a null root, and a missing or blank content
        // string then raises the empty-content exception. Text that isn't JSON at all throws from
        // JsonNode.Parse instead.
        JsonNode root = JsonNode.Parse(body) as JsonObject;
        string content = root?["choices"]?[0]?["message"]?["content"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(content))
            throw new InvalidOperationException("LLM 返回空内容");
        return content;
    }

    /// <summary>流式补全：边收边回调 onDelta(增量文本)，完成后返回全文。</summary>
    public async Task<string> CompleteStreamAsync(string system, string user, Action<string> onDelta,
                                                  CancellationToken cancellationToken = default)
    {
        // Only the streaming path writes the prompt log.
        LogRequest(system, user);

        HttpRequestMessage req = BuildRequest(system, user, stream: true, maxTokens: 0);

        using HttpResponseMessage resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // ResponseHeadersRead returns once headers arrive, so the body below is read line by line
        // while the model is still producing it; on failure the whole error body is read instead.
        if (!resp.IsSuccessStatusCode)
        {
            string errBody = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"LLM 调用失败({(int)resp.StatusCode}): {Truncate(errBody, 400)}");
        }

        var sb = new StringBuilder();
        using Stream stream = await resp.Content.ReadAsStreamAsync();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // Cancellation is checked between lines. When it trips, the loop ends and the text
        // gathered so far is returned rather than an exception raised.
        while (!cancellationToken.IsCancellationRequested)
        {
            string line = await reader.ReadLineAsync();
            if (line == null) break;
            // Blank separator lines and other SSE fields are skipped. For example, "data:
            // {\"choices\":[{\"delta\":{\"content\":\"Hi\"}}]}" loses its 5-character prefix, is
            // trimmed, and yields the delta "Hi".
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            string data = line.Substring(5).Trim();
            // "[DONE]" ends the stream explicitly; a closed connection, seen as a null line, ends
            // it too.
            if (data == "[DONE]") break;
            // A chunk that fails to parse is skipped. Chunks carrying only a role or a finish
            // reason have no content and add nothing.
            try
            {
                JsonNode root = JsonNode.Parse(data);
                string delta = root?["choices"]?[0]?["delta"]?["content"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(delta))
                {
                    sb.Append(delta);
                    onDelta?.Invoke(delta);
                }
            }
            catch { }
        }
        // The returned text equals the concatenation of every delta passed to onDelta.
        return sb.ToString();
    }

    /// <summary>带图片(不止文本)的一次性视觉补全，用于 OCR。内容数组： text + image_url(data: URL)。</summary>
    public async Task<string> CompleteVisionAsync(string system, string userText, string imageBase64,
                                                  string mimeType,
                                                  CancellationToken cancellationToken = default)
    {
        (string apiKey, string baseUrl) = LoadProviderAuth(_providerId);
        // Resolves credentials the same way BuildRequest does, but never checks the model id.
        if (string.IsNullOrEmpty(apiKey))
            throw new InvalidOperationException($"缺少 provider '{_providerId}' 的 API Key");
        if (string.IsNullOrEmpty(baseUrl) && ConfigService.Providers.TryGetValue(_providerId, out ProviderDef def))
            baseUrl = def.ApiUrl;
        if (string.IsNullOrEmpty(baseUrl)) throw new InvalidOperationException($"缺少 provider '{_providerId}' 的 BaseUrl");
        string url = baseUrl.TrimEnd('/') + "/chat/completions";

        // The user content is an array of a text part and an image part whose URL embeds the
        // image; mimeType "image/png" gives "data:image/png;base64," followed by the base64 data.
        var payload = new JsonObject
        {
            ["model"] = _modelId,
            ["messages"] = new JsonArray(
                new JsonObject { ["role"] = "system", ["content"] = system },
                new JsonObject
                {
                    ["role"] = "user",
                    ["content"] = new JsonArray(
                        new JsonObject { ["type"] = "text", ["text"] = userText },
                        new JsonObject
                        {
                            ["type"] = "image_url",
                            ["image_url"] = new JsonObject { ["url"] = $"data:{mimeType};base64,{imageBase64}" }
                        })
                })
        };

        var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
        req.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");

        using HttpResponseMessage resp = await Http.SendAsync(req, cancellationToken);
        string body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"视觉调用失败({(int)resp.StatusCode}): {Truncate(body, 400)}");

        JsonNode root = JsonNode.Parse(body) as JsonObject;
        // Unlike CompleteAsync, missing content yields "" rather than an exception.
        return root?["choices"]?[0]?["message"]?["content"]?.GetValue<string>() ?? "";
    }

    /// <summary>
    /// Checks run in order: API key, then base URL (auth.json first, then ConfigService.Providers),
    /// then model id. The first missing one throws InvalidOperationException before any network
    /// call.
    /// </summary>
    private HttpRequestMessage BuildRequest(string system, string user, bool stream, int maxTokens = 0)
    {
        (string apiKey, string baseUrl) = LoadProviderAuth(_providerId);
        if (string.IsNullOrEmpty(apiKey))
            throw new InvalidOperationException($"缺少 provider '{_providerId}' 的 API Key");
        if (string.IsNullOrEmpty(baseUrl))
        {
            // 兜底：内置 provider 若未在 auth.json 中含 baseUrl，回落到 ConfigService 表。
            if (ConfigService.Providers.TryGetValue(_providerId, out ProviderDef def))
                baseUrl = def.ApiUrl;
        }
        if (string.IsNullOrEmpty(baseUrl))
            throw new InvalidOperationException($"缺少 provider '{_providerId}' 的 BaseUrl");
        if (string.IsNullOrEmpty(_modelId))
            throw new InvalidOperationException("未指定模型");

        // TrimEnd avoids a double slash: a base ending in "/v1/" and one ending in "/v1" both give
        // ".../v1/chat/completions".
        string url = baseUrl.TrimEnd('/') + "/chat/completions";

        var payload = new JsonObject
        {
            ["model"] = _modelId,
            ["messages"] = new JsonArray
            {
                new JsonObject { ["role"] = "system", ["content"] = system },
                new JsonObject { ["role"] = "user", ["content"] = user }
            }
        };
        // stream is added only when true, so non-streaming payloads carry just model, messages
        // and, optionally, max_tokens.
        if (stream) payload["stream"] = true;
        if (maxTokens > 0) payload["max_tokens"] = maxTokens;   // 仅非流式调用点

        var req = new HttpRequestMessage(HttpMethod.Post, url);
        // TryAddWithoutValidation stores the header as given, skipping the header parser's checks
        // on the key text.
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
        req.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
        return req;
    }

    /// <summary>auth.json: 读取 providerId 的 apiKey 与 baseUrl。</summary>
    private static (string apiKey, string baseUrl) LoadProviderAuth(string providerId)
    {
        // auth.json maps a provider id to an object with "key" and an optional "baseUrl". A
        // missing file, unreadable JSON, an absent entry or a non-string value all give (null,
        // null), which callers report as a missing API key.
        string authPath = ConfigService.GetAuthPath();
        if (!File.Exists(authPath)) return (null, null);
        try
        {
            JsonObject root = JsonNode.Parse(File.ReadAllText(authPath)) as JsonObject;
            if (root?[providerId] is JsonObject entry)
            {
                string key = entry["key"]?.GetValue<string>();
                string burl = entry["baseUrl"]?.GetValue<string>();
                return (key, burl);
            }
        }
        catch { }
        return (null, null);
    }

    /// <summary>
    /// A 500-character body with n = 400 returns its first 400 characters plus "…"; null gives "".
    /// </summary>
    private static string Truncate(string s, int n) => s == null ? "" : (s.Length <= n ? s : s.Substring(0, n) + "…");

    /// <summary>调试日志：记录实际发给 LLM 的 system + user。</summary>
    private static void LogRequest(string system, string user)
    {
        try
        {
            // Returns early unless debug logging is enabled. Entries are appended under
            // ClerkServices.TempRoot with a time-of-day stamp only, and any IO failure is
            // swallowed, so logging never breaks a request.
            if (!LogService.IsEnabled(LogLevel.Debug)) return;
            Directory.CreateDirectory(ClerkServices.TempRoot);
            File.AppendAllText(Path.Combine(ClerkServices.TempRoot, "clerk-llm.log"),
                $"[{DateTime.Now:HH:mm:ss.fff}] === 发给 LLM 的请求 ===\n" +
                "--- system ---\n" + system + "\n\n--- user ---\n" + user + "\n\n");
        }
        catch { }
    }
}
