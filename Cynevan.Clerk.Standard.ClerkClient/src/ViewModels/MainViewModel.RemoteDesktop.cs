/*
 * Runs both ends of the remote desktop feature. As the target, request notifications and a resume
 * poller start one RemoteDesktopHost per session after stopping any others. Those hosts are
 * tracked in _rdHosts and _rdHostControllers, which the close handler and disconnect-all clear
 * along with the window-title marker. As the controller, RemoteDesktopOpenAsync creates a session,
 * polls until it is accepted, gets a ticket and connects the single RemoteDesktopClient kept in
 * _rdClient. Page input and unlock requests go through that client, and RemoteDesktopCloseAsync
 * tears it down. Unlock attempts are serialised under _rdUnlockSync by a token that a watchdog
 * checks before acting.
 */
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Services.Remote;
using Cynevan.Clerk.Standard.ClerkClient.Services.RemoteDesktop;
using Cynevan.Clerk.Standard.ClerkClient.Views;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Cynevan.Clerk.Standard.ClerkClient.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Works on the screen-sharing hosts in _remoteHosts, not the desktop hosts in _rdHosts. It
    /// loops over a copy, so changes to the dictionary during the awaits do not disturb the loop.
    /// </summary>
    public async Task RemoteDisconnectAllAsync()
    {
        foreach (var host in _remoteHosts.Values.ToList())
        {
            // A failed server close is swallowed so the local host is still stopped.
            try { await RemoteApi.CloseAsync(host.Sid, "target-disabled"); } catch { }
            await StopRemoteHostAsync(host, "target-disabled");
        }
    }

    /// <summary>
    /// Without a window this returns a completed task, so callers can always await it.
    /// </summary>
    private Task RunUi(string script) => _window?.RunScriptAsync(script) ?? Task.CompletedTask;

    public string SiteUrlText => SiteUrl;

    /// <summary>
    /// Built on first use from the token service and the SiteUrl of that moment, then reused; a
    /// later change to SiteUrl does not reach the cached instance.
    /// </summary>
    private RemoteDesktopApiService RdApi =>
            _rdApi ??= new RemoteDesktopApiService(_tokenService!, SiteUrl);

    private readonly SemaphoreSlim _rdHostStartGate = new(1, 1);

    /// <summary>
    /// Acts on a request for this machine to be shown. RefId must parse as the session GUID or the
    /// request is dropped silently. Body "view", in any case, means view-only; any other value
    /// means full control.
    /// </summary>
    private async Task HandleRemoteDesktopRequestAsync(NotifyPayload p)
    {
        // 总开关关闭 → 整个远端桌面能力停用，不起被控端 host。
        if (!ConfigService.AllowRemoteDesktop) { DebugLog("[rd] request ignored (allowRemoteDesktop=false) from " + p.Title); return; }
        if (!Guid.TryParse(p.RefId ?? "", out var sid)) return;
        // Title carries the controller's machine name; a blank one gets a generic label.
        var controllerMachine = string.IsNullOrWhiteSpace(p.Title) ? "另一台设备" : p.Title;
        var controllerKey = p.ControllerKey ?? "";
        var viewOnly = string.Equals(p.Body, "view", StringComparison.OrdinalIgnoreCase);
        try { await StartRemoteDesktopHostAsync(sid, controllerMachine, controllerKey, viewOnly); }
        catch (Exception ex)
        {
            DebugLog("[rd] host start failed: " + ex.Message);
            // If the host fails to start, the server is told the session ended with
            // "target-error".
            try { await RdApi.CloseAsync(sid, "target-error"); } catch { }
        }
    }

    // 启动后一段时间内定期重读 active 会话，为指向本机、尚未起 host 的会话补起被控端 host。
    public void StartRemoteDesktopResumeWatcher()
    {
        // Cancels any earlier watcher so only one poll loop runs at a time.
        try { _rdResumeCts?.Cancel(); } catch { }
        _rdResumeCts = new System.Threading.CancellationTokenSource();
        var ct = _rdResumeCts.Token;
        _ = Task.Run(async () =>
        {
            // At most 30 rounds two seconds apart, so about a minute plus the time each round
            // takes. A failing round is ignored, and cancellation during the delay ends the loop.
            for (var i = 0; i < 30 && !ct.IsCancellationRequested; i++)
            {
                try { await ResumePendingDesktopSessionsAsync(); } catch { }
                try { await Task.Delay(2000, ct); } catch { break; }
            }
        });
    }

    public async Task ResumePendingDesktopSessionsAsync()
    {
        // Skipped when not logged in, when remote desktop is disabled, or when this machine has no
        // worker id or reported name.
        if (_tokenService is null || !ConfigService.AllowRemoteDesktop) return;
        var selfWorker = ConfigService.WorkerId;
        if (selfWorker is null) return; // 未登记工作器，跳过
        var selfMachine = ConfigService.ReportMachineName ?? "";
        if (string.IsNullOrWhiteSpace(selfMachine)) return;
        var list = await RdApi.GetActiveAsync();
        foreach (var it in list)
        {
            // Only Pending sessions aimed at this worker id and this machine name
            // (case-insensitive), with no host running yet, are picked up. Resumed hosts get an
            // empty controller key.
            if (it.State != RdState.Pending) continue;
            if (it.TargetWorkerId != selfWorker.Value) continue;
            if (!string.Equals(it.TargetMachineName, selfMachine, StringComparison.OrdinalIgnoreCase)) continue;
            if (_rdHosts.ContainsKey(it.Id)) continue;
            DebugLog($"[rd] resume pending sid={it.Id} controller={it.ControllerMachineName}");
            await StartRemoteDesktopHostAsync(it.Id, it.ControllerMachineName, "", it.ViewOnly);
        }
    }

    /// <summary>
    /// A sid that already has a host is ignored. Otherwise every other desktop host is stopped
    /// (onlyDifferentController false, so even the same controller is kicked) and so are the
    /// screen-sharing hosts.
    /// </summary>
    private async Task StartRemoteDesktopHostAsync(Guid sid, string controllerMachine, string controllerKey, bool requestedViewOnly)
    {
        if (_tokenService is null || _window is null) return;
        await _rdHostStartGate.WaitAsync();
        RemoteDesktopHost host;
        try
        {
            if (_rdHosts.ContainsKey(sid)) return;   // 已有，别重复起
            await KickOtherRemoteDesktopHostsAsync(sid, controllerMachine, controllerKey, onlyDifferentController: false);
            await KickOtherRemoteHostsAsync(sid, controllerMachine, controllerKey, true);
            // One UI object bound to the window dispatcher is created once and shared by all hosts.
            var ui = _rdUi ??= new WpfRemoteDesktopUi(_window.Dispatcher);
            var source = new GdiScreenSource();
            var encoder = new TileEncoder();
            host = new RemoteDesktopHost(RdApi, ui, source, encoder, ToWsUrl(SiteUrl));
            // The host is registered before StartAsync, so a second request for the same sid
            // arriving during start-up returns early.
            _rdHosts[sid] = host;
            _rdHostControllers[sid] = (controllerMachine ?? "", controllerKey ?? "");
            host.OnClosed += reason => OnRemoteDesktopHostClosed(sid, host, reason);
            SetRemoteDesktopTitle(true);
        }
        finally { _rdHostStartGate.Release(); }
        // On failure the host is removed from both maps and disposed, and the exception goes back
        // to the caller.
        try { await host.StartAsync(sid, controllerMachine, requestedViewOnly); }
        catch
        {
            _rdHostControllers.Remove(sid);
            if (_rdHosts.TryGetValue(sid, out var current) && ReferenceEquals(current, host)) _rdHosts.Remove(sid);
            try { host.Dispose(); } catch { }
            if (_rdHosts.Count == 0) SetRemoteDesktopTitle(false);
            throw;
        }
    }

    /// <summary>
    /// Iterates a copy of _rdHosts because entries may leave the maps while StopAsync is awaited.
    /// </summary>
    private async Task KickOtherRemoteDesktopHostsAsync(Guid keepSid, string controllerMachine, string controllerKey,
        bool onlyDifferentController)
    {
        // 新远端桌面会话启动前先停掉本机其它会话 host，避免两个控制端/两次连接同时写桌面。
        foreach (var kv in _rdHosts.ToList())
        {
            // The session being started is never stopped.
            if (kv.Key == keepSid) continue;
            // onlyDifferentController 时，同一控制端（机器名与凭据都相同）的会话保留。
            if (onlyDifferentController &&
                _rdHostControllers.TryGetValue(kv.Key, out var previous) &&
                SameRemoteController(previous.Machine, previous.Key, controllerMachine, controllerKey))
                continue;
            // Reason "taken-over" is passed to the stopped host; its controller record is removed
            // right after.
            try { await kv.Value.StopAsync("taken-over"); } catch { }
            _rdHostControllers.Remove(kv.Key);
        }
    }

    /// <summary>
    /// Runs from the host's OnClosed event. It removes the session from both maps and disposes the
    /// host. The title marker is cleared only once the last host is gone.
    /// </summary>
    private void OnRemoteDesktopHostClosed(Guid sid, RemoteDesktopHost host, string reason)
    {
        _rdHosts.Remove(sid);
        _rdHostControllers.Remove(sid);
        try { host.Dispose(); } catch { }
        if (_rdHosts.Count == 0) SetRemoteDesktopTitle(false);
        DebugLog($"[rd] host closed sid={sid} reason={reason}");
    }

    private void SetRemoteDesktopTitle(bool on)
    {
        // 被控端远端桌面进行中时在窗口标题加提示，结束后收掉。
        try
        {
            // Invoke runs synchronously on the UI thread, so the title is updated before this
            // returns.
            _window?.Dispatcher?.Invoke(() =>
            {
                if (_window is null) return;
                // The marker is stripped before it is re-added, so repeated calls never stack it:
                // "Clerk Bit[远程桌面中]" becomes "Clerk Bit" and then gets one marker back. A null
                // title falls back to "Clerk Bit".
                var baseTitle = (_window.Title ?? "Clerk Bit").Replace("[远程桌面中]", "");
                _window.Title = on ? baseTitle + "[远程桌面中]" : baseTitle;
            });
        }
        catch { }
    }

    /// <summary>
    /// Stops every desktop host with "target-disabled", then empties both maps and clears the title
    /// marker.
    /// </summary>
    public async Task RemoteDesktopDisconnectAllAsync()
    {
        foreach (var host in _rdHosts.Values.ToList())
            try { await host.StopAsync("target-disabled"); } catch { }
        _rdHosts.Clear();
        _rdHostControllers.Clear();
        SetRemoteDesktopTitle(false);
    }

    // ---- 控制端（屏幕共享）----

    // 由站点地址推出 WebSocket 地址：https → wss，http → ws。
    private static string ToWsUrl(string siteUrl)
    {
        try { var u = new Uri(siteUrl); return (u.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws") + "://" + u.Authority; }
        catch { return siteUrl.Replace("https://", "wss://").Replace("http://", "ws://").TrimEnd('/'); }
    }

    /// <summary>创建会话→等 accept→拿票据→连 WebSocket；通过 Dispatcher 把状态发回网页。</summary>
    public async Task<string> RemoteDesktopOpenAsync(string workerId, string machineName, int acceptTimeoutSeconds = 30)
    {
        // Every failure after this point, including the connect timeout, lands in the outer catch,
        // which runs the full close and returns a described message.
        try
        {
        DebugLog($"[rd] open begin worker={workerId} machine={machineName} token={(_tokenService != null)} hosts={_rdHosts.Count} client={(_rdClient != null)}");
        if (_tokenService is null) return NotOkJson("尚未登录，请先登录。");
        // A non-null _rdClient means a controller session already exists; only one is allowed at a
        // time.
        if (_rdClient is not null) return NotOkJson("已有一个远端桌面会话，请先关闭。");
        if (!Guid.TryParse(workerId, out var wid)) return NotOkJson("目标机器标识无效，请刷新列表后重试。");
        // Opening a session to this machine's own reported name is refused.
        if (string.Equals(machineName, ConfigService.ReportMachineName, StringComparison.OrdinalIgnoreCase))
            return NotOkJson("不能查看本机桌面，请选择其它机器。");
        DebugLog("[rd] open step=create-begin");
        var resp = await RdApi.CreateAsync(wid, false, 0, ConfigService.ReportMachineName, ConfigService.WorkerId, ClientVersion);
        DebugLog($"[rd] open step=create-ok sid={resp.Id}");
        // _rdControllerSid also works as the cancel flag: RemoteDesktopCloseAsync sets it to
        // Guid.Empty, and the later checks return "会话已取消".
        _rdControllerSid = resp.Id;
        _rdTargetWorkerId = workerId;
        await PostRdAsync(new { t = "rd-state", state = "connecting", reason = "", monitors = new JsonArray(), viewOnly = false });

        // 等对端 accept（也可能直接被拒）
        bool accepted = false;
        // Polls once a second, acceptTimeoutSeconds times (default 30, so about 30 s). A null
        // reply counts as not yet answered, and view-only is taken from the accepted session.
        for (int i = 0; i < acceptTimeoutSeconds; i++)
        {
            await Task.Delay(1000);
            if (_rdControllerSid == Guid.Empty) return NotOkJson("会话已取消。");
            var info = await RdApi.GetAsync(_rdControllerSid);
            if (info is null) continue;
            if (info.State == RdState.Active) { accepted = true; _rdViewOnly = info.ViewOnly; break; }
            if (info.State == RdState.Rejected || info.State == RdState.Closed) return NotOkJson("对端拒绝了远程桌面会话。");
        }
        if (!accepted)
        {
            // On timeout the server session is closed with "accept-timeout" and the sid is
            // cleared.
            try { await RdApi.CloseAsync(_rdControllerSid, "accept-timeout"); } catch { }
            _rdControllerSid = Guid.Empty;
            return NotOkJson($"等待对端接受超时（{acceptTimeoutSeconds}s）。");
        }

        string wsUrl = $"{ToWsUrl(SiteUrl)}/ws/rd?sid={_rdControllerSid}&role=controller";
        DebugLog("[rd] open step=ticket-begin");
        // The ticket is requested only after acceptance. The sid is checked again afterwards
        // because a close may have happened during the await.
        var ticketInfo = await RdApi.TicketAsync(_rdControllerSid, "controller"); // 一次性票据
        DebugLog($"[rd] open step=ticket-ok");
        if (_rdControllerSid == Guid.Empty) return NotOkJson("会话已取消。");
        var client = new RemoteDesktopClient();
        client.OnMessage += OnRdControllerMessage;
        client.OnClosed += OnRdControllerClosed;
        _rdClient = client;
        DebugLog("[rd] open step=ws-connect-begin");
        // The connect is limited to 15 s. Cancellation becomes an InvalidOperationException so the
        // outer catch reports a readable timeout.
        using (var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
        {
            try { await client.ConnectAsync(wsUrl, ticketInfo.Ticket, connectCts.Token); }
            catch (OperationCanceledException)
            {
                throw new InvalidOperationException("远端桌面数据通道连接超时（15s）。");
            }
        }
        if (_rdControllerSid == Guid.Empty) // 控制端开窗期间刚被关掉：别让刚连上的隧道孤零零地留下
        {
            try { await RemoteDesktopCloseAsync(); } catch { } // 已有会话 → 走关闭流程（发 rd-state:closed 给网页）
            return NotOkJson("会话已取消。");
        }
        DebugLog($"[rd] controller connected sid={_rdControllerSid} -> {machineName}");
        // The unlock calls need this target name; RemoteDesktopUnlockAsync refuses to run while it
        // is empty.
        _rdTargetMachine = (machineName ?? "").Trim();
        return OkJson();
        }
        catch (Exception ex)
        {
            // Any failure is logged, then the full close runs to reset the client, the sid and the
            // page state.
            LogService.Warn("[rd] controller open failed: " + ex.Message);
            await RemoteDesktopCloseAsync();
            return NotOkJson(DescribeOpenFailure(ex));
        }
    }

    private static string DescribeOpenFailure(Exception ex)
    {
        // A message containing "404", "未找到" or "WebSocket" gets the server WebSocket hint. An
        // empty message is replaced by the exception's type name.
        string msg = (ex.Message ?? "").Trim();
        if (msg.Contains("404") || msg.Contains("未找到") || msg.Contains("WebSocket") || msg.Contains("websocket"))
            return "远端桌面数据通道（/ws/rd）建立失败：" + msg +
                   "。若是 404/连接被拒绝，说明服务端 IIS 未启用 WebSocket 协议，需要管理员在服务器上安装「WebSocket 协议」功能后重试。";
        if (string.IsNullOrWhiteSpace(msg)) msg = ex.GetType().Name;
        return "打开远端桌面失败：" + msg;
    }

    /// <summary>关闭本端（控制端）的远端桌面会话。</summary>
    public async Task RemoteDesktopCloseAsync()
    {
        // The client is detached from the field first, so other calls see no session. Its handlers
        // are removed before closing, so they do not run for this deliberate close.
        var client = _rdClient;
        _rdClient = null;
        if (client is not null)
        {
            client.OnMessage -= OnRdControllerMessage; client.OnClosed -= OnRdControllerClosed;
            try { await client.CloseAsync("controller-close"); } catch { }
            try { client.Dispose(); } catch { }
        }
        if (_rdControllerSid != Guid.Empty)
        {
            // The sid is cleared before the server call; this also stops a running open loop at
            // its next check.
            var sid = _rdControllerSid; _rdControllerSid = Guid.Empty;
            try { await RdApi.CloseAsync(sid, "controller-close"); } catch { }
        }
        await PostRdAsync(new { t = "rd-state", state = "closed", reason = "", monitors = new JsonArray(), viewOnly = false });
        // Resets view-only, the target name and worker, the auto-reconnect flag and any unlock
        // attempt, so the next session starts clean.
        _rdViewOnly = false; _rdTargetMachine = ""; _rdTargetWorkerId = ""; Interlocked.Exchange(ref _rdAutoReconnect, 0);
        ResetUnlockState();
    }

    /// <summary>网页 → 本端：把从 WebView 截获的输入事件 JSON 编成帧发过去。</summary>
    public async Task RemoteDesktopSendInputAsync(string json)
    {
        var client = _rdClient;
        if (client is null || string.IsNullOrWhiteSpace(json)) return;
        try
        {
            // Field "k" picks the frame type; unknown kinds give null and nothing is sent. Fields
            // read with ReadInt are 0 when missing and then cast with truncation: x = 70000
            // becomes 4464 as a ushort.
            var n = JsonNode.Parse(json);
            var kind = n?["k"]?.GetValue<string>() ?? "";
            byte[]? payload = kind switch
            {
                "move" => new RdMouseMove((ushort)ReadInt(n, "x"), (ushort)ReadInt(n, "y")).Encode(),
                "btn" => new RdMouseButton((byte)ReadInt(n, "mask"), (byte)ReadInt(n, "down")).Encode(),
                "wheel" => new RdWheel((short)ReadInt(n, "delta")).Encode(),
                "key" => RdKeyInput.FromInput(
                            (ushort)ReadInt(n, "vk"),
                            ReadString(n, "code"),
                            (byte)ReadInt(n, "ext"),
                            (byte)ReadInt(n, "down")).Encode(),
                "text" => new RdText(n?["s"]?.GetValue<string>() ?? "").Encode(),
                "release" => RdProtocol.Encode(RdMsgType.ReleaseAll, 0, default),
                "ctrl" => new RdCtrlMessage((byte)ReadInt(n, "cmd"), ReadArgs(n?["args"])).Encode(),
                _ => null,
            };
            if (payload is not null)
                await client.SendFrameAsync(payload);
        }
        catch (Exception ex)
        {
            // Parse and send errors are only logged; the page gets no reply.
            DebugLog("[rd] send input failed: " + ex.Message);
        }
    }

    /// <summary>网页请求刷新解锁偏好（机器名 + 是否已保存过密码）。</summary>
    public async Task RemoteDesktopUnlockStateAsync()
    {
        // hasSaved is false whenever no target machine is known.
        var m = _rdTargetMachine;
        await PostRdAsync(new { t = "rd-unlock-state", machine = m,
            hasSaved = m.Length > 0 && ConfigService.HasRdUnlockSecret(m) });
    }

    /// <summary>网页 → 本端：请求解锁目标机锁屏（密码为空时用已保存的密码）。</summary>
    public async Task RemoteDesktopUnlockAsync(string password, bool remember)
    {
        // Preconditions are checked in order, and each failure posts its own stage code to the
        // page.
        var client = _rdClient;
        if (client is null) { await PostUnlockResultAsync(false, false, "no-session", "远端桌面会话已断开。"); return; }
        if (_rdViewOnly) { await PostUnlockResultAsync(false, false, "view-only", "仅查看模式不能解锁。"); return; }
        var machine = _rdTargetMachine;
        if (machine.Length == 0) { await PostUnlockResultAsync(false, false, "no-target", "未识别目标机器，请重新打开远端桌面。"); return; }
        var pwd = password ?? "";
        // An empty password falls back to the secret saved for this machine; with none saved, the
        // attempt stops with "no-password".
        if (pwd.Length == 0)
        {
            pwd = ConfigService.GetRdUnlockSecret(machine) ?? "";
            if (pwd.Length == 0) { await PostUnlockResultAsync(false, false, "no-password", "请输入该电脑的登录密码。"); return; }
        }
        int token;
        // Only one attempt may be in flight. Starting one resets the ack and legacy flags, stores
        // the password and bumps the token that identifies this attempt to its watchdog. A token
        // of -1 means busy.
        lock (_rdUnlockSync)
        {
            if (_rdUnlockInFlight)
            {
                token = -1;
            }
            else
            {
                _rdUnlockInFlight = true;
                _rdUnlockAcked = false;
                _rdUnlockLegacy = false;
                _rdUnlockPassword = pwd;
                _rdUnlockRemember = remember;
                token = ++_rdUnlockToken;
            }
        }
        if (token < 0) { await PostUnlockResultAsync(false, false, "busy", "正在解锁，请稍候。"); return; }
        try
        {
            await client.SendFrameAsync(new RdUnlock(pwd).Encode());
            DebugLog("[rd] unlock request sent");
        }
        catch (Exception ex)
        {
            // A send failure ends the attempt at once, without saving the password.
            await CompleteUnlockAsync(false, false, "send-failed", "发送解锁请求失败：" + ex.Message, false);
            return;
        }
        // The watchdog runs on the thread pool and is not awaited.
        _ = Task.Run(() => UnlockWatchdogAsync(token));
    }

    /// <summary>控制端：解锁超时兜底。目标机未确认时改用输入密码 + 回车的旧方式。</summary>
    private async Task UnlockWatchdogAsync(int token)
    {
        // Timeline: wait 5 s; stop if the attempt was finished or replaced, which the token check
        // detects. If the target still has not acknowledged, type the password, wait 0.7 s and
        // press Enter, then wait 40 s and judge success by _rdDesktopLocked; only that path may
        // save the password. If it was acknowledged, wait another 45 s and report "no-result" if
        // still in flight. All exceptions are swallowed.
        try
        {
            await Task.Delay(5000).ConfigureAwait(false);
            bool acked;
            lock (_rdUnlockSync)
            {
                if (token != _rdUnlockToken || !_rdUnlockInFlight) return;
                acked = _rdUnlockAcked;
            }
            if (!acked)
            {
                var client = _rdClient;
                string pwd;
                lock (_rdUnlockSync) pwd = _rdUnlockPassword;
                if (client is null || pwd.Length == 0) return;
                // The legacy flag is set before typing, marking that the password was sent as
                // keystrokes.
                lock (_rdUnlockSync) _rdUnlockLegacy = true;
                try
                {
                    await client.SendFrameAsync(new RdText(pwd).Encode()).ConfigureAwait(false);
                    await Task.Delay(700).ConfigureAwait(false);
                    await client.SendFrameAsync(new RdKey(13, 0, 1).Encode()).ConfigureAwait(false); // 回车按下
                    await client.SendFrameAsync(new RdKey(13, 0, 0).Encode()).ConfigureAwait(false); // 回车抬起
                    DebugLog("[rd] unlock legacy fallback sent");
                }
                catch (Exception ex)
                {
                    DebugLog("[rd] unlock legacy fallback failed: " + ex.Message);
                }
                await Task.Delay(40000).ConfigureAwait(false);
                lock (_rdUnlockSync)
                {
                    if (token != _rdUnlockToken || !_rdUnlockInFlight) return;
                }
                // After the legacy keystrokes, success is judged from the lock state alone.
                if (!_rdDesktopLocked)
                {
                    await CompleteUnlockAsync(true, true, "legacy-unlocked", "已解锁。", true);
                    return;
                }
                await CompleteUnlockAsync(false, true, "no-result", "目标机没有回传解锁结果。若仍未解锁，请再点一次「解锁」，并到设置检查锁屏控制组件是否需要更新。", false);
                return;
            }
            await Task.Delay(45000).ConfigureAwait(false);
            lock (_rdUnlockSync)
            {
                if (token != _rdUnlockToken || !_rdUnlockInFlight) return;
            }
            await CompleteUnlockAsync(false, false, "no-result", "目标机迟迟没有回传解锁结果，请再点一次「解锁」。", false);
        }
        catch { }
    }

    /// <summary>控制端：结束本次解锁；成功且用户勾选记住时保存密码。</summary>
    private async Task CompleteUnlockAsync(bool ok, bool submitted, string stage, string message, bool allowSave)
    {
        string pwd;
        bool remember;
        lock (_rdUnlockSync)
        {
            // Only the first completion counts. Clearing the in-flight flag and bumping the token
            // make any pending watchdog exit at its next check. The stored password is wiped.
            if (!_rdUnlockInFlight) return;
            _rdUnlockInFlight = false;
            _rdUnlockAcked = false;
            _rdUnlockLegacy = false;
            pwd = _rdUnlockPassword;
            remember = _rdUnlockRemember;
            _rdUnlockPassword = "";
            _rdUnlockToken++;
        }
        // The password is saved only on success, when saving is allowed, "remember" was ticked and
        // the password is not empty. It is keyed by the target machine current at completion time.
        if (ok && allowSave && remember && pwd.Length > 0)
            ConfigService.SetRdUnlockSecret(_rdTargetMachine, pwd);
        await PostUnlockResultAsync(ok, submitted, stage, message);
    }

    /// <summary>控制端：发解锁结果给网页。</summary>
    private async Task PostUnlockResultAsync(bool ok, bool submitted, string stage, string message)
    {
        await PostRdAsync(new { t = "rd-unlock-result", ok, submitted, stage, message });
        // The unlock state is posted again so the page's hasSaved flag reflects any new save.
        await RemoteDesktopUnlockStateAsync();
    }

    /// <summary>
    /// Maps a stage code to a message for the user; unknown codes get a generic retry message.
    /// </summary>
    private static string DescribeUnlockStage(string stage) => stage switch
    {
        "unlocked" or "legacy-unlocked" => "已解锁。",
        "field-missing" => "锁屏界面还没有出现密码框，请再点一次「解锁」。",
        "wrong-password" => "密码可能不正确，请确认后重试。",
        "submitted-not-verified" => "已提交密码，但系统仍未解锁，请确认密码是否正确。",
        "helper-outdated" or "helper-missing" => "目标机锁屏控制组件未就绪或版本过旧，请到设置更新组件。",
        "not-locked" => "目标机已解锁。",
        "busy" => "正在解锁，请稍候。",
        "no-password" => "请输入该电脑的登录密码。",
        _ => "解锁未成功，请重试。",
    };

    /// <summary>
    /// Returns 0 for a null node, a missing key or a value of another JSON type. For example
    /// {"x":"12"} gives 0, because the value is a string.
    /// </summary>
    private static int ReadInt(JsonNode? node, string key)
    {
        try { return node?[key]?.GetValue<int>() ?? 0; } catch { return 0; }
    }

    private static string ReadString(JsonNode? node, string key)
    {
        try { return node?[key]?.GetValue<string>() ?? ""; } catch { return ""; }
    }

    private static bool ReadBool(JsonNode? node, string key)
    {
        try { return node?[key]?.GetValue<bool>() ?? false; } catch { return false; }
    }

    private static JsonNode? SafeParseObject(string json)
    {
        try { return JsonNode.Parse(json); } catch { return null; }
    }

    /// <summary>
    /// Anything but a non-empty array gives an empty result. Each element is cast to a byte with
    /// truncation (300 becomes 44), a null element becomes 0, and one non-integer element empties
    /// the whole result through the catch.
    /// </summary>
    private static byte[] ReadArgs(JsonNode? node)
    {
        try
        {
            if (node is not JsonArray arr || arr.Count == 0) return Array.Empty<byte>();
            var result = new byte[arr.Count];
            for (int i = 0; i < arr.Count; i++) result[i] = (byte)(arr[i]?.GetValue<int>() ?? 0);
            return result;
        }
        catch { return Array.Empty<byte>(); }
    }
}
