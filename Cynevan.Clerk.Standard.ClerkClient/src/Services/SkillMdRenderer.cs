/*
 * Builds SKILL.md text from a recorded workflow: YAML front matter with a slug name and a
 * description, then sections for purpose, numbered steps, visited hosts and rationale. Steps come
 * from the analysis when it has any, otherwise from the recorder bundle's per-app steps with their
 * timings, otherwise a single placeholder. BuildFallbackAnalysis turns a bundle into an analysis
 * when no other analysis is available.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>从分析结果生成 SKILL.md（YAML front matter + Markdown 正文）。离线、确定性。</summary>
public static class SkillMdRenderer
{
    public static string Render(string skillName, Analysis? analysis, RecorderBundle? bundle)
    {
        var name = Slugify(skillName);
        var desc = analysis?.Description;
        if (string.IsNullOrWhiteSpace(desc)) desc = analysis?.Intent;
        // The description falls back from Description to Intent to the raw skill name, so the
        // front matter always gets a description line. It is written on one line, and single-quoted
        // when it holds a colon and a space, so the front matter stays valid YAML.
        if (string.IsNullOrWhiteSpace(desc)) desc = skillName;

        var sb = new StringBuilder();
        sb.AppendLine("---");
        sb.AppendLine("name: " + name);
        desc = desc.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
        sb.AppendLine("description: " + (desc.Contains(": ") ? "'" + desc.Replace("'", "''") + "'" : desc));
        sb.AppendLine("---");
        sb.AppendLine();
        sb.AppendLine("# " + skillName);
        sb.AppendLine();
        sb.AppendLine("## 用途");
        sb.AppendLine(analysis != null && !string.IsNullOrWhiteSpace(analysis.Intent)
            ? analysis.Intent : "（待补充：录制该技能要完成的目标）");
        sb.AppendLine();
        sb.AppendLine("## 步骤");
        // Analysis steps win even when the bundle also has steps; the bundle is used only when the
        // analysis is null or has no steps.
        if (analysis != null && analysis.Steps.Count > 0)
        {
            for (int i = 0; i < analysis.Steps.Count; i++)
            {
                var s = analysis.Steps[i];
                var detail = string.IsNullOrWhiteSpace(s.Detail) ? "" : " — " + s.Detail.Trim();
                var url = string.IsNullOrWhiteSpace(s.Url) ? "" : "（网址：" + s.Url.Trim() + "）";
                sb.AppendLine($"{i + 1}. {s.Title.Trim()}{detail}{url}");
            }
        }
        else if (bundle != null && bundle.Steps.Count > 0)
        {
            for (int i = 0; i < bundle.Steps.Count; i++)
            {
                var s = bundle.Steps[i];
                var title = string.IsNullOrEmpty(s.PrimaryTitle) ? s.App : s.App + "：" + s.PrimaryTitle;
                // Example: App "chrome", PrimaryTitle "Inbox", StartMs 1500 and EndMs 4200 render
                // as "1. `chrome` — chrome：Inbox（1.5s–4.2s）".
                sb.AppendLine($"{i + 1}. `{s.App}` — {title}（{FormatMs(s.StartMs)}–{FormatMs(s.EndMs)}）");
            }
        }
        else
        {
            sb.AppendLine("1. 待补充");
        }
        sb.AppendLine();

        // Hosts are gathered from both sources even when only one of them supplied the steps.
        var sites = ExtractSites(analysis, bundle);
        if (sites.Count > 0)
        {
            sb.AppendLine("## 涉及网站");
            foreach (var h in sites) sb.AppendLine("- " + h);
            sb.AppendLine();
        }

        if (analysis != null && !string.IsNullOrWhiteSpace(analysis.IntentRationale))
        {
            sb.AppendLine("## 说明");
            sb.AppendLine(analysis.IntentRationale);
            sb.AppendLine();
        }
        return sb.ToString();
    }

    private static List<string> ExtractSites(Analysis? analysis, RecorderBundle? bundle)
    {
        var sites = new List<string>();
        // Only the host is kept, in first-seen order with duplicates dropped; a relative or
        // malformed URL makes the Uri constructor throw and is skipped.
        void add(string? url) { if (string.IsNullOrWhiteSpace(url)) return; try { var h = new Uri(url).Host; if (!string.IsNullOrWhiteSpace(h) && !sites.Contains(h)) sites.Add(h); } catch { } }
        if (analysis != null) foreach (var s in analysis.Steps) add(s.Url);
        if (bundle != null) foreach (var s in bundle.Steps) foreach (var u in s.Urls) add(u);
        return sites;
    }

    /// <summary>技能名转 kebab-case（保留小写字母数字与中文）。保证非空。</summary>
    public static string Slugify(string? name)
    {
        var sb = new StringBuilder();
        // Example: "  My Skill!! 2 " becomes "my-skill-2". Letters and digits are kept, each run
        // of other characters becomes one hyphen, and leading or trailing hyphens are trimmed.
        foreach (char ch in (name ?? "").Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            else if (sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
        }
        var slug = sb.ToString().Trim('-');
        return string.IsNullOrEmpty(slug) ? "skill" : slug;
    }

    /// <summary>AI 不可用时的兜底分析：用录制的应用与标题当步骤。</summary>
    public static Analysis BuildFallbackAnalysis(RecorderBundle? bundle)
    {
        var a = new Analysis { Title = "录制的操作流程", Intent = "", IntentConfidence = "low" };
        if (bundle == null) return a;
        foreach (var s in bundle.Steps)
        {
            var title = s.App;
            if (!string.IsNullOrEmpty(s.PrimaryTitle)) title += "：" + s.PrimaryTitle;
            // Step ids run s1, s2 and so on from the current count, and the detail joins every URL
            // of the step with semicolons.
            a.Steps.Add(new AnalysisStep { Id = "s" + (a.Steps.Count + 1), Title = title,
                Detail = s.Urls.Count > 0 ? "打开 " + string.Join("; ", s.Urls) : "" });
        }
        return a;
    }

    /// <summary>
    /// Negative times are clamped to zero; 1234 ms becomes "1.2s".
    /// </summary>
    private static string FormatMs(long ms) { if (ms < 0) ms = 0; return (ms / 1000.0).ToString("0.0") + "s"; }
}
