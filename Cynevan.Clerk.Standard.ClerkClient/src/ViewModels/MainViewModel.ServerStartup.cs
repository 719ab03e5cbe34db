/*
 * Prepares and keeps up the local service that the main view model talks to, and remembers which
 * folder and conversation to open. Startup goes through StartServerAsync: it starts the Dify
 * proxy, picks a server executable (the cloud's latest release, or an installed local one),
 * resolves Node and Python into PATH folders for the server manager, then reuses a healthy server
 * or restarts it and binds a session. Both runtime install paths, the execution prompt and the
 * settings button, download runtimes and then call RestartServerForRuntimeAsync. That method
 * rebuilds the server manager and runs StartServerAsync again with the same session id.
 * RestoreLastSessionAsync chooses which conversation to show from the server's session list, and
 * the folder helpers keep the default and last workspace in small text files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Views;
using Microsoft.Data.Sqlite;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels;

/// <summary>Main ViewModel for Clerk WPF App.</summary>
public partial class MainViewModel : INotifyPropertyChanged, IDisposable {
    /// <summary>
    /// Any failure is swallowed, including an HTTP error status raised by EnsureSuccessStatusCode,
    /// so startup goes on with whatever session is already set.
    /// </summary>
    private async Task RestoreLastSessionAsync() {
        // 启动时尝试把右侧会话恢复到上次使用的那个（独立优先级，不改 session.Restore 默认）。
        try {
            using HttpResponseMessage resp = await _http.GetAsync(SessionsUrl()); resp.EnsureSuccessStatusCode();
            var sessions = JsonNode.Parse(await resp.Content.ReadAsStringAsync())?.AsArray();
            if (sessions == null)
                return;
            // Both sides are normalized to forward slashes with no trailing slash so directory
            // comparisons line up, for example "C:\work\proj\" becomes "C:/work/proj".
            string currentDir = _workspacePath.Replace('\\', '/').TrimEnd('/');
            var candidates = new List<SessionRestorePicker.Candidate>();
            foreach (JsonNode node in sessions) {
                // Missing fields fall back to "" or 0, and every listed session's directory is
                // recorded through SetSessionDir, even sessions that are not chosen.
                var dir = (node?["directory"]?.GetValue<string>() ?? "").Replace('\\', '/').TrimEnd('/');
                var id = node?["id"]?.GetValue<string>() ?? "";
                SetSessionDir(id, dir);
                // Updated falls back to Created when the server gives no updated time, so sorting
                // by Updated still ranks such sessions by creation time.
                var created = node?["time"]?["created"]?.GetValue<long>() ?? 0;
                candidates.Add(new SessionRestorePicker.Candidate { Id = id, Directory = dir, ParentId = node?["parentID"]?.GetValue<string>() ?? "", Title = node?["title"]?.GetValue<string>() ?? "",
                    Created = created, Updated = node?["time"]?["updated"]?.GetValue<long>() ?? created });
            }
            string pick = null;
            // 优先：当前工作区上次用的那条会话
            string saved = ConfigService.GetLastSessionForWorkspace(currentDir);
            if(!string.IsNullOrEmpty(saved)){
                // The saved id is used only if the server still lists it (ordinal match) and it is
                // not a task session; otherwise the general picker decides.
                var savedCand = candidates.FirstOrDefault(c => string.Equals(c.Id, saved, StringComparison.Ordinal));
                if(savedCand != null && !ConfigService.IsTaskSession(savedCand.Id))
                    pick = savedCand.Id;
            }
            // 回退：不是「同一个工作区最近打开的会话」时，沿用原选取逻辑。
            if(pick==null) pick=SessionRestorePicker.Pick(candidates, currentDir, ConfigService.IsTaskSession);
            // 洗掉任务会话
            // 同一工作区里如果刚弹出过「新会话窗口」（缩小出去的会话），就绝不能把同一个会话拉回左侧恢复过来（一会话一位置）。
            // 改选：工作区一致 + 非 task 会话 + 没弹出过 + 有实际标题 → 取 time.updated 最大的那条。
            if (pick != null && _popouts.ContainsKey(pick))
                pick = candidates.Where(c => string.Equals(c.Directory, currentDir, StringComparison.OrdinalIgnoreCase)
                        && !ConfigService.IsTaskSession(c.Id) && !_popouts.ContainsKey(c.Id)
                        && !string.IsNullOrWhiteSpace(c.Title) && !c.Title.StartsWith("New session", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(c => c.Updated).Select(c => c.Id).FirstOrDefault();
            // Null here means nothing qualified, including the popout fallback finding no titled
            // session in this workspace, and the current _sessionId is left unchanged.
            if (pick == null) return;
            _sessionId=pick;
            // The pick is saved again even when it came from a fallback, so the next startup
            // prefers the same session first.
            ConfigService.SetLastSessionForWorkspace(currentDir, pick);
            LoadAgentModeFor(pick);
            await LoadSessionMessagesAsync(pick);
        } catch {
        }
    }

    /// <summary>
    /// Holds the message of the last exception thrown during startup; it is set only on failure and
    /// is not cleared by a later success.
    /// </summary>
    public string LastServerStartError => _lastServerStartError;

    private void OnServerStartupProgress(string text) {
        // Server startup progress is shown on the StartServer step in the "running" state; the task is discarded
        // so the progress callback never waits on the UI.
        _ = MarkStepAsync(StartupSteps.StartServer, "running", text);
    }

    /// <summary>
    /// The order matters: the Dify proxy writes its port through ConfigService first, then the
    /// executable path and runtime PATH folders are set on _server before any restart. Each log
    /// line shows cumulative milliseconds since StartServerAsync began.
    /// </summary>
    private async Task StartServerCoreAsync(string reuseSessionId, Stopwatch sw) {
        await EnsureDifyProxyAsync();
        DebugLog($"[Start] dify proxy {sw.ElapsedMilliseconds}ms");
        _serverPath = await EnsureServerExeAsync();
        DebugLog($"[Start] server exe {sw.ElapsedMilliseconds}ms");
        _server.ServerPath = _serverPath;
        await EnsureRuntimesAsync();
        _server.ExtraPathDirs = _runtimePathDirs;
        DebugLog($"[Start] runtimes {sw.ElapsedMilliseconds}ms -> {string.Join(" | ", _runtimePathDirs)}");
        // A server that already answers the health check is kept as it is; only an unhealthy one
        // leads to killing stray servers (skipped in TestMode) and a restart.
        if (!await _server.IsHealthyAsync()) {
            if (!ConfigService.TestMode)
                ServerManager.KillStrayServers();
            await _server.RestartAsync();
        } else
            DebugLog("[Start] reuse running clerkbit-server");
        DebugLog($"[Start] server listening {sw.ElapsedMilliseconds}ms");
        // GC old service-component versions in the background
        string serverVersion = Path.GetFileName(Path.GetDirectoryName(_serverPath) ?? "");
        if (!string.IsNullOrEmpty(serverVersion))
            Task.Run(() => ServerProvisioner.PruneOldVersions(serverVersion, 2));
        // A reused id (from a runtime restart) skips session creation; both branches record the
        // workspace folder for the session.
        if (!string.IsNullOrEmpty(reuseSessionId)) {
            _sessionId = reuseSessionId;
            SetSessionDir(_sessionId, _workspacePath);
        } else {
            _sessionId = await _server.CreateSessionAsync(_workspacePath);
            SetSessionDir(_sessionId, _workspacePath);
        }

        // These flags are set only after a session id exists, so any earlier throw leaves them as
        // they were.
        IsReady = true;
        _serverUp = true;
        PushConnState();
    }

    /// <summary>Ensure node/python runtimes are provisioned.</summary>
    private async Task EnsureRuntimesAsync() {
        try {
            var dirs = new List<string>();
            // Each runtime is resolved on its own; a failure for one is logged and skipped so the
            // other still adds its folders.
            foreach (RuntimeKind kind in new[] { RuntimeKind.Node, RuntimeKind.Python })
                try {
                    RuntimeResolution r = await RuntimeProvisioner.ResolveAsync(kind, log: s => DebugLog("[Runtime] " + s));
                    DebugLog($"[Runtime] {kind}: {r.Source} {r.Version} -> {string.Join(";", r.PathDirs)}");
                    if (kind == RuntimeKind.Node)
                        _runtimeNode = r;
                    else
                        _runtimePython = r;
                    dirs.AddRange(r.PathDirs);
                } catch (Exception ex) {
                    DebugLog($"[Runtime] {kind} failed: {ex.Message}");
                }

            // Only folders that exist are kept, duplicates are dropped, and Node folders come
            // before Python's; if both fail the list is empty.
            _runtimePathDirs = dirs.Where(Directory.Exists).Distinct().ToList();
            // The status cache is cleared so later GetStatusCachedAsync calls read the new state
            // rather than an old result.
            RuntimeProvisioner.InvalidateStatusCache();
            // GC old versions in the background (skip current and last 2)
            Task.Run(() => RuntimeProvisioner.CleanupOldVersions(2));
        } catch (Exception ex) {
            DebugLog("[Runtime] ensure failed: " + ex.Message);
        }
    }

    /// <summary>Called before executing a script/shell: if missing, ask the user whether to download (requires explicit consent).</summary>
    public async Task EnsureRuntimesForExecutionAsync() {
        List<RuntimeKind> missing;
        try {
            // If the status check itself throws, the method returns quietly and execution goes
            // ahead with no prompt.
            missing = await GetMissingRuntimeKindsAsync();
        } catch {
            return;
        }

        if (missing.Count == 0)
            return;
        // One bullet line per missing kind, for example two lines when both Node and Python are
        // unavailable.
        var detail = string.Join("\n", missing.Select(k => $"  • {KindLabel(k)}：脚本执行环境（未找到可用运行时）"));
        if (!await ShowRuntimeInstallConfirmAsync(detail))
            return;
        try {
            // Kinds are downloaded in order; the first failure skips the rest, the server restart
            // and the success message, and goes to the error box.
            foreach (RuntimeKind kind in missing)
                await RuntimeProvisioner.ResolveAsync(kind, download: true, downloadNow: true, log: s => DebugLog("[Runtime] " + s));

            RuntimeProvisioner.InvalidateStatusCache();
            // A restart is needed so the new runtime folders reach the server's PATH; the session
            // id is kept.
            await RestartServerForRuntimeAsync();
            MessageBox.Show(_window, "运行环境安装完成，本地服务已重启并加载新环境。", "运行环境", MessageBoxButton.OK, MessageBoxImage.Information);
        } catch (Exception ex) {
            DebugLog("[Runtime] install failed: " + ex);
            MessageBox.Show(_window, "Runtime install failed:\n" + ex.Message, "运行环境", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static string KindLabel(RuntimeKind k){return k==RuntimeKind.Python?"Python":"Node";}

    /// <summary>设置页「安装运行环境」按钮：按是否已安装决定跳过 / 触发下载。返回给设置页显示的状态文案。</summary>
    internal async Task<string> InstallRuntimeAsync(RuntimeKind kind){
        string label=KindLabel(kind);
        // Installing is refused while a reply is being generated, because the restart stops all
        // streams and sets IsProcessing to false.
        if(IsProcessing) return "当前有会话正在生成，请等它结束后再安装 "+label+" 运行时。";
        try{
            var cur=await RuntimeProvisioner.GetStatusAsync(kind);
            // A runtime that is already available returns at once, with no download and no
            // restart.
            if(cur!=null && cur.IsAvailable && cur.Source!=RuntimeSource.Unavailable)
                return label+" 已安装："+cur.Version+"（"+cur.SourceLabel+"），无需重复安装";
            // The download manifest is checked first, so a missing package gives a message instead
            // of a failed download.
            if(!await RuntimeProvisioner.ManifestHasPackageAsync(kind))
                return "服务端暂未提供 "+label+" 安装包，请稍后重试或手工安装";
            NotifySettingsStatus("正在下载 "+label+" 运行时…");
            var res=await RuntimeProvisioner.ResolveAsync(kind, download:true, downloadNow:true,
                progress:new Progress<(long,long)>(pr=>{if(pr.Item2>0) NotifySettingsStatus("正在下载 "+label+" 运行时… "+(pr.Item1*100/pr.Item2)+"%");}),
                log:s=>{DebugLog("[Runtime] "+s); NotifySettingsStatus(s);});
            // An unavailable result returns without a restart and leaves the stored runtime field
            // unchanged.
            if(!res.IsAvailable) return label+" 安装未完成："+res.SourceLabel;
            if(kind==RuntimeKind.Node) _runtimeNode=res; else _runtimePython=res;
            RuntimeProvisioner.InvalidateStatusCache();
            NotifySettingsStatus(label+" 已安装，正在重启本地服务…");
            await RestartServerForRuntimeAsync();
            return label+" 已安装："+res.Version+"（"+res.SourceLabel+"），本地服务已重启";
        } catch(Exception ex){
            DebugLog($"[Runtime] settings install {kind} failed: {ex.Message}");
            return "安装失败："+ex.Message;
        }
    }

    /// <summary>当前真正缺失执行所需运行时的种类（按与服务端一致的解析链取现状）。</summary>
    private async Task<List<RuntimeKind>> GetMissingRuntimeKindsAsync()
    {
        var missing=new List<RuntimeKind>();
        foreach(RuntimeKind k in new[]{RuntimeKind.Node,RuntimeKind.Python})
            try{ if((await RuntimeProvisioner.GetStatusCachedAsync(k)).Source==RuntimeSource.Unavailable) missing.Add(k); }catch{}
        return missing;
    }

    /// <summary>环境安装确认：弹模态框询问用户。</summary>
    private Task<bool> ShowRuntimeInstallConfirmAsync(string detail){
        string msg="本机用于执行脚本的运行时尚未安装：\n\n"+detail+"\n\n是否现在下载并启用？完成后会自动重启本地服务（不影响当前会话）。";
        // The message box runs on the UI dispatcher so this can be awaited from any thread; the
        // result is true only for Yes.
        return Application.Current.Dispatcher.InvokeAsync(()=>
            MessageBox.Show(_window,msg,"运行环境",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes).Task;
    }

    /// <summary>用新解析到的运行时路径重启本地服务（同会话 ID 恢复，会刷新模型列表）。</summary>
    private async Task RestartServerForRuntimeAsync(){
        // The session id is captured before teardown so StartServerAsync reuses it instead of
        // creating a new session.
        string sid=_sessionId;
        // Streams stop and the old manager is disposed before model, stream and question state is
        // reset, so nothing stale survives into the new server.
        StopAllSse();
        _server.Dispose();
        IsReady=false;
        Models.Clear();
        _selectedModel=null;
        OnPropertyChanged("SelectedModelDisplay");
        _sessionStreams.Clear();
        ClearQuestionQueues();
        IsProcessing=false;
        await EnsureDifyProxyAsync();
        // _http must be swapped to the new manager's client, because the old one belonged to the
        // disposed manager and later calls such as the session list go through _http.
        _server=CreateServerManager();
        _http=_server.HttpClient;
        // A failed start is logged by StartServerAsync; SSE reconcile and the restore of question
        // queues still run.
        await StartServerAsync(sid);
        await ReconcileSseAsync();
        RestoreQuestionQueuesFromStore();
    }

    private async Task<string> EnsureServerExeAsync() {
        // Resolution order: the cloud's latest release; if unreachable, the newest local install;
        // if there is none, an error.
        ServerReleaseInfo? latest = await ServerProvisioner.GetLatestAsync();
        // Cloud unreachable -> fall back to the latest clerkbit-server already installed (offline usage)
        if (latest == null) {
            ServerReleaseInfo? local = ServerProvisioner.FindLatestLocal();
            if (local != null) {
                DebugLog("[Start] cloud unreachable, fallback to local clerkbit-server " + local.Version);
                return ServerProvisioner.GetExePath(local.Version);
            }

            throw new InvalidOperationException("服务端组件尚未发布，请联系管理员。");
        }

        // Client version floor check (upgrade ClickOnce client first for minClientVersion)
        if (!ServerProvisioner.IsClientVersionAtLeast(latest.MinClientVersion)) {
            string fail = await ClientUpdateService.BeginUpgradeAsync();
            DebugLog("[Start] client " + ClientUpdateService.CurrentVersionText + " < minClientVersion " + latest.MinClientVersion + (string.IsNullOrEmpty(fail) ? " (upgrade started)" : " (" + fail + ")"));
            if (ClientUpdateService.IsClickOnceDeployed)
                throw new InvalidOperationException("当前客户端版本过低（" + ClientUpdateService.CurrentVersionText + "，要求至少 " + latest.MinClientVersion + "）。" + (string.IsNullOrEmpty(fail) ? "正在升级并重启，请稍候…" : fail));
        }

        // An installed release returns at once, with no loading screen or download.
        if (ServerProvisioner.IsServerPresent(latest.Version))
            return ServerProvisioner.GetExePath(latest.Version);
        ShowLoading("正在下载服务组件 " + latest.Version + "…");
        try {
            return await ServerProvisioner.EnsureAsync(latest, (d, t) => {
                // The callback arguments are copied into locals for the dispatcher lambda;
                // progress is pushed to the page only once PageReady is true, otherwise it is
                // dropped.
                long downloaded = d, total = t;
                Application.Current?.Dispatcher.InvokeAsync(() => {
                    if (_window?.PageReady ?? false)
                        _ = _window.RunScriptAsync($"window.clerk && window.clerk.setProgress && window.clerk.setProgress({downloaded},{total})");
                });
            });
        } catch (Exception ex) {
            // Download/other failure: still fall back to the locally installed clerkbit-server (avoid blocking startup on a bad network day)
            ServerReleaseInfo? local = ServerProvisioner.FindLatestLocal();
            // After a failed download the newest local install is used if one exists; otherwise
            // the original exception is rethrown.
            if (local != null) {
                DebugLog("[Start] server download failed (" + ex.Message + "), fallback to local clerkbit-server " + local.Version);
                return ServerProvisioner.GetExePath(local.Version);
            }

            throw;
        }
    }

    /// <summary>Start MCP HTTP proxy (for external agents like gemini-cli).</summary>
    private void EnsureMcpProxy() {
        try {
            // Nothing is done without a token service; the handlers below are wired only once,
            // when the proxy is first created.
            if (_tokenService == null)
                return;
            if (_mcpProxy == null) {
                _mcpProxy = new McpProxyService(_tokenService, new WorkerApiService(_tokenService, SiteUrl), SiteUrl);
                // An auth failure asks the worker to register again; with no worker it reports
                // false.
                _mcpProxy.OnAuthFailed = () => {
                    WorkerCoordinator? worker = _worker;
                    return worker == null ? Task.FromResult(false) : worker.ForceReRegisterAsync();
                };
                McpProxyService.LocalToolHandler = (name, args) => _concierge?.HandleLocalTool(name, args);
                McpProxyService.SkillShareActionHandler = async (shareId, action) => {
                    try {
                        // InvokeAsync yields the Task returned by ShareActionAsync, so the double
                        // await waits for the share action itself on the UI thread; a non-ok
                        // result is prefixed as a failure.
                        var result = await await Application.Current.Dispatcher.InvokeAsync(() => ShareActionAsync(shareId, action));
                        return result.ok ? result.msg : "失败：" + result.msg;
                    } catch (Exception ex) {
                        return "失败：" + ex.Message;
                    }
                };
                McpProxyService.SessionShareHandler = async (userName, mode) => {
                    try {
                        return await await Application.Current.Dispatcher.InvokeAsync(() => ShareSessionToUserNameAsync(userName, mode));
                    } catch (Exception ex) {
                        return "失败：" + ex.Message;
                    }
                };
                McpProxyService.ClientFeedbackFormHandler = text => OpenFeedbackWithAsync(text);
                McpProxyService.ClientFeedbackSubmitHandler = (text, confirm) => SubmitConversationalFeedbackAsync(text, confirm);
                McpProxyService.ClientFeedbackCancelHandler = () => Task.FromResult(CancelFeedbackCompose());
                McpProxyService.ClientGuideOpenHandler = () => {
                    OpenGuideFull();
                    return Task.FromResult("已打开完整使用指南。");
                };
                McpProxyService.WecomShowCardHandler = (id, userid) => {
                    ShowWecomBindCardAsync(id, userid);
                };
                McpProxyService.WecomStateChanged = () => RefreshWecomBindingAsync();
                McpProxyService.ClientWecomUnbindAskHandler = () => AskWecomUnbindAsync();
                McpProxyService.ClientUpdateAskHandler = latest => AskClientUpdateAsync(latest);
                McpProxyService.ClientUpgradePrepareHandler = async () => {
                    try {
                        // The dispatcher is used when an Application exists, otherwise the call
                        // runs directly; errors are only logged.
                        if (Application.Current?.Dispatcher is { } d)
                            await await d.InvokeAsync(() => PrepareClientUpgradeAsync());
                        else
                            await PrepareClientUpgradeAsync();
                    } catch (Exception ex) {
                        DebugLog("[Upgrade] prepare failed: " + ex.Message);
                    }
                };
                McpProxyService.ClientUpgradeCleanupHandler = async () => {
                    try {
                        if (Application.Current?.Dispatcher is { } d)
                            await d.InvokeAsync(ClearUpgradeResumeMarks);
                        else
                            ClearUpgradeResumeMarks();
                    } catch (Exception ex) {
                        DebugLog("[Upgrade] cleanup failed: " + ex.Message);
                    }
                };
            }

            // The proxy starts only if it is not already running, but its port is written to
            // config on every call.
            if (!_mcpProxy.IsRunning) {
                _mcpProxy.Start();
                DebugLog("MCP proxy started: " + _mcpProxy.BaseUrl);
            }

            ConfigService.McpProxyPort = _mcpProxy.Port;
            ConfigService.SetMcpProxy();
        } catch (Exception ex) {
            DebugLog("Start MCP proxy failed: " + ex.Message);
        }
    }

    /// <summary>
    ///     Start or restart the Dify proxy when a dify key is configured
    ///     and the key or upstream base URL has changed.
    /// </summary>
    private async Task EnsureDifyProxyAsync() {
        // With no "dify" key the proxy is left as it is and no port is written.
        Dictionary<string, string> authKeys = ConfigService.LoadAuthKeys();
        if (!authKeys.ContainsKey("dify"))
            return;
        var apiKey = authKeys["dify"];
        var upstream = ConfigService.GetDifyBaseUrl();
        // A running proxy with the same key and upstream URL is kept, so repeated calls do not
        // restart it.
        if (_difyProxy.IsRunning && _difyProxy.ApiKey == apiKey && _difyProxy.DifyBaseUrl == upstream)
            return;
        // The running proxy is stopped before its key and URL change, so the new values apply when
        // it starts again.
        if (_difyProxy.IsRunning)
            _difyProxy.Stop();
        _difyProxy.ApiKey = apiKey;
        _difyProxy.DifyBaseUrl = upstream;
        await _difyProxy.StartAsync();
        // The port is read after StartAsync and written both to the config property and through
        // PatchDifyPort.
        ConfigService.DifyProxyPort = _difyProxy.Port;
        ConfigService.PatchDifyPort(_difyProxy.Port);
    }

    private HashSet<string> GetActiveProviderIds() {
        // Provider ids are exactly the keys of the stored auth keys, so a provider counts as
        // active once it has a key.
        return new HashSet<string>(ConfigService.LoadAuthKeys().Keys);
    }

    private static string LoadLastDirectory() {
        try {
            if (File.Exists(LastDirFile)) {
                var s = File.ReadAllText(LastDirFile).Trim();
                // A stored path is returned only if it still exists; missing files, deleted
                // folders and I/O errors all fall back to the Personal folder.
                if (Directory.Exists(s))
                    return s;
            }
        } catch {
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
    }

    private static string LoadDefaultWorkspace() {
        try {
            if (File.Exists(DefaultWorkspaceFile)) {
                var s = File.ReadAllText(DefaultWorkspaceFile).Trim();
                if (Directory.Exists(s))
                    return s;
            }
        } catch {
        }

        // An empty string means no explicit default; callers test for empty before using the
        // result.
        return "";
    }

    private static void SaveDefaultWorkspace(string path) {
        try {
            var d = Path.GetDirectoryName(DefaultWorkspaceFile);
            if (!string.IsNullOrEmpty(d))
                Directory.CreateDirectory(d);
            // A null or empty path deletes the file, which clears the default; the parent folder
            // is created first.
            if (string.IsNullOrEmpty(path))
                File.Delete(DefaultWorkspaceFile);
            else
                File.WriteAllText(DefaultWorkspaceFile, path);
        } catch {
        }
    }

    private string LoadInitialDirectory() {
        // Priority: explicit default, last folder, the Personal folder (created if missing), then
        // UserProfile; every returned path goes through NormalizeWorkspacePath.
        var explicitDefault = LoadDefaultWorkspace();
        if (!string.IsNullOrEmpty(explicitDefault) && Directory.Exists(explicitDefault))
            return ConfigService.NormalizeWorkspacePath(explicitDefault);
        var savedLast = ConfigService.NormalizeWorkspacePath(LoadLastDirectory());
        if (!string.IsNullOrEmpty(savedLast) && Directory.Exists(savedLast))
            return savedLast;
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        try {
            if (!string.IsNullOrEmpty(desktop) && !Directory.Exists(desktop))
                Directory.CreateDirectory(desktop);
        } catch {
        }

        if (!string.IsNullOrEmpty(desktop) && Directory.Exists(desktop))
            return ConfigService.NormalizeWorkspacePath(desktop);
        return ConfigService.NormalizeWorkspacePath(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }

    private void SaveLastDirectory() {
        try {
            var dir = Path.GetDirectoryName(LastDirFile);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // The current workspace path is written as plain text, and errors are ignored.
            File.WriteAllText(LastDirFile, _workspacePath);
        } catch {
        }
    }
}
