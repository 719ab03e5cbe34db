/*
 * The local MCP proxy as the agent server reaches it: JSON-RPC over HTTP to its loopback port.
 * It is built and wired the way the view-model's EnsureMcpProxy does (a worker re-registers on an
 * auth failure; the app's start hands it SecretToolHost.Handle for the secret tools). A loopback
 * listener plays the cloud account server: its /api/mcp endpoint and the worker registration.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.Secrets;
using Xunit;

namespace ClerkClient.Tests;

public class McpProxyTests
{
    private const string Call = "{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"tools/call\",\"params\":{\"name\":\"knowledge_search\",\"arguments\":{\"q\":\"x\"}}}";

    /// <summary>The calls the cloud's /api/mcp saw: the bearer token and the body of each.</summary>
    private readonly List<(string Auth, string Body)> _mcpCalls = new();
    private readonly List<string> _registerBodies = new();

    /// <summary>The cloud: /api/mcp accepts only the given worker token; register hands out "wt-new".</summary>
    private LoopbackServer Cloud(string acceptedToken) => new(async ctx =>
    {
        var path = ctx.Request.Url!.AbsolutePath;
        var body = await LoopbackServer.ReadBodyAsync(ctx);
        if (path == "/api/worker/register")
        {
            lock (_registerBodies) _registerBodies.Add(body);
            await LoopbackServer.WriteAsync(ctx, $"{{\"id\":\"{Guid.NewGuid()}\",\"mcpToken\":\"wt-new\"}}");
        }
        else if (path == "/api/mcp")
        {
            var auth = ctx.Request.Headers["Authorization"] ?? "";
            lock (_mcpCalls) _mcpCalls.Add((auth, body));
            if (auth != "Bearer " + acceptedToken)
                await LoopbackServer.WriteAsync(ctx, "{\"error\":\"unauthorized\"}", 401);
            else
                await LoopbackServer.WriteAsync(ctx, "{\"jsonrpc\":\"2.0\",\"id\":7,\"result\":{\"content\":[{\"type\":\"text\",\"text\":\"found 3\"}],\"isError\":false}}");
        }
        else ctx.Response.StatusCode = 404;
    });

    /// <summary>Proxy and worker built and joined as EnsureMcpProxy and EnsureWorker join them.</summary>
    private static (McpProxyService Proxy, WorkerCoordinator Worker) Wire(string siteUrl, string work)
    {
        var tokens = new TokenService(new AuthToken { AccessToken = "user-token", ExpiresAt = DateTime.UtcNow.AddHours(1) }, siteUrl);
        McpProxyService? proxy = null;
        var worker = new WorkerCoordinator(new WorkerApiService(tokens, siteUrl), () => null!, () => work, () => proxy);
        proxy = new McpProxyService(tokens, new WorkerApiService(tokens, siteUrl), siteUrl);
        proxy.OnAuthFailed = () => worker.ForceReRegisterAsync();
        proxy.Start();
        return (proxy, worker);
    }

    /// <summary>What the agent server does: POST the JSON-RPC body to the proxy's /mcp URL.</summary>
    private static async Task<(HttpStatusCode Status, string Body)> PostAsync(McpProxyService proxy, string json)
    {
        using var http = new HttpClient();
        using var resp = await http.PostAsync(proxy.BaseUrl + "/mcp", new StringContent(json, Encoding.UTF8, "application/json"));
        return (resp.StatusCode, await resp.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ForwardsCallToCloudWithWorkerToken()
    {
        var paths = TestPaths.Use();
        ConfigService.SaveWorkerToken("wt-1", Guid.NewGuid());
        using var cloud = Cloud("wt-1");
        var (proxy, worker) = Wire(cloud.BaseUrl, paths.RootDir);
        using var _ = proxy;
        using var __ = worker;

        var (status, body) = await PostAsync(proxy, Call);

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("found 3", JsonNode.Parse(body)!["result"]!["content"]![0]!["text"]!.GetValue<string>());
        var sent = Assert.Single(_mcpCalls);
        Assert.Equal("Bearer wt-1", sent.Auth);
        Assert.Equal(Call, sent.Body);
        Assert.Empty(_registerBodies);
    }

    [Fact]
    public async Task UnauthorizedReRegistersForNewWorkerTokenAndRetriesOnce()
    {
        var paths = TestPaths.Use();
        ConfigService.SaveWorkerToken("wt-old", Guid.NewGuid());
        using var cloud = Cloud("wt-new");
        var (proxy, worker) = Wire(cloud.BaseUrl, paths.RootDir);
        using var _ = proxy;
        using var __ = worker;

        var (status, body) = await PostAsync(proxy, Call);

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("found 3", body);
        var register = JsonNode.Parse(Assert.Single(_registerBodies))!;
        Assert.True(register["requestNewToken"]!.GetValue<bool>());
        Assert.Equal(new[] { "Bearer wt-old", "Bearer wt-new" }, _mcpCalls.Select(c => c.Auth));
        Assert.Equal("wt-new", ConfigService.WorkerToken);
    }

    [Fact]
    public async Task SecretToolIsAnsweredLocallyThroughItsHandler()
    {
        var paths = TestPaths.Use();
        ConfigService.SaveWorkerToken("wt-1", Guid.NewGuid());
        using var cloud = Cloud("wt-1");
        var prompts = 0;
        SecretToolHost.ResetForTests();
        SecretToolHost.Initialize(paths.DataDir, input =>
        {
            prompts++;
            return new SecretPromptResult { Secret = "s3cret", Username = "alice" };
        });
        McpProxyService.SecretToolHandler = SecretToolHost.Handle;
        var (proxy, worker) = Wire(cloud.BaseUrl, paths.RootDir);
        try
        {
            var call = "{\"jsonrpc\":\"2.0\",\"id\":9,\"method\":\"tools/call\",\"params\":{\"name\":\"secret_request\",\"arguments\":{\"label\":\"erp\",\"purpose\":\"log in\",\"target\":\"erp.local:443\",\"allowedAdapters\":\"http\"}}}";

            var (status, body) = await PostAsync(proxy, call);

            Assert.Equal(HttpStatusCode.OK, status);
            var reply = JsonNode.Parse(body)!;
            Assert.Equal(9, reply["id"]!.GetValue<int>());
            var answer = JsonNode.Parse(reply["result"]!["content"]![0]!["text"]!.GetValue<string>())!;
            Assert.True(answer["ok"]!.GetValue<bool>(), body);
            Assert.False(string.IsNullOrEmpty(answer["handle"]?.GetValue<string>()));
            Assert.DoesNotContain("s3cret", body);
            Assert.Equal(1, prompts);
            Assert.Empty(cloud.Requests);
        }
        finally
        {
            proxy.Dispose();
            worker.Dispose();
            McpProxyService.SecretToolHandler = null;
            SecretToolHost.ResetForTests();
        }
    }
}
