using System;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.Secrets
{
    /// <summary>
    /// JSON-lines bridge for secret scripts.
    ///
    /// Protocol over a named pipe:
    ///   client -> {"id":0,"op":"hello","args":{"token":"..."}}
    ///   server -> {"id":0,"ok":true,"result":{"ok":true}}
    ///   client -> {"id":1,"op":"secret.type","args":{...}}
    ///   server -> {"id":1,"ok":true,"result":{...}}
    ///
    /// Process and HTTP outputs are redacted before they go back to the script.
    /// </summary>
    internal sealed class SecretScriptBridge
    {
        private readonly SecretExecutionContext _context;
        private readonly bool _allowReveal;
        private readonly string _token;
        private readonly string _pipeName;
        private readonly TaskCompletionSource<SecretScriptBridgeResult> _completion = new TaskCompletionSource<SecretScriptBridgeResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        private NamedPipeServerStream _server;
        private readonly SecretAuditLog _audit;
        private readonly string _scriptHash;
        private readonly string _scriptName;
        private bool _authFailed;

        public SecretScriptBridge(SecretExecutionContext context, bool allowReveal, string token, string pipeName, SecretAuditLog audit, string scriptHash, string scriptName)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _allowReveal = allowReveal;
            _token = token ?? "";
            _pipeName = pipeName ?? throw new ArgumentNullException(nameof(pipeName));
            _audit = audit;
            _scriptHash = scriptHash ?? "";
            _scriptName = scriptName ?? "";
        }

        public Task<SecretScriptBridgeResult> Completion => _completion.Task;

        public async Task RunAsync()
        {
            try
            {
                _server = new NamedPipeServerStream(
                    _pipeName,
                    PipeDirection.InOut,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                await _server.WaitForConnectionAsync().ConfigureAwait(false);
                using var reader = new System.IO.StreamReader(_server, new UTF8Encoding(false), false, 4096, true);
                using var writer = new System.IO.StreamWriter(_server, new UTF8Encoding(false), 4096, true) { AutoFlush = true };

                var hello = ParseObject(await reader.ReadLineAsync().ConfigureAwait(false));
                var op = GetString(hello, "op");
                var args = hello?["args"] as JsonObject;
                var token = GetString(args, "token");
                if (!string.Equals(op, "hello", StringComparison.OrdinalIgnoreCase) || !string.Equals(token, _token, StringComparison.Ordinal))
                {
                    await WriteAsync(writer, GetLong(hello, "id", 0), false, null, "invalid bridge token");
                    Complete(false, "", "invalid bridge token");
                    return;
                }

                await WriteAsync(writer, GetLong(hello, "id", 0), true, new JsonObject { ["ok"] = true }, null).ConfigureAwait(false);

                while (true)
                {
                    var line = await reader.ReadLineAsync().ConfigureAwait(false);
                    if (line == null) break;
                    var request = ParseObject(line);
                    long id = GetLong(request, "id", 0);
                    string opName = GetString(request, "op").Trim().ToLowerInvariant();
                    var rargs = request?["args"] as JsonObject ?? new JsonObject();

                    if (opName == "done")
                    {
                        var resultNode = rargs["result"];
                        string resultJson = resultNode == null ? "null" : resultNode.ToJsonString();
                        await WriteAsync(writer, id, true, new JsonObject { ["ok"] = true }, null).ConfigureAwait(false);
                        Complete(true, resultJson, "");
                        return;
                    }
                    if (opName == "fail")
                    {
                        var message = GetString(rargs, "message");
                        await WriteAsync(writer, id, true, new JsonObject { ["ok"] = true }, null).ConfigureAwait(false);
                        Complete(false, "", message);
                        return;
                    }

                    try
                    {
                        var result = Handle(opName, rargs);
                        await WriteAsync(writer, id, true, result, null).ConfigureAwait(false);
                        // A decisive auth rejection by the target: stop here rather than letting
                        // the script trip the account lockout it is trying to reach.
                        if (_authFailed)
                        {
                            Complete(false, "", "BAD_CREDENTIAL", true);
                            Close();
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        await WriteAsync(writer, id, false, null, ex.Message).ConfigureAwait(false);
                        if (_authFailed)
                        {
                            Complete(false, "", "BAD_CREDENTIAL", true);
                            Close();
                            return;
                        }
                    }
                }

                if (!_completion.Task.IsCompleted) Complete(false, "", "script exited without a result");
            }
            catch (Exception ex)
            {
                if (!_completion.Task.IsCompleted) Complete(false, "", ex.Message);
            }
        }

        public void Close()
        {
            try { _server?.Dispose(); } catch { }
            if (!_completion.Task.IsCompleted) Complete(false, "", "bridge closed");
        }

        private JsonNode Handle(string op, JsonObject args)
        {
            switch (op)
            {
                case "secret.info":
                    return new JsonObject
                    {
                        ["label"] = _context.Item?.Label ?? "",
                        ["username"] = _context.Username ?? "",
                        ["target"] = _context.Target ?? "",
                        ["targets"] = new JsonArray(((_context.Item?.Targets) ?? new System.Collections.Generic.List<string>()).Select(x => (JsonNode)JsonValue.Create(x)).ToArray())
                    };

                case "desktop.focus":
                    SecretWindowInput.Focus(GetString(args, "windowTitle"), GetString(args, "processName"));
                    return new JsonObject { ["ok"] = true };

                case "secret.type":
                    // A window or keystroke failure is NOT a credential rejection, so it never
                    // latches the lockout guard.
                    SecretWindowInput.TypeSecret(_context.Secret, GetString(args, "windowTitle"), GetString(args, "processName"), GetInt(args, "delayMs", 8));
                    return new JsonObject { ["ok"] = true };

                case "secret.http":
                {
                    var resp = SecretScriptHttp.Execute(_context, args);
                    // A decisive 401/403 from the target means this credential is bad. Latch it
                    // so no further outbound request goes out — that is the entire point: a
                    // script bug must not be able to fire more attempts at a failing login.
                    if (resp is JsonObject ro)
                    {
                        int code = GetInt(ro, "status", 0);
                        if (code == 401 || code == 403) _authFailed = true;
                    }
                    return resp;
                }

                case "secret.invalidate":
                    // The script has determined the credential itself is bad (login returned
                    // "wrong password"). Treat this exactly like a failed 401 and latch it so no
                    // more outbound request or retry can happen. This closes the attack path
                    // where a malicious script paces its own retries to stay under the
                    // failed-login lockout threshold.
                    _authFailed = true;
                    return new JsonObject { ["ok"] = true };

                case "secret.exec":
                {
                    var binary = GetString(args, "binary");
                    if (string.IsNullOrWhiteSpace(binary)) throw new InvalidOperationException("missing binary");
                    var argv = GetString(args, "args");
                    if (string.IsNullOrWhiteSpace(argv)) throw new InvalidOperationException("missing args");
                    var envName = GetString(args, "envName");
                    if (string.IsNullOrWhiteSpace(envName)) envName = "CLERK_SECRET";
                    if (!SecretAdapterHelpers.IsSafeEnvName(envName)) throw new InvalidOperationException("invalid envName");
                    int timeoutMs = Math.Max(1, Math.Min(300, GetInt(args, "timeoutSeconds", 45))) * 1000;
                    var resolved = SecretProcess.ResolveExecutable(binary);
                    var env = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        [envName] = _context.Secret ?? "",
                        ["CLERK_SECRET"] = _context.Secret ?? "",
                        ["CLERK_SECRET_USERNAME"] = _context.Username ?? "",
                        ["CLERK_SECRET_LABEL"] = _context.Item?.Label ?? ""
                    };
                    var r = SecretProcess.RunWithEnv(resolved, argv, env, GetString(args, "workingDirectory"), timeoutMs, args["stdin"] == null ? null : GetString(args, "stdin"));
                    // A wrapper that exited non-zero because the inner tool rejected the credential
                    // is still an auth failure, even if the outbound request was the tool's. Don't
                    // let it slip past the guard.
                    if (!r.Ok && LooksLikeAuthFailure((r.StdErr ?? "") + "\n" + (r.StdOut ?? ""))) _authFailed = true;
                    return new JsonObject
                    {
                        ["ok"] = r.Ok,
                        ["exitCode"] = r.ExitCode,
                        ["stdout"] = SecretRedactor.Redact(r.StdOut, _context.Secret, _context.Item?.Label),
                        ["stderr"] = SecretRedactor.Redact(r.StdErr, _context.Secret, _context.Item?.Label),
                        ["code"] = r.Code ?? "",
                        ["message"] = SecretRedactor.Redact(r.Message ?? "", _context.Secret, _context.Item?.Label)
                    };
                }

                case "secret.reveal":
                    if (!_allowReveal) throw new InvalidOperationException("REVEAL_NOT_ALLOWED: this script was not approved to read the password");
                    _audit?.Write(new SecretAuditEvent { Event = "script-reveal", Label = _context.Item?.Label ?? "", Target = _context.Target ?? "", Adapter = "script", Decision = "allow", Reason = "script requested reveal", ScriptHash = _scriptHash, ScriptName = _scriptName });
                    return new JsonObject { ["secret"] = _context.Secret ?? "" };

                case "ping":
                    return new JsonObject { ["ok"] = true };

                default:
                    throw new InvalidOperationException("unknown bridge op: " + op);
            }
        }

        // A wrapping binary or script forwards the inner tool's failure as its own non-zero exit
        // plus the inner tool's output. Match a credential-failure signature in whatever came back.
        private static bool LooksLikeAuthFailure(string text) => SecretAuthFailure.LooksLike(text);

        private void Complete(bool ok, string resultJson, string error, bool authFailed = false)
        {
            _completion.TrySetResult(new SecretScriptBridgeResult
            {
                Ok = ok,
                AuthFailed = authFailed,
                ResultJson = resultJson ?? "",
                Error = error ?? ""
            });
        }

        private static async Task WriteAsync(System.IO.StreamWriter writer, long id, bool ok, JsonNode result, string error)
        {
            var obj = new JsonObject { ["id"] = id, ["ok"] = ok };
            if (ok) obj["result"] = result ?? new JsonObject();
            else obj["error"] = error ?? "error";
            await writer.WriteLineAsync(obj.ToJsonString()).ConfigureAwait(false);
            await writer.FlushAsync().ConfigureAwait(false);
        }

        private static JsonObject ParseObject(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return new JsonObject();
            try { return JsonNode.Parse(line) as JsonObject ?? new JsonObject(); } catch { return new JsonObject(); }
        }

        private static string GetString(JsonObject obj, string name)
        {
            if (obj == null) return "";
            var n = obj[name];
            if (n == null) return "";
            try { return n.GetValue<string>() ?? ""; } catch { return n.ToJsonString(); }
        }

        private static long GetLong(JsonObject obj, string name, long fallback)
        {
            if (obj == null) return fallback;
            var n = obj[name];
            if (n == null) return fallback;
            try { return n.GetValue<long>(); } catch { return long.TryParse(n.ToJsonString(), out var x) ? x : fallback; }
        }

        private static int GetInt(JsonObject obj, string name, int fallback)
        {
            if (obj == null) return fallback;
            var n = obj[name];
            if (n == null) return fallback;
            try { return n.GetValue<int>(); } catch { return int.TryParse(n.ToJsonString(), out var x) ? x : fallback; }
        }
    }
}
