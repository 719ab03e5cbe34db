/*
 * Defines the event data given to logging subscribers: a session id, an event type name and an
 * optional JSON payload.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>SSE event arguments for logging proxy</summary>
public class SseEventArgs : EventArgs
{
    public string SessionId { get; init; } = "";
    public string EventType { get; init; } = "";
    public JsonNode? Data { get; init; }
}
