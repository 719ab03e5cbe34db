/*
 * The secret tools as the agent's MCP calls reach them (SecretToolHost.Handle): a credential is
 * asked for, saved and used through a handle without the secret reaching the task; grants,
 * handle limits, adapter rules, bad-credential marking, the audit log, unattended scripts and the
 * redaction of saved secrets from uploaded text. The test hands in its own protector and prompt.
 */
using System.Net;
using System.Text.Json.Nodes;
using Cynevan.Clerk.Standard.ClerkClient;
using Cynevan.Clerk.Standard.ClerkClient.Abstractions;
using Cynevan.Clerk.Standard.Secrets;
using Xunit;

namespace ClerkClient.Tests;

public sealed class SecretsTests : IDisposable
{
    private const string Secret = "Tr0ub4dor&3 x";

    /// <summary>Stands in for DPAPI: reversible, and the stored text never holds the plaintext.</summary>
    private sealed class TestProtector : ISecretProtector
    {
        public byte[] Protect(byte[] plain) => plain.Select(b => (byte)(b ^ 0x5A)).Reverse().ToArray();
        public byte[] Unprotect(byte[] cipher) => cipher.Reverse().Select(b => (byte)(b ^ 0x5A)).ToArray();
    }

    private readonly TestPaths _paths;
    private readonly List<SecretRequestInput> _prompts = new();
    private string _lastBody = "";
    private int _status = 200;
    private bool _remember = true;
    private readonly LoopbackServer _server;
    private readonly string _target;

    public SecretsTests()
    {
        _paths = TestPaths.Use();
        ClerkServices.SecretProtector = new TestProtector();
        SecretToolHost.ResetForTests();
        SecretToolHost.Initialize(_paths.DataDir, input =>
        {
            _prompts.Add(input);
            return new SecretPromptResult { Secret = Secret, Username = "alice", Remember = _remember };
        });
        // The login endpoint answers with what it was sent, as a careless server might.
        _server = new LoopbackServer(async ctx =>
        {
            _lastBody = await LoopbackServer.ReadBodyAsync(ctx);
            await LoopbackServer.WriteAsync(ctx, "received " + _lastBody, _status, "text/plain");
        });
        _target = new Uri(_server.BaseUrl).Authority;
    }

    public void Dispose()
    {
        _server.Dispose();
        SecretToolHost.ResetForTests();
        ClerkServices.SecretProtector = null;
    }

    private string SecretsRoot => Path.Combine(_paths.DataDir, "secrets");

    private static JsonObject Call(string tool, JsonObject args) => (JsonObject)JsonNode.Parse(SecretToolHost.Handle(tool, args))!;

    private JsonObject Request(string adapters = "http", int uses = 5, string taskId = "") => Call("secret_request", new JsonObject
    {
        ["label"] = "erp", ["purpose"] = "log in", ["target"] = _target,
        ["allowedAdapters"] = adapters, ["uses"] = uses, ["taskId"] = taskId,
    });

    private JsonObject Exec(string handle, string adapter = "http") => Call("secret_exec", new JsonObject
    {
        ["handle"] = handle, ["adapter"] = adapter, ["target"] = _target,
        ["params"] = new JsonObject { ["url"] = _server.BaseUrl + "/login", ["userSelector"] = "#user", ["passwordSelector"] = "input[name=pass]" },
    });

    [Fact]
    public void RequestSavesCredentialAndExecSendsItWithOutputRedacted()
    {
        var request = Request();
        Assert.True(request["ok"]!.GetValue<bool>(), request.ToJsonString());
        Assert.Single(_prompts);
        Assert.Equal("alice", request["username"]!.GetValue<string>());
        var vaultText = File.ReadAllText(Path.Combine(SecretsRoot, "vault.json"));
        Assert.Contains("\"erp\"", vaultText);
        Assert.DoesNotContain("Tr0ub4dor", vaultText);

        var exec = Exec(request["handle"]!.GetValue<string>());

        Assert.True(exec["ok"]!.GetValue<bool>(), exec.ToJsonString());
        var sent = JsonNode.Parse(_lastBody)!;
        Assert.Equal("alice", sent["user"]!.GetValue<string>());
        Assert.Equal(Secret, sent["pass"]!.GetValue<string>());
        var stdout = exec["stdout"]!.GetValue<string>();
        Assert.Contains("[secret:erp]", stdout);
        Assert.DoesNotContain("Tr0ub4dor", stdout);
    }

