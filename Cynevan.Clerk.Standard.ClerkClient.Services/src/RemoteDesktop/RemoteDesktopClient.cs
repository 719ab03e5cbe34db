/*
 * Owns one websocket and runs three background loops on it: receive, send and keep-alive ping.
 * Outgoing frames pass through a queue bounded to 256 entries by a slot semaphore, and a second
 * semaphore wakes the single send loop, so only that loop writes to the socket. Incoming messages
 * are gathered whole and pings are answered at once. Other frames go through an RdReassembler
 * before OnMessage is raised on the receive loop's thread. CloseAsync, Dispose and the end of the
 * receive loop all lead to SignalClosed, which raises OnClosed at most once per instance.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services.RemoteDesktop
{
    public sealed class RemoteDesktopClient : IDisposable
    {
        /// <summary>
        /// Upper bound on frames waiting to be sent; once this many are queued, producers fail or
        /// wait.
        /// </summary>
        private const int SendQueueCapacity = 256;
        private const int ReceiveBufferSize = 64 * 1024;

        private ClientWebSocket? _ws;
        private CancellationTokenSource? _cts;
        private Task? _sendLoop;
        private Task? _receiveLoop;
        private Task? _pingLoop;

        private readonly ConcurrentQueue<byte[]> _sendQueue = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// _sendSignal counts queued frames for the send loop, while _sendSlots counts free places.
        /// Every enqueue takes a slot and releases a signal, and the send loop returns the slot
        /// after each send attempt.
        /// </summary>
        private readonly SemaphoreSlim _sendSignal = new SemaphoreSlim(0);
        private readonly SemaphoreSlim _sendSlots = new SemaphoreSlim(SendQueueCapacity);
        /// <summary>
        /// Both are 0/1 flags switched with Interlocked.Exchange, so the work they guard runs once
        /// even when calls race.
        /// </summary>
        private int _disposed;
        private int _closedFired;

        public event Action<RdMessage>? OnMessage;
        public event Action<string>? OnClosed;

        public TimeSpan PingInterval { get; set; } = TimeSpan.FromSeconds(20);

        public bool IsConnected => _ws != null && _ws.State == WebSocketState.Open;

        /// <summary>
        /// A second call throws until CloseAsync has cleared the socket; if the websocket connect
        /// fails, no state is set and no loop starts. The ticket is escaped and appended: "/rd"
        /// becomes "/rd?ticket=…" and "/rd?x=1" becomes "/rd?x=1&amp;ticket=…".
        /// </summary>
        public async Task ConnectAsync(string wsUrl, string ticket, CancellationToken ct = default)
        {
            RdRecoveryPolicy.EnsureNotConnected(_ws != null);

            var sep = wsUrl.Contains('?') ? '&' : '?';
            var uri = new Uri(wsUrl + sep + "ticket=" + Uri.EscapeDataString(ticket));

            var ws = new ClientWebSocket();
            await ws.ConnectAsync(uri, ct).ConfigureAwait(false);
            // The socket and token source are stored before the loops start, because each loop
            // reads _ws once on entry.
            _ws = ws;
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _receiveLoop = Task.Run(() => ReceiveLoopAsync(_cts.Token));
            _sendLoop = Task.Run(() => SendLoopAsync(_cts.Token));
            _pingLoop = Task.Run(() => PingLoopAsync(_cts.Token));
        }

        /// <summary>
        /// Never blocks. Returns false when disposed, for a null or empty frame, or when all 256
        /// slots are taken, leaving the caller to drop or retry the frame.
        /// </summary>
        public bool TrySendFrame(byte[] frame)
        {
            if (_disposed != 0 || frame == null || frame.Length == 0)
                return false;
            if (!_sendSlots.Wait(0))
                return false;

            _sendQueue.Enqueue(frame);
            _sendSignal.Release();
            return true;
        }

        /// <summary>
        /// A null or empty frame, or a disposed client, gives a completed task and sends nothing.
        /// Otherwise the task finishes once the frame is queued, not once it is sent.
        /// </summary>
        public Task SendFrameAsync(byte[] frame, CancellationToken ct = default)
        {
            if (_disposed != 0 || frame == null || frame.Length == 0)
                return Task.CompletedTask;

            return EnqueueBlockingAsync(frame, ct);
        }

        private async Task EnqueueBlockingAsync(byte[] frame, CancellationToken ct)
        {
            await _sendSlots.WaitAsync(ct).ConfigureAwait(false);
            // Disposal can happen during the wait; the slot is given back and the frame is not
            // queued.
            if (_disposed != 0)
            {
                _sendSlots.Release();
                return;
            }

            _sendQueue.Enqueue(frame);
            _sendSignal.Release();
        }

        private async Task SendLoopAsync(CancellationToken ct)
        {
            var ws = _ws!;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    await _sendSignal.WaitAsync(ct).ConfigureAwait(false);
                    // The signal count and the queue length move together, so an empty dequeue
                    // only skips a turn rather than ending the loop.
                    if (!_sendQueue.TryDequeue(out var frame))
                        continue;
                    try
                    {
                        // Each queued array goes out as one complete binary websocket message.
                        await ws.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary, true, ct).ConfigureAwait(false);
                    }
                    catch
                    {
                        // Any send failure ends the loop; the finally block still returns this
                        // frame's slot.
                        return;
                    }
                    finally
                    {
                        _sendSlots.Release();
                    }
                }
            }
            catch (OperationCanceledException) { }
        }

        private async Task ReceiveLoopAsync(CancellationToken ct)
        {
            var ws = _ws!;
            var buffer = new byte[ReceiveBufferSize];
            var reassembler = new RdReassembler();
            try
            {
                while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    // One websocket message is collected across as many 64 KiB reads as it takes.
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult result;
                    var oversized = false;
                    do
                    {
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                        if (result.MessageType == WebSocketMessageType.Close)
                            break;
                        if (result.MessageType == WebSocketMessageType.Binary && !oversized)
                        {
                            // A message larger than 8 bytes plus 4 MiB is discarded. Reading
                            // continues to its end so the next message starts on a message
                            // boundary.
                            if (ms.Length + result.Count > (long)RdProtocol.HeaderSize + RdProtocol.MaxMessageSize)
                            {
                                oversized = true;
                                ms.SetLength(0);
                            }
                            else
                            {
                                ms.Write(buffer, 0, result.Count);
                            }
                        }
                    } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);

                    // A close message ends the loop; the finally block then reports "closed".
                    if (result.MessageType == WebSocketMessageType.Close)
                        return;
                    // Text messages write nothing to the stream, so they are skipped here along
                    // with oversized ones.
                    if (oversized || ms.Length == 0)
                        continue;

                    var raw = ms.ToArray();
                    // Type 31 frames are answered at once: the payload is decoded with RdPing and
                    // the value is queued back with pong set. They never reach the reassembler or
                    // OnMessage. The send is not awaited, so receiving continues while the reply
                    // waits for a slot.
                    if (raw.Length >= RdHeader.Size && raw[0] == 31)
                    {
                        var sent = RdPing.Decode(raw.AsSpan(RdHeader.Size)).Ticks;
                        var pong = new RdPing(sent).Encode(pong: true);
                        SendFrameAsync(pong, CancellationToken.None);
                        continue;
                    }
                    // Type 47 frames are dropped here without reaching subscribers.
                    if (raw.Length >= RdHeader.Size && raw[0] == 47)
                        continue;

                    // Only complete messages reach subscribers. OnMessage runs on this loop, so a
                    // slow handler delays further receives.
                    var message = reassembler.Feed(raw);
                    if (message != null)
                        OnMessage?.Invoke(message);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
            }
            finally
            {
                // Runs on every exit path, including errors and cancellation, unless OnClosed has
                // already fired.
                SignalClosed("closed");
            }
        }

        private async Task PingLoopAsync(CancellationToken ct)
        {
            var ws = _ws!;
            try
            {
                while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    // PingInterval is read on each pass, so a change takes effect at the next
                    // wait.
                    await Task.Delay(PingInterval, ct).ConfigureAwait(false);
                    if (ws.State != WebSocketState.Open) break;
                    var ping = new RdPing(Stopwatch.GetTimestamp()).Encode(pong: false);
                    // Uses the waiting enqueue, so a full queue delays the ping rather than
                    // dropping it.
                    await SendFrameAsync(ping, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Clearing _ws first makes IsConnected false at once and lets ConnectAsync pass its check
        /// again. The normal-closure handshake runs only on an open socket, and errors during close
        /// and dispose are swallowed. Cancelling afterwards stops all three loops.
        /// </summary>
        public async Task CloseAsync(string reason)
        {
            var ws = _ws;
            _ws = null;
            if (ws != null)
            {
                try
                {
                    if (ws.State == WebSocketState.Open)
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None).ConfigureAwait(false);
                }
                catch { }
                try { ws.Dispose(); } catch { }
            }
            Cancel();
            // If the receive loop has already reported "closed", this reason is not delivered.
            SignalClosed(reason);
        }

        private void Cancel()
        {
            try { _cts?.Cancel(); } catch { }
        }

        private void SignalClosed(string reason)
        {
            if (Interlocked.Exchange(ref _closedFired, 1) == 0)
                OnClosed?.Invoke(reason);
        }

        /// <summary>
        /// Only the first call does anything. Closing runs synchronously with reason "disposed"
        /// before the semaphores and the token source are disposed.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            try { CloseAsync("disposed").GetAwaiter().GetResult(); } catch { }
            try { _sendSignal.Dispose(); } catch { }
            try { _sendSlots.Dispose(); } catch { }
            try { _cts?.Dispose(); } catch { }
        }
    }
}
