/*
 * Carries out operations that a remote host sends for its workspace, by calling the local server's
 * HTTP endpoints and the server service and then reporting back through relay events and ready,
 * history and session messages. The operation name selects one branch. Each branch reads its own
 * fields from the JSON payload, and a missing field falls back to an empty string, zero or a
 * default. The branches share state on the host object: the current local session id, the hold
 * flag and timestamps for a prompt round, the hold buffer guarded by host.Gate, and the Uploads
 * map, which is filled by the begin, chunk and end upload steps in that order. Any exception that
 * reaches the top is logged and not reported back.
 */
#pragma warning disable CS0169
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Cynevan.Clerk.Standard.ClerkClient;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Services.Remote;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Returns after the chosen branch finishes; an op name that matches no case does nothing,
        /// and a payload field read as the wrong JSON kind throws into the outer catch.
        /// </summary>
        private async Task HandleHostOpAsync(RemoteHost host, string op, JsonElement payload) {
            // The escaped workspace query is appended only to the permission and question
            // endpoints; the session, message and model routes below are addressed by session id
            // alone.
            string q = $"?directory={Uri.EscapeDataString(host.Workspace)}";
            try {
                switch (op) {
                    case "prompt": {
                        // A missing or null text becomes an empty string, while a missing agent
                        // stays null and is replaced by "build" when the prompt is sent.
                        string text = payload.TryGetProperty("text", out var textEl) ? textEl.GetString() ?? "" : "";
                        string agent = payload.TryGetProperty("agent", out var agentEl) ? agentEl.GetString() : null;
                        JsonArray? partsArr = null;
                        if (payload.TryGetProperty("parts", out var partsEl) && partsEl.ValueKind == JsonValueKind.Array) {
                            // The parts array is parsed again from its raw JSON so it can be
                            // passed as a JsonArray node; a parts value that is not an array
                            // leaves partsArr null.
                            partsArr = JsonNode.Parse(partsEl.GetRawText()) as JsonArray;
                        }
                        var parts = BuildRemotePromptParts(host, partsArr, text, out var notice);
                        // The notice is relayed without being awaited, so the prompt goes ahead
                        // while the warning is still being sent.
                        if (!string.IsNullOrEmpty(notice)) _ = RelayEventAsync(host, "host_notice", new { text = notice, level = "warn" });
                        // When no parts come back, nothing is sent and the hold flag, timestamps
                        // and buffer keep their previous values.
                        if (parts.Length == 0) break;
                        // A new round starts here: the hold is set, the send time doubles as the
                        // round start, the assistant-content flag is reset, and the buffer is
                        // cleared under host.Gate, the lock this file uses for it.
                        host.Holding = true;
                        host.PromptSentAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        host.RoundStartedMs = host.PromptSentAtMs;
                        host.RoundSawAssistantContent = false;
                        lock (host.Gate) host.HoldBuffer.Clear();
                        try {
                            // A blank agent is sent as "build", and blank provider or model ids
                            // are sent as null rather than as empty strings.
                            await _server.SendPromptAsync(host.LocalSessionId, parts, string.IsNullOrWhiteSpace(agent) ? "build" : agent!,
                                string.IsNullOrWhiteSpace(host.ModelProviderId) ? null : host.ModelProviderId,
                                string.IsNullOrWhiteSpace(host.ModelId) ? null : host.ModelId);
                            await MarkUserMessagesAsync(host);
                        } finally {
                            // The finally block releases the hold even if sending or marking
                            // throws; that exception then reaches the outer catch and is only
                            // logged.
                            ReleaseHold(host);
                        }
                        break;
                    }
                    case "abort":
                        // The abort time is stored before the POST, and the response status is not
                        // checked.
                        host.AbortAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        await _http.PostAsync($"/session/{Uri.EscapeDataString(host.LocalSessionId)}/abort", null);
                        break;
                    case "perm_reply": {
                        string id = payload.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
                        // The reply defaults to "once" when the field is missing or null.
                        string reply = payload.TryGetProperty("reply", out var replyEl) ? replyEl.GetString() ?? "once" : "once";
                        if (string.IsNullOrEmpty(id)) break;
                        await _http.PostAsJsonAsync($"/permission/{Uri.EscapeDataString(id)}/reply{q}", new { reply });
                        break;
                    }
                    case "question_reply": {
                        string id = payload.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
                        string ans = payload.TryGetProperty("answers", out var answersEl) ? answersEl.GetString() ?? "" : "";
                        if (string.IsNullOrEmpty(id)) break;
                        // Blank answers reject the question. Otherwise the answers string is
                        // parsed as JSON and posted as a JSON value, so for example "[[\"a\"]]" is
                        // sent as {"answers":[["a"]]} and not as a string.
                        if (string.IsNullOrWhiteSpace(ans)) await _http.PostAsync($"/question/{Uri.EscapeDataString(id)}/reject{q}", null);
                        else await _http.PostAsJsonAsync($"/question/{Uri.EscapeDataString(id)}/reply{q}", new { answers = JsonNode.Parse(ans) });
                        break;
                    }
                    case "sync":
                        // A sync sends the ready message first and then the history.
                        await SendHostReadyAsync(host);
                        await SendHostHistoryAsync(host);
                        break;
                    case "set_model": {
                        var modelId = payload.TryGetProperty("modelId", out var modelIdEl) ? modelIdEl.GetString() ?? "" : "";
                        // The model must match an entry in Models exactly by ordinal comparison;
                        // for an unknown id the branch exits before the ready message, so the
                        // remote gets no reply.
                        ModelInfo? match = Models.FirstOrDefault(m => string.Equals(m.Id, modelId, StringComparison.Ordinal));
                        if (match == null) break;
                        try {
                            using var resp = await _http.PostAsJsonAsync($"/api/session/{Uri.EscapeDataString(host.LocalSessionId)}/model",
                                new { model = new { id = match.Id, providerID = match.ProviderId } });
                            // The host's model fields change only when the server accepts the
                            // request, but the ready message below is sent in every case, so the
                            // remote sees whichever model is still current.
                            if (resp.IsSuccessStatusCode) {
                                host.ModelId = match.Id;
                                host.ModelProviderId = match.ProviderId;
                                host.ModelName = match.DisplayName;
                                host.ModelSupportsImage = match.SupportsImage;
                            }
                        }
                        catch (Exception ex) {
                            // This inner catch keeps a failed request from skipping the ready
                            // message.
                            DebugLog($"[remote] set model failed: {ex.Message}");
                        }
                        await SendHostReadyAsync(host);
                        break;
                    }
                    case "new_session": {
                        // If no session id comes back, the host keeps its current session and
                        // nothing is sent.
                        string? id = await _server.CreateSessionAsync(host.Workspace);
                        if (string.IsNullOrEmpty(id)) break;
                        // The switch order is: set the id, clear cached session data, store it as
                        // the workspace's last session, announce it to RemoteApi, then send ready
                        // and history. The attach and delete branches repeat this order.
                        host.LocalSessionId = id!;
                        ResetHostSessionCache(host);
                        ConfigService.SetLastSessionForWorkspace(host.Workspace, id);
                        await RemoteApi.ReadyAsync(host.Sid, id, host.Workspace);
                        await SendHostReadyAsync(host);
                        await SendHostHistoryAsync(host);
                        break;
                    }
                    case "attach": {
                        string sid = payload.TryGetProperty("sessionId", out var sessionIdEl) ? sessionIdEl.GetString() ?? "" : "";
                        if (string.IsNullOrWhiteSpace(sid)) break;
                        // The GET checks that the session exists; a non-success status is reported
                        // to the remote as a history_error carrying the numeric status code.
                        using var resp = await _http.GetAsync($"/session/{Uri.EscapeDataString(sid)}");
                        if (!resp.IsSuccessStatusCode) {
                            await RelayEventAsync(host, "history_error", new { message = $"会话不存在或已删除（HTTP {(int)resp.StatusCode}）" });
                            break;
                        }
                        // A session from another workspace is refused with only a log line, and
                        // nothing is sent to the remote.
                        if (!await HostSessionBelongsToWorkspaceAsync(host, sid)) {
                            DebugLog($"[remote] attach ignored (not host workspace): {sid}");
                            break;
                        }
                        host.LocalSessionId = sid;
                        ResetHostSessionCache(host);
                        ConfigService.SetLastSessionForWorkspace(host.Workspace, sid);
                        await RemoteApi.ReadyAsync(host.Sid, sid, host.Workspace);
                        await SendHostReadyAsync(host);
                        await SendHostHistoryAsync(host);
                        break;
                    }
                    case "resend": {
                        string messageId = payload.TryGetProperty("messageId", out var messageIdEl) ? messageIdEl.GetString() ?? "" : "";
                        string text = payload.TryGetProperty("text", out var textEl) ? textEl.GetString() ?? "" : "";
                        if (string.IsNullOrEmpty(messageId)) break;
                        // DeleteMessagesFromAsync is called with the given message id, the cache
                        // is reset, and history is sent before the text is checked, so a resend
                        // with blank text only truncates.
                        await DeleteMessagesFromAsync(host.LocalSessionId, messageId);
                        ResetHostSessionCache(host);
                        await SendHostHistoryAsync(host);
                        if (string.IsNullOrWhiteSpace(text)) break;
                        // The remote is told the resend has started before the hold begins. Unlike
                        // the prompt branch, the agent is always "build" and the text is sent as a
                        // single text part.
                        await RelayEventAsync(host, "resend_start", new { text });
                        host.Holding = true;
                        host.PromptSentAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        host.RoundStartedMs = host.PromptSentAtMs;
                        host.RoundSawAssistantContent = false;
                        lock (host.Gate) host.HoldBuffer.Clear();
                        try {
                            await _server.SendPromptAsync(host.LocalSessionId, new object[] { new { type = "text", text } },
                                "build",
                                string.IsNullOrWhiteSpace(host.ModelProviderId) ? null : host.ModelProviderId,
                                string.IsNullOrWhiteSpace(host.ModelId) ? null : host.ModelId);
                            await MarkUserMessagesAsync(host);
                        } finally {
                            ReleaseHold(host);
                        }
                        break;
                    }
                    case "set_pin": {
                        string sid = payload.TryGetProperty("sessionId", out var sessionIdEl) ? sessionIdEl.GetString() ?? "" : "";
                        // Pinned is true only for a JSON true literal; false, a missing field or
                        // the string "true" all unpin.
                        bool pinned = payload.TryGetProperty("pinned", out var pinnedEl) && pinnedEl.ValueKind == JsonValueKind.True;
                        if (string.IsNullOrWhiteSpace(sid)) break;
                        if (!await HostSessionBelongsToWorkspaceAsync(host, sid)) {
                            DebugLog($"[remote] set pin ignored (not host workspace): {sid}");
                            break;
                        }
                        SetSessionPinned(sid, pinned);
                        break;
                    }
                    case "delete_message": {
                        var ids = new List<string>();
                        if (payload.TryGetProperty("ids", out var idsEl) && idsEl.ValueKind == JsonValueKind.Array) {
                            foreach (var item in idsEl.EnumerateArray()) {
                                string? one = item.GetString();
                                // Null or empty ids are skipped.
                                if (!string.IsNullOrEmpty(one)) ids.Add(one!);
                            }
                        }
                        foreach (var one in ids) {
                            // Each deletion has its own try, so one failure is logged and the
                            // remaining ids are still deleted before the history is re-sent.
                            try {
                                await _http.DeleteAsync($"/session/{Uri.EscapeDataString(host.LocalSessionId)}/message/{Uri.EscapeDataString(one)}");
                            }
                            catch (Exception ex) {
                                DebugLog($"[remote] delete message failed: {ex.Message}");
                            }
                        }
                        await SendHostHistoryAsync(host);
                        break;
                    }
                    case "delete_session": {
                        string sid = payload.TryGetProperty("sessionId", out var sessionIdEl) ? sessionIdEl.GetString() ?? "" : "";
                        if (string.IsNullOrWhiteSpace(sid)) break;
                        await DeleteRemoteSessionTreeAsync(host.Workspace, sid);
                        // Only deleting the current session forces a switch; deleting any other
                        // session only refreshes the session list.
                        if (string.Equals(sid, host.LocalSessionId, StringComparison.Ordinal)) {
                            string? next = await FindRemoteSessionToOpenAsync(host.Workspace, sid);
                            // If no other session is found and creation also fails, LocalSessionId
                            // becomes empty. Persisting and announcing are skipped, but ready and
                            // history are still sent.
                            if (string.IsNullOrEmpty(next)) next = await _server.CreateSessionAsync(host.Workspace);
                            host.LocalSessionId = next ?? "";
                            ResetHostSessionCache(host);
                            if (!string.IsNullOrEmpty(host.LocalSessionId)) {
                                ConfigService.SetLastSessionForWorkspace(host.Workspace, host.LocalSessionId);
                                await RemoteApi.ReadyAsync(host.Sid, host.LocalSessionId, host.Workspace);
                            }
                            await SendHostReadyAsync(host);
                            await SendHostHistoryAsync(host);
                        }
                        else {
                            await SendHostSessionsAsync(host);
                        }
                        break;
                    }
                    case "ws_list":
                        await RemoteFsListAsync(host, ReadPayloadString(payload, "root"), ReadPayloadString(payload, "path"));
                        break;
                    case "ws_download":
                        await RemoteFsDownloadAsync(host, ReadPayloadString(payload, "root"), ReadPayloadString(payload, "path"));
                        break;
                    case "ws_upload_begin": {
                        string root = ReadPayloadString(payload, "root");
                        string path = ReadPayloadString(payload, "path");
                        string name = ReadPayloadString(payload, "name");
                        // Size defaults to 0 and is stored as given, while a missing or
                        // non-positive count abandons the upload.
                        long size = payload.TryGetProperty("size", out var sizeEl) ? sizeEl.GetInt64() : 0;
                        int count = payload.TryGetProperty("count", out var countEl) ? countEl.GetInt32() : 0;
                        if (string.IsNullOrWhiteSpace(name) || count <= 0) break;
                        try {
                            // ResolveRoot is called here only to check the root; an exception is
                            // reported as a failed ws_uploaded event with its message.
                            RemoteWorkspaceFs.ResolveRoot(root, host.Workspace, RemoteFileRoots(host));
                        }
                        catch (Exception ex) {
                            await RelayEventAsync(host, "ws_uploaded", new { root, path, name, ok = false, error = ex.Message });
                            break;
                        }
                        // Uploads are keyed by root, path and name, so beginning the same file
                        // again replaces the earlier state and discards any chunks already
                        // received.
                        host.Uploads[RemoteWorkspaceFs.Key(root, path, name)] = new RemoteUploadState {
                            Name = name,
                            Size = size,
                            Count = count,
                            Parts = new byte[count][]
                        };
                        break;
                    }
                    case "ws_upload_chunk": {
                        string root = ReadPayloadString(payload, "root");
                        string path = ReadPayloadString(payload, "path");
                        string name = ReadPayloadString(payload, "name");
                        int index = payload.TryGetProperty("index", out var indexEl) ? indexEl.GetInt32() : -1;
                        string b64 = payload.TryGetProperty("b64", out var b64El) ? b64El.GetString() ?? "" : "";
                        // A chunk is silently ignored if its index is negative, its data is empty,
                        // the upload is unknown, or the index is out of range (a count of 3
                        // accepts indices 0 to 2). Invalid base64 is dropped by the catch below.
                        if (index < 0 || string.IsNullOrEmpty(b64)) break;
                        if (!host.Uploads.TryGetValue(RemoteWorkspaceFs.Key(root, path, name), out var upload)) break;
                        if (index >= upload.Parts.Length) break;
                        try {
                            // A chunk sent again for the same index overwrites the earlier bytes.
                            upload.Parts[index] = Convert.FromBase64String(b64);
                        }
                        catch {
                            break;
                        }
                        break;
                    }
                    case "ws_upload_end": {
                        string root = ReadPayloadString(payload, "root");
                        string path = ReadPayloadString(payload, "path");
                        string name = ReadPayloadString(payload, "name");
                        string key = RemoteWorkspaceFs.Key(root, path, name);
                        if (!host.Uploads.TryGetValue(key, out var upload)) break;
                        // The entry is removed before saving, so a repeated end for the same key
                        // finds nothing and is ignored.
                        host.Uploads.Remove(key);
                        string? err = await SaveRemoteUploadAsync(host, root, path, name, upload);
                        // ok is true only when SaveRemoteUploadAsync returns a null or empty error
                        // string, and that error text is passed back unchanged.
                        await RelayEventAsync(host, "ws_uploaded", new {
                            root,
                            path,
                            name,
                            ok = string.IsNullOrEmpty(err),
                            error = err
                        });
                        break;
                    }
                }
            }
            catch (Exception ex) {
                // A failure is only logged with the op name; the remote gets no event for it.
                DebugLog($"[remote] host op {op} failed: {ex.Message}");
            }
        }
    }
}
