/*
 * Holds the signed-in user's tokens and hands every cloud call a fresh HttpClient that carries the
 * bearer token, refreshing it first through the OIDC token endpoint when it is about to expire. A
 * refresh the server refuses marks the login as required, raises RefreshRejected and throws
 * TokenRefreshRejectedException; a network failure throws as it is, so the caller may go on with
 * the old token. The statics keep the token between runs in the config folder, encrypted through
 * ClerkServices.SecretProtector where one is registered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Cynevan.Clerk.Standard.ClerkClient.Models;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public sealed class TokenService : IDisposable
{
    private readonly string _siteUrl;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    /// <summary>Set when a refresh is refused; a new token or a successful refresh clears it.</summary>
    public static bool LoginRequired { get; private set; }

    /// <summary>Raised after the server refused a refresh: the user has to sign in again.</summary>
    public event Action? RefreshRejected;

    public AuthToken Token { get; private set; }

    public TokenService(AuthToken token, string siteUrl)
    {
        Token = token ?? new AuthToken();
        _siteUrl = (siteUrl ?? "").TrimEnd('/');
        if (!string.IsNullOrEmpty(Token.AccessToken) && !Token.IsExpired) LoginRequired = false;
    }

    public async Task<HttpClient> CreateClientAsync()
    {
        var access = await GetAccessTokenAsync();
        var client = new HttpClient(CreateHandler(_siteUrl));
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", access);
        return client;
    }

    /// <summary>The access token, refreshed first when it has expired.</summary>
    public async Task<string> GetAccessTokenAsync()
    {
        if (Token.IsExpired || string.IsNullOrEmpty(Token.AccessToken))
            await RefreshAsync();
        return Token.AccessToken;
    }

    /// <summary>
    /// Trades the refresh token for new tokens. Concurrent calls run one after another. A missing
    /// refresh token or a 400/401 answer counts as refused.
    /// </summary>
    public async Task RefreshAsync()
    {
        await _refreshGate.WaitAsync();
        try
        {
            if (string.IsNullOrEmpty(Token.RefreshToken))
                Reject(HttpStatusCode.Unauthorized, "no refresh token");

            var tokenUrl = $"{_siteUrl}/connect/token";
            using var http = new HttpClient(CreateHandler(tokenUrl)) { Timeout = TimeSpan.FromSeconds(20) };
            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = Token.RefreshToken,
                ["client_id"] = OidcLogin.ClientId,
            };
            using var resp = await http.PostAsync(tokenUrl, new FormUrlEncodedContent(form));
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.StatusCode == HttpStatusCode.BadRequest || resp.StatusCode == HttpStatusCode.Unauthorized)
                Reject(resp.StatusCode, ReadError(body) ?? $"HTTP {(int)resp.StatusCode}");
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"token refresh failed: HTTP {(int)resp.StatusCode}", null, resp.StatusCode);

            var node = JsonNode.Parse(body);
            var access = node?["access_token"]?.GetValue<string>();
            if (string.IsNullOrEmpty(access))
                Reject(resp.StatusCode, "no access_token in the refresh answer");
            var refresh = node?["refresh_token"]?.GetValue<string>();
            Token = new AuthToken
            {
                AccessToken = access!,
                RefreshToken = string.IsNullOrEmpty(refresh) ? Token.RefreshToken : refresh,
                TokenType = node?["token_type"]?.GetValue<string>() ?? "Bearer",
                ExpiresAt = DateTime.UtcNow.AddSeconds(node?["expires_in"]?.GetValue<int>() ?? 3600),
            };
            LoginRequired = false;
            // The server may rotate the refresh token, so the cache follows every refresh.
            SaveCachedToken(Token);
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>The role claims of the access token ("role" or "roles", one value or a list).</summary>
    public async Task<IReadOnlyList<string>> GetRolesAsync()
    {
        var roles = new List<string>();
        var claims = ReadClaims(await GetAccessTokenAsync());
        foreach (var name in new[] { "role", "roles" })
        {
            switch (claims?[name])
            {
                case JsonArray arr:
                    foreach (var r in arr)
                        if (r is JsonValue v && v.TryGetValue<string>(out var s)) roles.Add(s);
                    break;
                case JsonValue one when one.TryGetValue<string>(out var s):
                    roles.Add(s);
                    break;
            }
        }
        return roles;
    }

    private void Reject(HttpStatusCode status, string reason)
    {
        LoginRequired = true;
        LogService.Warn("[Auth] token refresh rejected: " + reason);
        RefreshRejected?.Invoke();
        throw new TokenRefreshRejectedException(status, reason);
    }

    private static HttpMessageHandler CreateHandler(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsLoopback
            ? ProxyConfig.CreateLoopbackHandler()
            : ProxyConfig.CreateCloudHandler();

    private static string? ReadError(string body)
    {
        try { return JsonNode.Parse(body)?["error"]?.GetValue<string>(); }
        catch { return null; }
    }

    /// <summary>The payload of a JWT, or null when the token is not one.</summary>
    private static JsonObject? ReadClaims(string jwt)
    {
        var parts = (jwt ?? "").Split('.');
        if (parts.Length < 2) return null;
        try
        {
            var b64 = parts[1].Replace('-', '+').Replace('_', '/');
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            return JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64))) as JsonObject;
        }
        catch
        {
            return null;
        }
    }

    // ── Cached token between runs ──

    private static string CachePath => Path.Combine(ClerkServices.AppPaths.ConfigDir, "token.dat");

    /// <summary>The saved token, or null when there is none or it cannot be read.</summary>
    public static AuthToken? LoadCachedToken()
    {
        try
        {
            if (!File.Exists(CachePath)) return null;
            var bytes = File.ReadAllBytes(CachePath);
            var protector = ClerkServices.SecretProtector;
            if (protector != null) bytes = protector.Unprotect(bytes);
            return JsonSerializer.Deserialize<AuthToken>(bytes);
        }
        catch (Exception ex)
        {
            LogService.Warn("[Auth] cached token unreadable: " + ex.Message);
            return null;
        }
    }

    public static void SaveCachedToken(AuthToken? token)
    {
        if (token == null) return;
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(token);
            var protector = ClerkServices.SecretProtector;
            if (protector != null) bytes = protector.Protect(bytes);
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            File.WriteAllBytes(CachePath, bytes);
        }
        catch (Exception ex)
        {
            LogService.Warn("[Auth] saving the token failed: " + ex.Message);
        }
    }

    public static void ClearCachedToken()
    {
        try { if (File.Exists(CachePath)) File.Delete(CachePath); }
        catch (Exception ex) { LogService.Warn("[Auth] clearing the token failed: " + ex.Message); }
    }

    /// <summary>
    /// Holds nothing that must be released: clients handed out earlier (the MCP proxy's worker API
    /// among them) may still refresh through a replaced instance.
    /// </summary>
    public void Dispose()
    {
    }
}
