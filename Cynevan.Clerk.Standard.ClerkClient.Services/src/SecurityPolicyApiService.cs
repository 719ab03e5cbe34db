/*
 * Wraps the admin server's security-policy and security-audit endpoints, taking an authenticated
 * HttpClient from TokenService for each call and disposing it afterwards. Every method turns
 * transport, status and parsing failures into a null or false result instead of throwing, so a
 * caller such as the audit reporter can treat a failed call as something to retry later.
 */
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.Security;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public class SecurityPolicyApiService
{
    public class EffectivePolicyResult
    {
        public string PolicyJson { get; set; } = "";
        public string PolicyVersion { get; set; } = "";
        public string CatalogVersion { get; set; } = "";
    }

    private readonly TokenService _tokenService;
    private readonly string _siteUrl;

    /// <summary>
    /// Paths are appended beginning with a slash, so siteUrl is expected without a trailing one.
    /// </summary>
    public SecurityPolicyApiService(TokenService tokenService, string siteUrl = "https://admin.policy-host.example")
    {
        _tokenService = tokenService;
        _siteUrl = siteUrl;
    }

    public async Task<EffectivePolicyResult> GetMyPolicyAsync()
    {
        try
        {
            using var client = await _tokenService.CreateClientAsync();
            var response = await client.GetAsync($"{_siteUrl}/api/security-policy/my");
            if (!response.IsSuccessStatusCode) return null;
            // The body must be a JSON object holding a "policy" object; anything else yields null.
            var root = JsonNode.Parse(await response.Content.ReadAsStringAsync()) as JsonObject;
            var pol = root?["policy"] as JsonObject;
            if (pol == null) return null;
            // policyVersion is read with ToString, so a string or a number is accepted, whereas
            // catalogVersion must be a JSON string, otherwise GetValue throws and the catch
            // returns null for the whole result.
            return new EffectivePolicyResult
            {
                PolicyJson = pol.ToJsonString(),
                PolicyVersion = root["policyVersion"]?.ToString() ?? "",
                CatalogVersion = root["catalogVersion"]?.GetValue<string>() ?? "",
            };
        }
        catch { return null; }
    }

    public async Task<string> GetCatalogVersionAsync()
    {
        try
        {
            using var client = await _tokenService.CreateClientAsync();
            var response = await client.GetAsync($"{_siteUrl}/api/security-policy/catalog-version");
            if (!response.IsSuccessStatusCode) return null;
            var root = JsonNode.Parse(await response.Content.ReadAsStringAsync()) as JsonObject;
            // Null when "version" is absent or the body is not an object.
            return root?["version"]?.GetValue<string>();
        }
        catch { return null; }
    }

    /// <summary>
    /// Virtual, so a subclass can replace the upload; true only for a success status code.
    /// </summary>
    public virtual async Task<bool> ReportAuditAsync(IReadOnlyList<SecurityAuditEventInputDto> events)
    {
        // A null or empty batch counts as delivered and nothing is posted.
        if (events == null || events.Count == 0) return true;
        try
        {
            using var client = await _tokenService.CreateClientAsync();
            var response = await client.PostAsJsonAsync($"{_siteUrl}/api/security-audit/events", events);
            return response.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public virtual async Task<bool> ReportComplianceAsync(ComplianceReportInputDto input)
    {
        // A null report is counted as not sent.
        if (input == null) return false;
        try
        {
            using var client = await _tokenService.CreateClientAsync();
            var response = await client.PostAsJsonAsync($"{_siteUrl}/api/security-audit/compliance", input);
            return response.IsSuccessStatusCode;
        }
        catch { return false; }
    }
}
