/*
 * Runs a task's Node.js secret script (secret_run). The script gets a `clerk` object whose calls
 * (clerk.secret.info/type/http/exec/reveal/invalidate, clerk.desktop.focus, clerk.done/fail) go as
 * JSON lines over a named pipe to a SecretScriptBridge, which holds the secret; the script itself
 * sees the plaintext only through reveal, and only when the user allowed it. The child process gets
 * the pipe's path and a one-time token in its environment, never the secret. The script's return
 * value (or what it hands to clerk.done) becomes the result; all output is redacted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.Secrets
{
    public static class SecretScriptRunner
    {
        private const string Prelude = """
'use strict';
const clerk = (() => {
  const sock = require('net').connect(process.env.CLERK_BRIDGE_PIPE);
  const waiting = new Map();
  let seq = 0, buf = '', finished = false;
  sock.setEncoding('utf8');
  sock.on('data', d => {
    buf += d;
    let i;
    while ((i = buf.indexOf('\n')) >= 0) {
      const line = buf.slice(0, i); buf = buf.slice(i + 1);
      if (!line.trim()) continue;
      const m = JSON.parse(line), w = waiting.get(m.id);
      if (w) { waiting.delete(m.id); m.ok ? w.resolve(m.result) : w.reject(new Error(m.error)); }
    }
  });
  const failAll = e => { for (const w of waiting.values()) w.reject(e); waiting.clear(); };
  sock.on('error', failAll);
  sock.on('close', () => failAll(new Error('bridge closed')));
  const send = (id, op, args) => new Promise((resolve, reject) => {
    waiting.set(id, { resolve, reject });
    sock.write(JSON.stringify({ id, op, args: args || {} }) + '\n');
  });
  const ready = new Promise(resolve => sock.on('connect', resolve))
    .then(() => send(0, 'hello', { token: process.env.CLERK_BRIDGE_TOKEN }));
  const op = name => async args => { await ready; return send(++seq, name, args); };
  const finish = name => async args => {
    if (finished) return;
    finished = true;
    try { await op(name)(args); } finally { sock.destroy(); }
  };
  return {
    secret: {
      info: op('secret.info'), type: op('secret.type'), http: op('secret.http'), exec: op('secret.exec'),
      invalidate: op('secret.invalidate'), reveal: async () => (await op('secret.reveal')()).secret,
    },
    desktop: { focus: op('desktop.focus') },
    done: r => finish('done')({ result: r === undefined ? null : r }),
    fail: m => finish('fail')({ message: String(m) }),
  };
})();
(async () => {
""";

        private const string Epilogue = """

})().then(r => clerk.done(r), e => { process.exitCode = 1; return clerk.fail(e && e.message ? e.message : String(e)); }).catch(() => {});
""";

        /// <summary>The lowercase hex SHA-256 of the script's UTF-8 text; approvals are kept by it.</summary>
        public static string Hash(string script)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(script ?? ""))).ToLowerInvariant();
        }

        public static SecretScriptResult Run(SecretExecutionContext context, string script, string scriptName, bool allowReveal, int timeoutSeconds, SecretAuditLog audit, string scriptHash)
        {
            var pipeName = "clerk-secret-" + Guid.NewGuid().ToString("N");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            var bridge = new SecretScriptBridge(context, allowReveal, token, pipeName, audit, scriptHash, scriptName);
            var bridgeTask = Task.Run(bridge.RunAsync);

            var dir = Path.Combine(Path.GetTempPath(), "clerk-secret-scripts", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "script.js");
            SecretAdapterResult process;
            try
            {
                File.WriteAllText(file, Prelude + script + Epilogue, new UTF8Encoding(false));
                var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    // .NET serves a named pipe on Unix as a socket file in the temp folder.
                    ["CLERK_BRIDGE_PIPE"] = OperatingSystem.IsWindows() ? @"\\.\pipe\" + pipeName : Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName),
                    ["CLERK_BRIDGE_TOKEN"] = token,
                };
                process = SecretProcess.RunWithEnv(SecretProcess.ResolveExecutable("node"), "\"" + file + "\"", env, dir, Math.Clamp(timeoutSeconds, 1, 3600) * 1000, null);
                bridge.Completion.Wait(TimeSpan.FromSeconds(2));
            }
            finally
            {
                bridge.Close();
                try { Directory.Delete(dir, true); } catch { }
            }
            var outcome = bridge.Completion.Result;

            var label = context.Item?.Label;
            var result = new SecretScriptResult
            {
                Ok = outcome.Ok,
                ExitCode = process.ExitCode,
                StdOut = SecretRedactor.Redact(process.StdOut, context.Secret, label),
                StdErr = SecretRedactor.Redact(process.StdErr, context.Secret, label),
                ResultJson = SecretRedactor.Redact(outcome.ResultJson, context.Secret, label),
                ScriptHash = scriptHash ?? "",
            };
            if (outcome.AuthFailed)
            {
                result.Code = "BAD_CREDENTIAL";
                result.Message = "the target rejected the credential";
            }
            else if (!outcome.Ok)
            {
                result.Code = process.Code == "TIMEOUT" || process.Code == "START_FAILED" ? process.Code : "SCRIPT_FAILED";
                result.Message = SecretRedactor.Redact(process.Code == "START_FAILED" ? process.Message : outcome.Error, context.Secret, label);
            }
            return result;
        }
    }
}
