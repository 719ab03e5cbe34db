/*
 * Reads the client help guide from the account server: GetMetaAsync asks only for the cloud
 * copy's version, GetAsync fetches the whole Markdown text (front matter included, as
 * GuideDocService caches it). Each call takes an authorized HttpClient from TokenService. A 404 or
 * 204 means there is no cloud guide and gives null; any other failure throws, so GuideDocService
 * logs it and tries again on its next refresh.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public class ClientGuideApiService
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private readonly TokenService _tokenService;
    private readonly string _siteUrl;

    public ClientGuideApiService(TokenService tokenService, string siteUrl)
    {
        _tokenService = tokenService;
        _siteUrl = (siteUrl ?? "").TrimEnd('/');
    }

    /// <summary>The cloud guide's version and update time, without its text.</summary>
    public Task<ClientGuideDoc?> GetMetaAsync() => GetDocAsync("/api/client-guide/meta");

    /// <summary>The cloud guide with its full Markdown text.</summary>
    public Task<ClientGuideDoc?> GetAsync() => GetDocAsync("/api/client-guide");

    private async Task<ClientGuideDoc?> GetDocAsync(string path)
    {
        using var client = await _tokenService.CreateClientAsync();
        using var resp = await client.GetAsync(_siteUrl + path);
        if (resp.StatusCode == HttpStatusCode.NotFound || resp.StatusCode == HttpStatusCode.NoContent) return null;
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadAsStringAsync();
        if (string.IsNullOrWhiteSpace(body)) return null;
        return JsonSerializer.Deserialize<ClientGuideDoc>(body, JsonOpts);
    }
}