    [Fact]
    public void SecretEnteredWithoutRememberingIsUsedButNotSaved()
    {
        _remember = false;
        var request = Request();

        var exec = Exec(request["handle"]!.GetValue<string>());

        Assert.True(exec["ok"]!.GetValue<bool>(), exec.ToJsonString());
        Assert.Equal(Secret, JsonNode.Parse(_lastBody)!["pass"]!.GetValue<string>());
        Assert.Null(new SecretVault(Path.Combine(SecretsRoot, "vault.json")).Find("erp"));
    }

    [Fact]
    public void VaultThatCannotBeReadIsNotOverwrittenByANewCredential()
    {
        var vault = Path.Combine(SecretsRoot, "vault.json");
        const string halfWritten = "{\"items\":[{\"label\":\"mail\",\"secretCipher\":\"";
        File.WriteAllText(vault, halfWritten);

        Assert.False(Request()["ok"]!.GetValue<bool>());
        Assert.Equal(halfWritten, File.ReadAllText(vault));
    }

    [Fact]
    public void GrantLetsTaskReuseLabelWithoutPromptUntilRevoked()
    {
        Assert.True(Request()["ok"]!.GetValue<bool>());
        Assert.Equal("INPUT_REQUIRED", Request(taskId: "task-7")["code"]!.GetValue<string>());

        var grant = SecretToolHost.Grants.Issue("erp", new List<string> { _target }, new List<string>(), "task-7", TimeSpan.FromHours(1), 10, "test");
        var granted = Request(taskId: "task-7");
        Assert.True(granted["ok"]!.GetValue<bool>(), granted.ToJsonString());
        Assert.Single(_prompts);
        Assert.True(Exec(granted["handle"]!.GetValue<string>())["ok"]!.GetValue<bool>());
        Assert.Equal("INPUT_REQUIRED", Request(taskId: "task-8")["code"]!.GetValue<string>());

        SecretToolHost.Grants.Revoke(grant.Id);
        Assert.Equal("INPUT_REQUIRED", Request(taskId: "task-7")["code"]!.GetValue<string>());
        Assert.Single(_prompts);
    }

    [Fact]
    public void UsedUpOrExpiredHandleIsRefused()
    {
        var handle = Request(uses: 1)["handle"]!.GetValue<string>();
        Assert.True(Exec(handle)["ok"]!.GetValue<bool>());
        Assert.Equal("HANDLE_EXPIRED", Exec(handle)["code"]!.GetValue<string>());

        var expired = new SecretHandleStore(SecretsRoot).Issue("erp", new List<string> { _target }, TimeSpan.FromSeconds(-1), 3);
        Assert.Equal("HANDLE_EXPIRED", Exec(expired.Handle)["code"]!.GetValue<string>());
    }

