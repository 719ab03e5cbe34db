/*
 * A credential target, "host:port" or "host" (then the given default port), as the vault stores it.
 * IPv6 hosts are written in brackets, "[::1]:22". Parse gives null for an empty or malformed target.
 */
using System;

namespace Cynevan.Clerk.Standard.Secrets
{
    public sealed class SecretTarget
    {
        public string Host { get; set; } = "";
        public int Port { get; set; }

        public static SecretTarget Parse(string target, int defaultPort)
        {
            var text = (target ?? "").Trim();
            if (text.Length == 0) return null;
            // A URL given as a target is read for its host and port.
            if (text.Contains("://", StringComparison.Ordinal))
                return Uri.TryCreate(text, UriKind.Absolute, out var uri) ? new SecretTarget { Host = uri.Host, Port = uri.IsDefaultPort ? defaultPort : uri.Port } : null;
            if (!Uri.TryCreate("tcp://" + text, UriKind.Absolute, out var parsed) || string.IsNullOrEmpty(parsed.Host)) return null;
            var host = parsed.Host.Trim('[', ']');
            if (parsed.PathAndQuery.Length > 1) return null;
            return new SecretTarget { Host = host, Port = parsed.Port > 0 ? parsed.Port : defaultPort };
        }
    }
}
