/*
 * The controlled end of one remote-desktop session. StartAsync asks the local user (unless
 * unattended mode is on), accepts the session on the account server, trades it for a one-time
 * ticket and connects to the relay's /ws/rd as the target. It then sends the monitor list and runs
 * a capture loop: every frame of the shared monitor goes through the TileEncoder (a full frame
 * first and on request, changed tiles after), once a second with the encoder statistics, the
 * local idle time and a keep-alive frame when nothing changed, plus the desktop state whenever it
 * changes. The controller's mouse, key, text, release and unlock messages are applied through the
 * screen source unless the session is view-only; self-test and key-frame requests are answered.
 * The relay's pings are answered by RemoteDesktopClient. The host ends on StopAsync, on the local
 * user's stop from the banner, or when the link closes; OnClosed is raised once with the reason.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services.RemoteDesktop
{
    public sealed class RemoteDesktopHost : IDisposable
    {
        private static readonly JsonSerializerOptions MonitorJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        private readonly RemoteDesktopApiService _api;
        private readonly IRemoteDesktopUi _ui;
        private readonly IRdScreenSource _source;
        private readonly TileEncoder _encoder;
        private readonly string _wsUrl;
        private readonly CancellationTokenSource _cts = new();
        private RemoteDesktopClient? _client;
        private Guid _sid;
        private bool _viewOnly;
        private int _monitor;
        private int _keyFrameWanted = 1;
        private int _finished;
        private int _unlockBusy;

        public event Action<string>? OnClosed;

        /// <summary>Pause between two captures; 100 ms gives at most 10 frames a second.</summary>
        public TimeSpan FrameInterval { get; set; } = TimeSpan.FromMilliseconds(100);

        /// <param name="wsUrl">Relay origin, ws:// or wss:// plus host, without a path.</param>
        public RemoteDesktopHost(RemoteDesktopApiService api, IRemoteDesktopUi ui, IRdScreenSource source, TileEncoder encoder, string wsUrl)
        {
            _api = api;
            _ui = ui;
            _source = source;
            _encoder = encoder;
            _wsUrl = (wsUrl ?? "").TrimEnd('/');
        }

        /// <summary>
        /// Returns once the link is up, or after a refusal (the session is closed as
        /// "user-rejected" or "accept-timeout" and OnClosed raised). Any failure raises OnClosed with
        /// "target-error" and is thrown on to the caller.
        /// </summary>
        public async Task StartAsync(Guid sid, string controllerMachine, bool requestedViewOnly)
        {
            _sid = sid;
            try
            {
                var unattended = ConfigService.RemoteDesktopUnattended;
                if (!unattended)
                {
                    var ask = _ui.AskConsentAsync(controllerMachine ?? "", requestedViewOnly, RdRecoveryPolicy.AcceptTimeout);
                    var done = await Task.WhenAny(ask, Task.Delay(RdRecoveryPolicy.AcceptTimeout + TimeSpan.FromSeconds(1)));
                    if (done != ask || !ask.Result)
                    {
                        var reason = done == ask ? "user-rejected" : "accept-timeout";
                        try { await _api.CloseAsync(sid, reason); } catch { }
                        Finish(reason);
                        return;
                    }
                }
                _viewOnly = requestedViewOnly;
                var accepted = await _api.AcceptAsync(sid, _viewOnly, unattended ? 1 : 0);
                _monitor = Math.Max(0, accepted.MonitorIndex);
                var ticket = await _api.TicketAsync(sid, "target");

                var client = new RemoteDesktopClient();
                client.OnMessage += OnMessage;
                client.OnClosed += reason => Finish(reason);
                _client = client;
                await client.ConnectAsync($"{_wsUrl}/ws/rd?sid={sid}&role=target", ticket.Ticket, _cts.Token);

                _ui.ShowBanner(controllerMachine ?? "", _viewOnly, () => _ = StopAsync("local-stop"));
                await client.SendFrameAsync(new RdMonitors(JsonSerializer.Serialize(_source.GetMonitors(), MonitorJson)).Encode());
                _ = Task.Run(() => CaptureLoopAsync(_cts.Token));
                LogService.Info($"[rd] host started sid={sid} controller={controllerMachine} viewOnly={_viewOnly}");
            }
            catch
            {
                Finish("target-error");
                throw;
            }
        }

        /// <summary>Ends the session on the server with reason, then closes the link.</summary>
        public async Task StopAsync(string reason)
        {
            if (_finished != 0) return;
            try { await _api.CloseAsync(_sid, reason); } catch { }
            var client = _client;
            if (client != null)
                try { await client.CloseAsync(reason); } catch { }
            Finish(reason);
        }

        private void Finish(string reason)
        {
            if (Interlocked.Exchange(ref _finished, 1) != 0) return;
            try { _cts.Cancel(); } catch { }
            try { _ui.HideBanner(); } catch { }
            // Keys the controller held down must not stay pressed on this machine.
            try { if (!_viewOnly) _source.ReleaseAll(); } catch { }
            LogService.Info($"[rd] host closed sid={_sid} reason={reason}");
            OnClosed?.Invoke(reason);
        }

        private async Task CaptureLoopAsync(CancellationToken ct)
        {
            var client = _client!;
            var window = Stopwatch.StartNew();
            var sinceSent = Stopwatch.StartNew();
            long bytes = 0;
            var frames = 0;
            var encMs = 0;
            var desk = (byte)255;
            while (!ct.IsCancellationRequested)
            {
                var started = Stopwatch.GetTimestamp();
                try
                {
                    var state = _source.DesktopState;
                    if (state != desk)
                    {
                        desk = state;
                        await client.SendFrameAsync(new RdCtrlMessage((byte)RdControlCmd.DesktopState, new[] { state }).Encode(), ct);
                    }
                    var frame = _source.Capture(_monitor);
                    if (frame != null)
                    {
                        var key = Interlocked.Exchange(ref _keyFrameWanted, 0) == 1;
                        var output = _encoder.Encode(frame, key);
                        encMs = (int)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                        foreach (var f in output)
                        {
                            await client.SendFrameAsync(f, ct);
                            bytes += f.Length;
                        }
                        if (output.Count > 0) { frames++; sinceSent.Restart(); }
                    }
                    if (window.Elapsed >= TimeSpan.FromSeconds(1))
                    {
                        var secs = window.Elapsed.TotalSeconds;
                        await client.SendFrameAsync(new RdStats((ushort)(frames * 10 / secs), (uint)(bytes * 8 / 1000 / secs), (ushort)encMs, 0).Encode(), ct);
                        if (sinceSent.Elapsed >= TimeSpan.FromSeconds(1))
                            await client.SendFrameAsync(RdProtocol.Encode(RdKind.FrameKeep, 0, default), ct);
                        await client.SendFrameAsync(new RdIdle(_source.IdleMs).Encode(), ct);
                        frames = 0; bytes = 0;
                        window.Restart();
                    }
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    LogService.Debug("[rd] host capture failed: " + ex.Message);
                }
                var wait = FrameInterval - Stopwatch.GetElapsedTime(started);
                try { if (wait > TimeSpan.Zero) await Task.Delay(wait, ct); } catch { return; }
            }
        }

        private void OnMessage(RdMessage msg)
        {
            try
            {
                var p = msg.Payload;
                switch (msg.Type)
                {
                    case RdKind.Ctrl:
                        OnControl(RdCtrlMessage.Decode(p));
                        return;
                    case RdKind.Error:
                        LogService.Warn("[rd] controller error: " + RdError.Decode(p).Message);
                        return;
                }
                // Everything below is input, which a view-only session does not apply.
                if (_viewOnly) return;
                switch (msg.Type)
                {
                    case RdKind.MouseMove:
                        var move = RdMouseMove.Decode(p);
                        _source.MouseMove(_monitor, move.X, move.Y);
                        break;
                    case RdKind.MouseButton:
                        var button = RdMouseButton.Decode(p);
                        _source.MouseButton(button.Mask, button.Down != 0);
                        break;
                    case RdKind.Wheel:
                        _source.Wheel(RdWheel.Decode(p).Delta);
                        break;
                    case RdKind.Key:
                        _source.Key(RdKey.Decode(p));
                        break;
                    case RdKind.Text:
                        _source.Text(RdText.Decode(p).Text);
                        break;
                    case RdKind.ReleaseAll:
                        _source.ReleaseAll();
                        break;
                    case RdKind.Unlock:
                        var password = RdUnlock.Decode(p).Password;
                        _ = Task.Run(() => UnlockAsync(password));
                        break;
                }
            }
            catch (Exception ex)
            {
                LogService.Debug("[rd] host message failed: " + ex.Message);
            }
        }

        private void OnControl(RdCtrlMessage ctrl)
        {
            switch ((RdControlCmd)ctrl.Cmd)
            {
                case RdControlCmd.KeyframeRequest:
                    Interlocked.Exchange(ref _keyFrameWanted, 1);
                    break;
                case RdControlCmd.SelfTestRequest:
                    var json = Encoding.UTF8.GetBytes(_source.SelfTest());
                    _client?.TrySendFrame(new RdCtrlMessage((byte)RdControlCmd.SelfTestResult, json).Encode());
                    break;
            }
        }

        /// <summary>
        /// Acknowledges at once, then types the password and Enter into the lock screen and waits
        /// up to ten seconds for the desktop to unlock. Allowed only when the user turned on
        /// unlocking of a locked machine; one attempt at a time.
        /// </summary>
        private async Task UnlockAsync(string password)
        {
            var client = _client;
            if (client == null) return;
            if (Interlocked.Exchange(ref _unlockBusy, 1) != 0)
            {
                await client.SendFrameAsync(new RdUnlockResult { Stage = "busy" }.Encode());
                return;
            }
            try
            {
                await client.SendFrameAsync(new RdCtrlMessage((byte)RdControlCmd.UnlockAck, Array.Empty<byte>()).Encode());
                var result = new RdUnlockResult { Attempts = 1 };
                if (_source.DesktopState == 0)
                {
                    result.Ok = true;
                    result.Stage = "not-locked";
                }
                else if (!ConfigService.AllowLockedUnlock)
                {
                    result.Stage = "disabled";
                    result.Message = "目标机未开启锁屏解锁。";
                }
                else
                {
                    _source.Text(password);
                    _source.Key(new RdKey(13, 0, 1));
                    _source.Key(new RdKey(13, 0, 0));
                    result.Submitted = true;
                    for (var i = 0; i < 20 && _source.DesktopState != 0; i++)
                        await Task.Delay(500);
                    result.Ok = _source.DesktopState == 0;
                    result.Stage = result.Ok ? "unlocked" : "submitted-not-verified";
                }
                await client.SendFrameAsync(result.Encode());
            }
            finally
            {
                Interlocked.Exchange(ref _unlockBusy, 0);
            }
        }

        public void Dispose()
        {
            Finish("disposed");
            try { _client?.Dispose(); } catch { }
            try { _source.Dispose(); } catch { }
            try { _cts.Dispose(); } catch { }
        }
    }
}
