/*
 * Builds the rows for the per-workspace tool grant screen. Build gathers workspaces from the
 * current one, the saved grant table and local history into one deduplicated list. BuildGrants
 * lists every server for a chosen workspace and ticks the ones already granted. Both methods are
 * pure and take their data from the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cynevan.Clerk.Standard.ClerkClient.Models;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>
/// MCP 工作区授权的数据层。
/// 授权列表的范围 = 当前工作区 ∪ 授权表的 key ∪ 本机工作区历史。
/// </summary>
public sealed class McpWorkspaceEntry
{
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsCurrent { get; set; }
    // "alpha, beta" 或 "未授权"，展示用
    public string Summary { get; set; } = "";
}

public sealed class McpGrantEntry
{
    public string Name { get; set; } = "";
    // 展示名，列表按 Name 排序
    public string DisplayName { get; set; } = "";
    public bool IsChecked { get; set; }
}

public static class McpWorkspaceCatalog
{
    public static List<McpWorkspaceEntry> Build(IEnumerable<string> history, string current,
        IReadOnlyDictionary<string, List<string>> grants)
    {
        var result = new List<McpWorkspaceEntry>();
        // Deduplicates on the normalized path, ignoring case, so "C:\Repo" and "c:\repo" give one
        // row; the first source to add a path decides its position.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var currentPath = ConfigService.NormalizeWorkspacePath(current);

        void Add(string raw)
        {
            var normalized = ConfigService.NormalizeWorkspacePath(raw);
            if (normalized.Length == 0 || !seen.Add(normalized)) return;
            // Grants are looked up by the normalized path, and a workspace with no entry gets the
            // not-granted summary, e.g. ["alpha","beta"] shows "alpha, beta" in stored order.
            var names = grants.TryGetValue(normalized, out var g) ? g : new List<string>();
            result.Add(new McpWorkspaceEntry
            {
                Path = normalized,
                // 末尾分隔符会让 GetFileName 返回空串
                Name = Path.GetFileName(normalized.TrimEnd('\\', '/')),
                IsCurrent = currentPath.Length > 0 &&
                    string.Equals(normalized, currentPath, StringComparison.OrdinalIgnoreCase),
                Summary = names.Count == 0 ? "未授权" : string.Join(", ", names),
            });
        }

        // 当前工作区无论有没有保存过授权都在最前，工作区一开就能授权
        Add(current);
        // 有授权但本机历史里没出现过的工作区也要进清单
        foreach (var p in grants.Keys) Add(p);
        // History may be null; its paths come last and only add workspaces not already listed.
        foreach (var p in history ?? Enumerable.Empty<string>()) Add(p);
        return result;
    }

    public static List<McpGrantEntry> BuildGrants(IEnumerable<McpServerEntry> servers, IEnumerable<string> granted)
    {
        // 列表形状不随工作区变化，只有勾选态跟着变
        var grantedSet = new HashSet<string>(granted ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // Sorted by Name ignoring case, each server is ticked if its name is in granted, also
        // ignoring case; a null granted leaves all unticked, and granted names with no matching
        // server are dropped.
        return servers.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).Select(s => new McpGrantEntry
        {
            Name = s.Name,
            DisplayName = s.Label,
            IsChecked = grantedSet.Contains(s.Name),
        }).ToList();
    }

}
