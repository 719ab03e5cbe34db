/*
 * Keeps the set of part and message ids already shown from a timeline, so incremental events for
 * those ids can be dropped instead of rendered twice. BuildRenderedIds fills the set once;
 * AlreadyRendered checks each incoming event against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    /// <summary>
    /// 活跃会话的 EventBus 兜底去重：把"已渲染的 partId/messageId 集合"作为一道内存侧兜底，
    /// 已经渲染过的 part/message 不会被作为新回复重复处理。
    /// </summary>
    public static class LiveSnapshotPolicy
    {
        /// <summary>从一个 timeline 收集所有已知的 part.Id / message.Id。</summary>
        public static HashSet<string> BuildRenderedIds(HistoryTimeline timeline)
        {
            // Ordinal comparison means ids must match exactly, case included; a null timeline or
            // blank ids contribute nothing.
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (timeline == null) return set;

            foreach (var turn in timeline.Turns)
            {
                foreach (string id in turn.Ids)
                    if (!string.IsNullOrEmpty(id)) set.Add(id);
                foreach (string id in turn.PartIds)
                    if (!string.IsNullOrEmpty(id)) set.Add(id);
            }
            return set;
        }

        /// <summary>判断一个 part/message 是否已经渲染过（用于 EventBus 增量兜底去重）。</summary>
        public static bool AlreadyRendered(string partId, string messageId, ISet<string> rendered)
        {
            // Empty ids never match. An event counts as rendered if either its part id or its
            // message id is in the set.
            if (rendered == null || rendered.Count == 0) return false;
            if (!string.IsNullOrEmpty(partId) && rendered.Contains(partId)) return true;
            if (!string.IsNullOrEmpty(messageId) && rendered.Contains(messageId)) return true;
            return false;
        }
    }
}
