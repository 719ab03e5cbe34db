/*
 * Keeps secrets out of text that leaves the client: Redact blanks one secret (and its URL- and
 * JSON-escaped forms) out of an adapter's output, RedactKnown does the same for every saved vault
 * secret (chat history uploads), and LooksLikeSecret warns before a chat message carrying what
 * looks like a key, token or password is sent.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Cynevan.Clerk.Standard.Secrets
{
    public static class SecretRedactor
    {
        private static readonly (Regex Pattern, string Reason)[] SecretPatterns =
        {
            (new Regex(@"-----BEGIN [A-Z ]*PRIVATE KEY-----"), "私钥"),
            (new Regex(@"\bsk-[A-Za-z0-9_\-]{20,}"), "API Key"),
            (new Regex(@"\bAKIA[0-9A-Z]{16}\b"), "AWS Access Key"),
            (new Regex(@"\bgh[pousr]_[A-Za-z0-9]{30,}"), "GitHub Token"),
            (new Regex(@"\beyJ[A-Za-z0-9_\-]{10,}\.[A-Za-z0-9_\-]{10,}\.[A-Za-z0-9_\-]{10,}"), "JWT Token"),
            (new Regex(@"\bBearer\s+[A-Za-z0-9\-._~+/]{20,}=*", RegexOptions.IgnoreCase), "Bearer Token"),
            (new Regex(@"\b(password|passwd|pwd|api[_-]?key|secret[_-]?key|access[_-]?token)\s*[:=]\s*\S{4,}", RegexOptions.IgnoreCase), "密码或密钥"),
            (new Regex(@"(密码|口令|密钥)\s*[:：=是为]\s*\S{4,}"), "密码或密钥"),
        };

        /// <summary>The text with every occurrence of the secret replaced by a marker naming the label.</summary>
        public static string Redact(string text, string secret, string label)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            if (string.IsNullOrEmpty(secret)) return text;
            var marker = "[secret:" + (string.IsNullOrEmpty(label) ? "redacted" : label) + "]";
            var forms = new[] { secret, Uri.EscapeDataString(secret), JsonSerializer.Serialize(secret).Trim('"') };
            foreach (var form in forms)
            {
                if (!string.IsNullOrEmpty(form)) text = text.Replace(form, marker, StringComparison.Ordinal);
            }
            return text;
        }

        /// <summary>Redacts each (label, secret) pair in turn, as SecretRedactionProvider.KnownValues lists them.</summary>
        public static string RedactKnown(string text, IReadOnlyList<KeyValuePair<string, string>> known)
        {
            if (string.IsNullOrEmpty(text) || known == null) return text ?? "";
            foreach (var pair in known) text = Redact(text, pair.Value, pair.Key);
            return text;
        }

        /// <summary>True when the text looks like it carries a key, token or password; reason names which.</summary>
        public static bool LooksLikeSecret(string text, out string reason)
        {
            reason = "";
            if (string.IsNullOrEmpty(text)) return false;
            foreach (var (pattern, why) in SecretPatterns)
            {
                if (!pattern.IsMatch(text)) continue;
                reason = why;
                return true;
            }
            return false;
        }
    }
}
