/*
 * Connects the HTML settings page to the WPF client and hands the page either JSON strings or
 * short display messages. BuildJsonAsync collects the current state into one snapshot. It reads
 * ConfigService, the main view model, storage sizes, logs and the lock-screen service installer.
 * SaveJsonAsync applies the page's edited snapshot key by key in a fixed order, then replies with
 * a success or failure envelope. A successful reply also carries a freshly rebuilt snapshot, so
 * the page redraws from the state that was actually stored. The other methods handle single
 * actions such as updates, runtimes, logs, storage cleanup, whitelist entries and MCP grants, and
 * most of them turn exceptions into error text instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Services.RemoteDesktop;
using Cynevan.Clerk.Standard.ClerkClient.ViewModels;

namespace Cynevan.Clerk.Standard.ClerkClient.Views;

/// <summary>
/// 设置 WebView2 和 WPF 之间的 JSON 数据和保存动作。界面 HTML 只做展示和交互。
/// </summary>
public static class HtmlSettingsBridge
{
    /// <summary>
    /// Shared by every serializer call in this class, so the snapshot, the Ok and Fail envelopes
    /// and the storage replies all use the same camel-case naming.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Builds the full settings snapshot the page renders. Each section reads straight from its
    /// service on every call, so calling this again right after a save reflects what was stored.
    /// Calling it again before a save still shows nothing the page has not yet sent back.
    /// </summary>
    public static async Task<string> BuildJsonAsync(MainViewModel vm)
    {
        // An MCP server is listed by its display name when one is set, and by its internal name
        // otherwise. SaveMcpGrants later receives these same labels back.
        var mcpServers = ConfigService.GetExternalMcpServers()
            .Select(s => string.IsNullOrWhiteSpace(s.DisplayName) ? s.Name : s.DisplayName)
            .ToList();
        // The case-insensitive comparer makes directory keys that differ only in letter case land
        // in one entry. When that happens, the last grant list read wins.
        var grants = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in ConfigService.GetMcpWorkspaceGrants())
            grants[kvp.Key] = kvp.Value.ToList();
        // Task workspaces merge configured entries with the view model's history and the current
        // path. Only the first 50 of these reach the page, through the Take(50) near the end of
        // the snapshot.
        var taskWs = TaskWorkspaceCatalog
            .Build(ConfigService.TaskWorkspaces, vm.WorkspaceHistory, vm.WorkspacePath)
            .Select(w => new { name = w.Name, path = w.Path, isCurrent = w.IsCurrent, isTaskWorkspace = w.IsChecked })
            .ToList();

        // Stays null when the size read fails. The storage section then falls back to each item's
        // own size text, and storageStatsDetailed becomes false.
        StorageService.DataSizes? sizes = null;
        // Measuring data sizes must not block opening the settings page, so any failure here is
        // dropped.
        try { sizes = await StorageService.ReadDataSizesAsync(); } catch { }

        // 内置提示词列表
        var promptKeys = BuiltinPromptList();
        // The prompt viewer opens on clerk-task-mcp.md when that key exists. Otherwise it opens on
        // the first key, and on an empty key when the list is empty.
        var promptActive = promptKeys.Contains("clerk-task-mcp.md")
            ? "clerk-task-mcp.md"
            : promptKeys.FirstOrDefault() ?? "";

        // Anonymous object serialized as the page's settings model. For storage items, sizeText
        // picks the first matching case. The sessions item shows the database file size whenever
        // sizes were read. The log item shows the measured event bytes when they are above zero,
        // or a hint to recount when they are not. The temp item shows measured bytes above zero,
        // and every other case keeps the item's own text. canClear and canVacuum are fixed by key.
        var data = new
        {
            models = vm.Models.Where(m => !m.Disabled).Select(m => new { id = m.Id, name = m.DisplayName }).ToList(),
            selectedModel = vm.SelectedModel?.Id ?? "",
            workspace = vm.WorkspacePath,
            theme = ConfigService.Theme,
            zoom = vm.ChatZoomPercent,
            fontSize = ConfigService.FontSize,
            foldProcess = ConfigService.FoldProcessAll,
            allowRemoteControl = ConfigService.AllowRemoteControl,
            allowRemoteDesktop = ConfigService.AllowRemoteDesktop,
            remoteDesktopUnattended = ConfigService.RemoteDesktopUnattended,
            allowLockedUnlock = ConfigService.AllowLockedUnlock,
            lockServiceInstalled = LockServiceInstaller.IsInstalled,
            lockServiceRunning = LockServiceInstaller.IsRunning(),
            lockServiceVersion = LockServiceInstaller.InstalledHelperVersion,
            remoteServiceVersion = LockServiceInstaller.InstalledServiceVersion,
            remoteServiceNeedsUpdate = LockServiceInstaller.ServiceNeedsUpdate,
            remoteServiceUsable = LockServiceInstaller.IsUsable,
            lockServiceNeedsUpdate = LockServiceInstaller.AnyNeedsUpdate,
            skipHistory = ConfigService.SkipHistoryProcess,
            showFollowupQuestions = ConfigService.ShowReplyFollowups,
            richPaste = ConfigService.RichPasteMode,
            imagePaste = ConfigService.ImagePasteMode,
            resumeAuto = ConfigService.ResumeSessionsAuto,
            skipDelSession = ConfigService.SkipConfirmDeleteSession,
            skipDelSkill = ConfigService.SkipConfirmDeleteSkill,
            skipDelMessage = ConfigService.SkipConfirmDeleteMessage,
            autoAllow = ConfigService.AutoAllowPermission,
            soundEnabled = ConfigService.SoundEnabled,
            soundDone = ConfigService.SoundOnDone,
            soundQuestion = ConfigService.SoundOnQuestion,
            soundPermission = ConfigService.SoundOnPermission,
            soundError = ConfigService.SoundOnError,
            secretAutoUseSaved = ConfigService.SecretAutoUseSaved,
            secretSkipApproval = ConfigService.SecretSkipApproval,
            wecomAskChat = ConfigService.WeComAskForChatSessions,
            wecomAskTask = ConfigService.WeComAskForTaskSessions,
            clientVersion = vm.ClientVersion,
            serverVersion = vm.ServerCurrentVersionText,
            serverPort = 0,
            runtime = "",
            usage = BuildUsageText(),
            health = vm.BuildHealthText(),
            rootDir = ConfigService.HomeDir,
            logsDir = StorageService.LogsDir,
            dataSize = StorageService.FormatSize(StorageService.DirSize(ConfigService.DataHome)),
            logsSize = StorageService.FormatSize(StorageService.DirSize(StorageService.LogsDir)),
            logs = LogService.List().Select(f => new { name = f.Name, sizeText = f.SizeText }).ToList(),
            memory = ConfigService.LoadMemory(),
            securitySummary = SecurityPolicyService.HasPolicy ? "已下发安全策略（本机只读）" : "未下发策略",
            autoUpgrade = ConfigService.AutoUpgrade,
            logLevel = ConfigService.LogLevelSetting,
            workerEnabled = ConfigService.WorkerEnabled,
            storageAutoCleanDays = ConfigService.StorageAutoCleanDays,
            storageLastAutoCleanDate = ConfigService.StorageLastAutoCleanDate,
            storageStatsDetailed = sizes != null && sizes.Sessions.Bytes > 0,
            storageLastVacuumAt = ConfigService.StorageLastVacuumAt?.ToString("yyyy-MM-dd HH:mm") ?? "",
            storageLastVacuumFreed = ConfigService.StorageLastVacuumFreed > 0 ? StorageService.FormatSize(ConfigService.StorageLastVacuumFreed) : "",
            whitelist = ConfigService.GetPermissionWhitelist()
                .Select(w => new { id = w.Id, type = w.Type, directory = w.Directory }).ToList(),
            builtinPrompts = promptKeys,
            builtinPromptText = ReadBuiltinPrompt(promptActive),
            storageItems = StorageService.BuildItems().Select(i => new
            {
                key = i.Key,
                label = i.Label,
                detail = i.Detail,
                sizeText = i.Key == "sessions" && sizes != null
                    ? StorageService.FormatSize(sizes.File.DbBytes)
                    : i.Key == "log" && sizes != null && sizes.EventBytes > 0
                        ? StorageService.FormatSize(sizes.EventBytes)
                        : i.Key == "log"
                            ? "点击重新统计" // 服务端日志没有测过时，悬浮卡片应该让用户知道可以刷新。
                            : i.Key == "temp" && sizes != null && sizes.TempBytes > 0
                                ? StorageService.FormatSize(sizes.TempBytes)
                                : i.SizeText,
                canClear = i.Key is "sessions" or "log" or "logs" or "tool-output" or "recordings" or "temp",
                canVacuum = i.Key is "sessions" or "log",
            }).ToList(),
            capabilities = new { mcp = true, secrets = true, wecom = true },
            mcpServers,
            mcpGrants = grants,
            mcpSelected = "",
            taskWorkspaces = taskWs.Take(50).ToList(),
        };
        // The same options are reused here so this snapshot matches the shape that SaveJsonAsync
        // returns inside its envelope.
        return JsonSerializer.Serialize(data, Json);
    }

    /// <summary>
    /// Applies an edited snapshot in a fixed order. A key that is missing or null falls back to the
    /// current config value, so a partial JSON leaves the untouched settings as they are. If a
    /// value has the wrong JSON type, GetValue throws and the outer catch returns a Fail envelope.
    /// Steps applied before that point stay applied.
    /// </summary>
    public static async Task<string> SaveJsonAsync(MainViewModel vm, string json)
    {
        try
        {
            // Null input is parsed as an empty object, so every key then falls back to its current
            // value. A literal JSON null parses to a null root and is rejected on the next line.
            var root = JsonNode.Parse(json ?? "{}");
            if (root is null) return Fail("设置内容为空");
            var permissionModeChanged = false;

            // An empty or missing model id leaves the selected model unchanged.
            var modelId = root["selectedModel"]?.GetValue<string>() ?? "";
            if (!string.IsNullOrEmpty(modelId))
                vm.SelectModelById(modelId);

            // The font size is only applied together with a valid theme. With a missing or unknown
            // theme value, a changed fontSize is not applied here.
            var theme = root["theme"]?.GetValue<string>();
            var font = root["fontSize"]?.GetValue<string>() ?? ConfigService.FontSize;
            if (theme is "system" or "light" or "dark")
                vm.ApplyThemeAndFont(theme, font);

            // Zoom values of zero, negative or missing are ignored, so the current zoom is kept.
            var zoom = root["zoom"]?.GetValue<int>() ?? 0;
            if (zoom > 0) vm.SetChatZoomPercent(zoom);

            ConfigService.SaveReplyDisplaySettings(
                root["foldProcess"]?.GetValue<bool>() ?? ConfigService.FoldProcessAll,
                root["skipHistory"]?.GetValue<bool>() ?? ConfigService.SkipHistoryProcess);
            ConfigService.SaveShowReplyFollowups(
                root["showFollowupQuestions"]?.GetValue<bool>() ?? ConfigService.ShowReplyFollowups);

            // Paste modes outside the allowed sets are ignored rather than stored. The rich and
            // image paste modes each have their own allowed values.
            var rich = root["richPaste"]?.GetValue<string>();
            if (rich is "ask" or "formatted" or "plain")
                ConfigService.SaveSettings(rich);
            var imagePaste = root["imagePaste"]?.GetValue<string>();
            if (imagePaste is "ask" or "image" or "formatted" or "plain")
                ConfigService.SaveImagePasteMode(imagePaste);

            ConfigService.SaveResumeAuto(root["resumeAuto"]?.GetValue<bool>() ?? ConfigService.ResumeSessionsAuto);
            vm.SaveConfirmSkip(
                root["skipDelSession"]?.GetValue<bool>() ?? ConfigService.SkipConfirmDeleteSession,
                root["skipDelSkill"]?.GetValue<bool>() ?? ConfigService.SkipConfirmDeleteSkill,
                root["skipDelMessage"]?.GetValue<bool>() ?? ConfigService.SkipConfirmDeleteMessage);
            // Its return value only chooses the final message, telling the user that the
            // permission change needs a local service restart.
            permissionModeChanged = ConfigService.SaveAutoAllowPermission(
                root["autoAllow"]?.GetValue<bool>() ?? ConfigService.AutoAllowPermission);
            ConfigService.SaveSecretAutoUseSaved(
                root["secretAutoUseSaved"]?.GetValue<bool>() ?? ConfigService.SecretAutoUseSaved);
            ConfigService.SaveSecretSkipApproval(
                root["secretSkipApproval"]?.GetValue<bool>() ?? ConfigService.SecretSkipApproval);
            ConfigService.SaveSoundSettings(
                root["soundEnabled"]?.GetValue<bool>() ?? ConfigService.SoundEnabled,
                root["soundDone"]?.GetValue<bool>() ?? ConfigService.SoundOnDone,
                root["soundQuestion"]?.GetValue<bool>() ?? ConfigService.SoundOnQuestion,
                root["soundPermission"]?.GetValue<bool>() ?? ConfigService.SoundOnPermission,
                root["soundError"]?.GetValue<bool>() ?? ConfigService.SoundOnError);
            ConfigService.SaveWeComAskSettings(
                root["wecomAskChat"]?.GetValue<bool>() ?? ConfigService.WeComAskForChatSessions,
                root["wecomAskTask"]?.GetValue<bool>() ?? ConfigService.WeComAskForTaskSessions);
            ConfigService.SaveAutoUpgrade(root["autoUpgrade"]?.GetValue<bool>() ?? ConfigService.AutoUpgrade);
            // Read as a nullable int so a missing key skips the call entirely, while an explicit 0
            // is still passed on.
            var autoClean = root["storageAutoCleanDays"]?.GetValue<int>();
            if (autoClean is { } autoCleanDays)
                ConfigService.SetStorageAutoCleanDays(autoCleanDays);
            // A new log level is written first and then reloaded into LogService, so the change
            // takes effect without a restart.
            var logLevel = root["logLevel"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(logLevel))
            {
                ConfigService.SetLogLevel(logLevel);
                LogService.ReloadLevel();
            }
            var workerEnabled = root["workerEnabled"]?.GetValue<bool>() ?? ConfigService.WorkerEnabled;
            // ApplyWorkerEnabled runs only on an actual change, so saving other settings does not
            // restart or stop the worker.
            if (workerEnabled != ConfigService.WorkerEnabled)
            {
                ConfigService.SetWorkerEnabled(workerEnabled);
                vm.ApplyWorkerEnabled();
            }

            var allowRemoteControl = root["allowRemoteControl"]?.GetValue<bool>();
            // Acts only when the value changes. Turning it off disconnects every remote session,
            // and turning it on pushes a heartbeat soon so the server sees the new state.
            if (allowRemoteControl is { } rc && rc != ConfigService.AllowRemoteControl)
            {
                ConfigService.SetAllowRemoteControl(rc);
                if (!rc)
                    await vm.RemoteDisconnectAllAsync();
                else
                    await vm.PushWorkerHeartbeatSoonAsync();
            }

            var allowRemoteDesktop = root["allowRemoteDesktop"]?.GetValue<bool>();
            // Enabling runs in a fixed order: check the component version, start the installed
            // service if it is stopped, store the flag, send a heartbeat, then push the login
            // context. An early Fail return here leaves the flag off and skips the settings that
            // follow, including unattended mode, locked unlock and memory.
            if (allowRemoteDesktop is { } allow && allow != ConfigService.AllowRemoteDesktop)
            {
                if (allow)
                {
                    // 开启远程桌面时，若锁屏控制组件版本过低/缺文件 → 先提示更新，避免无声无息或断开。
                    if (LockServiceInstaller.IsInstalled && LockServiceInstaller.AnyNeedsUpdate)
                        return Fail(
                            "远程屏幕需要更新的锁屏控制组件：当前服务 " +
                            (string.IsNullOrWhiteSpace(LockServiceInstaller.InstalledServiceVersion)
                                ? "未知"
                                : LockServiceInstaller.InstalledServiceVersion) + " / 助手 " +
                            (string.IsNullOrWhiteSpace(LockServiceInstaller.InstalledHelperVersion)
                                ? "未知"
                                : LockServiceInstaller.InstalledHelperVersion) +
                            "，需要 " + LockServiceInstaller.RequiredServiceVersion + "。请先点「更新锁屏控制组件」" +
                            "完成更新后再开启。");

                    // When the service is not installed at all, enabling proceeds without trying
                    // to start anything.
                    if (LockServiceInstaller.IsInstalled && !LockServiceInstaller.IsRunning())
                    {
                        var (okSvc, msgSvc) = await LockServiceInstaller.StartAsync();
                        if (!okSvc)
                            return Fail("启动锁屏控制组件失败：" + msgSvc);
                    }

                    ConfigService.SetAllowRemoteDesktop(true);
                    await vm.PushWorkerHeartbeatSoonAsync();
                    // 顺带把当前登录上下文推送上去（此时锁屏组件已在线时更有机会成功）
                    try { await RemoteLoginContextBridge.PushAsync(vm.SiteUrlText); } catch { }
                }
                else
                {
                    // The flag is cleared before disconnecting, so nothing reads it as still
                    // allowed while sessions close.
                    ConfigService.SetAllowRemoteDesktop(false);
                    await vm.RemoteDesktopDisconnectAllAsync();
                }
            }

            var unattended = root["remoteDesktopUnattended"]?.GetValue<bool>();
            if (unattended is { } unattendedValue && unattendedValue != ConfigService.RemoteDesktopUnattended)
                ConfigService.SetRemoteDesktopUnattended(unattendedValue);

            // Turning the option off only records the preference. Turning it on makes sure the
            // service is running, installing it when missing or starting it when stopped, before
            // the preference is stored.
            var allowLo = root["allowLockedUnlock"]?.GetValue<bool>();
            if (allowLo is { } lo)
            {
                if (!lo)
                {
                    // 只记录偏好；卸载锁屏服务会触发 Windows 的 UAC 弹窗，绝不能在关开关时做
                    if (ConfigService.AllowLockedUnlock)
                    {
                        ConfigService.SetAllowLockedUnlock(false);
                    }
                }
                else
                {
                    if (!LockServiceInstaller.IsRunning())
                    {
                        bool installing = !LockServiceInstaller.IsInstalled;
                        // Item1 is the success flag and Item2 is the message shown when the action
                        // fails.
                        var action = installing
                            ? await LockServiceInstaller.InstallAsync(false)
                            : await LockServiceInstaller.StartAsync();
                        if (!action.Item1)
                        {
                            // The preference is reset before rebuilding the snapshot, so the
                            // returned settings show the toggle as off and the page can revert it.
                            ConfigService.SetAllowLockedUnlock(false);
                            // The rebuilt snapshot is parsed into a JsonNode so it is embedded as
                            // a nested object and not as an escaped string.
                            var rjsonFail = JsonNode.Parse(await BuildJsonAsync(vm));
                            return JsonSerializer.Serialize(new
                            {
                                success = false,
                                message = (installing ? "安装锁屏控制组件失败：" : "启动锁屏控制组件失败：") + action.Item2,
                                settings = rjsonFail,
                            }, Json);
                        }
                    }
                    if (!ConfigService.AllowLockedUnlock)
                        ConfigService.SetAllowLockedUnlock(true);
                }
            }

            var memory = root["memory"]?.GetValue<string>();
            // Any string, including an empty one, is saved and then synced into the instructions
            // config. Only a missing or null key skips this step.
            if (memory is not null)
            {
                ConfigService.SaveMemory(memory);
                ConfigService.SyncInstructionsConfig();
            }

            // The reply carries a rebuilt snapshot that reflects every change applied above,
            // including any value a service adjusted.
            var outJson = JsonNode.Parse(await BuildJsonAsync(vm));
            var message = permissionModeChanged
                ? "已保存：权限变更需重启本地服务后生效"
                : "已保存";
            return JsonSerializer.Serialize(new { success = true, message, settings = outJson }, Json);
        }
        catch (Exception ex)
        {
            LogService.Error("[HtmlSettings] save failed: " + ex.Message);
            return Fail("保存失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Blank paths are ignored. Otherwise the path is added to the task workspaces when on is true
    /// and removed when it is false.
    /// </summary>
    public static void ToggleTaskWorkspace(string path, bool on)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        if (on)
            ConfigService.AddTaskWorkspace(path);
        else
            ConfigService.RemoveTaskWorkspace(path);
    }

    /// <summary>
    /// Wraps the installer's success flag and message in the same Ok or Fail envelope that the save
    /// path uses.
    /// </summary>
    public static async Task<string> LockServiceUpdateAsync()
    {
        var (ok, message) = await LockServiceInstaller.UpdateAsync();
        return ok ? Ok(message) : Fail(message);
    }

    public static async Task<string> ClientCheckAsync()
    {
        // Read before the try block so the failure reply can still report the running version.
        var current = ClientUpdateService.CurrentVersionText;
        try
        {
            var r = await ClientUpdateService.CheckForUpdateAsync();
            // An empty latest version is replaced with the current one, so the page never shows a
            // blank latest field.
            var latest = string.IsNullOrWhiteSpace(r.LatestVersion) ? r.CurrentVersion : r.LatestVersion;
            return JsonSerializer.Serialize(new
            {
                supported = r.Supported,
                current = r.CurrentVersion,
                latest,
                hasUpdate = r.HasUpdate,
                required = r.IsUpdateRequired,
                error = r.Error,
            }, Json);
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new
            {
                supported = false,
                current,
                latest = "",
                hasUpdate = false,
                required = false,
                error = "检查失败：" + ex.Message,
            }, Json);
        }
    }

    /// <summary>
    /// Upgrades stop early for a non-ClickOnce build, a view model or window that is not ready, a
    /// failed update check, or no new version. Only after all of these pass does the download
    /// start.
    /// </summary>
    public static async Task<string> ClientUpgradeAsync(MainViewModel vm, MainWindow window)
    {
        try
        {
            if (!ClientUpdateService.IsClickOnceDeployed)
                return Fail("当前为本地构建（非 ClickOnce 安装），不支持在线升级；请从官网下载安装包。");
            if (vm is null || window is null)
                return Fail("客户端尚未就绪，请稍后重试。");

            // 只在确认有新版时才继续。
            var check = await ClientUpdateService.CheckForUpdateAsync();
            if (!string.IsNullOrWhiteSpace(check.Error))
                return Fail("检查更新失败：" + check.Error);
            if (!check.HasUpdate)
                return Fail("已是最新版本 " + check.CurrentVersion + "。");

            // 退出前先做清理；失败不阻断升级。
            try { await vm.PrepareClientUpgradeAsync(); }
            catch (Exception ex) { LogService.Warn("[settings-upgrade] prepare failed: " + ex.Message); }

            // ⚠️ 必须异步并发，不能 await：BeginUpgradeAsync() 要“退出程序并重启”，
            // 所以前端会在等回复时进程就被杀掉，await 回包永远收不到。
            _ = window.Dispatcher.InvokeAsync(async () =>
            {
                // The dispatched task is discarded, so this try block is the only place its
                // exceptions are logged. Without it they would be lost.
                try
                {
                    var error = await ClientUpdateService.BeginUpgradeAsync(s => LogService.Write("[settings-upgrade] " + s));
                    if (!string.IsNullOrEmpty(error))
                    {
                        LogService.Warn("[settings-upgrade] failed: " + error);
                        // An upgrade that returns an error message, instead of restarting, is
                        // shown on the settings page as status text.
                        vm.NotifySettingsStatus(error);
                    }
                }
                catch (Exception ex)
                {
                    LogService.Error("[settings-upgrade] failed: " + ex.Message);
                }
            });
            // Returned at once while the upgrade is still queued on the dispatcher, so the page
            // gets its reply before the process may exit.
            return Ok("正在下载并安装新版本，完成后会自动重启客户端…");
        }
        catch (Exception ex)
        {
            return Fail("升级失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Returns plain text, not JSON. It gives the latest server version, the up-to-date text when
    /// the lookup returns null, or an error message.
    /// </summary>
    public static async Task<string> ServerCheckAsync()
    {
        try
        {
            var v = await ServerProvisioner.GetLatestAsync();
            return v?.Version ?? "已是最新";
        }
        catch (Exception ex)
        {
            return "检查失败：" + ex.Message;
        }
    }

    public static async Task<string> RuntimeCheckAsync(string kind)
    {
        try
        {
            // Any kind other than python, compared ignoring case, is treated as Node, including
            // null or unknown values.
            var runtimeKind = string.Equals(kind, "python", StringComparison.OrdinalIgnoreCase) ? RuntimeKind.Python : RuntimeKind.Node;
            var r = await RuntimeProvisioner.GetStatusAsync(runtimeKind);
            // A null or unavailable status shows as not installed. Otherwise the text is the
            // version followed by the source label in full-width brackets.
            return r is null || !r.IsAvailable ? "未安装" : r.Version + "（" + r.SourceLabel + "）";
        }
        catch (Exception ex)
        {
            return "检查失败：" + ex.Message;
        }
    }

    public static async Task<string> RuntimeInstallAsync(MainViewModel vm, string kind)
    {
        try
        {
            if (vm is null)
                return "客户端尚未就绪，请稍后重试。";
            var runtimeKind = string.Equals(kind, "python", StringComparison.OrdinalIgnoreCase)
                ? RuntimeKind.Python
                : RuntimeKind.Node;
            // Installation runs on the UI thread. When this call arrives from another thread, it
            // is marshalled through the dispatcher. When there is no WPF application, it runs
            // directly.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
                return await await dispatcher.InvokeAsync(() => vm.InstallRuntimeAsync(runtimeKind)).Task;
            return await vm.InstallRuntimeAsync(runtimeKind);
        }
        catch (Exception ex)
        {
            return "安装失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Builds a plain-text report in a fixed order. The order is a header line, the local server
    /// version, the last 200 lines of today's client log, the newest server error and output logs,
    /// then opencode.log. The user picks where to save it.
    /// </summary>
    public static async Task<string> ExportLogReportAsync()
    {
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Clerk · {Environment.MachineName} · {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine("clerkbit-server " + (ServerProvisioner.FindLatestLocal()?.Version ?? "(未安装)"));
            sb.AppendLine();
            var today = LogService.DailyPath();
            if (File.Exists(today)) sb.AppendLine(LogService.ReadTail(today, 200));
            // Each optional log section has its own try block, so an unreadable server log only
            // drops that section and the rest of the report is still built.
            try
            {
                var logDir = LogService.ServerLogDir;
                if (Directory.Exists(logDir))
                {
                    // Sorting by last write time, newest first, and taking one keeps only the most
                    // recent file for each pattern.
                    foreach (var file in Directory.GetFiles(logDir, "serve-*.err.log")
                                 .OrderByDescending(File.GetLastWriteTime).Take(1))
                    { sb.AppendLine(); sb.AppendLine("--- " + Path.GetFileName(file) + " ---"); sb.AppendLine(LogService.ReadTail(file, 200)); }
                    foreach (var file in Directory.GetFiles(logDir, "serve-*.out.log")
                                 .OrderByDescending(File.GetLastWriteTime).Take(1))
                    { sb.AppendLine(); sb.AppendLine("--- " + Path.GetFileName(file) + " ---"); sb.AppendLine(LogService.ReadTail(file, 200)); }
                }
            }
            catch { }
            try
            {
                var opencodeLogPath = Path.Combine(ConfigService.DataHome, "opencode", "log", "opencode.log");
                if (File.Exists(opencodeLogPath)) { sb.AppendLine(); sb.AppendLine("--- opencode.log ---"); sb.AppendLine(LogService.ReadTail(opencodeLogPath, 200)); }
            }
            catch { }
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName = $"clerk-report-{DateTime.Now:yyyyMMdd-HHmmss}.txt",
                Filter = "文本文件|*.txt",
            };
            // Closing or cancelling the dialog returns the cancelled text and writes nothing.
            if (dlg.ShowDialog() != true) return "已取消";
            File.WriteAllText(dlg.FileName, sb.ToString());
            return "已导出汇总报告";
        }
        catch (Exception ex) { return "导出失败：" + ex.Message; }
    }

    /// <summary>
    /// Runs synchronously because the dialog is modal. It is wrapped in Task.FromResult to match
    /// the async signatures of the other bridge calls.
    /// </summary>
    public static Task<string> SaveLogAsync(string? name)
    {
        try
        {
            // A null name is resolved as empty. An unresolved path or a file that no longer exists
            // gives the not-found text before any dialog opens.
            var path = LogService.Resolve(name ?? "");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return Task.FromResult("日志不存在");
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName = Path.GetFileName(path),
                Filter = "日志文件|*.log|所有文件|*.*",
            };
            if (dlg.ShowDialog() != true) return Task.FromResult("已取消");
            // Overwrite is allowed, so picking an existing file name in the dialog replaces that
            // file.
            File.Copy(path, dlg.FileName, true);
            return Task.FromResult("已下载：" + Path.GetFileName(dlg.FileName));
        }
        catch (Exception ex) { return Task.FromResult("下载失败：" + ex.Message); }
    }

    private static List<string> BuiltinPromptList() => ConfigService.BuiltinPromptKeys();

    // MCP 提示词：客户端内置的系统级内容（只读）。
    public static string ReadBuiltinPrompt(string key) => ConfigService.ReadBuiltinPromptText(key);

    public static async Task<string> VacuumDatabaseAsync(MainViewModel vm)
    {
        try
        {
            // NotifySettingsStatus is passed as the progress callback, so the page shows status
            // updates while the vacuum runs.
            var result = await vm.VacuumDatabaseAsync(vm.NotifySettingsStatus);
            // A failure with no error text is reported with an unknown-reason message instead of
            // an empty one.
            if (!result.Ok) return "压缩失败：" + (string.IsNullOrWhiteSpace(result.Error) ? "未知原因" : result.Error);

            // For example, BeforeBytes and AfterBytes are shown as two formatted sizes joined by
            // an arrow. A failed local service restart is appended without turning the result into
            // a failure.
            var message = $"已压缩数据库：{StorageService.FormatSize(result.BeforeBytes)} → {StorageService.FormatSize(result.AfterBytes)}";
            if (!string.IsNullOrWhiteSpace(result.RestartError))
                message += "；本地服务重启失败：" + result.RestartError;
            return message;
        }
        catch (Exception ex) { return "压缩失败：" + ex.Message; }
    }

    public static async Task<string> ClearStorageAsync(MainViewModel vm, string key)
    {
        try
        {
            // The key is lower-cased and null becomes empty. Keys other than the five cases below
            // fall through to the not-supported message.
            switch ((key ?? "").ToLowerInvariant())
            {
                case "log":
                {
                    // Server-side log cleanup reports deleted rows, session groups and freed
                    // bytes, and returns its own error text on failure.
                    var result = await StorageService.ClearLogAllAsync();
                    return result.Ok
                        ? $"已清理 {result.DeletedRows} 条服务端日志（{result.Sessions} 组），释放 {StorageService.FormatSize(result.FreedBytes)}"
                        : $"清理失败：{result.Error}";
                }
                case "logs":
                {
                    var r = await StorageService.ClearLogsAsync();
                    return $"已清理 {r.Files} 个文件，释放 {StorageService.FormatSize(r.Bytes)}";
                }
                case "tool-output":
                {
                    var r = await StorageService.ClearToolOutputAsync();
                    return $"已清理 {r.Files} 个文件，释放 {StorageService.FormatSize(r.Bytes)}";
                }
                case "recordings":
                {
                    var r = await StorageService.ClearRecordingsAsync();
                    return $"已清理 {r.Files} 个文件，释放 {StorageService.FormatSize(r.Bytes)}";
                }
                case "temp":
                {
                    var r = await StorageService.ClearTempAsync();
                    return $"已清理 {r.Files} 个文件，释放 {StorageService.FormatSize(r.Bytes)}";
                }
            }
            return "该目录不支持一键清理";
        }
        catch (Exception ex) { return "清理失败：" + ex.Message; }
    }

    public static async Task<string> StorageRecountAsync()
    {
        try
        {
            // Forces a fresh database measurement and returns the counts and formatted sizes as
            // JSON with ok set to true. Any exception gives ok set to false with the exception
            // message.
            var s = await StorageService.ReadDataSizesAsync(forceDbMeasure: true);
            return JsonSerializer.Serialize(new
            {
                ok = true,
                db = StorageService.FormatSize(s.File.DbBytes),
                sessions = s.Sessions.Sessions,
                messages = s.Sessions.Messages,
                parts = s.Sessions.Parts,
                sessionsText = StorageService.FormatSize(s.Sessions.Bytes),
                eventRows = s.EventRows,
                eventText = StorageService.FormatSize(s.EventBytes),
                tempText = StorageService.FormatSize(s.TempBytes),
            }, Json);
        }
        catch (Exception ex) { return JsonSerializer.Serialize(new { ok = false, message = ex.Message }, Json); }
    }

    public static async Task<string> StorageCleanEstimateAsync(MainViewModel vm, int days)
    {
        try
        {
            // The cutoff is today minus the given number of days. For example, 7 days gives
            // today's date minus 7, while 0 or a negative count uses today.
            var date = days <= 0 ? DateTime.Today : DateTime.Today.AddDays(-days);
            // The current session id is passed along with the cutoff date to the estimate.
            var stats = await StorageService.EstimateSessionsBeforeAsync(date, vm.CurrentSessionId);
            return JsonSerializer.Serialize(new
            {
                ok = true,
                before = date.ToString("yyyy-MM-dd"),
                sessions = stats.Sessions,
                messages = stats.Messages,
                sizeText = StorageService.FormatSize(stats.Bytes),
            }, Json);
        }
        catch (Exception ex) { return JsonSerializer.Serialize(new { ok = false, message = ex.Message }, Json); }
    }

    public static async Task<string> StorageCleanRunAsync(MainViewModel vm, int days)
    {
        try
        {
            // Uses the same cutoff rule as the estimate, so the previewed date matches the one
            // actually used for deletion.
            var date = days <= 0 ? DateTime.Today : DateTime.Today.AddDays(-days);
            var result = await vm.DeleteSessionsBeforeAsync(date);
            return JsonSerializer.Serialize(new
            {
                ok = result.Ok,
                message = result.Error ?? "",
                deleted = result.DeletedSessions,
                messages = result.DeletedMessages,
                freed = StorageService.FormatSize(result.FreedBytes),
            }, Json);
        }
        catch (Exception ex) { return JsonSerializer.Serialize(new { ok = false, message = ex.Message }, Json); }
    }

    public static string AddWhitelist(string type, string directory)
    {
        // A null type is stored as the wildcard and a null directory as empty. Success returns an
        // envelope with an empty message.
        try { ConfigService.AddPermissionWhitelist(type ?? "*", directory ?? ""); return JsonSerializer.Serialize(new { success = true, message = "" }, Json); }
        catch (Exception ex) { return Fail("添加失败：" + ex.Message); }
    }

    public static string RemoveWhitelist(string id)
    {
        // A null id is passed on as empty. An exception from the config service becomes a Fail
        // envelope.
        try { ConfigService.RemovePermissionWhitelist(id ?? ""); return JsonSerializer.Serialize(new { success = true, message = "" }, Json); }
        catch (Exception ex) { return Fail("撤销失败：" + ex.Message); }
    }

    public static string PermissionSync()
    {
        // Fixed text shown to the user and no sync is triggered. The permission policy itself
        // comes from SecurityPolicyService, which this page only displays.
        return "策略由服务端下发，本机只读（5 分钟自动同步）";
    }

    public static string ReadLog(string name)
    {
        try
        {
            // Returns the last 300 lines. Only an empty resolved path is reported as missing here,
            // and other read errors become the read-failed text.
            var path = LogService.Resolve(name ?? "");
            return string.IsNullOrEmpty(path) ? "日志不存在" : LogService.ReadTail(path, 300);
        }
        catch (Exception ex) { return "读取失败：" + ex.Message; }
    }

    /// <summary>保存某工作目录已启用的第三方 MCP（namesJson 为服务器显示名 JSON 数组）。</summary>
    public static string SaveMcpGrants(string directory, string namesJson)
    {
        try
        {
            // A blank directory is rejected before any parsing.
            if (string.IsNullOrWhiteSpace(directory))
                return Fail("请选择目录");
            var names = new List<string>();
            // Null input is parsed as an empty array. Blank entries are skipped, and a non-string
            // entry throws and becomes a Fail envelope.
            var arr = JsonNode.Parse(namesJson ?? "[]")?.AsArray();
            if (arr is not null)
            {
                foreach (var n in arr)
                {
                    var v = n?.GetValue<string>();
                    if (!string.IsNullOrWhiteSpace(v))
                        names.Add(v!);
                }
            }
            // The list is always passed on, so an empty array is stored as an empty grant list for
            // that directory.
            ConfigService.SetMcpWorkspaceGrants(directory, names);
            return JsonSerializer.Serialize(new { success = true, message = "" }, Json);
        }
        catch (Exception ex)
        {
            return Fail("保存失败：" + ex.Message);
        }
    }

    public static string ClearTemp()
    {
        try
        {
            // Synchronous variant that empties the temp directory and reports the file count and
            // the freed size.
            var r = StorageService.ClearDirectory(StorageService.TempDir);
            return $"已清理 {r.Files} 个文件，释放 {StorageService.FormatSize(r.Bytes)}";
        }
        catch (Exception ex) { return "清理失败：" + ex.Message; }
    }

    public static void OpenDir(string dir)
    {
        try
        {
            // A blank path is ignored. A missing directory is created first, so Explorer always
            // has something to open.
            if (string.IsNullOrWhiteSpace(dir)) return;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // The path is quoted so directories with spaces open as one argument. Failures are
            // only logged, because this call returns nothing.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
        }
        catch (Exception ex) { LogService.Error("[HtmlSettings] open dir failed: " + ex.Message); }
    }

    public static async Task<string> GetChangelogAsync(MainViewModel vm)
    {
        try
        {
            var api = vm.ChangelogApi;
            // Without a changelog API the page gets the not-logged-in text instead of a request.
            if (api is null) return "未登录";
            var range = await api.GetRangeAsync(null, null, 5);
            var sb = new StringBuilder();
            foreach (var release in range)
            {
                // Trim removes the trailing separator spaces when the release has no theme.
                sb.AppendLine((release.Version + "   " + release.Date + "   " + release.Theme).Trim());
                foreach (var i in release.Items)
                {
                    sb.AppendLine("  • " + i.Text);
                    foreach (var d in i.Details) sb.AppendLine("      - " + d);
                }
                sb.AppendLine();
            }
            // An empty range leaves the builder empty, and that case gets the no-changelog text.
            return sb.Length == 0 ? "暂无更新日志" : sb.ToString();
        }
        catch (Exception ex) { return "读取失败：" + ex.Message; }
    }

    /// <summary>
    /// Formats today, month and total credits from the cache, each on its own line, with the local
    /// update time in HH:mm. A stale cache adds a note that the last data is shown. A cache that is
    /// not loaded yet gives the loading text, and any exception gives a dash.
    /// </summary>
    private static string BuildUsageText()
    {
        try
        {
            var credits = CreditsCache.Current;
            if (credits is null) return "积分数据获取中…";
            var stale = CreditsCache.Stale ? "（更新失败，显示上次数据）" : "";
            return $"今天  {FormatCredits(credits.TodayCredits)}\n" +
                   $"本月  {FormatCredits(credits.MonthCredits)}\n" +
                   $"累计  {FormatCredits(credits.TotalCredits)}" +
                   $"\n更新于 {credits.AsOf.ToLocalTime():HH:mm}{stale}";
        }
        catch { return "—"; }
    }

    /// <summary>
    /// Scales by thousands with two decimals. For example, 1,234,567 gives 1.23M and 1,500 gives
    /// 1.50K. Values below 1,000, including negative values, use grouped digits, so 999 gives 999.
    /// </summary>
    private static string FormatCredits(long n)
    {
        if (n >= 1000000000) return (n / 1000000000.0).ToString("0.00") + "B";
        if (n >= 1000000) return (n / 1000000.0).ToString("0.00") + "M";
        if (n >= 1000) return (n / 1000.0).ToString("0.00") + "K";
        return n.ToString("N0");
    }

    /// <summary>
    /// Ok and Fail share one envelope shape, success plus message, which the page checks for the
    /// outcome of an action.
    /// </summary>
    private static string Fail(string message) => JsonSerializer.Serialize(new { success = false, message }, Json);
    private static string Ok(string message) => JsonSerializer.Serialize(new { success = true, message }, Json);
}
