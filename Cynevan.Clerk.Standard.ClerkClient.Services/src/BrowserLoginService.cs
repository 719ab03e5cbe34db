/*
 * The loopback end of desktop sign-in. Start binds a small listener on the host and port that
 * OidcLogin.RedirectUri names; OpenBrowser shows the authorization URL in the user's browser; the
 * authorization server then redirects the browser to /callback on that port, and
 * WaitForCallbackAsync reads the code from that request, answers the browser with a short page,
 * and returns the result. The caller trades the code through OidcLogin.ExchangeCodeDetailedAsync
 * with the verifier it built the URL from. A callback whose state differs from the expected one
 * is refused; requests for other paths (a favicon) are answered 404 and the wait goes on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public sealed class BrowserLoginService : IDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cancel = new();
    private bool _disposed;

    public BrowserLoginService(string host, int port)
    {
        _listener = new TcpListener(IPAddress.Parse(host), port);
    }

    /// <summary>Binds the callback port; throws when another program holds it.</summary>
    public void Start() => _listener.Start();

    /// <summary>Opens url in the default browser.</summary>
    public static void OpenBrowser(string url)
    {
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>Ends a running wait with a cancelled result.</summary>
    public void Cancel()
    {
        try { _cancel.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Waits for the callback carrying expectedState. Each browser connection is served on its
    /// own, so an idle preconnect cannot hold up the real callback.
    /// </summary>
    public async Task<BrowserLoginResult> WaitForCallbackAsync(TimeSpan timeout, string expectedState, CancellationToken ct)
    {
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cancel.Token, timeoutCts.Token);
        var done = new TaskCompletionSource<BrowserLoginResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var reg = linked.Token.Register(() => done.TrySetCanceled());
        _ = AcceptLoopAsync(expectedState, done, linked.Token);
        try
        {
            return await done.Task;
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested && !_cancel.IsCancellationRequested)
        {
            return new BrowserLoginResult { Message = "登录超时，请重试。" };
        }
        catch (OperationCanceledException)
        {
            return new BrowserLoginResult { Cancelled = true, Message = "登录已取消。" };
        }
    }

    private async Task AcceptLoopAsync(string expectedState, TaskCompletionSource<BrowserLoginResult> done, CancellationToken ct)
    {
        try
        {
            while (!done.Task.IsCompleted)
            {
                var tcp = await _listener.AcceptTcpClientAsync(ct);
                _ = Task.Run(async () =>
                {
                    using (tcp)
                    {
                        try
                        {
                            var result = await HandleAsync(tcp, expectedState, ct);
                            if (result != null) done.TrySetResult(result);
                        }
                        catch (Exception ex) when (ex is IOException || ex is OperationCanceledException) { }
                    }
                });
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException || ex is SocketException || ex is ObjectDisposedException) { }
    }

    /// <summary>Answers one browser request; null when it was not the callback.</summary>
    private static async Task<BrowserLoginResult?> HandleAsync(TcpClient tcp, string expectedState, CancellationToken ct)
    {
        var stream = tcp.GetStream();
        var target = await ReadRequestTargetAsync(stream, ct);
        var qi = target.IndexOf('?');
        var path = qi >= 0 ? target.Substring(0, qi) : target;
        var query = qi >= 0 ? target.Substring(qi) : "";
        if (!string.Equals(path, "/callback", StringComparison.OrdinalIgnoreCase))
        {
            await RespondAsync(stream, 404, "Not found", ct);
            return null;
        }

        var error = OidcLogin.ExtractQueryParam(query, "error");
        var code = OidcLogin.ExtractQueryParam(query, "code");
        var state = OidcLogin.ExtractQueryParam(query, "state");
        BrowserLoginResult result;
        if (!string.IsNullOrEmpty(error))
        {
            var desc = OidcLogin.ExtractQueryParam(query, "error_description");
            result = new BrowserLoginResult { Message = "登录被拒绝：" + (string.IsNullOrEmpty(desc) ? error : desc) };
        }
        else if (!string.Equals(state, expectedState, StringComparison.Ordinal))
            result = new BrowserLoginResult { Message = "登录回调校验失败（state 不匹配），请重试。" };
        else if (string.IsNullOrEmpty(code))
            result = new BrowserLoginResult { Message = "登录回调缺少授权码，请重试。" };
        else
            result = new BrowserLoginResult { Success = true, Code = code };

        await RespondAsync(stream, 200, result.Success
            ? "登录成功，可以关闭此页面并回到 Clerk Bit。"
            : result.Message, ct);
        return result;
    }

    /// <summary>Reads the request head and returns its target ("/callback?code=..."), or "".</summary>
    private static async Task<string> ReadRequestTargetAsync(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[8192];
        var head = new StringBuilder();
        while (head.Length < 64 * 1024)
        {
            var n = await stream.ReadAsync(buffer, ct);
            if (n == 0) break;
            head.Append(Encoding.ASCII.GetString(buffer, 0, n));
            if (head.ToString().Contains("\r\n\r\n")) break;
        }
        var firstLine = head.ToString().Split("\r\n")[0];
        var parts = firstLine.Split(' ');
        return parts.Length >= 2 ? parts[1] : "";
    }

    private static async Task RespondAsync(Stream stream, int status, string message, CancellationToken ct)
    {
        var html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Clerk Bit</title></head>"
            + "<body style=\"font-family:sans-serif;text-align:center;padding-top:80px\"><p>"
            + WebUtility.HtmlEncode(message) + "</p></body></html>";
        var body = Encoding.UTF8.GetBytes(html);
        var head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Not Found")}\r\nContent-Type: text/html; charset=utf-8\r\n"
            + $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        try
        {
            await stream.WriteAsync(head, ct);
            await stream.WriteAsync(body, ct);
            await stream.FlushAsync(ct);
        }
        catch (IOException) { /* the browser went away: the result stands */ }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _listener.Stop(); } catch { }
        _cancel.Dispose();
    }
}
