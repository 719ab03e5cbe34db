/*
 * The session list puts pinned sessions first, then streaming ones by their latest user message,
 * then the rest by last update, and hides sessions without a real title.
 */
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.ViewModels;
using Xunit;

namespace ClerkClient.Tests;

public class SessionListRulesTests
{
    [Fact]
    public void PinnedThenStreamingThenRecent()
    {
        var sessions = new[]
        {
            new SessionInfo { Id = "old", EndTime = 100 },
            new SessionInfo { Id = "new", EndTime = 900 },
            new SessionInfo { Id = "pin2", EndTime = 50, IsPinned = true },
            new SessionInfo { Id = "pin1", EndTime = 50, IsPinned = true },
            new SessionInfo { Id = "live", EndTime = 10 },
            new SessionInfo { Id = "live2", EndTime = 20 },
        };
        var streams = new Dictionary<string, SessionListRules.StreamFlags>
        {
            ["live"] = new(true, 2000),
            ["live2"] = new(true, 1000),
        };

        var sorted = SessionListRules.Sort(sessions, new[] { "pin1", "pin2" },
            id => streams.TryGetValue(id, out var f) ? f : new SessionListRules.StreamFlags(false, 0));

        Assert.Equal(new[] { "pin1", "pin2", "live", "live2", "new", "old" }, sorted.Select(s => s.Id));
    }

    [Fact]
    public void BlankAndUntouchedSessionsAreHidden()
    {
        Assert.Equal((null, true), SessionListRules.ResolveTitle(1, 2, "New session - 2024", false, false, false, null));
        Assert.Equal((null, false), SessionListRules.ResolveTitle(5, 5, "Real title", false, false, false, null));
        Assert.Equal(("Real title", false), SessionListRules.ResolveTitle(1, 2, "Real title", false, false, false, null));
        Assert.Equal(("置顶会话", false), SessionListRules.ResolveTitle(1, 2, "", false, false, true, null));
        Assert.Equal(("mine", false), SessionListRules.ResolveTitle(1, 2, "", false, true, false, "mine"));
    }
}
