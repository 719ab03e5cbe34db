/*
 * Recording a workflow and turning it into a skill: recorded events become per-app steps and the
 * timeline text (RecorderBundleBuilder), the model's reply is read into an Analysis through
 * Describer and LlmCompletionService (the model service played by a loopback listener), SKILL.md is
 * rendered from it or from the bundle alone (SkillMdRenderer), and a saved recording lands in the
 * local skills folder (RecorderController.Save, SkillLocalStore).
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Xunit;

namespace ClerkClient.Tests;

public class RecordingTests
{
    private static long _seq;

    private static RecEvent Ev(long t, RecEventType type, params (string Key, string Value)[] payload) => new()
    {
        Seq = ++_seq,
        T = t,
        Type = type,
        Payload = payload.ToDictionary(p => p.Key, p => p.Value)
    };

    private static RecEvent Focus(long t, string app, string title, string url = "")
        => url.Length == 0 ? Ev(t, RecEventType.WindowFocus, ("app", app), ("title", title))
            : Ev(t, RecEventType.WindowFocus, ("app", app), ("title", title), ("url", url));

    /// <summary>Clerk's own window first, a mail page, a portal page, a sub-second flicker to Explorer, then Excel.</summary>
    private static RecorderBundle SampleBundle() => RecorderBundleBuilder.Build("报销查询", DateTime.Now, 12000, new[]
    {
        Focus(0, "Clerk", "Clerk"),
        Focus(400, "chrome", "Inbox - Mail", "https://mail.example.com/inbox?utm_source=news&tab=1"),
        Ev(1500, RecEventType.MouseClick, ("button", "left"), ("x", "10"), ("y", "20")),
        Ev(1800, RecEventType.KeyPress, ("key", "")),
        Ev(2000, RecEventType.KeyPress, ("key", "Ctrl+C")),
        Ev(2100, RecEventType.Clipboard, ("text", "INV-7091")),
        Focus(5000, "chrome", "Invoice 7091 - Portal", "https://portal.example.com/inv/7091"),
        Ev(6000, RecEventType.Scroll, ("delta", "-120")),
        Focus(8000, "explorer", "Desktop"),
        Focus(8300, "chrome", "Invoice 7091 - Portal", "https://portal.example.com/inv/7091"),
        Focus(9000, "EXCEL", "Book1 - Excel"),
        Ev(9500, RecEventType.KeyPress, ("key", "Enter")),
    });

    [Fact]
    public void RecordedEvents_BecomeAppStepsWithTimings_AndTimeline()
    {
        var bundle = SampleBundle();

        // Clerk's 0.4 s and Explorer's 0.3 s without input are jitter; the two chrome stretches join.
        Assert.Equal(new[] { "chrome", "EXCEL" }, bundle.Steps.Select(s => s.App));
        var chrome = bundle.Steps[0];
        Assert.Equal((400, 9000), (chrome.StartMs, chrome.EndMs));
        Assert.Equal((9000, 12000), (bundle.Steps[1].StartMs, bundle.Steps[1].EndMs));
        Assert.Equal("Inbox - Mail", chrome.PrimaryTitle); // 4.6 s against 3.7 s
        Assert.Equal((1, 2, 1), (chrome.Clicks, chrome.Keys, chrome.Scrolls));
        Assert.Equal(new[] { "Ctrl+C" }, chrome.Shortcuts);
        Assert.Equal(new[] { "https://mail.example.com/inbox?tab=1", "https://portal.example.com/inv/7091" }, chrome.Urls);
        Assert.Equal(12000, bundle.DurationMs);
        Assert.Equal(12, bundle.Events.Count);

        var text = RecorderBundleBuilder.RenderDescription(bundle);
        Assert.Contains("录制名称：报销查询", text);
        Assert.Contains("1. [0.4s – 9.0s] 应用：chrome", text);
        Assert.Contains("窗口标题：Inbox - Mail | Invoice 7091 - Portal", text);
        Assert.Contains("操作：点击 1 次，按键 2 次，滚动 1 次", text);
        Assert.Contains("剪贴板：「INV-7091」", text);
        Assert.Contains("2. [9.0s – 12.0s] 应用：EXCEL", text);
        Assert.DoesNotContain("utm_source", text);
        Assert.DoesNotContain("explorer", text);
    }

    private const string AnalysisJson =
        "{\"name\":\"View Invoice Details\",\"description\":\"查看报销单详情时使用\",\"title\":\"查看发票\"," +
        "\"intent\":\"在门户中查看发票详情\",\"intentConfidence\":\"high\",\"intentRationale\":\"先复制单号再打开门户\"," +
        "\"steps\":[{\"id\":\"s1\",\"title\":\"打开了邮箱\",\"detail\":\"找到报销邮件\",\"apps\":[\"chrome\"],\"url\":\"https://mail.example.com/inbox\",\"confidence\":\"high\"}," +
        "{\"id\":\"s2\",\"title\":\"打开了发票详情\",\"detail\":\"\",\"apps\":[\"chrome\"],\"url\":\"https://portal.example.com/inv/{id}\",\"confidence\":\"medium\"}]}";

    [Fact]
    public async Task FencedModelReply_IsParsedIntoAnalysis_AndRenderedAsSkillMd()
    {
        var paths = TestPaths.Use();
        string? requestBody = null;
        var reply = "```json\n" + AnalysisJson + "\n```";
        using var server = new LoopbackServer(async ctx =>
        {
            requestBody = await LoopbackServer.ReadBodyAsync(ctx);
            var sse = new StringBuilder();
            for (int i = 0; i < reply.Length; i += 40)
            {
                var chunk = new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["delta"] = new JsonObject { ["content"] = reply.Substring(i, Math.Min(40, reply.Length - i)) } }) };
                sse.Append("data: ").Append(chunk.ToJsonString()).Append("\n\n");
            }
            sse.Append("data: [DONE]\n\n");
            await LoopbackServer.WriteAsync(ctx, sse.ToString(), contentType: "text/event-stream");
        });
        var auth = Path.Combine(paths.DataDir, "opencode", "auth.json");
        Directory.CreateDirectory(Path.GetDirectoryName(auth)!);
        File.WriteAllText(auth, new JsonObject { ["testprov"] = new JsonObject { ["key"] = "k-1", ["baseUrl"] = server.BaseUrl + "/v1" } }.ToJsonString());

        var bundle = SampleBundle();
        var streamed = new StringBuilder();
        var analysis = await new Describer(new LlmCompletionService("testprov", "m-1"))
            .DescribeStreamAsync(bundle, d => streamed.Append(d), "- 第1帧: 浏览器打开了发票页面");

        Assert.Equal(new[] { "POST /v1/chat/completions" }, server.Requests);
        var sent = JsonNode.Parse(requestBody!)!;
        Assert.Equal(Describer.SystemPrompt, (string?)sent["messages"]![0]!["content"]);
        var user = (string)sent["messages"]![1]!["content"]!;
        Assert.Contains(RecorderBundleBuilder.RenderDescription(bundle), user);
        Assert.Contains("第1帧: 浏览器打开了发票页面", user);
        Assert.Equal(reply, streamed.ToString());

        Assert.NotNull(analysis);
        Assert.Equal(("View Invoice Details", "high"), (analysis!.Name, analysis.IntentConfidence));
        Assert.Equal(new[] { "s1", "s2" }, analysis.Steps.Select(s => s.Id));
        Assert.Equal("https://portal.example.com/inv/{id}", analysis.Steps[1].Url);

        var md = SkillMdRenderer.Render(analysis.Name, analysis, bundle);
        Assert.StartsWith("---\nname: view-invoice-details\ndescription: 查看报销单详情时使用\n---\n", md.Replace("\r\n", "\n"));
        Assert.Contains("1. 打开了邮箱 — 找到报销邮件（网址：https://mail.example.com/inbox）", md);
        Assert.Contains("2. 打开了发票详情（网址：https://portal.example.com/inv/{id}）", md);
        Assert.Contains("- portal.example.com", md);
        Assert.Contains("先复制单号再打开门户", md);
    }

    [Fact]
    public void DescriptionWithAColonOrLineBreak_StaysOneFrontMatterValue()
    {
        var md = SkillMdRenderer.Render("Check invoices", new Analysis { Description = "Purpose: check\nthe invoices" }, null);

        Assert.Contains("\ndescription: 'Purpose: check the invoices'\n", md.Replace("\r\n", "\n"));
        Assert.Equal("Purpose: check the invoices", SkillLocalStore.ParseFrontmatter(md).description);
    }

    [Fact]
    public void ProseAroundReply_IsParsed_AndUnreadableReplyGivesNull()
    {
        var a = Describer.ParseAnalysis("分析完成，结果如下：\n" + AnalysisJson + "\n以上。");
        Assert.Equal("查看发票", a?.Title);
        Assert.Equal(2, a!.Steps.Count);

        Assert.Null(Describer.ParseAnalysis("抱歉，我无法分析这段录制。"));
        Assert.Null(Describer.ParseAnalysis("{ 这不是 JSON }"));
        Assert.Null(Describer.ParseAnalysis("   "));
    }

    [Fact]
    public void WithoutAnalysis_FallbackAndSkillMdComeFromBundle()
    {
        var bundle = SampleBundle();

        var fallback = SkillMdRenderer.BuildFallbackAnalysis(bundle);
        Assert.Equal(new[] { "chrome：Inbox - Mail", "EXCEL：Book1 - Excel" }, fallback.Steps.Select(s => s.Title));
        Assert.Equal("打开 https://mail.example.com/inbox?tab=1; https://portal.example.com/inv/7091", fallback.Steps[0].Detail);
        Assert.Equal("low", fallback.IntentConfidence);

        var md = SkillMdRenderer.Render("报销查询", null, bundle);
        Assert.Contains("name: 报销查询", md);
        Assert.Contains("1. `chrome` — chrome：Inbox - Mail（0.4s–9.0s）", md);
        Assert.Contains("2. `EXCEL` — EXCEL：Book1 - Excel（9.0s–12.0s）", md);
        Assert.Contains("- mail.example.com", md);
    }

    [Fact]
    public void SavedRecording_LandsAsSkillFolderThatLocalStoreLists()
    {
        TestPaths.Use();
        var home = Environment.GetEnvironmentVariable("HOME");
        var fakeHome = Path.Combine(Path.GetTempPath(), "clerk-tests", "home-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(fakeHome); // the user-profile folder only counts when it exists
        Environment.SetEnvironmentVariable("HOME", fakeHome);
        try
        {
            var md = SkillMdRenderer.Render("Invoice Lookup", SkillMdRenderer.BuildFallbackAnalysis(SampleBundle()), null);
            using var recorder = new RecorderController();
            var folder = recorder.Save("Invoice Lookup", md);

            Assert.Equal(Path.Combine(SkillLocalStore.SkillsRoot, "invoice-lookup"), folder);
            Assert.Equal("invoice-lookup", recorder.SavedSlug);
            Assert.Equal(md, File.ReadAllText(Path.Combine(folder, "SKILL.md")));
            var listed = Assert.Single(SkillLocalStore.ListLocalSkills());
            Assert.Equal(("invoice-lookup", "invoice-lookup", true), (listed.Slug, listed.Name, listed.HasSkillMd));

            // Saving the same recording again rewrites its folder; another recording may not take it over.
            Assert.Equal(folder, recorder.Save("invoice lookup", md + "\n补充"));
            using var other = new RecorderController();
            Assert.Throws<InvalidOperationException>(() => other.Save("Invoice-Lookup", "---\nname: x\n---\n"));
            Assert.EndsWith("补充", File.ReadAllText(Path.Combine(folder, "SKILL.md")).TrimEnd());
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }
}
