/*
 * Both sides of cross-machine remote control live here. On the controlling side, browser actions
 * become numbered ops sent over the relay client to the remote session held in _remoteSid. A
 * background wait loop resyncs that session and rebuilds it while the peer is not yet ready. On
 * the controlled side, an incoming request becomes a RemoteHost per session, with its own serial
 * relay queue, local session and event stream. Other hosts are kicked first, so only one
 * controller holds the machine at a time. Shared state (_remoteSid, _remoteOpSeq, _remoteReady,
 * _remoteWorkspace, _remotePeerState) is reset together on every join, recreate or leave, and ops
 * only go out after a relay join.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Services.Remote;
using Cynevan.Clerk.Standard.ClerkClient.Views;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
    public partial class MainViewModel : System.ComponentModel.INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// 控制端：等对端（web / 被控端）跳转 + 连上中继。
        /// relay-sync：被控端若在「跳转到 target 之前」就发了 op，那条广播可能没任何 peer 可收；
        /// 之后对端自动 attach 了也不会重放该条，这里按固定间隔主动 sync，把漏掉的拉回来。
        /// </summary>
        private async Task RemoteWaitLoopAsync(Guid sid, System.Threading.CancellationToken ct)
        {
            // Any exception other than cancellation ends the loop, and it is only logged.
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // The wait comes before the first check, so nothing happens in the first 10
                    // seconds. Cancelling during the delay throws OperationCanceledException,
                    // which the outer catch absorbs.
                    await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(10), ct);
                    // Stops once the peer is ready, or once the current session is no longer the
                    // one this loop was started for.
                    if (ct.IsCancellationRequested || _remoteSid != sid || _remoteReady) break;

                    // 1) 同步历史：对端若已 attach 直接回放；若还没（pending），对端会收到 sync 并在自己 attach 后回放
                    try { if (_remoteRelay != null) await _remoteRelay.SendOpAsync(sid, ++_remoteOpSeq, "sync", new { }); }
                    catch (Exception ex) { DebugLog("[remote] wait sync failed: " + ex.Message); }

                    // 2) 若服务端会话已关闭，就重建一个
                    RemoteSessionInfo info = null;
                    // A failed ping leaves info null, and the next check treats null exactly like
                    // a closed session, so it leads to a recreate.
                    try { info = await RemoteApi.PingAsync(sid); }
                    catch (Exception ex) { DebugLog("[remote] wait ping failed: " + ex.Message); }
                    // Only Closed, Expired or an unreachable server trigger a rebuild; any other
                    // state just waits for the next round.
                    if (info == null || info.State == RemoteSessionState.Closed || info.State == RemoteSessionState.Expired)
                    {
                        if (info != null && string.Equals(info.EndReason, "taken-over", StringComparison.OrdinalIgnoreCase))
                        {
                            // 被其他控制端接管了：不要重建，否则两端会抢掉对方会话
                            DebugLog($"[remote] wait session taken over sid={sid}，stop recreate");
                            // Clears the current session so the browser ops and this loop stop
                            // targeting it. The loop then exits through the break below.
                            _remoteSid = Guid.Empty;
                            _remoteReady = false;
                            _remoteRelay?.Forget(sid);
                            await RunUi($"window.clerk.remoteClosed({JsonSerializer.Serialize("已被新的连接接管")})");
                            break;
                        }
                        DebugLog($"[remote] wait session gone sid={sid} state={info?.State}，recreate");
                        try
                        {
                            // The new session targets the same worker and workspace. A blank
                            // workspace is passed as null.
                            var fresh = await RemoteApi.CreateAsync(_remoteWorkerId,
                                string.IsNullOrWhiteSpace(_remoteWorkspace) ? null : _remoteWorkspace, ConfigService.ReportMachineName, ConfigService.WorkerId);
                            // The result is applied only if the user did not leave or switch while
                            // CreateAsync was running; otherwise it is dropped unused.
                            if (fresh != null && _remoteSid == sid && !ct.IsCancellationRequested)
                            {
                                _remoteSid = fresh.Id;
                                // The local sid is updated too, so the next round's checks and
                                // pings follow the new session.
                                sid = fresh.Id;
                                // Sequence numbers restart for the new session, and the peer state
                                // is cleared because the new session has no peer yet.
                                _remoteOpSeq = 0;
                                _remoteWorkspace = fresh.WorkspacePath;
                                _remotePeerState = "";
                                // Joins with true, as the controller-side joins in this class do;
                                // the host side joins with false.
                                if (_remoteRelay != null) await _remoteRelay.JoinAsync(fresh.Id, true, ConfigService.WorkerId ?? Guid.Empty);
                                DebugLog($"[remote] wait session recreated sid={fresh.Id}");
                            }
                        }
                        catch (Exception ex) { DebugLog("[remote] wait recreate failed: " + ex.Message); }
                    }
                    info = null; // 释放
                }
            }

            catch (OperationCanceledException) { }
            catch (Exception ex) { DebugLog("[remote] wait loop failed: " + ex.Message); }
        }


        /// <summary>
        /// Returns JSON {success, message}. Every failure path also goes through
        /// FailRemoteSendAsync, so the browser sees an error event.
        /// </summary>
        public async Task<string> RemoteSendAsync(string text, string mode)
        {
            if (_remoteSid == Guid.Empty || _remoteRelay == null)
                return await FailRemoteSendAsync("没有正在进行的远程会话。");
            if (!_remoteReady)
                return await FailRemoteSendAsync("对端还在准备中，请稍候再发。");

            try
            {
                // The sequence number is taken before attachments are encoded, so it is reserved
                // even if the send later fails.
                var seq = ++_remoteOpSeq;

                // Mode maps to agent like this: "Analyze" or "plan" becomes "plan". Anything else,
                // including null or "task…", becomes "build".
                var m = (mode ?? "").Trim().ToLowerInvariant();
                var agent = (m == "analyze" || m == "plan") ? "plan" : "build";
                var sendText = (text ?? "").Trim();

                // 被控端只走 prompt 通道，任务模式靠前缀提示按 skill `clerk-task-creation`
                // 走澄清 → 确认 → 创建流程
                if (m.StartsWith("task", StringComparison.Ordinal))
                {
                    // The task-mode instruction is prepended to the user's text, so the peer still
                    // receives an ordinary prompt.
                    sendText = "【任务模式】请按 skill `clerk-task-creation` 走创建流程：" +
                               "先澄清目标 / 验收标准 / 怎么测试 / 执行机器 / 触发时间，" +
                               "复述并等用户明确确认后再用 create_task 或 create_scheduled_task 创建任务，" +
                               "不要在本会话直接执行。\n\n" + sendText;
                }

                // The upload list is copied on the UI dispatcher because it is touched there.
                // Without an Application it is read directly.
                var uploads = System.Windows.Application.Current?.Dispatcher != null
                    ? await System.Windows.Application.Current.Dispatcher.InvokeAsync<List<UploadedFile>>(() =>
                        UploadedFiles.ToList())
                    : UploadedFiles.ToList();

                // 把附件转成远端消息会话直接处理的混合 parts
                var parts = new List<object>();
                // A text part is added only for non-blank text, so an attachment-only message is
                // allowed.
                if (!string.IsNullOrWhiteSpace(sendText))
                    parts.Add(new { type = "text", text = sendText });
                foreach (var f in uploads)
                {
                    try
                    {
                        // Missing files and files over 8 MiB (8,388,608 bytes) are skipped without
                        // a message. For example, a 9 MB file is dropped while the smaller ones
                        // are still sent.
                        if (!File.Exists(f.Path)) continue;
                        var fi = new FileInfo(f.Path);
                        if (fi.Length > 8L * 1024 * 1024) continue;
                        var mime = GetMimeType(f.Path);
                        var dataUrl = await ToDataUrlAsync(f.Path, mime);
                        parts.Add(new { type = ImKindFile, mime = mime, url = dataUrl, filename = f.Name });
                    }
                    catch (Exception ex) { DebugLog("[remote] attach failed: " + ex.Message); }
                }
                // The upload list is cleared even when some files were skipped or failed to
                // encode.
                if (uploads.Count > 0)
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => { UploadedFiles.Clear(); PushUploads(null); });

                // Runs after the clear, so an empty message has already discarded its uploads.
                if (parts.Count == 0)
                    return await FailRemoteSendAsync("消息为空。");
                DebugLog($"[remote] send sid={_remoteSid} model={_remoteModelName} image={_remoteModelSupportsImage} parts={parts.Count}");

                // The trimmed text is sent both as its own field and as the first part, alongside
                // the agent.
                await _remoteRelay.SendOpAsync(_remoteSid, seq, "prompt",
                    new { text = sendText, agent, parts });
                return JsonSerializer.Serialize(new { success = true, message = "" });
            }
            catch (Exception ex)
            {
                return await FailRemoteSendAsync(ex.Message);
            }
        }

        /// <summary>远程通道发送失败时，把失败消息也合成一条本地事件喂回这台机器的视图。
        /// 这样浏览器那边能像本地发送失败一样看到红字反馈，知道确实没发出去。</summary>
        private async Task<string> FailRemoteSendAsync(string message)
        {
            // UI errors are swallowed so the failure JSON is always returned to the caller.
            try
            {
                // Builds the same session.error shape a real event would have, so the browser
                // renders it like a local failure.
                var json = JsonSerializer.Serialize(new
                {
                    type = "session.error",
                    properties = new { error = new { message = $"消息发送失败：{message}" } }
                });
                await RunUi($"window.clerk.remoteEvent({json})");
            }
            catch { }
            return JsonSerializer.Serialize(new { success = false, message });
        }

        /// <summary>控制端：浏览器「新会话」按钮 → 中继通知被控端开一个新会话（对端会自动回放新会话）</summary>
        public async Task RemoteNewSessionAsync()
        {
            // Does nothing without a current session. The peer is expected to replay the new
            // session itself.
            if (_remoteSid == Guid.Empty || _remoteRelay == null) return;
            try
            {
                // The browser is switched to the attaching state before the op goes out.
                await RunUi("window.clerk.remoteAttaching()");
                await _remoteRelay.SendOpAsync(_remoteSid, ++_remoteOpSeq, "new_session", new { });
            }

            catch (Exception ex) { DebugLog("[remote] new session failed: " + ex.Message); }
        }

        /// <summary>控制端：浏览器切换历史会话 → 中继通知被控端切到该会话并回放</summary>
        public async Task RemoteAttachAsync(string sessionId)
        {
            if (_remoteSid == Guid.Empty || _remoteRelay == null || string.IsNullOrWhiteSpace(sessionId)) return;
            try
            {
                // 中继消息的顺序不保证，切换前先把前端切到连接中，避免未收到 attached 时误发旧会话消息
                await RunUi("window.clerk.remoteAttaching()");
                await _remoteRelay.SendOpAsync(_remoteSid, ++_remoteOpSeq, "attach", new { sessionId });
            }

            catch (Exception ex) { DebugLog("[remote] attach failed: " + ex.Message); }
        }


        /// <summary>控制端：浏览器点「停止」→ 被控端停掉当前正在执行的任务</summary>
        public async Task RemoteAbortAsync()
        {
            // Send errors are swallowed without logging; the browser gets no feedback.
            if (_remoteSid == Guid.Empty || _remoteRelay == null) return;
            try { await _remoteRelay.SendOpAsync(_remoteSid, ++_remoteOpSeq, "abort", new { }); }
            catch { }
        }

        /// <summary>控制端：把某个历史会话的置顶状态同步到被控端（被控端是会话事实来源）。</summary>
        public async Task RemoteSetSessionPinnedAsync(string sessionId, bool pinned)
        {
            if (_remoteSid == Guid.Empty || _remoteRelay == null || string.IsNullOrWhiteSpace(sessionId)) return;
            try { await _remoteRelay.SendOpAsync(_remoteSid, ++_remoteOpSeq, "set_pin", new { sessionId, pinned }); }
            catch (Exception ex) { DebugLog("[remote] set pin failed: " + ex.Message); }
        }

        /// <summary>控制端：浏览器点「允许 / 拒绝 / 一直允许」→ 被控端回复权限请求</summary>
        public async Task RemoteReplyPermissionAsync(string permId, string reply)
        {
            // An empty permission id is ignored. The reply string is forwarded unchanged.
            if (_remoteSid == Guid.Empty || _remoteRelay == null || string.IsNullOrEmpty(permId)) return;
            try { await _remoteRelay.SendOpAsync(_remoteSid, ++_remoteOpSeq, "perm_reply", new { id = permId, reply }); }
            catch { }
        }

        /// <summary>控制端：浏览器回答模型问题 → 被控端回复 question（json 为答案数组 JSON）</summary>
        public async Task RemoteReplyQuestionAsync(string questionId, string answersJson)
        {
            // The answers are sent as a raw JSON string, not parsed here.
            if (_remoteSid == Guid.Empty || _remoteRelay == null || string.IsNullOrEmpty(questionId)) return;
            try { await _remoteRelay.SendOpAsync(_remoteSid, ++_remoteOpSeq, "question_reply", new { id = questionId, answers = answersJson }); }
            catch { }
        }

        /// <summary>控制端：请求被控端立刻发一次历史（切回聊天视图时用）</summary>
        public async Task RemoteSyncHistoryAsync()
        {
            // Same op the wait loop sends periodically, triggered on demand here.
            if (_remoteSid == Guid.Empty || _remoteRelay == null) return;
            try { await _remoteRelay.SendOpAsync(_remoteSid, ++_remoteOpSeq, "sync", new { }); }

            catch (Exception ex) { DebugLog("[remote] sync history failed: " + ex.Message); }
        }

        /// <summary>控制端：浏览器选模型 → 被控端切换模型（modelId 为 providerId:modelId）</summary>
        public async Task RemoteSetModelAsync(string modelId, bool supportsImage = true)
        {
            if (_remoteSid == Guid.Empty || _remoteRelay == null || string.IsNullOrWhiteSpace(modelId)) return;
            // The local flag changes before the send, so it stays changed even if the op fails.
            _remoteModelSupportsImage = supportsImage;
            try { await _remoteRelay.SendOpAsync(_remoteSid, ++_remoteOpSeq, "set_model", new { modelId }); }
            catch (Exception ex) { DebugLog("[remote] set model failed: " + ex.Message); }
        }
        /// <summary>
        /// Decides whether a browse root needs a newer peer. A blank root means the current
        /// workspace and is allowed. A root that fails to normalize is refused. A root equal to
        /// _remoteWorkspace (ignoring case) is allowed. Any other root depends on _remoteWsRoots;
        /// for example, "E:\data" with the flag false returns true.
        /// </summary>
        private bool RemoteRootUnsupported(string root)
        {
            var r = (root ?? "").Trim();

            if (r.Length == 0) return false;
            string nr;
            string nb;
            try
            {
                nr = RemoteWorkspaceFs.Normalize(r);
                nb = RemoteWorkspaceFs.Normalize(_remoteWorkspace);
            }
            catch
            {
                // Normalization errors count as unsupported, so the upgrade tip is shown instead
                // of sending a bad root.
                return true;
            }
            if (string.Equals(nr, nb, StringComparison.OrdinalIgnoreCase))
                return false;
            return !_remoteWsRoots;
        }
        /// <summary>
        /// Shows an error toast saying the peer can only browse its current workspace.
        /// </summary>
        private Task ShowRemoteRootUpgradeTipAsync()
        {
            return RunUi("window.clerk.toast(" +
                JsonSerializer.Serialize("被控端版本过低：只能浏览当前工作区。请把被控端升级到新版本后再浏览其它目录。") +
                ",'error')");
        }

        public async Task RemoteFsListAsync(string root, string path)
        {
            if (_remoteSid == Guid.Empty || _remoteRelay == null) return;
            if (RemoteRootUnsupported(root)) { await ShowRemoteRootUpgradeTipAsync(); return; }
            try
            {
                // Null root and path are sent as empty strings.
                await _remoteRelay.SendOpAsync(_remoteSid, ++_remoteOpSeq, "ws_list",
                    new { root = root ?? "", path = path ?? "" });
            }
            catch (Exception ex) { DebugLog("[remote] fs list failed: " + ex.Message); }
        }

        public async Task RemoteFsDownloadAsync(string root, string path)
        {
            if (_remoteSid == Guid.Empty || _remoteRelay == null) return;
            if (RemoteRootUnsupported(root)) { await ShowRemoteRootUpgradeTipAsync(); return; }
            var rel = path ?? "";
            var key = RemoteFsKey(root, rel);
            // Replaces any earlier entry for the same root and path, so a repeated download starts
            // from fresh state.
            _rdDownloads[key] = new RemoteDownloadState();
            try
            {
                await _remoteRelay.SendOpAsync(_remoteSid, ++_remoteOpSeq, "ws_download",
                    new { root = root ?? "", path = rel });
            }
            catch (Exception ex)
            {
                // Undoes the entry so a failed request leaves no pending download behind.
                _rdDownloads.Remove(key);
                DebugLog("[remote] fs download failed: " + ex.Message);
            }
        }

        /// <summary>把浏览器选中的文件上传到被控端当前目录（分块经中继过去）。</summary>
        public async Task RemoteFsUploadAsync(string root, string path, string name, string base64)
        {
            if (_remoteSid == Guid.Empty || _remoteRelay == null) return;
            if (string.IsNullOrWhiteSpace(name)) return;
            if (RemoteRootUnsupported(root)) { await ShowRemoteRootUpgradeTipAsync(); return; }
            byte[] bytes;
            // Invalid base64 shows a toast and returns; an empty file returns with no message.
            try { bytes = Convert.FromBase64String(base64 ?? ""); }
            catch { await RunUi("window.clerk.toast('文件读取失败，未上传','error')"); return; }
            if (bytes.Length == 0) return;
            const int FsMaxTransferBytes = 32 * 1024 * 1024;
            const int FsChunkBytes = 512 * 1024;
            // The 32 MiB limit is checked before anything is sent, so an oversize file never
            // starts an upload.
            if (bytes.Length > FsMaxTransferBytes)
            {
                await RunUi("window.clerk.toast('文件超过 32MB，未上传','error')");
                return;
            }
            // Ceiling division. For 1,300,000 bytes: (1,300,000 + 524,287) / 524,288 = 3 chunks.
            int count = Math.Max(1, (bytes.Length + FsChunkBytes - 1) / FsChunkBytes);
            var rel = path ?? "";
            var rootDir = root ?? "";
            try
            {
                // Begin, each chunk and end each get their own sequence number. They are sent
                // strictly in order, awaiting each send before the next.
                await _remoteRelay.SendOpAsync(_remoteSid, ++_remoteOpSeq, "ws_upload_begin",
                    new { root = rootDir, path = rel, name, size = bytes.Length, count });
                for (int i = 0; i < count; i++)
                {
                    // Only the last chunk is shorter. In the 1,300,000-byte example it is
                    // 1,300,000 − 2 × 524,288 = 251,424 bytes.
                    int len = Math.Min(FsChunkBytes, bytes.Length - i * FsChunkBytes);
                    await _remoteRelay.SendOpAsync(_remoteSid, ++_remoteOpSeq, "ws_upload_chunk",
                        new { root = rootDir, path = rel, name, index = i, b64 = Convert.ToBase64String(bytes, i * FsChunkBytes, len) });
                }
                await _remoteRelay.SendOpAsync(_remoteSid, ++_remoteOpSeq, "ws_upload_end",
                    new { root = rootDir, path = rel, name });
            }
            catch (Exception ex)
            {
                DebugLog("[remote] fs upload failed: " + ex.Message);
                // Any send failure tells the browser the upload failed, whichever step it happened
                // in.
                await RunUi("window.clerk.rdFileUploaded({ok:false,error:" + JsonSerializer.Serialize(ex.Message) + "})");
            }
        }

        /// <summary>加入被控端新建的工作区会话。</summary>
        private async Task JoinSwitchedRemoteSessionAsync(RemoteSessionInfo info)
        {
            // Resets all per-session controller state before joining, so the next op carries
            // sequence 1 and sends wait for readiness.
            _remoteSid = info.Id;
            _remoteWorkspace = info.WorkspacePath;
            _remoteCurrentSessionId = "";
            _remoteOpSeq = 0;
            _remoteReady = false;
            _remoteWsRoots = false;
            _remotePeerState = "";
            await _remoteRelay.JoinAsync(info.Id, true, ConfigService.WorkerId ?? Guid.Empty);
            // The wait loop then runs for the new session until the peer is ready or the session
            // changes.
            StartRemoteWaitLoop(info.Id);
        }

        /// <summary>控制端切回本地：断开远程会话</summary>
        public async Task RemoteLeaveAsync(string reason)
        {
            // Cancelled first, so the wait loop cannot recreate the session that is being closed.
            CancelRemoteWait();
            if (_remoteSid != Guid.Empty)
            {
                var sid = _remoteSid;
                // The sid is cleared before any await, so ops started meanwhile see no session and
                // return.
                _remoteSid = Guid.Empty;
                _remoteReady = false;
                _remoteWsRoots = false;
                _remoteCurrentSessionId = "";
                _remotePeerState = "";
                // Relay leave and server close are best-effort, so one failing does not block the
                // other or the UI update.
                try { if (_remoteRelay != null) await _remoteRelay.LeaveAsync(sid, reason); } catch { }
                try { await RemoteApi.CloseAsync(sid, reason); } catch { }
                _remoteRelay?.Forget(sid);
            }
            // 离开工作区一并结束远程桌面
            await RemoteDesktopCloseAsync();
            await RunUi("window.clerk.remoteLeft()");
            // 切工作区（switch）时不恢复本地会话
            if (!string.Equals(reason, "switch", StringComparison.Ordinal))
                await RestoreLocalSessionAsync();
        }

        /// <summary>控制端离开远程会话后，把界面切回本机当前工作区的最近本地会话</summary>
        public async Task RestoreLocalSessionAsync()
        {
            try
            {
                // Restore order: the workspace's last remembered session, then _sessionId, then
                // the first non-archived entry in Sessions.
                if (IsRemoteController || _messageSpace) return;
                var lastSid = ConfigService.GetLastSessionForWorkspace(_workspacePath);
                if (!string.IsNullOrEmpty(lastSid))
                {
                    await LoadSessionHistoryAsync(lastSid);
                    return;
                }
                if (!string.IsNullOrEmpty(_sessionId))
                {
                    await LoadSessionHistoryAsync(_sessionId);
                    return;
                }
                var latest = Sessions.FirstOrDefault(x => !x.IsArchived);
                if (latest != null)
                    await LoadSessionHistoryAsync(latest.Id);
            }
            catch (Exception ex) { DebugLog("[remote] restore local session failed: " + ex.Message); }
        }

        /// <summary>被控端：收到 remote_request 后自动承载，打开工作区并绑定该会话 id。</summary>
        private async Task HandleRemoteRequestAsync(NotifyPayload p)
        {
            // Requests are ignored (only logged) when remote control is disabled in config.
            if (!ConfigService.AllowRemoteControl)
            {
                DebugLog("[remote] request ignored (allowRemoteControl=false) from " + p.Title);
                return;
            }
            // A RefId that is not a GUID is dropped silently.
            if (!Guid.TryParse(p.RefId ?? "", out var sid)) return;
            // 服务端把「对方的工作区」填在 Body
            var workspace = p.Body ?? "";
            // Workspace fallback: the request body, then the current workspace, then the first
            // non-blank path from the workspace report.
            if (string.IsNullOrWhiteSpace(workspace)) workspace = _workspacePath;
            if (string.IsNullOrWhiteSpace(workspace))
                workspace = BuildWorkspaceReport().Select(x => x.Path).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";
            var controllerMachine = p.Title ?? "另一台设备";
            var controllerKey = p.ControllerKey ?? "";
            // With no workspace at all, the request is dropped without closing the server session.
            if (string.IsNullOrWhiteSpace(workspace)) return;
            try { await StartRemoteHostAsync(sid, workspace, controllerMachine, controllerKey); }
            catch (Exception ex)
            {
                DebugLog("[remote] host start failed: " + ex.Message);
                // Any start failure closes the server session with reason "target-error", so the
                // controller is not left waiting.
                try { await RemoteApi.CloseAsync(sid, "target-error"); } catch { }
            }
        }

        /// <summary>被控端：为一个会话开启承载 —— 打开工作区、监听本地事件、绑定中继。
        /// 每个会话独立一份（见 RemoteHost）。</summary>
        private async Task StartRemoteHostAsync(Guid sid, string workspace, string controllerMachine, string controllerKey)
        {
            // The relay must exist before the join further down.
            await EnsureRemoteRelayAsync();
            // A repeated request for the same workspace (ignoring case) just resends ready. A
            // different workspace tears the old host down and rebuilds it.
            if (_remoteHosts.TryGetValue(sid, out var existing))
            {
                if (string.Equals(existing.Workspace, workspace, StringComparison.OrdinalIgnoreCase))
                {
                    await ResendHostReadyAsync(existing);       // 重复请求 → 重发 ready
                    return;
                }
                await StopRemoteHostAsync(existing, "restart");
            }

            // 一台机器同一时间只允许被一个控制端控制：把其他承载全部断开
            await KickOtherRemoteHostsAsync(sid, controllerMachine, controllerKey, onlyDifferentController: false);
            // 其他远程桌面承载也一并清掉
            await KickOtherRemoteDesktopHostsAsync(sid, controllerMachine, controllerKey, true);

            // 先复用该工作区上次的会话；只有没有或已失效时才新建。
            var localSession = ConfigService.GetLastSessionForWorkspace(workspace);
            // The remembered session is reused only if the local server still answers for it; any
            // non-success status falls through to creating a new one.
            if (!string.IsNullOrEmpty(localSession))
            {
                using (var check = await _http.GetAsync("/session/" + Uri.EscapeDataString(localSession)))
                {
                    if (!check.IsSuccessStatusCode) localSession = null;
                }
            }
            if (string.IsNullOrEmpty(localSession))
                localSession = await _server.CreateSessionAsync(workspace);
            // Throwing here lets HandleRemoteRequestAsync close the server session.
            if (string.IsNullOrEmpty(localSession))
                throw new InvalidOperationException("无法在本机打开该工作区");
            ConfigService.SetLastSessionForWorkspace(workspace, localSession);

            // The host captures the current model at this moment; a later change to SelectedModel
            // does not touch it.
            var host = new RemoteHost
            {
                Sid = sid,
                Workspace = workspace,
                ControllerMachine = controllerMachine,
                ControllerKey = controllerKey ?? "",
                LocalSessionId = localSession,
                ModelId = SelectedModel?.Id ?? "",
                ModelProviderId = SelectedModel?.ProviderId ?? "",
                ModelName = SelectedModel?.DisplayName ?? "",
                ModelSupportsImage = SelectedModel != null && SelectedModel.SupportsImage
            };
            // 远程事件改走串行泵：快速划动/快速发送时不会一事件一线程无序并发
            host.RelayQueue = System.Threading.Channels.Channel.CreateUnbounded<RelayItem>(new System.Threading.Channels.UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
            // A single pump task is the only reader, so relay items for this host are handled one
            // at a time, in order.
            host.RelayPump = Task.Run(() => PumpRelayAsync(host, host.RelayQueue.Reader));

            // Each host gets its own event stream. The handler closes over this host, so events
            // are routed to the session they belong to.
            var sse = new EventStreamService(_http) { IdleTimeout = TimeSpan.FromMinutes(30) };
            sse.OnEvent += (_, e) => OnRemoteHostSse(host, e);
            host.Sse = sse;
            // The host is registered before the stream connects, so it can be found as soon as
            // events arrive.
            _remoteHosts[sid] = host;
            await sse.ConnectAsync(_server.GetEventUrl(workspace), default);

            // Order is server ready, relay join as host (false), live ready, then the history
            // snapshot, then the status watch.
            await RemoteApi.ReadyAsync(sid, localSession, workspace);
            await _remoteRelay.JoinAsync(sid, false, ConfigService.WorkerId ?? Guid.Empty);
            // 立刻先发一次实况 ready，再发历史快照。
            await SendHostReadyAsync(host);
            await SendHostHistoryAsync(host);
            StartHostStatusWatch(host);

            // 浏览器弹窗告知「已被设备 XX 控制」
            await RunUi("window.clerk.remoteControlled(" + JsonSerializer.Serialize(new { by = controllerMachine, workspace }) + ")");
            // The window title marks the machine as controlled while hosting.
            SetControlledTitle(true);
            DebugLog($"[remote] host started sid={sid} ws={workspace} local={localSession}");
        }

        /// <summary>判断两个控制端是不是「同一个」：有设备 key 就按 key 比对，
        /// 没有就退回按设备名比对。</summary>
        private static bool SameRemoteController(string machineA, string keyA, string machineB, string keyB)
        {
            // If either side has a key, both must have one and the keys must match (ignoring
            // case). For example, "A" against "" is false even when the machine names are equal.
            if (!string.IsNullOrWhiteSpace(keyA) || !string.IsNullOrWhiteSpace(keyB))
                return !string.IsNullOrWhiteSpace(keyA) && !string.IsNullOrWhiteSpace(keyB)
                    && string.Equals(keyA, keyB, StringComparison.OrdinalIgnoreCase);
            // With no keys, the machine names decide; two blank names never count as the same
            // controller.
            return !string.IsNullOrWhiteSpace(machineA) && !string.IsNullOrWhiteSpace(machineB)
                && string.Equals(machineA, machineB, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>断开除本次外的被控承载。
        /// onlyDifferentController=false：把所有其他承载全部断开
        /// onlyDifferentController=true：只断开控制端不同的承载</summary>
        private async Task KickOtherRemoteHostsAsync(Guid keepSid, string controllerMachine, string controllerKey, bool onlyDifferentController)
        {
            // Iterates over a copy so stopping hosts cannot break the enumeration of _remoteHosts.
            foreach (var other in _remoteHosts.Values.ToList())
            {
                if (other.Sid == keepSid) continue;  // 这个是本次的承载，不能踢
                if (onlyDifferentController && SameRemoteController(other.ControllerMachine, other.ControllerKey, controllerMachine, controllerKey))
                    continue;  // 同一控制端的承载保留
                // Failures are swallowed so the remaining hosts are still stopped.
                try { await StopRemoteHostAsync(other, "taken-over"); } catch { }
            }
        }

        /// <summary>接管当前窗口标题，供任务栏与窗口切换器显示「被控中」状态；离开承载时还原。</summary>
        private void SetControlledTitle(bool on)
        {
            try
            {
                // Runs on the window's dispatcher, since the title is a UI property.
                _window?.Dispatcher?.Invoke(() =>
                {
                    if (_window == null) return;
                    // The tag is stripped first so repeated calls never stack it. For example,
                    // "X[被控]" becomes "X", then "X[被控]" when on is true.
                    string baseTitle = (_window.Title ?? "Clerk Bit").Replace("[被控]", "");
                    _window.Title = on ? baseTitle + "[被控]" : baseTitle;
                });
            }
            catch { }
        }
    }
}
