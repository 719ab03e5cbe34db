/*
 * Runs desktop sign-in: it builds a PKCE authorization URL, recognises the loopback callback and
 * reads its query, then exchanges the code for tokens at the same site. Exchange failures become a
 * user-facing Chinese message plus a log detail, sorted by HTTP status or by network exception.
 * The verifier from GenerateCodeVerifier must be kept until the exchange, and RedirectUri must be
 * identical in the authorize and token requests. A password grant against a separate test client
 * serves test mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Cynevan.Clerk.Standard.ClerkClient.Models;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public static class OidcLogin
{
    public const string ClientId = "Standard_Desktop";
    public const string RedirectUri = "http://127.0.0.1:5175/callback";
    // 授权服务器为桌面客户端注册的 scope。
    public const string Scopes = "openid profile email roles address phone offline_access Standard";

    private const string TestScopes = "openid profile email roles Standard"; // Standard_Test 客户端注册的 scope

    public const string CallbackHost = "127.0.0.1";
    public const int CallbackPort = 5175;

    /// <summary>
    /// Evaluated on every access, so the environment variable and test mode are read again each
    /// time.
    /// </summary>
    public static string SiteUrl => ResolveSiteUrl();

    // 只在测试模式下尊重 CLERK_SITE_URL。
    // 正式模式永远走生产域名，杜绝环境变量泄漏后桌面端被重定向到其他主机。
    private static string ResolveSiteUrl()
    {
        var env = Environment.GetEnvironmentVariable("CLERK_SITE_URL");
        if (ConfigService.TestMode && !string.IsNullOrWhiteSpace(env))
        {
            return env.TrimEnd('/');
        }
        return "https://admin.portal.example";
    }

    // PKCE：每次登录生成新 verifier/challenge（RFC 7636 要求 verifier 43-128 字符）。
    public static string GenerateCodeVerifier()
    {
        var bytes = new byte[64];
        RandomNumberGenerator.Create().GetBytes(bytes);
        // Base64url: '+' and '/' become '-' and '_' and padding is dropped, leaving only
        // characters PKCE allows.
        var verifier = Convert.ToBase64String(bytes)
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        return verifier.Length > 128 ? verifier.Substring(0, 128) : verifier; // base64url(64B)=86 字符，在范围内
    }

    public static string GenerateCodeChallenge(string verifier)
    {
        // S256 challenge: SHA-256 of the verifier's ASCII bytes, base64url-encoded; the 32 hash
        // bytes give 44 base64 characters with one '=' pad, so the challenge is always 43
        // characters.
        var hash = SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(verifier));
        return Convert.ToBase64String(hash).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    public static string GenerateState()
    {
        // 32 random bytes from the cryptographic generator encode to 43 base64url characters.
        var bytes = new byte[32];
        RandomNumberGenerator.Create().GetBytes(bytes);
        return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    public static string BuildAuthUrl(string codeVerifier, string state)
    {
        // The same verifier must later reach ExchangeCodeDetailedAsync, where the server hashes it
        // and compares it with this challenge; the challenge is already URL-safe so it is not
        // escaped, while the space-separated scopes, the state and the redirect URI are.
        var challenge = GenerateCodeChallenge(codeVerifier);
        return $"{SiteUrl}/connect/authorize"
            + $"?client_id={ClientId}"
            + $"&response_type=code"
            + $"&scope={Uri.EscapeDataString(Scopes)}"
            + $"&code_challenge={challenge}"
            + $"&code_challenge_method=S256"
            + $"&state={Uri.EscapeDataString(state)}"
            + $"&redirect_uri={Uri.EscapeDataString(RedirectUri)}";
    }

    public static bool IsCallback(Uri uri)
    {
        return uri.Host == CallbackHost && uri.Port == CallbackPort;
    }

    public static string? ExtractQueryParam(string query, string key)
    {
        query = query.TrimStart('?');
        foreach (var p in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting at the first '=' only keeps '=' inside values, e.g. "code=a=b" yields
            // "a=b"; segments without '=' are skipped, keys match ignoring case, the first match
            // wins, and null means the key is absent.
            var kv = p.Split(new[] { '=' }, 2);
            if (kv.Length == 2 && string.Equals(kv[0], key, StringComparison.OrdinalIgnoreCase))
                return Uri.UnescapeDataString(kv[1]);
        }
        return null;
    }

    public static async Task<AuthToken?> ExchangeCodeAsync(string code, string codeVerifier)
    {
        // Drops the error text; null means the exchange failed for any reason.
        return (await ExchangeCodeDetailedAsync(code, codeVerifier)).Token;
    }

    public static async Task<OidcExchangeResult> ExchangeCodeDetailedAsync(string code, string codeVerifier)
    {
        // Uri.IsLoopback below also counts localhost and ::1, which only a test-mode site URL can
        // produce.
        var tokenUrl = $"{SiteUrl}/connect/token";
        var sw = Stopwatch.StartNew();
        try
        {
            // 公网授权端点走代理；环回测试服务器必须直连。
            var handler = new Uri(tokenUrl).IsLoopback
                ? ProxyConfig.CreateLoopbackHandler()
                : ProxyConfig.CreateCloudHandler();
            using var http = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(20),
            };

            // redirect_uri must equal the one sent to the authorize endpoint, and code_verifier
            // must be the one whose challenge was sent there.
            var contents = new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["code_verifier"] = codeVerifier,
                ["client_id"] = ClientId,
                ["redirect_uri"] = RedirectUri,
            };

            using var resp = await http.PostAsync(tokenUrl, new FormUrlEncodedContent(contents));
            var body = await resp.Content.ReadAsStringAsync();

            if (!resp.IsSuccessStatusCode)
            {
                // Prefers the server's OAuth error text and falls back to the status line, e.g.
                // "HTTP 502 Bad Gateway" for a non-JSON proxy page.
                var reason = TryReadOidcError(body) ?? $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}";
                var (message, detail) = ExplainExchangeFailure(resp.StatusCode, reason);
                LogService.Error($"[Login] token exchange failed: {detail} | url={tokenUrl} elapsed={sw.ElapsedMilliseconds}ms " +
                    $"proxy={ProxyConfig.Describe(tokenUrl)} user={Environment.UserName}");
                return new OidcExchangeResult { Error = message, Detail = detail };
            }

            var node = JsonNode.Parse(body);
            var accessToken = node?["access_token"]?.GetValue<string>() ?? "";
            // A 2xx without access_token counts as failure; the body is logged but cut to 500
            // characters.
            if (string.IsNullOrEmpty(accessToken))
            {
                LogService.Error($"[Login] token exchange returned empty access_token | url={tokenUrl} body={Truncate(body, 500)}");
                return new OidcExchangeResult
                {
                    Error = "认证服务返回了空令牌，请重试。",
                    Detail = "empty access_token",
                };
            }

            // A missing refresh_token becomes empty and token_type defaults to Bearer. Expiry is
            // counted from the local clock at receipt, with 3600 seconds when expires_in is
            // absent, e.g. expires_in 1800 at 10:00 UTC gives 10:30 UTC.
            return new OidcExchangeResult
            {
                Token = new AuthToken
                {
                    AccessToken = accessToken,
                    RefreshToken = node?["refresh_token"]?.GetValue<string>() ?? "",
                    TokenType = node?["token_type"]?.GetValue<string>() ?? "Bearer",
                    ExpiresAt = DateTime.UtcNow.AddSeconds(node?["expires_in"]?.GetValue<int>() ?? 3600),
                },
            };
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its 20-second timeout as TaskCanceledException, so this catch
            // comes before the general one and records the elapsed time.
            var detail = $"timeout after {sw.ElapsedMilliseconds}ms";
            LogService.Error($"[Login] token exchange {detail} | url={tokenUrl} proxy={ProxyConfig.Describe(tokenUrl)}");
            return new OidcExchangeResult
            {
                Error = "连接认证服务超时（20 秒），请检查网络或公司代理。",
                Detail = detail,
            };
        }
        catch (Exception ex)
        {
            // The log also gets the whole exception, inner chain included.
            var (message, detail) = ExplainExchangeException(ex);
            LogService.Error($"[Login] token exchange exception: {detail} | url={tokenUrl} elapsed={sw.ElapsedMilliseconds}ms " +
                $"proxy={ProxyConfig.Describe(tokenUrl)}\n{ex}");
            return new OidcExchangeResult { Error = message, Detail = detail };
        }
    }

    // 授权端点会把错误放在 JSON 的 error / error_description 里（invalid_scope、invalid_grant 等）。
    private static string? TryReadOidcError(string body)
    {
        try
        {
            // Returns "error：description" when both are present, just the error code when only it
            // is, and null for non-JSON or error-free bodies.
            var node = JsonNode.Parse(body);
            var error = node?["error"]?.GetValue<string>();
            var description = node?["error_description"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(error) && !string.IsNullOrEmpty(description))
                return $"{error}：{description}";
            if (!string.IsNullOrEmpty(error))
                return error;
        }
        catch { /* 响应不是 JSON：交给状态码分支 */ }
        return null;
    }

    // HTTP 状态码是分诊信号：407 与 401 的补救指向完全不同，
    // 不能让所有失败都退化成「连接认证服务失败」。
    internal static (string Message, string Detail) ExplainExchangeFailure(HttpStatusCode status, string reason)
    {
        // Checked in the order 407, 401, 400, then any 5xx; other codes such as 403 get the
        // generic message with the reason embedded.
        if (status == HttpStatusCode.ProxyAuthenticationRequired) // 407
        {
            return ("公司代理要求认证（HTTP 407）。请确认已登录公司网络代理，或联系 IT 为 Clerk Bit 放行。",
                $"HTTP 407 Proxy Authentication Required; {reason}");
        }
        if (status == HttpStatusCode.Unauthorized) // 401
            return ("认证服务拒绝了本次登录（HTTP 401），请重试或联系管理员。", $"HTTP 401; {reason}");
        if (status == HttpStatusCode.BadRequest) // 400
            return ($"登录凭证被服务端拒绝（{reason}）。", $"HTTP 400; {reason}");
        if ((int)status >= 500)
            return ("认证服务暂时不可用，请稍后重试。", $"HTTP {(int)status}; {reason}");
        return ($"认证服务返回错误（{reason}）。", $"HTTP {(int)status}; {reason}");
    }

    private static (string Message, string Detail) ExplainExchangeException(Exception ex)
    {
        // Walks the exception and its InnerException chain because the WebException may be
        // wrapped; the first WebException with a listed status or a 407 response decides the
        // message.
        for (Exception? cur = ex; cur != null; cur = cur.InnerException)
        {
            if (cur is WebException we)
            {
                switch (we.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure:
                    case WebExceptionStatus.ProxyNameResolutionFailure:
                        return ("无法解析认证服务域名（DNS）。请检查网络或公司代理配置。",
                            $"WebException {we.Status}");
                    case WebExceptionStatus.TrustFailure:
                        return ("无法验证认证服务的 TLS 证书（可能被网络代理或安全软件拦截）。",
                            $"WebException TrustFailure: {we.Message}");
                    case WebExceptionStatus.ConnectFailure:
                    case WebExceptionStatus.ConnectionClosed:
                    case WebExceptionStatus.SecureChannelFailure:
                        return ("无法连接认证服务（网络或代理阻断）。",
                            $"WebException {we.Status}: {we.Message}");
                }
                // A WebException whose status is not listed above can still carry a 407 proxy
                // response.
                if (we.Response is HttpWebResponse hwr &&
                    hwr.StatusCode == HttpStatusCode.ProxyAuthenticationRequired) // 407
                {
                    return ("公司代理要求认证（HTTP 407）。请确认已登录公司网络代理，或联系 IT 为 Clerk Bit 放行。",
                        "HTTP 407 Proxy Authentication Required");
                }
            }
        }
        // Nothing recognised, so the outermost exception's message and type name are reported.
        return ($"无法连接认证服务（{ex.Message}）。", $"{ex.GetType().Name}: {ex.Message}");
    }

    private static string Truncate(string text, int max)
    {
        // Null becomes empty; text longer than max keeps max characters plus an ellipsis.
        if (!string.IsNullOrEmpty(text) && text.Length > max) return text.Substring(0, max) + "…";
        return text ?? "";
    }

    // 密码授权（ROPC）：供测试模式的调试入口使用，走 Standard_Test 客户端；
    // 测试模式下可通过 CLERK_TEST_TENANT 在 query 中指定租户。
    public static async Task<AuthToken?> PasswordLoginAsync(string username, string password)
    {
        // Any failure, whether a non-2xx status or a thrown error, returns null with nothing
        // logged; an empty access_token is still returned as a token here.
        try
        {
            using var http = new HttpClient();
            var contents = new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["username"] = username,
                ["password"] = password,
                ["scope"] = TestScopes,
                ["client_id"] = "Standard_Test",
                ["client_secret"] = "<client-secret>",
            };

            var tokenUrl = $"{SiteUrl}/connect/token";
            var tenant = Environment.GetEnvironmentVariable("CLERK_TEST_TENANT");
            // The tenant goes in the query string rather than the form body, and only in test
            // mode.
            if (ConfigService.TestMode && !string.IsNullOrWhiteSpace(tenant))
            {
                tokenUrl += $"?__tenant={Uri.EscapeDataString(tenant.Trim())}";
            }

            var resp = await http.PostAsync(tokenUrl, new FormUrlEncodedContent(contents));
            if (!resp.IsSuccessStatusCode) return null;

            var body = await resp.Content.ReadAsStringAsync();
            var node = JsonNode.Parse(body);
            return new AuthToken
            {
                AccessToken = node?["access_token"]?.GetValue<string>() ?? "",
                RefreshToken = node?["refresh_token"]?.GetValue<string>() ?? "",
                TokenType = node?["token_type"]?.GetValue<string>() ?? "Bearer",
                ExpiresAt = DateTime.UtcNow.AddSeconds(node?["expires_in"]?.GetValue<int>() ?? 3600),
            };
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// OIDC code 换 token 的结果。Error 为面向用户的中文提示，Detail 为写入日志的诊断信息
/// （状态码、HTTP 原因或异常说明）。
/// </summary>
public sealed class OidcExchangeResult
{
    /// <summary>
    /// Success is derived from Token alone; on success Error and Detail stay empty.
    /// </summary>
    public AuthToken? Token { get; init; }
    public bool Success => Token != null;
    public string Error { get; init; } = "";
    public string Detail { get; init; } = "";
}
