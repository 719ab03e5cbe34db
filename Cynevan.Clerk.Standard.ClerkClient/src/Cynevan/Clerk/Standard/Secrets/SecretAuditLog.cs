/*
 * Appends one JSON line per secret decision (request, exec, fill, script, deny) to audit.log under
 * the secrets folder. Lines carry labels, targets, adapters and reasons, never a secret. A failed
 * write is logged and dropped so that it never blocks the tool call.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using Cynevan.Clerk.Standard.ClerkClient.Services;

namespace Cynevan.Clerk.Standard.Secrets
{
    public sealed class SecretAuditLog
    {
        private static readonly object Gate = new object();
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        public SecretAuditLog(string secretsRoot)
        {
            Path = System.IO.Path.Combine(secretsRoot, "audit.log");
        }

        public string Path { get; }

        public void Write(SecretAuditEvent e)
        {
            if (e == null) return;
            if (string.IsNullOrEmpty(e.Time)) e.Time = DateTimeOffset.Now.ToString("O");
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path) ?? ".");
                    File.AppendAllText(Path, JsonSerializer.Serialize(e, JsonOptions) + "\n", new UTF8Encoding(false));
                }
            }
            catch (Exception ex)
            {
                LogService.Warn("secret audit write failed: " + ex.Message);
            }
        }
    }
}
