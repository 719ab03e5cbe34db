/*
 * The agent server's /event stream as EventStreamService follows it: events arrive in order
 * (v2-shaped ones translated), and a stream silent past IdleTimeout is dropped and reopened with
 * "!disconnect" then "!resync". A loopback listener plays the server.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Xunit;

namespace ClerkClient.Tests;

public class EventStreamTests
{
    private static async Task SendEventsAsync(HttpListenerContext ctx, params string[] events)
    {
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.SendChunked = true;
        foreach (var e in events)
        {
            var bytes = Encoding.UTF8.GetBytes("data: " + e + "\n\n");
            await ctx.Response.OutputStream.WriteAsync(bytes);
            await ctx.Response.OutputStream.FlushAsync();
        }
    }

    private static async Task WaitForAsync(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [Fact]
    public async Task DeliversEventsInOrderWithSessionIdsAndTranslatesV2Events()
    {
        TestPaths.Use();
        using var agent = new LoopbackServer(async ctx =>
        {
            await SendEventsAsync(ctx,
                "{\"type\":\"server.connected\",\"properties\":{}}",
                "{\"type\":\"message.updated\",\"properties\":{\"info\":{\"sessionID\":\"s1\",\"role\":\"assistant\"}}}",
                "{\"type\":\"message.part.updated\",\"properties\":{\"part\":{\"sessionID\":\"s1\",\"type\":\"text\"}}}",
                "{\"type\":\"session.idle\",\"data\":{\"sessionID\":\"s1\"}}");
            await Task.Delay(3000);
        });
        using var http = new HttpClient { BaseAddress = new Uri(agent.BaseUrl + "/") };
        using var sse = new EventStreamService(http) { IdleTimeout = TimeSpan.FromSeconds(30) };
        var seen = new ConcurrentQueue<SseEventArgs>();
        sse.OnEvent += (_, e) => seen.Enqueue(e);

        await sse.ConnectAsync(agent.BaseUrl + "/event?directory=%2Fw");
        await WaitForAsync(() => seen.Count >= 4);

        Assert.True(sse.IsConnected);
        Assert.Equal(new[] { "server.connected", "message.updated", "message.part.updated", "session.idle" }, seen.Select(e => e.EventType));
        Assert.Equal(new[] { "", "s1", "s1", "s1" }, seen.Select(e => e.SessionId));
        sse.Stop();
        Assert.False(sse.IsConnected);
    }

    [Fact]
    public async Task IdleStreamIsDroppedAndReopenedWithResync()
    {
        TestPaths.Use();
        var connections = 0;
        using var agent = new LoopbackServer(async ctx =>
        {
            var n = Interlocked.Increment(ref connections);
            await SendEventsAsync(ctx, "{\"type\":\"session.updated\",\"properties\":{\"info\":{\"id\":\"s" + n + "\"}}}");
            await Task.Delay(3000);
        });
        using var http = new HttpClient();
        using var sse = new EventStreamService(http) { IdleTimeout = TimeSpan.FromMilliseconds(400) };
        var seen = new ConcurrentQueue<string>();
        sse.OnEvent += (_, e) => seen.Enqueue(e.EventType + ":" + e.SessionId);

        await sse.ConnectAsync(agent.BaseUrl + "/event");
        await WaitForAsync(() => seen.Contains("session.updated:s2"));
        sse.Stop();

        Assert.Equal(new[] { "session.updated:s1", "!disconnect:", "!resync:", "session.updated:s2" }, seen.Take(4));
    }

    [Fact]
    public async Task FirstConnectFailureThrowsToTheCaller()
    {
        TestPaths.Use();
        using var agent = new LoopbackServer(ctx => { ctx.Response.StatusCode = 401; return Task.CompletedTask; });
        using var http = new HttpClient();
        using var sse = new EventStreamService(http);

        await Assert.ThrowsAnyAsync<HttpRequestException>(() => sse.ConnectAsync(agent.BaseUrl + "/event"));
        Assert.False(sse.IsConnected);
    }
}
