/*
 * The "browser" fill mode: fills a login form in the user's own browser through its DevTools
 * protocol (a Chromium browser started with --remote-debugging-port, params.cdpPort, default 9222,
 * on this machine). It opens params.url in a new tab, waits for the user field, types the username
 * and secret into the userSelector/passwordSelector fields and submits (submitSelector, else the
 * form). The secret goes only to the page on the credential's target.
 */
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.Secrets
{
    public sealed class BrowserSecretFillAdapter : ISecretAdapter
    {
        public string Name => "browser";

        public SecretAdapterResult Execute(SecretExecutionContext context)
        {
            return ExecuteAsync(context).GetAwaiter().GetResult();
        }

        private static async Task<SecretAdapterResult> ExecuteAsync(SecretExecutionContext context)
        {
            var uri = SecretAdapterHelpers.TargetUrl(context, SecretAdapterHelpers.Param(context, "url"));
            if (uri == null) return SecretAdapterHelpers.Refuse("TARGET_NOT_ALLOWED", "url must be http/https on the credential's target");
            var userSel = SecretAdapterHelpers.Param(context, "userSelector");
            var passSel = SecretAdapterHelpers.Param(context, "passwordSelector");
            if (string.IsNullOrWhiteSpace(passSel)) return SecretAdapterHelpers.Refuse("BAD_REQUEST", "missing passwordSelector");
            var port = SecretAdapterHelpers.IntParam(context, "cdpPort", 9222);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(SecretAdapterHelpers.IntParam(context, "timeoutSeconds", 30)));

            // A new tab on the page; newer browsers want PUT for /json/new, older ones GET.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var newTab = "http://localhost:" + port + "/json/new?" + uri.AbsoluteUri;
            HttpResponseMessage tabResponse;
            try
            {
                tabResponse = await http.PutAsync(newTab, null, timeout.Token);
                if (!tabResponse.IsSuccessStatusCode) tabResponse = await http.GetAsync(newTab, timeout.Token);
            }
            catch (HttpRequestException ex)
            {
                return SecretAdapterHelpers.Refuse("BROWSER_UNAVAILABLE", "no browser debugging port on " + port + ": " + ex.Message);
            }
            var tab = JsonNode.Parse(await tabResponse.Content.ReadAsStringAsync(timeout.Token)) as JsonObject;
            var wsUrl = tab?["webSocketDebuggerUrl"]?.GetValue<string>();
            if (string.IsNullOrEmpty(wsUrl)) return SecretAdapterHelpers.Refuse("BROWSER_UNAVAILABLE", "browser gave no debugger url");

            using var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri(wsUrl), timeout.Token);
            var waitFor = JsonSerializer.Serialize(string.IsNullOrWhiteSpace(userSel) ? passSel : userSel);
            while (!(await EvaluateAsync(socket, "document.readyState==='complete'&&!!document.querySelector(" + waitFor + ")", timeout.Token) ?? false))
                await Task.Delay(300, timeout.Token);

            var script = "(()=>{const set=(s,v)=>{const e=document.querySelector(s);if(!e)return null;e.focus();e.value=v;"
                + "e.dispatchEvent(new Event('input',{bubbles:true}));e.dispatchEvent(new Event('change',{bubbles:true}));return e;};"
                + (string.IsNullOrWhiteSpace(userSel) ? "" : "if(!set(" + JsonSerializer.Serialize(userSel) + "," + JsonSerializer.Serialize(context.Username ?? "") + "))return false;")
                + "const p=set(" + JsonSerializer.Serialize(passSel) + "," + JsonSerializer.Serialize(context.Secret ?? "") + ");if(!p)return false;"
                + "const b=" + JsonSerializer.Serialize(SecretAdapterHelpers.Param(context, "submitSelector")) + ";const btn=b?document.querySelector(b):null;"
                + "if(btn)btn.click();else if(p.form){p.form.requestSubmit?p.form.requestSubmit():p.form.submit();}return true;})()";
            var filled = await EvaluateAsync(socket, script, timeout.Token) ?? false;
            try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
            return filled
                ? new SecretAdapterResult { Ok = true, StdOut = "filled and submitted " + uri.GetLeftPart(UriPartial.Path) }
                : SecretAdapterHelpers.Refuse("FIELD_NOT_FOUND", "login fields not found on the page");
        }

        /// <summary>Runs an expression in the page and returns its boolean value (null when it is not one).</summary>
        private static async Task<bool?> EvaluateAsync(ClientWebSocket socket, string expression, CancellationToken ct)
        {
            var id = Environment.TickCount & 0x7fffffff;
            var request = new JsonObject
            {
                ["id"] = id,
                ["method"] = "Runtime.evaluate",
                ["params"] = new JsonObject { ["expression"] = expression, ["returnByValue"] = true },
            };
            await socket.SendAsync(Encoding.UTF8.GetBytes(request.ToJsonString()), WebSocketMessageType.Text, true, ct);
            var buffer = new byte[64 * 1024];
            while (true)
            {
                var text = new StringBuilder();
                WebSocketReceiveResult part;
                do
                {
                    part = await socket.ReceiveAsync(buffer, ct);
                    if (part.MessageType == WebSocketMessageType.Close) throw new InvalidOperationException("browser closed the connection");
                    text.Append(Encoding.UTF8.GetString(buffer, 0, part.Count));
                } while (!part.EndOfMessage);
                var message = JsonNode.Parse(text.ToString()) as JsonObject;
                if (message?["id"]?.GetValue<int>() != id) continue;
                var value = message["result"]?["result"]?["value"];
                return value is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
            }
        }
    }
}
