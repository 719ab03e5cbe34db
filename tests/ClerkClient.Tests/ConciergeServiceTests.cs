/*
 * The messenger concierge as the program joins it: a phone message goes to HandleMobileMessageAsync,
 * the assistant's tool calls come in through HandleLocalTool, and every reply to the phone passes
 * NotifyObserver (the SignalR channel is absent here). A loopback listener plays the local agent
 * server: health, sessions, prompt_async, messages, permission replies and one /event stream per
 * folder, into which the test pushes the server's events.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Xunit;

namespace ClerkClient.Tests;

public class ConciergeServiceTests
{
    /// <summary>The agent server's calls that the concierge makes, with events pushed per folder.</summary>
    private sealed class FakeAgent : IDisposable
    {
        private readonly CancellationTokenSource _stop = new();
        private readonly ConcurrentDictionary<string, Channel<string>> _events = new();
        public readonly LoopbackServer Http;
        /// <summary>Sessions created, in order: (id, folder).</summary>
        public readonly List<(string Id, string Dir)> Sessions = new();
        /// <summary>Prompts received, in order: (session id, body).</summary>
        public readonly List<(string Sid, JsonNode Body)> Prompts = new();
        /// <summary>What GET /session/{id}/message answers.</summary>
        public readonly ConcurrentDictionary<string, string> Messages = new();
        public readonly ConcurrentQueue<(string Path, string Body)> Replies = new();
        /// <summary>Sessions the server no longer has: their prompts answer 404.</summary>
        public readonly ConcurrentDictionary<string, bool> Gone = new();

        public FakeAgent()
        {
            Http = new LoopbackServer(async ctx =>
            {
                var path = ctx.Request.Url!.AbsolutePath;
                var dir = ctx.Request.QueryString["directory"] ?? "";
                if (path == "/global/health") await LoopbackServer.WriteAsync(ctx, "{\"healthy\":true}");
                else if (path == "/event") await StreamAsync(ctx, dir);
                else if (path == "/session" && ctx.Request.HttpMethod == "POST")
                {
                    string id;
                    lock (Sessions) { id = "ses_" + (Sessions.Count + 1); Sessions.Add((id, dir)); }
                    await LoopbackServer.WriteAsync(ctx, new JsonObject { ["id"] = id, ["directory"] = dir }.ToJsonString());
                }
                else if (path.EndsWith("/prompt_async") && Gone.ContainsKey(path.Split('/')[2]))
                    await LoopbackServer.WriteAsync(ctx, "{\"name\":\"NotFoundError\"}", 404);
                else if (path.EndsWith("/prompt_async"))
                {
                    var body = JsonNode.Parse(await LoopbackServer.ReadBodyAsync(ctx))!;
                    lock (Prompts) Prompts.Add((path.Split('/')[2], body));
                    ctx.Response.StatusCode = 204;
                }
                else if (path.EndsWith("/message") && Messages.TryGetValue(path.Split('/')[2], out var list))
                    await LoopbackServer.WriteAsync(ctx, list);
                else if (path.StartsWith("/permission/"))
                {
                    Replies.Enqueue((ctx.Request.Url.PathAndQuery, await LoopbackServer.ReadBodyAsync(ctx)));
                    await LoopbackServer.WriteAsync(ctx, "true");
                }
                else ctx.Response.StatusCode = 404;
            });
        }

        private Channel<string> Events(string dir) => _events.GetOrAdd(dir, _ => Channel.CreateUnbounded<string>());

        private async Task StreamAsync(HttpListenerContext ctx, string dir)
        {
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.SendChunked = true;
            var output = ctx.Response.OutputStream;
            await output.WriteAsync(Encoding.UTF8.GetBytes(": connected\n\n"));
            await output.FlushAsync();
            try
            {
                await foreach (var e in Events(dir).Reader.ReadAllAsync(_stop.Token))
                {
                    await output.WriteAsync(Encoding.UTF8.GetBytes("data: " + e + "\n\n"));
                    await output.FlushAsync();
                }
            }
            catch (OperationCanceledException) { }
        }

        public void Push(string dir, JsonObject evt) => Events(dir).Writer.TryWrite(evt.ToJsonString());

        public string SessionIn(string dir)
        {
            lock (Sessions) return Sessions.Single(s => s.Dir == dir).Id;
        }

        public List<string> PromptTexts(string sid)
        {
            lock (Prompts)
                return Prompts.Where(p => p.Sid == sid)
                    .Select(p => string.Join("\n", p.Body["parts"]!.AsArray().Select(x => x!["text"]!.GetValue<string>())))
                    .ToList();
        }

        public static string Turn(string userText, string assistantText) => new JsonArray(
            new JsonObject { ["info"] = new JsonObject { ["role"] = "user" }, ["parts"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = userText }) },
            new JsonObject { ["info"] = new JsonObject { ["role"] = "assistant" }, ["parts"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = assistantText }) }
        ).ToJsonString();

        public void Dispose()
        {
            _stop.Cancel();
            Http.Dispose();
        }
    }

    private static async Task WaitForAsync(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    /// <summary>A concierge over a ServerManager that finds the fake agent through the saved port.</summary>
    private static (ConciergeService, ServerManager, string Project, ConcurrentQueue<(string Chat, string Text)> Sent) Start(FakeAgent agent)
    {
        var paths = TestPaths.Use();
        var project = Path.Combine(paths.RootDir, "proj");
        Directory.CreateDirectory(project);
        Directory.CreateDirectory(paths.DataDir);
        File.WriteAllText(Path.Combine(paths.DataDir, "server-port.txt"), new Uri(agent.Http.BaseUrl).Port.ToString());
        var server = new ServerManager("", "127.0.0.1", "pw", project);
        var sent = new ConcurrentQueue<(string, string)>();
        ConciergeService.NotifyObserver = (chat, text) => sent.Enqueue((chat, text));
        var concierge = new ConciergeService(() => server, () => null, () => null, () => project, new List<string>());
        return (concierge, server, project, sent);
    }

    private static JsonObject Event(string type, JsonObject properties) => new() { ["type"] = type, ["properties"] = properties };

    [Fact]
    public async Task PhoneMessageReachesAssistantWhoseDispatchRunsInProjectAndItsResultComesBackAsReply()
    {
        using var agent = new FakeAgent();
        var (concierge, server, project, sent) = Start(agent);
        using var _ = server;
        try
        {
            await concierge.HandleMobileMessageAsync("chat-a", "把 README 的错字改掉");

            var assistant = agent.SessionIn(ConciergeService.ConciergeDir);
            Assert.Contains("把 README 的错字改掉", Assert.Single(agent.PromptTexts(assistant)));
            Assert.True(File.Exists(Path.Combine(ConciergeService.ConciergeDir, "AGENTS.md")));

            // The assistant session calls its dispatch tool (through the MCP proxy in the app).
            Assert.Equal("已开始派发，稍后汇报进展。",
                concierge.HandleLocalTool("dispatch", new JsonObject { ["text"] = "fix the typos in README.md", ["workspace"] = project }));
            await WaitForAsync(() => { lock (agent.Sessions) return agent.Sessions.Count == 2; });
            var exec = agent.SessionIn(project);
            await WaitForAsync(() => agent.PromptTexts(exec).Count == 1);
            Assert.Equal("fix the typos in README.md", agent.PromptTexts(exec)[0]);
            Assert.Contains("正在执行：" + exec, concierge.HandleLocalTool("get_status", null));

            // The execution session goes idle: its output goes back to the assistant for rewording.
            agent.Messages[exec] = FakeAgent.Turn("fix the typos in README.md", "Fixed 2 typos in README.md (line 3, line 9).");
            agent.Push(project, Event("session.idle", new JsonObject { ["sessionID"] = exec }));
            await WaitForAsync(() => agent.PromptTexts(assistant).Count == 2);
            Assert.Contains("Fixed 2 typos in README.md", agent.PromptTexts(assistant)[1]);

            // The assistant's rewording turn ends: its text is the reply on the phone.
            agent.Messages[assistant] = FakeAgent.Turn(agent.PromptTexts(assistant)[1], "README 里的两个错字已经改好了。");
            agent.Push(ConciergeService.ConciergeDir, Event("session.idle", new JsonObject { ["sessionID"] = assistant }));
            await WaitForAsync(() => sent.Contains(("chat-a", "README 里的两个错字已经改好了。")));
            Assert.Equal("exec", ConciergeOverlayStore.GetForSession(assistant).Single().Kind);
        }
        finally
        {
            concierge.StopStreams();
            ConciergeService.NotifyObserver = null;
        }
    }

    [Fact]
    public async Task PendingPermissionOfAnExecutionSessionIsAnsweredFromTheChat()
    {
        using var agent = new FakeAgent();
        var (concierge, server, project, sent) = Start(agent);
        using var _ = server;
        string? askJson = null;
        concierge.AskInterpreterProvider = (ask, text) =>
        {
            askJson = ask;
            return Task.FromResult<string?>(text.Contains("总是") ? "好的 {\"intent\":\"answer\",\"reply\":\"always\"}" : "{\"intent\":\"new_message\"}");
        };
        var resolved = new ConcurrentQueue<ConciergeAskResolved>();
        concierge.OnAskResolved = resolved.Enqueue;
        try
        {
            await concierge.HandleMobileMessageAsync("chat-b", "把改动推上去");
            var assistant = agent.SessionIn(ConciergeService.ConciergeDir);
            concierge.HandleLocalTool("dispatch", new JsonObject { ["text"] = "git push", ["workspace"] = project });
            await WaitForAsync(() => { lock (agent.Sessions) return agent.Sessions.Count == 2; });
            var exec = agent.SessionIn(project);
            await WaitForAsync(() => agent.PromptTexts(exec).Count == 1);

            // The execution session asks for permission: the assistant is told to ask the user.
            agent.Push(project, Event("permission.asked", new JsonObject
            {
                ["id"] = "per_1", ["sessionID"] = exec, ["permission"] = "bash", ["patterns"] = new JsonArray("git push origin main"),
            }));
            await WaitForAsync(() => agent.PromptTexts(assistant).Count == 2);
            Assert.Contains("git push origin main", agent.PromptTexts(assistant)[1]);

            // The user's answer on the phone goes to the server, not to the assistant.
            await concierge.HandleMobileMessageAsync("chat-b", "总是允许吧");

            var (replyPath, replyBody) = Assert.Single(agent.Replies);
            Assert.Equal("/permission/per_1/reply?directory=" + Uri.EscapeDataString(project), replyPath);
            Assert.Equal("always", JsonNode.Parse(replyBody)!["reply"]!.GetValue<string>());
            Assert.Equal("bash", JsonNode.Parse(askJson!)!["permissionType"]!.GetValue<string>());
            Assert.Contains(("chat-b", "已总是允许，继续执行。"), sent);
            var done = Assert.Single(resolved);
            Assert.Equal(("per_1", "permission", "always", exec), (done.AskId, done.Kind, done.State, done.SessionId));
            Assert.Equal(2, agent.PromptTexts(assistant).Count);
        }
        finally
        {
            concierge.StopStreams();
            ConciergeService.NotifyObserver = null;
        }
    }

    [Fact]
    public async Task PolicyRejectsAPermissionWhenAnyOfItsCommandsIsDenied()
    {
        using var agent = new FakeAgent();
        var (concierge, server, project, _) = Start(agent);
        using var _s = server;
        SecurityPolicyService.ApplyFromServer("{\"posture\":\"ask\",\"commands\":[{\"id\":\"git *\",\"action\":\"allow\"},{\"id\":\"git push\",\"action\":\"deny\"}]}", "1");
        try
        {
            await concierge.HandleMobileMessageAsync("chat-d", "提交并推送");
            concierge.HandleLocalTool("dispatch", new JsonObject { ["text"] = "commit and push", ["workspace"] = project });
            await WaitForAsync(() => { lock (agent.Sessions) return agent.Sessions.Count == 2; });
            var exec = agent.SessionIn(project);
            await WaitForAsync(() => agent.PromptTexts(exec).Count == 1);

            agent.Push(project, Event("permission.asked", new JsonObject
            {
                ["id"] = "per_2", ["sessionID"] = exec, ["permission"] = "bash", ["patterns"] = new JsonArray("git status", "git push origin main"),
            }));

            await WaitForAsync(() => !agent.Replies.IsEmpty);
            Assert.Equal("reject", JsonNode.Parse(Assert.Single(agent.Replies).Body)!["reply"]!.GetValue<string>());
        }
        finally
        {
            SecurityPolicyService.Clear();
            concierge.StopStreams();
            ConciergeService.NotifyObserver = null;
        }
    }

    [Fact]
    public async Task MessageToATopicWhoseSessionVanishedOnTheServerGoesToARecreatedSession()
    {
        using var agent = new FakeAgent();
        var (concierge, server, _, sent) = Start(agent);
        using var _s = server;
        try
        {
            await concierge.HandleMobileMessageAsync("chat-c", "你好");
            var first = agent.SessionIn(ConciergeService.ConciergeDir);
            agent.Messages[first] = FakeAgent.Turn("你好", "你好，有什么要办的？");
            agent.Push(ConciergeService.ConciergeDir, Event("session.idle", new JsonObject { ["sessionID"] = first }));
            await WaitForAsync(() => sent.Contains(("chat-c", "你好，有什么要办的？")));

            // The server lost the session (e.g. its data was cleared): the prompt is refused with 404.
            agent.Gone[first] = true;
            await concierge.HandleMobileMessageAsync("chat-c", "看看今天的日志");

            string second;
            lock (agent.Sessions)
            {
                Assert.Equal(2, agent.Sessions.Count);
                second = agent.Sessions[1].Id;
                Assert.Equal(ConciergeService.ConciergeDir, agent.Sessions[1].Dir);
            }
            Assert.Contains("看看今天的日志", Assert.Single(agent.PromptTexts(second)));
            Assert.Equal(second, ConfigService.GetConciergeThread("chat-c").LastSessionId);
            Assert.DoesNotContain(sent, m => m.Text.StartsWith("启动执行失败"));
        }
        finally
        {
            concierge.StopStreams();
            ConciergeService.NotifyObserver = null;
        }
    }
}
