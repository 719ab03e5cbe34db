/*
 * Wraps the account server's messenger binding endpoints, getting a fresh authenticated client
 * from the token service for every call. The access check, binding read and reject swallow every
 * failure and return false, null or nothing. Code generation, confirm and unbind let failures
 * propagate as exceptions to the caller.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>
/// Calls the account server's /api/wecom/* — bind-code generation, the
/// binding state the frontend banner surfaces, and the user's confirm/reject/unbind actions.
/// Access gating happens server-side.
/// </summary>
public class WeComApiService
{
    private readonly TokenService _tokenService;
    private readonly string _siteUrl;

    public WeComApiService(TokenService tokenService, string siteUrl)
    {
        _tokenService = tokenService;
        _siteUrl = (siteUrl ?? "").TrimEnd('/');
    }

    /// <summary>Returns true when the logged-in account is whitelisted on a wecom-configured server.</summary>
    public async Task<bool> HasAccessAsync()
    {
        try
        {
            using var client = await _tokenService.CreateClientAsync();
            var resp = await client.GetAsync($"{_siteUrl}/api/wecom/access");
            if (!resp.IsSuccessStatusCode) return false;
            var body = (await resp.Content.ReadAsStringAsync()).Trim();
            // Only a body of "true", in any case and after trimming whitespace, grants access; any
            // other body, status or exception counts as no access.
            return body.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public async Task<WeComBindCodeResult> GenerateCodeAsync(Guid? workerId)
    {
        using var client = await _tokenService.CreateClientAsync();

        var body = new JsonObject();
        // The worker id is sent only when given; otherwise the request body is "{}".
        if (workerId.HasValue) body["workerId"] = workerId.Value.ToString();

        var resp = await client.PostAsync(
            $"{_siteUrl}/api/wecom/bindcode",
            new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"));

        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync();
            // The server's response body becomes the exception message.
            throw new InvalidOperationException(err);
        }

        var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync());
        // A missing expiresAt falls back to the current UTC time, so such a code already reads as
        // expired.
        return new WeComBindCodeResult
        {
            Code = json?["code"]?.GetValue<string>() ?? "",
            ExpiresAt = json?["expiresAt"]?.GetValue<DateTime>() ?? DateTime.UtcNow,
            Text = json?["text"]?.GetValue<string>() ?? ""
        };
    }

    /// <summary>Returns the current binding, or null when there is none / access denied.</summary>
    public async Task<WeComBindingInfo?> GetMineAsync()
    {
        try
        {
            using var client = await _tokenService.CreateClientAsync();
            var resp = await client.GetAsync($"{_siteUrl}/api/wecom/binding");

            // A 204 response, any other non-success status, an empty body and a literal "null"
            // body all mean no binding.
            if (resp.StatusCode == System.Net.HttpStatusCode.NoContent) return null;
            if (!resp.IsSuccessStatusCode) return null;

            var text = await resp.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(text) || text.Trim() == "null") return null;

            var json = JsonNode.Parse(text);
            if (json is null) return null;

            return new WeComBindingInfo
            {
                Id = Guid.TryParse(json["id"]?.GetValue<string>(), out var id) ? id : Guid.Empty,
                WecomUserid = json["weComUserid"]?.GetValue<string>() ?? json["wecomUserid"]?.GetValue<string>() ?? "",
                WorkerId = Guid.TryParse(json["workerId"]?.GetValue<string>(), out var wid) ? wid : Guid.Empty,
                MachineName = json["machineName"]?.GetValue<string>() ?? "",
                State = json["state"]?.GetValue<int>() ?? 0,
                LastChatId = json["lastChatId"]?.GetValue<string>() ?? "",
                CreationTime = json["creationTime"]?.GetValue<DateTime>() ?? default
            };
        }
        catch { return null; }
    }

    public async Task ConfirmAsync(Guid id)
    {
        using var client = await _tokenService.CreateClientAsync();
        var resp = await client.PostAsync($"{_siteUrl}/api/wecom/binding/{id}/confirm", null);
        // A non-success status throws an HttpRequestException.
        resp.EnsureSuccessStatusCode();
    }

    public async Task RejectAsync(Guid id)
    {
        try
        {
            using var client = await _tokenService.CreateClientAsync();
            // The response status is never checked, and every error, including a failure to create
            // the client, is ignored.
            await client.PostAsync($"{_siteUrl}/api/wecom/binding/{id}/reject", null);
        }
        catch { }
    }

    public async Task UnbindAsync()
    {
        using var client = await _tokenService.CreateClientAsync();
        var resp = await client.PostAsync($"{_siteUrl}/api/wecom/unbind", null);
        resp.EnsureSuccessStatusCode();
    }
}
