/*
 * The chat page (Views/ChatPage.html, copied to the output by the app's build): every script call
 * the C# side makes is defined in it, every ClerkBridge method is reached from it, and, run under
 * Node with a stand-in DOM and host object (chatpage-harness.js), it renders a session, a streamed
 * reply, a permission card and the settings panel, and its controls send what the C# side reads
 * and show what comes back.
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
        return Path.Combine(dir!.FullName, "Cynevan.Clerk.Standard.ClerkClient", "src");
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

    /// <summary>One run of the harness, read by every test below.</summary>
    private static readonly Lazy<JsonElement> Run = new(() =>
    {
        var (exit, stdout, stderr) = NodeProcess.Run(AppContext.BaseDirectory, "chatpage-harness.js", PagePath);
        Assert.True(exit == 0, stderr);
        return JsonDocument.Parse(stdout).RootElement;
    });

    private static string S(string name) => Run.Value.GetProperty(name).GetString()!;

    private static List<string?> Calls() => Run.Value.GetProperty("calls").EnumerateArray().Select(c => c.GetString()).ToList();

    [Fact]
    public void PageRendersSessionStreamedReplyPermissionCardAndSettings()
    {
        var r = Run.Value;
        var calls = Calls();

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

    [Fact]
    public void FolderAndFilePicksArriveAsPathsAndCancelsStop()
    {
        var calls = Calls();
        Assert.Contains(@"AddWhitelist|external_directory|C:\work\b", calls);
        Assert.DoesNotContain(calls, c => c!.StartsWith("AcceptSessionShare"));
        Assert.Contains("来自 李四", S("shares"));
        Assert.Equal("\nC:\\ref\\a.md", S("input"));
        Assert.Single(Regex.Matches(S("toasts"), "已添加参考文件"));
    }

    [Fact]
    public void SkillUploadCarriesTheChosenCategoryAndOverwritesOnceConfirmed()
    {
        var calls = Calls();
        Assert.Equal(["UploadSkill|weekly|开发|false", "UploadSkill|weekly|开发|true"], calls.Where(c => c!.StartsWith("UploadSkill")));
        Assert.Contains("已覆盖", S("toasts"));
    }

    [Fact]
    public void GuideAndMachineListShowWhatTheHostSends()
    {
        Assert.Equal("# 指南正文知道了", S("guide"));
        Assert.Contains("机器乙 · 忙", S("machines"));
        Assert.Contains("RemoteBegin|w1|机器乙|false", Calls());
        Assert.Contains("远程桌面", S("machines"));
        Assert.DoesNotContain("远程桌面", S("popoutMachines"));
    }

    [Fact]
    public void AnsweredQuestionAndRemoteCardsCloseAndIgnoreRejects()
    {
        var calls = Calls();
        Assert.Contains("ReplyQuestion|q1|[[\"是\"]]", calls);
        Assert.Contains("ReplyQuestion|q2|[]", calls);
        Assert.All(Run.Value.GetProperty("questionCards").EnumerateArray(), c => Assert.StartsWith("card done:", c.GetString()));
        Assert.Contains("RemoteReplyPermission|rp1|once", calls);
        Assert.Equal(["card done", "card done"], Run.Value.GetProperty("remoteCards").EnumerateArray().Select(c => c.GetString()));
    }
}
