/*
 * Sends user feedback to the account server: the text, the client version, an optional
 * screenshot (base64 PNG) and the page's attachment list (a JSON array of { name, data } with
 * base64 data), posted as one JSON object. The result says whether the server took it, with a
 * message for the user when it did not.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public class FeedbackApiService
{
    private readonly TokenService _tokenService;
    private readonly string _siteUrl;

    public FeedbackApiService(TokenService tokenService, string siteUrl)
    {
        _tokenService = tokenService;
        _siteUrl = (siteUrl ?? "").TrimEnd('/');
    }

    public async Task<(bool Ok, string ErrorMessage)> SubmitAsync(string text, string clientVersion, string imageBase64, string attachmentsJson)
    {
        try
        {
            JsonArray attachments;
            try { attachments = JsonNode.Parse(string.IsNullOrWhiteSpace(attachmentsJson) ? "[]" : attachmentsJson) as JsonArray ?? new JsonArray(); }
            catch { attachments = new JsonArray(); }
            var payload = new JsonObject
            {
                ["content"] = text ?? "",
                ["clientVersion"] = clientVersion ?? "",
                ["machineName"] = Environment.MachineName,
                ["imageBase64"] = imageBase64 ?? "",
                ["attachments"] = attachments,
            };
            using var client = await _tokenService.CreateClientAsync();
            using var resp = await client.PostAsJsonAsync($"{_siteUrl}/api/feedback", payload);
            if (resp.IsSuccessStatusCode) return (true, "");
            var body = await resp.Content.ReadAsStringAsync();
            LogService.Warn($"[Feedback] submit failed: HTTP {(int)resp.StatusCode}");
            return (false, "提交失败：" + (ReadError(body) ?? $"HTTP {(int)resp.StatusCode}"));
        }
        catch (Exception ex)
        {
            LogService.Warn("[Feedback] submit failed: " + ex.Message);
            return (false, "提交失败：" + ex.Message);
        }
    }

    /// <summary>The server's error.message from its error envelope, or null.</summary>
    private static string? ReadError(string body)
    {
        try { return JsonNode.Parse(body)?["error"]?["message"]?.GetValue<string>(); }
        catch { return null; }
    }
}
