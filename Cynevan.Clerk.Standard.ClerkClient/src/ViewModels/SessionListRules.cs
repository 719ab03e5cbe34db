/*
 * Orders chat sessions and picks their display titles from plain session data, with no UI
 * dependencies. Sort combines each session's pinned flag, a caller-supplied streaming lookup and
 * the pinned-id order. ResolveTitle uses IsBlankTitle to decide when a session is hidden and when
 * it falls back to a fixed placeholder title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cynevan.Clerk.Standard.ClerkClient.Models;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
    /// <summary>
    /// 会话列表的纯规则（无 WPF 依赖）。
    /// 排序规则：置顶优先 → 流式会话优先 → 时间 DESC（流式时取最近用户消息）→ 置顶顺序。
    /// </summary>
    internal static class SessionListRules
    {
        /// <summary>
        /// LastUserMsgMs is a sort key only while Streaming is true and the value is positive;
        /// otherwise the session's EndTime is used.
        /// </summary>
        internal readonly record struct StreamFlags(bool Streaming, long LastUserMsgMs);

        internal static List<SessionInfo> Sort(
            IEnumerable<SessionInfo> sessions,
            IReadOnlyList<string> pinnedIds,
            Func<string, StreamFlags> streamOf)
        {
            Dictionary<string, int> pinIndex = new(StringComparer.Ordinal);
            foreach (string id in pinnedIds)
            {
                // Duplicate ids keep their first position, so pinnedIds [a, b, a] gives a=0 and
                // b=1.
                if (!pinIndex.ContainsKey(id))
                {
                    pinIndex[id] = pinIndex.Count;
                }
            }

            return sessions
                .Select(s => new { S = s, St = streamOf(s.Id) })
                .OrderByDescending(o => o.S.IsPinned)
                .ThenByDescending(o => o.St.Streaming)
                .ThenByDescending(o => o.St.Streaming
                                       ? (o.St.LastUserMsgMs > 0 ? o.St.LastUserMsgMs : o.S.EndTime)
                                       : o.S.EndTime)
                .ThenBy(o => o.S.IsPinned && pinIndex.TryGetValue(o.S.Id, out int pi) ? pi : int.MaxValue)
                .Select(o => o.S)
                .ToList();
        }

        internal static (string?, bool) ResolveTitle(
            long created,
            long updated,
            string? title,
            bool isChild,
            bool isConcierge,
            bool forceVisible,
            string? customTitle)
        {
            // Plain sessions with equal created and updated stamps return (null, false), and those
            // with a blank title return (null, true). Child, concierge and forced sessions skip
            // both checks and always end with a non-blank title through the placeholders below.
            if (!forceVisible && !isChild && !isConcierge)
            {
                if (created == updated)
                {
                    return (null, false);
                }

                if (IsBlankTitle(title))
                {
                    return (null, true);
                }
            }

            string? baseTitle = title;
            if (isConcierge && IsBlankTitle(baseTitle))
            {
                baseTitle = "助理";
            }

            string? display = !string.IsNullOrEmpty(customTitle) ? customTitle : baseTitle;
            if (IsBlankTitle(display))
            {
                display = isChild ? "子任务执行中"
                    : isConcierge ? "助理"
                    : forceVisible ? "置顶会话"
                    : display;
            }

            return (display, false);
        }

        private static bool IsBlankTitle(string? t)
        {
            // A title counts as blank if it is null, empty, or starts with "New session" in any
            // letter case, such as "new session 3".
            return string.IsNullOrEmpty(t) || t!.StartsWith("New session", StringComparison.OrdinalIgnoreCase);
        }
    }
}
