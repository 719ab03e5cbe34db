/*
 * Follows the local agent server's /event stream (server-sent events) and raises OnEvent once per
 * event, in the order the server sent them. Each "data:" block is a JSON event {type, properties};
 * v2 servers send {type, data} instead, which goes through V2SseTranslator into the same shape.
 * The stream reconnects by itself until Stop: a dropped connection raises "!disconnect", and the
 * next connection "!reconnect". A stream silent for longer than IdleTimeout is taken as dead: it
 * is dropped ("!disconnect") and, since events may have been missed, the next connection raises
 * "!resync" so callers reload what they show.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public sealed class EventStreamService : IDisposable
{
    private readonly HttpClient _http;
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private volatile bool _connected;

    public event EventHandler<SseEventArgs>? OnEvent;

    /// <summary>Silence after which the connection is dropped and opened again; zero or less never drops.</summary>
    public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromSeconds(120);

    public bool IsConnected => _connected;

    public EventStreamService(HttpClient http) => _http = http;

    /// <summary>
    /// Opens the stream at url (replacing any earlier one) and keeps it open in the background.
    /// Returns once the first connection is up; throws when that first attempt fails, while the
    /// background loop keeps retrying.
    /// </summary>
    public Task ConnectAsync(string url, CancellationToken ct = default)
    {
        CancellationTokenSource cts;
        lock (_gate)
        {
            _cts?.Cancel();
            _cts = cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        }
        var first = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = Task.Run(async () =>
        {
            try { await LoopAsync(url, cts.Token, first); }
            finally { cts.Dispose(); }
        });
        return first.Task;
    }

    public void Stop()
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _cts = null;
        }
        _connected = false;
    }

    public void Dispose() => Stop();

    private async Task LoopAsync(string url, CancellationToken ct, TaskCompletionSource first)
    {
        var everConnected = false;
        var droppedIdle = false;
        var delayMs = 500;
        while (!ct.IsCancellationRequested)
        {
            var idle = false;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Accept.ParseAdd("text/event-stream");
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                _connected = true;
                delayMs = 500;
                first.TrySetResult();
                if (everConnected) Raise(droppedIdle ? "!resync" : "!reconnect", null);
                everConnected = true;
                idle = await ReadEventsAsync(reader, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                first.TrySetException(ex);
            }
            catch { }
            if (ct.IsCancellationRequested) break;
            if (_connected)
            {
                _connected = false;
                droppedIdle = idle;
                Raise("!disconnect", null);
            }
            try { await Task.Delay(delayMs, ct).ConfigureAwait(false); } catch { break; }
            delayMs = Math.Min(delayMs * 2, 5000);
        }
        _connected = false;
        first.TrySetCanceled();
    }

    /// <summary>Reads until the stream ends; true when it was cut for being silent past IdleTimeout.</summary>
    private async Task<bool> ReadEventsAsync(StreamReader reader, CancellationToken ct)
    {
        var data = new StringBuilder();
        var translator = new V2SseTranslator();
        while (true)
        {
            string? line;
            using (var idleCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                if (IdleTimeout > TimeSpan.Zero) idleCts.CancelAfter(IdleTimeout);
                try { line = await reader.ReadLineAsync(idleCts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return true; }
            }
            if (line == null) return false;
            if (line.Length == 0)
            {
                if (data.Length > 0) Dispatch(data.ToString(), translator);
                data.Clear();
            }
            else if (line.StartsWith("data:", StringComparison.Ordinal))
            {
                if (data.Length > 0) data.Append('\n');
                data.Append(line.AsSpan(line.Length > 5 && line[5] == ' ' ? 6 : 5));
            }
            // "event:", "id:", "retry:" and ":" comment lines carry nothing the callers read.
        }
    }

    private void Dispatch(string json, V2SseTranslator translator)
    {
        JsonObject? evt;
        try { evt = JsonNode.Parse(json) as JsonObject; } catch { return; }
        if (evt == null) return;
        // A v2 event carries its payload under "data"; translate it into the v1 shape.
        if (evt["properties"] == null && evt["data"] is JsonObject)
        {
            evt = translator.Translate(evt);
            if (evt == null) return;
        }
        Raise(evt["type"]?.GetValue<string>() ?? "", evt);
    }

    private void Raise(string type, JsonObject? evt)
    {
        var p = evt?["properties"];
        var sid = Str(p?["sessionID"]) ?? Str(p?["info"]?["sessionID"]) ?? Str(p?["part"]?["sessionID"])
                  ?? (type.StartsWith("session.", StringComparison.Ordinal) ? Str(p?["info"]?["id"]) : null) ?? "";
        try { OnEvent?.Invoke(this, new SseEventArgs { SessionId = sid, EventType = type, Data = evt }); }
        catch (Exception ex) { LogService.Warn("[SSE] handler failed: " + ex.Message); }
    }

    private static string? Str(JsonNode? n)
    {
        try { return n?.GetValue<string>(); } catch { return null; }
    }
}
