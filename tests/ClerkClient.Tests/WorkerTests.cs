/*
 * The task worker end to end: WorkerCoordinator registers with the cloud (a loopback listener),
 * sends a heartbeat, picks the one task assigned to it and runs it in a new local agent session
 * (a second loopback listener plays the agent server), follows the session's event stream until
 * it goes idle, and leaves a task the session submitted unreported.
 */
using System.Net;
using System.Text;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Xunit;

namespace ClerkClient.Tests;

public class WorkerTests
{
    [Fact]
    public async Task RegistersClaimsOneTaskAndRunsItInALocalSession()
    {
        var paths = TestPaths.Use();
        var work = Path.Combine(paths.RootDir, "work");
        Directory.CreateDirectory(work);
        var workerId = Guid.NewGuid();
        var taskId = Guid.NewGuid().ToString();
        var taskFetches = 0;
        var failed = false;
        using var cloud = new LoopbackServer(async ctx =>
        {
            var path = ctx.Request.Url!.AbsolutePath;
            if (path == "/api/worker/register")
                await LoopbackServer.WriteAsync(ctx, $"{{\"id\":\"{workerId}\",\"mcpToken\":\"wt-1\"}}");
            else if (path == "/api/worker/heartbeat")
                await LoopbackServer.WriteAsync(ctx, $"{{\"id\":\"{workerId}\"}}");
            else if (path == "/api/worker/tasks")
            {
                // Waiting (0) when first listed; submitted (3) once the session has run.
                var status = Interlocked.Increment(ref taskFetches) == 1 ? 0 : 3;
                await LoopbackServer.WriteAsync(ctx, $"[{{\"id\":\"{taskId}\",\"title\":\"Report\",\"status\":{status},\"executionMode\":1,\"kind\":0,\"assigneeType\":3,\"assigneeId\":\"{workerId}\",\"workspacePath\":\"\"}}]");
            }
            else if (path.EndsWith("/fail")) { failed = true; await LoopbackServer.WriteAsync(ctx, "{}"); }
            else await LoopbackServer.WriteAsync(ctx, "{}");
        });

        var prompted = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var agent = new LoopbackServer(async ctx =>
        {
            var path = ctx.Request.Url!.AbsolutePath;
            if (path == "/global/health") await LoopbackServer.WriteAsync(ctx, "{\"healthy\":true}");
            else if (path == "/session") await LoopbackServer.WriteAsync(ctx, "{\"id\":\"ses_w\"}");
            else if (path == "/session/ses_w/prompt_async")
            {
                prompted.TrySetResult(await LoopbackServer.ReadBodyAsync(ctx));
                ctx.Response.StatusCode = 204;
            }
            else if (path == "/event")
            {
                ctx.Response.ContentType = "text/event-stream";
                ctx.Response.SendChunked = true;
                var hello = Encoding.UTF8.GetBytes("data: {\"type\":\"server.connected\",\"properties\":{}}\n\n");
                await ctx.Response.OutputStream.WriteAsync(hello);
                await ctx.Response.OutputStream.FlushAsync();
                await prompted.Task.WaitAsync(TimeSpan.FromSeconds(20));
                var idle = Encoding.UTF8.GetBytes("data: {\"type\":\"session.idle\",\"properties\":{\"sessionID\":\"ses_w\"}}\n\n");
                await ctx.Response.OutputStream.WriteAsync(idle);
                await ctx.Response.OutputStream.FlushAsync();
                await Task.Delay(3000);
            }
            else ctx.Response.StatusCode = 404;
        });
        Directory.CreateDirectory(paths.DataDir);
        File.WriteAllText(Path.Combine(paths.DataDir, "server-port.txt"), new Uri(agent.BaseUrl).Port.ToString());

        ConfigService.SetCanUseTask(true);
        var tokens = new TokenService(new AuthToken { AccessToken = "user-token", ExpiresAt = DateTime.UtcNow.AddHours(1) }, cloud.BaseUrl);
        using var server = new ServerManager("", "127.0.0.1", "pw", work);
        using var worker = new WorkerCoordinator(new WorkerApiService(tokens, cloud.BaseUrl), () => server, () => work) { IsEnabled = true };
        string? created = null;
        worker.OnTaskSessionCreated += sid => created = sid;

        worker.Start();
        var prompt = await prompted.Task.WaitAsync(TimeSpan.FromSeconds(20));
        for (var i = 0; i < 100 && (taskFetches < 2 || worker.CurrentSessionId != ""); i++) await Task.Delay(100);
        worker.Stop();

        Assert.Equal("ses_w", created);
        Assert.Contains(taskId, prompt);
        Assert.Contains("worker_claim_task", prompt);
        Assert.Equal("wt-1", ConfigService.WorkerToken);
        Assert.Contains("POST /api/worker/heartbeat", cloud.Requests);
        Assert.Equal(2, taskFetches);
        Assert.Equal("", worker.CurrentSessionId);
        Assert.False(failed);
    }
}
