/*
 * Fetches the signed-in user's credit totals and per-dimension quota usage from the portal through
 * an authenticated client, returning null on any failure. A static cache holds a snapshot for
 * other code to read.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>
/// 本地积分看板：拉取"我的积分"。
/// 使用 TokenService 构建带鉴权的 HttpClient。
/// </summary>
public class MyUsageApiService
{
    private readonly TokenService _tokenService;
    private readonly string _siteUrl;

    public MyUsageApiService(TokenService tokenService, string siteUrl = "https://admin.portal.example")
    {
        _tokenService = tokenService;
        _siteUrl = siteUrl;
    }

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON fields fill the PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public async Task<MyCreditsSnapshot?> GetCreditsAsync()
    {
        try
        {
            // The timeout is set on the fresh client before its first request, because HttpClient
            // rejects changes to Timeout once a request has been sent.
            using var http = await _tokenService.CreateClientAsync();
            http.Timeout = TimeSpan.FromSeconds(20);
            var resp = await http.GetAsync($"{_siteUrl}/api/my-usage/credits");
            // Non-2xx responses, thrown errors (the 20-second timeout included) and a JSON body of
            // null all come back as null, so callers cannot tell them apart.
            if (!resp.IsSuccessStatusCode) return null;
            var json = await resp.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<MyCreditsSnapshot>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// "我的积分"快照：今日 / 本月 / 累计积分与各维度额度。
/// </summary>
public class MyCreditsSnapshot
{
    public long TodayCredits { get; set; }
    public long MonthCredits { get; set; }
    public long TotalCredits { get; set; }
    public DateTime AsOf { get; set; }
    public bool Unlimited { get; set; }
    public List<MyQuotaDimSnapshot> Quota { get; set; } = new();
}

/// <summary>
/// 单个额度维度的用量。
/// </summary>
public class MyQuotaDimSnapshot
{
    public string Dim { get; set; } = "";
    public bool Configured { get; set; }
    public long? Limit { get; set; }
    public long Used { get; set; }
    public long? Remaining { get; set; }
    public decimal Ratio { get; set; }
    public string AlertLevel { get; set; } = "none";
}

/// <summary>
/// 最近一次拉取到的积分快照缓存。
/// </summary>
public static class CreditsCache
{
    /// <summary>
    /// Process-wide static state; GetCreditsAsync neither reads nor writes it.
    /// </summary>
    public static MyCreditsSnapshot? Current { get; set; }
    public static bool Stale { get; set; }
    public static DateTime? UpdatedAt { get; set; }
}
