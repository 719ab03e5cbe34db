/*
 * Relays one local agent session's server-sent events to a remote peer and carries out the peer's
 * operations on that host. OnRemoteHostSse filters events to the linked session, buffers them
 * while holding, drops user-owned message parts, and caches text deltas that arrive before their
 * part, flushing them by timer or at turn end. Every outbound event goes through RelayEventAsync,
 * which numbers it from the host's sequence counter and queues it to a channel drained by
 * PumpRelayAsync, or sends it directly when there is no channel. The per-host sets and tables are
 * shared by the event, timer and op threads and are only touched under host.Gate, while peer
 * operations run one at a time under host.OpGate. It also turns remote attachments into prompt
 * parts, lists, downloads and uploads workspace files, and picks a recent session to reopen.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using static Cynevan.Clerk.Standard.ClerkClient.ClerkServices;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Services.Remote;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Runs once per event, in a fixed order: record the user-message time for any session,
        /// filter to the linked session, divert to the hold buffer, then dispatch by event type.
        /// </summary>
        private void OnRemoteHostSse(RemoteHost host, SseEventArgs e)
        {
            // Record the user message time before session filtering, also for sessions that are not linked.
            if (e.EventType == "message.updated")
            {
                var meta = e.Data?["properties"]?["info"];
                if (string.Equals(meta?["role"]?.GetValue<string>(), "user", StringComparison.Ordinal))
                {
                    var sid = e.SessionId;
                    if (string.IsNullOrEmpty(sid)) sid = meta?["sessionID"]?.GetValue<string>() ?? "";
                    var created = ReadUnixMs(meta?["time"]?["created"]);
                    // Only a non-empty session id with a positive creation time is stored, so a
                    // missing or zero time leaves any earlier entry in place.
                    if (!string.IsNullOrEmpty(sid) && created > 0L)
                    {
                        lock (host.Gate)
                            host.LastUserAt[sid] = created;
                    }
                }
            }

            // Session create, update and delete events pass the filter for every session so the
            // peer's list stays current, and events with no session id also pass.
            bool isSessionMeta = e.EventType is "session.created" or "session.updated" or "session.deleted";
            if (!isSessionMeta
                && !string.IsNullOrEmpty(e.SessionId)
                && !string.Equals(e.SessionId, host.LocalSessionId, StringComparison.Ordinal))
            {
                return;
            }

            // 转发暂停时缓存事件
            if (host.Holding && e.EventType != "!disconnect")
            {
                // Held entries keep the event type and raw data, and the disconnect marker is
                // never held.
                lock (host.Gate) host.HoldBuffer.Add((e.EventType, e.Data));
                return;
            }

            switch (e.EventType)
            {
                // The disconnect marker stops here and is never relayed.
                case "!disconnect":
                    return;
                case "message.updated":
                {
                    var msgInfo = e.Data?["properties"]?["info"];
                    string role = msgInfo?["role"]?.GetValue<string>() ?? "";
                    string mid = msgInfo?["id"]?.GetValue<string>() ?? "";
                    if (role == "user" && !string.IsNullOrEmpty(mid))
                    {
                        lock (host.Gate) host.UserMsgIds.Add(mid);   // 记下用户消息的 messageID
                    }
                    // The message itself is relayed even for user messages. Its id was recorded
                    // just before, so the part events that follow for this message are recognised
                    // as user-owned and dropped.
                    _ = RelayEventAsync(host, "message.updated", e.Data?["properties"]);
                    break;
                }
                case "message.part.updated":
                {
                    var part = e.Data?["properties"]?["part"];
                    string partId = part?["id"]?.GetValue<string>() ?? "";
                    string pmid = part?["messageID"]?.GetValue<string>() ?? "";
                    string ptype = part?["type"]?.GetValue<string>() ?? "";
                    // 判定「用户消息的 part 不转发」：messageID 已知为用户消息，或结构性检测命中
                    bool isUserPart;
                    string? merged = null;
                    // The user check, the id bookkeeping and taking the cached deltas all happen
                    // in one lock. A delta handled on another thread is either cached before the
                    // take or sees the part as known afterwards.
                    lock (host.Gate)
                    {
                        isUserPart = (!string.IsNullOrEmpty(pmid) && host.UserMsgIds.Contains(pmid))
                                     || HistoryTurnBuilder.IsUserOwnedPart(part, host.UserMsgIds);
                        if (isUserPart)
                        {
                            if (!string.IsNullOrEmpty(partId))
                            {
                                host.UserPartIds.Add(partId);
                                host.PendingByPart.Remove(partId);   // 用户 part 的缓存增量丢弃
                            }
                        }
                        else if (!string.IsNullOrEmpty(partId))
                        {
                            // Once the part is in KnownPartIds, later deltas for it are relayed
                            // straight away instead of cached.
                            host.KnownPartIds.Add(partId);
                            host.Slimmer.SetType(partId, ptype);
                            if (host.PendingByPart.TryGetValue(partId, out var p))
                            {
                                host.PendingByPart.Remove(partId);
                                merged = p;
                            }
                        }
                    }
                    if (isUserPart) break;
                    // Marks that assistant output arrived this round, which the stale terminal
                    // check under session.idle reads.
                    host.RoundSawAssistantContent = true;
                    // Cached text is replayed only for text parts or parts without a type. For
                    // example, cached deltas "Hel" and "lo" go out as one delta "Hello", ahead of
                    // the part update.
                    if (!string.IsNullOrEmpty(merged) && (ptype.Length == 0 || ptype == "text"))
                    {
                        // 先补发缓存的增量，再转发 part
                        _ = RelayEventAsync(host, "message.part.delta", new { partID = partId, delta = merged });
                    }
                    // Slim gets the current UTC time in milliseconds, and a null result means this
                    // update is not relayed.
                    var trimmed = host.Slimmer.Slim(part, DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond);
                    if (trimmed != null) _ = RelayEventAsync(host, "message.part.updated", trimmed);
                    break;
                }
                case "message.part.delta":
                {
                    var props = e.Data?["properties"];
                    string pid = props?["partID"]?.GetValue<string>() ?? "";
                    string delta = props?["delta"]?.GetValue<string>() ?? "";
                    // A delta with no part id or no text is ignored.
                    if (string.IsNullOrEmpty(pid) || string.IsNullOrEmpty(delta)) break;
                    string? cachedType = null;
                    bool known;
                    lock (host.Gate)
                    {
                        // This break leaves the switch, and the lock is released on the way out.
                        if (host.UserPartIds.Contains(pid)) break;          // 用户消息文本流全程不转发
                        known = host.KnownPartIds.Contains(pid);
                        cachedType = host.Slimmer.GetType(pid);
                        // A known or typed part drops any stale cached text and is handled
                        // directly. Otherwise the delta is appended to the cache, so "a" then "b"
                        // is stored as "ab".
                        if (known || cachedType != null)
                            host.PendingByPart.Remove(pid);
                        else
                            host.PendingByPart[pid] = (host.PendingByPart.TryGetValue(pid, out var p) ? p : "") + delta; // 攒着等 part 首帧
                    }
                    host.RoundSawAssistantContent = true;
                    // Deltas for parts of a non-text type are never relayed.
                    if (cachedType != null && cachedType != "text") break;
                    // For a part not yet seen, the timer makes sure the cached text still goes out
                    // about 800 ms later, even if the part's first frame never arrives.
                    if (known) _ = RelayEventAsync(host, "message.part.delta", new { partID = pid, delta });
                    else EnsureHostFlushTimer(host);
                    break;
                }
                case "permission.asked":
                case "permission_v2.asked":
                    // The permission may be answered locally by policy and never reach the peer.
                    _ = ForwardHostPermissionAsync(host, e.Data?["properties"]);
                    break;
                case "session.updated":
                case "session.created":
                case "session.deleted":
                    _ = RelayEventAsync(host, e.EventType, e.Data?["properties"]);
                    // title 变更监听：重推会话列表让朋友端实时反映新标题
                    ScheduleSessionsPush(host);
                    break;
                case "question.asked":
                case "question_v2.asked":
                    // Both question variants reach the peer under the single type
                    // "question.asked".
                    _ = RelayEventAsync(host, "question.asked", e.Data?["properties"]);
                    break;
                case "session.idle":
                case "session.error":
                {
                    // Cached text is flushed first so that it reaches the peer before the terminal
                    // event.
                    FlushHostPending(host);
                    // abort 之后迟到的终态事件不转发
                    long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    // Drops the terminal event only when all of these hold: an abort time is set,
                    // the round started at or after it, no assistant content was seen, and less
                    // than 20 s have passed. For example, an abort at 1000, a round start at 1200
                    // and an idle event at 5000 with no content is dropped, while the same event
                    // at 25000 is relayed.
                    if (host.AbortAtMs > 0 && host.RoundStartedMs >= host.AbortAtMs
                        && !host.RoundSawAssistantContent && now - host.AbortAtMs < 20_000)
                    {
                        DebugLog($"[remote] stale terminal suppressed sid={host.Sid} type={e.EventType}");
                        break;
                    }
                    _ = RelayEventAsync(host, e.EventType, e.Data?["properties"]);
                    // After a turn ends, the session list is sent again so the peer sees updated
                    // state.
                    _ = SendHostSessionsAsync(host);
                    break;
                }
                default:
                    // Any other event type is relayed unchanged with its properties.
                    _ = RelayEventAsync(host, e.EventType, e.Data?["properties"]);
                    break;
            }
        }

        /// <summary>
        /// Keeps at most one one-shot 800 ms timer per host. A second call while one is pending
        /// returns at once, so the deltas arriving in that window share a single flush.
        /// </summary>
        private void EnsureHostFlushTimer(RemoteHost host)
        {
            System.Timers.Timer t;
            lock (host.Gate)
            {
                if (host.FlushTimer != null) return;              // 已有定时器则不重复创建
                t = new System.Timers.Timer(800) { AutoReset = false };
                t.Elapsed += (_, _) =>
                {
                    List<KeyValuePair<string, string>> drained;
                    lock (host.Gate)
                    {
                        drained = host.PendingByPart.ToList();
                        host.PendingByPart.Clear();             // 整表清空
                        // The field is cleared only if it still refers to this timer, so a timer
                        // that FlushHostPending already replaced is not wiped out.
                        if (ReferenceEquals(host.FlushTimer, t))
                            host.FlushTimer = null;
                    }
                    try { t.Dispose(); } catch { }
                    // Sending happens outside the lock. Entries whose type is still unknown are
                    // sent as text, and only entries typed as something other than text are
                    // dropped.
                    foreach (var p in drained)
                    {
                        var pt = host.Slimmer.GetType(p.Key);
                        if (pt != null && pt != "text") continue; // 非 text 类型的缓存文本丢弃
                        _ = RelayEventAsync(host, "message.part.delta",
                            new { partID = p.Key, delta = p.Value });
                    }
                };
                host.FlushTimer = t;
                t.Start();
            }
        }

        /// <summary>
        /// Applies host policy first. An "allow" result, or no result with global auto-allow on,
        /// replies "always". A "deny" result replies "reject". Any other outcome, a failed allow
        /// reply or an exception sends the request on to the peer.
        /// </summary>
        private async Task ForwardHostPermissionAsync(RemoteHost host, JsonNode? props)
        {
            string permId = props?["id"]?.GetValue<string>() ?? "";
            if (string.IsNullOrEmpty(permId)) return;
            // host 端自己的权限只认 host 策略 + host 全局开关
            var dirQuery = "?directory=" + Uri.EscapeDataString(host.Workspace);
            try
            {
                var decision = DecideAskByPolicy(props);
                if (decision == "allow" || (decision == null && ConfigService.AutoAllowPermission))
                {
                    using var resp = await _http.PostAsJsonAsync("/permission/" + permId + "/reply" + dirQuery, new { reply = "always" });
                    // Only a successful reply is reported to the peer as resolved. A failed one
                    // falls through and the peer is asked instead.
                    if (resp.IsSuccessStatusCode)
                    {
                        await RelayEventAsync(host, "permission.resolved", new { permissionID = permId, reply = "always", autoApproved = true });
                        return;
                    }
                }
                if (decision == "deny")
                {
                    await _http.PostAsJsonAsync("/permission/" + permId + "/reply" + dirQuery, new { reply = "reject" });
                    await RelayEventAsync(host, "permission.resolved", new { permissionID = permId, reply = "reject", autoApproved = true });
                    return;
                }
            }
            catch (Exception ex) { DebugLog("[remote] host permission failed: " + ex.Message); }
            // 未被任何策略消化 → 转发到朋友端
            await RelayEventAsync(host, "permission.asked", props);
        }

        /// <summary>
        /// Stamps each event with the next host sequence number when it is enqueued, so the peer
        /// can order events, and replaces a null payload with an empty object. With no relay,
        /// nothing is sent and the counter does not advance.
        /// </summary>
        private async Task RelayEventAsync(RemoteHost host, string type, object payload)
        {
            if (_remoteRelay == null) return;
            RelayItem item;
            lock (host.Gate)
            {
                item = new RelayItem
                {
                    Seq = ++host.Seq,
                    Type = type,
                    Payload = payload ?? new { }
                };
            }
            var relayQueue = host.RelayQueue;
            if (relayQueue == null)
            {
                await SendRelayItemAsync(host, item);
                return;
            }
            try
            {
                // If writing to the channel throws, for example because the writer was completed,
                // the item is sent directly so it is not lost.
                await relayQueue.Writer.WriteAsync(item);
            }
            catch
            {
                await SendRelayItemAsync(host, item);
            }
        }

        /// <summary>
        /// Sends one item at a time, awaiting each, so the channel's order is the send order. It
        /// drains every ready item before waiting again and stops when WaitToReadAsync returns
        /// false, that is, when the writer is complete and the channel is empty.
        /// </summary>
        private async Task PumpRelayAsync(RemoteHost host, ChannelReader<RelayItem> reader)
        {
            try
            {
                while (true)
                {
                    while (reader.TryRead(out var item))
                        await SendRelayItemAsync(host, item);
                    if (!await reader.WaitToReadAsync())
                        break;
                }
            }
            catch (Exception ex)
            {
                DebugLog("[remote] relay pump stopped: " + ex.Message);
            }
        }

        /// <summary>
        /// Send errors are logged and swallowed, so one failed event never stops the pump.
        /// </summary>
        private async Task SendRelayItemAsync(RemoteHost host, RelayItem item)
        {
            if (_remoteRelay == null) return;
            try
            {
                await _remoteRelay.SendEventAsync(host.Sid, item.Seq, item.Type, item.Payload ?? new { });
            }
            catch (Exception ex)
            {
                DebugLog("[remote] relay event failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Does the same drain as the timer, but at turn end, and also disposes any pending timer
        /// so it cannot fire later against an empty table.
        /// </summary>
        private void FlushHostPending(RemoteHost host)
        {
            List<KeyValuePair<string, string>> drained;
            lock (host.Gate)
            {
                drained = host.PendingByPart.ToList();
                host.PendingByPart.Clear();                     // 整表清空
                try { host.FlushTimer?.Dispose(); } catch { }   // 回合结束时一并关掉孤儿定时器
                host.FlushTimer = null;
            }
            foreach (var p in drained)
            {
                var pt = host.Slimmer.GetType(p.Key);
                if (pt != null && pt != "text") continue;     // 非 text 类型的缓存文本丢弃
                _ = RelayEventAsync(host, "message.part.delta", new { partID = p.Key, delta = p.Value });
            }
        }

        private void OnRemoteOp(string sid, long seq, string op, JsonElement payload)
        {
            // Ops whose session id is not a GUID or belongs to no registered host are ignored, and
            // valid ones run without the caller waiting.
            if (!Guid.TryParse(sid, out var id) || !_remoteHosts.TryGetValue(id, out var host)) return;
            _ = HandleHostOpSerializedAsync(host, op, payload);
        }

        /// <summary>
        /// OpGate lets only one op run per host at a time, so uploads and other state changes for
        /// that host never interleave. Exceptions are logged and the gate is always released.
        /// </summary>
        private async Task HandleHostOpSerializedAsync(RemoteHost host, string op, JsonElement payload)
        {
            await host.OpGate.WaitAsync();
            try
            {
                await HandleHostOpAsync(host, op, payload);
            }
            catch (Exception ex)
            {
                DebugLog("[remote] host op " + op + " failed: " + ex.Message);
            }
            finally
            {
                host.OpGate.Release();
            }
        }

        /// <summary>
        /// Clears all per-session tracking for a fresh session. Holding ends, and held events are
        /// discarded rather than replayed.
        /// </summary>
        private static void ResetHostSessionCache(RemoteHost host)
        {
            lock (host.Gate)
            {
                host.UserMsgIds.Clear();
                host.UserPartIds.Clear();
                host.KnownPartIds.Clear();
                host.PendingByPart.Clear();
                host.Slimmer.Reset();
                host.Holding = false;
                host.HoldBuffer.Clear();
            }
        }

        private object[] BuildRemotePromptParts(RemoteHost host, JsonArray? parts, string text, out string? notice)
        {
            notice = null;
            var result = new List<object>();
            bool hasText = false;
            int skippedImages = 0;
            string firstSaved = "";
            string modelLabel = string.IsNullOrWhiteSpace(host.ModelName) ? "未命名模型" : host.ModelName;
            if (parts != null)
            {
                foreach (var part in parts)
                {
                    string type = part?["type"]?.GetValue<string>() ?? "";
                    if (type == "text")
                    {
                        string partText = part?["text"]?.GetValue<string>() ?? "";
                        if (partText.Length != 0)
                        {
                            result.Add(new { type = "text", text = partText });
                            hasText = true;
                        }
                    }
                    else if (type == ImKindFile)
                    {
                        string mime = part?["mime"]?.GetValue<string>() ?? "";
                        string filename = part?["filename"]?.GetValue<string>() ?? "附件";
                        string url = part?["url"]?.GetValue<string>() ?? "";
                        if (!url.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) continue;
                        bool isImage = mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
                        // Each skipped image adds a text note, counts toward the notice, and the
                        // first saved path is kept for it.
                        if (isImage && !host.ModelSupportsImage)
                        {
                            string saved = SaveRemoteAttachment(filename, url);
                            skippedImages++;
                            if (string.IsNullOrEmpty(firstSaved)) firstSaved = saved;
                            result.Add(new
                            {
                                type = "text",
                                text = "[图片] 名称：" + filename
                                       + (string.IsNullOrEmpty(saved) ? "" : "\n本地路径：" + saved)
                                       + "\n（目标机当前模型「" + modelLabel + "」不支持直接看图，无法读取图片内容；如需识别图片请切换到带 👁 的视觉模型后重新发送。）"
                            });
                            hasText = true;
                        }
                        else if (isImage || mime.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
                        {
                            result.Add(new { type = ImKindFile, mime, url, filename });
                        }
                        else
                        {
                            string saved = SaveRemoteAttachment(filename, url);
                            if (!string.IsNullOrEmpty(saved))
                            {
                                result.Add(new
                                {
                                    type = "text",
                                    text = "[附件] 名称：" + filename + "\n本地路径：" + saved
                                           + "\n请自行判断上述文件的类型，并选择合适的工具读取并分析其内容，不要臆测。"
                                });
                            }
                        }
                    }
                }
            }
            // The plain text is used only when no part produced anything, so that it does not
            // duplicate text already carried in the parts.
            if (!hasText && result.Count == 0 && !string.IsNullOrWhiteSpace(text))
                result.Add(new { type = "text", text });
            // The notice is set only when at least one image was skipped, and it reports the count
            // and the first saved path.
            if (skippedImages > 0)
            {
                notice = "目标机当前模型「" + modelLabel + "」不支持看图，已跳过 " + skippedImages.ToString()
                         + " 张图片的直接识别"
                         + (string.IsNullOrEmpty(firstSaved) ? "" : "（图片已保存到目标机：" + firstSaved + "）")
                         + "。请在右上角模型下拉里切换到带 👁 的模型后重新发送。";
            }
            return result.ToArray();
        }

        /// <summary>
        /// Decodes the base64 after the first comma and returns an empty string on any failure or
        /// empty data. Path.GetFileName removes directory parts from the peer's name, and an
        /// 8-character random suffix avoids clashes, so "report.pdf" becomes something like
        /// "report-1a2b3c4d.pdf".
        /// </summary>
        private static string SaveRemoteAttachment(string name, string dataUrl)
        {
            try
            {
                int comma = dataUrl.IndexOf(',');
                if (comma < 0) return "";
                var bytes = Convert.FromBase64String(dataUrl.Substring(comma + 1));
                if (bytes.Length == 0) return "";
                var fileName = Path.GetFileName(string.IsNullOrWhiteSpace(name) ? "attachment" : name);
                if (string.IsNullOrWhiteSpace(fileName)) fileName = "attachment";
                var dir = Path.Combine(AppPaths.TempDir, "remote-attach");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir,
                    Path.GetFileNameWithoutExtension(fileName) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + Path.GetExtension(fileName));
                File.WriteAllBytes(path, bytes);
                return path;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// A missing or non-string property gives an empty string, never null.
        /// </summary>
        private static string ReadPayloadString(JsonElement payload, string name)
        {
            if (!payload.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) return "";
            return value.GetString() ?? "";
        }

        private static string RemoteFsKey(string root, string relPath)
        {
            return RemoteWorkspaceFs.Key(root, relPath, null);
        }

        /// <summary>
        /// The host workspace comes first, then the reported workspace paths. A failure while
        /// building the report is ignored, so the roots still include the host workspace.
        /// </summary>
        private IEnumerable<string> RemoteFileRoots(RemoteHost host)
        {
            var roots = new List<string>();
            if (!string.IsNullOrWhiteSpace(host.Workspace)) roots.Add(host.Workspace);
            try
            {
                roots.AddRange(BuildWorkspaceReport().Select(x => x.Path).Where(p => !string.IsNullOrWhiteSpace(p)));
            }
            catch { }
            return roots;
        }

        /// <summary>
        /// Lists one directory. Failures, including a missing directory, are reported as a ws_files
        /// event with an error field rather than thrown.
        /// </summary>
        private async Task RemoteFsListAsync(RemoteHost host, string root, string relPath)
        {
            try
            {
                var dir = RemoteWorkspaceFs.ResolvePath(RemoteWorkspaceFs.ResolveRoot(root, host.Workspace, RemoteFileRoots(host)), relPath);
                var items = new JsonArray();
                if (!Directory.Exists(dir))
                {
                    await RelayEventAsync(host, "ws_files", new { root, path = relPath, items, error = "目录不存在" });
                    return;
                }
                var entries = new List<(string Name, bool IsDir, long Size, DateTime Modified)>();
                foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
                {
                    // The 500 cap is applied while enumerating, before sorting, so which entries
                    // appear depends on enumeration order.
                    if (entries.Count >= 500) break;
                    try
                    {
                        bool isDir = Directory.Exists(entry);
                        var info = isDir ? null : new FileInfo(entry);
                        entries.Add((Path.GetFileName(entry), isDir, info?.Length ?? 0L,
                            isDir ? Directory.GetLastWriteTime(entry) : info!.LastWriteTime));
                    }
                    catch { }
                }
                // Directories come first, then names in case-insensitive order.
                foreach (var it in entries.OrderBy(x => x.IsDir ? 0 : 1).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                {
                    items.Add(new JsonObject
                    {
                        ["name"] = it.Name,
                        ["isDir"] = it.IsDir,
                        ["size"] = it.Size,
                        ["modified"] = it.Modified.ToString("o")
                    });
                }
                await RelayEventAsync(host, "ws_files", new { root, path = relPath, items });
            }
            catch (Exception ex)
            {
                await RelayEventAsync(host, "ws_files", new { root, path = relPath, items = new JsonArray(), error = ex.Message });
            }
        }

        private async Task RemoteFsDownloadAsync(RemoteHost host, string root, string relPath)
        {
            try
            {
                var rootDir = RemoteWorkspaceFs.ResolveRoot(root, host.Workspace, RemoteFileRoots(host));
                var full = RemoteWorkspaceFs.ResolvePath(rootDir, relPath);
                if (!File.Exists(full))
                {
                    await RelayEventAsync(host, "ws_file_error", new { root, path = relPath, error = "文件不存在" });
                    return;
                }
                var info = new FileInfo(full);
                // Files over 128 MB are refused before any begin event is sent.
                if (info.Length > 128L * 1024 * 1024)
                {
                    await RelayEventAsync(host, "ws_file_error", new { root, path = relPath, error = "文件超过 128MB，未下载" });
                    return;
                }
                const int chunkSize = 512 * 1024;
                // The count is rounded up and is at least 1, so an empty file still announces one
                // chunk. For example, 1,200,000 bytes gives 3 chunks of 524288, 524288 and 151424
                // bytes.
                int count = Math.Max(1, (int)((info.Length + chunkSize - 1L) / chunkSize));
                string name = Path.GetFileName(full);
                await RelayEventAsync(host, "ws_file_begin", new { root, path = relPath, name, size = info.Length, count });
                // The share flags let other processes keep writing or deleting the file while it
                // is read.
                using var fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var buf = new byte[chunkSize];
                int index = 0;
                int read;
                // Each chunk is base64-encoded with a zero-based index. All events go through
                // RelayEventAsync, so the chunks follow begin and precede end in sequence order.
                while ((read = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    string b64 = Convert.ToBase64String(buf, 0, read);
                    await RelayEventAsync(host, "ws_file_chunk", new { root, path = relPath, name, index, b64 });
                    index++;
                }
                await RelayEventAsync(host, "ws_file_end", new { root, path = relPath, name });
            }
            catch (Exception ex)
            {
                await RelayEventAsync(host, "ws_file_error", new { root, path = relPath, error = ex.Message });
            }
        }

        /// <summary>
        /// Joins the uploaded parts in list order, counting a null chunk as zero bytes and skipping
        /// it. It returns an empty string on success and an error message otherwise, and
        /// File.WriteAllBytes replaces any existing file of that name.
        /// </summary>
        private async Task<string> SaveRemoteUploadAsync(RemoteHost host, string root, string relPath, string name, RemoteUploadState st)
        {
            try
            {
                var fileName = Path.GetFileName(name ?? "");
                if (string.IsNullOrWhiteSpace(fileName)) return "文件名无效";
                var dir = RemoteWorkspaceFs.ResolvePath(RemoteWorkspaceFs.ResolveRoot(root, host.Workspace, RemoteFileRoots(host)), relPath);
                Directory.CreateDirectory(dir);
                int total = 0;
                foreach (var chunk in st.Parts)
                    total += chunk != null ? chunk.Length : 0;
                // The size check applies only when the declared size is positive. A zero size
                // accepts whatever total arrived.
                if (st.Size > 0L && total != st.Size) return "文件分片不完整，请重试";
                var bytes = new byte[total];
                int offset = 0;
                foreach (var chunk in st.Parts)
                {
                    if (chunk == null) continue;
                    Buffer.BlockCopy(chunk, 0, bytes, offset, chunk.Length);
                    offset += chunk.Length;
                }
                var dest = Path.Combine(dir, fileName);
                await Task.Run(() => File.WriteAllBytes(dest, bytes));
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Returns the id of the most recently updated top-level session under the workspace. It
        /// skips the excluded id, sessions never updated, untitled or default-titled sessions, and
        /// task or concierge sessions. Any error gives null.
        /// </summary>
        private async Task<string?> FindRemoteSessionToOpenAsync(string workspace, string? exclude)
        {
            try
            {
                using var resp = await _http.GetAsync(_server.SessionsUrl(workspace, 200));
                if (!resp.IsSuccessStatusCode) return null;
                if (JsonNode.Parse(await resp.Content.ReadAsStringAsync()) is not JsonArray list) return null;
                // Separators are normalised and trailing slashes trimmed before a case-insensitive
                // prefix match, so sessions in subdirectories also qualify.
                string ws = workspace.Replace('\\', '/').TrimEnd('/');
                string? best = null;
                long bestUpdated = -1L;
                foreach (var s in list)
                {
                    string id = s?["id"]?.GetValue<string>() ?? "";
                    if (string.IsNullOrEmpty(id) || string.Equals(id, exclude, StringComparison.Ordinal)) continue;
                    string dir = (s?["directory"]?.GetValue<string>() ?? "").Replace('\\', '/').TrimEnd('/');
                    if (!dir.StartsWith(ws, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.IsNullOrEmpty(s?["parentID"]?.GetValue<string>() ?? "")) continue;
                    long created = ReadUnixMs(s?["time"]?["created"]);
                    long updated = ReadUnixMs(s?["time"]?["updated"]);
                    // Equal creation and update times mean the session was never updated after it
                    // was created.
                    if (created > 0L && created == updated) continue;   // 从未更新过的会话跳过
                    string title = s?["title"]?.GetValue<string>() ?? "";
                    if (string.IsNullOrWhiteSpace(title)
                        || title.StartsWith("New session", StringComparison.OrdinalIgnoreCase)
                        || ConfigService.IsTaskSession(id)
                        || ConfigService.IsConciergeSession(id))
                        continue;
                    // Uses a strict greater-than, so on equal update times the session listed
                    // first is kept.
                    if (updated > bestUpdated)
                    {
                        bestUpdated = updated;
                        best = id;
                    }
                }
                return best;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Does nothing without a worker. Otherwise it runs one registration with the argument
        /// false and logs any failure instead of throwing.
        /// </summary>
        public async Task PushWorkerHeartbeatSoonAsync()
        {
            try
            {
                if (_worker != null)
                    await _worker.RegisterOnceAsync(false);
            }
            catch (Exception ex)
            {
                DebugLog("[remote] push heartbeat failed: " + ex.Message);
            }
        }
    }
}
