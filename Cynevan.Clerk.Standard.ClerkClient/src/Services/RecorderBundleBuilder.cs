/*
 * Turns the recorder's raw events into a RecorderBundle: each focus change to another application
 * opens a step, and the clicks, keys, scrolls, shortcuts, clipboard copies, window titles and
 * browser URLs that follow are counted into it. Sub-second focus flickers without any input are
 * dropped and neighbouring steps of the same application joined. RenderDescription writes the
 * bundle as the plain-text timeline that Describer sends to the model (seconds from the start).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Cynevan.Clerk.Standard.ClerkClient.Models;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public static class RecorderBundleBuilder
{
    /// <summary>A step shorter than this with no input in it counts as focus jitter.</summary>
    public const long JitterMs = 1000;

    /// <summary>A step under construction, with the time each window title held the focus.</summary>
    private sealed class Draft
    {
        public RecorderStep Step = new();
        public Dictionary<string, long> Dwell = new();
        public bool HasInput => Step.Clicks + Step.Keys + Step.Scrolls + Step.Clipboard.Count > 0;
    }

    /// <summary>
    /// Events are taken in time order (Seq breaks ties). Events before the first focus event have no
    /// application to belong to and only count toward the bundle's event list. The last step ends
    /// at durationMs, or at the last event when that is later.
    /// </summary>
    public static RecorderBundle Build(string name, DateTime startedAt, long durationMs, IEnumerable<RecEvent> events)
    {
        var list = (events ?? Enumerable.Empty<RecEvent>()).OrderBy(e => e.T).ThenBy(e => e.Seq).ToList();
        var end = Math.Max(durationMs, list.Count > 0 ? list[^1].T : 0);
        var drafts = new List<Draft>();
        Draft? cur = null;
        string curTitle = "";
        long titleSince = 0;

        foreach (var e in list)
        {
            if (e.Type == RecEventType.WindowFocus)
            {
                var app = Get(e, "app");
                if (cur != null) AddDwell(cur, curTitle, e.T - titleSince);
                if (cur == null || !string.Equals(cur.Step.App, app, StringComparison.OrdinalIgnoreCase))
                {
                    if (cur != null) cur.Step.EndMs = e.T;
                    cur = new Draft { Step = { App = app, StartMs = e.T } };
                    drafts.Add(cur);
                }
                curTitle = Get(e, "title");
                titleSince = e.T;
                AddDistinct(cur.Step.Titles, curTitle);
                AddDistinct(cur.Step.Urls, CleanUrl(Get(e, "url")));
                continue;
            }
            if (cur == null) continue;
            switch (e.Type)
            {
                case RecEventType.MouseClick: cur.Step.Clicks++; break;
                case RecEventType.Scroll: cur.Step.Scrolls++; break;
                case RecEventType.KeyPress:
                    cur.Step.Keys++;
                    AddDistinct(cur.Step.Shortcuts, Get(e, "key"));
                    break;
                case RecEventType.Clipboard: AddDistinct(cur.Step.Clipboard, Get(e, "text")); break;
            }
        }
        if (cur != null)
        {
            AddDwell(cur, curTitle, end - titleSince);
            cur.Step.EndMs = end;
        }

        // A flicker's time goes to the step before it, so the steps on both sides can be joined.
        var merged = new List<Draft>();
        foreach (var d in drafts)
        {
            var prev = merged.Count > 0 ? merged[^1] : null;
            if (drafts.Count > 1 && d.Step.EndMs - d.Step.StartMs < JitterMs && !d.HasInput)
            {
                if (prev != null) prev.Step.EndMs = d.Step.EndMs;
            }
            else if (prev != null && string.Equals(prev.Step.App, d.Step.App, StringComparison.OrdinalIgnoreCase))
                Join(prev, d);
            else
                merged.Add(d);
        }
        foreach (var d in merged)
            d.Step.PrimaryTitle = d.Dwell.Count == 0 ? "" : d.Dwell.OrderByDescending(kv => kv.Value).First().Key;

        return new RecorderBundle
        {
            Name = name ?? "",
            StartedAt = startedAt,
            DurationMs = end,
            Events = list,
            Steps = merged.Select(d => d.Step).ToList()
        };
    }

    /// <summary>
    /// The timeline Describer puts after its heading: one numbered block per step with its time
    /// span in seconds, the application, up to five titles and URLs, the input counts, shortcuts
    /// and clipboard previews. Lines without content are left out.
    /// </summary>
    public static string RenderDescription(RecorderBundle bundle)
    {
        var sb = new StringBuilder();
        if (bundle == null) return "（没有录制内容）";
        if (!string.IsNullOrWhiteSpace(bundle.Name)) sb.AppendLine("录制名称：" + bundle.Name.Trim());
        sb.AppendLine($"总时长：{Sec(bundle.DurationMs)}，共 {bundle.Steps.Count} 个应用步骤");
        sb.AppendLine();
        if (bundle.Steps.Count == 0)
        {
            sb.AppendLine("（未记录到应用切换）");
            return sb.ToString();
        }
        for (int i = 0; i < bundle.Steps.Count; i++)
        {
            var s = bundle.Steps[i];
            sb.AppendLine($"{i + 1}. [{Sec(s.StartMs)} – {Sec(s.EndMs)}] 应用：{(string.IsNullOrEmpty(s.App) ? "未知" : s.App)}");
            if (s.Titles.Count > 0) sb.AppendLine("   窗口标题：" + string.Join(" | ", s.Titles.Take(5)));
            if (s.Urls.Count > 0) sb.AppendLine("   网址：" + string.Join(" ", s.Urls.Take(5)));
            var ops = new List<string>();
            if (s.Clicks > 0) ops.Add($"点击 {s.Clicks} 次");
            if (s.Keys > 0) ops.Add($"按键 {s.Keys} 次");
            if (s.Scrolls > 0) ops.Add($"滚动 {s.Scrolls} 次");
            if (ops.Count > 0) sb.AppendLine("   操作：" + string.Join("，", ops));
            if (s.Shortcuts.Count > 0) sb.AppendLine("   按键/快捷键：" + string.Join(", ", s.Shortcuts.Take(10)));
            foreach (var c in s.Clipboard.Take(5)) sb.AppendLine("   剪贴板：「" + c + "」");
        }
        return sb.ToString();
    }

    /// <summary>Drops utm_*, gclid and fbclid query parameters; text that is not an absolute URL is only trimmed.</summary>
    public static string CleanUrl(string? url)
    {
        var s = (url ?? "").Trim();
        if (!Uri.TryCreate(s, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Query)) return s;
        var kept = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(p =>
            {
                var key = p.Split('=')[0].ToLowerInvariant();
                return !key.StartsWith("utm_") && key != "gclid" && key != "fbclid";
            });
        return new UriBuilder(uri) { Query = string.Join("&", kept) }.Uri.AbsoluteUri;
    }

    private static void Join(Draft into, Draft d)
    {
        var s = into.Step;
        s.EndMs = Math.Max(s.EndMs, d.Step.EndMs);
        s.Clicks += d.Step.Clicks;
        s.Keys += d.Step.Keys;
        s.Scrolls += d.Step.Scrolls;
        foreach (var t in d.Step.Titles) AddDistinct(s.Titles, t);
        foreach (var u in d.Step.Urls) AddDistinct(s.Urls, u);
        foreach (var k in d.Step.Shortcuts) AddDistinct(s.Shortcuts, k);
        foreach (var c in d.Step.Clipboard) AddDistinct(s.Clipboard, c);
        foreach (var kv in d.Dwell) AddDwell(into, kv.Key, kv.Value);
    }

    private static void AddDwell(Draft d, string title, long ms)
    {
        if (string.IsNullOrEmpty(title) || ms < 0) return;
        d.Dwell[title] = d.Dwell.TryGetValue(title, out var had) ? had + ms : ms;
    }

    private static void AddDistinct(List<string> list, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value) && !list.Contains(value)) list.Add(value);
    }

    private static string Get(RecEvent e, string key)
        => e.Payload != null && e.Payload.TryGetValue(key, out var v) ? v ?? "" : "";

    private static string Sec(long ms) => (Math.Max(ms, 0) / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + "s";
}
