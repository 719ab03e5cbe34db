/*
 * Sessions the client started and never stopped are listed as interrupted after a restart.
 */
using System.Text.Json.Nodes;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Xunit;

namespace ClerkClient.Tests;

public class SessionResumeStoreTests
{
    [Fact]
    public void UnstoppedSessionsAreListedAfterRestart()
    {
        TestPaths.Use();
        SessionResumeStore.Clear();
        SessionResumeStore.MarkRunning("s1", "/work/a", "first", "work", "build", "do it");
        SessionResumeStore.MarkRunning("s2", "/work/b", "second", "job", "plan", "run job");
        SessionResumeStore.MarkRunning("s3", "/work/c", "third", "work", "build", "x");
        SessionResumeStore.MarkStopped("s3");

        var interrupted = SessionResumeStore.LoadInterrupted();

        Assert.Equal(new[] { "s1", "s2" }, interrupted.Select(e => e.Id).OrderBy(x => x));
        var s2 = interrupted.Single(e => e.Id == "s2");
        Assert.Equal(("/work/b", "job", "plan", "run job"), (s2.Dir, s2.Kind, s2.Agent, s2.LastPrompt));
    }

    [Fact]
    public void EntriesOlderThanTheWindowArePruned()
    {
        var paths = TestPaths.Use();
        SessionResumeStore.Clear();
        SessionResumeStore.MarkRunning("old", "/w", "t", "work", "build", "p");
        var file = Path.Combine(paths.DataDir, "session-resume.json");
        var doc = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        var longAgo = DateTimeOffset.UtcNow.AddHours(-30).ToUnixTimeMilliseconds();
        doc["old"]!["lastSeenUtc"] = longAgo;
        doc["old"]!["startedAtUtc"] = longAgo;
        File.WriteAllText(file, doc.ToJsonString());

        Assert.Empty(SessionResumeStore.LoadInterrupted(24));
        Assert.DoesNotContain("old", File.ReadAllText(file));
    }
}
