/*
 * Converts one agent event object at a time into a single older-shaped event for the web view, or
 * into null when the event has no "data" object or its type is not handled. Text and reasoning
 * events become part deltas or full part snapshots under a part id built from the assistant
 * message id and ordinal, so started, delta and ended events for one block all address the same
 * part. Tool call and settle events become tool part snapshots keyed by the call id. The only
 * state is the per-part reasoning buffer, so reasoning text is correct only when one instance sees
 * a stream's deltas in order.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Nodes;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>
/// Translate OpenCode v2's PartEvent SSE stream into v1-shaped events
/// for JS embedding.
///
/// <para>The v2 agent emits <c>session.text.*</c> / <c>session.tool.*</c> / <c>session.reasoning.*</c>.
/// Text lifecycle becomes <c>message.part.delta</c>, while execution/tool materialization becomes full
/// <c>message.part.updated</c> Part snapshots.</para>
///
/// <para>This translator therefore emits OC v2 SDK wire shapes, not the old proposed direct v1 event names.</para>
/// </summary>
internal sealed class V2SseTranslator
{
    /// <summary>Cumulative reasoning text per partId.</summary>
    private readonly Dictionary<string, string> _reasoning = new();

    /// <summary>
    /// Dispatches on the "type" string. A missing type becomes empty and falls to default, which
    /// returns null, as does a missing or non-object "data"; a null result carries no event.
    /// </summary>
    public JsonObject Translate(JsonObject v2)
    {
        var type = v2["type"]?.GetValue<string>() ?? "";
        var d = v2["data"] as JsonObject;
        if (d is null) return null!;

        switch (type)
        {
            case "session.text.started":
            {
                var partId = TextPartId(d);
                // Emits an empty-text snapshot under the same part id that the following deltas
                // and the ended event use.
                return PartUpdated(d, partId, "text", "");
            }

            case "session.text.delta":
            {
                var partId = TextPartId(d);
                // Forwards only this fragment, not accumulated text, unlike the reasoning case
                // below.
                return Delta(d, partId, "text");
            }

            case "session.text.ended":
            {
                var partId = TextPartId(d);
                // The ended event's full text replaces whatever was streamed, and it is empty if
                // "text" is absent.
                return PartUpdated(d, partId, "text", d["text"]?.GetValue<string>() ?? "");
            }

            case "session.reasoning.delta":
            {
                var partId = ReasoningPartId(d);
                var delta = d["delta"]?.GetValue<string>() ?? "";
                // TryGetValue leaves existing null on the first delta for a part, hence the empty
                // fallback. For example, deltas "Let" then " me" produce snapshots with "Let" then
                // "Let me", because every reasoning update is a full snapshot rather than a delta.
                _reasoning.TryGetValue(partId, out var existing);
                var cumulative = (existing ?? "") + delta;
                _reasoning[partId] = cumulative;
                return PartUpdated(d, partId, "reasoning", cumulative);
            }

            case "session.reasoning.ended":
            {
                var partId = ReasoningPartId(d);
                // Uses the event's final text rather than the buffered text.
                return PartUpdated(d, partId, "reasoning", d["text"]?.GetValue<string>() ?? "");
            }

            case "session.tool.called":
            {
                return ToolCalled(d);
            }

            case "session.tool.success":
            {
                return ToolSettled(d, completed: true);
            }

            case "session.tool.failed":
            {
                return ToolSettled(d, completed: false);
            }

            case "permission.asked":
            {
                // Renames action to permission and resources to patterns; absent source fields
                // become null values.
                return new JsonObject
                {
                    ["type"] = "permission.asked",
                    ["properties"] = new JsonObject
                    {
                        ["id"] = d["id"]?.DeepClone(),
                        ["sessionID"] = d["sessionID"]?.DeepClone(),
                        ["permission"] = d["action"]?.DeepClone(),
                        ["patterns"] = d["resources"]?.DeepClone(),
                        ["metadata"] = d["metadata"]?.DeepClone(),
                        ["message"] = d["message"]?.DeepClone(),
                    },
                };
            }

            case "form.created":
            {
                // A missing or non-object form yields empty properties.
                var form = d["form"] as JsonObject;
                return new JsonObject
                {
                    ["type"] = "question.asked",
                    ["properties"] = form?.DeepClone() ?? new JsonObject(),
                };
            }

            case "session.idle":
                return Simple("session.idle", d);

            case "session.created":
                return Simple("session.created", d);

            case "session.deleted":
                return Simple("session.deleted", d);

            // These lifecycle events all collapse into session.updated carrying only the session
            // id.
            case "session.renamed":
            case "session.metadata.updated":
            case "session.status":
            case "session.execution.started":
            case "session.execution.succeeded":
                return Simple("session.updated", d);

            case "session.execution.failed":
                return Simple("session.error", d);

            // An interrupted execution is reported the same way as idle.
            case "session.execution.interrupted":
                return Simple("session.idle", d);

            default:
                return null!;
        }
    }

    // ─── shape helpers (v1/OC-SDK shapes consumed by JS embedding) ───

    private static string TextPartId(JsonObject d) =>
        "prt_" + (d["assistantMessageID"]?.GetValue<string>()) + "_t" + (d["ordinal"]?.GetValue<int?>() ?? 0);

    /// <summary>
    /// For message "m1" and ordinal 2 this gives "prt_m1_r2", and the text id is "prt_m1_t2". The t
    /// and r suffixes keep the two kinds apart at the same ordinal. A missing ordinal counts as 0,
    /// and a missing message id leaves an empty segment, as in "prt__r0".
    /// </summary>
    private static string ReasoningPartId(JsonObject d) =>
        "prt_" + (d["assistantMessageID"]?.GetValue<string>()) + "_r" + (d["ordinal"]?.GetValue<int?>() ?? 0);

    private static JsonObject Delta(JsonObject d, string partId, string field) =>
        new()
        {
            ["type"] = "message.part.delta",
            ["properties"] = new JsonObject
            {
                ["sessionID"] = d["sessionID"]?.DeepClone(),
                ["partID"] = partId,
                ["delta"] = d["delta"]?.DeepClone(),
            },
        };

    /// <summary>
    /// When "created" is present, start and end are both set to it; otherwise the part has no time.
    /// </summary>
    private static JsonObject PartUpdated(JsonObject d, string partId, string partType, string text)
    {
        var part = new JsonObject
        {
            ["id"] = partId,
            ["messageID"] = d["assistantMessageID"]?.DeepClone(),
            ["type"] = partType,
            ["text"] = text,
        };
        var created = d["created"];
        if (created is not null)
            part["time"] = new JsonObject { ["start"] = created.DeepClone(), ["end"] = created.DeepClone() };

        return new JsonObject
        {
            ["type"] = "message.part.updated",
            ["properties"] = new JsonObject
            {
                ["sessionID"] = d["sessionID"]?.DeepClone(),
                ["part"] = part,
            },
        };
    }

    private static JsonObject ToolCalled(JsonObject d)
    {
        // The event id serves as both part id and callID, so the settle event with the same id
        // updates this same part. A missing name becomes "tool".
        var id = d["id"]?.GetValue<string>() ?? "";
        var name = d["name"]?.GetValue<string>() ?? "tool";

        var part = new JsonObject
        {
            ["id"] = id,
            ["messageID"] = d["assistantMessageID"]?.DeepClone(),
            ["type"] = "tool",
            ["tool"] = name,
            ["callID"] = id,
            ["state"] = new JsonObject
            {
                ["status"] = "running",
                ["input"] = d["input"]?.DeepClone(),
                ["time"] = new JsonObject { ["start"] = d["created"]?.DeepClone() },
            },
        };

        return WrapPart(d, part);
    }

    /// <summary>
    /// The settled part carries no tool name or input, only status, end time and outcome fields.
    /// </summary>
    private static JsonObject ToolSettled(JsonObject d, bool completed)
    {
        var id = d["id"]?.GetValue<string>() ?? "";
        var state = new JsonObject
        {
            ["status"] = completed ? "completed" : "error",
            ["time"] = new JsonObject { ["end"] = d["created"]?.DeepClone() },
        };

        if (completed)
        {
            // A content value that is not an array arrives as null and yields empty output.
            state["output"] = JoinContent(d["content"] as JsonArray);
            var meta = d["metadata"];
            if (meta is not null) state["metadata"] = meta.DeepClone();
        }
        else
        {
            var err = d["error"];
            if (err is not null) state["error"] = err.DeepClone();
            // A failed call gets output only when content is an array, while a completed call
            // always gets an output string.
            if (d["content"] is JsonArray contentArr)
                state["output"] = JoinContent(contentArr);
        }

        var part = new JsonObject
        {
            ["id"] = id,
            ["messageID"] = d["assistantMessageID"]?.DeepClone(),
            ["type"] = "tool",
            ["callID"] = id,
            ["state"] = state,
        };

        return WrapPart(d, part);
    }

    private static JsonObject WrapPart(JsonObject d, JsonObject part) =>
        new()
        {
            ["type"] = "message.part.updated",
            ["properties"] = new JsonObject
            {
                ["sessionID"] = d["sessionID"]?.DeepClone(),
                ["part"] = part,
            },
        };

    /// <summary>
    /// Joins text and file blocks with newlines and skips other block types and non-object entries.
    /// For example, a text block "a", an image block and a file block named "x.txt" give "a\n[file]
    /// x.txt". A file block without a name falls back to its uri.
    /// </summary>
    private static string JoinContent(JsonArray arr)
    {
        if (arr is null) return "";
        var sb = new StringBuilder();
        foreach (var blkNode in arr)
        {
            if (blkNode is not JsonObject blk) continue;
            var t = blk["type"]?.GetValue<string>();
            if (t == "text")
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(blk["text"]?.GetValue<string>() ?? "");
            }
            else if (t == "file")
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append("[file] " + (blk["name"]?.GetValue<string>() ?? blk["uri"]?.GetValue<string>() ?? ""));
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Keeps only sessionID from the data; every other field is dropped.
    /// </summary>
    private static JsonObject Simple(string v1Type, JsonObject d) =>
        new()
        {
            ["type"] = v1Type,
            ["properties"] = new JsonObject { ["sessionID"] = d["sessionID"]?.DeepClone() },
        };
}
