/*
 * Starts every boot step of the view model at once and hands back the running tasks so the caller
 * can await each one separately. Worker start-up feeds a delayed stale-session cleanup and a
 * readiness check; the applied model settings are recorded only after both the config fetch and
 * the server list finish; restoring the last session waits on session reconciliation. Deleting a
 * session first gathers all its descendants from the local server's session list, then aborts each
 * one before deleting any.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Microsoft.Web.WebView2.Core;
namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// 启动子任务集合：工作进程启动 / 云端 skill / LLM 配置落定 / 会话恢复 / 模型等待。
    /// </summary>
    private sealed class BootTasks
    {
        public System.Threading.Tasks.Task Worker { get; set; } = null!;
        public System.Threading.Tasks.Task Skills { get; set; } = null!;
        public System.Threading.Tasks.Task Llm { get; set; } = null!;
        public System.Threading.Tasks.Task Restore { get; set; } = null!;
        public System.Threading.Tasks.Task Sessions { get; set; } = null!;
        public System.Threading.Tasks.Task Models { get; set; } = null!;
    }
    /// <summary>
    /// Nothing here is awaited, so all six tasks and the helpers they depend on run at the same
    /// time.
    /// </summary>
    private BootTasks StartBootTasks()
    {
        System.Threading.Tasks.Task serverWork = Task.Run(async () =>
        {
            await RegisterWorkerAsync();
            // Runs in the background and is never awaited, so an error in it is not seen by the
            // caller. It starts only after the worker is registered, then waits a further 3
            // seconds.
            _ = Task.Run(async () =>
            {
                await System.Threading.Tasks.Task.Delay(3000);
                await CleanupStaleSelfSessionsAsync("startup-stale");
            });
        });

#pragma warning disable CS0618
        System.Threading.Tasks.Task mcpServersTask = LoadMcpServersAsync();
#pragma warning restore CS0618

        var llmConfigTask = System.Threading.Tasks.Task.Run(async () =>
        {
            await _llmConfigTask;
            await mcpServersTask;
            // The fingerprint and configs are copied together, and only after both awaited tasks
            // have finished, so the two applied values come from the same fetch.
            _llmAppliedFingerprint = _llmConfigFingerprint;
            _llmAppliedConfigs = _llmLastFetchedConfigs;
        });

        // 云端 skill 列表最多等 8 秒，之后照常处理待安装的 skill
        var skillTask = System.Threading.Tasks.Task.Run(async () =>
        {
            var cloudTask = LoadCloudSkillListAsync();
            // The cloud load keeps running after a timeout. Either way, _skillStepDone is set and
            // pending installs go ahead after at most 8 seconds.
            await System.Threading.Tasks.Task.WhenAny(cloudTask, System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(8)));
            _skillStepDone = true;
            await TryProcessPendingSkillInstallsAsync();
        });

        var workerTask = Task.Run(async () =>
        {
            await serverWork;
            // Makes the Worker task fail with the start-up error, or with the fallback message if
            // that error is null.
            if (!IsReady) throw new InvalidOperationException(LastServerStartError ?? "本地服务未就绪");
        });

        System.Threading.Tasks.Task reconcileTask = System.Threading.Tasks.Task.Run(() => ReconcileTaskSessionsAsync(false));

        var restoreTask = System.Threading.Tasks.Task.Run(async () =>
        {
            // A failed reconciliation is ignored, so the last session is still restored.
            try { await reconcileTask; } catch { }
            await RestoreLastSessionAsync();
        });

        var sessionsTask = System.Threading.Tasks.Task.Run(() => LoadSessionsAsync());

        var modelsTask = System.Threading.Tasks.Task.Run(() => WaitForModelsAsync());

        return new BootTasks
        {
            Worker = workerTask,
            Skills = skillTask,
            Llm = llmConfigTask,
            Restore = restoreTask,
            Sessions = sessionsTask,
            Models = modelsTask,
        };
    }

    /// <summary>
    /// 中止并删除本地服务上的会话及其全部子会话。
    /// </summary>
    private async System.Threading.Tasks.Task DeleteRemoteSessionTreeAsync(string sessionId, string workspace)
    {
        // The root id is always included. If the list request fails, only the root is aborted and
        // deleted.
        var ids = new List<string> { sessionId };
        try
        {
            using var response = await _http.GetAsync(_server.SessionsUrl(workspace, 2000));
            if (response.IsSuccessStatusCode)
            {
                if (JsonNode.Parse(await response.Content.ReadAsStringAsync()) is JsonArray sessions)
                {
                    // Passes repeat until one adds nothing, so a child listed before its parent is
                    // picked up on a later pass. For example, with the list [C→B, B→A] and root A,
                    // pass 1 adds B, pass 2 adds C, and pass 3 stops.
                    bool changed = true;
                    while (changed)
                    {
                        changed = false;
                        foreach (var node in sessions)
                        {
                            var id = node?["id"]?.GetValue<string>() ?? "";
                            var parentId = node?["parentID"]?.GetValue<string>() ?? "";
                            if (!string.IsNullOrEmpty(id) && !ids.Contains(id, StringComparer.Ordinal)
                                && !string.IsNullOrEmpty(parentId) && ids.Contains(parentId, StringComparer.Ordinal))
                            {
                                ids.Add(id);
                                changed = true;
                            }
                        }
                    }
                }
            }
        }
        catch { }

        // Every session is aborted before any is deleted. Abort failures are ignored.
        foreach (var id in ids)
        {
            try { (await _http.PostAsync("/session/" + Uri.EscapeDataString(id) + "/abort", null)).Dispose(); }
            catch { }
        }

        foreach (var id in ids)
        {
            try
            {
                // Each delete is scoped to the workspace directory. A failure is logged and the
                // loop goes on with the remaining ids.
                using var response = await _http.DeleteAsync("/session/" + Uri.EscapeDataString(id) + "?directory=" + Uri.EscapeDataString(workspace));
            }
            catch (Exception ex)
            {
                DebugLog("[remote] delete session failed: " + ex.Message);
            }
        }
    }
}
