/*
 * The chat page (Views/ChatPage.html, copied to the output by the app's build): every script call
 * the C# side makes is defined in it, every ClerkBridge method is reached from it, and, run under
 * Node with a stand-in DOM and host object (chatpage-harness.js), it renders a session, a streamed
 * reply, a permission card and the settings panel.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace ClerkClient.Tests;

public class ChatPageTests
{
    private static readonly string PagePath = Path.Combine(AppContext.BaseDirectory, "Views", "ChatPage.html");

    private static string AppSrc()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "ClerkClient.sln"))) dir = dir.Parent;
        Assert.NotNull(dir);
        return Path.Combine(dir!.FullName, "001_CynevanClerkStandardClerkClient", "src");
    }

    private static string AllAppSource() => string.Concat(
        Directory.GetFiles(AppSrc(), "*.cs", SearchOption.AllDirectories).Select(File.ReadAllText));

    [Fact]
    public void EveryScriptCallOfTheCSharpSideIsDefined()
    {
        var cs = AllAppSource();
        var page = File.ReadAllText(PagePath);
        // Scripts start with a global call (addMsg('user', ...), flushDelta(), ...) or name
        // window.clerk.<member>.
        var globals = Regex.Matches(cs, @"(?:RunScriptAsync|RunUi|RunChatScript|Append)\(\s*(?:\w+,\s*)?\$?""([A-Za-z]+)\(")
            .Select(m => m.Groups[1].Value).Distinct().ToList();
        var members = Regex.Matches(cs, @"window\.clerk\.([A-Za-z]+)").Select(m => m.Groups[1].Value).Distinct().ToList();
        Assert.True(globals.Count >= 12 && members.Count >= 70, $"found {globals.Count} globals, {members.Count} members");

        var missing = globals.Where(g => !page.Contains("function " + g + "("))
            .Concat(members.Where(m => !Regex.IsMatch(page, @"clerk\." + m + @" = "))).ToList();
        Assert.True(missing.Count == 0, "not defined in the page: " + string.Join(", ", missing));
    }

    [Fact]
    public void EveryBridgeMethodIsCalledFromThePage()
    {
        var bridge = File.ReadAllText(Path.Combine(AppSrc(), "Views", "ClerkBridge.cs"));
        var page = File.ReadAllText(PagePath);
        var methods = Regex.Matches(bridge, @"^\s*public\s+(?:async\s+)?[\w<>?,\s]+?\s+([A-Z]\w*)\(", RegexOptions.Multiline)
            .Select(m => m.Groups[1].Value).Where(n => n != "ClerkBridge").Distinct().ToList();
        Assert.True(methods.Count > 150, $"found {methods.Count} bridge methods");

        var missing = methods.Where(m => !Regex.IsMatch(page, @"\b(?:call|ask)\('" + m + "'")).ToList();
        Assert.True(missing.Count == 0, "never called from the page: " + string.Join(", ", missing));
    }

    [Fact]
    public void PageRendersSessionStreamedReplyPermissionCardAndSettings()
    {
        var (exit, stdout, stderr) = NodeProcess.Run(AppContext.BaseDirectory, "chatpage-harness.js", PagePath);
        Assert.True(exit == 0, stderr);
        var r = JsonDocument.Parse(stdout).RootElement;
        string S(string name) => r.GetProperty(name).GetString()!;
        var calls = r.GetProperty("calls").EnumerateArray().Select(c => c.GetString()).ToList();

        Assert.Equal(1, r.GetProperty("readyCalls").GetInt32());
        Assert.Contains("周报整理", S("sessions"));
        Assert.Contains("SelectSession|s1", calls);
        Assert.Contains("这是历史回复", S("history"));
        Assert.Contains("report.md", S("history"));
        Assert.Contains("床前明月光", S("stream"));
        Assert.Contains("第一段第二段", S("stream"));
        Assert.Contains("先想一想", S("stream"));

        Assert.Contains("/work/a/report.md", S("card"));
        Assert.Contains("ReplyPermission|perm1|once", calls);
        Assert.Contains("已允许", S("cardResolved"));

        Assert.Equal("设置", S("panelTitle"));
        Assert.Contains("自动升级", S("panel"));
        Assert.Contains("外部 MCP 授权", S("panel"));
        var save = calls.Single(c => c!.StartsWith("SettingsSave|"))!;
        var saved = JsonDocument.Parse(save.Substring("SettingsSave|".Length)).RootElement;
        Assert.Equal("m1", saved.GetProperty("selectedModel").GetString());
        Assert.True(saved.GetProperty("autoUpgrade").GetBoolean());
        Assert.Equal("已保存", S("status"));
    }
}
