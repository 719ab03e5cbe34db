/*
 * Routes remote-desktop controller messages to the embedded panel and handles session sharing
 * between colleagues. OnRdControllerMessage decodes each incoming message by type and forwards it
 * through PostRdAsync as a small JSON object keyed by "t", while updating shared fields for stats,
 * monitors, lock state and the unlock handshake. OnRdControllerClosed clears that state and either
 * reports "closed" or starts ReconnectAfterLoginAsync, which retries RemoteDesktopOpenAsync until
 * a link is back. The sharing half builds a summary or Markdown transcript and sends it with
 * SessionShareApi; accepting a share creates a new session in a chosen folder and sends the share
 * to the model as the first user message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Services.RemoteDesktop;
using Cynevan.Clerk.Standard.ClerkClient.Views;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        private void OnRdControllerMessage(RdMessage msg)
        {
            // Every branch runs inside one try, so a payload that fails to decode is only logged
            // and never reaches the connection's message loop.
            try
            {
                if (msg.Type == RdMsgType.Frame)
                {
                    // A full frame replaces the whole canvas, so tiles is sent as null and the
                    // panel draws only the full image.
                    var frame = RdFull.Decode(msg.Payload);
                    // The stats come from the last Stats message: FpsX10 of 245 is shown as 24.5
                    // fps. rtt is always sent as 0.
                    PostRdAsync(new { t = "rd-frame", full = new { w = frame.Width, h = frame.Height, mon = frame.MonitorIndex, b64 = Convert.ToBase64String(frame.Jpeg) }, tiles = (JsonArray)null, stats = new { fps = _rdStatsFpsX10 / 10.0, kbps = (int)_rdStatsKbps, rtt = 0 } });
                }
                else if (msg.Type == RdMsgType.Monitors)
                {
                    var mons = RdMonitors.Decode(msg.Payload);
                    // The parsed list is kept in _rdMonitors so that later "rd-state" posts,
                    // including reconnect and hello posts, can resend it without a new Monitors
                    // message.
                    _rdMonitors = SafeParseArray(mons.Json);
                    PostRdAsync(new { t = "rd-state", state = "ready", reason = "", monitors = _rdMonitors, viewOnly = _rdViewOnly });
                }
                else if (msg.Type == RdMsgType.Stats)
                {
                    var stats = RdStats.Decode(msg.Payload);
                    // Stats are only stored here and are not posted; they ride along on the next
                    // frame message.
                    _rdStatsFpsX10 = stats.FpsX10;
                    _rdStatsKbps = stats.Kbps;
                }
                else if (msg.Type == RdMsgType.FrameTiles)
                {
                    // 增量帧：把变化 tile 逐块推给面板，面板按矩形贴到本地画布。
                    var tiles = RdTiles.Decode(msg.Payload);
                    // Each tile keeps its own rectangle and JPEG, so one message can carry several
                    // small patches at different positions.
                    var arr = new JsonArray();
                    foreach (var t in tiles.Tiles)
                        arr.Add(new JsonObject {
                            ["x"] = (int)t.X, ["y"] = (int)t.Y, ["w"] = (int)t.W, ["h"] = (int)t.H,
                            ["b64"] = Convert.ToBase64String(t.Jpeg)
                        });
                    PostRdAsync(new { t = "rd-frame", full = (JsonObject)null, tiles = arr, stats = new { fps = _rdStatsFpsX10 / 10.0, kbps = (int)_rdStatsKbps, rtt = 0 } });
                }
                else if (msg.Type == RdMsgType.FrameKeep)
                {
                    // A keep message sends no image at all, only fresh stats, so the panel leaves
                    // its canvas as it is.
                    PostRdAsync(new { t = "rd-frame", full = (JsonObject)null, tiles = (JsonArray)null, stats = new { fps = _rdStatsFpsX10 / 10.0, kbps = (int)_rdStatsKbps, rtt = 0 } });
                }
                else if (msg.Type == RdMsgType.Control)
                {
                    var ctrl = RdCtrlMessage.Decode(msg.Payload);
                    // A pause command with no argument byte is ignored rather than treated as
                    // unpaused.
                    if (ctrl.Cmd == (byte)RdControlCmd.InputPause && ctrl.Args.Length >= 1)
                    {
                        // Any non-zero first byte means paused. For example, 0x01 posts
                        // paused=true and 0x00 posts paused=false.
                        var paused = ctrl.Args[0] != 0;
                        PostRdAsync(new { t = "rd-input-pause", paused });
                    }
                    else if (ctrl.Cmd == 7) // self-test
                    {
                        // An empty argument becomes "{}" so the script call below always gets an
                        // object.
                        var json = ctrl.Args.Length > 0 ? System.Text.Encoding.UTF8.GetString(ctrl.Args) : "{}";
                        // The text is parsed and written out again before it goes into the script,
                        // so only well-formed JSON, or "{}" if parsing fails, is inserted into the
                        // call.
                        RunUi($"window.clerk && window.clerk.rdInputSelfTest && window.clerk.rdInputSelfTest({ReserializeJson(json)})");
                    }
                    else if (ctrl.Cmd == 10) // desk
                    {
                        // The old lock flag is captured first, so the unlock check below can see a
                        // change from locked to unlocked.
                        var old = _rdDesktopLocked;
                        // A missing argument counts as 0. Then 1 sets locked, 2 sets secure, and
                        // any other value clears both.
                        var d = ctrl.Args.Length > 0 ? ctrl.Args[0] : (byte)0;
                        _rdDesktopLocked = d == 1;
                        _rdDesktopSecure = d == 2;
                        PostRdAsync(new { t = "rd-desktop-state", state = d, locked = _rdDesktopLocked, secure = _rdDesktopSecure });
                        // This fires only on a change from locked to unlocked. If a legacy unlock
                        // is still pending, that change counts as its success.
                        if (!_rdDesktopLocked && old)
                        {
                            bool legacyPending;
                            // Both flags are read under _rdUnlockSync so the decision uses one
                            // consistent snapshot of the unlock state.
                            lock (_rdUnlockSync) legacyPending = _rdUnlockInFlight && _rdUnlockLegacy;
                            if (legacyPending) CompleteUnlockAsync(true, true, "legacy-unlocked", "已解锁。", true);
                        }
                        // Unlock state is refreshed for any state other than secure, including a
                        // state that just became locked.
                        if (!_rdDesktopSecure) _ = RemoteDesktopUnlockStateAsync();
                        DebugLog($"[rd] desktop state={d} locked={_rdDesktopLocked} secure={_rdDesktopSecure}");
                    }
                    else if (ctrl.Cmd == (byte)RdControlCmd.UacInfo)
                    {
                        var json = ctrl.Args.Length > 0 ? System.Text.Encoding.UTF8.GetString(ctrl.Args) : "{}";
                        // A missing or unparsable object still yields a message; ReadBool supplies
                        // each of the three flags.
                        var info = SafeParseObject(json);
                        PostRdAsync(new { t = "rd-uac-info", password = ReadBool(info, "password"), yes = ReadBool(info, "yes"), no = ReadBool(info, "no") });
                        DebugLog($"[rd] uac info: {json}");
                    }
                    else if (ctrl.Cmd == (byte)RdControlCmd.UnlockAck)
                    {
                        // The ack is only recorded here; the unlock is finished only by the
                        // UnlockResult branch or by a desktop-state change.
                        lock (_rdUnlockSync) _rdUnlockAcked = true;
                        DebugLog("[rd] unlock ack");
                    }
                    else if (ctrl.Cmd == (byte)RdControlCmd.UnlockResult)
                    {
                        var json = ctrl.Args.Length > 0 ? System.Text.Encoding.UTF8.GetString(ctrl.Args) : "";
                        var result = RdUnlockResult.FromJson(json);
                        // A blank stage is filled in from Ok: "unlocked" on success, "failed"
                        // otherwise.
                        var stage = string.IsNullOrWhiteSpace(result.Stage) ? (result.Ok ? "unlocked" : "failed") : result.Stage;
                        var brief = string.IsNullOrWhiteSpace(result.Message) ? DescribeUnlockStage(stage) : result.Message;
                        // Success needs Ok and either a submitted password or an unlocked stage.
                        // For example, Ok=true, Submitted=false, stage "waiting" gives done=false.
                        var done = result.Ok && (result.Submitted || stage == "unlocked" || stage == "legacy-unlocked");
                        DebugLog($"[rd] unlock result ok={result.Ok} submitted={result.Submitted} stage={stage} flags={result.Flags}");
                        CompleteUnlockAsync(result.Ok, result.Submitted, stage, brief, done);
                    }
                    else if (ctrl.Cmd == (byte)RdControlCmd.TargetState)
                    {
                        var json = ctrl.Args.Length > 0 ? System.Text.Encoding.UTF8.GetString(ctrl.Args) : "";
                        DebugLog("[rd] target transition: " + json);
                        // The text is matched by substring, not parsed. The exchange sets
                        // _rdAutoReconnect to 1, so only the first login notice posts
                        // "connecting"; the flag is read again when the link closes.
                        if ((json.IndexOf("logged-in", StringComparison.OrdinalIgnoreCase) >= 0 || json.IndexOf("logon", StringComparison.OrdinalIgnoreCase) >= 0) &&
                            Interlocked.Exchange(ref _rdAutoReconnect, 1) == 0)
                        {
                            PostRdAsync(new { t = "rd-state", state = "connecting", reason = "logged-in", monitors = _rdMonitors, viewOnly = _rdViewOnly });
                        }
                    }
                }
                else if (msg.Type == RdMsgType.Error)
                {
                    var err = RdError.Decode(msg.Payload);
                    // JsonSerializer turns the message into a quoted JavaScript string literal, so
                    // quotes or newlines in it cannot end the script.
                    RunUi($"window.clerk && window.clerk.toast && window.clerk.toast({System.Text.Json.JsonSerializer.Serialize("远端操作提示：" + err.Message, (System.Text.Json.JsonSerializerOptions)null)},'error')");
                }
            }
            catch (Exception ex)
            {
                // Only the message text is logged; the message is dropped and the connection keeps
                // running.
                DebugLog("[rd] controller message failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Input that is not valid JSON, or is valid JSON but not an array, becomes an empty array,
        /// so callers never receive null.
        /// </summary>
        private static JsonArray SafeParseArray(string json)
        {
            try { return JsonNode.Parse(json) as JsonArray ?? new JsonArray(); } catch { return new JsonArray(); }
        }

        /// <summary>
        /// Returns compact JSON text; a literal null or bad input gives "{}".
        /// </summary>
        private static string ReserializeJson(string json)
        {
            try { return JsonNode.Parse(json)?.ToJsonString() ?? "{}"; } catch { return "{}"; }
        }

        public async Task RemoteDesktopSelfTestAsync()
        {
            // The client is copied to a local variable first, because OnRdControllerClosed can set
            // _rdClient to null at any time.
            var client = _rdClient;
            if (client == null) return;
            try
            {
                await client.SendFrameAsync(new RdCtrlMessage((byte)RdControlCmd.SelfTestRequest, Array.Empty<byte>()).Encode());
            }
            catch (Exception ex)
            {
                DebugLog("[rd] self-test request failed: " + ex.Message);
            }
        }

        public async Task RemoteDesktopUacActionAsync(int action)
        {
            var client = _rdClient;
            // In view-only mode no UAC action is sent, even if the panel asks for one.
            if (client == null || _rdViewOnly) return;
            try
            {
                // Action 0 is sent as byte 0, and every other value is sent as 1. For example, 2
                // and -1 both become 1.
                var args = new[] { (byte)(action == 0 ? 0 : 1) };
                await client.SendFrameAsync(new RdCtrlMessage((byte)RdControlCmd.UacAction, args).Encode());
            }
            catch (Exception ex)
            {
                DebugLog("[rd] uac action failed: " + ex.Message);
            }
        }

        /// <summary>向面板重新推送当前连接态，并请求一帧关键帧。</summary>
        public async Task RemoteDesktopHelloAsync()
        {
            // With a live client the state is "ready". With only a controller session id it is
            // "connecting". With neither it is "closed".
            var state = _rdClient != null ? "ready" : (_rdControllerSid == Guid.Empty ? "closed" : "connecting");
            await PostRdAsync(new { t = "rd-state", state, reason = "", monitors = _rdMonitors, viewOnly = _rdViewOnly });
            if (state == "ready")
            {
                // Uses the same byte values as the desktop-state command: 1 for locked, 2 for
                // secure, 0 for neither. Locked wins if both flags are set.
                var desk = _rdDesktopLocked ? 1 : _rdDesktopSecure ? 2 : 0;
                await PostRdAsync(new { t = "rd-desktop-state", state = desk, locked = _rdDesktopLocked, secure = _rdDesktopSecure });
                if (!_rdDesktopSecure) await RemoteDesktopUnlockStateAsync();
            }
            var c = _rdClient;
            if (c != null)
            {
                // A keyframe is requested so a panel that was just reloaded gets a full image
                // instead of waiting for tiles it cannot apply.
                try { await c.SendFrameAsync(new RdCtrlMessage((byte)RdControlCmd.KeyframeRequest, Array.Empty<byte>()).Encode()); }
                catch (Exception ex) { DebugLog("[rd] keyframe request failed: " + ex.Message); }
            }
        }

        private void OnRdControllerClosed(string reason)
        {
            DebugLog("[rd] controller closed: " + reason);
            // Login and rejection are detected by searching the reason text, case-insensitively.
            var loggedIn = !string.IsNullOrEmpty(reason) &&
                           (reason.IndexOf("logged-in", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            reason.IndexOf("logon", StringComparison.OrdinalIgnoreCase) >= 0);
            var authRejected = !string.IsNullOrEmpty(reason) &&
                               (reason.IndexOf("reject", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                reason.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                reason.IndexOf("forbidden", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                reason.IndexOf("not-ready", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                reason.IndexOf("unsupported", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                reason.IndexOf("taken-over", StringComparison.OrdinalIgnoreCase) >= 0);
            // Takeover is detected either by the _rdTakenOver flag or by the reason text. The flag
            // is cleared at once so it cannot affect the next close.
            var taken = _rdTakenOver || (!string.IsNullOrEmpty(reason) && reason.IndexOf("taken-over", StringComparison.OrdinalIgnoreCase) >= 0);
            _rdTakenOver = false;
            // A takeover never reconnects. Otherwise the exchange reads and clears the
            // auto-reconnect flag, and the link reconnects unless the reason looks like a
            // rejection and neither that flag nor a login reason is present. For example,
            // "forbidden" with the flag at 0 closes, while "logged-in" reconnects.
            var reconnect = !taken && ((Interlocked.Exchange(ref _rdAutoReconnect, 0) == 1 | loggedIn) || !authRejected);
            // The shown reason is replaced only after the checks above have used the original
            // text.
            if (taken) reason = "已被新的连接接管";
            // The target is captured before _rdTargetMachine is cleared below, so the reconnect
            // still knows where to go.
            var reconnectWorkerId = _rdTargetWorkerId;
            var reconnectMachine = _rdTargetMachine;
            _rdControllerSid = Guid.Empty;
            _rdClient = null;
            _rdViewOnly = false;
            _rdDesktopLocked = false;
            _rdDesktopSecure = false;
            _rdTargetMachine = "";
            // Any unlock in progress is dropped together with the link, including a password it
            // was holding.
            ResetUnlockState();
            // Both the worker id and the machine must be non-empty; if either is empty the panel
            // is told the link is closed.
            if (reconnect && reconnectWorkerId.Length > 0 && reconnectMachine.Length > 0)
            {
                _ = ReconnectAfterLoginAsync(reconnectWorkerId, reconnectMachine);
            }
            else
            {
                _ = PostRdAsync(new { t = "rd-state", state = "closed", reason, monitors = (object)new JsonArray(), viewOnly = false });
            }
        }

        private async Task<string> ResolveWorkerIdAsync(string machine)
        {
            try
            {
                // Without a token service there is no way to query workers, so an empty string
                // tells the caller to fall back.
                if (_tokenService == null) return "";
                var api = new WorkerApiService(_tokenService, SiteUrl);
                var workers = JsonNode.Parse(await api.GetWorkersJsonAsync())?.AsArray();
                if (workers == null) return "";
                foreach (var worker in workers)
                {
                    if (worker == null) continue;
                    var name = worker["machineName"]?.GetValue<string>();
                    // Workers are matched on machine name, ignoring case. The first match with a
                    // non-empty id wins.
                    if (!string.Equals(name, machine, StringComparison.OrdinalIgnoreCase)) continue;
                    var candidate = worker["id"]?.GetValue<string>() ?? "";
                    if (candidate.Length > 0) return candidate;
                }
            }
            catch (Exception ex)
            {
                DebugLog("[rd] resolve worker failed: " + ex.Message);
            }
            // Any failure, including a non-array reply, ends with an empty string and not an
            // exception.
            return "";
        }

        private async Task ReconnectAfterLoginAsync(string workerId, string machine)
        {
            try
            {
                DebugLog($"[rd] reconnect after login -> {machine}");
                // Attempt 1 runs at once. Later attempts wait 0, 500, 1000 ms, then 2000 ms for
                // every remaining attempt, which adds up to about 53.5 s of waiting across 30
                // attempts.
                var delays = new[] { 0, 500, 1000, 2000 };
                for (var attempt = 0; attempt < 30; attempt++)
                {
                    if (attempt > 0) await Task.Delay(delays[Math.Min(attempt - 1, delays.Length - 1)]);
                    // Stops quietly if some other path has already opened a new controller or
                    // client, so two links are not opened.
                    if (_rdControllerSid != Guid.Empty || _rdClient != null) return; // 另一条链路已恢复
                    // The worker id is looked up again on each attempt because it may change after
                    // login. The captured id is used only when the lookup gives nothing.
                    var resolved = await ResolveWorkerIdAsync(machine);
                    var target = resolved.Length > 0 ? resolved : workerId;
                    DebugLog($"[rd] reconnect attempt {attempt + 1} -> {machine}");
                    var r = await RemoteDesktopOpenAsync(target, machine, 8);
                    // Success is detected by finding the text "ok":true in the returned reply, not
                    // by parsing it.
                    if (r.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0) return;
                    DebugLog($"[rd] reconnect retry {attempt + 1} worker={target}: {r}");
                }
                // Reached only after all 30 attempts fail, so the panel does not stay in
                // "connecting" forever.
                await PostRdAsync(new { t = "rd-state", state = "closed", reason = "logged-in-reconnect-timeout", monitors = (object)new JsonArray(), viewOnly = false });
            }
            catch (Exception ex)
            {
                DebugLog("[rd] reconnect failed: " + ex.Message);
                await PostRdAsync(new { t = "rd-state", state = "closed", reason = "logged-in-reconnect-error", monitors = (object)new JsonArray(), viewOnly = false });
            }
        }

        private void ResetUnlockState()
        {
            // Done under the same lock used by the message handler, so the flags cannot be seen
            // half reset.
            lock (_rdUnlockSync)
            {
                _rdUnlockInFlight = false;
                _rdUnlockAcked = false;
                _rdUnlockLegacy = false;
                _rdUnlockPassword = "";
                _rdUnlockRemember = false;
                // The token goes up on every reset, so each reset leaves a different value behind.
                _rdUnlockToken++;
            }
        }

        /// <summary>把一条 {t:...} 消息 post 到远程桌面面板。</summary>
        private async Task PostRdAsync(object msg)
        {
            try
            {
                // Anonymous objects are serialized with their member names as written, so the
                // panel sees exactly the keys t, state, tiles and so on.
                var json = System.Text.Json.JsonSerializer.Serialize(msg);
                // With no window the message is silently dropped.
                if (_window != null) await _window.PostRdMessageAsync(json);
            }
            catch (Exception ex)
            {
                // Errors are only logged, never thrown, which is why many callers start this
                // without awaiting it.
                DebugLog("[rd] post failed: " + ex.Message);
            }
        }

        // ===== 会话分享 (admin server) =====

        /// <summary>会话分享转录附件的存放目录。</summary>
        internal static string ShareAttachmentsDir => System.IO.Path.Combine(Cynevan.Clerk.Standard.ClerkClient.Services.ConfigService.DataHome, "shares");

        /// <summary>会话分享服务端客户端；未登录时为 null。</summary>
        private Cynevan.Clerk.Standard.ClerkClient.Services.SessionShareApiService SessionShareApi =>
            _tokenService == null
                ? null
                : new Cynevan.Clerk.Standard.ClerkClient.Services.SessionShareApiService(_tokenService, SiteUrl);

        /// <summary>把一个会话分享（摘要 / 完整转录）发给组织内某个用户。</summary>
        public async Task<(bool ok, string message)> ShareSessionAsync(string sessionId, string toUserId, int mode)
        {
            // The API object is built from the token service on each access, so a null here means
            // not logged in.
            var api = SessionShareApi;
            if (api == null) return (false, "未登录，无法分享会话");
            // An empty sessionId falls back to the current session.
            var sid = string.IsNullOrEmpty(sessionId) ? _sessionId : sessionId;
            if (string.IsNullOrEmpty(sid)) return (false, "没有可分享的会话");
            if (string.IsNullOrWhiteSpace(toUserId)) return (false, "请选择要分享给的同事");
            // 防腰斩：会话还在生成回复时直接分享可能是半截回复，先停再分享。
            if (StreamsFor(sid).Streaming) return (false, "该会话正在生成中，请先停止再分享");

            var title = SessionTitleOf(sid);
            string payloadText;
            // ShareModeSummary sends a summary the model writes now. Any other mode sends the full Markdown
            // transcript.
            if (mode == ShareModeSummary)
            {
                NotifyToast("正在生成会话摘要…");
                var (summary, error) = await SummarizeSessionAsync(sid);
                // A failed summary returns the summarizer's own error text to the caller.
                if (string.IsNullOrWhiteSpace(summary)) return (false, error);
                payloadText = summary;
            }
            else
            {
                payloadText = await BuildSessionMarkdownAsync(sid, title);
                if (string.IsNullOrWhiteSpace(payloadText)) return (false, "会话内容为空，无法分享");
                // The limit is checked in UTF-8 bytes, not characters, so Chinese text uses about
                // three bytes per character against ShareMaxPayloadBytes.
                if (System.Text.Encoding.UTF8.GetByteCount(payloadText) > ShareMaxPayloadBytes)
                    return (false, "会话内容过大（超过 20MB），请改用「总结分享」，或先导出 Markdown 后手工发送");
            }

            // The preview is built from the same text that is sent, so the card matches the
            // content.
            var preview = BuildSharePreview(payloadText, mode);
            try
            {
                await api.CreateAsync(toUserId, mode, title, preview, payloadText, sid, Environment.MachineName);
            }
            catch (Exception ex)
            {
                DebugLog("[Share] create failed: " + ex.Message);
                return (false, "分享失败：" + ex.Message);
            }

            // The IM list is refreshed so the new share card shows in the sender's own
            // conversations.
            await RefreshImConversationsAsync();
            return (true, "已分享（可在「消息 → 即时消息」里看到卡片）");
        }

        /// <summary>把当前会话分享给按名字找到的组织成员。</summary>
        /// <param name="userName">要分享给谁：用户名或显示名，经目录检索（SearchDirectoryAsync）匹配。</param>
        /// <param name="mode">"full" 或 "直接" 为完整转录，其余为摘要。</param>
        public async Task<string> ShareSessionToUserNameAsync(string userName, string mode)
        {
            // A null name is treated as empty and rejected.
            var q = (userName ?? "").Trim();
            if (q.Length == 0) return "失败：缺少 userName（要分享给谁）。";
            List<Cynevan.Clerk.Standard.ClerkClient.Services.ShareUser> found;
            try { found = await SearchDirectoryAsync(q); }
            catch (Exception ex) { return "失败：检索成员失败（" + ex.Message + "）"; }
            if (found.Count == 0) return "失败：没找到匹配「" + q + "」的成员。";
            // An exact match on user name or display name, ignoring case, is preferred over the
            // looser directory search results.
            var exact = found.Where(u => string.Equals(u.UserName, q, StringComparison.OrdinalIgnoreCase) || string.Equals(u.DisplayName, q, StringComparison.OrdinalIgnoreCase)).ToList();
            // A target is chosen only when there is one exact match, or else when the search found
            // exactly one user. Two exact matches, or three loose matches with no exact one, give
            // null.
            var target = exact.Count == 1 ? exact[0] : (found.Count == 1 ? found[0] : null);
            if (target == null)
            {
                // At most eight candidates are listed in the error so the reply stays short.
                var names = string.Join("、", found.Take(8).Select(u => u.DisplayName + "(" + u.UserName + ")"));
                return "失败：匹配到多个成员，请用用户名精确指定：" + names;
            }
            // Only "full" or "直接" pick the transcript (0). Null or any other text gives a summary
            // (1).
            var m = string.Equals(mode, "full", StringComparison.OrdinalIgnoreCase) || string.Equals(mode, "直接", StringComparison.OrdinalIgnoreCase)
                ? 0
                : 1;
            // This always shares the current session, since the chat-facing call has no session
            // id.
            var (ok, message) = await ShareSessionAsync(_sessionId, target.Id, m);
            return ok ? ("已把当前会话（" + (m == 0 ? "完整转录" : "摘要") + "）分享给 " + target.DisplayName + "。") : ("失败：" + message);
        }

        /// <summary>接受一条分享：在选定的目录里新建会话，把摘要/转录作为用户消息下发给该会话的模型，然后切过去。
        /// 摘要直接展开在消息里；完整转录先写入磁盘，小文件作为附件内联下发，大文件只传路径。</summary>
        public async Task<(bool ok, string message)> AcceptSessionShareAsync(string shareId, string dir)
        {
            var api = SessionShareApi;
            if (api == null) return (false, "未登录，无法接受分享");
            if (string.IsNullOrWhiteSpace(shareId)) return (false, "分享不存在");
            if (string.IsNullOrWhiteSpace(dir)) return (false, "请选择打开位置");
            if (!Directory.Exists(dir)) return (false, "目录不存在：" + dir);
            // The checks that need no network run first, before the share content is fetched.
            if (!_isReady) return (false, "客户端尚未就绪，请稍后再试");

            Cynevan.Clerk.Standard.ClerkClient.Services.SessionShareContent content;
            try { content = await api.GetContentAsync(shareId); }
            catch (Exception ex) { return (false, "无法读取分享内容：" + ex.Message); }

            var title = SessionTitleOrDefault(content.Title, "分享的会话");
            // The sender shown is the display name, then the user name, then a generic label.
            var fromName = string.IsNullOrWhiteSpace(content.FromDisplayName)
                ? (string.IsNullOrWhiteSpace(content.FromUserName) ? "同事" : content.FromUserName)
                : content.FromDisplayName;

            // 目标目录还不是工作区的话先切过去。
            if (_messageSpace || !string.Equals(dir.TrimEnd('\\'), _workspacePath?.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                // The workspace is switched when in message space or when the folder differs from
                // the current workspace. Paths are compared ignoring case and a trailing
                // backslash.
                _messageSpace = false;
                await ApplyWorkspaceAsync(dir);
            }
            string newId;
            // The session is created in the chosen folder after the workspace switch, so it
            // belongs to that workspace.
            try { newId = await _server.CreateSessionAsync(dir); }
            catch (Exception ex) { return (false, "新建会话失败：" + ex.Message); }
            if (string.IsNullOrEmpty(newId)) return (false, "新建会话失败");
            // The title gets the sender's name added. A failure here is ignored because it only
            // affects the list display.
            try { Cynevan.Clerk.Standard.ClerkClient.Services.ConfigService.SetSessionTitle(newId, SessionTitleOrDefault(title, "分享的会话") + "（来自 " + fromName + "）"); }
            catch { /* 标题仅影响列表展示 */ }

            // 「种子」= 下发给模型的这一条用户消息。
            string attachName = "";
            // Stays empty for summaries and for large transcripts, which are passed by path
            // instead.
            var attachParts = new List<object>(); // 随这条提问一起下发的附件
            string seed;
            if (content.Mode == ShareModeFull)
            {
                // 完整转录 → 落盘成文件，交给模型读取。
                string path = null;
                // The transcript is written into the shared attachments folder under the data
                // home, so the model can read it from disk.
                try { path = WriteSessionShareFile(ShareAttachmentsDir, title, fromName, content.PayloadText ?? ""); }
                catch (Exception ex) { DebugLog("[Share] write transcript failed: " + ex.Message); }
                if (string.IsNullOrEmpty(path)) return (false, "生成会话转录附件失败");

                var size = 0L;
                // If the size cannot be read it stays 0, so the inline branch is tried; any error
                // there falls back to passing the path.
                try { size = new FileInfo(path).Length; } catch { }
                // Files up to ShareInlineAttachMaxBytes are sent inline as a data URL; larger ones
                // are sent only as a path.
                if (size <= ShareInlineAttachMaxBytes)
                {
                    // 小附件：内联成 data: 链接。
                    try
                    {
                        var mime = GetMimeType(path);
                        // The file is read into a data: URL with its detected MIME type, so it
                        // travels inside the prompt itself.
                        var url = await ToDataUrlAsync(path, mime);
                        attachName = System.IO.Path.GetFileName(path);
                        attachParts.Add(new { type = ImKindFile, mime = mime, url = url, filename = attachName });
                        seed = BuildShareSeedFullAttached(fromName, title);
                    }
                    catch (Exception ex)
                    {
                        DebugLog("[Share] build attachment failed: " + ex.Message);
                        // If inlining fails, the seed names the file path instead.
                        seed = BuildShareSeedFullByPath(fromName, title, path);
                    }
                }
                else
                {
                    // 大文件：只传路径，模型按需读取。
                    seed = BuildShareSeedFullByPath(fromName, title, path);
                }
            }
            else
            {
                // 摘要 → 直接展开在提问里。
                seed = BuildShareSeedSummary(fromName, title, content.PayloadText ?? "");
            }

            // 切到新会话。
            SetSessionDir(newId, dir);
            // The synced ids are cleared so the sync calls below treat the new session as not yet
            // synced.
            _sessionId = newId;
            _syncedSessionId = "";
            _syncedAgentSessionId = "";
            _syncedAgentMode = "";
            // Accepted shares always start in build mode, and the prompt below is sent with
            // "build" as well.
            _agentMode = "build";
            OnPropertyChanged(nameof(AgentMode));
            MarkSessionOpened(newId);
            EnsureSessionInList();
            // The old conversation is cleared from the view before the seed is rendered.
            _window?.RunScriptAsync("window.clerk.clearMessages()");
            IsProcessing = false;
            PushUiState();
            await SyncSessionModelAsync();
            await SyncSessionAgentAsync();

            // 把「种子」当作用户消息渲染、下发。
            var parts = new List<object> { new { type = "text", text = seed } };
            // The seed text is always the first part, followed by any inline attachment.
            parts.AddRange(attachParts);
            // The prompt is recorded as the last one sent, tied to the new session id. The user
            // message id is cleared because no reply has come back yet.
            _lastPromptParts = parts.ToArray();
            _lastPromptAgent = _agentMode;
            _lastPromptSessionId = newId;
            _lastUserMessageId = "";
            // JsStr quotes the seed so it can be placed in the script as a string argument.
            _window?.RunScriptAsync("addMsg('user'," + JsStr(seed) + ")");
            if (attachName.Length > 0) _window?.RunScriptAsync("addAttachments(" + JsStr(attachName) + ")");
            // This call is awaited so the assistant bubble exists before streaming is marked and
            // the prompt is sent.
            if (_window != null) await _window.RunScriptAsync("startAssistant()");

            // Streaming is marked before sending, so ShareSessionAsync refuses to share this
            // session while the reply is still being written.
            var ss = StreamsFor(newId);
            ss.Reset();
            ss.Streaming = true;
            ss.LastUserMsgMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            IsProcessing = true;
            try
            {
                // The event stream for the folder is opened before the prompt is sent, so the
                // first reply events are not missed.
                await EnsureSseForAsync(dir);
                await _server.SendPromptAsync(newId, parts.ToArray(), "build");
            }
            catch (Exception ex)
            {
                // The streaming flags are reset so the session does not stay busy, but the new
                // session is kept.
                StreamsFor(newId).Streaming = false;
                IsProcessing = false;
                DebugLog("[Share] accept seed failed: " + ex.Message);
                _window?.RunScriptAsync("addMsg('error'," + JsStr("打开分享的会话失败：" + ex.Message) + ")");
                return (false, "会话已建好，但种子下发失败：" + ex.Message);
            }

            // 种子已下发 → 标记为已接受。
            try { await api.AcceptAsync(shareId, Environment.MachineName); }
            catch (Exception ex) { DebugLog("[Share] mark accepted failed: " + ex.Message); }

            // The session list is reloaded without waiting, so the result is returned at once.
            LoadSessionsAsync();
            return (true, "已在分享的会话里继续（目录：" + dir + "）");
        }

        /// <summary>忽略一条分享。</summary>
        public async Task<(bool ok, string message)> DeclineSessionShareAsync(string shareId)
        {
            // Declining only needs a login and a share id; nothing local changes.
            var api = SessionShareApi;
            if (api == null) return (false, "未登录");
            if (string.IsNullOrWhiteSpace(shareId)) return (false, "分享不存在");
            try { await api.DeclineAsync(shareId); }
            catch (Exception ex) { return (false, "操作失败：" + ex.Message); }
            return (true, "已忽略");
        }
    }
}
