/*
 * Reads the client's release notes from the account server. GetRangeAsync asks for the releases
 * after `from` up to and including `to` (either may be empty for an open end), newest first, at
 * most `limit` of them. The answer is a JSON array of releases or an object holding it under
 * items. Failures throw, so a caller that keeps a pending range can retry it on the next run.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public class ClientChangelogApiService
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private readonly TokenService _tokenService;
    private readonly string _siteUrl;

    public ClientChangelogApiService(TokenService tokenService, string siteUrl)
    {
        _tokenService = tokenService;
        _siteUrl = (siteUrl ?? "").TrimEnd('/');
    }

    public async Task<List<ClientChangelogRelease>> GetRangeAsync(string? from, string? to, int limit)
    {
        var query = "limit=" + limit;
        if (!string.IsNullOrWhiteSpace(from)) query += "&from=" + Uri.EscapeDataString(from.Trim());
        if (!string.IsNullOrWhiteSpace(to)) query += "&to=" + Uri.EscapeDataString(to.Trim());
        using var client = await _tokenService.CreateClientAsync();
        using var resp = await client.GetAsync($"{_siteUrl}/api/client-changelog/range?{query}");
        resp.EnsureSuccessStatusCode();
        var root = JsonNode.Parse(await resp.Content.ReadAsStringAsync());
        var array = root as JsonArray ?? root?["items"] as JsonArray;
        return array?.Deserialize<List<ClientChangelogRelease>>(JsonOpts) ?? new List<ClientChangelogRelease>();
    }
}
