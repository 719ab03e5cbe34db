/*
 * Keeps one long-lived hub connection that relays ops and events for several control sessions,
 * each one a group named by its sid. StartAsync builds the connection, wires each hub message to a
 * public event, and starts it. JoinAsync records every group in _rooms, so RejoinAsync can send
 * Join again after the built-in reconnect or the retry loop brings the link back. When automatic
 * reconnect gives up, Closed starts StartRetryLoop, which keeps restarting the connection with
 * growing delays. StopAsync sets _stopped first so that its own closing of the connection starts
 * no retry, and it clears every recorded group.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;

namespace Cynevan.Clerk.Standard.ClerkClient.Services.Remote
{
    /// <summary>
    /// 远程控制中继连接 —— Resume 范式：进程常驻单例，每条会话一个 SignalR Group（sid）。
    /// 每条会话独立状态机 + 序号；断线只清空和 Server 的互信，进程和 Clerk Tab/编辑器不动；
    /// 重连后对保留的每个 sid 重新 Join。
    /// Op 的 payload 与 /cs/op 同形；RemoteControlService 把它注入本机 Clerk 的 IApiDispatcher 后转发结果。
    /// </summary>
    public class RemoteRelayClient : IDisposable
    {
        private HubConnection? _conn;
        private CancellationTokenSource? _loopCts;
        private bool _loopRunning;

        /// <summary>对端会话状态：sid、角色(controller/target)、状态(started/connected/disconnected)。</summary>
        public event Action<string, string, string>? OnPeerState;

        /// <summary>收到对端转发的事件：sid、seq、type、payload。</summary>
        public event Action<string, long, string, JsonElement>? OnRemoteEvent;

        /// <summary>收到对端转发的操作（点名/讨论/静默…）：sid、seq、op、payload（ControllerCommand 形态）。</summary>
        public event Action<string, long, string, JsonElement>? OnRemoteOp;

        /// <summary>会话被任一方结束：sid、reason。</summary>
        public event Action<string, string>? OnSessionClosed;

        /// <summary>连接自身状态：connected / reconnecting / disconnected。</summary>
        public event Action<string>? OnStateChanged;

        /// <summary>
        /// Only the Connected state counts. While the connection is reconnecting, sends are skipped
        /// and joins are only recorded.
        /// </summary>
        public bool IsConnected => _conn != null && _conn.State == HubConnectionState.Connected;

        /// <summary>建连（先断开旧连接，幂等）。已加入的 Group 由 RejoinAsync 恢复。</summary>
        public async Task StartAsync(string siteUrl, Func<Task<string?>> tokenProvider)
        {
            // StopAsync also empties _rooms, so every session must be joined again after
            // StartAsync. _stopped is reset only after that call, so the old connection's Closed
            // event cannot start a retry loop.
            await StopAsync();
            _stopped = false;
            _loopCts = new CancellationTokenSource();
            // MachineLogin::active 内部会自动刷新过期 access token，每次握手都取最新
            _conn = new HubConnectionBuilder()
                .WithUrl(siteUrl + "/signalr/relay", options =>
                {
                    // The provider runs at every connection handshake, including reconnects, so a
                    // token refreshed between attempts is the one used.
                    options.AccessTokenProvider = async () => await tokenProvider();
                    // Fiery.Extensions.WebSockets 1.0.10+ 默认 128KB，摸底批次经 IPC 常超限 → Abort（close 1009）
                    options.ApplicationMaxBufferSize = 16 * 1024 * 1024;
                    options.TransportMaxBufferSize = 16 * 1024 * 1024;
                })
                .WithAutomaticReconnect()
                .Build();

            // Hub method names must match the ones the server sends. Each handler only forwards
            // its arguments to the matching event, and a null close reason becomes "".
            _conn.On<string, string, string>("PeerState",
                (sid, role, state) => OnPeerState?.Invoke(sid, role, state));
            _conn.On<string, long, string, JsonElement>("RemoteEvent",
                (sid, seq, type, payload) => OnRemoteEvent?.Invoke(sid, seq, type, payload));
            _conn.On<string, long, string, JsonElement>("RemoteOp",
                (sid, seq, op, payload) => OnRemoteOp?.Invoke(sid, seq, op, payload));
            _conn.On<string, string>("SessionClosed",
                (sid, reason) => OnSessionClosed?.Invoke(sid, reason ?? ""));
            _conn.Reconnecting += _ =>
            {
                OnStateChanged?.Invoke("reconnecting");
                return Task.CompletedTask;
            };
            // Groups are restored before "connected" is raised, so listeners hear it only after
            // Join has been resent for every kept sid.
            _conn.Reconnected += async _ =>
            {
                await RejoinAsync();
                OnStateChanged?.Invoke("connected");
            };
            // Closed fires when automatic reconnect stops trying or when the connection is
            // stopped. After StopAsync, _stopped makes StartRetryLoop return at once.
            _conn.Closed += _ =>
            {
                OnStateChanged?.Invoke("disconnected");
                StartRetryLoop();
                return Task.CompletedTask;
            };

            try
            {
                await _conn.StartAsync();
            }
            catch
            {
                // The retry loop keeps working in the background even though the caller still
                // receives the exception.
                StartRetryLoop();
                throw;
            }
            OnStateChanged?.Invoke("connected");
        }

        /// <summary>
        /// 重连恢复：Server 端重启会丢内存 Group，所以对保留的每个 sid 重发 Join。
        /// 进程和会话状态（targetReady 校验、Tab、编辑器）都不动 —— Resume 的核心。
        /// </summary>
        private async Task RejoinAsync()
        {
            // A snapshot is iterated because JoinAsync and LeaveAsync may change _rooms meanwhile.
            // A failed Join for one sid is ignored so the remaining sids are still tried.
            foreach (var r in _rooms.Values.ToArray())
            {
                try
                {
                    await _conn!.InvokeAsync("Join", r.Sid.ToString(),
                        r.IsController ? "controller" : "target", r.WorkerId.ToString());
                }
                catch { }
            }
        }

        /// <summary>连接断开或启动失败时的持续重试：2s 起步、失败翻倍、上限 30s，直到连上或 StopAsync。</summary>
        private void StartRetryLoop()
        {
            // _loopRunning stops a second Closed event or a second failed start from launching a
            // parallel loop.
            if (_stopped || _loopRunning || _conn is null) return;
            _loopRunning = true;
            // The token source is captured here so the loop keeps its own token even after
            // StopAsync replaces or nulls _loopCts; cancelling that source still ends this loop.
            var cts = _loopCts;
            _ = Task.Run(async () =>
            {
                try
                {
                    var delay = 2000;
                    // Cancelling makes Task.Delay throw, which leaves the loop. The finally block
                    // then clears _loopRunning so a later Closed can start a new loop.
                    while (!_stopped && cts is { IsCancellationRequested: false })
                    {
                        await Task.Delay(delay, cts.Token).ConfigureAwait(false);
                        if (_stopped) break;
                        try
                        {
                            // While the built-in reconnect is still running the state is not
                            // Disconnected, so this round only waits again without calling
                            // StartAsync.
                            if (_conn!.State == HubConnectionState.Disconnected)
                            {
                                await _conn.StartAsync(cts.Token).ConfigureAwait(false);
                                await RejoinAsync().ConfigureAwait(false);
                                OnStateChanged?.Invoke("connected");
                                break;
                            }
                        }
                        catch
                        {
                            // Successive delays run 2s, 4s, 8s and 16s, then stay at 30s, because
                            // the next doubling (32s) is capped to 30000 ms.
                            delay = Math.Min(delay * 2, 30000);
                        }
                    }
                }
                finally
                {
                    _loopRunning = false;
                }
            });
        }

        /// <summary>加入会话 Group（按 sid）；保留下来，断线重连后会自动恢复。</summary>
        public async Task JoinAsync(Guid sid, bool isController, Guid workerId)
        {
            // The record is stored before the connection check, so a join made while offline is
            // sent later by RejoinAsync. Joining the same sid again overwrites its record.
            _rooms[sid] = new RoomJoin { Sid = sid, IsController = isController, WorkerId = workerId };
            if (!IsConnected) return;
            await _conn!.InvokeAsync("Join", sid.ToString(), isController ? "controller" : "target", workerId.ToString());
        }

        /// <summary>转发操作（控制方：payload 为已注入控制方信息的 ControllerCommand；目标方回结果）。</summary>
        public Task SendOpAsync(Guid sid, long seq, string op, object payload)
        {
            if (!IsConnected) return Task.CompletedTask;
            // SendAsync does not wait for the server to finish handling the message. When the
            // connection is down the op is dropped, not queued.
            return _conn!.SendAsync("Op", sid.ToString(), seq, op, payload);
        }

        /// <summary>转发事件（目标方转发 Clerk 点名/讨论/静默广播等）。</summary>
        public Task SendEventAsync(Guid sid, long seq, string type, object payload)
        {
            if (!IsConnected) return Task.CompletedTask;
            return _conn!.SendAsync("Event", sid.ToString(), seq, type, payload);
        }

        /// <summary>离开会话 Group（会话已结束）。</summary>
        public Task LeaveAsync(Guid sid, string reason)
        {
            // Removing the record first means the sid will not be rejoined after a reconnect, even
            // if the Leave message cannot be sent now.
            _rooms.TryRemove(sid, out _);
            if (!IsConnected) return Task.CompletedTask;
            return _conn!.SendAsync("Leave", sid.ToString(), reason);
        }

        /// <summary>会话已终结：不复活的边车只忘记本地 Group，不向必已消失的 sid 再发 Join。</summary>
        public void Forget(Guid sid) => _rooms.TryRemove(sid, out _);

        /// <summary>当前保留的 sid（治理 API 逐次校验受管会话集合）。</summary>
        public IReadOnlyCollection<Guid> Rooms => (IReadOnlyCollection<Guid>)_rooms.Keys;

        /// <summary>主动停连（用户点「停止」）。</summary>
        public async Task StopAsync()
        {
            // Set before the connection is stopped so that both the Closed handler and the retry
            // loop see the stop.
            _stopped = true;
            try { _loopCts?.Cancel(); } catch { }
            _loopCts = null;
            _rooms.Clear();
            if (_conn is not null)
            {
                try { await _conn.StopAsync(); } catch { }
                try { await _conn.DisposeAsync(); } catch { }
                _conn = null;
            }
        }

        // ★ 进程退出时把这条连接踢出 Server Room
        // 否则 SignalR 正常 1000 关闭会让 Server 保留 Room 和 300s 缓冲
        // 以后新启动的客户端 Join 就会把旧 Room 的旧 seq 灌下来，导致重复执行
        public void Dispose()
        {
            try
            {
                // Waits at most two seconds for disposal so that process exit cannot hang on it.
                _ = _conn?.DisposeAsync().AsTask().Wait(2000);
            }
            catch { }
            try { _loopCts?.Cancel(); } catch { }
        }

        private sealed class RoomJoin
        {
            public Guid Sid;
            public bool IsController;
            public Guid WorkerId;
        }
        /// <summary>
        /// Concurrent because callers, the Reconnected handler and the background retry loop all
        /// read or change it.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, RoomJoin> _rooms = new(); // ★ 强类型，重连能恢复 WorkerId
        /// <summary>
        /// Starts true so no retry loop can begin before the first StartAsync; volatile because the
        /// background loop reads it.
        /// </summary>
        private volatile bool _stopped = true;
    }
}
