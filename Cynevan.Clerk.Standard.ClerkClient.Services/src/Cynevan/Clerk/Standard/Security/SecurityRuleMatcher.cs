/*
 * Matches policy rules against a tool id, a shell command or a path, the way the agent server
 * reads its permission patterns: '*' stands for any run of characters, '?' for one, matching
 * ignores case, and the last matching rule wins. A path rule also covers everything below the
 * folder it names, and '/' and '\' count as the same separator.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Cynevan.Clerk.Standard.Security;

public static class SecurityRuleMatcher
{
    /// <summary>The action of the last rule that matches subject, or fallback when none does.</summary>
    public static string Evaluate(IEnumerable<SecurityRule> rules, string subject, string fallback)
    {
        string? action = null;
        foreach (var rule in rules)
            if (IsMatch(rule.Pattern, subject.Trim())) action = rule.Action;
        return action ?? fallback;
    }

    /// <summary>The last rule whose pattern is path or a folder above it, or null.</summary>
    public static SecurityRule? LastMatchPath(IEnumerable<SecurityRule> rules, string path)
    {
        var target = NormalizePath(path);
        SecurityRule? last = null;
        foreach (var rule in rules)
        {
            var pattern = NormalizePath(rule.Pattern);
            if (pattern.Length == 0) continue;
            if (IsMatch(pattern, target) || IsMatch(pattern + "/*", target)) last = rule;
        }
        return last;
    }

    /// <summary>
    /// A command rule given as a plain command also covers that command with arguments:
    /// "git push" becomes "git push*". A rule that already holds a wildcard stays as it is.
    /// </summary>
    public static string CommandPattern(string id)
    {
        var x = (id ?? "").Trim();
        if (x.Length == 0 || x.IndexOf('*') >= 0 || x.IndexOf('?') >= 0) return x;
        return x + "*";
    }

    private static bool IsMatch(string pattern, string subject)
    {
        var regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        return Regex.IsMatch(subject, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    private static string NormalizePath(string p) => (p ?? "").Trim().Replace('\\', '/').TrimEnd('/');
}
