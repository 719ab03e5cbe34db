/*
 * Turns free text (a title, a part id) into one file or folder name that is valid on Windows:
 * characters Windows forbids become '_', trailing dots and spaces go, reserved device names get a
 * leading '_', the result is cut to a length, and an empty result gives the fallback.
 */
using System;
using System.Linq;
using System.Text;

namespace Cynevan.Clerk.Standard.Storage;

public static class SafePathSegment
{
    private const string Forbidden = "<>:\"/\\|?*";

    private static readonly string[] Reserved =
        new[] { "CON", "PRN", "AUX", "NUL" }
            .Concat(Enumerable.Range(1, 9).SelectMany(i => new[] { "COM" + i, "LPT" + i }))
            .ToArray();

    public static string From(string? text, string fallback, int maxLength)
    {
        var sb = new StringBuilder();
        foreach (var ch in (text ?? "").Trim())
            sb.Append(ch < 32 || Forbidden.IndexOf(ch) >= 0 ? '_' : ch);
        var name = sb.ToString();
        if (maxLength > 0 && name.Length > maxLength) name = name.Substring(0, maxLength);
        name = name.TrimEnd('.', ' ').Trim();
        if (name.Length == 0 || name.All(c => c == '_' || c == '.')) return fallback;
        var stem = name.Split('.')[0];
        if (Reserved.Contains(stem, StringComparer.OrdinalIgnoreCase)) name = "_" + name;
        return name;
    }
}
