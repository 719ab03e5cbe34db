/*
 * Decides which remote sessions appear in the list and which name a pinned session shows.
 */
using System;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
    internal static class RemoteSessionListRules
    {
        internal static bool ShouldInclude(
            long created,
            long updated,
            string title,
            bool isPinned,
            bool isCurrent)
        {
            // Current and pinned sessions are always shown. A session whose created and updated
            // stamps are equal and positive was never touched, so it is hidden; any other session
            // is hidden only when its title is blank.
            if (isCurrent || isPinned) return true;
            if (created > 0 && created == updated) return false;
            return !IsBlankTitle(title);
        }

        internal static bool IsBlankTitle(string title)
            => string.IsNullOrWhiteSpace(title)
               || title.StartsWith("New session", StringComparison.OrdinalIgnoreCase);

        /// <summary>置顶列表里的显示名：原标题为空或是默认标题时退回自定义名，
        /// 否则退回「置顶会话」。</summary>
        internal static string ResolvePinnedTitle(string rawTitle, string customTitle)
        {
            // The raw title is trimmed before the check, so "  New session 2 " counts as blank. In
            // that case a non-empty custom title is used, trimmed.
            var t = (rawTitle ?? "").Trim();
            if (!IsBlankTitle(t)) return t;
            if (!string.IsNullOrEmpty(customTitle)) return customTitle.Trim();
            return "置顶会话";
        }
    }
}
