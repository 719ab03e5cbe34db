/*
 * Uploads this machine's agent sessions to the admin server in batches, shaped by a server policy
 * level. SyncAgentSessionsAsync fetches the policy, then reads the session list and each session's
 * messages from the local server. It compares them with stored per-session cursors and builds
 * session, per-day and message JSON, blanking known vault secrets. All of this goes into one
 * SessionSyncBatch that is flushed whenever it grows past about two million characters. The static
 * helpers shrink message parts and directory paths before upload, and RunLegacyTaskBackfillAsync
 * starts a one-time delayed task reconciliation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.Secrets;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// 按云端策略档位把本机会话、消息、按日统计和 token 用量分批上传（已知密钥先脱敏）。
        /// 非强制调用时 30 秒内只执行一次，同一时刻只允许一次同步。
        /// </summary>
        private async Task SyncAgentSessionsAsync(bool force = false)
        {
            // Nothing can be fetched or uploaded without both the token service and a running
            // local server, so the method quietly does nothing until both exist.
            if (_tokenService == null || _server == null || !_server.IsRunning)
                return;
            // The timestamp is set at the start of every run that gets past these guards, so even
            // a run that later fails blocks further unforced runs for 30 seconds.
            if (!force && (DateTime.UtcNow - _lastSessionSyncAt).TotalSeconds < 30d)
                return;
            // The flag moves from 0 to 1 only if it was 0, so a second caller returns at once
            // instead of waiting. The finally block puts it back to 0 on every exit, including the
            // early returns inside the try.
            if (Interlocked.CompareExchange(ref _sessionSyncRunning, 1, 0) != 0)
                return;

            try
            {
                var batch = new SessionSyncBatch();
                // The throttle time is recorded before any network call, so an unreachable policy
                // endpoint is not retried until the 30 seconds have passed.
                _lastSessionSyncAt = DateTime.UtcNow;
                batch.Api = new AgentSessionApiService(_tokenService, SiteUrl);
                // The policy decides the level and whether machine token usage is sent. A null
                // policy stops the run before any local data is read.
                batch.Policy = await batch.Api.GetPolicyAsync();
                if (batch.Policy == null)
                {
                    DebugLog("Session sync skipped: policy unavailable");
                    return;
                }

                using (var resp = await _http.GetAsync(_server.SessionsUrlForSync()))
                {
                    if (!resp.IsSuccessStatusCode)
                        return;
                    // AsArray throws if the body is valid JSON but not an array, and the outer
                    // catch logs that. A body that parses to null just ends the run.
                    var sessions = JsonNode.Parse(await resp.Content.ReadAsStringAsync())?.AsArray();
                    if (sessions == null)
                        return;

                    batch.Cursor = SessionSyncStore.Load();
                    batch.LastSyncedUpdated = SessionSyncStore.LoadUpdated();
                    // When the stored level differs from the policy level, both cursors are
                    // cleared and saved along with the new level. Every session is then treated as
                    // new and re-sent under the new level's rules.
                    if (SessionSyncStore.LoadLevel() != batch.Policy.Level)
                    {
                        batch.Cursor = new Dictionary<string, string>(StringComparer.Ordinal);
                        batch.LastSyncedUpdated = new Dictionary<string, long>(StringComparer.Ordinal);
                        SessionSyncStore.Save(batch.Cursor);
                        SessionSyncStore.SaveUpdated(batch.LastSyncedUpdated);
                        SessionSyncStore.SaveLevel(batch.Policy.Level);
                        DebugLog($"Agent data level -> {batch.Policy.Level}; sync cursors reset");
                    }

                    batch.TokenDaysJson = new JsonArray();
                    if (batch.Policy.MachineUsageUpload)
                    {
                        // Each day's value is expected to hold input and output counts. A null
                        // array or one with fewer than two entries is sent as zeros, not skipped.
                        foreach (var tokenDay in TokenUsageStore.GetDays())
                        {
                            long[] counts = tokenDay.Value;
                            batch.TokenDaysJson.Add(new JsonObject
                            {
                                ["date"] = tokenDay.Key,
                                ["input"] = counts != null && counts.Length >= 2 ? counts[0] : 0L,
                                ["output"] = counts != null && counts.Length >= 2 ? counts[1] : 0L,
                            });
                        }
                    }

                    var vault = new SecretVault(Path.Combine(ConfigService.DataHome, "secrets", "vault.json"));
                    // Known secret values are read from the vault once per run. Titles, message
                    // text and parts JSON all go through RedactKnown with this same list.
                    IReadOnlyList<KeyValuePair<string, string>> knownSecrets = SecretRedactionProvider.KnownValues(vault);

                    batch.Sessions = new JsonArray();
                    batch.Messages = new JsonArray();
                    batch.SessionDays = new JsonArray();
                    batch.OverlayIds = new List<string>();
                    // BatchCursor and BatchUpdated collect the new cursor values for this run.
                    // They are kept apart from the loaded cursor and lastSyncedUpdated, which this
                    // method only reads after the reset step.
                    batch.BatchCursor = new Dictionary<string, string>(StringComparer.Ordinal);
                    batch.BatchUpdated = new Dictionary<string, long>(StringComparer.Ordinal);
                    batch.SessionIds = new HashSet<string>(StringComparer.Ordinal);
                    batch.Chars = 0L;
                    batch.TokenSent = false;
                    int totalSessions = 0;
                    int totalMessages = 0;
                    int totalDays = 0;
                    batch.Count = 0;

                    foreach (var session in sessions)
                    {
                        string sid = session?["id"]?.GetValue<string>();
                        if (string.IsNullOrEmpty(sid))
                            continue;

                        // The session directory is recorded before the skip checks, so it is
                        // refreshed even for sessions that upload nothing.
                        SetSessionDir(sid, session?["directory"]?.GetValue<string>());
                        var overlayPending = ConciergeOverlayStore.GetUnsyncedForSession(sid);
                        long updatedMs = session?["time"]?["updated"]?.GetValue<long>() ?? 0L;
                        batch.LastSyncedUpdated.TryGetValue(sid, out long lastUpdatedMs);
                        // A session is skipped only when its updated time is known and is no later
                        // than the last synced one, and it has no pending overlay entries. A
                        // session with no updated time (0) is always fetched.
                        if (updatedMs > 0L && updatedMs <= lastUpdatedMs && overlayPending.Count == 0)
                            continue;

                        using (var mResp = await _http.GetAsync("/session/" + sid + "/message"))
                        {
                            if (!mResp.IsSuccessStatusCode)
                                continue;
                            var messageArray = JsonNode.Parse(await mResp.Content.ReadAsStringAsync())?.AsArray();
                            var messages = new List<JsonNode>();
                            if (messageArray != null)
                            {
                                foreach (var message in messageArray)
                                    messages.Add(message);
                            }
                            // A session with no messages is still uploaded if it has overlay
                            // entries, so those entries are not lost.
                            if (messages.Count == 0 && overlayPending.Count == 0)
                                continue;

                            batch.Cursor.TryGetValue(sid, out string lastMessageId);
                            int startIndex = 0;
                            if (!string.IsNullOrEmpty(lastMessageId))
                            {
                                // This finds the message just after the last one sent. If the
                                // stored id is no longer in the list, startIndex stays 0 and all
                                // messages are eligible again.
                                for (int i = 0; i < messages.Count; i++)
                                {
                                    if (string.Equals(messages[i]?["info"]?["id"]?.GetValue<string>(), lastMessageId, StringComparison.Ordinal))
                                    {
                                        startIndex = i + 1;
                                        break;
                                    }
                                }
                            }

                            long tokenTotal = 0L;
                            // The total covers all messages, not only new ones, so it is the
                            // session's full usage. For example, input/output of 100/40 and 50/10
                            // gives 200.
                            foreach (var message in messages)
                            {
                                var tokens = message?["info"]?["tokens"];
                                if (tokens != null)
                                {
                                    tokenTotal += tokens["input"]?.GetValue<long>() ?? 0L;
                                    tokenTotal += tokens["output"]?.GetValue<long>() ?? 0L;
                                }
                            }
                            // If the messages carry no token counts, the per-session input and
                            // output kept in TokenUsageStore are used instead.
                            if (tokenTotal <= 0L)
                            {
                                var (storedIn, storedOut) = TokenUsageStore.GetSession(sid);
                                tokenTotal = storedIn + storedOut;
                            }

                            var sessionObj = new JsonObject
                            {
                                ["sessionId"] = sid,
                                ["messageCount"] = messages.Count + overlayPending.Count,
                                ["tokenUsage"] = tokenTotal,
                                ["isTask"] = ConfigService.IsTaskSession(sid),
                                ["isConcierge"] = ConfigService.IsConciergeSession(sid),
                            };
                            // Level 0 sends only counts and flags. Level 1 adds the redacted
                            // title, and level 2 also adds the last folder name of the project
                            // directory.
                            if (batch.Policy.Level >= 1)
                                sessionObj["title"] = SecretRedactor.RedactKnown(session?["title"]?.GetValue<string>() ?? "", knownSecrets);
                            if (batch.Policy.Level >= 2)
                                sessionObj["projectDir"] = LastSegment(session?["directory"]?.GetValue<string>());

                            DateTime? created = ParseTs(session?["time"]?["created"]);
                            DateTime? updated = ParseTs(session?["time"]?["updated"]);
                            if (created.HasValue)
                                sessionObj["startedAt"] = created.Value.ToString("o");
                            if (updated.HasValue)
                                sessionObj["endedAt"] = updated.Value.ToString("o");

                            batch.AddSessionMeta(sessionObj, sid);
                            totalSessions++;

                            // Overlay entries are merged into the per-day buckets built from the
                            // messages. Each entry adds one to the count of its local calendar
                            // day, widens that day's first and last UTC times, and adds a
                            // zero-length segment.
                            var dayBuckets = SessionDayAggregator.Build(messages);
                            foreach (var overlay in overlayPending)
                            {
                                // The millisecond Unix time is turned into UTC for storage, but
                                // the bucket is chosen by local date. For example, an entry at
                                // 23:30 UTC falls on the next day in a UTC+2 time zone.
                                DateTime at = DateTimeOffset.FromUnixTimeMilliseconds(overlay.Ts).UtcDateTime;
                                DateTime day = at.ToLocalTime().Date;
                                var bucket = dayBuckets.FirstOrDefault(x => x.LocalDate == day);
                                if (bucket == null)
                                {
                                    bucket = new SessionDayAggregator.DayBucket { LocalDate = day, FirstUtc = at, LastUtc = at };
                                    dayBuckets.Add(bucket);
                                }
                                bucket.MessageCount++;
                                if (at < bucket.FirstUtc)
                                    bucket.FirstUtc = at;
                                if (at > bucket.LastUtc)
                                    bucket.LastUtc = at;
                                bucket.Segments.Add((at, at));
                            }
                            foreach (var dayJson in SessionDayAggregator.ToJson(sid, dayBuckets))
                            {
                                // A clone is added because a JsonNode can belong to only one
                                // parent.
                                batch.SessionDays.Add(dayJson?.DeepClone());
                                totalDays++;
                            }

                            if (batch.Policy.Level >= 2)
                            {
                                // Message rows are sent only at level 2 and above, starting at
                                // startIndex, so messages before it are not sent again. Messages
                                // without an id are skipped and add nothing to the size count.
                                for (int i = startIndex; i < messages.Count; i++)
                                {
                                    var message = messages[i];
                                    var info = message?["info"];
                                    string messageId = info?["id"]?.GetValue<string>();
                                    if (string.IsNullOrEmpty(messageId))
                                        continue;

                                    var parts = message?["parts"] as JsonArray;
                                    var content = new StringBuilder();
                                    string toolName = "";
                                    if (parts != null)
                                    {
                                        foreach (var part in parts)
                                        {
                                            string partType = part?["type"]?.GetValue<string>();
                                            // Content joins only the non-synthetic text parts.
                                            // toolName keeps the first tool part's name, so later
                                            // tools in the same message are not named.
                                            if (partType == "text" && !HistoryTurnBuilder.IsSynthetic(part))
                                                content.Append(part?["text"]?.GetValue<string>() ?? "");
                                            else if (partType == "tool" && string.IsNullOrEmpty(toolName))
                                                toolName = part?["tool"]?.GetValue<string>() ?? "";
                                        }
                                    }
                                    string partsJson = BuildCompactPartsJson(parts);
                                    var messageObj = new JsonObject
                                    {
                                        ["sessionId"] = sid,
                                        ["messageId"] = messageId,
                                        ["role"] = info?["role"]?.GetValue<string>() ?? "",
                                        ["content"] = SecretRedactor.RedactKnown(content.ToString(), knownSecrets),
                                        ["partsJson"] = SecretRedactor.RedactKnown(partsJson, knownSecrets),
                                        ["toolName"] = toolName,
                                    };
                                    DateTime? messageCreated = ParseTs(info?["time"]?["created"]);
                                    if (messageCreated.HasValue)
                                        messageObj["createdAt"] = messageCreated.Value.ToString("o");

                                    batch.Messages.Add(messageObj);
                                    totalMessages++;
                                    // Each row is counted as its content plus parts JSON plus 256
                                    // characters of overhead. For example, 1,000 characters of
                                    // content and 3,000 of parts JSON add 4,256.
                                    batch.Chars += content.Length + partsJson.Length + 256;
                                    if (batch.Chars >= 2000000L)
                                    {
                                        // After a mid-session flush, the current session object is
                                        // registered with the batch again before more of its
                                        // messages are added.
                                        await batch.FlushAsync(true);
                                        batch.AddSessionMeta(sessionObj, sid);
                                    }
                                }

                                foreach (var overlay in overlayPending)
                                {
                                    // An overlay message has no parts, so its redacted text is the
                                    // whole row, and a missing role is sent as assistant.
                                    string redacted = SecretRedactor.RedactKnown(overlay.Text ?? "", knownSecrets);
                                    batch.Messages.Add(new JsonObject
                                    {
                                        ["sessionId"] = sid,
                                        ["messageId"] = overlay.Id,
                                        ["role"] = string.IsNullOrEmpty(overlay.Role) ? "assistant" : overlay.Role,
                                        ["content"] = redacted,
                                        ["partsJson"] = "[]",
                                        ["toolName"] = "",
                                        ["createdAt"] = DateTimeOffset.FromUnixTimeMilliseconds(overlay.Ts).UtcDateTime.ToString("o"),
                                    });
                                    batch.OverlayIds.Add(overlay.Id);
                                    totalMessages++;
                                    batch.Chars += redacted.Length + 256;
                                    if (batch.Chars >= 2000000L)
                                    {
                                        await batch.FlushAsync(true);
                                        batch.AddSessionMeta(sessionObj, sid);
                                    }
                                }
                            }
                            else
                            {
                                // Below level 2, overlay text is not uploaded, but the ids are
                                // still gathered into batchOverlayIds like those of sent overlays.
                                batch.OverlayIds.AddRange(overlayPending.Select(o => o.Id));
                            }

                            if (messages.Count > 0)
                            {
                                // The cursor moves to the last message in the list even at levels
                                // below 2, where no message rows were sent.
                                string lastId = messages[messages.Count - 1]?["info"]?["id"]?.GetValue<string>();
                                if (!string.IsNullOrEmpty(lastId))
                                    batch.BatchCursor[sid] = lastId;
                            }
                            if (updatedMs > 0L)
                                batch.BatchUpdated[sid] = updatedMs;
                        }
                    }

                    // The final flush runs if any rows are pending or tokenSent is still false. So
                    // a run in which no session changed still flushes once.
                    if (batch.Messages.Count > 0 || batch.Sessions.Count > 0 || batch.SessionDays.Count > 0 || !batch.TokenSent)
                        await batch.FlushAsync(true);

                    DebugLog($"Session sync: level={batch.Policy.Level}, sessions={totalSessions}, newMessages={totalMessages}, days={totalDays}, batches={batch.Count}");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including failed HTTP reads or JSON that cannot be parsed, ends
                // the whole run with only a log line. Cursors gathered since the last flush are
                // not written here.
                DebugLog("Session sync failed: " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _sessionSyncRunning, 0);
            }
        }

        private static string LastSegment(string dir)
        {
            // Null, empty or whitespace-only paths give an empty string, so projectDir is never
            // null.
            if (string.IsNullOrWhiteSpace(dir)) return "";
            // Trailing separators are trimmed first, so "C:\work\proj\" gives "proj" and not an
            // empty segment. Both slash styles are handled, so mixed paths also work.
            var trimmed = dir.TrimEnd('\\', '/');
            var idx = Math.Max(trimmed.LastIndexOf('\\'), trimmed.LastIndexOf('/'));
            // With no separator the whole trimmed string is returned. For example, "proj" stays
            // "proj", and a path made only of slashes becomes an empty string.
            return idx < 0 || idx + 1 >= trimmed.Length ? trimmed : trimmed.Substring(idx + 1);
        }

        internal static string BuildCompactPartsJson(JsonArray parts)
        {
            // A message with no parts array gives an empty JSON array, so partsJson is always
            // valid JSON.
            if (parts == null) return "[]";
            var compact = new JsonArray();
            foreach (var item in parts)
            {
                // Only object parts with a non-empty type are kept, and any type not listed below
                // is dropped.
                if (!(item is JsonObject part)) continue;
                string type = part["type"]?.GetValue<string>();
                if (string.IsNullOrEmpty(type)) continue;
                switch (type)
                {
                    case "text":
                        var txt = part["text"]?.GetValue<string>();
                        if (txt != null)
                            compact.Add(new JsonObject { ["type"] = "text", ["text"] = txt });
                        break;
                    // Reasoning parts keep only their type, so the reasoning text never appears in
                    // partsJson.
                    case "reasoning":
                        compact.Add(new JsonObject { ["type"] = "reasoning" });
                        break;
                    case "tool":
                    case "subtask":
                        var t = new JsonObject { ["type"] = type, ["tool"] = part["tool"]?.GetValue<string>() ?? "" };
                        // A state with no usable fields gives null, and then the state key is left
                        // out.
                        var state = BuildCompactToolState(part["state"] as JsonObject);
                        if (state != null) t["state"] = state;
                        compact.Add(t);
                        break;
                }
            }
            return compact.ToJsonString();
        }

        private static JsonObject BuildCompactToolState(JsonObject state)
        {
            if (state == null) return null;
            var compact = new JsonObject();
            var title = state["title"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(title))
            {
                // Titles are cut to their first 200 characters.
                if (title.Length > 200) title = title.Substring(0, 200);
                compact["title"] = title;
            }
            var input = state["input"] as JsonObject;
            if (input != null)
            {
                var name = input["name"]?.GetValue<string>();
                // Only the input's name is kept, and only if it is at most 256 characters. All
                // other input fields are dropped.
                if (!string.IsNullOrEmpty(name) && name.Length <= 256)
                    compact["input"] = new JsonObject { ["name"] = name };
            }
            var status = state["status"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(status))
                compact["status"] = status;
            // Null is returned instead of an empty object so the caller can leave out the state
            // key.
            return compact.Count > 0 ? compact : null;
        }

        private async Task RunLegacyTaskBackfillAsync()
        {
            // The flag is set before the config checks. So once this method has been called, it
            // never runs again for this instance, even if backfill was skipped because it was done
            // or cooling down.
            if (_legacyBackfillStarted) return;
            _legacyBackfillStarted = true;

            if (ConfigService.TaskBackfillDone ||
                ConfigService.IsTaskBackfillCoolingDown)
                return;

            // The 2.5-second delay comes before the reconciliation starts. Any exception from the
            // delay or from ReconcileTaskSessionsAsync is swallowed, so callers never see a
            // failure.
            try { await Task.Delay(2500); } catch { }

            try { await ReconcileTaskSessionsAsync(true); } catch { }
        }
    }
}
