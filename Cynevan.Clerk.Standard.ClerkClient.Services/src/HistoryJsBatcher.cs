/*
 * Turns a history timeline into comma-separated script object literals and groups them into chunks
 * whose length stays under a character limit. The only exception is a single entry longer than the
 * limit. User entries carry text, timestamp, id and up to 20 attachments. Assistant entries carry
 * the turn's Parts verbatim plus ids, timing and model.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>
/// 把时间线按字符数切成多个 turns 片段，供分段注入脚本。
/// </summary>
public static class HistoryJsBatcher
{
    /// <summary>单个片段的字符上限。</summary>
    public const int MaxScriptChars = 192 * 1024;
    /// <summary>单条用户消息最多随行的附件张数。</summary>
    public const int MaxAttachmentsPerEntry = 20;
    /// <summary>
    /// Longer attachment names are cut to this many characters and given a trailing "…".
    /// </summary>
    public const int MaxAttachmentNameChars = 120;

    /// <summary>按条目切片；每片是逗号分隔的对象字面量。</summary>
    public static IEnumerable<string> BuildChunks(HistoryTimeline timeline, int maxChars = MaxScriptChars)
    {
        // This is an iterator, so the timeline is read only as chunks are enumerated.
        var sb = new StringBuilder();
        foreach (var e in timeline.Entries)
        {
            // Every string value goes through HistoryTurnBuilder.Js. The Parts strings are joined
            // as they are, so each must already be a valid element of a script array.
            var entry = e.IsUser
                ? "{u:1,text:" + HistoryTurnBuilder.Js(e.Text) + ",ts:" + e.Ts + ",id:" + HistoryTurnBuilder.Js(e.MsgId)
                    + AttJs(e.Attachments) + "}"
                : "{u:0,parts:[" + string.Join(",", e.Turn.Parts) + "],ts:" + e.Turn.Time + ",ids:["
                    + string.Join(",", System.Linq.Enumerable.Select(e.Turn.Ids, HistoryTurnBuilder.Js))
                    + "],dur:" + e.Turn.Dur + ",start:" + e.Turn.StartedAt + ",model:"
                    + HistoryTurnBuilder.Js(e.Turn.Model) + "}";
            // 单条就超限单独成片；否则满则翻片
            if (sb.Length > 0 && sb.Length + entry.Length + 1 > maxChars)
            {
                yield return sb.ToString();
                sb.Clear();
            }
            if (sb.Length > 0) sb.Append(',');
            sb.Append(entry);
        }
        if (sb.Length > 0) yield return sb.ToString();
    }

    private static string AttJs(List<HistoryAttachment>? list)
    {
        // Returns an empty string when there are no attachments, so the att key is left out of the
        // entry entirely.
        if (list == null || list.Count == 0) return "";
        int n = Math.Min(list.Count, MaxAttachmentsPerEntry);
        var sb = new StringBuilder(",att:[");
        for (int i = 0; i < n; i++)
        {
            var a = list[i];
            var name = a.Name ?? "";
            if (name.Length > MaxAttachmentNameChars) name = name.Substring(0, MaxAttachmentNameChars) + "…";
            if (i > 0) sb.Append(',');
            sb.Append("{n:").Append(HistoryTurnBuilder.Js(name))
              .Append(",m:").Append(HistoryTurnBuilder.Js(a.Mime))
              .Append(",i:").Append(HistoryTurnBuilder.Js(a.PartId))
              .Append(",mid:").Append(HistoryTurnBuilder.Js(a.MessageId))
              .Append('}');
        }
        sb.Append(']');
        return sb.ToString();
    }
}
