/*
 * Per remote host, slims the live message parts the host relays to the controlling machine, by
 * the same rules HistoryTurnBuilder.CompactForRemote applies to history: reasoning is dropped,
 * text keeps its text, a file keeps its name and type but not its data, and a question tool goes
 * whole. Other tool parts go as a small status entry only when their status or title changes; a
 * text part still being written goes at most every 500 ms (the deltas carry its progress), its
 * finished form always. It also remembers each part's type, which the host reads to decide what
 * to do with text deltas that arrive before their part.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    public sealed class RemotePartSlimmer
    {
        public const long TextIntervalMs = 500;

        private readonly object _gate = new();
        private readonly Dictionary<string, string> _types = new(StringComparer.Ordinal);
        private readonly Dictionary<string, long> _textSentAt = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _toolSent = new(StringComparer.Ordinal);

        /// <summary>A blank id or type records nothing.</summary>
        public void SetType(string partId, string? type)
        {
            if (string.IsNullOrEmpty(partId) || string.IsNullOrEmpty(type)) return;
            lock (_gate) _types[partId] = type;
        }

        /// <summary>The recorded type, or null for a part not seen yet.</summary>
        public string? GetType(string partId)
        {
            lock (_gate) return _types.TryGetValue(partId ?? "", out var t) ? t : null;
        }

        /// <summary>The part to relay, or null when this update is not relayed.</summary>
        public JsonNode? Slim(JsonNode? part, long nowMs)
        {
            if (part is not JsonObject p) return null;
            var id = p["id"]?.GetValue<string>() ?? "";
            var type = p["type"]?.GetValue<string>() ?? "";
            SetType(id, type);
            var slim = new JsonObject
            {
                ["id"] = id,
                ["messageID"] = p["messageID"]?.DeepClone(),
                ["sessionID"] = p["sessionID"]?.DeepClone(),
                ["type"] = type,
            };
            switch (type)
            {
                case "text":
                {
                    var text = p["text"]?.GetValue<string>() ?? "";
                    if (text.Length == 0) return null;
                    var finished = p["time"]?["end"] != null;
                    lock (_gate)
                    {
                        if (!finished && _textSentAt.TryGetValue(id, out var at) && nowMs - at < TextIntervalMs) return null;
                        _textSentAt[id] = nowMs;
                    }
                    slim["text"] = text;
                    slim["time"] = p["time"]?.DeepClone();
                    return slim;
                }
                case "file":
                {
                    var mime = p["mime"]?.GetValue<string>() ?? "";
                    slim["mime"] = mime;
                    slim["url"] = "data:" + (mime.Length > 0 ? mime + ";" : "") + "base64,";
                    if (p["filename"] is JsonNode fn) slim["filename"] = fn.DeepClone();
                    return slim;
                }
                case "tool":
                case "subtask":
                {
                    var tool = p["tool"]?.GetValue<string>() ?? type;
                    if (tool == "question") return p.DeepClone();
                    var status = p["state"]?["status"]?.GetValue<string>() ?? "";
                    var title = p["state"]?["title"]?.GetValue<string>() ?? "";
                    lock (_gate)
                    {
                        if (_toolSent.TryGetValue(id, out var sent) && sent == status + "\n" + title) return null;
                        _toolSent[id] = status + "\n" + title;
                    }
                    slim["tool"] = tool;
                    slim["callID"] = p["callID"]?.DeepClone();
                    slim["state"] = new JsonObject { ["status"] = status, ["title"] = title, ["time"] = p["state"]?["time"]?.DeepClone() };
                    return slim;
                }
                default:
                    return null;
            }
        }

        /// <summary>Forgets every part, for a new session.</summary>
        public void Reset()
        {
            lock (_gate)
            {
                _types.Clear();
                _textSentAt.Clear();
                _toolSent.Clear();
            }
        }
    }
}
