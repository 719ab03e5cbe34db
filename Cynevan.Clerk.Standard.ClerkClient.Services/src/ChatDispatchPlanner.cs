/*
 * Rules for chat tasks dispatched to other machines: which task statuses end a task, when a
 * fetched status is new enough to post to the chat, the directive text posted for it, and the
 * order in which a machine's workspaces are offered for a message. Task statuses are the worker
 * task codes: 0 queued, 1 claimed, 2 running, 3 done, 4 failed, 5 cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public static class ChatDispatchPlanner
{
    public const int StatusRunning = 2;
    public const int StatusDone = 3;
    public const int StatusFailed = 4;
    public const int StatusCancelled = 5;

    /// <summary>Longest result text carried in a directive; the rest is cut with a note.</summary>
    public const int MaxResultChars = 4000;

    /// <summary>Done, failed, cancelled and any later code end a task; null (never reported) does not.</summary>
    public static bool IsTerminalStatus(int? status) => status is >= StatusDone;

    /// <summary>
    /// True when the fetched status differs from the one last posted and is worth a message: the
    /// task started running or ended. Queued and claimed were already announced at dispatch.
    /// </summary>
    public static bool ShouldReport(int? reported, int current)
    {
        if (IsTerminalStatus(reported)) return false;
        if (reported == current) return false;
        return current == StatusRunning || IsTerminalStatus(current);
    }

    /// <summary>
    /// The directive posted to the dispatch assistant for a status, or null for a status that is
    /// not reported. Relative links in the result are made absolute against the site URL.
    /// </summary>
    public static string? BuildResultDirective(ChatDispatchStore.Entry entry, ChatDispatchStatus status, string siteUrl)
    {
        if (entry == null || status == null) return null;
        var machine = FirstNonBlank(status.MachineName, entry.Machine);
        var title = FirstNonBlank(status.Title, entry.Title);
        var path = FirstNonBlank(status.WorkspacePath, entry.WorkspacePath);
        var taskId = FirstNonBlank(status.TaskId, entry.TaskId);
        var head = "【任务派发】" + machine + "（任务 " + taskId + "）";

        if (status.Status == StatusRunning)
            return head + " 已开始执行。\n任务：" + title + "\n执行目录：" + path
                + "\n请用一句话告诉用户任务已在该机器上开始执行。不要执行其它任何操作。";
        if (!IsTerminalStatus(status.Status)) return null;

        var state = status.Status switch
        {
            StatusDone => "已完成",
            StatusFailed => "执行失败",
            StatusCancelled => "已取消",
            _ => "已结束",
        };
        var sb = new StringBuilder();
        sb.Append(head).Append(' ').Append(state).Append("。\n任务：").Append(title).Append("\n执行目录：").Append(path);
        var result = AbsolutizeLinks(status.ResultMarkdown ?? "", siteUrl).Trim();
        if (result.Length > MaxResultChars)
            result = result.Substring(0, MaxResultChars) + "\n…（结果过长，已截断）";
        if (result.Length > 0)
            sb.Append("\n结果：\n").Append(result);
        sb.Append(status.Status == StatusDone
            ? "\n请向用户汇报结果要点。不要执行其它任何操作。"
            : "\n请如实告诉用户任务" + state + "，有原因时一并说明。不要执行其它任何操作。");
        return sb.ToString();
    }

    /// <summary>
    /// Orders workspaces for a message: a folder name named in the text first, then path segments
    /// named in it, then the last used one; ties keep the given order.
    /// </summary>
    public static List<WorkerWorkspaceReport> Rank(string text, IEnumerable<WorkerWorkspaceReport> workspaces)
    {
        var t = text ?? "";
        return (workspaces ?? Enumerable.Empty<WorkerWorkspaceReport>())
            .Where(w => w != null)
            .Select((w, i) => new { W = w, I = i, Score = Score(t, w) })
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.I)
            .Select(x => x.W)
            .ToList();
    }

    private static int Score(string text, WorkerWorkspaceReport w)
    {
        var score = 0;
        var name = (w.Name ?? "").Trim();
        if (name.Length > 0 && text.Contains(name, StringComparison.OrdinalIgnoreCase)) score += 10;
        foreach (var seg in (w.Path ?? "").Split('\\', '/', StringSplitOptions.RemoveEmptyEntries))
        {
            // Drive names and one-letter segments match too easily to count.
            if (seg.Length < 2 || seg.EndsWith(':')) continue;
            if (text.Contains(seg, StringComparison.OrdinalIgnoreCase)) score += 3;
        }
        if (w.LastUsed) score += 1;
        return score;
    }

    private static string AbsolutizeLinks(string markdown, string siteUrl)
    {
        var site = (siteUrl ?? "").TrimEnd('/');
        if (site.Length == 0 || markdown.Length == 0) return markdown;
        // "](/files/a.png)" becomes "](https://site/files/a.png)"; "](//host/x)" is left alone.
        return Regex.Replace(markdown, @"\]\(/(?!/)", "](" + site + "/");
    }

    private static string FirstNonBlank(string? a, string? b) => !string.IsNullOrWhiteSpace(a) ? a! : (b ?? "");
}
