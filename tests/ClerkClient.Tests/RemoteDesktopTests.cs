/*
 * Remote desktop, both ends: the tile encoder and the viewer's reassembly, the input messages, the
 * controller's websocket client against a loopback relay, and the host's protocol loop against a
 * loopback account server and relay with a test screen source. Images travel as raw pixels here
 * (the encoder takes any image coder), so the viewer can rebuild them exactly.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Cynevan.Clerk.Standard.ClerkClient.Services.RemoteDesktop;
using Xunit;

namespace ClerkClient.Tests;

public class RemoteDesktopTests
{
    /// <summary>Raw BGRA of the rectangle, row after row.</summary>
    private static byte[] RawRect(RdScreenFrame f, int x, int y, int w, int h)
    {
        var buf = new byte[w * h * 4];
        for (var row = 0; row < h; row++)
            Buffer.BlockCopy(f.Pixels, (y + row) * f.Stride + x * 4, buf, row * w * 4, w * 4);
        return buf;
    }

    private static RdScreenFrame Frame(int w, int h, int seed)
    {
        var px = new byte[w * h * 4];
        new Random(seed).NextBytes(px);
        return new RdScreenFrame(0, w, h, w * 4, px);
    }

    private static void Paint(byte[] canvas, int canvasW, RdTileRect t)
    {
        for (var row = 0; row < t.H; row++)
            Buffer.BlockCopy(t.Jpeg, row * t.W * 4, canvas, ((t.Y + row) * canvasW + t.X) * 4, t.W * 4);
    }

    private static List<RdMessage> Reassemble(RdReassembler r, IEnumerable<byte[]> frames)
        => frames.Select(f => r.Feed(f)).Where(m => m != null).Select(m => m!).ToList();

    [Fact]
    public void TileEncoderSendsOnlyChangedTilesAndViewerRebuildsThePixels()
    {
        var encoder = new TileEncoder(RawRect);
        var viewer = new RdReassembler();
        var first = Frame(200, 130, 1);

        // 200×130×4 bytes do not fit one fragment: the full frame comes in pieces and is rejoined.
        var sent = encoder.Encode(first, keyFrame: false);
        Assert.True(sent.Count > 1);
        var full = Assert.Single(Reassemble(viewer, sent));
        Assert.Equal(RdKind.Full, full.Type);
        Assert.Equal(RdFlags.KeyFrame, full.Flags);
        var canvas = RdFull.Decode(full.Payload).Jpeg;
        Assert.Equal(first.Pixels, canvas);

        // Change one pixel in tile (64,0) and one in the clipped edge tile (192,64).
        var second = first with { Pixels = (byte[])first.Pixels.Clone() };
        second.Pixels[(10 * 200 + 70) * 4] ^= 0xFF;
        second.Pixels[(100 * 200 + 199) * 4 + 2] ^= 0xFF;
        var tilesMsg = Assert.Single(Reassemble(viewer, encoder.Encode(second, keyFrame: false)));
        Assert.Equal(RdKind.Tiles, tilesMsg.Type);
        var tiles = RdTiles.Decode(tilesMsg.Payload).Tiles;
        Assert.Equal(new[] { (64, 0, 64, 64), (192, 64, 8, 64) }, tiles.Select(t => ((int)t.X, (int)t.Y, (int)t.W, (int)t.H)));
        foreach (var t in tiles) Paint(canvas, 200, t);
        Assert.Equal(second.Pixels, canvas);

        // Nothing changed: nothing is sent; a key frame request sends the whole frame again.
        Assert.Empty(encoder.Encode(second, keyFrame: false));
        Assert.Equal(RdKind.Full, Assert.Single(Reassemble(viewer, encoder.Encode(second, keyFrame: true))).Type);
    }

    [Fact]
    public void InputMessagesDecodeToTheEventsTheyEncode()
    {
        RdMessage Wire(byte[] frame)
        {
            Assert.True(RdProtocol.TryDecode(frame, out var m));
            return m;
        }

        var move = Wire(new RdMouseMove(1920, 65535).Encode());
        Assert.Equal(RdMsgType.MouseMove, move.Type);
        Assert.Equal((1920, 65535), ((int)RdMouseMove.Decode(move.Payload).X, (int)RdMouseMove.Decode(move.Payload).Y));

        var button = RdMouseButton.Decode(Wire(new RdMouseButton(4, 1).Encode()).Payload);
        Assert.Equal((4, 1), ((int)button.Mask, (int)button.Down));

        Assert.Equal(-240, RdWheel.Decode(Wire(new RdWheel(-240).Encode()).Payload).Delta);

        // A known browser code travels as its scan code with the extended bit; an unknown one as
        // the bare virtual key.
        var arrow = RdKey.Decode(Wire(RdKeyInput.FromInput(0x25, "ArrowLeft", 0, 1).Encode()).Payload);
        Assert.Equal((0x25, 0x4B, true, 1), ((int)arrow.Vk, (int)arrow.Scan, arrow.Extended, (int)arrow.Down));
        var legacy = RdKey.Decode(Wire(RdKeyInput.FromInput(0x41, "NoSuchKey", 0, 0).Encode()).Payload);
        Assert.Equal((0x41, 0, false, 0), ((int)legacy.Vk, (int)legacy.Scan, legacy.Extended, (int)legacy.Down));

        var text = Wire(new RdText("密码 ok").Encode());
        Assert.Equal(RdKind.Text, text.Type);
        Assert.Equal("密码 ok", RdText.Decode(text.Payload).Text);

        var unlock = Wire(new RdUnlock("p@ss").Encode());
        Assert.Equal(RdKind.Unlock, unlock.Type);
        Assert.Equal("p@ss", RdUnlock.Decode(unlock.Payload).Password);

        var release = Wire(RdProtocol.Encode(RdMsgType.ReleaseAll, 0, default));
        Assert.Equal((RdKind.ReleaseAll, 0), (release.Type, release.Payload.Length));

        var result = RdCtrlMessage.Decode(Wire(new RdUnlockResult { Ok = true, Stage = "unlocked" }.Encode()).Payload);
        Assert.Equal((byte)RdControlCmd.UnlockResult, result.Cmd);
        Assert.Equal("unlocked", RdUnlockResult.FromJson(System.Text.Encoding.UTF8.GetString(result.Args)).Stage);
    }

    /// <summary>A loopback relay: /ws/rd hands its accepted websocket to the test.</summary>
    private sealed class Relay : IDisposable
    {
        public readonly TaskCompletionSource<(WebSocket Ws, string Query)> Socket = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource _done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly ConcurrentBag<string> Closed = new();
        public readonly LoopbackServer Server;

        public Relay(Guid sid)
        {
            Server = new LoopbackServer(async ctx =>
            {
                var path = ctx.Request.Url!.AbsolutePath;
                if (path == "/ws/rd" && ctx.Request.IsWebSocketRequest)
                {
                    var ws = await ctx.AcceptWebSocketAsync(null);
                    Socket.TrySetResult((ws.WebSocket, ctx.Request.Url.Query));
                    await _done.Task;
                    return;
                }
                var body = await LoopbackServer.ReadBodyAsync(ctx);
                if (path.EndsWith("/accept"))
                    await LoopbackServer.WriteAsync(ctx, $"{{\"id\":\"{sid}\",\"state\":1,\"viewOnly\":false,\"monitorIndex\":0}}");
                else if (path.EndsWith("/ticket"))
                    await LoopbackServer.WriteAsync(ctx, "{\"ticket\":\"t-1\",\"expiresAt\":\"2030-01-01T00:00:00Z\"}");
                else if (path.EndsWith("/close"))
                {
                    Closed.Add(body);
                    await LoopbackServer.WriteAsync(ctx, "{}");
                }
                else ctx.Response.StatusCode = 404;
            });
        }

        public void Dispose()
        {
            _done.TrySetResult();
            Server.Dispose();
        }
    }

    private static async Task<byte[]> ReceiveAsync(WebSocket ws)
    {
        var buf = new byte[1 << 20];
        var ms = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buf, new CancellationTokenSource(10_000).Token);
            ms.Write(buf, 0, r.Count);
        } while (!r.EndOfMessage);
        if (r.MessageType != WebSocketMessageType.Close) return ms.ToArray();
        // Like the relay, answer a close so the other end's close handshake completes.
        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        return Array.Empty<byte>();
    }

    private static Task SendAsync(WebSocket ws, byte[] frame)
        => ws.SendAsync(frame, WebSocketMessageType.Binary, true, CancellationToken.None);

    [Fact]
    public async Task ControllerClientAnswersARelayPingAndClosesOnce()
    {
        using var relay = new Relay(Guid.NewGuid());
        using var client = new RemoteDesktopClient();
        var received = new TaskCompletionSource<RdMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var closes = new List<string>();
        client.OnMessage += m => received.TrySetResult(m);
        client.OnClosed += r => { lock (closes) closes.Add(r); };

        await client.ConnectAsync(relay.Server.BaseUrl.Replace("http://", "ws://") + "/ws/rd?role=controller", "t 1");
        var (ws, query) = await relay.Socket.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains("ticket=t%201", query);
        Assert.True(client.IsConnected);

        // The relay's ping comes back as a pong with the same value, without reaching OnMessage.
        await SendAsync(ws, new RdPing(123456789).Encode(pong: false));
        var pong = await ReceiveAsync(ws);
        Assert.Equal(RdKind.Pong, pong[0]);
        Assert.Equal(123456789, RdPing.Decode(pong.AsSpan(RdHeader.Size)).Ticks);

        await SendAsync(ws, new RdMonitors("[{\"index\":0}]").Encode());
        var msg = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(RdMsgType.Monitors, msg.Type);

        var atRelay = ReceiveAsync(ws);
        await client.CloseAsync("controller-close");
        Assert.Empty(await atRelay);   // the relay sees the close handshake
        client.Dispose();
        await Task.Delay(200);
        Assert.Single(closes);   // the receive loop or CloseAsync, whichever is first, reports it
        Assert.False(client.IsConnected);
    }

    private sealed class TestUi : IRemoteDesktopUi
    {
        public bool Allow = true;
        public string Banner = "";
        public Task<bool> AskConsentAsync(string controllerMachine, bool viewOnly, TimeSpan timeout) => Task.FromResult(Allow);
        public void ShowBanner(string controllerMachine, bool viewOnly, Action stop) => Banner = controllerMachine;
        public void HideBanner() => Banner = "";
    }

    private sealed class TestScreen : IRdScreenSource
    {
        public readonly ConcurrentQueue<string> Input = new();
        public RdScreenFrame Frame = RemoteDesktopTests.Frame(256, 128, 3);
        public IReadOnlyList<RdMonitorInfo> GetMonitors() => new[] { new RdMonitorInfo(0, "TEST", 0, 0, 256, 128, true) };
        public RdScreenFrame? Capture(int monitorIndex) => Frame;
        public byte DesktopState => 0;
        public uint IdleMs => 0;
        public void MouseMove(int monitorIndex, int x, int y) => Input.Enqueue($"move {monitorIndex} {x} {y}");
        public void MouseButton(byte mask, bool down) => Input.Enqueue($"button {mask} {down}");
        public void Wheel(short delta) => Input.Enqueue($"wheel {delta}");
        public void Key(RdKey key) => Input.Enqueue($"key {key.Vk} {key.Scan} {key.Down}");
        public void Text(string text) => Input.Enqueue("text " + text);
        public void ReleaseAll() => Input.Enqueue("release");
        public string SelfTest() => "{\"ok\":true}";
        public void Dispose() { }
    }

    private static RemoteDesktopApiService Api(Relay relay)
        => new(new TokenService(new AuthToken { AccessToken = "a", ExpiresAt = DateTime.UtcNow.AddHours(1) }, relay.Server.BaseUrl), relay.Server.BaseUrl);

    [Fact]
    public async Task HostStreamsTheScreenAppliesInputAndClosesWhenTheLinkDrops()
    {
        TestPaths.Use();
        var sid = Guid.NewGuid();
        using var relay = new Relay(sid);
        var ui = new TestUi();
        var screen = new TestScreen();
        using var host = new RemoteDesktopHost(Api(relay), ui, screen, new TileEncoder(RawRect), relay.Server.BaseUrl.Replace("http://", "ws://"));
        var closed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        host.OnClosed += r => closed.TrySetResult(r);

        await host.StartAsync(sid, "CTRL-PC", requestedViewOnly: false);
        var (ws, query) = await relay.Socket.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains($"sid={sid}", query);
        Assert.Contains("role=target", query);
        Assert.Contains("ticket=t-1", query);
        Assert.Equal("CTRL-PC", ui.Banner);

        var viewer = new RdReassembler();
        async Task<RdMessage> NextAsync(byte type)
        {
            while (true)
            {
                var m = viewer.Feed(await ReceiveAsync(ws));
                if (m != null && m.Type == type) return m;
            }
        }
        Assert.Contains("TEST", RdMonitors.Decode((await NextAsync(RdKind.Monitors)).Payload).Json);
        Assert.Equal(screen.Frame.Pixels, RdFull.Decode((await NextAsync(RdKind.Full)).Payload).Jpeg);

        // A changed screen goes as tiles; a key-frame request brings a full frame again.
        var changed = (byte[])screen.Frame.Pixels.Clone();
        changed[0] ^= 0xFF;
        screen.Frame = screen.Frame with { Pixels = changed };
        Assert.Single(RdTiles.Decode((await NextAsync(RdKind.Tiles)).Payload).Tiles);
        await SendAsync(ws, new RdCtrlMessage((byte)RdControlCmd.KeyframeRequest, Array.Empty<byte>()).Encode());
        await NextAsync(RdKind.Full);

        await SendAsync(ws, new RdMouseMove(10, 20).Encode());
        await SendAsync(ws, new RdMouseButton(1, 1).Encode());
        await SendAsync(ws, new RdKey(0x41, 0, 1).Encode());
        await SendAsync(ws, new RdText("hi").Encode());
        await SendAsync(ws, RdProtocol.Encode(RdMsgType.ReleaseAll, 0, default));
        await SendAsync(ws, new RdCtrlMessage((byte)RdControlCmd.SelfTestRequest, Array.Empty<byte>()).Encode());
        var selfTest = RdCtrlMessage.Decode((await NextAsync(RdKind.Ctrl)).Payload);
        Assert.Equal((byte)RdControlCmd.SelfTestResult, selfTest.Cmd);
        Assert.Equal(new[] { "move 0 10 20", "button 1 True", "key 65 0 1", "text hi", "release" }, screen.Input.ToArray());

        // The relay drops the link: the host ends and takes its banner down.
        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "peer-bye", CancellationToken.None);
        Assert.Equal("closed", await closed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("", ui.Banner);
        Assert.Contains(relay.Server.Requests, r => r.EndsWith("/accept"));
    }

    [Fact]
    public async Task HostRefusedByTheLocalUserClosesTheSessionWithoutConnecting()
    {
        TestPaths.Use();
        var sid = Guid.NewGuid();
        using var relay = new Relay(sid);
        using var host = new RemoteDesktopHost(Api(relay), new TestUi { Allow = false }, new TestScreen(), new TileEncoder(RawRect), relay.Server.BaseUrl.Replace("http://", "ws://"));
        string? reason = null;
        host.OnClosed += r => reason = r;

        await host.StartAsync(sid, "CTRL-PC", requestedViewOnly: true);

        Assert.Equal("user-rejected", reason);
        Assert.Contains("user-rejected", Assert.Single(relay.Closed));
        Assert.DoesNotContain(relay.Server.Requests, r => r.Contains("/accept") || r.Contains("/ws/rd"));
    }

    [Fact]
    public void RemotePartsAreSlimmedForTransfer()
    {
        var slimmer = new RemotePartSlimmer();
        JsonObject Part(string json) => (JsonObject)JsonNode.Parse(json)!;

        Assert.Null(slimmer.Slim(Part("{\"id\":\"r\",\"type\":\"reasoning\",\"text\":\"thinking\"}"), 0));

        // A text part still being written goes at most every 500 ms; its finished form always.
        Assert.Equal("Hel", slimmer.Slim(Part("{\"id\":\"t\",\"messageID\":\"m\",\"type\":\"text\",\"text\":\"Hel\",\"time\":{\"start\":1}}"), 1000)?["text"]?.GetValue<string>());
        Assert.Null(slimmer.Slim(Part("{\"id\":\"t\",\"type\":\"text\",\"text\":\"Hello\",\"time\":{\"start\":1}}"), 1200));
        Assert.NotNull(slimmer.Slim(Part("{\"id\":\"t\",\"type\":\"text\",\"text\":\"Hello\",\"time\":{\"start\":1,\"end\":2}}"), 1300));
        Assert.Equal("text", slimmer.GetType("t"));

        // A file loses its data; a tool goes as its status, once per change; a question goes whole.
        var file = slimmer.Slim(Part("{\"id\":\"f\",\"type\":\"file\",\"mime\":\"image/png\",\"filename\":\"a.png\",\"url\":\"data:image/png;base64,AAAA\"}"), 0)!;
        Assert.Equal("data:image/png;base64,", file["url"]!.GetValue<string>());
        var tool = "{\"id\":\"x\",\"type\":\"tool\",\"tool\":\"bash\",\"state\":{\"status\":\"running\",\"title\":\"ls\",\"output\":\"" + new string('o', 5000) + "\"}}";
        var slimTool = slimmer.Slim(Part(tool), 0)!;
        Assert.Null(slimTool["state"]!["output"]);
        Assert.Null(slimmer.Slim(Part(tool), 5000));
        Assert.NotNull(slimmer.Slim(Part(tool.Replace("running", "completed")), 6000));
        var question = Part("{\"id\":\"q\",\"type\":\"tool\",\"tool\":\"question\",\"state\":{\"input\":{\"q\":\"?\"}}}");
        Assert.True(JsonNode.DeepEquals(question, slimmer.Slim(question, 0)));

        slimmer.Reset();
        Assert.Null(slimmer.GetType("t"));
    }
}
