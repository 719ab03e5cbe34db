/*
 * Reads the agent server's list of pending questions or permissions (GET /question, GET
 * /permission) and keeps the asks of one session. The list is a JSON array, or an object that
 * carries it under "data" or "items".
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public static class PendingAskParser
{
    /// <summary>
    /// The asks whose sessionID is the given session, as detached copies; an unreadable body gives
    /// an empty list.
    /// </summary>
    public static List<JsonObject> Filter(string json, string sessionId)
    {
        var result = new List<JsonObject>();
        if (string.IsNullOrWhiteSpace(json) || string.IsNullOrEmpty(sessionId)) return result;
        try
        {
            var root = JsonNode.Parse(json);
            var arr = root as JsonArray ?? root?["data"] as JsonArray ?? root?["items"] as JsonArray;
            if (arr == null) return result;
            foreach (var item in arr)
            {
                if (item is not JsonObject o) continue;
                if (o["sessionID"] is not JsonValue v || !v.TryGetValue<string>(out var sid)) continue;
                if (string.Equals(sid, sessionId, StringComparison.Ordinal))
                    result.Add((JsonObject)o.DeepClone());
            }
        }
        catch { }
        return result;
    }
}
