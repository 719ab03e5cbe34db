/*
 * The account server's view of this user's agent sessions. GetPolicyAsync reads the data policy
 * that decides how much session history the client uploads; SyncAsync uploads one batch of
 * sessions, messages, day summaries and token usage (a JSON object the view model builds); the
 * two id lists say which sessions the server knows as task or concierge sessions. The policy and
 * the lists answer null when the server does not give them; SyncAsync throws on failure so that
 * the caller keeps its sync cursors.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public class AgentSessionApiService
{
    private readonly TokenService _tokenService;
    private readonly string _siteUrl;

    public AgentSessionApiService(TokenService tokenService, string siteUrl)
    {
        _tokenService = tokenService;
        _siteUrl = (siteUrl ?? "").TrimEnd('/');
    }

    /// <summary>The data policy, or null when the server is unreachable or refuses.</summary>
    public async Task<AgentDataPolicySnapshot?> GetPolicyAsync()
    {
        try
        {
            var body = await GetStringAsync("/api/agent-session/policy");
            var node = body == null ? null : JsonNode.Parse(body);
            if (node == null) return null;
            return new AgentDataPolicySnapshot
            {
                Level = node["level"]?.GetValue<int>() ?? 0,
                MachineUsageUpload = node["machineUsageUpload"]?.GetValue<bool>() ?? false,
            };
        }
        catch (System.Exception ex)
        {
            LogService.Warn("[AgentSession] policy failed: " + ex.Message);
            return null;
        }
    }

    public async Task<List<string>?> GetTaskSessionIdsAsync() => ReadIds(await GetStringAsync("/api/agent-session/task-session-ids"));

    public async Task<List<string>?> GetConciergeSessionIdsAsync() => ReadIds(await GetStringAsync("/api/agent-session/concierge-session-ids"));

    public async Task SyncAsync(string payloadJson)
    {
        using var client = await _tokenService.CreateClientAsync();
        using var resp = await client.PostAsync($"{_siteUrl}/api/agent-session/sync",
            new StringContent(payloadJson ?? "{}", Encoding.UTF8, "application/json"));
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>The body of a GET, or null for a status other than success.</summary>
    private async Task<string?> GetStringAsync(string path)
    {
        using var client = await _tokenService.CreateClientAsync();
        using var resp = await client.GetAsync(_siteUrl + path);
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadAsStringAsync();
    }

    /// <summary>A JSON array of ids, bare or under items; null when the body holds neither.</summary>
    private static List<string>? ReadIds(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        var root = JsonNode.Parse(body);
        var array = root as JsonArray ?? root?["items"] as JsonArray;
        return array?.Deserialize<List<string>>();
    }
}
