/*
 * Shared pieces of the secret adapters: reading a parameter, checking a program against the
 * credential's allowed binaries, checking a URL against the credential's target, the environment
 * that carries the secret into a child process, the HTTP login post of the http and form adapters,
 * and turning database rows into JSON.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Cynevan.Clerk.Standard.Secrets
{
    public static class SecretAdapterHelpers
    {
        private static readonly Regex EnvName = new Regex("^[A-Za-z_][A-Za-z0-9_]{0,63}$");

        /// <summary>A plain variable name that cannot override PATH-like settings of the child.</summary>
        public static bool IsSafeEnvName(string name)
        {
            if (string.IsNullOrEmpty(name) || !EnvName.IsMatch(name)) return false;
            var blocked = new[] { "PATH", "PATHEXT", "COMSPEC", "SYSTEMROOT", "LD_PRELOAD", "LD_LIBRARY_PATH", "NODE_OPTIONS", "GIT_ASKPASS", "SSH_ASKPASS" };
            return !blocked.Contains(name, StringComparer.OrdinalIgnoreCase);
        }

        public static string Param(SecretExecutionContext ctx, string name, string fallback = "")
        {
            return ctx?.Parameters != null && ctx.Parameters.TryGetValue(name, out var v) && !string.IsNullOrWhiteSpace(v) ? v : fallback;
        }

        public static int IntParam(SecretExecutionContext ctx, string name, int fallback)
        {
            return int.TryParse(Param(ctx, name), out var v) ? v : fallback;
        }

        /// <summary>
        /// True when the program (a name or path) is in the credential's allowed binaries, compared
        /// by file name with or without its extension, so "git" allows "C:\Git\cmd\git.exe".
        /// </summary>
        public static bool IsBinaryAllowed(SecretVaultItem item, string binary)
        {
            if (item?.AllowedBinaries == null || string.IsNullOrWhiteSpace(binary)) return false;
            var file = Path.GetFileName(binary.Trim().Trim('"'));
            var stem = Path.GetFileNameWithoutExtension(file);
            return item.AllowedBinaries.Any(b => string.Equals(b, file, StringComparison.OrdinalIgnoreCase) || string.Equals(b, stem, StringComparison.OrdinalIgnoreCase));
        }

        public static SecretAdapterResult Refuse(string code, string message)
        {
            return new SecretAdapterResult { Ok = false, Code = code, Message = message, ExitCode = -1 };
        }

        /// <summary>The secret, username and label as environment variables; envName carries the secret too.</summary>
        public static Dictionary<string, string> SecretEnv(SecretExecutionContext ctx, string envName)
        {
            var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["CLERK_SECRET"] = ctx.Secret ?? "",
                ["CLERK_SECRET_USERNAME"] = ctx.Username ?? "",
                ["CLERK_SECRET_LABEL"] = ctx.Item?.Label ?? "",
            };
            if (!string.IsNullOrWhiteSpace(envName)) env[envName] = ctx.Secret ?? "";
            return env;
        }

        /// <summary>The URL when it is http(s) and its host and port are the credential's target, else null.</summary>
        public static Uri TargetUrl(SecretExecutionContext ctx, string url)
        {
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return null;
            var target = SecretTarget.Parse(ctx.Target, uri.Port);
            if (target == null || !string.Equals(uri.Host.Trim('[', ']'), target.Host, StringComparison.OrdinalIgnoreCase) || uri.Port != target.Port) return null;
            return uri;
        }

        /// <summary>A field name from a selector: "#user", "input[name=user]" and "user" all give "user".</summary>
        public static string FieldName(string selector, string fallback)
        {
            var s = (selector ?? "").Trim();
            if (s.Length == 0) return fallback;
            var m = Regex.Match(s, @"\[name\s*=\s*['""]?([^'""\]]+)['""]?\s*\]");
            if (m.Success) return m.Groups[1].Value;
            return s.TrimStart('#', '.');
        }

        /// <summary>
        /// Posts the username and secret to the login URL, as JSON or as a form. Ok is a 2xx answer;
        /// otherwise Code is HTTP_ and the status, so a 401 or 403 reads as a rejected login.
        /// </summary>
        public static SecretAdapterResult SendLogin(SecretExecutionContext ctx, bool asForm)
        {
            var uri = TargetUrl(ctx, Param(ctx, "url"));
            if (uri == null) return Refuse("TARGET_NOT_ALLOWED", "url must be http/https on the credential's target");
            var userField = FieldName(Param(ctx, "userSelector"), "username");
            var passField = FieldName(Param(ctx, "passwordSelector"), "password");
            var method = Param(ctx, "method", "POST").ToUpperInvariant();

            using var handler = new HttpClientHandler { UseDefaultCredentials = false, CookieContainer = new CookieContainer() };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(Math.Clamp(IntParam(ctx, "timeoutSeconds", 30), 1, 300)) };
            using var request = new HttpRequestMessage(new HttpMethod(method), uri);
            if (asForm)
            {
                request.Content = new FormUrlEncodedContent(new Dictionary<string, string> { [userField] = ctx.Username ?? "", [passField] = ctx.Secret ?? "" });
            }
            else
            {
                var body = new JsonObject { [userField] = ctx.Username ?? "", [passField] = ctx.Secret ?? "" };
                request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            }
            using var response = client.Send(request);
            var text = new StreamReader(response.Content.ReadAsStream(), Encoding.UTF8).ReadToEnd();
            var status = (int)response.StatusCode;
            return new SecretAdapterResult
            {
                Ok = response.IsSuccessStatusCode,
                Code = response.IsSuccessStatusCode ? "" : "HTTP_" + status,
                Message = "HTTP " + status,
                StdOut = text,
            };
        }

        /// <summary>A query's rows as a JSON array of objects, or the affected row count when it returns none.</summary>
        public static string RowsToJson(DbDataReader reader)
        {
            if (reader.FieldCount == 0)
                return new JsonObject { ["rowsAffected"] = reader.RecordsAffected }.ToJsonString();
            var rows = new JsonArray();
            while (reader.Read())
            {
                var row = new JsonObject();
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    var value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    row[reader.GetName(i)] = value switch
                    {
                        null => null,
                        bool b => JsonValue.Create(b),
                        long or int or short or byte or decimal => JsonValue.Create(Convert.ToDecimal(value)),
                        double or float => JsonValue.Create(Convert.ToDouble(value)),
                        byte[] bytes => JsonValue.Create(Convert.ToBase64String(bytes)),
                        DateTime dt => JsonValue.Create(dt.ToString("O")),
                        _ => JsonValue.Create(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)),
                    };
                }
                rows.Add(row);
            }
            return rows.ToJsonString();
        }
    }
}
