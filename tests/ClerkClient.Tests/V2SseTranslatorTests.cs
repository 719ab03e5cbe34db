/*
 * Agent events of the newer server are translated into the event shapes the page renders.
 */
using System.Text.Json.Nodes;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Xunit;

namespace ClerkClient.Tests;

public class V2SseTranslatorTests
{
    private static JsonObject Ev(string type, JsonObject data) => new() { ["type"] = type, ["data"] = data };

    [Fact]
    public void TextStreamAddressesOnePart()
    {
        var t = new V2SseTranslator();
        var d = new JsonObject { ["sessionID"] = "s1", ["assistantMessageID"] = "m1", ["ordinal"] = 2 };

        var started = t.Translate(Ev("session.text.started", (JsonObject)d.DeepClone()));
        var delta = t.Translate(Ev("session.text.delta", new JsonObject { ["sessionID"] = "s1", ["assistantMessageID"] = "m1", ["ordinal"] = 2, ["delta"] = "Hi" }));
        var ended = t.Translate(Ev("session.text.ended", new JsonObject { ["sessionID"] = "s1", ["assistantMessageID"] = "m1", ["ordinal"] = 2, ["text"] = "Hi there" }));

        Assert.Equal("message.part.updated", started["type"]!.GetValue<string>());
        Assert.Equal("prt_m1_t2", started["properties"]!["part"]!["id"]!.GetValue<string>());
        Assert.Equal("message.part.delta", delta["type"]!.GetValue<string>());
        Assert.Equal("prt_m1_t2", delta["properties"]!["partID"]!.GetValue<string>());
        Assert.Equal("Hi there", ended["properties"]!["part"]!["text"]!.GetValue<string>());
    }

    [Fact]
    public void ReasoningDeltasAccumulateIntoSnapshots()
    {
        var t = new V2SseTranslator();
        JsonObject D(string delta) => new() { ["sessionID"] = "s1", ["assistantMessageID"] = "m1", ["delta"] = delta };

        t.Translate(Ev("session.reasoning.delta", D("Let")));
        var second = t.Translate(Ev("session.reasoning.delta", D(" me")));

        Assert.Equal("Let me", second["properties"]!["part"]!["text"]!.GetValue<string>());
        Assert.Equal("prt_m1_r0", second["properties"]!["part"]!["id"]!.GetValue<string>());
    }

    [Fact]
    public void ToolCallAndFailureUpdateTheSamePart()
    {
        var t = new V2SseTranslator();
        var called = t.Translate(Ev("session.tool.called", new JsonObject { ["id"] = "c1", ["name"] = "bash", ["assistantMessageID"] = "m1", ["input"] = new JsonObject { ["command"] = "ls" } }));
        var failed = t.Translate(Ev("session.tool.failed", new JsonObject { ["id"] = "c1", ["assistantMessageID"] = "m1", ["error"] = "boom" }));

        Assert.Equal("running", called["properties"]!["part"]!["state"]!["status"]!.GetValue<string>());
        Assert.Equal("c1", failed["properties"]!["part"]!["callID"]!.GetValue<string>());
        Assert.Equal("error", failed["properties"]!["part"]!["state"]!["status"]!.GetValue<string>());
    }

    [Fact]
    public void LifecycleAndAsksAreRenamed()
    {
        var t = new V2SseTranslator();

        var perm = t.Translate(Ev("permission.asked", new JsonObject { ["id"] = "p1", ["sessionID"] = "s1", ["action"] = "bash", ["resources"] = new JsonArray("rm *") }));
        Assert.Equal("bash", perm["properties"]!["permission"]!.GetValue<string>());
        Assert.Equal("session.idle", t.Translate(Ev("session.execution.interrupted", new JsonObject { ["sessionID"] = "s1" }))["type"]!.GetValue<string>());
        Assert.Equal("session.error", t.Translate(Ev("session.execution.failed", new JsonObject { ["sessionID"] = "s1" }))["type"]!.GetValue<string>());
        Assert.Null(t.Translate(Ev("something.else", new JsonObject())));
        Assert.Null(t.Translate(new JsonObject { ["type"] = "session.idle" }));
    }
}
