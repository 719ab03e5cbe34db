/*
 * Absorbs the end-of-turn events that an intended interrupt causes. When a queued question stops
 * a running turn, the aborted turn still reports session.error (aborted) and session.idle; those
 * must not end the session in the UI, because the queued question is about to be sent. Mark opens
 * a short window per session; ShouldSuppress judges each later session.error or session.idle.
 */
using System;
using System.Collections.Generic;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public sealed class InterruptTerminalGate
{
    /// <summary>How long after the interrupt its end events are still expected.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(30);

    private readonly object _gate = new();
    private readonly Dictionary<string, DateTime> _markedAt = new(StringComparer.Ordinal);

    public void Mark(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return;
        lock (_gate) _markedAt[sessionId] = DateTime.UtcNow;
    }

    /// <summary>
    /// True when the event belongs to the interrupted turn. Within the window after Mark: an abort
    /// error is always the interrupt's own; any end event before the next prompt is posted is the
    /// old turn's. After a new prompt was posted, a non-abort error is real, and an idle is real
    /// once the new turn completed a message, which also closes the window.
    /// </summary>
    public bool ShouldSuppress(string? sessionId, DateTime? promptPostedAtUtc, string eventType, bool isAbortError, bool hasCompletedInTurn, DateTime nowUtc)
    {
        if (string.IsNullOrEmpty(sessionId)) return false;
        lock (_gate)
        {
            if (!_markedAt.TryGetValue(sessionId, out var markedAt)) return false;
            if (nowUtc - markedAt > Window)
            {
                _markedAt.Remove(sessionId);
                return false;
            }
            if (isAbortError) return true;
            var postedAfterMark = promptPostedAtUtc.HasValue && promptPostedAtUtc.Value > markedAt;
            if (!postedAfterMark) return true;
            if (string.Equals(eventType, "session.error", StringComparison.Ordinal)) return false;
            if (hasCompletedInTurn)
            {
                _markedAt.Remove(sessionId);
                return false;
            }
            return true;
        }
    }

    public void Clear(string sessionId)
    {
        if (string.IsNullOrEmpty(sessionId)) return;
        lock (_gate) _markedAt.Remove(sessionId);
    }

    public void ClearAll()
    {
        lock (_gate) _markedAt.Clear();
    }
}
