/*
 * The chat-side helpers: a dispatched task's status reported when it starts and once when it ends, queued follow-up
 * questions kept across a restart, permission cards drawn and resolved once, the end events of an
 * intended interrupt absorbed, pending asks read per session, and pinned sessions outside the
 * list page fetched back from the agent server.
 */
using System.Net;
using System.Text.Json.Nodes;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Xunit;

namespace ClerkClient.Tests;

public class ChatHelpersTests
{
    [Fact]
    public void DispatchedTaskIsReportedWhenItStartsAndOnceWhenItEnds()
    {
        TestPaths.Use();
        var entry = new ChatDispatchStore.Entry
        {
            TaskId = "t1", SessionId = "s1", SessionDir = "/w", Machine = "pc-2", WorkspacePath = "D:/proj", Title = "build it",
        };
        ChatDispatchStore.Upsert(entry);
        var done = new ChatDispatchStatus { TaskId = "t1", Status = 3, ResultMarkdown = "ok, see ![log](/files/log.png)" };

        Assert.False(ChatDispatchPlanner.ShouldReport(null, 0));
        Assert.True(ChatDispatchPlanner.ShouldReport(null, 2));
        Assert.False(ChatDispatchPlanner.ShouldReport(2, 2));
        Assert.True(ChatDispatchPlanner.ShouldReport(2, 3));
        Assert.Contains("已开始执行", ChatDispatchPlanner.BuildResultDirective(entry, new ChatDispatchStatus { TaskId = "t1", Status = 2 }, "https://site.test/"));
        var directive = ChatDispatchPlanner.BuildResultDirective(entry, done, "https://site.test/");
        Assert.Contains("已完成", directive);
        Assert.Contains("pc-2", directive);
        Assert.Contains("](https://site.test/files/log.png)", directive);

        ChatDispatchStore.MarkReported("t1", 3);
        var reported = ChatDispatchStore.LoadAll()["t1"].ReportedStatus;
        Assert.Equal(3, reported);
        Assert.False(ChatDispatchPlanner.ShouldReport(reported, 3));
    }

    [Fact]
    public void PlannerRanksNamedWorkspaceFirst()
    {
        var ranked = ChatDispatchPlanner.Rank("fix the login page in webapp", new[]
        {
            new WorkerWorkspaceReport { Name = "api", Path = "D:/src/api", LastUsed = true },
            new WorkerWorkspaceReport { Name = "webapp", Path = "D:/src/webapp" },
        });
        Assert.Equal(new[] { "webapp", "api" }, ranked.Select(w => w.Name));
    }

    [Fact]
    public void QueuedQuestionSurvivesReload()
    {
        var paths = TestPaths.Use();
        QuestionQueueStore.SaveSession("s1", "/work/a", new List<QuestionQueueStore.Item>
        {
            new() { Id = "q1", Text = "first", Directive = "", Agent = "build" },
            new() { Id = "q2", Text = "second", Directive = "be brief", Agent = "plan" },
        });
        QuestionQueueStore.SaveSession("s2", "/work/b", new List<QuestionQueueStore.Item> { new() { Id = "x", Text = "gone" } });
        QuestionQueueStore.RemoveSession("s2");
        Assert.True(File.Exists(Path.Combine(paths.DataDir, "question-queue.json")));

        var all = QuestionQueueStore.LoadAll();

        var entry = Assert.Single(all).Value;
        Assert.Equal("/work/a", entry.Dir);
        Assert.Equal(new[] { "q1", "q2" }, entry.Items.Select(i => i.Id));
        Assert.Equal(("second", "be brief", "plan"), (entry.Items[1].Text, entry.Items[1].Directive, entry.Items[1].Agent));
        QuestionQueueStore.Clear();
        Assert.Empty(QuestionQueueStore.LoadAll());
    }

    [Fact]
    public void PermissionCardShowsOnceAndResolvesOnce()
    {
        var cards = new PermissionCardTracker();

        Assert.True(cards.TryShow("p1", "s1"));
        Assert.False(cards.TryShow("p1", "s1"));
        Assert.True(cards.Resolve("p1"));
        Assert.False(cards.Resolve("p1"));
        Assert.False(cards.TryShow("p1", "s1"));

        // A replay from the server reopens it; a session end closes only that session's cards.
        cards.MarkShown("p1", "s1");
        Assert.True(cards.TryShow("p2", "s1"));
        Assert.True(cards.TryShow("p3", "s2"));
        Assert.Equal(new[] { "p1", "p2" }, cards.TakeSession("s1").OrderBy(x => x));
        Assert.False(cards.Resolve("p2"));
        Assert.True(cards.Resolve("p3"));
    }

