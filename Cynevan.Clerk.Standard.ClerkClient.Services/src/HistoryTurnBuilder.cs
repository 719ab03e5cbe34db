/*
 * Turns a JSON array of stored messages into a HistoryTimeline. Each message has an info object
 * and a parts array. Build walks the messages in order. A user message closes any open assistant
 * turn and adds its own entries. Consecutive assistant messages build up one HistoryTurn, whose
 * parts become JavaScript object-literal strings at flush time. When skipProcess is set, reasoning
 * and tool parts are held as raw nodes and rendered only if the turn is not collapsed. The other
 * public helpers inspect the last message to judge whether a turn is still running, or shrink
 * messages for remote transfer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    public static class HistoryTurnBuilder
    {
        /// <summary>
        /// ToolJs cuts any tool output longer than this many characters and marks the part
        /// truncated. For example, a 70000-character output keeps its first 64000 characters plus a
        /// notice line.
        /// </summary>
        public const int MaxToolOutputChars = 64000;
        /// <summary>
        /// skipProcess hides reasoning and tool parts of turns that have visible content. flushTail
        /// set to false leaves the last open turn unflushed, so it never reaches the timeline.
        /// keepLastTurnProcess exempts only the tail flush from collapsing.
        /// </summary>
        public static HistoryTimeline Build(JsonArray messages, bool skipProcess, bool flushTail = true, bool keepLastTurnProcess = false)
        {
            HistoryTimeline timeline = new HistoryTimeline();
            // Shared with the flush closure. cur is the open assistant turn. turnStart is the
            // created time of the latest user message that had one, and it is never reset. The
            // pending values come from the most recent assistant message of the turn.
            HistoryTurn cur = null;
            long turnStart = 0;
            long pendingTime = 0;
            long pendingDur = 0;
            string pendingModel = "";
            // isTail is true only for the final flush after the loop. User messages always flush
            // with false.
            Action<bool> flush = delegate (bool isTail)
            {
                if (cur == null)
                {
                    return;
                }
                // True when the turn has at least one non-blank text part or question part. It is
                // read before the error is inserted, so an error alone never lets a turn collapse.
                bool hasProcess = cur.Visible.Count > 0;
                if (cur.Error.Length > 0)
                {
                    // The error goes first in both lists, so it heads the turn whichever list is
                    // used below.
                    string errJs = "{type:'error',text:" + Js(cur.Error) + "}";
                    cur.Visible.Insert(0, errJs);
                    cur.LazyAll.Insert(0, new(errJs, null));
                }
                // Example: with skipProcess set, a turn holding only tool parts has an empty
                // Visible list, so it is not collapsed and all its parts are rendered.
                bool collapseNow = skipProcess && hasProcess && !(keepLastTurnProcess && isTail);
                // A collapsed turn shows only its text, question and error parts. Otherwise
                // Materialize renders every part in its original order, including raw nodes
                // deferred under skipProcess.
                List<string> parts = collapseNow ? cur.Visible : Materialize(cur.LazyAll);
                if (collapseNow)
                {
                    // Example: two reasoning parts of 100 characters total plus one tool with 50
                    // input and 20 output characters give 3 skipped parts and 170 skipped
                    // characters.
                    cur.SkippedParts = cur.ProcessParts;
                    cur.SkippedChars = cur.ProcessChars;
                    timeline.SkippedParts += cur.SkippedParts;
                    timeline.SkippedChars += cur.SkippedChars;
                }
                // A turn that produced no parts, such as one with only whitespace reasoning or
                // permission tools, is dropped along with the Ids it collected.
                if (parts.Count > 0)
                {
                    cur.Parts = parts;
                    cur.Time = pendingTime;
                    cur.Dur = pendingDur;
                    cur.StartedAt = turnStart > 0 ? turnStart : 0;
                    cur.Model = pendingModel;
                    timeline.Turns.Add(cur);
                    timeline.Entries.Add(new HistoryEntry { Turn = cur });
                }
                // Releases raw node references once the turn is emitted. Parts is either Visible
                // or a new list, so clearing LazyAll does not empty it.
                cur.LazyAll.Clear();
                cur = null;
                // Resets so the next turn does not inherit timing or model. turnStart is kept on
                // purpose, because assistant messages after it still measure from the last user
                // message.
                pendingTime = 0;
                pendingDur = 0;
                pendingModel = "";
            };
            foreach (JsonNode m in messages)
            {
                // A missing role counts as user, so a message without info closes the current
                // turn.
                string role = m?["info"]?["role"]?.GetValue<string>() ?? "user";
                long created = m?["info"]?["time"]?["created"]?.GetValue<long>() ?? 0;
                // Prefers info.id and falls back to the message's top-level id.
                string messageId = m?["info"]?["id"]?.GetValue<string>() ?? m?["id"]?.GetValue<string>() ?? "";
                if (role == "user")
                {
                    // Flushing first keeps the earlier assistant turn ahead of this user entry in
                    // Entries.
                    flush(false);
                    // A created value of 0 leaves turnStart at the previous user message's time.
                    if (created > 0)
                    {
                        turnStart = created;
                    }
                    List<string> texts = new List<string>();
                    List<HistoryAttachment> atts = null;
                    foreach (JsonNode p in m?["parts"]?.AsArray() ?? new JsonArray())
                    {
                        // File parts become attachments only when ReadAttachment accepts them.
                        // Synthetic text parts are skipped.
                        if (p?["type"]?.GetValue<string>() == "file")
                        {
                            HistoryAttachment att = ReadAttachment(p, messageId);
                            if (att != null)
                            {
                                (atts ?? (atts = new List<HistoryAttachment>())).Add(att);
                            }
                        }
                        else if (!IsSynthetic(p))
                        {
                            string t = p?["text"]?.GetValue<string>();
                            if (!string.IsNullOrEmpty(t))
                            {
                                texts.Add(t);
                            }
                        }
                    }
                    // A message with attachments but no text gets one empty-text entry that
                    // carries them. A message with neither adds nothing.
                    if (texts.Count == 0)
                    {
                        if (atts != null)
                        {
                            timeline.Entries.Add(new HistoryEntry { IsUser = true, Text = "", Ts = created, MsgId = messageId, Attachments = atts });
                        }
                        continue;
                    }
                    // Each non-empty text becomes its own entry with the same Ts and MsgId.
                    // Example: 2 texts and 1 file give the file to the first entry and an empty
                    // list to the second.
                    for (int i = 0; i < texts.Count; i++)
                    {
                        timeline.Entries.Add(new HistoryEntry
                        {
                            IsUser = true,
                            Text = texts[i],
                            Ts = created,
                            MsgId = messageId,
                            Attachments = i == 0 && atts != null ? atts : new List<HistoryAttachment>()
                        });
                    }
                }
                else if (!(role != "assistant"))
                {
                    // Consecutive assistant messages merge into the same turn until a user message
                    // or the end. Messages with any role other than user or assistant are ignored
                    // and do not flush.
                    if (cur == null)
                    {
                        cur = new HistoryTurn();
                    }
                    // The last non-empty modelID in the turn wins.
                    string mid = m?["info"]?["modelID"]?.GetValue<string>() ?? "";
                    if (!string.IsNullOrEmpty(mid))
                    {
                        pendingModel = mid;
                    }
                    if (!string.IsNullOrEmpty(messageId))
                    {
                        cur.Ids.Add(messageId);
                    }
                    // Keeps the first non-abort error of the turn. An abort error is skipped, so a
                    // stopped turn shows no error. ErrorText returns an empty string for a missing
                    // error, so a later message can still set one.
                    if (cur.Error.Length == 0 && !IsAbortError(m?["info"]?["error"]))
                    {
                        cur.Error = ErrorText(m?["info"]?["error"]);
                    }
                    foreach (JsonNode part in m?["parts"]?.AsArray() ?? new JsonArray())
                    {
                        string type = part?["type"]?.GetValue<string>() ?? "";
                        switch (type)
                        {
                            case "reasoning":
                                {
                                    string reasoningText = part?["text"]?.GetValue<string>() ?? "";
                                    if (string.IsNullOrWhiteSpace(reasoningText))
                                    {
                                        // Inside the switch, this continue moves to the next part.
                                        // Whitespace-only reasoning is neither counted nor shown.
                                        continue;
                                    }
                                    string reasoningId = part?["id"]?.GetValue<string>() ?? "";
                                    if (!string.IsNullOrEmpty(reasoningId))
                                    {
                                        cur.PartIds.Add(reasoningId);
                                    }
                                    cur.ProcessParts++;
                                    cur.ProcessChars += reasoningText.Length;
                                    // Under skipProcess the raw node is stored instead of a
                                    // string. The string is built later only if flush does not
                                    // collapse the turn.
                                    if (skipProcess)
                                    {
                                        cur.LazyAll.Add(new(null, part));
                                    }
                                    else
                                    {
                                        cur.LazyAll.Add(new("{type:'reasoning',text:" + Js(reasoningText) + ",start:" + Ms(part?["time"]?["start"]) + ",end:" + Ms(part?["time"]?["end"]) + ",pid:" + Js(reasoningId) + "}", null));
                                    }
                                    break;
                                }
                            case "tool":
                            case "subtask":
                                {
                                    string tool = part?["tool"]?.GetValue<string>() ?? type;
                                    // Question parts are always visible and never counted as
                                    // process parts.
                                    if (tool == "question")
                                    {
                                        string q = BuildQuestionPart(part);
                                        if (q != null)
                                        {
                                            cur.Visible.Add(q);
                                            cur.LazyAll.Add(new(q, null));
                                        }
                                        break;
                                    }
                                    // Permission parts are dropped entirely.
                                    if (tool == "permission")
                                    {
                                        break;
                                    }
                                    string callId = part?["callID"]?.GetValue<string>() ?? part?["id"]?.GetValue<string>() ?? "";
                                    if (!string.IsNullOrEmpty(callId))
                                    {
                                        cur.PartIds.Add(callId);
                                    }
                                    string inStr = InputText(part?["state"]?["input"]);
                                    string outStr = part?["state"]?["output"]?.GetValue<string>() ?? "";
                                    cur.ProcessParts++;
                                    // Counts the full input text and the untruncated output,
                                    // before ToolJs cuts it.
                                    cur.ProcessChars += outStr.Length + inStr.Length;
                                    if (skipProcess)
                                    {
                                        cur.LazyAll.Add(new(null, part));
                                    }
                                    else
                                    {
                                        cur.LazyAll.Add(new(ToolJs(part), null));
                                    }
                                    break;
                                }
                            case "text":
                                {
                                    string txt = part?["text"]?.GetValue<string>() ?? "";
                                    string pid = part?["id"]?.GetValue<string>() ?? "";
                                    if (!string.IsNullOrEmpty(pid))
                                    {
                                        cur.PartIds.Add(pid);
                                    }
                                    // Every text part enters LazyAll, even a blank one, so it
                                    // keeps its place in the full view. Only non-blank text goes
                                    // into Visible.
                                    string textJs = "{type:'text',text:" + Js(txt) + ",pid:" + Js(pid) + "}";
                                    cur.LazyAll.Add(new(textJs, null));
                                    if (!string.IsNullOrWhiteSpace(txt))
                                    {
                                        cur.Visible.Add(textJs);
                                    }
                                    break;
                                }
                        }
                    }
                    // A missing completed time falls back to created. The duration is measured
                    // from the turn's user message.
                    long completed = m?["info"]?["time"]?["completed"]?.GetValue<long>() ?? created;
                    pendingTime = completed;
                    long start = ((turnStart > 0) ? turnStart : created);
                    // Example: turnStart 1000 and completed 4500 give 3500. With no user time and
                    // completed equal to created, the duration is 0.
                    pendingDur = ((start > 0 && completed > start) ? (completed - start) : 0);
                }
            }
            if (flushTail)
            {
                flush(true);
            }
            return timeline;
        }

        /// <summary>
        /// A trailing user message means a reply is still awaited. A trailing assistant message is
        /// running until it has a completed time. Any other role returns false.
        /// </summary>
        public static bool IsLastTurnRunning(JsonArray messages)
        {
            if (messages == null || messages.Count == 0)
            {
                return false;
            }
            JsonNode msg = messages[messages.Count - 1];
            string role;
            // A role that is not a string makes GetValue throw. The catch treats it as no role.
            try
            {
                role = msg?["info"]?["role"]?.GetValue<string>() ?? "";
            }
            catch
            {
                role = "";
            }
            if (role == "user")
            {
                return true;
            }
            if (role != "assistant")
            {
                return false;
            }
            return IsLastAssistantIncomplete(messages);
        }

        /// <summary>
        /// Returns true only when the last message is an assistant message without a positive
        /// completed time.
        /// </summary>
        public static bool IsLastAssistantIncomplete(JsonArray messages)
        {
            if (messages == null || messages.Count == 0)
            {
                return false;
            }
            JsonNode msg = messages[messages.Count - 1];
            string role;
            try
            {
                role = msg?["info"]?["role"]?.GetValue<string>() ?? "";
            }
            catch
            {
                role = "";
            }
            if (role != "assistant")
            {
                return false;
            }
            // Ms yields 0 for a missing or non-numeric value, so these count as incomplete just
            // like an explicit 0.
            return Ms(msg?["info"]?["time"]?["completed"]) <= 0;
        }

        /// <summary>
        /// Checks only the parts of the last message, whatever its role. Any tool or subtask with
        /// status running or pending returns true.
        /// </summary>
        public static bool IsLastTurnToolRunning(JsonArray messages)
        {
            if (messages == null || messages.Count == 0)
            {
                return false;
            }
            JsonNode msg = messages[messages.Count - 1];
            try
            {
                JsonArray parts = msg?["parts"]?.AsArray() ?? new JsonArray();
                foreach (JsonNode p in parts)
                {
                    string type = p?["type"]?.GetValue<string>() ?? "";
                    if (type != "tool" && type != "subtask")
                    {
                        continue;
                    }
                    string status = p?["state"]?["status"]?.GetValue<string>() ?? "";
                    if (status == "running" || status == "pending")
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Returns the completed time of the last message when it is an assistant message, and 0 in
        /// every other case, including errors.
        /// </summary>
        public static long LastAssistantCompleted(JsonArray messages)
        {
            if (messages == null || messages.Count == 0)
            {
                return 0;
            }
            JsonNode msg = messages[messages.Count - 1];
            try
            {
                if (msg?["info"]?["role"]?.GetValue<string>() != "assistant")
                {
                    return 0;
                }
                return Ms(msg?["info"]?["time"]?["completed"]);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the largest timestamp found in the last message. Tool and subtask parts keep
        /// their times under state.time, other parts under time. On an error the maximum found so
        /// far is kept.
        /// </summary>
        public static long LastActivityMillis(JsonArray messages)
        {
            if (messages == null || messages.Count == 0)
            {
                return 0;
            }
            JsonNode msg = messages[messages.Count - 1];
            long last = 0;
            try
            {
                last = Math.Max(last, Ms(msg?["info"]?["time"]?["created"]));
                last = Math.Max(last, Ms(msg?["info"]?["time"]?["completed"]));
                JsonArray parts = msg?["parts"]?.AsArray() ?? new JsonArray();
                foreach (JsonNode p in parts)
                {
                    string type = p?["type"]?.GetValue<string>() ?? "";
                    if (type == "tool" || type == "subtask")
                    {
                        last = Math.Max(last, Ms(p?["state"]?["time"]?["start"]));
                        last = Math.Max(last, Ms(p?["state"]?["time"]?["end"]));
                    }
                    else
                    {
                        last = Math.Max(last, Ms(p?["time"]?["start"]));
                        last = Math.Max(last, Ms(p?["time"]?["end"]));
                    }
                }
            }
            catch
            {
            }
            return last;
        }

        /// <summary>
        /// Keeps ready strings and renders stored raw reasoning, tool and subtask nodes. Raw nodes
        /// of any other type are dropped. Output order matches input order.
        /// </summary>
        private static List<string> Materialize(List<(string js, JsonNode raw)> all)
        {
            List<string> list = new List<string>(all.Count);
            foreach (var x in all)
            {
                if (x.js != null)
                {
                    list.Add(x.js);
                }
                else if (x.raw != null)
                {
                    string type = x.raw["type"]?.GetValue<string>() ?? "";
                    if (type == "reasoning")
                    {
                        list.Add("{type:'reasoning',text:" + Js(x.raw["text"]?.GetValue<string>() ?? "") + ",start:" + Ms(x.raw?["time"]?["start"]) + ",end:" + Ms(x.raw?["time"]?["end"]) + ",pid:" + Js(x.raw?["id"]?.GetValue<string>() ?? "") + "}");
                    }
                    else if (type == "tool" || type == "subtask")
                    {
                        list.Add(ToolJs(x.raw));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Only file parts whose url is a data: URL become attachments. The data itself is not
        /// stored, only name, mime and ids. An empty mime falls back to the data URL header, and a
        /// blank filename gets a fixed placeholder.
        /// </summary>
        private static HistoryAttachment ReadAttachment(JsonNode part, string messageId)
        {
            string url = part?["url"]?.GetValue<string>() ?? "";
            if (!url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            string mime = part?["mime"]?.GetValue<string>() ?? "";
            if (mime.Length == 0)
            {
                mime = MimeFromDataUrl(url);
            }
            string name = part?["filename"]?.GetValue<string>() ?? "";
            if (string.IsNullOrWhiteSpace(name))
            {
                name = "附件";
            }
            return new HistoryAttachment
            {
                Name = name,
                Mime = mime,
                PartId = (part?["id"]?.GetValue<string>() ?? ""),
                MessageId = messageId
            };
        }

        /// <summary>
        /// Takes the text between "data:" and the first comma, up to any semicolon. Example:
        /// "data:image/png;base64,AAAA" gives "image/png", and "data:,x" gives an empty string.
        /// </summary>
        internal static string MimeFromDataUrl(string url)
        {
            if (string.IsNullOrEmpty(url) || !url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }
            string h = url.Substring(5);
            int comma = h.IndexOf(',');
            string head = comma >= 0 ? h.Substring(0, comma) : h;
            int semi = head.IndexOf(';');
            return (semi >= 0 ? head.Substring(0, semi) : head).Trim();
        }

        private static string ToolJs(JsonNode part)
        {
            // The name falls back to the part type and then to "tool". start and end are written
            // as bare numbers.
            string name = part?["tool"]?.GetValue<string>() ?? part?["type"]?.GetValue<string>() ?? "tool";
            string title = part?["state"]?["title"]?.GetValue<string>() ?? "";
            string status = part?["state"]?["status"]?.GetValue<string>() ?? "";
            string input = InputText(part?["state"]?["input"]);
            string callId = part?["callID"]?.GetValue<string>() ?? part?["id"]?.GetValue<string>() ?? "";
            long start = Ms(part?["state"]?["time"]?["start"]);
            long end = Ms(part?["state"]?["time"]?["end"]);
            string output = part?["state"]?["output"]?.GetValue<string>() ?? "";
            bool truncated = output.Length > MaxToolOutputChars;
            if (truncated)
            {
                output = output.Substring(0, MaxToolOutputChars) + "\n…（输出过长，已省略剩余部分）";
            }
            // Keys are unquoted and string values go through Js, so the result is a JavaScript
            // object literal rather than strict JSON.
            return "{type:'tool',name:" + Js(name) + ",callId:" + Js(callId) + ",title:" + Js(title) + ",input:" + Js(input) + ",output:" + Js(output) + ",truncated:" + (truncated ? "true" : "false") + ",status:" + Js(status) + ",start:" + start + ",end:" + end + "}";
        }

        /// <summary>
        /// Returns a quoted, escaped JSON string literal. A null input becomes an empty string
        /// literal. The default System.Text.Json encoder also escapes HTML-sensitive and non-ASCII
        /// characters.
        /// </summary>
        public static string Js(string s)
        {
            return JsonSerializer.Serialize(s ?? "");
        }

        /// <summary>
        /// GetValue&lt;long&gt; throws on strings, fractions and other kinds. The catch turns all
        /// of these, like a null node, into 0.
        /// </summary>
        internal static long Ms(JsonNode node)
        {
            try
            {
                return node?.GetValue<long>() ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// True only when synthetic is the boolean true. A non-boolean value counts as false.
        /// </summary>
        public static bool IsSynthetic(JsonNode part)
        {
            try
            {
                return part?["synthetic"]?.GetValue<bool>() == true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Null and synthetic parts count as user-owned. Otherwise the part's messageID must be
        /// non-empty and present in userMessageIds. A null set returns false.
        /// </summary>
        public static bool IsUserOwnedPart(JsonNode part, ISet<string> userMessageIds)
        {
            if (part == null)
            {
                return true;
            }
            if (IsSynthetic(part))
            {
                return true;
            }
            string mid = "";
            try
            {
                mid = part["messageID"]?.GetValue<string>() ?? "";
            }
            catch
            {
                mid = "";
            }
            return mid.Length > 0 && userMessageIds != null && userMessageIds.Contains(mid);
        }

        /// <summary>
        /// A string error is trimmed. For an object, data.message is tried first, then message,
        /// then name. The status code is prefixed unless it already appears in the text. Example:
        /// name APIError, data.message "Bad gateway", statusCode 502 gives "HTTP 502 · Bad
        /// gateway". Any exception yields an empty string.
        /// </summary>
        public static string ErrorText(JsonNode error)
        {
            if (error == null)
            {
                return "";
            }
            try
            {
                if (error.GetValueKind() == JsonValueKind.String)
                {
                    return (error.GetValue<string>() ?? "").Trim();
                }
                string msg = error["data"]?["message"]?.GetValue<string>() ?? error["message"]?.GetValue<string>() ?? "";
                string name = error["name"]?.GetValue<string>() ?? "";
                int http = error["data"]?["statusCode"]?.GetValue<int>() ?? 0;
                if (string.IsNullOrWhiteSpace(msg))
                {
                    msg = name;
                }
                msg = msg.Trim();
                if (http > 0 && !msg.Contains(http.ToString()))
                {
                    msg = "HTTP " + http + " · " + msg;
                }
                return msg;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// A string error is matched against the abort words. An object counts as an abort when its
        /// name contains "Abort" in any case, or when its message is exactly an abort word.
        /// </summary>
        public static bool IsAbortError(JsonNode error)
        {
            if (error == null)
            {
                return false;
            }
            try
            {
                if (error.GetValueKind() == JsonValueKind.String)
                {
                    return IsAbortWord((error.GetValue<string>() ?? "").Trim());
                }
                string name = error["name"]?.GetValue<string>() ?? "";
                string msg = error["data"]?["message"]?.GetValue<string>() ?? error["message"]?.GetValue<string>() ?? "";
                return name.IndexOf("Abort", StringComparison.OrdinalIgnoreCase) >= 0 || IsAbortWord(msg.Trim());
            }
            catch
            {
                return false;
            }
        }

        private static bool IsAbortWord(string s)
        {
            // A whole-string, case-insensitive match against one English word and two fixed
            // Chinese phrases.
            return s.Equals("Aborted", StringComparison.OrdinalIgnoreCase) || s.Equals("已中止", StringComparison.OrdinalIgnoreCase) || s.Equals("已取消", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns strict JSON, unlike the other parts, or null when there is no status or no
        /// questions. Only completed or error counts as live. A pending or running question rebuilt
        /// from history is marked stale and carries a fixed notice.
        /// </summary>
        private static string BuildQuestionPart(JsonNode part)
        {
            string status = part?["state"]?["status"]?.GetValue<string>() ?? "";
            if (string.IsNullOrEmpty(status))
            {
                return null;
            }
            bool live = status == "completed" || status == "error";
            JsonArray questionNodes = part?["state"]?["input"]?["questions"]?.AsArray();
            if (questionNodes == null || questionNodes.Count == 0)
            {
                return null;
            }
            List<object> questions = new List<object>();
            foreach (JsonNode q in questionNodes)
            {
                List<string> opts = new List<string>();
                // If options is not an array it is ignored, leaving an empty option list.
                JsonArray optionNodes = q?["options"] as JsonArray;
                if (optionNodes != null)
                {
                    foreach (JsonNode o in optionNodes)
                    {
                        string label = o?["label"]?.GetValue<string>();
                        if (!string.IsNullOrEmpty(label))
                        {
                            opts.Add(label);
                        }
                    }
                }
                questions.Add(new
                {
                    question = (q?["question"]?.GetValue<string>() ?? ""),
                    options = opts,
                    multiple = (q?["multiple"]?.GetValue<bool>() == true)
                });
            }
            List<List<string>> answers = new List<List<string>>();
            JsonArray answerNodes = part?["state"]?["metadata"]?["answers"] as JsonArray;
            if (answerNodes != null)
            {
                foreach (JsonNode item in answerNodes)
                {
                    List<string> row = new List<string>();
                    // A non-array answer item becomes an empty row, so rows stay aligned with
                    // questions by index.
                    if (item is JsonArray arr)
                    {
                        foreach (JsonNode a in arr)
                        {
                            row.Add(a?.GetValue<string>() ?? "");
                        }
                    }
                    answers.Add(row);
                }
            }
            // Pads answers to one row per question. Extra rows beyond the question count are kept.
            while (answers.Count < questions.Count)
            {
                answers.Add(new());
            }
            // custom holds one empty string per question.
            List<string> pick = questions.Select((object _) => "").ToList();
            string err = (live ? null : "这张提问已失效（客户端或服务重启过），请让 AI 重新提问");
            var obj = new
            {
                type = "question",
                qid = (part?["callID"]?.GetValue<string>() ?? ""),
                questions = questions,
                answers = answers,
                custom = pick,
                state = (live ? (status == "completed" ? "ok" : "cancel") : "stale"),
                doneText = err
            };
            return JsonSerializer.Serialize(obj);
        }

        /// <summary>
        /// An object input becomes one "key: json" line per property, for example path: "a.txt"
        /// then n: 2. Other kinds use ToString. Any error yields an empty string.
        /// </summary>
        private static string InputText(JsonNode input)
        {
            if (input == null)
            {
                return "";
            }
            try
            {
                if (input.GetValueKind() == JsonValueKind.Object)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (KeyValuePair<string, JsonNode> kv in input.AsObject())
                    {
                        sb.Append(kv.Key).Append(": ").Append(kv.Value?.ToJsonString() ?? "")
                            .Append('\n');
                    }
                    return sb.ToString().Trim();
                }
                return input.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Builds new message objects and leaves the input unchanged. Non-object messages and parts
        /// are skipped. Reasoning, user synthetic text, empty text and every tool except question
        /// are dropped. Question parts and info are deep-copied.
        /// </summary>
        public static JsonArray CompactForRemote(JsonArray messages)
        {
            JsonArray arr = new JsonArray();
            if (messages == null)
            {
                return arr;
            }
            foreach (JsonNode m in messages)
            {
                if (!(m is JsonObject orig))
                {
                    continue;
                }
                JsonObject info = orig["info"] as JsonObject;
                string role = info?["role"]?.GetValue<string>() ?? "";
                JsonArray parts = new JsonArray();
                if (orig["parts"] is JsonArray origParts)
                {
                    foreach (JsonNode p in origParts)
                    {
                        if (!(p is JsonObject part))
                        {
                            continue;
                        }
                        string type = part["type"]?.GetValue<string>() ?? "";
                        if (type == "reasoning")
                        {
                            continue;
                        }
                        if (type == "text")
                        {
                            if (role == "user" && IsSynthetic(part))
                            {
                                continue;
                            }
                            string txt = part["text"]?.GetValue<string>() ?? "";
                            if (txt.Length == 0)
                            {
                                continue;
                            }
                            JsonObject textPart = new JsonObject { ["type"] = "text", ["text"] = txt };
                            string id = part["id"]?.GetValue<string>();
                            if (!string.IsNullOrEmpty(id))
                            {
                                textPart["id"] = id;
                            }
                            parts.Add(textPart);
                            continue;
                        }
                        if (type == "file")
                        {
                            string mime = part["mime"]?.GetValue<string>() ?? "";
                            if (mime.Length == 0)
                            {
                                mime = MimeFromDataUrl(part["url"]?.GetValue<string>());
                            }
                            JsonObject filePart = new JsonObject
                            {
                                ["type"] = "file",
                                ["mime"] = mime,
                                ["url"] = "data:" + ((mime.Length > 0) ? (mime + ";") : "") + "base64,"
                            };
                            string fileId = part["id"]?.GetValue<string>();
                            if (!string.IsNullOrEmpty(fileId))
                            {
                                filePart["id"] = fileId;
                            }
                            string fileName = part["filename"]?.GetValue<string>();
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                filePart["filename"] = fileName;
                            }
                            parts.Add(filePart);
                            continue;
                        }
                        if (type == "tool" || type == "subtask")
                        {
                            if ((part["tool"]?.GetValue<string>() ?? type) == "question")
                            {
                                parts.Add(part.DeepClone());
                            }
                        }
                    }
                }
                // A message without info keeps only its parts. Build would then read its role as
                // user.
                JsonObject slimMessage = new JsonObject { ["parts"] = parts };
                if (info != null)
                {
                    slimMessage["info"] = info.DeepClone();
                }
                arr.Add(slimMessage);
            }
            return arr;
        }
    }
}
