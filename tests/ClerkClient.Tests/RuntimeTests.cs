/*
 * Where RuntimeProvisioner finds Node: an environment override, a system install at or above the
 * floor, or a private copy laid down from the release manifest after its SHA-256 checks out. The
 * "node" executables are bash scripts the test writes; a loopback listener serves the zip, and a
 * test platform (Linux names, fixed probe list) stands in for the Windows one.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Cynevan.Clerk.Standard.ClerkClient;
using Cynevan.Clerk.Standard.ClerkClient.Abstractions;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Xunit;

namespace ClerkClient.Tests;

public class RuntimeTests
{
    internal sealed class TestPlatform : IRuntimePlatform
    {
        public List<string> Nodes { get; } = new();
        public bool IsWindows => false;
        public string Rid => "linux-x64";
        public string ServerExeName => "clerkbit-server";
        public string NodeExeName => "node";
        public string PythonExeName => "python";
        public IEnumerable<string> NodeProbes() => Nodes;
        public IEnumerable<(string Exe, string[] PrefixArgs)> PythonProbes() => Array.Empty<(string, string[])>();
        public void WriteRuntimeShim(string shim, string target, string? prefixArgs) => File.WriteAllText(shim, target + " " + prefixArgs);
    }

    private static string FakeNode(string dir, string version) =>
        ServerManagerTests.WriteScript(dir, "node", $"echo v{version}");

    /// <summary>Fresh paths, the test platform, a manifest file, and no leftovers from other tests.</summary>
    private static (TestPaths, TestPlatform) Setup(string manifestJson)
    {
        var paths = TestPaths.Use();
        var platform = new TestPlatform();
        ClerkServices.RuntimePlatform = platform;
        var manifest = Path.Combine(paths.RootDir, "manifest.json");
        File.WriteAllText(manifest, manifestJson);
        Environment.SetEnvironmentVariable("CLERK_RUNTIME_MANIFEST_PATH", manifest);
        Environment.SetEnvironmentVariable("CLERK_NODE_PATH", null);
        Environment.SetEnvironmentVariable("CLERK_RUNTIME_FORCE_MISSING", null);
        RuntimeProvisioner.ResetManifestCache();
        return (paths, platform);
    }

    private static void Cleanup()
    {
        foreach (var v in new[] { "CLERK_RUNTIME_MANIFEST_PATH", "CLERK_NODE_PATH", "CLERK_RUNTIME_FORCE_MISSING" })
            Environment.SetEnvironmentVariable(v, null);
        RuntimeProvisioner.ResetManifestCache();
        ClerkServices.RuntimePlatform = null;
    }

    [Fact]
    public async Task ResolvesFromEnvironmentOverrideThenFromSystemInstallAtOrAboveTheFloor()
    {
        try
        {
            var (paths, platform) = Setup("{}");
            var envNode = FakeNode(Path.Combine(paths.RootDir, "env"), "18.0.0");
            Environment.SetEnvironmentVariable("CLERK_NODE_PATH", envNode);

            var env = await RuntimeProvisioner.ResolveAsync(RuntimeKind.Node, allowDownload: false);
            Assert.Equal(RuntimeSource.Env, env.Source);
            Assert.Equal("18.0.0", env.Version);
            Assert.Equal(envNode, env.PrimaryExe);
            Assert.Contains(Path.GetDirectoryName(envNode), env.PathDirs);

            Environment.SetEnvironmentVariable("CLERK_NODE_PATH", null);
            platform.Nodes.Add(FakeNode(Path.Combine(paths.RootDir, "old"), "18.19.0"));
            platform.Nodes.Add(FakeNode(Path.Combine(paths.RootDir, "sys"), "22.3.0"));

            var sys = await RuntimeProvisioner.ResolveAsync(RuntimeKind.NodeJs, log: _ => { });
            Assert.Equal(RuntimeSource.System, sys.Source);
            Assert.Equal("22.3.0", sys.Version);
            Assert.True(sys.IsAvailable);

            platform.Nodes.RemoveAt(1);
            var none = await RuntimeProvisioner.ResolveAsync(RuntimeKind.Node, allowDownload: false);
            Assert.Equal(RuntimeSource.Unavailable, none.Source);
            Assert.False(none.IsAvailable);
        }
        finally { Cleanup(); }
    }

    [Fact]
    public async Task ProvisionedZipIsCheckedBySha256BeforeItIsLaidDown()
    {
        try
        {
            var (paths, _) = Setup("{}");
            var pkg = Path.Combine(paths.RootDir, "pkg", "node-v22");
            FakeNode(pkg, "22.0.0");
            var zipPath = Path.Combine(paths.RootDir, "node.zip");
            ZipFile.CreateFromDirectory(Path.Combine(paths.RootDir, "pkg"), zipPath);
            var zip = File.ReadAllBytes(zipPath);
            var sha = Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant();
            using var site = new LoopbackServer(async ctx =>
            {
                ctx.Response.ContentType = "application/zip";
                await ctx.Response.OutputStream.WriteAsync(zip);
            });
            Environment.SetEnvironmentVariable("CLERK_RUNTIME_FORCE_MISSING", "node");
            var manifest = Environment.GetEnvironmentVariable("CLERK_RUNTIME_MANIFEST_PATH")!;
            var versionDir = Path.Combine(RuntimeProvisioner.Root, "node", "22.0.0");

            File.WriteAllText(manifest, $"{{\"node\":{{\"version\":\"22.0.0\",\"url\":\"{site.BaseUrl}/node.zip\",\"sha256\":\"{new string('0', 64)}\",\"size\":{zip.Length}}}}}");
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                RuntimeProvisioner.ResolveAsync(RuntimeKind.Node, download: true, downloadNow: true));
            Assert.False(Directory.Exists(versionDir));

            File.WriteAllText(manifest, $"{{\"node\":{{\"version\":\"22.0.0\",\"url\":\"{site.BaseUrl}/node.zip\",\"sha256\":\"{sha}\",\"size\":{zip.Length}}}}}");
            RuntimeProvisioner.ResetManifestCache();
            var res = await RuntimeProvisioner.ResolveAsync(RuntimeKind.Node, download: true, downloadNow: true);

            Assert.Equal(RuntimeSource.Provisioned, res.Source);
            Assert.Equal(Path.Combine(versionDir, "node"), res.PrimaryExe);
            Assert.True(File.Exists(Path.Combine(versionDir, "install.json")));
            Assert.False(File.Exists(versionDir + ".zip.download"));
        }
        finally { Cleanup(); }
    }
}
