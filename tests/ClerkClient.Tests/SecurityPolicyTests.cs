/*
 * The enterprise policy from the server decides tools, commands and paths, and is written into
 * the agent server's config.
 */
using System.Text.Json.Nodes;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.Security;
using Xunit;

namespace ClerkClient.Tests;

public class SecurityPolicyTests : IDisposable
{
    private readonly TestPaths _paths = TestPaths.Use();

    public void Dispose() => SecurityPolicyService.Clear();

    private string Secret => Path.Combine(_paths.RootDir, "secret").Replace('\\', '/');
    private string Data => Path.Combine(_paths.RootDir, "data-ok").Replace('\\', '/');

    private string PolicyJson() => new JsonObject
    {
        ["posture"] = "ask",
        ["tools"] = new JsonArray { Rule("webfetch", "deny"), Rule("read", "allow") },
        ["commands"] = new JsonArray { Rule("git *", "allow"), Rule("git push", "deny") },
        ["customCommands"] = new JsonArray { Rule("rm -rf /", "deny") },
        ["capabilities"] = new JsonArray { Rule("share", "deny") },
        ["allowedDirectories"] = new JsonArray { Data },
        ["deniedPatterns"] = new JsonArray { Secret },
        ["allowedProviders"] = new JsonArray { "openai" },
    }.ToJsonString();

    private static JsonObject Rule(string id, string action) => new() { ["id"] = id, ["action"] = action };

    [Fact]
    public void ServerPolicyDecidesAndIsWrittenIntoTheAgentConfig()
    {
        Assert.True(SecurityPolicyService.ApplyFromServer(PolicyJson(), "7"));
        Assert.False(SecurityPolicyService.ApplyFromServer(PolicyJson(), "7"));

        Assert.Equal("deny", SecurityPolicyService.DecideTool("webfetch"));
        Assert.Equal("ask", SecurityPolicyService.DecideTool("edit"));
        Assert.Equal("allow", SecurityPolicyService.DecideCommand("git status"));
        Assert.Equal("deny", SecurityPolicyService.DecideCommand("git push origin main"));
        Assert.Equal("deny", SecurityPolicyService.DecideCommand("rm -rf /"));
        Assert.Equal("ask", SecurityPolicyService.DecideCommand("ls"));
        Assert.Equal("deny", SecurityPolicyService.DecidePath(Secret + "/keys.txt"));
        Assert.Equal("allow", SecurityPolicyService.DecidePath(Data + "/a/b.txt"));
        Assert.Equal("ask", SecurityPolicyService.DecidePath(Data + "2/x.txt"));

        var root = new JsonObject { ["model"] = "x" };
        SecurityPolicyService.ApplyToConfig(root, autoAllowLocal: true);

        var perm = root["permission"]!;
        Assert.Equal("deny", perm["webfetch"]!.GetValue<string>());
        Assert.Equal("deny", perm["bash"]!["git push*"]!.GetValue<string>());
        Assert.Equal("ask", perm["bash"]!["*"]!.GetValue<string>());
        Assert.Equal("deny", perm["external_directory"]![Secret]!.GetValue<string>());
        Assert.Equal("deny", perm["read"]![Secret]!.GetValue<string>());
        Assert.Equal("disabled", root["share"]!.GetValue<string>());
        Assert.Equal("openai", root["experimental"]!["policies"]![1]!["resource"]!.GetValue<string>());
    }

    [Fact]
    public void WithoutARestrictingPolicyTheConfigFallsBackToDefaults()
    {
        SecurityPolicyService.ApplyFromServer("{\"posture\":\"allow\",\"tools\":[{\"id\":\"bash\",\"action\":\"allow\"}]}", "1");
        var root = new JsonObject { ["share"] = "disabled", ["experimental"] = new JsonObject { ["subagent_depth"] = 0 } };

        SecurityPolicyService.ApplyToConfig(root, autoAllowLocal: false);

        Assert.False(SecurityPolicyService.HasEnforcingPolicy);
        Assert.Equal("ask", root["permission"]!["external_directory"]!.GetValue<string>());
        Assert.Equal("allow", root["permission"]!["bash"]!.GetValue<string>());
        Assert.Null(root["share"]);
        Assert.Null(root["experimental"]);
    }

    [Fact]
    public void UnreadableOrInvalidPolicyFailsClosed()
    {
        SecurityPolicyService.ApplyFromServer("{\"posture\":\"maybe\",\"tools\":[{\"id\":\"bash\",\"action\":\"sometimes\"}]}", "2");

        Assert.Equal("deny", SecurityPolicyService.Posture);
        Assert.Equal("deny", SecurityPolicyService.DecideTool("bash"));
        Assert.Equal("deny", SecurityPolicyService.DecideTool("read"));
    }

    [Fact]
    public void LocalToolsNeedTheirCapabilityBeforeTheSafeList()
    {
        SecurityPolicyService.ApplyFromServer("{\"posture\":\"deny\",\"capabilities\":[{\"id\":\"client_upgrade\",\"action\":\"deny\"}],\"tools\":[{\"id\":\"skill\",\"action\":\"allow\"}]}", "3");

        Assert.Equal("deny", SecurityPolicyService.DecideLocalTool("client_upgrade"));
        Assert.Equal("allow", SecurityPolicyService.DecideLocalTool("client_guide_read"));
        Assert.Equal("allow", SecurityPolicyService.DecideLocalTool("skill_install"));
        Assert.Equal("deny", SecurityPolicyService.DecideLocalTool("some_mcp_tool"));
    }

    [Fact]
    public void MatcherTakesTheLastMatchAndIgnoresCase()
    {
        var rules = new List<SecurityRule>
        {
            new() { Pattern = "npm *", Action = "allow" },
            new() { Pattern = "NPM PUBLISH*", Action = "deny" },
            new() { Pattern = "npm ?i", Action = "ask" },
        };

        Assert.Equal("deny", SecurityRuleMatcher.Evaluate(rules, "npm publish --tag x", "allow"));
        Assert.Equal("ask", SecurityRuleMatcher.Evaluate(rules, "npm ci", "allow"));
        Assert.Equal("allow", SecurityRuleMatcher.Evaluate(rules, "npm install", "deny"));
        Assert.Equal("deny", SecurityRuleMatcher.Evaluate(rules, "yarn", "deny"));
        Assert.Equal("a.b*", SecurityRuleMatcher.CommandPattern(" a.b "));
        Assert.Equal("x *", SecurityRuleMatcher.CommandPattern("x *"));
    }
}
