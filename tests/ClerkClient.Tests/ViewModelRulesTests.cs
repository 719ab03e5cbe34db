/*
 * The rules under MainViewModel's jobs that run without WPF: the history-to-Markdown export, the
 * share file, the parts shrunk for the session sync upload, the dedupe of live parts already drawn
 * from history, and the silence limits of the stall watchdog and the session liveness badge.
 */
using System.Text;
using System.Text.Json.Nodes;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.ViewModels;
using Xunit;

namespace ClerkClient.Tests;

public class ViewModelRulesTests
{
    private static JsonObject Msg(string id, string role, long created, long completed, params JsonObject[] parts) => new()
    {
        ["info"] = new JsonObject
        {
            ["id"] = id, ["role"] = role,
            ["time"] = new JsonObject { ["created"] = created, ["completed"] = completed },
        },
        ["parts"] = new JsonArray(parts.Select(p => (JsonNode)p).ToArray()),
    };

    private static JsonObject Text(string id, string text, bool synthetic = false) =>
        new() { ["id"] = id, ["type"] = "text", ["text"] = text, ["synthetic"] = synthetic };

    [Fact]
    public void MarkdownExportKeepsUserTextAndOnlyTheLastAnswerOfATurn()
    {
        var arr = new JsonArray
        {
            Msg("u1", "user", 0, 0, Text("p1", "first"), Text("p2", "hidden", synthetic: true), Text("p3", "second")),
            Msg("a1", "assistant", 0, 0, Text("p4", "Checking…")),
            Msg("a2", "assistant", 0, 0, Text("p5", "Done."), Text("p6", "")),
            Msg("u2", "user", 0, 0, Text("p7", "thanks")),
            Msg("a3", "assistant", 0, 0, Text("p8", "welcome")),
        };
        var sb = new StringBuilder();

        MainViewModel.AppendSessionMarkdown(sb, arr);

        var md = sb.ToString().Replace("\r\n", "\n");
        Assert.Equal("## 我\n\nfirst\nsecond\n\n## Clerk\n\nDone.\n\n## 我\n\nthanks\n\n## Clerk\n\nwelcome\n\n", md);
    }

    [Fact]
    public void ShareFileGetsASafeNameAndNeverOverwritesAnEarlierShare()
    {
        var dir = Path.Combine(TestPaths.Use().RootDir, "shares");

        Assert.Null(MainViewModel.WriteSessionShareFile(dir, "t", "me", "  "));
        var first = MainViewModel.WriteSessionShareFile(dir, "a/b:c?", "me", "one")!;
        var second = MainViewModel.WriteSessionShareFile(dir, "a/b:c?", "me", "two")!;

        Assert.StartsWith("a_b_c_-", Path.GetFileName(first));
        Assert.NotEqual(first, second);
        Assert.EndsWith("one", File.ReadAllText(first));
        Assert.StartsWith("> 由 me 分享", File.ReadAllText(second));
        Assert.NotEqual(0xEF, File.ReadAllBytes(second)[0]);
        Assert.Equal("会话分享", MainViewModel.SanitizeShareFileName(" ... "));
    }

    [Fact]
    public void SessionSyncUploadsPartsWithoutReasoningOutputsOrInputs()
    {
        var parts = new JsonArray
        {
            new JsonObject { ["type"] = "text", ["text"] = "hi", ["id"] = "p1" },
            new JsonObject { ["type"] = "reasoning", ["text"] = "secret thoughts" },
            new JsonObject
            {
                ["type"] = "tool", ["tool"] = "bash",
                ["state"] = new JsonObject
                {
                    ["status"] = "completed", ["title"] = new string('t', 250), ["output"] = "big output",
                    ["input"] = new JsonObject { ["name"] = "n", ["command"] = "rm -rf x" },
                },
            },
            new JsonObject { ["type"] = "tool", ["tool"] = "read", ["state"] = new JsonObject { ["output"] = "o" } },
            new JsonObject { ["type"] = "file", ["url"] = "data:image/png;base64,AAAA" },
        };

        var json = MainViewModel.BuildCompactPartsJson(parts);

        Assert.Equal(
            "[{\"type\":\"text\",\"text\":\"hi\"},{\"type\":\"reasoning\"}," +
            "{\"type\":\"tool\",\"tool\":\"bash\",\"state\":{\"title\":\"" + new string('t', 200) + "\",\"input\":{\"name\":\"n\"},\"status\":\"completed\"}}," +
            "{\"type\":\"tool\",\"tool\":\"read\"}]", json);
        Assert.Equal("[]", MainViewModel.BuildCompactPartsJson(null!));
    }

    [Fact]
    public void LiveEventsAlreadyDrawnFromHistoryAreSkipped()
    {
        var timeline = HistoryTurnBuilder.Build(new JsonArray
        {
            Msg("u1", "user", 1000, 1000, Text("pu", "go")),
            Msg("a1", "assistant", 1100, 1500, Text("p1", "answer")),
        }, skipProcess: false);

        var rendered = LiveSnapshotPolicy.BuildRenderedIds(timeline);

        Assert.True(LiveSnapshotPolicy.AlreadyRendered("p1", "", rendered));
        Assert.True(LiveSnapshotPolicy.AlreadyRendered("new-part", "a1", rendered));
        Assert.False(LiveSnapshotPolicy.AlreadyRendered("P1", "a2", rendered));
        Assert.False(LiveSnapshotPolicy.AlreadyRendered("p1", "a1", new HashSet<string>()));
    }

    [Fact]
    public void SilenceLimitsOfTheStallWatchdogAndTheLivenessBadge()
    {
        Assert.Equal(StallVerdict.Wait, StallPolicy.Decide(true, false, 10_000));
        Assert.Equal(StallVerdict.Wait, StallPolicy.Decide(false, false, 89.9));
        Assert.Equal(StallVerdict.Reclaim, StallPolicy.Decide(false, false, 90));
        Assert.Equal(StallVerdict.Wait, StallPolicy.Decide(false, true, 599));
        Assert.Equal(StallVerdict.Reclaim, StallPolicy.Decide(false, true, 600));
        Assert.Equal(StallVerdict.Wait, StallPolicy.Decide(false, false, double.NaN));

        Assert.Equal(SessionLiveState.Running, SessionLivenessResolver.Resolve(false, true, false));
        Assert.Equal(SessionLiveState.Running, SessionLivenessResolver.Resolve(false, false, true));
        Assert.Equal(SessionLiveState.Running, SessionLivenessResolver.Resolve(true, null, false, 10_000));
        Assert.Equal(SessionLiveState.Idle, SessionLivenessResolver.Resolve(false, null, false));
        Assert.Equal(SessionLiveState.Idle, SessionLivenessResolver.Resolve(false, false, false, 10_000));
        Assert.Equal(SessionLiveState.Running, SessionLivenessResolver.Resolve(true, false, false, 10_000, waitingForUser: true));
        Assert.Equal(SessionLiveState.Running, SessionLivenessResolver.Resolve(true, false, false, 59));
        Assert.Equal(SessionLiveState.Interrupted, SessionLivenessResolver.Resolve(true, false, false, 60));
        Assert.Equal(SessionLiveState.Running, SessionLivenessResolver.Resolve(true, false, false, 599, toolRunningInTail: true));
        Assert.Equal(SessionLiveState.Interrupted, SessionLivenessResolver.Resolve(true, false, false, 600, toolRunningInTail: true));
    }
}
