/*
 * Sign-in: the token service refreshes an expired token before a cloud call, a refused refresh
 * asks for a new sign-in, and the browser login's loopback callback hands back the code. The
 * account server is a loopback listener inside each test.
 */
using System.Net;
using System.Net.Sockets;
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Xunit;

namespace ClerkClient.Tests;

public class SignInTests
{
    private static AuthToken Expired(string refresh) => new()
    {
        AccessToken = "old-access",
        RefreshToken = refresh,
        ExpiresAt = DateTime.UtcNow.AddMinutes(-5),
    };

    [Fact]
    public async Task ExpiredTokenIsRefreshedBeforeTheCallAndTheCallCarriesTheNewToken()
    {
        TestPaths.Use();
        string? refreshForm = null, profileAuth = null;
        using var server = new LoopbackServer(async ctx =>
        {
            if (ctx.Request.Url!.AbsolutePath == "/connect/token")
            {
                refreshForm = await LoopbackServer.ReadBodyAsync(ctx);
                await LoopbackServer.WriteAsync(ctx, "{\"access_token\":\"new-access\",\"refresh_token\":\"r2\",\"expires_in\":3600}");
            }
            else
            {
                profileAuth = ctx.Request.Headers["Authorization"];
                await LoopbackServer.WriteAsync(ctx, "{\"userName\":\"alice\",\"surname\":\"王\",\"name\":\"小明\"}");
            }
        });
        using var tokens = new TokenService(Expired("r1"), server.BaseUrl);

        var profile = await new ManagementApiService(tokens, server.BaseUrl).GetProfileAsync();

        Assert.Equal(new[] { "POST /connect/token", "GET /api/account/my-profile" }, server.Requests);
        Assert.Contains("grant_type=refresh_token", refreshForm);
        Assert.Contains("refresh_token=r1", refreshForm);
        Assert.Equal("Bearer new-access", profileAuth);
        Assert.Equal("alice", profile!.Username);
        Assert.Equal("王小明", profile.DisplayName);
        Assert.Equal("r2", tokens.Token.RefreshToken);
        Assert.False(tokens.Token.IsExpired);
        Assert.Equal("r2", TokenService.LoadCachedToken()!.RefreshToken);
    }

    [Fact]
    public async Task RefusedRefreshRaisesRefreshRejectedAndRequiresLogin()
    {
        TestPaths.Use();
        using var server = new LoopbackServer(ctx =>
            LoopbackServer.WriteAsync(ctx, "{\"error\":\"invalid_grant\"}", 400));
        using var tokens = new TokenService(Expired("revoked"), server.BaseUrl);
        var raised = 0;
        tokens.RefreshRejected += () => raised++;

        var ex = await Assert.ThrowsAsync<TokenRefreshRejectedException>(() => tokens.CreateClientAsync());

        Assert.Equal(HttpStatusCode.BadRequest, ex.StatusCode);
        Assert.Equal(1, raised);
        Assert.True(TokenService.LoginRequired);
    }

    [Fact]
    public async Task BrowserCallbackCompletesWithTheCodeEvenAfterAnIdleConnection()
    {
        var port = LoopbackServer.FreePort();
        using var login = new BrowserLoginService("127.0.0.1", port);
        login.Start();
        var wait = login.WaitForCallbackAsync(TimeSpan.FromSeconds(20), "st-1", CancellationToken.None);

        // A browser preconnect: a connection that never sends a request.
        using var idle = new TcpClient();
        await idle.ConnectAsync(IPAddress.Loopback, port);
        using var http = new HttpClient();
        var page = await http.GetAsync($"http://127.0.0.1:{port}/callback?code=abc%3D1&state=st-1");

        var result = await wait;
        Assert.True(result.Success);
        Assert.Equal("abc=1", result.Code);
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
    }

    [Fact]
    public async Task BrowserCallbackWithAnotherStateIsRefusedAndCancelEndsTheWait()
    {
        var port = LoopbackServer.FreePort();
        using (var login = new BrowserLoginService("127.0.0.1", port))
        {
            login.Start();
            var wait = login.WaitForCallbackAsync(TimeSpan.FromSeconds(20), "expected", CancellationToken.None);
            using var http = new HttpClient();
            await http.GetAsync($"http://127.0.0.1:{port}/callback?code=abc&state=forged");
            var result = await wait;
            Assert.False(result.Success);
            Assert.False(result.Cancelled);
            Assert.Equal("", result.Code);
        }

        using var second = new BrowserLoginService("127.0.0.1", LoopbackServer.FreePort());
        second.Start();
        var pending = second.WaitForCallbackAsync(TimeSpan.FromSeconds(20), "s", CancellationToken.None);
        second.Cancel();
        Assert.True((await pending).Cancelled);
    }
}
