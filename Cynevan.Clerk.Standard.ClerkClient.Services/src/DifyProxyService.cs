/*
 * Accepts chat-completions requests on a loopback HttpListener, sends the last user or system text
 * upstream as one chat-messages call, and turns the reply back into chat-completions JSON or SSE
 * chunks. StartAsync must run first: it picks the port, creates the HttpClient and cancellation
 * source, then starts ListenLoop, which passes each request to HandleRequestAsync on the thread
 * pool. All concurrent requests share the conversation map. It is keyed by a fingerprint of the
 * first user message, so a later request with the same opening continues the same upstream
 * conversation. Stop cancels the loop, disposes the client and forgets every conversation.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>
/// Local HTTP proxy that translates OpenAI-compatible requests to Dify Chat API.
///
/// Opencode sends: POST /v1/chat/completions
///   { messages: [{role, content}], model, stream: bool }
///
/// Dify expects: POST /v1/chat-messages
///   { inputs: {}, query, response_mode: "blocking"|"streaming", user, conversation_id? }
///
/// Translation:
///   - OpenAI messages -> Dify query (last user message)
///   - response_mode: blocking -> response.answer; streaming -> SSE events
///   - conversation_id tracked per user fingerprint
///
/// Supports:
///   - stream: true (SSE) -> translated to OpenAI SSE format for opencode
///   - stream: false -> single JSON response
/// </summary>
public class DifyProxyService : IDisposable
{
    /// <summary>
    /// Null until StartAsync runs; IsRunning reads its listening state, so a proxy that is stopped
    /// or was never started reports false.
    /// </summary>
    private HttpListener? _listener;
    /// <summary>
    /// Shared by every forwarded request; its five-minute timeout limits how long a blocking answer
    /// or a whole stream may take.
    /// </summary>
    private HttpClient? _http;
    /// <summary>
    /// Linked to the token passed to StartAsync, so either cancelling that token or calling Stop
    /// ends ListenLoop at its next check.
    /// </summary>
    private CancellationTokenSource? _cts;

    public string DifyBaseUrl { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public int Port { get; private set; }
    public bool IsRunning => _listener?.IsListening ?? false;
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    /// <summary>
    /// Map user fingerprint -> Dify conversation_id
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _conversations = new();

    /// <summary>
    /// Find a free port in [start, end).
    /// </summary>
    public int FindFreePort(int start = 15200, int end = 15300)
    {
        // Tests each port by briefly binding a TcpListener on loopback; a port in use makes Start
        // throw, and the loop moves on. Example: if 15200 is taken and 15201 is free, 15201 is
        // returned.
        for (int p = start; p < end; p++)
        {
            try
            {
                var tcp = new System.Net.Sockets.TcpListener(IPAddress.Loopback, p);
                tcp.Start();
                tcp.Stop();
                return p;
            }
            catch { continue; }
        }
        // If every port in the range is busy, start is still returned rather than a failure being
        // signalled.
        return start;
    }

    public Task StartAsync(CancellationToken ct = default)
    {
        if (IsRunning) return Task.CompletedTask;
        // Stop does not reset Port, so a restarted proxy reuses the port of its earlier run.
        if (Port == 0) Port = FindFreePort();

        var handler = new HttpClientHandler { UseDefaultCredentials = false };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(5) };
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        _listener = new HttpListener();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");

        try
        {
            _listener.Start();
        }
        catch (HttpListenerException ex) when (ex.ErrorCode == 5)
        {
            // Error code 5 from HttpListener is treated as a permission failure and rethrown with
            // the URL reservation command for this exact port, keeping the original exception as
            // inner.
            throw new InvalidOperationException(
                $"Cannot start proxy on port {Port}. Run as admin or: netsh http add urlacl url=http://127.0.0.1:{Port}/ user=Everyone",
                ex);
        }

        // The loop starts without being awaited, so StartAsync returns as soon as the listener is
        // bound, and faults inside ListenLoop never reach the caller.
        _ = ListenLoop(_cts.Token);
        return Task.CompletedTask;
    }

    private async Task ListenLoop(CancellationToken ct)
    {
        // Checked only between accepted requests, so cancellation alone does not interrupt a
        // pending GetContextAsync; Stop also closes the listener, after which the wait throws and
        // this condition fails.
        while (!ct.IsCancellationRequested && (_listener?.IsListening ?? false))
        {
            try
            {
                var ctx = await _listener.GetContextAsync();
                // Each request runs on its own pool task, so a long stream does not block the next
                // accept.
                _ = Task.Run(() => HandleRequestAsync(ctx));
            }
            catch (OperationCanceledException) { break; }
            catch (HttpListenerException) { break; }
            catch { /* transient */ }
        }
    }

    // ===================================================================
    // Request routing
    // ===================================================================

    private async Task HandleRequestAsync(HttpListenerContext ctx)
    {
        var request = ctx.Request;
        var response = ctx.Response;

        try
        {
            // Health / models endpoint
            if (request.Url?.AbsolutePath == "/v1/models" && request.HttpMethod == "GET")
            {
                await HandleModels(response);
                return;
            }

            // Chat completions (main endpoint)
            if (request.Url?.AbsolutePath == "/v1/chat/completions" && request.HttpMethod == "POST")
            {
                await HandleChatCompletionsAsync(request, response);
                return;
            }

            // 404
            response.StatusCode = 404;
            response.Close();
        }
        catch (Exception ex)
        {
            try
            {
                // If output has already begun, setting the status throws; the try swallows that so
                // the close below still runs.
                response.StatusCode = 500;
                response.ContentType = "application/json";
                // The message goes through EscapeJson so quotes, backslashes and line breaks in it
                // do not end the JSON string early.
                var errJson = $"{{\"error\":\"{EscapeJson(ex.Message)}\"}}";
                var sw = new StreamWriter(response.OutputStream);
                sw.Write(errJson);
                sw.Flush();
            }
            catch { }
            try { response.Close(); } catch { }
        }
    }

    private static async Task HandleModels(HttpListenerResponse response)
    {
        // Advertises one fixed model id, "dify-chat", which the chat responses also report
        // whatever model the client asked for.
        var json = "{\r\n            \"object\": \"list\",\r\n            \"data\": [{\"id\": \"dify-chat\", \"object\": \"model\", \"created\": 1, \"owned_by\": \"dify\"}]\r\n        }";
        response.ContentType = "application/json";
        response.StatusCode = 200;
        var sw = new StreamWriter(response.OutputStream);
        await sw.WriteAsync(json);
        await sw.FlushAsync();
        response.Close();
    }

    private async Task HandleChatCompletionsAsync(
        HttpListenerRequest request, HttpListenerResponse response)
    {
        // 1. Read body
        string body;
        // Read with the encoding the client declared and then parsed whole; malformed JSON or a
        // non-object body throws and ends as a 500 in HandleRequestAsync.
        using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            body = await reader.ReadToEndAsync();

        var node = JsonNode.Parse(body)?.AsObject();
        if (node == null) { response.StatusCode = 400; response.Close(); return; }

        // A missing stream field means a blocking call; a non-boolean value throws from GetValue
        // and ends as a 500.
        var stream = node["stream"]?.GetValue<bool>() ?? false;
        var messages = node["messages"]?.AsArray();
        var query = BuildQuery(messages);
        if (string.IsNullOrEmpty(query))
        {
            response.StatusCode = 400;
            response.ContentType = "application/json";
            var sw = new StreamWriter(response.OutputStream);
            await sw.WriteAsync("{\"error\":\"No user message found\"}");
            await sw.FlushAsync();
            response.Close();
            return;
        }

        // 2. User fingerprint — derived from first user message
        // Dify uses "user" to identify conversation owner
        var userFingerprint = ComputeFingerprint(messages);

        // 3. Build Dify request
        var responseMode = stream ? "streaming" : "blocking";

        // Check if we have a conversation_id for this fingerprint
        _conversations.TryGetValue(userFingerprint, out var existingConvId);

        // inputs is always an empty object; only query, user and response mode vary from one
        // request to the next.
        var difyReq = new JsonObject
        {
            ["query"] = query,
            ["user"] = userFingerprint,
            ["response_mode"] = responseMode,
            ["inputs"] = new JsonObject()
        };

        // The first request for a fingerprint carries no conversation_id; the response handlers
        // store the id from its reply, so later requests with the same opening message send it.
        if (!string.IsNullOrEmpty(existingConvId))
            difyReq["conversation_id"] = existingConvId;

        var difyBody = difyReq.ToJsonString();

        var httpReq = new HttpRequestMessage(
            HttpMethod.Post,
            $"{DifyBaseUrl.TrimEnd('/')}/v1/chat-messages")
        {
            Content = new StringContent(difyBody, Encoding.UTF8, "application/json")
        };
        httpReq.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ApiKey);

        // 4. Call Dify
        HttpResponseMessage difyResponse;
        try
        {
            // ResponseHeadersRead returns once headers arrive, so a streamed body can be relayed
            // as it comes instead of after full buffering.
            difyResponse = await _http!.SendAsync(httpReq, HttpCompletionOption.ResponseHeadersRead);
        }
        catch (Exception ex)
        {
            // Connection failures and HttpClient timeouts surface here as a 502 carrying the
            // exception text.
            response.StatusCode = 502;
            response.ContentType = "application/json";
            var sw = new StreamWriter(response.OutputStream);
            await sw.WriteAsync($"{{\"error\":\"Dify request failed: {EscapeJson(ex.Message)}\"}}");
            await sw.FlushAsync();
            response.Close();
            return;
        }

        if (!difyResponse.IsSuccessStatusCode)
        {
            // The upstream status code passes through unchanged, with the upstream body wrapped as
            // an escaped error string.
            response.StatusCode = (int)difyResponse.StatusCode;
            response.ContentType = "application/json";
            var errBody = await difyResponse.Content.ReadAsStringAsync();
            var sw = new StreamWriter(response.OutputStream);
            await sw.WriteAsync($"{{\"error\":\"Dify error: {EscapeJson(errBody)}\"}}");
            await sw.FlushAsync();
            response.Close();
            return;
        }

        // 5. Forward response
        if (stream)
            await HandleStreamingResponse(difyResponse, response, userFingerprint);
        else
            await HandleBlockingResponse(difyResponse, response, userFingerprint);
    }

    // ===================================================================
    // Helpers
    // ===================================================================

    /// <summary>
    /// Build the single Dify query string from messages.
    ///
    /// OpenAI: messages may be full conversation history.
    /// Dify: each request is a single query (no history context at message level).
    /// Dify manages conversation history via conversation_id + agent mechanism.
    ///
    /// Strategy: send ONLY the last non-empty user or system message as query.
    /// Dify's agent history handles context continuity via conversation_id.
    /// </summary>
    private static string BuildQuery(JsonArray? messages)
    {
        if (messages == null || messages.Count == 0) return "";

        // Walk from the end to find the last user message
        for (int i = messages.Count - 1; i >= 0; i--)
        {
            // role and content must be JSON strings when present; GetValue throws on other kinds,
            // such as content sent as an array of parts, and the request ends as a 500.
            var role = messages[i]?["role"]?.GetValue<string>();
            if (role == "user" || role == "system")
            {
                // A user or system message that is empty or only whitespace is skipped, and the
                // search continues toward earlier messages. Example: [user "hi", assistant "ok",
                // user "  "] yields "hi".
                var content = messages[i]?["content"]?.GetValue<string>() ?? "";
                if (!string.IsNullOrWhiteSpace(content))
                    return content;
            }
        }

        // Fallback: last message content
        return messages[messages.Count - 1]?["content"]?.GetValue<string>() ?? "";
    }

    /// <summary>
    /// Compute a stable user fingerprint for Dify conversation continuity.
    /// Uses the first user message, truncated to 100 characters.
    /// </summary>
    private static string ComputeFingerprint(JsonArray? messages)
    {
        if (messages == null || messages.Count == 0) return "default";

        // Use first user message as fingerprint (deterministic across sessions)
        foreach (var m in messages)
        {
            // Only the first user message counts, so every request of one chat maps to the same
            // key while its history keeps that opening; requests whose openings agree in their
            // first 100 characters share one conversation.
            if (m?["role"]?.GetValue<string>() == "user")
            {
                var content = m["content"]?.GetValue<string>() ?? "";
                // Truncate to keep it stable and short
                return content.Length <= 100 ? content : content.Substring(0, 100);
            }
        }
        // Also returned when no message has the user role, so all such requests share the
        // "default" conversation.
        return "default";
    }

    /// <summary>
    /// Handle blocking response: single JSON from Dify.
    /// </summary>
    private async Task HandleBlockingResponse(
        HttpResponseMessage difyResponse, HttpListenerResponse response,
        string fingerprint)
    {
        var difyJson = await difyResponse.Content.ReadAsStringAsync();
        var evt = JsonNode.Parse(difyJson)?.AsObject();

        if (evt == null)
        {
            response.StatusCode = 500;
            response.Close();
            return;
        }

        var answer = evt["answer"]?.GetValue<string>() ?? "";
        var convId = evt["conversation_id"]?.GetValue<string>() ?? "";
        var meta = evt["metadata"]?.AsObject();
        var usage = meta?["usage"]?.AsObject();

        // Track conversation
        if (!string.IsNullOrEmpty(convId))
            _conversations[fingerprint] = convId;

        // A fresh id is made for each response in the chatcmpl- form and has no tie to any
        // upstream id.
        var chatId = $"chatcmpl-{Guid.NewGuid():N}";
        // Token counts come from metadata.usage; any count that is missing is reported as 0.
        var openaiResp = new JsonObject
        {
            ["id"] = chatId,
            ["object"] = "chat.completion",
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["model"] = "dify-chat",
            ["choices"] = new JsonArray
            {
                new JsonObject
                {
                    ["index"] = 0,
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = answer },
                    ["finish_reason"] = "stop"
                }
            },
            ["usage"] = new JsonObject
            {
                ["prompt_tokens"] = usage?["prompt_tokens"]?.GetValue<int>() ?? 0,
                ["completion_tokens"] = usage?["completion_tokens"]?.GetValue<int>() ?? 0,
                ["total_tokens"] = usage?["total_tokens"]?.GetValue<int>() ?? 0
            }
        };

        response.ContentType = "application/json";
        response.StatusCode = 200;
        var sw = new StreamWriter(response.OutputStream);
        await sw.WriteAsync(openaiResp.ToJsonString());
        await sw.FlushAsync();
        response.Close();
    }

    /// <summary>
    /// Handle streaming response: SSE from Dify -> OpenAI-format SSE.
    ///
    /// Dify streaming events:
    ///   event: message -> { answer: "chunk", created_at, event: "message", "conversation_id": "..." }
    ///   event: message_end -> { event: "message_end", metadata: {...} }
    ///
    /// OpenAI streaming format:
    ///   data: { "choices": [{ "delta": { "content": "chunk" }, "index": 0 }], ...}
    ///
    /// Also tracks conversation_id from message events for session reuse.
    /// </summary>
    private async Task HandleStreamingResponse(
        HttpResponseMessage difyResponse, HttpListenerResponse response,
        string fingerprint)
    {
        // Headers are set before the first write, because HttpListener sends them as soon as the
        // output stream is first written.
        response.ContentType = "text/event-stream";
        response.StatusCode = 200;
        response.Headers["Cache-Control"] = "no-cache";
        response.Headers["Connection"] = "keep-alive";

        // The id and creation time are fixed once, so every chunk of this answer carries the same
        // values.
        var chatId = $"chatcmpl-{Guid.NewGuid():N}";
        var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var outputStream = response.OutputStream;

        // Holds the id from the latest message event; it is stored only when message_end arrives,
        // so an interrupted stream leaves the map unchanged.
        string? currentConversationId = null;

        using var difyStream = await difyResponse.Content.ReadAsStreamAsync();
        using var reader = new StreamReader(difyStream);

        try
        {
            while (true)
            {
                var line = await reader.ReadLineAsync();
                if (line == null) break;

                // Only data lines are translated; event, comment and blank lines are skipped,
                // since the event kind is read from the JSON payload itself.
                if (!line.StartsWith("data: ")) continue;

                var json = line.Substring("data: ".Length);
                if (string.IsNullOrWhiteSpace(json)) continue;

                JsonObject? evt;
                // A line that is not valid JSON is dropped instead of ending the stream.
                try { evt = JsonNode.Parse(json)?.AsObject(); }
                catch { continue; }

                if (evt == null) continue;

                var eventType = evt["event"]?.GetValue<string>();

                if (eventType == "message")
                {
                    var answer = evt["answer"]?.GetValue<string>() ?? "";
                    // An empty answer chunk writes nothing, but its conversation_id is still
                    // recorded below.
                    if (!string.IsNullOrEmpty(answer))
                    {
                        var chunk = new JsonObject
                        {
                            ["id"] = chatId,
                            ["object"] = "chat.completion.chunk",
                            ["created"] = created,
                            ["model"] = "dify-chat",
                            ["choices"] = new JsonArray
                            {
                                new JsonObject
                                {
                                    ["index"] = 0,
                                    ["delta"] = new JsonObject { ["content"] = answer },
                                    ["finish_reason"] = null
                                }
                            }
                        };

                        // Each chunk is framed as one SSE event ending in a blank line and flushed
                        // at once, so the client sees text as it arrives.
                        var sseLine = $"data: {chunk.ToJsonString()}\n\n";
                        var bytes = Encoding.UTF8.GetBytes(sseLine);
                        await outputStream.WriteAsync(bytes, 0, bytes.Length);
                        await outputStream.FlushAsync();
                    }

                    // Track conversation_id from message events
                    currentConversationId = evt["conversation_id"]?.GetValue<string>();
                }
                else if (eventType == "message_end")
                {
                    // Store conversation_id for this session
                    if (!string.IsNullOrEmpty(currentConversationId))
                        _conversations[fingerprint] = currentConversationId;

                    // Send done event
                    var doneChunk = new JsonObject
                    {
                        ["id"] = chatId,
                        ["object"] = "chat.completion.chunk",
                        ["created"] = created,
                        ["model"] = "dify-chat",
                        ["choices"] = new JsonArray
                        {
                            new JsonObject
                            {
                                ["index"] = 0,
                                ["delta"] = new JsonObject(),
                                ["finish_reason"] = "stop"
                            }
                        }
                    };

                    // The final stop chunk and the [DONE] marker go out together; other event
                    // kinds are ignored, and if message_end never arrives the client gets neither.
                    var sseLine = $"data: {doneChunk.ToJsonString()}\n\ndata: [DONE]\n\n";
                    var bytes = Encoding.UTF8.GetBytes(sseLine);
                    await outputStream.WriteAsync(bytes, 0, bytes.Length);
                    await outputStream.FlushAsync();
                }
            }
        }
        catch (Exception)
        {
            // Stream ended or connection closed
        }
        finally
        {
            // Closing in finally ends the HTTP response whether the stream finished, the client
            // disconnected or reading from upstream failed, which the catch above absorbs
            // silently.
            try { response.Close(); } catch { }
        }
    }

    /// <summary>
    /// Escapes only backslash, quote, CR and LF. Backslash is handled first so that the backslashes
    /// added for quotes are not doubled. Example: a"b becomes a\"b.
    /// </summary>
    private static string EscapeJson(string s) =>
        s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");

    public void Stop()
    {
        // Cancel runs first, so ListenLoop is already told to stop before the listener is closed
        // under it.
        _cts?.Cancel();
        try { _listener?.Stop(); } catch { }
        try { _listener?.Close(); } catch { }
        _http?.Dispose();
        _cts?.Dispose();
        // After the map is cleared, the first request for each fingerprint again carries no
        // conversation_id.
        _conversations.Clear();
    }

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }
}
