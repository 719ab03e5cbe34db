/*
 * Restarts the local server after a security policy change, then restores the prior session,
 * reconciles the event stream, reloads sessions and posts a system message. Retries the last
 * prompt after a credential refresh by deleting the previously sent user message, reconnecting the
 * event stream and resending the stored parts. Runs the browser sign-in through a loopback
 * callback listener, looping until success, cancellation or a declined retry. Fetches a remote
 * host's session history, keeps the newest messages, compacts them, records their message and part
 * ids on the host, and relays them as a "history" event.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Cynevan.Clerk.Standard.ClerkClient.Services;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        private async Task RestartServerForSecurityPolicyAsync()
        {
            // When the client is not ready, nothing is restarted and the method returns without
            // effect.
            if (_isReady)
            {
                // The session id is captured before the restart so it can be put back into
                // _sessionId and have its agent mode reloaded once the server is up again.
                string lastPromptSessionId = _sessionId;
                try
                {
                    await RestartServerAsync();
                    // Readiness is checked again because the restart may leave the client not
                    // ready, in which case no reconciliation, reload or message happens.
                    if (_isReady)
                    {
                        if (!string.IsNullOrEmpty(lastPromptSessionId))
                        {
                            _sessionId = lastPromptSessionId;
                            LoadAgentModeFor(lastPromptSessionId);
                        }
                        await ReconcileSseAsync();
                        LoadSessionsAsync();
                        _window?.RunScriptAsync("addMsg('system'," + JsStr("企业安全策略已更新并生效。") + ")");
                    }
                }
                catch (Exception ex)
                {
                    // Restart failures are only logged; no error is shown in the window.
                    DebugLog("RestartServerForSecurityPolicy failed: " + ex.Message);
                }
            }
        }

        private async Task RetryLastPromptAsync()
        {
            // A local copy is taken so the null check and the later SendPromptAsync use the same
            // parts even if _lastPromptParts is replaced meanwhile.
            var parts = _lastPromptParts;
            if (parts != null)
            {
                try
                {
                    // Undo the user message we just sent so the model regenerates
                    // the turn instead of appending a duplicate user message.
                    if (!string.IsNullOrEmpty(_lastUserMessageId))
                    {
                        try
                        {
                            // Deletion errors are swallowed, so a failed delete does not stop the
                            // retry.
                            await _http!.DeleteAsync($"/session/{Uri.EscapeDataString(_sessionId)}/message/{Uri.EscapeDataString(_lastUserMessageId)}");
                        }
                        catch { }
                        // The id is cleared so a second retry does not try to delete the same
                        // message again.
                        _lastUserMessageId = "";
                    }
                    // Reconnect the event stream before retrying.
                    await EnsureSseForAsync(_workspacePath);
                    _window?.RunScriptAsync("addMsg('system'," + JsStr("模型凭证已刷新，正在自动重试…") + ")");
                    _window?.RunScriptAsync("startAssistant()");
                    // The session's stream state is reset and marked streaming before the prompt
                    // is sent, with LastUserMsgMs set to the current time in Unix milliseconds.
                    var stream = StreamsFor(_sessionId);
                    stream.Reset();
                    stream.Streaming = true;
                    stream.LastUserMsgMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    IsProcessing = true;
                    MarkSessionRunning(_sessionId, _lastPromptAgent, null);
                    await _server.SendPromptAsync(_sessionId, parts, _lastPromptAgent, null, null);
                    DebugLog("[LlmKey] auto-retried last prompt after key refresh");
                }
                catch (Exception ex)
                {
                    DebugLog("RetryLastPrompt failed: " + ex.Message);
                    // On failure the streaming flag and IsProcessing are turned back off, so the
                    // UI does not stay in a running state, and the error text is shown in the
                    // chat.
                    StreamsFor(_sessionId).Streaming = false;
                    IsProcessing = false;
                    _window?.RunScriptAsync("addMsg('error'," + JsStr("自动重试失败：" + ex.Message) + ")");
                }
            }
        }

        /// <summary>
        /// 显示登录弹窗并执行浏览器 OAuth 登录流程。
        /// 返回 null 表示用户取消。
        /// </summary>
        private async Task<BrowserLoginResult?> RunBrowserLoginAsync(string authUrl, string state)
        {
            // The outer finally always clears IsLoggingIn, whether the flow succeeds, is cancelled
            // or throws.
            IsLoggingIn = true;
            try
            {
                // Show login popup
                await ShowLoginPromptAsync();

                // Wait for user confirmation
                if (!await AwaitLoginRetryAsync())
                    return null; // Cancelled

                while (true)
                {
                    // Start local callback server with fresh state
                    var login = new BrowserLoginService("127.0.0.1", 5175);
                    try
                    {
                        login.Start();
                    }
                    catch (Exception ex)
                    {
                        // If the port cannot be bound, the listener is disposed immediately, since
                        // the finally below only covers the code after a successful start.
                        login.Dispose();
                        LogService.Error("[Login] loopback listen failed: " + ex.Message);
                        await ShowLoginFailedAsync(string.Format("无法监听本机回调端口 {0}，请关闭占用该端口的程序后重试。", 5175));
                        if (await AwaitLoginRetryAsync()) continue;
                        return null;
                    }

                    // The listener and token source are stored in fields so other code can reach
                    // the listener while waiting and cancel through _loginCts.
                    _browserLogin = login;
                    _loginCts = new CancellationTokenSource();

                    try
                    {
                        await ShowLoginWaitingAsync();
                        BrowserLoginService.OpenBrowser(authUrl);

                        // Waits up to three minutes for a callback that must carry the given state
                        // value, and can end early through _loginCts.
                        var result = await login.WaitForCallbackAsync(TimeSpan.FromMinutes(3), state, _loginCts.Token);

                        if (result.Success)
                        {
                            App.BringMainWindowToFront();
                            return result;
                        }

                        // A cancelled result returns null at once, while any other failure shows
                        // its message and asks whether to try again.
                        if (result.Cancelled)
                            return null;

                        await ShowLoginFailedAsync(result.Message);
                        if (!await AwaitLoginRetryAsync()) return null;
                    }
                    finally
                    {
                        try { login.Dispose(); } catch { }
                        // The field is cleared only if it still refers to this pass's listener, so
                        // a newer assignment is not wiped out.
                        if (_browserLogin == login) _browserLogin = null;
                        try { _loginCts?.Dispose(); } catch { }
                        _loginCts = null;
                    }
                }
            }
            finally
            {
                IsLoggingIn = false;
            }
        }

        /// <summary>Request history for a remote host and relay to client.</summary>
        private async Task SendHostHistoryAsync(RemoteHost host)
        {
            try
            {
                using (var resp = await _http!.GetAsync($"/session/{Uri.EscapeDataString(host.LocalSessionId)}/message"))
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        // A non-success status is reported to the host as a history_error carrying
                        // the numeric HTTP code.
                        await RelayEventAsync(host, "history_error", new { message = "读取会话历史失败（HTTP " + (int)resp.StatusCode + "）" });
                        return;
                    }

                    var json = await resp.Content.ReadAsStringAsync();
                    // A response that is not a JSON array is dropped silently, and nothing is
                    // relayed.
                    var arr = JsonNode.Parse(json) as JsonArray;
                    if (arr == null)
                        return;

                    // Keep only the tail of very long sessions.
                    const int maxMessages = 300;
                    if (arr.Count > maxMessages)
                    {
                        var trimmed = new JsonArray();
                        // For example, with 450 messages the loop runs from index 150 to 449 and
                        // keeps the last 300. Each node is deep-cloned because a JsonNode that
                        // already has a parent cannot be added to another array.
                        for (int i = arr.Count - maxMessages; i < arr.Count; i++)
                            trimmed.Add(arr[i]?.DeepClone());
                        arr = trimmed;
                    }

                    arr = Cynevan.Clerk.Standard.ClerkClient.Services.HistoryTurnBuilder.CompactForRemote(arr);

                    // The id sets are changed under host.Gate. Parts of user messages go to
                    // UserPartIds, while all other parts go to KnownPartIds and have their type
                    // recorded in host.Slimmer.
                    lock (host.Gate)
                    {
                        foreach (var node in arr)
                        {
                            var info = node?["info"];
                            var role = info?["role"]?.GetValue<string>() ?? "";
                            var id = info?["id"]?.GetValue<string>() ?? "";
                            if (role == "user" && !string.IsNullOrEmpty(id))
                                host.UserMsgIds.Add(id);

                            if (node?["parts"] is JsonArray parts)
                                foreach (var p in parts)
                                {
                                    var pid = p?["id"]?.GetValue<string>() ?? "";
                                    if (role == "user" && !string.IsNullOrEmpty(pid))
                                        host.UserPartIds.Add(pid);
                                    else if (!string.IsNullOrEmpty(pid))
                                    {
                                        host.KnownPartIds.Add(pid);
                                        host.Slimmer.SetType(pid, p?["type"]?.GetValue<string>());
                                    }
                                }
                        }
                    }

                    // The relayed array is the trimmed and compacted one, so the host only learns
                    // the ids that were recorded above.
                    await RelayEventAsync(host, "history", arr);
                }
            }
            catch (Exception ex)
            {
                DebugLog("[remote] host history failed: " + ex.Message);
                // Any exception, including JSON parse errors, is logged and reported to the host
                // as a history_error with the exception message.
                await RelayEventAsync(host, "history_error", new { message = ex.Message });
            }
        }

    }
}
