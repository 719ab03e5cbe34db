/*
 * The Dify proxy answers OpenAI-style chat-completions requests from an upstream that speaks the
 * chat-messages API (played by a loopback listener).
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Xunit;

namespace ClerkClient.Tests;

public class DifyProxyTests
{
    private static LoopbackServer Upstream(List<JsonObject> seen) => new(async ctx =>
    {
        var req = JsonNode.Parse(await LoopbackServer.ReadBodyAsync(ctx))!.AsObject();
        lock (seen) seen.Add(req);
        Assert.Equal("Bearer key-1", ctx.Request.Headers["Authorization"]);
        if (req["response_mode"]!.GetValue<string>() == "streaming")
        {
            var sse = "event: message\ndata: {\"event\":\"message\",\"answer\":\"Hel\",\"conversation_id\":\"c-9\"}\n\n"
                    + "data: {\"event\":\"message\",\"answer\":\"lo\",\"conversation_id\":\"c-9\"}\n\n"
                    + "data: {\"event\":\"message_end\",\"conversation_id\":\"c-9\"}\n\n";
            await LoopbackServer.WriteAsync(ctx, sse, contentType: "text/event-stream");
            return;
        }
        var answer = new JsonObject
        {
            ["answer"] = "echo:" + req["query"]!.GetValue<string>(),
            ["conversation_id"] = "c-1",
            ["metadata"] = new JsonObject { ["usage"] = new JsonObject { ["prompt_tokens"] = 3, ["completion_tokens"] = 2, ["total_tokens"] = 5 } },
        };
        await LoopbackServer.WriteAsync(ctx, answer.ToJsonString());
    });

    private static async Task<DifyProxyService> StartProxy(LoopbackServer upstream)
    {
        var proxy = new DifyProxyService { DifyBaseUrl = upstream.BaseUrl, ApiKey = "key-1" };
        await proxy.StartAsync();
        return proxy;
    }

    private static StringContent Chat(bool stream, params (string Role, string Text)[] messages)
    {
        var arr = new JsonArray();
        foreach (var (role, text) in messages) arr.Add(new JsonObject { ["role"] = role, ["content"] = text });
        var body = new JsonObject { ["model"] = "dify-chat", ["stream"] = stream, ["messages"] = arr };
        return new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
    }

    [Fact]
    public async Task ChatCompletionIsAnsweredFromChatMessages()
    {
        var seen = new List<JsonObject>();
        using var upstream = Upstream(seen);
        using var proxy = await StartProxy(upstream);
        using var http = new HttpClient();

        var resp = await http.PostAsync(proxy.BaseUrl + "/v1/chat/completions", Chat(false, ("system", "be brief"), ("user", "hi"), ("assistant", "ok"), ("user", "again")));
        var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync())!;

        Assert.Equal("echo:again", json["choices"]![0]!["message"]!["content"]!.GetValue<string>());
        Assert.Equal(5, json["usage"]!["total_tokens"]!.GetValue<int>());
        Assert.Equal("blocking", seen[0]["response_mode"]!.GetValue<string>());
        Assert.Null(seen[0]["conversation_id"]);
    }

    [Fact]
    public async Task SameOpeningContinuesTheUpstreamConversation()
    {
        var seen = new List<JsonObject>();
        using var upstream = Upstream(seen);
        using var proxy = await StartProxy(upstream);
        using var http = new HttpClient();

        await http.PostAsync(proxy.BaseUrl + "/v1/chat/completions", Chat(false, ("user", "plan a trip")));
        await http.PostAsync(proxy.BaseUrl + "/v1/chat/completions", Chat(false, ("user", "plan a trip"), ("assistant", "where?"), ("user", "Oslo")));
        await http.PostAsync(proxy.BaseUrl + "/v1/chat/completions", Chat(false, ("user", "another chat")));

        Assert.Equal("c-1", seen[1]["conversation_id"]!.GetValue<string>());
        Assert.Equal("Oslo", seen[1]["query"]!.GetValue<string>());
        Assert.Null(seen[2]["conversation_id"]);
    }

    [Fact]
    public async Task StreamingAnswerComesBackAsChatCompletionChunks()
    {
        var seen = new List<JsonObject>();
        using var upstream = Upstream(seen);
        using var proxy = await StartProxy(upstream);
        using var http = new HttpClient();

        var resp = await http.PostAsync(proxy.BaseUrl + "/v1/chat/completions", Chat(true, ("user", "hi")));
        var text = await resp.Content.ReadAsStringAsync();
        var deltas = text.Split('\n')
            .Where(l => l.StartsWith("data: {"))
            .Select(l => JsonNode.Parse(l.Substring(6))!["choices"]?[0]?["delta"]?["content"]?.GetValue<string>())
            .Where(s => s != null);

        Assert.Equal("Hello", string.Concat(deltas));
        Assert.Contains("data: [DONE]", text);
    }

    [Fact]
    public async Task UpstreamErrorPassesItsStatusThrough()
    {
        using var upstream = new LoopbackServer(ctx => LoopbackServer.WriteAsync(ctx, "{\"message\":\"bad key\"}", 401));
        using var proxy = await StartProxy(upstream);
        using var http = new HttpClient();

        var resp = await http.PostAsync(proxy.BaseUrl + "/v1/chat/completions", Chat(false, ("user", "hi")));

        Assert.Equal(401, (int)resp.StatusCode);
        Assert.Contains("bad key", await resp.Content.ReadAsStringAsync());
    }
}
