/*
 * Cloud API clients against a loopback stand-in for the account server: the help guide comes from
 * the copy bundled beside the program until the cloud answers, then from the cloud once and then
 * from the cache; a market search is read into its records, a missing market package is told apart
 * from other failures, and the security audit queue survives a refusing server and drains once the
 * server accepts.
 */
using System.Text.Json.Nodes;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Xunit;

namespace ClerkClient.Tests;

public class CloudApiTests
{
    private static TokenService FreshTokens(string siteUrl) => new(new AuthToken
    {
        AccessToken = "access",
        RefreshToken = "refresh",
        ExpiresAt = DateTime.UtcNow.AddHours(1),
    }, siteUrl);

    [Fact]
    public async Task GuideIsServedFromTheBundledCopyThenTheCloudCopyThenTheCache()
    {
        var paths = TestPaths.Use();
        var bundled = await GuideDocService.GetFullAsync();
        Assert.Equal("bundled", bundled.Source);
        Assert.Contains("打开远程桌面", await GuideDocService.ReadAsync(null, "远程"));
        const string markdown = "---\nversion: 2.1\nupdatedAt: 2025-01-02\n---\n## 安装\n下载后运行。\n## 登录\n用浏览器登录。";
        using var server = new LoopbackServer(ctx => ctx.Request.Url!.AbsolutePath.EndsWith("/meta")
            ? LoopbackServer.WriteAsync(ctx, "{\"version\":\"2.1\"}")
            : LoopbackServer.WriteAsync(ctx, new JsonObject { ["version"] = "2.1", ["content"] = markdown }.ToJsonString()));
        using var tokens = FreshTokens(server.BaseUrl);
        GuideDocService.Initialize(tokens, server.BaseUrl);

        var first = await GuideDocService.GetFullAsync();
        Assert.Equal("cloud", first.Source);
        Assert.Equal("2.1", first.Version);
        Assert.StartsWith("## 安装", first.Content);
        Assert.True(File.Exists(Path.Combine(paths.DataDir, "guide", "client-guide.md")));
        var calls = server.Requests.Count;

        var section = await GuideDocService.ReadAsync(null, "登录");
        Assert.Equal(calls, server.Requests.Count);
        Assert.Contains("用浏览器登录。", section);
        Assert.DoesNotContain("下载后运行", section);
    }

    [Fact]
    public async Task MarketSearchIsParsedIntoItsRecords()
    {
        TestPaths.Use();
        using var server = new LoopbackServer(ctx => LoopbackServer.WriteAsync(ctx,
            "{\"totalCount\":41,\"items\":[{\"id\":\"9f1\",\"name\":\"PDF 工具\",\"sourceSlug\":\"pdf-tools\",\"category\":\"office\",\"version\":\"1.2.0\"}]}"));
        using var tokens = FreshTokens(server.BaseUrl);

        var result = await new SkillApiService(tokens, server.BaseUrl)
            .SearchMarketPagedAsync("pdf tools", skipCount: 20, maxResultCount: 10);

        Assert.Equal("GET /api/skill-market/list?search=pdf%20tools&skipCount=20&maxResultCount=10", server.Requests.Single());
        Assert.Equal(41, result.TotalCount);
        var item = Assert.Single(result.Items);
        Assert.Equal(("9f1", "PDF 工具", "pdf-tools", "office", "1.2.0"),
            (item.Id, item.Name, item.SourceSlug, item.Category, item.Version));
    }

    [Fact]
    public async Task MissingMarketPackageIsToldApartFromOtherFailures()
    {
        TestPaths.Use();
        using var server = new LoopbackServer(ctx => LoopbackServer.WriteAsync(ctx, "{}",
            ctx.Request.Url!.AbsolutePath.Contains("/gone/") ? 404 : 502));
        using var tokens = FreshTokens(server.BaseUrl);
        var api = new SkillApiService(tokens, server.BaseUrl);

        await Assert.ThrowsAsync<SkillPackageMissingException>(() => api.DownloadMarketSkillAsync("gone"));
        await Assert.ThrowsAsync<HttpRequestException>(() => api.DownloadMarketSkillAsync("other"));
    }

    [Fact]
    public async Task AuditEventsStayQueuedWhileTheServerRefusesAndDrainOnceItAccepts()
    {
        TestPaths.Use();
        SecurityAuditReporter.ResetForTests();
        var accept = false;
        JsonArray? received = null;
        using var server = new LoopbackServer(async ctx =>
        {
            var body = await LoopbackServer.ReadBodyAsync(ctx);
            if (!accept) { await LoopbackServer.WriteAsync(ctx, "{}", 503); return; }
            received = JsonNode.Parse(body) as JsonArray;
            await LoopbackServer.WriteAsync(ctx, "{}");
        });
        using var tokens = FreshTokens(server.BaseUrl);
        var api = new SecurityPolicyApiService(tokens, server.BaseUrl);

        SecurityAuditReporter.Record(SecurityAuditReporter.EventToolDenied, tool: "bash", command: "rm -rf /", decision: "deny");
        SecurityAuditReporter.Record(SecurityAuditReporter.EventPermissionApproved, tool: "edit", decision: "allow");
        await SecurityAuditReporter.FlushAsync(api);
        Assert.Equal(2, SecurityAuditReporter.PendingCount);

        // A restart reads the queue back from disk.
        SecurityAuditReporter.ResetForTests();
        Assert.Equal(2, SecurityAuditReporter.PendingCount);

        accept = true;
        await SecurityAuditReporter.FlushAsync(api);
        Assert.Equal(0, SecurityAuditReporter.PendingCount);
        Assert.Equal(new[] { "tool-denied", "permission-approved" },
            received!.Select(e => e!["eventType"]!.GetValue<string>()));
        Assert.Equal(2, server.Requests.Count(r => r == "POST /api/security-audit/events"));
    }
}
