/*
 * Wraps a web API for finding colleagues and passing skills to them. Each call takes a fresh
 * HttpClient from TokenService.CreateClientAsync, disposes it afterwards, and builds the URL by
 * appending a fixed path to the configured site root. Any non-success status throws through
 * EnsureSuccessStatusCode. Responses are camelCase JSON mapped onto ShareUser and SkillShareItem,
 * and a JSON null body becomes an empty list or an empty item.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services;

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>
/// A user from the directory search. Its string properties default to empty, so fields absent from
/// the JSON stay empty rather than null.
/// </summary>
public class ShareUser
{
    public string Id { get; set; } = "";
    public string UserName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool Online { get; set; }
}

/// <summary>
/// One sent or received share record. Status is kept as a raw integer and is not interpreted in
/// this class.
/// </summary>
public class SkillShareItem
{
    public string Id { get; set; } = "";
    public string FromUserId { get; set; } = "";
    public string FromUserName { get; set; } = "";
    public string ToUserId { get; set; } = "";
    public string SkillId { get; set; } = "";
    public string SkillName { get; set; } = "";
    public string SkillDescription { get; set; } = "";
    public string SkillCategory { get; set; } = "";
    public string Message { get; set; } = "";
    public int Status { get; set; }
    public DateTime CreationTime { get; set; }
}

public class SkillShareApiService
{
    private readonly TokenService _tokenService;
    private readonly string _siteUrl;

    /// <summary>
    /// siteUrl is used as a plain string prefix, and every path appended to it begins with a slash.
    /// </summary>
    public SkillShareApiService(TokenService tokenService, string siteUrl = "https://admin.skillhub.example")
    {
        _tokenService = tokenService;
        _siteUrl = siteUrl;
    }

    // === 用户搜索 ===

    public async Task<List<ShareUser>> SearchUsersAsync(string? q)
    {
        using var http = await _tokenService.CreateClientAsync();
        // q is URL-escaped, and a blank query sends no q parameter at all.
        var url = _siteUrl + "/api/directory/users" + (string.IsNullOrWhiteSpace(q) ? "" : "?q=" + Uri.EscapeDataString(q!));
        var resp = await http.GetAsync(url);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<List<ShareUser>>(json, JsonOpts) ?? new();
    }

    // === 技能投递 ===

    public async Task<SkillShareItem> CreateAsync(string toUserId, string skillId, string message)
    {
        using var http = await _tokenService.CreateClientAsync();
        // The body is an object with toUserId, skillId and message, serialized in camelCase. The
        // response is read back as the created share.
        var content = new StringContent(
            JsonSerializer.Serialize(new { toUserId, skillId, message }, JsonOpts),
            System.Text.Encoding.UTF8,
            "application/json");
        var resp = await http.PostAsync(_siteUrl + "/api/skill-share", content);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<SkillShareItem>(json, JsonOpts) ?? new SkillShareItem();
    }

    public async Task<List<SkillShareItem>> GetReceivedAsync()
    {
        using var http = await _tokenService.CreateClientAsync();
        var resp = await http.GetAsync(_siteUrl + "/api/skill-share/received");
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<List<SkillShareItem>>(json, JsonOpts) ?? new();
    }

    public async Task<List<SkillShareItem>> GetSentAsync()
    {
        using var http = await _tokenService.CreateClientAsync();
        var resp = await http.GetAsync(_siteUrl + "/api/skill-share/sent");
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<List<SkillShareItem>>(json, JsonOpts) ?? new();
    }

    /// <summary>
    /// Accept, decline and downloaded all send the same POST with no body to
    /// /api/skill-share/{id}/{action}.
    /// </summary>
    public Task AcceptAsync(string id) => PostAction(id, "accept");
    public Task DeclineAsync(string id) => PostAction(id, "decline");

    public Task MarkDownloadedAsync(string id) => PostAction(id, "downloaded");

    private async Task PostAction(string id, string action)
    {
        using var http = await _tokenService.CreateClientAsync();
        var resp = await http.PostAsync(_siteUrl + $"/api/skill-share/{id}/{action}", null);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The camelCase policy applies both when writing request bodies and when reading responses. It
    /// is what lets a JSON field such as fromUserId match FromUserId under case-sensitive matching.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}
