/*
 * Recovers from a rejected model credential by reloading model configs, restarting the local
 * server and resending the last prompt, with flags so that overlapping calls return early.
 * RecoverFromExpiredLlmKeyAsync calls RestartServerForLlmKeyAsync, which wraps RestartServerAsync
 * and, once the server is ready again, marks the loaded config fingerprint as applied. Comparing
 * that applied fingerprint with the loaded one is what stops recovery when no new config arrived.
 * RemoteSwitchWorkspaceAsync tears down the current remote session and opens one for the new path
 * on the same active worker. If that fails, it tries to reopen the old path before reporting the
 * remote as closed.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    private async Task RecoverFromExpiredLlmKeyAsync()
    {
        // _llmRecovering is cleared in finally, so a second call made while a recovery is running
        // returns without doing anything.
        if (_llmRecovering)
        {
            return;
        }
        _llmRecovering = true;
        try
        {
            LlmConfigLoadResult result = await LoadLlmConfigsAsync();
            // If the reload yields the same fingerprint the server was last restarted with, a
            // restart would not change the key, so recovery stops; the message shown depends on
            // whether the load itself succeeded.
            if (_llmConfigFingerprint == _llmAppliedFingerprint)
            {
                DebugLog($"[LlmKey] recovery aborted, config load={result}, applied==config");
                _window?.RunScriptAsync("addMsg('error'," + JsStr((result == LlmConfigLoadResult.Unchanged) ? "模型凭证刷新失败（云端繁忙或限流），已停止自动重试，请稍后手动重新发送。" : "模型凭证校验失败且未更新，已停止自动重试，请稍后手动重新发送。") + ")");
                return;
            }
            // Allows at most three automatic retries: at a count of 3 the call stops here, before
            // the counter is incremented.
            if (_llmAutoRetryCount >= MaxLlmAutoRetries)
            {
                DebugLog($"[LlmKey] auto-retry limit reached ({_llmAutoRetryCount})");
                _window?.RunScriptAsync("addMsg('error'," + JsStr("模型多次重试仍失败，已停止自动重试，请稍后手动重新发送。") + ")");
                return;
            }
            _llmAutoRetryCount++;
            // A retry only applies when a prompt was recorded for the session that is still
            // selected; otherwise the restart reloads that session's messages and shows a
            // refreshed notice instead.
            bool canRetry = _lastPromptParts != null && !string.IsNullOrEmpty(_lastPromptSessionId) && _lastPromptSessionId == _sessionId;
            await RestartServerForLlmKeyAsync(!canRetry, !canRetry);
            // _isReady is checked again because the restart can be skipped or fail and leave the
            // server not ready.
            if (canRetry && _isReady)
            {
                await RetryLastPromptAsync();
            }
        }
        catch (Exception ex)
        {
            DebugLog("RecoverFromExpiredLlmKey failed: " + ex.Message);
        }
        finally
        {
            _llmRecovering = false;
        }
    }

    public async Task<string> RemoteSwitchWorkspaceAsync(string path)
    {
        if (_remoteSid == Guid.Empty || string.IsNullOrWhiteSpace(path))
        {
            return FailJson("没有正在进行的远程会话。");
        }
        // The same path, compared ignoring case, reports success without reconnecting.
        if (string.Equals(path, _remoteWorkspace, StringComparison.OrdinalIgnoreCase))
        {
            return JsonSerializer.Serialize(new
            {
                success = true,
                message = ""
            });
        }
        try
        {
            // The machine and old session id are captured before the fields are cleared below.
            string machine = _remoteMachine;
            Guid oldSid = _remoteSid;
            if (_tokenService == null)
            {
                return FailJson("尚未登录。");
            }
            string json = await new Services.WorkerApiService(_tokenService, SiteUrl).GetWorkersJsonAsync();
            JsonArray workers = JsonNode.Parse(json) as JsonArray;
            // The target must be a listed worker whose status is active and whose name equals the
            // current machine, ignoring case; missing fields count as empty strings.
            JsonNode worker = workers?.FirstOrDefault(x => string.Equals(x["status"]?.GetValue<string>() ?? "", "active", StringComparison.OrdinalIgnoreCase) && string.Equals(x["name"]?.GetValue<string>() ?? "", machine, StringComparison.OrdinalIgnoreCase));
            if (!Guid.TryParse(worker?["id"]?.GetValue<string>() ?? "", out Guid wid))
            {
                return FailJson("目标机器已不可用。");
            }
            string oldWorkspace = _remoteWorkspace;
            // Remote state is cleared before leaving; leave and close errors are swallowed because
            // the old session is abandoned either way.
            CancelRemoteWait();
            _remoteSid = Guid.Empty;
            _remoteReady = false;
            _remoteWsRoots = false;
            _remoteCurrentSessionId = "";
            _remotePeerState = "";
            try
            {
                await _remoteRelay.LeaveAsync(oldSid, "switch-workspace");
            }
            catch
            {
            }
            try
            {
                await RemoteApi.CloseAsync(oldSid, "switch-workspace");
            }
            catch
            {
            }
            _remoteRelay.Forget(oldSid);
            await RunUi("window.clerk.remoteAttaching()");
            try
            {
                var info = await CreateRemoteSessionAsync(wid, machine, path);
                await JoinSwitchedRemoteSessionAsync(info);
                await RunUi("window.clerk.remoteWorkspaceChanged(" + JsonSerializer.Serialize(new
                {
                    workspace = info.WorkspacePath
                }) + ")");
                return JsonSerializer.Serialize(new
                {
                    success = true,
                    message = ""
                });
            }
            catch (Exception ex)
            {
                // The rollback reopens the old workspace on the same worker. The UI is told the
                // remote is closed only if that also fails, and the caller gets the original error
                // in both cases.
                DebugLog("[remote] switch workspace create failed, rollback: " + ex.Message);
                bool rolledBack = false;
                try
                {
                    var info = await CreateRemoteSessionAsync(wid, machine, oldWorkspace);
                    await JoinSwitchedRemoteSessionAsync(info);
                    await RunUi("window.clerk.remoteWorkspaceChanged(" + JsonSerializer.Serialize(new
                    {
                        workspace = info.WorkspacePath
                    }) + ")");
                    rolledBack = true;
                }
                catch (Exception rollbackEx)
                {
                    DebugLog("[remote] switch workspace rollback failed: " + rollbackEx.Message);
                }
                if (!rolledBack)
                {
                    await RunUi("window.clerk.remoteClosed(" + JsonSerializer.Serialize("切换工作区失败，已断开") + ")");
                }
                return FailJson("切换工作区失败：" + ex.Message);
            }
        }
        catch (Exception ex)
        {
            DebugLog("[remote] switch workspace failed: " + ex.Message);
            return FailJson(ex.Message);
        }
    }

    /// <summary>
    /// Opens a control session on the target worker for the workspace (blank goes as null, which
    /// lets the target pick its default). machine is only logged. No answer counts as a failure.
    /// </summary>
    private async Task<Services.Remote.RemoteSessionInfo> CreateRemoteSessionAsync(Guid targetWorkerId, string machine, string workspace)
    {
        var info = await RemoteApi.CreateAsync(targetWorkerId, string.IsNullOrWhiteSpace(workspace) ? null : workspace,
            Services.ConfigService.ReportMachineName, Services.ConfigService.WorkerId);
        if (info == null) throw new InvalidOperationException("建立控制会话失败。");
        DebugLog($"[remote] session created sid={info.Id} -> {machine} @ {info.WorkspacePath}");
        return info;
    }

    internal async Task RestartServerAsync()
    {
        // Streams are stopped and given a short pause before the server is disposed. All model,
        // stream and question state is then cleared so that nothing refers to the old server.
        StopAllSse();
        try
        {
            _concierge?.StopStreams();
        }
        catch
        {
        }
        try
        {
            await Task.Delay(400);
        }
        catch
        {
        }
        _server.Dispose();
        IsReady = false;
        Models.Clear();
        _selectedModel = null;
        OnPropertyChanged("SelectedModelDisplay");
        _sessionStreams.Clear();
        ClearQuestionQueues();
        IsProcessing = false;
        await EnsureDifyProxyAsync();
        _server = CreateServerManager();
        // _http is taken from the new manager so that later requests reach the restarted server;
        // SSE is reconciled only after the server has started.
        _http = _server.HttpClient;
        await StartServerAsync(null);
        await ReconcileSseAsync();
        try
        {
            // Errors from loading the session list are ignored, so UI state is still pushed and
            // question queues are still restored.
            await LoadSessionsAsync();
        }
        catch
        {
        }
        PushConnState();
        PushUiState();
        RestoreQuestionQueuesFromStore();
    }

    private async Task RestartServerForLlmKeyAsync(bool reloadMessages = true, bool notify = true)
    {
        // Skips when the server isn't ready or a restart is already running; the flag is cleared
        // in finally.
        if (!_isReady || _llmKeyRestarting)
        {
            return;
        }
        _llmKeyRestarting = true;
        try
        {
            // RestartServerAsync resets selection-related state, so the current session id is
            // captured here and restored afterwards.
            string prevSession = _sessionId;
            DebugLog("[LlmKey] restarting clerkbit-server to reload rotated relay key");
            await RestartServerAsync();
            if (!_isReady)
            {
                return;
            }
            // The fingerprint is recorded as applied only after the server came back ready, which
            // lets RecoverFromExpiredLlmKeyAsync detect an unchanged config.
            _llmAppliedFingerprint = _llmConfigFingerprint;
            _llmAppliedConfigs = _llmLastFetchedConfigs;
            if (!string.IsNullOrEmpty(prevSession))
            {
                _sessionId = prevSession;
                LoadAgentModeFor(prevSession);
                if (reloadMessages)
                {
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => ReloadCurrentSessionForDisplayAsync(prevSession));
                }
            }
            await ReconcileSseAsync();
            // Started without awaiting, so this method continues without waiting for the list to
            // load.
            LoadSessionsAsync();
            if (notify)
            {
                _window?.RunScriptAsync("addMsg('system'," + JsStr("模型凭证已刷新。") + ")");
            }
        }
        catch (Exception ex)
        {
            DebugLog("RestartServerForLlmKey failed: " + ex.Message);
        }
        finally
        {
            _llmKeyRestarting = false;
        }
    }
}
