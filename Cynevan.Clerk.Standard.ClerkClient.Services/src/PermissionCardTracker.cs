/*
 * Tracks the permission cards drawn in the chat, so a permission ask that arrives twice (a live
 * event and a replay, or a v1 and a v2 event) is drawn once, and a card is resolved once: by its
 * answer, or together with the rest of its session's cards when the session ends. Calls come from
 * the event-stream and UI threads, so all state is under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public sealed class PermissionCardTracker
{
    private readonly object _gate = new();
    /// <summary>Open cards: permission id to the session it was drawn for.</summary>
    private readonly Dictionary<string, string> _open = new(StringComparer.Ordinal);
    private readonly HashSet<string> _resolved = new(StringComparer.Ordinal);

    /// <summary>True the first time an id is offered; false when it is open or already resolved.</summary>
    public bool TryShow(string permId, string? sessionId)
    {
        if (string.IsNullOrEmpty(permId)) return false;
        lock (_gate)
        {
            if (_open.ContainsKey(permId) || _resolved.Contains(permId)) return false;
            _open[permId] = sessionId ?? "";
            return true;
        }
    }

    /// <summary>Marks a card open whatever came before; used when pending asks are replayed from the server.</summary>
    public void MarkShown(string permId, string? sessionId)
    {
        if (string.IsNullOrEmpty(permId)) return;
        lock (_gate)
        {
            _resolved.Remove(permId);
            _open[permId] = sessionId ?? "";
        }
    }

    /// <summary>True when the card was open, which closes it; false for unknown or already resolved ids.</summary>
    public bool Resolve(string permId)
    {
        if (string.IsNullOrEmpty(permId)) return false;
        lock (_gate)
        {
            if (!_open.Remove(permId)) return false;
            _resolved.Add(permId);
            return true;
        }
    }

    /// <summary>Closes and returns every open card of the session.</summary>
    public List<string> TakeSession(string sessionId)
    {
        lock (_gate)
        {
            var ids = _open.Where(kv => string.Equals(kv.Value, sessionId ?? "", StringComparison.Ordinal)).Select(kv => kv.Key).ToList();
            foreach (var id in ids)
            {
                _open.Remove(id);
                _resolved.Add(id);
            }
            return ids;
        }
    }
}