    [Fact]
    public void InterruptGateAbsorbsOnlyTheAbortedTurnsEnd()
    {
        var gate = new InterruptTerminalGate();
        var t0 = DateTime.UtcNow;
        Assert.False(gate.ShouldSuppress("s1", null, "session.idle", false, false, t0));

        gate.Mark("s1");
        var before = DateTime.UtcNow.AddSeconds(-5);
        Assert.True(gate.ShouldSuppress("s1", before, "session.error", true, false, DateTime.UtcNow));
        Assert.True(gate.ShouldSuppress("s1", before, "session.idle", false, true, DateTime.UtcNow));
        var posted = DateTime.UtcNow.AddSeconds(1);
        Assert.False(gate.ShouldSuppress("s1", posted, "session.error", false, false, DateTime.UtcNow));
        Assert.True(gate.ShouldSuppress("s1", posted, "session.idle", false, false, DateTime.UtcNow));
        Assert.False(gate.ShouldSuppress("s1", posted, "session.idle", false, true, DateTime.UtcNow));
        // The real end closed the window.
        Assert.False(gate.ShouldSuppress("s1", before, "session.error", true, false, DateTime.UtcNow));

        gate.Mark("s2");
        Assert.False(gate.ShouldSuppress("s2", null, "session.idle", false, false, DateTime.UtcNow + InterruptTerminalGate.Window + TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public void PendingAsksAreFilteredBySession()
    {
        var list = PendingAskParser.Filter("""[{"id":"a","sessionID":"s1"},{"id":"b","sessionID":"s2"},{"id":"c"}]""", "s1");
        var wrapped = PendingAskParser.Filter("""{"data":[{"id":"d","sessionID":"s1"}]}""", "s1");

        Assert.Equal("a", Assert.Single(list)["id"]!.GetValue<string>());
        Assert.Equal("d", Assert.Single(wrapped)["id"]!.GetValue<string>());
        Assert.Empty(PendingAskParser.Filter("not json", "s1"));
    }

    [Fact]
    public async Task PinnedSessionsOutsideThePageAreFetchedBack()
    {
        using var server = new LoopbackServer(async ctx =>
        {
            var path = ctx.Request.Url!.AbsolutePath;
            if (path == "/session/b")
                await LoopbackServer.WriteAsync(ctx, """{"id":"b","title":"pinned","directory":"C:\\work\\sub"}""");
            else if (path == "/session/e")
                await LoopbackServer.WriteAsync(ctx, """{"id":"e","title":"elsewhere","directory":"D:/other"}""");
            else
                await LoopbackServer.WriteAsync(ctx, """{"error":"not found"}""", 404);
        });
        using var http = new HttpClient { BaseAddress = new Uri(server.BaseUrl) };
        var dirs = new Dictionary<string, string> { ["c"] = "C:/work/old" };
        var forgotten = new List<string>();

        var result = await PinnedSessionBackfill.FetchAsync(http, new[] { "a", "b", "c", "d", "e" },
            new HashSet<string> { "a" }, new HashSet<string> { "a", "d" }, "C:/work",
            id => dirs.TryGetValue(id, out var d) ? d : "", (id, d) => dirs[id] = d, forgotten.Add, _ => { }, TimeSpan.FromSeconds(5));

        Assert.Equal(4, result.Missing);
        Assert.Equal("b", Assert.Single(result.Nodes)["id"]!.GetValue<string>());
        Assert.Equal(new[] { "b", "d" }, result.KeepIds.OrderBy(x => x));
        Assert.Equal(new[] { "c" }, forgotten);
        Assert.Equal("C:\\work\\sub", dirs["b"]);
        Assert.Contains("GET /session/c?directory=C%3A%2Fwork%2Fold", server.Requests);
        Assert.DoesNotContain(server.Requests, r => r.StartsWith("GET /session/d"));
    }
}
