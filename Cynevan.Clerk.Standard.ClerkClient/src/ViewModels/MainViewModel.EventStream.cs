/*
 * Applies each server-sent event to the per-session SessionStreamState and then draws it on
 * whichever chat surface shows that session. ForwardToWebView first handles the connection events
 * whose names start with "!". A bookkeeping switch then runs for every session: it updates
 * snapshots, pending asks, the streaming flag and turn-end work such as queue drains, unread marks
 * and toasts. A render block follows and turns the same event into script calls on the main window
 * for the front session, or on its popout. Deltas whose part type is not yet known are buffered
 * until the part frame arrives. Permission cards pass through _permissionCards, which shows each
 * card once per session and resolves it once; JsStr quotes every string placed into those scripts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Cynevan.Clerk.Standard.ClerkClient;
using Microsoft.Web.WebView2.Core;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Views;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Adds a streamed delta to the session's live snapshot, keyed by part ID. An unseen ID gets a
    /// new LivePart appended to LiveOrder, so the snapshot keeps arrival order.
    /// </summary>
    private void UpdateDeltaSnapshot(SessionStreamState st, SseEventArgs e)
    {
        // Missing fields become "" so that the guard below drops the event.
        var partId = e.Data?["properties"]?["partID"]?.GetValue<string>() ?? "";
        var delta = e.Data?["properties"]?["delta"]?.GetValue<string>() ?? "";
        if (string.IsNullOrEmpty(delta) || string.IsNullOrEmpty(partId)) return;
        // Parts that belong to user messages are never added, so the echoed prompt does not show
        // up as assistant text.
        if (st.UserPartIds.Contains(partId)) return;
        // For example, an existing part holding "Hel" that receives the delta "lo" now holds
        // "Hello".
        if (st.LiveById.TryGetValue(partId, out var lp))
            lp.Text += delta;
        else
        {
            // A delta that arrives before any part frame is assumed to be text in the snapshot.
            var np = new LivePart { Id = partId, Type = "text", Text = delta };
            st.LiveById[partId] = np;
            st.LiveOrder.Add(np);
        }
    }

    /// <summary>Logs the time from prompt post to the first reasoning for this session once (debug log).</summary>
    private static void LogFirstReasoning(SessionStreamState st, string sid)
    {
        // Logs at most once per session, and only when a prompt post time was recorded; without
        // that time there is nothing to measure from.
        if (st.FirstReasoningLogged || !st.PromptPostedAtUtc.HasValue) return;
        st.FirstReasoningLogged = true;
        // For example, a prompt posted at 12:00:00.000 with the first reasoning at 12:00:01.250
        // logs 1250ms.
        var ms = (int)(DateTime.UtcNow - st.PromptPostedAtUtc.Value).TotalMilliseconds;
        DebugLog($"[Perf] first-reasoning {ms}ms sid={sid}");
    }

    /// <summary>
    /// Applies an SSE event to the session's stream state and renders it on the visible chat surface
    /// (main window for the front session, else its popped-out window).
    /// </summary>
    private void ForwardToWebView(SseEventArgs e, bool isActiveSource)
    {
        // Until the WebView is ready the event is dropped entirely, and no session state is
        // updated either.
        if (_window?.WebViewReady != true) return;
        // An event without a sessionID is treated as belonging to the front (main view) session
        // throughout.
        var sid = e.Data?["properties"]?["sessionID"]?.GetValue<string>() ?? "";

        // Connection events return before any session state is touched, so the render block never
        // sees them.
        switch (e.EventType)
        {
            case "!disconnect":
                // Only the active source changes the server-up indicator; connection events from
                // other sources leave it alone.
                if (isActiveSource) { _serverUp = false; PushConnState(); }
                return;
            case "!reconnect":
                if (isActiveSource) { _lastSseActivity = DateTime.UtcNow; _serverUp = true; PushConnState(); }
                // Every session's activity is bumped on reconnect, whether or not this is the
                // active source.
                ResetStreamingClocks(DateTime.UtcNow);
                return;
            case "!resync":
                // long pause: anything may have finished while we weren't looking. Reload the visible session's
                // persisted transcript (+ live last message) to catch any delta the server aged out of its buffer.
                if (isActiveSource) { _lastSseActivity = DateTime.UtcNow; _serverUp = true; PushConnState(); }
                ResetStreamingClocks(DateTime.UtcNow);
                RequestSessionsRefresh();
                // The transcript is reloaded only when no turn is in flight for the front session,
                // so the reload does not collide with live streaming.
                if (!IsProcessing && !string.IsNullOrEmpty(_sessionId) && !StreamsFor(_sessionId).Streaming)
                    LoadSessionMessagesAsync(_sessionId);
                return;
        }

        // a popped-out session counts as "active" even when it isn't the main view's session
        var popped = HasPopout(sid);
        // The activity time and tool-running tracking follow only sessions that are visible,
        // either in the main view or in a popout.
        if (string.IsNullOrEmpty(sid) || sid == _sessionId || popped) _lastSseActivity = DateTime.UtcNow;
        if (string.IsNullOrEmpty(sid) || sid == _sessionId || popped) TrackToolRunning(e);
        // This one state object is shared by the bookkeeping switch and the render block below.
        var st = StreamsFor(sid);
        var isFront = string.IsNullOrEmpty(sid) || sid == _sessionId;  // session whose prompt the main loop is awaiting
        var primary = isFront || popped;                   // a visible surface — render chrome, load photos, sounds
        // Only real session IDs get an event timestamp; events without a session leave every state
        // untouched here.
        if (!string.IsNullOrEmpty(sid)) st.LastEventUtc = DateTime.UtcNow;

        // The bookkeeping switch runs for every session, visible or not.
        switch (e.EventType)
        {
            case "message.updated":
            {
                var role = e.Data?["properties"]?["info"]?["role"]?.GetValue<string>() ?? "";
                if (role == "assistant")
                {
                    // A non-zero completed time marks a finished assistant message; its ID is
                    // recorded only when both values are present.
                    var done = e.Data?["properties"]?["info"]?["time"]?["completed"]?.GetValue<long>() ?? 0;
                    var id = e.Data?["properties"]?["info"]?["id"]?.GetValue<string>() ?? "";
                    if (done > 0 && !string.IsNullOrEmpty(id)) st.LastCompletedAssistantMsgId = id;
                }
                else if (role == "user")
                {
                    var msgMs = e.Data?["properties"]?["info"]?["time"]?["created"]?.GetValue<long>() ?? 0;
                    if (msgMs > 0) st.LastUserMsgMs = msgMs;
                    var msgId = e.Data?["properties"]?["info"]?["id"]?.GetValue<string>() ?? "";
                    if (!string.IsNullOrEmpty(msgId))
                    {
                        // Recording the ID and dropping its live parts keeps the user's own prompt
                        // out of the assistant snapshot.
                        st.UserMsgIds.Add(msgId);
                        DropUserLiveParts(st, msgId);
                    }
                    // Matches only a non-empty message ID, and only for a visible session.
                    if (primary && msgId is { Length: > 0 } mid2)
                    {
                        // Only the front session updates the main view's last user message; a
                        // popout just informs its own page.
                        if (isFront) _lastUserMessageId = mid2;
                        RunChatScript(sid, $"window.clerk && window.clerk.setLastUserMsgId && window.clerk.setLastUserMsgId({JsStr(mid2)})");
                    }
                }
                break;
            }
            case "message.part.updated":
                // A background session is flagged as running on its first part frame; visible
                // sessions are not switched on here.
                if (!primary && !st.Streaming)
                {
                    st.Streaming = true;
                    MarkSessionRunning(sid);
                    PushUiState();
                }
                UpdatePartSnapshot(st, e);
                break;
            case "message.part.delta":
                if (!primary && !st.Streaming)
                {
                    st.Streaming = true;
                    MarkSessionRunning(sid);
                    PushUiState();
                }
                UpdateDeltaSnapshot(st, e);  // snapshot buffer only — rendering happens below
                break;

            case "question.asked":
            case "question_v2.asked":
            case "permission.asked":
            case "permission_v2.asked":
            {
                // Both permission event versions map to "permission", and both question versions
                // map to "question".
                var kind = e.EventType.StartsWith("permission") ? "permission" : "question";
                var id = e.Data?["properties"]?["id"]?.GetValue<string>() ?? "";

                // Policy first (generalized 运行模式): deny · auto-allow · asks-me.
                if (kind == "permission")
                {
                    // A result of "allow" or "deny" is acted on directly. With null, the classic
                    // auto-approve and whitelist grants are checked. Any other value falls through
                    // to the pending-ask path.
                    var decision = DecideAskByPolicy(e.Data?["properties"]);
                    // This break leaves only the bookkeeping switch, so the ask is never queued or
                    // sounded, but the render block still sees the event.
                    if (decision == "allow") { if (!string.IsNullOrEmpty(id)) AutoReplyPermissionAsync(id, e.Data?["properties"], sid); break; }
                    if (decision == "deny") { if (!string.IsNullOrEmpty(id)) RejectByPolicyAsync(id, e.Data?["properties"], sid); break; }
                    // no policy decision: also honour the classic 自动批准编辑 + 白名单 grants
                    if (decision == null && (ConfigService.AutoAllowPermission || PermissionWhitelisted(e.Data?["properties"])))
                    { if (!string.IsNullOrEmpty(id)) AutoReplyPermissionAsync(id, e.Data?["properties"], sid); break; }
                }

                // Deduplicated by kind and ID, so a replayed ask adds no second entry; the sound
                // and the later steps still run.
                if (!st.PendingAsks.Any(a => a.Kind == kind && a.Id == id))
                    st.PendingAsks.Add(new PendingAsk { Kind = kind, Props = e.Data?["properties"] });
                RefreshSessionAskState(sid);
                SoundService.Play(kind == "permission" ? SoundKind.Permission : SoundKind.Question);
                ForwardAskToWeComAsync(sid, SessionDirOf(sid), e.Data?["properties"], e.EventType);
                break;
            }
            case "session.updated":
            case "session.created":
            case "session.deleted":
                RequestSessionsRefresh();
                break;

            case "session.idle":
            case "session.error":
                // Turn-end events without a session ID apply to the front session.
                var turnSid = string.IsNullOrEmpty(sid) ? _sessionId : sid;
                // While resume is suppressed, the session stays streaming and all turn-end
                // handling is skipped.
                if (IsResumeSuppressed(turnSid))
                {
                    st.Streaming = true;
                    break;
                }
                // For a terminal judged stale, the session stays streaming only if work is queued,
                // and a queue drain is scheduled instead of a teardown.
                if (ShouldSuppressInterruptTerminal(turnSid, e.EventType, e.Data))
                {
                    var queuedForResume = HasQueuedOrPending(turnSid!);
                    if (queuedForResume)
                    {
                        st.Streaming = true;
                        _queueHeldStreaming.Add(turnSid!);
                    }
                    if (isFront && (queuedForResume || st.Streaming)) IsProcessing = true;
                    ScheduleQueueDrain(turnSid!);
                    DebugLog($"[Queue] stale terminal suppressed sid={turnSid} type={e.EventType}");
                    break;
                }
                // Pending UI deltas go out before the turn's state is cleared; after Reset they
                // would be lost.
                FlushUiDelta(turnSid);   // last chunks out before the turn is torn down
                if (primary) ClearToolRunning();
                // Captured before Streaming is recomputed, so the unread check below can tell
                // whether a turn actually ended.
                var wasStreaming = st.Streaming;
                ResetAutoResumeAttempts(turnSid);
                ResolvePendingPermissionCards(turnSid, e.EventType == "session.idle" ? "会话已结束，授权已失效" : "会话已中断，授权已失效");
                // After an error the asks can never be answered, so they are cleared; after idle
                // they are reconciled instead.
                if (e.EventType == "session.error")
                    ClearPendingAsks(turnSid);                 // session is dead — nothing can answer these
                else
                    ReconcilePendingAsksAsync(turnSid);        // reconcile pending asks against opencode's own list once settled
                // Streaming stays true while queued or pending work remains. _queueHeldStreaming
                // records which sessions are held on by the queue rather than by a live turn.
                var hasPending = HasQueuedOrPending(turnSid!);
                st.Streaming = hasPending;
                if (hasPending) _queueHeldStreaming.Add(turnSid!);
                else _queueHeldStreaming.Remove(turnSid!);
                if (popped) PushUiState();
                // A background session whose running turn ended with nothing queued is marked
                // unread.
                if (wasStreaming && !hasPending && !primary)
                    MarkSessionUnread(turnSid!);
                if (!primary)
                {
                    // not on a visible surface: drop the snapshot but keep the streaming flag and pending asks
                    var wasStreamingBg = st.Streaming;
                    // A copy of the asks is taken before Reset and added back afterwards, together
                    // with the streaming flag. The snapshot is dropped, but the spinner and the
                    // unanswered asks survive.
                    var keptPerm = st.PendingAsks.ToList();
                    st.Reset();
                    st.Streaming = wasStreamingBg; st.PendingAsks.AddRange(keptPerm);
                }
                if (primary)
                {
                    if (e.EventType == "session.idle") SoundService.Play(SoundKind.Done);
                    else SoundService.Play(SoundKind.Error);
                }
                else if (e.EventType == "session.error")
                {
                    var errText = e.Data?["properties"]?["error"]?["data"]?["message"]?.GetValue<string>() ?? "";
                    // Aborts raise no toast; other background failures show one with a retry
                    // action of the form "retry:" plus the session ID.
                    if (!IsAbortError(e.Data))
                    {
                        var chatName = (Sessions.FirstOrDefault(s => s.Id == sid)?.Title ?? "会话").Trim();
                        // For example, a 20-character title is cut to its first 16 characters
                        // followed by "…". Error text longer than 60 characters is cut the same
                        // way.
                        if (chatName.Length > 16) chatName = chatName.Substring(0, 16) + "…";
                        var shown = string.IsNullOrEmpty(errText) ? "执行出错" : errText;
                        if (shown.Length > 60) shown = shown.Substring(0, 60) + "…";
                        NotifyToast($"后台会话「{chatName}」失败：{shown}", "error", "重试", "retry:" + sid);
                    }
                }
                // Refresh the session list to pick up any title generated by LLM
                _ = SyncAgentSessionsAsync();
                // Token counts are refreshed only for visible sessions.
                if (primary) _ = RefreshSessionTokensAsync(sid);
                RefreshLiveList();
                _ = ReconcileSseAsync();                       // activity moved → reset stream health

                ScheduleQueueDrain(turnSid!);
                // Task reports drain only when no queued or pending work still holds the session.
                if (!hasPending) _ = DrainTaskReportsAsync(turnSid!);
                break;
        }

        {
            // paint onto the visible view: main chat when this is the front session, else its popped-out window
            IChatSurface? s = isFront ? _window : PopoutFor(sid);
            // A non-front session without a popout has nowhere to draw, so rendering stops here;
            // its bookkeeping above has already run.
            if (s == null) return;
            switch (e.EventType)
            {
                case "message.updated":
                    // User and assistant message frames carry nothing to draw.
                    return;
                case "message.part.updated":
                    var ptype = e.Data?["properties"]?["part"]?["type"]?.GetValue<string>() ?? "";
                    var pid = e.Data?["properties"]?["part"]?["id"]?.GetValue<string>() ?? "";
                    var partText = e.Data?["properties"]?["part"]?["text"]?.GetValue<string>() ?? "";
                    // Parts of user messages and frames without an ID or type are skipped before
                    // their type is recorded.
                    if (!string.IsNullOrEmpty(pid) && st.UserPartIds.Contains(pid)) break;
                    if (string.IsNullOrEmpty(pid) || string.IsNullOrEmpty(ptype)) break;
                    // Recording the type here lets later deltas for this part be routed as
                    // reasoning or text.
                    st.PartTypes[pid] = ptype;

                    // Buffered text is flushed first so it appears before the reasoning. The
                    // reasoning card is added once; later frames only update its start and end
                    // times.
                    if (ptype == "reasoning")
                    {
                        LogFirstReasoning(st, sid ?? "");
                        FlushUiDelta();                 // text first — original order
                        var rStart = e.Data?["properties"]?["part"]?["time"]?["start"]?.GetValue<long>() ?? 0;
                        var rEnd = e.Data?["properties"]?["part"]?["time"]?["end"]?.GetValue<long>() ?? 0;
                        if (!st.ReasoningSet.Contains(pid))
                        {
                            st.ReasoningSet.Add(pid);
                            s.RunScriptAsync($"addReasoning({JsStr(partText)},{JsStr(pid)},{rStart},{rEnd})");
                        }
                        else if (rStart > 0 || rEnd > 0)
                        {
                            s.RunScriptAsync($"setPartTime({JsStr(pid)},{rStart},{rEnd})");
                        }
                        // Deltas that arrived before this part's type was known are now released
                        // in order.
                        FlushPendingDeltas(st);
                    }
                    else if (ptype == "tool" || ptype == "subtask")
                    {
                        var tName = e.Data?["properties"]?["part"]?["tool"]?.GetValue<string>() ?? ptype;
                        var callId = e.Data?["properties"]?["part"]?["callID"]?.GetValue<string>() ?? "";
                        var tTitle = e.Data?["properties"]?["part"]?["state"]?["title"]?.GetValue<string>() ?? tName;
                        var tOut = e.Data?["properties"]?["part"]?["state"]?["output"]?.GetValue<string>() ?? "";
                        var tStatus = e.Data?["properties"]?["part"]?["state"]?["status"]?.GetValue<string>() ?? "done";
                        var tStart = e.Data?["properties"]?["part"]?["state"]?["time"]?["start"]?.GetValue<long>() ?? 0;
                        var tEnd = e.Data?["properties"]?["part"]?["state"]?["time"]?["end"]?.GetValue<long>() ?? 0;
                        var inputText = "";
                        var inputNode = e.Data?["properties"]?["part"]?["state"]?["input"];
                        if (inputNode != null)
                        {
                            // Object inputs become one "key: json" line each; for example
                            // {"path":"a.txt"} gives the line path: "a.txt". Any other kind is
                            // shown via ToString.
                            if (inputNode.GetValueKind() == JsonValueKind.Object)
                            {
                                foreach (var kv in inputNode.AsObject())
                                    inputText += $"{kv.Key}: {kv.Value?.ToJsonString(ToolJsonOptions)}\n";
                            }
                            else inputText = inputNode.ToString();
                        }
                        // question / permission are transport tool parts (v2 with_question/with_permission);
                        // the dedicated wire card is authoritative — don't also render a tool card
                        if (string.IsNullOrEmpty(tName) || tName == "question" || tName == "permission") break;
                        FlushTextDeltas(st);            // keep reading order (text → tool I/O)
                        // With no live entry for this call ID, tp is null and sent is 0, so every
                        // frame resends the whole output.
                        st.LiveById.TryGetValue(callId, out var tp);
                        // prefer the live accumulated output, stream it capped
                        var fullOut = tp?.Output ?? tOut;
                        var prevOut = tp?.PrevOutput ?? "";
                        var sent = tp?.SentChars ?? 0;
                        // Output is capped at 64,000 characters, and a notice is appended once the
                        // cap is hit.
                        const int maxToolOut = HistoryTurnBuilder.MaxToolOutputChars;
                        var capped = fullOut.Length > maxToolOut;
                        var outDisp = capped ? fullOut.Substring(0, maxToolOut) + "\n…（输出过长，已省略剩余部分）" : fullOut;
                        // The full output is resent on the first frame, or when the new output is
                        // shorter or no longer starts with the previous output.
                        if (sent == 0 || fullOut.Length < prevOut.Length || !fullOut.StartsWith(prevOut, StringComparison.Ordinal))
                        {
                            // first chunk, or output replaced rather than appended — send the whole (capped) output
                            s.RunScriptAsync($"updateTool({JsStr(callId)},{JsStr(tName)},{JsStr(tTitle)},{JsStr(inputText.Trim())},{JsStr(outDisp)},{JsStr(tStatus)},{(capped ? "true" : "false")},{tStart},{tEnd})");
                            if (tp != null) tp.SentChars = outDisp.Length;
                        }
                        else
                        {
                            // Worked example: with prevOut at 63,990 characters, fullOut at 64,020
                            // and sent at 63,990, avail is min(30, 10) = 10. nowCapped is true,
                            // the notice is appended and SentChars becomes 64,000; later frames
                            // get avail 0.
                            var avail = Math.Min(fullOut.Length - prevOut.Length, Math.Max(0, maxToolOut - sent));
                            var outDelta = avail > 0 ? fullOut.Substring(prevOut.Length, avail) : "";
                            var nowCapped = sent + avail >= maxToolOut;
                            if (avail > 0 && nowCapped) outDelta += "\n…（输出过长，已省略剩余部分）";
                            // A delta call is still made without new output when there is a title
                            // or the status has left "running", so status changes reach the card.
                            if (outDelta.Length > 0 || !string.IsNullOrEmpty(tTitle) || tStatus != "running")
                                s.RunScriptAsync($"updateToolDelta({JsStr(callId)},{JsStr(tName)},{JsStr(tTitle)},{JsStr(inputText.Trim())},{JsStr(outDelta)},{JsStr(tStatus)},{(nowCapped ? "true" : "false")},{tStart},{tEnd})");
                            if (tp != null) tp.SentChars = sent + avail;
                        }
                    }
                    else if (!string.IsNullOrEmpty(partText))
                    {
                        FlushPendingDeltas(st);         // replayed text may start the reply — text before deltas
                    }
                    break;
                case "message.part.delta":
                    var parrId = e.Data?["properties"]?["partID"]?.GetValue<string>() ?? "";
                    var delta = e.Data?["properties"]?["delta"]?.GetValue<string>() ?? "";
                    if (!string.IsNullOrEmpty(parrId) && st.UserPartIds.Contains(parrId)) break;
                    if (string.IsNullOrEmpty(delta) || string.IsNullOrEmpty(parrId)) break;
                    // A delta is routed by its recorded part type; an unknown type is buffered
                    // rather than guessed.
                    if (st.PartTypes.TryGetValue(parrId, out var partT))
                    {
                        if (partT == "reasoning")
                        {
                            LogFirstReasoning(st, sid ?? "");
                            // Marking the part as reasoning here covers a delta that arrives
                            // before its part frame.
                            st.ReasoningSet.Add(parrId);          // a delta can beat the part frame (verified)
                            QueueUiDelta(sid, "reasoning", parrId, delta);
                        }
                        else
                            QueueUiDelta(sid, "text", parrId, delta);
                    }
                    else
                        st.PendingDeltas.Add((parrId, delta));   // type not known yet — buffer until the part frame lands
                    break;
                case "permission.asked" or "permission_v2.asked":
                {
                    // show the permission card unless it is auto-allowed or whitelisted
                    var p = e.Data?["properties"];
                    var permId = p?["id"]?.GetValue<string>() ?? "";
                    var permission = p?["permission"]?.GetValue<string>() ?? "unknown";
                    var paths = "";
                    // Each pattern is placed on its own line of the card's path text.
                    if (p?["patterns"] is JsonArray pats && pats.Count > 0)
                        paths = string.Join("\n", pats.Select(pat => pat?.GetValue<string>() ?? ""));
                    // The card is skipped for auto-approved or whitelisted permissions and for
                    // asks without an ID.
                    if (!string.IsNullOrEmpty(permId) && !ConfigService.AutoAllowPermission && !PermissionWhitelisted(p))
                    {
                        FlushTextDeltas(st);
                        ShowPermissionCard(permId, permission, paths, false, sid);
                    }
                    break;
                }
                case "question.asked" or "question_v2.asked":
                {
                    var qId = e.Data?["properties"]?["id"]?.GetValue<string>() ?? "";
                    var questions = new List<(string header, List<string> options, bool multi)>();
                    if (e.Data?["properties"]?["questions"] is JsonArray qArr)
                    {
                        foreach (var qNode in qArr)
                        {
                            var header = qNode?["question"]?.GetValue<string>() ?? "";
                            var opts = new List<string>();
                            // Options without a label are skipped; a missing "multiple" field
                            // means single choice.
                            if (qNode?["options"] is JsonArray oArr)
                                foreach (var oNode in oArr) { var l = oNode?["label"]?.GetValue<string>(); if (l != null) opts.Add(l); }
                            questions.Add((header, opts, qNode?["multiple"]?.GetValue<bool>() ?? false));
                        }
                    }
                    // No card is shown unless there is at least one question and an ID.
                    if (questions.Count > 0 && !string.IsNullOrEmpty(qId))
                    {
                        FlushTextDeltas(st);
                        ShowQuestionCard(qId, questions, sid);
                    }
                    break;
                }
                case "session.next.text.delta":
                    var txtDelta = e.Data?["properties"]?["delta"]?.GetValue<string>() ?? "";
                    if (string.IsNullOrEmpty(txtDelta)) break;
                    // These text deltas are appended directly rather than going through the UI
                    // delta queue.
                    s.RunScriptAsync($"appendDelta({JsStr(txtDelta)})");
                    break;
                case "session.idle":
                {
                    _llmAutoRetryCount = 0;   // a turn that runs to completion = recovered, re-arm auto-recover
                    FlushTextDeltas(st);
                    // Reset clears the turn's snapshot; the streaming flag is then set again only
                    // if a queued turn will follow.
                    st.Reset();
                    // A new queued turn promoted on `idle` must keep 思考中 ON — `idle` is the queue handoff signal.
                    if (HasQueuedOrPending(isFront ? _sessionId : sid)) { st.Streaming = true; _queueHeldStreaming.Add(isFront ? _sessionId : sid); }
                    s.RunScriptAsync("flushDelta()");
                    // The end time is passed in Unix milliseconds so the page can close the
                    // assistant message with it.
                    var idleEndMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    s.RunScriptAsync($"finishAssistant({idleEndMs})");
                    if (isFront) IsProcessing = st.Streaming;
                    if (!_isProcessing)
                    {
                        // The server restarts for a changed LLM key only when nothing is
                        // processing and no worker session is active.
                        if (_worker?.HasActiveSession != true && _llmConfigFingerprint != _llmAppliedFingerprint)
                            RestartServerForLlmKeyAsync();
                    }
                    // The flag is cleared before the restart starts, so one pending change
                    // triggers only one restart.
                    if (_securityPolicyPendingRestart && !_isProcessing && _worker?.HasActiveSession != true)
                    { _securityPolicyPendingRestart = false; RestartServerForSecurityPolicyAsync(); }
                    break;
                }
                case "session.error":
                {
                    FlushTextDeltas(st);
                    var errObj = e.Data?["properties"]?["error"];
                    // Without an error object, a fixed fallback text is shown instead of JSON.
                    var errInfo = errObj?.ToJsonString() ?? "未知错误";
                    var errName = errObj?["name"]?.GetValue<string>() ?? "";
                    var errMsg = errObj?["data"]?["message"]?.GetValue<string>() ?? "";
                    // A user abort (ESC / 停止) arrives as an error event, but it's a cancellation, not a failure — never show a red "出错" card for it.
                    var isAbort = errName.Equals("MessageAbortedError", StringComparison.OrdinalIgnoreCase)
                                  || errMsg.Equals("Aborted", StringComparison.OrdinalIgnoreCase);
                    // A 401 status or an "Invalid token" message from a non-abort error starts key
                    // recovery instead of showing an error card.
                    if (!isAbort && (errObj?["data"]?["statusCode"]?.GetValue<int>() == 401
                        || errMsg.AsSpan().Contains("Invalid token".AsSpan(), StringComparison.OrdinalIgnoreCase)))
                    {
                        // The session hit an expired LLM key: recover and resume.
                        RecoverFromExpiredLlmKeyAsync();
                    }
                    else if (!isAbort)
                        s.RunScriptAsync($"addMsg('error',{JsStr(errInfo.ToString())})");
                    st.Reset();
                    if (HasQueuedOrPending(isFront ? _sessionId : sid)) { st.Streaming = true; _queueHeldStreaming.Add(isFront ? _sessionId : sid); }  // keep spinner on if a queued turn will pick up (see session.idle case)
                    s.RunScriptAsync("flushDelta()");  // flush any remaining buffered text to the display
                    s.RunScriptAsync("finishAssistant()");
                    if (isFront) IsProcessing = st.Streaming;
                    break;
                }
                case "session.next.step.failed":
                {
                    var stepErr = e.Data?["properties"]?["error"]?.GetValue<string>() ?? "";
                    // An empty step error adds nothing; otherwise it is appended to the streamed
                    // text as a bracketed note.
                    if (!string.IsNullOrEmpty(stepErr))
                        s.RunScriptAsync($"appendDelta({JsStr("\\n[步骤失败：" + stepErr.Replace("\\", "\\\\").Replace("'", "\\'") + "]")})");
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Wraps text in single quotes for a script argument. Backslashes are escaped first so the
    /// later escapes are not doubled; for example, it's becomes 'it\'s' and a newline becomes \n.
    /// </summary>
    private static string JsStr(string s) => "'" + s.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", "\\n").Replace("\r", "\\r") + "'";



    private void ShowPermissionCard(string permId, string permType, string paths, bool replay = false, string? sessionId = null)
    {
        // An empty session ID means the front session.
        var sid = string.IsNullOrEmpty(sessionId) ? _sessionId : sessionId;
        var surfaces = RenderSurfacesFor(sid);
        // With no surface or no ID, nothing is drawn and the card is not marked as shown.
        if (surfaces.Count == 0 || string.IsNullOrEmpty(permId)) return;
        // A replay marks the card as shown unconditionally; a live ask draws only if TryShow
        // accepts it, which keeps the same card from being drawn twice.
        if (replay) _permissionCards.MarkShown(permId, sid);
        else if (!_permissionCards.TryShow(permId, sid)) return;
        var script = $"window.clerk && window.clerk.showPermission && window.clerk.showPermission({JsStr(permId)},{JsStr(permType)},{JsStr(paths)})";
        foreach (var surface in surfaces)
            surface.RunScriptAsync(script);
    }

    private void ResolvePermissionCard(string permId, string state, string doneText, string? sessionId = null)
    {
        var sid = string.IsNullOrEmpty(sessionId) ? _sessionId : sessionId;
        // Resolve returns false for cards it does not hold, so each card is resolved and redrawn
        // only once.
        if (!_permissionCards.Resolve(permId)) return;
        var script = $"window.clerk && window.clerk.resolveAskCard && window.clerk.resolveAskCard({JsStr(permId)},{JsStr(state)},null,{JsStr(doneText)})";
        foreach (var surface in RenderSurfacesFor(sid))
            surface.RunScriptAsync(script);
    }

    private void ResolvePendingPermissionCards(string? sessionId, string doneText)
    {
        var sid = string.IsNullOrEmpty(sessionId) ? _sessionId : sessionId;
        // All of the session's unresolved cards are taken up front. They are taken even when no
        // surface remains to redraw them.
        var ids = _permissionCards.TakeSession(sid!);
        if (ids.Count == 0) return;
        var surfaces = RenderSurfacesFor(sid);
        if (surfaces.Count == 0) return;
        foreach (var permId in ids)
        {
            // Every taken card is drawn as rejected on each surface, with the caller's text.
            var script = $"window.clerk && window.clerk.resolveAskCard && window.clerk.resolveAskCard({JsStr(permId)},'reject',null,{JsStr(doneText)})";
            foreach (var surface in surfaces)
                surface.RunScriptAsync(script);
        }
    }

    /// <summary>?directory= query fragment for the active workspace, or "".</summary>
    private string DirQuery() => string.IsNullOrEmpty(_workspacePath) ? "" : "?directory=" + Uri.EscapeDataString(_workspacePath);

    /// <summary>Same as <see cref="DirQuery"/> but for a specific (possibly popped-out) session's own directory, falling back to the active workspace.</summary>
    private string DirQueryFor(string sessionId)
    {
        var d = SessionDirOf(sessionId);
        // For example, a session directory of "C:\work a" gives "?directory=C%3A%5Cwork%20a"; if
        // neither the session directory nor the workspace path is set, the result is "".
        if (string.IsNullOrEmpty(d)) d = _workspacePath;
        return string.IsNullOrEmpty(d) ? "" : "?directory=" + Uri.EscapeDataString(d);
    }
}
