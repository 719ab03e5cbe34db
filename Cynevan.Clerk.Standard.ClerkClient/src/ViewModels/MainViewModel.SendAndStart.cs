/*
 * Handles three actions of the main view model: sharing a published skill with another user,
 * starting the agent server, and sending a chat message. StartServerAsync retries only when the
 * port is taken, and rebuilds the server manager and its HttpClient before each retry. Once the
 * server is ready it starts model loading and stream and dispatch reconciliation. SendTextAsync
 * picks the target session and runs its readiness, block and secret checks, creating a session if
 * needed. It then shows the user bubble, builds prompt parts from the text and uploads, and posts
 * them. Any failure after the bubble appears resets the per-session stream state and ends the
 * bubble with an error.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Wpf;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Services.Extensions;
using Cynevan.Clerk.Standard.ClerkClient.Views;
using Cynevan.Clerk.Standard.Secrets;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
    public partial class MainViewModel
    {

    /// <summary>
    /// Never throws: every exception, including one from the API call, comes back as a failure
    /// tuple with a user-facing message.
    /// </summary>
    public async Task<(bool Success, string Message)> ShareSkillAsync(string slug, string toUserId, string message)
    {
        try
        {
            if (_tokenService == null) return (false, "未登录");
            // Only a skill whose sync record has a SourceSkillId can be shared; a missing record
            // or empty id fails before any network call.
            var sync = SkillSyncStore.Get(slug);
            var skillId = sync?.SourceSkillId;
            if (string.IsNullOrEmpty(skillId)) return (false, "该技能尚未上架到市场，无法分享（仅已审核发布的云端技能可分享）");
            var api = new SkillShareApiService(_tokenService, SiteUrl);
            // A null message is sent as an empty string.
            await api.CreateAsync(toUserId, skillId!, message ?? "");
            return (true, "已分享给用户");
        }
        catch (Exception ex) { return (false, $"分享失败：{ex.Message}"); }
    }

    public async Task StartServerAsync(string? reuseSessionId = null)
    {
        const int maxAttempts = 3;
        // Returns at once when already ready, so repeated calls do not restart a running server.
        if (_isReady) return;
        IsReady = false;
        _modelsLoaded = false;
        _lastServerStartError = null;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // With maxAttempts 3, port conflicts on attempts 1 and 2 lead to a third try; a conflict
        // on attempt 3 fails the filter below and falls to the general handler, which logs and
        // returns.
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                await StartServerCoreAsync(reuseSessionId, sw);
                break;
            }
            catch (ServerStartException ex) when (ex.Kind == ServerStartFailureKind.PortInUse && attempt < maxAttempts)
            {
                _lastServerStartError = ex.Message;
                LogService.Warn($"[Server] 端口 {ex.Port} 被占用，换端口重试（{attempt + 1}/{maxAttempts}）。\n{ex.Diagnostics}");
                // Errors from disposing the old manager are ignored; _http is reassigned so later
                // requests use the new manager's client.
                try { _server.Dispose(); } catch { }
                _server = CreateServerManager();
                _http = _server.HttpClient;
            }
            catch (Exception ex)
            {
                IsReady = false;
                _serverUp = false;
                PushConnState();
                _lastServerStartError = (ex as ServerStartException)?.Message ?? ex.Message;
                var diagnostics = (ex as ServerStartException)?.Diagnostics ?? ex.ToString();
                LogService.Error($"[Server] 启动失败（第 {attempt}/{maxAttempts} 次，{sw.ElapsedMilliseconds}ms）：{_lastServerStartError}\n{diagnostics}");
                DebugLog("StartServerAsync failed: " + ex.Message);
                return;
            }
        }
        // The follow-up work runs only if the core start left IsReady true.
        if (!IsReady) return;
        DebugLog($"[Start] server ready {sw.ElapsedMilliseconds}ms");
        // These calls are not awaited, so StartServerAsync returns without waiting for them.
        FetchModelsAsync();
        ReconcileSseAsync();
        ReconcileChatDispatchesAsync();
        // The resume check runs at most once per view-model instance and is queued on the UI
        // dispatcher; it is skipped when there is no Application.
        if (!_resumeCheckedOnce)
        {
            _resumeCheckedOnce = true;
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => CheckResumeSessionsAsync());
        }
    }

    public async Task SendTextAsync(string text, string? hiddenDirective = null, string? sessionId = null)
    {
        // A null or empty sessionId targets the active session.
        var sid = string.IsNullOrEmpty(sessionId) ? _sessionId : sessionId!;
        var isActive = string.Equals(sid, _sessionId, StringComparison.Ordinal);
        // The active session refuses a send while processing, unless the send comes from queue
        // draining; other sessions refuse while their own stream is running.
        if (!IsReady || (isActive ? (IsProcessing && !_sendingFromQueue)
                                  : StreamsFor(sid).Streaming)) return;
        if (_llmBlockedAll) { await ShowLlmBlockedNoticeAsync(true); return; }
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw)) return;
        if (isActive) UserStopped = false;
        if (isActive && _messageSpace && string.IsNullOrEmpty(_sessionId))
        {
            NotifyToast("请先在「即时消息」里选择一个角色，再发送消息", "info");
            return;
        }
        if (SecretRedactor.LooksLikeSecret(raw, out var secretReason))
        {
            // No is the default button; any answer but Yes aborts the send, and so does a missing
            // Application, because the null result is not Yes.
            if (System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                System.Windows.MessageBox.Show("检测到疑似敏感信息（" + secretReason + "）。\n建议切勿将 API Key、Token、密码等发送给 Clerk；妥善保管时请点「取消」。\n\n选「仍要发送」将继续发出。",
                    "敏感信息提醒", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No))
                != System.Windows.MessageBoxResult.Yes) return;
        }
        // Creates a session on demand. The flag blocks re-entry during the await, and success is
        // judged only by whether _sessionId became non-empty.
        if (isActive && !IsRemoteController && string.IsNullOrEmpty(_sessionId))
        {
            if (_autoCreatingSessionForSend)
            {
                NotifyToast("正在创建会话，请稍候…", "info");
                return;
            }
            _autoCreatingSessionForSend = true;
            try
            {
                await NewSessionAsync();
            }
            catch (Exception ex)
            {
                DebugLog("[Send] auto create session failed: " + ex.Message);
            }
            finally
            {
                _autoCreatingSessionForSend = false;
            }
            sid = _sessionId;
            if (string.IsNullOrEmpty(sid))
            {
                NotifyToast("新建会话失败，请稍后重试", "error");
                return;
            }
        }

        // While a session is draining queued questions, a new message joins the queue unless this
        // call is the drain itself.
        if (!_sendingFromQueue && _drainingSessions.Contains(sid))
        {
            EnqueueQuestion(raw, hiddenDirective, sid);
            return;
        }
        // Inactive sessions use their stored agent mode and the model their pop-out shows
        // (ModelIdFor), falling back to the selected model.
        var agentModeNow = isActive ? _agentMode : ConfigService.GetAgentMode(sid);
        var sessionModelId = ModelIdFor(sid);
        var modelForThis = isActive
            ? _selectedModel
            : (Models.FirstOrDefault(m => m.Id == sessionModelId) ?? _selectedModel);

        var uploads = UploadsFor(sid);
        var sendSessionDir = SessionDirOf(sid); if (string.IsNullOrEmpty(sendSessionDir)) sendSessionDir = _workspacePath;
        var bubbleWebView = PopoutFor(sid) ?? _window;
        // Plan mode skips runtime preparation; other modes check readiness again, since
        // preparation may change it.
        if (agentModeNow != "plan")
        {
            await EnsureRuntimesForExecutionAsync();
            if (!IsReady) return;
        }
        // The directive goes only into the prompt; the bubble shows raw. For example, directive "
        // Be brief " with text "Hi" gives "Be brief\n\nHi".
        var sendText = string.IsNullOrWhiteSpace(hiddenDirective)
            ? raw
            : hiddenDirective.Trim() + "\n\n" + raw;

        var names = uploads.Select(f => f.Name).ToList();
        var gateSw = System.Diagnostics.Stopwatch.StartNew();
        DebugLog($"[Perf] send gate {gateSw.ElapsedMilliseconds}ms");
        string js = "addMsg('user'," + JsStr(raw) + ");";
        if (names.Count > 0)
            js += "addAttachments(" + JsStr(string.Join(", ", names)) + ");";
        js += "startAssistant();";
        if (bubbleWebView != null)
            await bubbleWebView.RunScriptAsync(js);

        EnsureSessionInList();
        if (isActive && !_messageSpace && !string.IsNullOrEmpty(_sessionId)) ConfigService.SetLastSessionForWorkspace(_workspacePath, _sessionId);
        // The stream is marked as streaming before posting, so the gate above refuses overlapping
        // sends to this session.
        var ss = StreamsFor(sid);
        ResetAutoResumeAttempts(sid);
        ss.Reset();
        ss.Streaming = true;
        ss.LastUserMsgMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (isActive) IsProcessing = true;
        MarkSessionRunning(sid, agentModeNow, raw);
        PushUiState();
        DebugLog($"[Perf] send bubble {gateSw.ElapsedMilliseconds}ms");

        try
        {
            var parts = new List<object> { new { type = "text", text = sendText } };
            var dropped = new List<string>();
            var fileDropped = new List<Models.UploadedFile>();
            var fileModel = modelForThis;
            var fileImagesOk = fileModel?.SupportsImage ?? false;
            // LocalOnly files are skipped. Images are dropped when the model lacks image support,
            // and a null model counts as lacking it. Images and text files are inlined as data
            // URLs. Other files are listed by name and path in an extra text part that tells the
            // agent to read them with tools.
            foreach (var f in uploads)
            {
                if (f.LocalOnly) continue;
                var mime = GetMimeType(f.Path);
                bool isImg = mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
                if (isImg && !fileImagesOk) { dropped.Add(f.Name); continue; }
                if (isImg || mime.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
                {
                    var url = await ToDataUrlAsync(f.Path, mime);
                    parts.Add(new { type = ImKindFile, mime, url, filename = f.Name });
                    continue;
                }
                fileDropped.Add(f);
            }
            if (fileDropped.Count > 0)
            {
                var sb = new System.Text.StringBuilder();
                foreach (var f in fileDropped)
                {
                    sb.AppendLine($"[附件] 名称：{f.Name}");
                    sb.AppendLine($"本地路径：{f.Path}");
                }
                sb.Append("请自行判断上述文件的类型，并选择合适的工具（read / bash，必要时 python-pptx / python-docx / openpyxl / pdfplumber 等）读取并分析其内容，不要臆测。");
                parts.Add(new { type = "text", text = sb.ToString() });
            }

            if (isActive && _feedbackComposeActive && !string.IsNullOrEmpty(_sessionId) && string.Equals(_sessionId, ConfigService.GetMessageSession(MsgKindClientUpdate), StringComparison.Ordinal))
                RememberFeedbackAttachments();
            // The upload list is emptied once the parts are built, before the prompt is posted.
            uploads.Clear();
            PushUploads(sid);
            if (dropped.Count > 0 && bubbleWebView != null)
                _ = bubbleWebView.RunScriptAsync("addMsg('system'," + JsStr($"⚠️ 当前模型不支持看图，已跳过 {dropped.Count} 张图片（未发送给模型）。请切换到名称带 👁 的模型后再发送图片。") + ")");
            await SyncSessionModelAsync(sid, modelForThis);
            await SyncSessionAgentAsync(sid, agentModeNow);
            DebugLog($"[Perf] send prepared {gateSw.ElapsedMilliseconds}ms");

            // The last prompt is stored for retry only when the target is the active session, and
            // the retry counter is reset.
            if (isActive)
            {
                _llmAutoRetryCount = 0;
                _lastPromptParts = parts.ToArray();
                _lastPromptAgent = agentModeNow;
                _lastPromptSessionId = sid;
                _lastUserMessageId = "";
            }
            SetSessionDir(sid, sendSessionDir);
            // The event stream for the session directory is ensured before the prompt is posted.
            await EnsureSseForAsync(sendSessionDir);
            ss.PromptPostedAtUtc = DateTime.UtcNow;
            ss.FirstReasoningLogged = false;
            DebugLog($"[Perf] send posting {gateSw.ElapsedMilliseconds}ms");
            await _server.SendPromptAsync(sid, parts.ToArray(), agentModeNow);
            DebugLog($"[Perf] send posted {gateSw.ElapsedMilliseconds}ms");
        }
        catch (Exception ex)
        {
            // On failure the stream and processing flags are cleared, and the assistant bubble is
            // finished with the error text.
            ss.Streaming = false;
            if (isActive) IsProcessing = false;
            if (bubbleWebView != null)
            {
                _ = bubbleWebView.RunScriptAsync("finishAssistant()");
                _ = bubbleWebView.RunScriptAsync("addMsg('error'," + JsStr("错误：" + ex.Message) + ")");
            }
        }
    }
    }
}
