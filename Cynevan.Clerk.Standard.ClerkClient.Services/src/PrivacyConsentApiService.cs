/*
 * Records on the account server which version of the privacy notice the user accepted on a
 * machine. GetMyVersionAsync answers the accepted version for this user and machine (0 when none
 * is recorded); SubmitAsync stores a new acceptance. Failures throw; the view model turns them
 * into "not accepted" and asks again.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public class PrivacyConsentApiService
{
    private readonly TokenService _tokenService;
    private readonly string _siteUrl;

    public PrivacyConsentApiService(TokenService tokenService, string siteUrl)
    {
        _tokenService = tokenService;
        _siteUrl = (siteUrl ?? "").TrimEnd('/');
    }

    public async Task<int> GetMyVersionAsync(string machineName)
    {
        using var client = await _tokenService.CreateClientAsync();
        using var resp = await client.GetAsync(
            $"{_siteUrl}/api/privacy-consent/my?machineName={Uri.EscapeDataString(machineName ?? "")}");
        if (resp.StatusCode == HttpStatusCode.NotFound || resp.StatusCode == HttpStatusCode.NoContent) return 0;
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadAsStringAsync();
        if (string.IsNullOrWhiteSpace(body)) return 0;
        return JsonNode.Parse(body)?["version"]?.GetValue<int>() ?? 0;
    }

    public async Task SubmitAsync(int version, string machineName)
    {
        using var client = await _tokenService.CreateClientAsync();
        using var resp = await client.PostAsJsonAsync($"{_siteUrl}/api/privacy-consent",
            new JsonObject { ["version"] = version, ["machineName"] = machineName ?? "" });
        resp.EnsureSuccessStatusCode();
    }
}
