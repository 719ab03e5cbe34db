/*
 * A stored history becomes a timeline (HistoryTurnBuilder) and script chunks for the page
 * (HistoryJsBatcher).
 */
using System.Text.Json.Nodes;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Xunit;

namespace ClerkClient.Tests;

public class HistoryTests
{
    private static JsonObject User(string id, long created, string text) => new()
    {
        ["info"] = new JsonObject { ["id"] = id, ["role"] = "user", ["time"] = new JsonObject { ["created"] = created } },
        ["parts"] = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = text } },
    };

    private static JsonObject Assistant(string id, long created, long completed, params JsonObject[] parts) => new()
    {
        ["info"] = new JsonObject
        {
            ["id"] = id, ["role"] = "assistant", ["modelID"] = "m-1",
            ["time"] = new JsonObject { ["created"] = created, ["completed"] = completed },
        },
        ["parts"] = new JsonArray(parts.Select(p => (JsonNode)p).ToArray()),
    };

    private static JsonObject Text(string id, string text) => new() { ["type"] = "text", ["id"] = id, ["text"] = text };

    private static JsonObject Tool(string call, string output) => new()
    {
        ["type"] = "tool", ["tool"] = "bash", ["callID"] = call,
        ["state"] = new JsonObject { ["status"] = "completed", ["input"] = new JsonObject { ["command"] = "ls" }, ["output"] = output },
    };

    [Fact]
    public void StoredHistoryIsRenderedIntoChunks()
    {
        var messages = new JsonArray
        {
            User("u1", 1000, "list files"),
            Assistant("a1", 1100, 1500, Tool("c1", "a.txt"), Text("p1", "Here they are")),
            Assistant("a2", 1600, 4500, Text("p2", "Done")),
            User("u2", 5000, "thanks"),
        };

        var timeline = HistoryTurnBuilder.Build(messages, skipProcess: false);
        var chunks = HistoryJsBatcher.BuildChunks(timeline).ToList();

        Assert.Equal(3, timeline.Entries.Count);
        var turn = timeline.Turns.Single();
        Assert.Equal(new[] { "a1", "a2" }, turn.Ids);
        Assert.Equal(3500, turn.Dur);
        Assert.Equal("m-1", turn.Model);
        var chunk = Assert.Single(chunks);
        Assert.StartsWith("{u:1,text:", chunk);
        Assert.Contains("Here they are", chunk);
        Assert.Contains("a.txt", chunk);
    }

    [Fact]
    public void SkipProcessCollapsesToolsOfTurnsWithText()
    {
        var messages = new JsonArray
        {
            User("u1", 1000, "go"),
            Assistant("a1", 1100, 1500, Tool("c1", "0123456789"), Text("p1", "answer")),
        };

        var timeline = HistoryTurnBuilder.Build(messages, skipProcess: true);

        var turn = timeline.Turns.Single();
        Assert.Single(turn.Parts);
        Assert.Equal(1, timeline.SkippedParts);
        Assert.DoesNotContain("0123456789", string.Join(",", turn.Parts));
    }

    [Fact]
    public void ChunksSplitAtTheLimitWithoutBreakingAnEntry()
    {
        var messages = new JsonArray();
        for (var i = 0; i < 10; i++) messages.Add(User("u" + i, 1000 + i, new string('x', 100)));

        var timeline = HistoryTurnBuilder.Build(messages, skipProcess: false);
        var chunks = HistoryJsBatcher.BuildChunks(timeline, 400).ToList();

        Assert.True(chunks.Count > 1);
        Assert.All(chunks, c => Assert.True(c.Length <= 400));
        Assert.Equal(10, chunks.Sum(c => c.Split("{u:1,").Length - 1));
    }
}
