/*
 * The local agent server as the client runs it: ServerManager starts a server executable (a bash
 * script the test writes, since the real server is a separate download) and waits for its health
 * check, which a loopback listener answers in the server's place; sessions and prompts go to that
 * listener. Also the start failure that the view model retries on, and the running-session query.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Xunit;

namespace ClerkClient.Tests;

public class ServerManagerTests
{
    internal static string WriteScript(string dir, string name, string body)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, "#!/bin/bash\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    [Fact]
    public async Task StartsServerWaitsForHealthThenCreatesSessionAndSendsPrompt()
    {
        var paths = TestPaths.Use();
        var work = Path.Combine(paths.RootDir, "work");
        Directory.CreateDirectory(work);
        var argsFile = Path.Combine(paths.RootDir, "args.txt");
        string? auth = null, promptBody = null, promptQuery = null;
        using var agent = new LoopbackServer(async ctx =>
        {
            var path = ctx.Request.Url!.AbsolutePath;
            if (path == "/global/health")
            {
                // Healthy only once the started executable has run.
                if (File.Exists(argsFile)) await LoopbackServer.WriteAsync(ctx, "{\"healthy\":true}");
                else ctx.Response.StatusCode = 503;
            }
            else if (path == "/session" && ctx.Request.HttpMethod == "POST")
            {
                auth = ctx.Request.Headers["Authorization"];
                await LoopbackServer.WriteAsync(ctx, "{\"id\":\"ses_1\",\"directory\":\"" + ctx.Request.QueryString["directory"] + "\"}");
            }
            else if (path == "/session/ses_1/prompt_async")
            {
                promptQuery = ctx.Request.QueryString["directory"];
                promptBody = await LoopbackServer.ReadBodyAsync(ctx);
                ctx.Response.StatusCode = 204;
            }
            else ctx.Response.StatusCode = 404;
        });
        var port = new Uri(agent.BaseUrl).Port;
        Directory.CreateDirectory(paths.DataDir);
        File.WriteAllText(Path.Combine(paths.DataDir, "server-port.txt"), port.ToString());
        var exe = WriteScript(Path.Combine(paths.RootDir, "server", "1.0.0"), "clerkbit-server",
            $"echo \"$@|$OPENCODE_SERVER_PASSWORD|$PATH\" > '{argsFile}'\nexec sleep 30");

        using var server = new ServerManager(exe, "127.0.0.1", "pw-1", work) { ExtraPathDirs = new List<string> { "/opt/rt" } };
        var progress = new List<string>();
        server.StartupProgress = progress.Add;
        Assert.False(await server.IsHealthyAsync());

        await server.StartAsync();

        Assert.True(server.IsRunning);
        var args = File.ReadAllText(argsFile).Trim().Split('|');
        Assert.Equal($"serve --port {port} --hostname 127.0.0.1", args[0]);
        Assert.Equal("pw-1", args[1]);
        Assert.StartsWith("/opt/rt:", args[2]);
        Assert.Contains("本地服务已就绪", progress);

        var sid = await server.CreateSessionAsync(work);
        await server.SendPromptAsync(sid, new object[] { new { type = "text", text = "hello" } }, "build", "prov", "model-x");

        Assert.Equal("ses_1", sid);
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("opencode:pw-1")), auth);
        Assert.Equal(work, promptQuery);
        var body = JsonNode.Parse(promptBody!)!;
        Assert.Equal("hello", body["parts"]![0]!["text"]!.GetValue<string>());
        Assert.Equal("build", body["agent"]!.GetValue<string>());
        Assert.Equal("model-x", body["model"]!["modelID"]!.GetValue<string>());

        await server.StopAsync();
        Assert.False(server.IsRunning);
    }

    [Fact]
    public async Task ServerThatReportsItsPortTakenFailsAsPortInUseAndForgetsThePort()
    {
        var paths = TestPaths.Use();
        Directory.CreateDirectory(paths.DataDir);
        var portFile = Path.Combine(paths.DataDir, "server-port.txt");
        File.WriteAllText(portFile, LoopbackServer.FreePort().ToString());
        var exe = WriteScript(Path.Combine(paths.RootDir, "server"), "clerkbit-server",
            "echo 'error: listen EADDRINUSE: address already in use' >&2\nexit 1");
        using var server = new ServerManager(exe, "127.0.0.1", "pw", paths.RootDir);

        var ex = await Assert.ThrowsAsync<ServerStartException>(server.StartAsync);

        Assert.Equal(ServerStartFailureKind.PortInUse, ex.Kind);
        Assert.Equal(server.Port, ex.Port);
        Assert.Contains("EADDRINUSE", ex.Diagnostics);
        Assert.False(File.Exists(portFile));

        using var missing = new ServerManager(Path.Combine(paths.RootDir, "nope"), "127.0.0.1", "pw", paths.RootDir);
        Assert.Equal(ServerStartFailureKind.ExeMissing, (await Assert.ThrowsAsync<ServerStartException>(missing.StartAsync)).Kind);
    }

    [Fact]
    public async Task RunningSessionsAreTheNonIdleOnesAndUnknownWhenTheQueryFails()
    {
        TestPaths.Use();
        var fail = false;
        using var agent = new LoopbackServer(async ctx =>
        {
            if (fail) { ctx.Response.StatusCode = 500; return; }
            await LoopbackServer.WriteAsync(ctx, "{\"a\":{\"type\":\"busy\"},\"b\":{\"type\":\"idle\"},\"c\":{\"type\":\"retry\"}}");
        });
        Directory.CreateDirectory(ClerkServicesPaths.DataDir);
        File.WriteAllText(Path.Combine(ClerkServicesPaths.DataDir, "server-port.txt"), new Uri(agent.BaseUrl).Port.ToString());
        using var server = new ServerManager("", "127.0.0.1", "pw", "/w");

        var running = await server.GetRunningSessionIdsAsync("/w");
        Assert.Equal(new[] { "a", "c" }, running!.OrderBy(x => x));
        Assert.Equal(false, await server.IsSessionBusyAsync("b", "/w"));
        Assert.Contains("GET /session/status?directory=%2Fw", agent.Requests);

        fail = true;
        Assert.Null(await server.GetRunningSessionIdsAsync(null));
        Assert.Null(await server.IsSessionBusyAsync("a", null));
    }

    [Fact]
    public async Task FirstStartFetchesTheServerReleaseFromTheTestModeSiteAndRejectsABadHash()
    {
        TestPaths.Use();
        Cynevan.Clerk.Standard.ClerkClient.ClerkServices.RuntimePlatform = new RuntimeTests.TestPlatform();
        var bytes = Encoding.UTF8.GetBytes("#!/bin/bash\necho server");
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
        using var site = new LoopbackServer(async ctx =>
        {
            if (ctx.Request.Url!.AbsolutePath == "/files/server") { ctx.Response.OutputStream.Write(bytes); return; }
            var version = ctx.Request.QueryString["platform"] == "linux-x64" ? "2.0.0" : "";
            await LoopbackServer.WriteAsync(ctx, $"{{\"version\":\"{version}\",\"url\":\"/files/server\",\"sha256\":\"{hash}\"}}");
        });
        Environment.SetEnvironmentVariable("CLERK_TEST_MODE", "1");
        Environment.SetEnvironmentVariable("CLERK_SITE_URL", site.BaseUrl + "/");
        try
        {
            var latest = await ServerProvisioner.GetLatestAsync("linux-x64");
            Assert.Equal("2.0.0", latest?.Version);
            var exe = await ServerProvisioner.EnsureAsync(latest!, null);
            Assert.Equal(bytes, File.ReadAllBytes(exe));
            Assert.True(ServerProvisioner.IsServerPresent("2.0.0"));

            latest!.Version = "2.0.1";
            latest.Sha256 = new string('0', 64);
            await Assert.ThrowsAsync<InvalidOperationException>(() => ServerProvisioner.EnsureAsync(latest, null));
            Assert.False(ServerProvisioner.IsServerPresent("2.0.1"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("CLERK_TEST_MODE", null);
            Environment.SetEnvironmentVariable("CLERK_SITE_URL", null);
            Cynevan.Clerk.Standard.ClerkClient.ClerkServices.RuntimePlatform = null;
        }
    }

    private static Cynevan.Clerk.Standard.ClerkClient.Abstractions.IAppPaths ClerkServicesPaths =>
        Cynevan.Clerk.Standard.ClerkClient.ClerkServices.AppPaths;
}
