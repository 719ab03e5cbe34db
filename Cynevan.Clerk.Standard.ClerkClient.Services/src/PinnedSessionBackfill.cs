/*
 * Brings pinned sessions into a session list when the server's list page did not hold them (an
 * older session outside the page window, or one filed under a subfolder). Each missing pinned id
 * is fetched on its own from the agent server (GET /session/{id}), all within one deadline. A
 * session found under the list's folder comes back as a node; one the server no longer knows is
 * forgotten; one that could not be checked in time is kept as it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public static class PinnedSessionBackfill
{
    public sealed class Result
    {
        /// <summary>Fetched sessions under the list's folder, as the server returned them.</summary>
        public List<JsonNode> Nodes { get; } = new();
        /// <summary>Pinned ids outside the page to keep as listed: already shown, or not checked in time.</summary>
        public HashSet<string> KeepIds { get; } = new(StringComparer.Ordinal);
        /// <summary>How many pinned ids the page did not hold.</summary>
        public int Missing { get; set; }
    }

    /// <summary>
    /// listIds are the ids of the server's page; displayedIds those already on screen, which are
    /// kept without a fetch. currentDir is the list's folder ("C:/work", slashes forward); dirOf
    /// gives a session's known folder, used for the server's directory query and to skip sessions
    /// known to lie elsewhere. Never throws; failures are logged.
    /// </summary>
    public static async Task<Result> FetchAsync(HttpClient http, IReadOnlyList<string> pinnedIds, ISet<string> listIds, ISet<string> displayedIds,
        string currentDir, Func<string, string> dirOf, Action<string, string> setDir, Action<string> forget, Action<string> log, TimeSpan timeout)
    {
        var result = new Result();
        var root = Norm(currentDir);
        var toFetch = new List<(string Id, string Dir)>();
        foreach (var id in (pinnedIds ?? Array.Empty<string>()).Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.Ordinal))
        {
            if (listIds != null && listIds.Contains(id)) continue;
            result.Missing++;
            if (displayedIds != null && displayedIds.Contains(id)) { result.KeepIds.Add(id); continue; }
            string known = "";
            try { known = dirOf?.Invoke(id) ?? ""; } catch { }
            if (known.Length > 0 && !Under(Norm(known), root)) continue;
            toFetch.Add((id, known));
        }
        if (toFetch.Count == 0 || http == null) return result;

        using var cts = new CancellationTokenSource(timeout);
        var fetched = await Task.WhenAll(toFetch.Select(x => FetchOneAsync(http, x.Id, x.Dir, cts.Token, log)));
        foreach (var (id, knownDir, status, node) in fetched)
        {
            if (node != null)
            {
                var dir = node["directory"]?.GetValue<string>() ?? "";
                if (dir.Length > 0) try { setDir?.Invoke(id, dir); } catch { }
                if (Under(Norm(dir), root)) { result.Nodes.Add(node); result.KeepIds.Add(id); }
            }
            else if (status == HttpStatusCode.NotFound && knownDir.Length > 0)
            {
                // Asked under the session's own folder and not found: the session is gone.
                try { forget?.Invoke(id); } catch { }
            }
            else
            {
                result.KeepIds.Add(id);
            }
        }
        return result;
    }

    private static async Task<(string Id, string KnownDir, HttpStatusCode? Status, JsonNode? Node)> FetchOneAsync(
        HttpClient http, string id, string knownDir, CancellationToken ct, Action<string> log)
    {
        try
        {
            var url = "/session/" + Uri.EscapeDataString(id) + (knownDir.Length > 0 ? "?directory=" + Uri.EscapeDataString(knownDir) : "");
            using var resp = await http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return (id, knownDir, resp.StatusCode, null);
            var node = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct));
            return (id, knownDir, resp.StatusCode, node is JsonObject && !string.IsNullOrEmpty(node["id"]?.GetValue<string>()) ? node : null);
        }
        catch (Exception ex)
        {
            try { log?.Invoke("[Sessions] pinned backfill " + id + " failed: " + ex.Message); } catch { }
            return (id, knownDir, null, null);
        }
    }

    private static string Norm(string? p) => (p ?? "").Replace('\\', '/').TrimEnd('/');

    private static bool Under(string dir, string root) => root.Length == 0 || dir.StartsWith(root, StringComparison.OrdinalIgnoreCase);
}