    [Fact]
    public void AdapterOutsideAllowedListOrUnknownIsRefusedAndAudited()
    {
        var handle = Request(adapters: "http,sqlserver")["handle"]!.GetValue<string>();

        Assert.Equal("ADAPTER_NOT_ALLOWED", Exec(handle, "ftp")["code"]!.GetValue<string>());
        Assert.Equal("ADAPTER_NOT_FOUND", Exec(handle, "sqlserver")["code"]!.GetValue<string>());
        Assert.True(Exec(handle)["ok"]!.GetValue<bool>());

        var audit = File.ReadAllLines(Path.Combine(SecretsRoot, "audit.log")).Select(l => JsonNode.Parse(l)!).ToList();
        Assert.Equal(new[] { "request:allow", "deny:deny", "deny:deny", "exec:allow" },
            audit.Select(a => a["event"]!.GetValue<string>() + ":" + a["decision"]!.GetValue<string>()));
        Assert.StartsWith("ADAPTER_NOT_ALLOWED", audit[1]["reason"]!.GetValue<string>());
        Assert.StartsWith("ADAPTER_NOT_FOUND", audit[2]["reason"]!.GetValue<string>());
        Assert.DoesNotContain(audit, a => a.ToJsonString().Contains("Tr0ub4dor"));
    }

    [Fact]
    public void RejectedLoginMarksCredentialForReentry()
    {
        var handle = Request()["handle"]!.GetValue<string>();
        _status = 401;

        var fill = Call("secret_fill", new JsonObject { ["handle"] = handle, ["target"] = _target, ["url"] = _server.BaseUrl + "/login" });

        Assert.Equal("BAD_CREDENTIAL", fill["code"]!.GetValue<string>());
        Assert.True(new SecretVault(Path.Combine(SecretsRoot, "vault.json")).Find("erp")!.NeedsReentry);
        Request();
        Assert.True(_prompts[1].NeedsReentry);
        Assert.Equal("", _prompts[1].PrefillSecret);
    }

    [Fact]
    public void ApprovedUnattendedScriptUsesSecretThroughBridge()
    {
        Assert.True(Request()["ok"]!.GetValue<bool>());
        SecretToolHost.Grants.Issue("erp", new List<string> { _target }, new List<string>(), "task-7", TimeSpan.FromHours(1), 10, "test");
        var script = "const info = await clerk.secret.info();\n"
            + "const r = await clerk.secret.http({ url: '" + _server.BaseUrl + "/login', body: { user: info.username }, secretField: 'pass' });\n"
            + "console.log(r.body);\nreturn { user: info.username, status: r.status };";
        var run = new JsonObject { ["label"] = "erp", ["target"] = _target, ["taskId"] = "task-7", ["script"] = script };

        Assert.Equal("INPUT_REQUIRED", Call("secret_run", run.DeepClone().AsObject())["code"]!.GetValue<string>());
        File.WriteAllText(Path.Combine(SecretsRoot, "approved-scripts.json"), new JsonArray(SecretScriptRunner.Hash(script)).ToJsonString());
        var result = Call("secret_run", run);

        Assert.True(result["ok"]!.GetValue<bool>(), result.ToJsonString());
        Assert.Equal("alice", result["result"]!["user"]!.GetValue<string>());
        Assert.Equal(200, result["result"]!["status"]!.GetValue<int>());
        Assert.Equal(Secret, JsonNode.Parse(_lastBody)!["pass"]!.GetValue<string>());
        Assert.Contains("[secret:erp]", result["stdout"]!.GetValue<string>());
        Assert.DoesNotContain("Tr0ub4dor", result.ToJsonString());
    }

    [Fact]
    public void SavedSecretsAreRedactedFromUploadsAndKeyLikeTextIsFlagged()
    {
        Request();
        var known = SecretRedactionProvider.KnownValues(new SecretVault(Path.Combine(SecretsRoot, "vault.json")));

        var text = SecretRedactor.RedactKnown("pw " + Secret + " url " + Uri.EscapeDataString(Secret), known);

        Assert.Equal("pw [secret:erp] url [secret:erp]", text);
        Assert.True(SecretRedactor.LooksLikeSecret("use sk-abcdefghijklmnopqrstuvwx please", out var reason));
        Assert.Equal("API Key", reason);
        Assert.True(SecretRedactor.LooksLikeSecret("数据库密码：hunter22", out _));
        Assert.False(SecretRedactor.LooksLikeSecret("please summarise the meeting notes", out _));
    }
}
