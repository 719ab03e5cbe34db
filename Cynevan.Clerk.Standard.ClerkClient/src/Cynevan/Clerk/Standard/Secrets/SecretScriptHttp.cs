using System;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace Cynevan.Clerk.Standard.Secrets
{
    internal static class SecretScriptHttp
    {
        public static JsonNode Execute(SecretExecutionContext context, JsonObject args)
        {
            var url = GetString(args, "url");
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                throw new InvalidOperationException("url must be http/https");

            var target = SecretTarget.Parse(context.Target, 443);
            if (target == null) throw new InvalidOperationException("bad target");
            if (!string.Equals(uri.Host, target.Host, StringComparison.OrdinalIgnoreCase) || uri.Port != target.Port)
                throw new InvalidOperationException("TARGET_NOT_ALLOWED: URL host/port does not match credential target");

            string method = GetString(args, "method");
            if (string.IsNullOrWhiteSpace(method)) method = "POST";
            bool allowUntrusted = string.Equals(GetString(args, "allowUntrusted"), "true", StringComparison.OrdinalIgnoreCase);

            HttpMessageHandler handler = new HttpClientHandler { UseDefaultCredentials = false };
            if (allowUntrusted)
                handler = new HttpClientHandler { UseDefaultCredentials = false, ServerCertificateCustomValidationCallback = (_, __, ___, errors) => errors == System.Net.Security.SslPolicyErrors.None };

            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
            using var request = new HttpRequestMessage(new HttpMethod(method), uri);

            string secretField = GetString(args, "secretField");
            string secretHeader = GetString(args, "secretHeader");
            var form = args["form"] as JsonObject;
            var body = args["body"] as JsonObject;
            var bodyRaw = args["body"] is JsonValue ? GetString(args, "body") : "";

            if (!string.IsNullOrWhiteSpace(secretHeader))
                request.Headers.TryAddWithoutValidation(secretHeader, context.Secret ?? "");

            if (form != null)
            {
                var pairs = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in form) pairs[kv.Key] = kv.Value == null ? "" : GetString(form, kv.Key);
                if (!string.IsNullOrWhiteSpace(secretField)) pairs[secretField] = context.Secret ?? "";
                request.Content = new FormUrlEncodedContent(pairs);
            }
            else if (body != null)
            {
                var clone = (JsonObject)body.DeepClone();
                if (!string.IsNullOrWhiteSpace(secretField)) clone[secretField] = context.Secret ?? "";
                request.Content = new StringContent(clone.ToJsonString(), Encoding.UTF8, "application/json");
            }
            else if (!string.IsNullOrWhiteSpace(bodyRaw))
            {
                request.Content = new StringContent(bodyRaw, Encoding.UTF8, "application/json");
            }

            var headers = args["headers"] as JsonObject;
            if (headers != null)
            {
                foreach (var kv in headers)
                {
                    string value = GetString(headers, kv.Key);
                    if (!request.Headers.TryAddWithoutValidation(kv.Key, value))
                        request.Content?.Headers.TryAddWithoutValidation(kv.Key, value);
                }
            }

            try
            {
                using var response = client.SendAsync(request).GetAwaiter().GetResult();
                string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (text.Length > 200000) text = text.Substring(0, 200000) + "\n...[truncated]";
                return new JsonObject
                {
                    ["ok"] = response.IsSuccessStatusCode,
                    ["status"] = (int)response.StatusCode,
                    ["body"] = SecretRedactor.Redact(text, context.Secret, context.Item?.Label)
                };
            }
            catch (Exception ex)
            {
                return new JsonObject { ["ok"] = false, ["status"] = 0, ["body"] = "", ["error"] = SecretRedactor.Redact(ex.Message, context.Secret, context.Item?.Label) };
            }
        }

        private static string GetString(JsonObject obj, string name)
        {
            if (obj == null) return "";
            var n = obj[name];
            if (n == null) return "";
            try { return n.GetValue<string>() ?? ""; } catch { return n.ToJsonString(); }
        }
    }
}
