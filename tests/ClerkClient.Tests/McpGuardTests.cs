/*
 * The MCP guard plugin (Plugins/mcp-guard.js): written to the agent server's plugin folder by
 * ConfigService.EnsureMcpGuardPlugin and fed by ConfigService.WriteMcpGuardConfig, it refuses an
 * external MCP server's tools outside the workspaces granted that server. Run under Node.
 */
using Cynevan.Clerk.Standard.ClerkClient.Models;
using Cynevan.Clerk.Standard.ClerkClient.Services;
using Xunit;

namespace ClerkClient.Tests;

public class McpGuardTests
{
    [Fact]
    public void PrefixedToolRunsOnlyInGrantedWorkspace()
    {
        var paths = TestPaths.Use();
        var granted = Path.Combine(paths.RootDir, "work", "granted");
        var other = Path.Combine(paths.RootDir, "work", "other");
        ConfigService.SetMcpServers(new[] { new McpServerEntry { Name = "docs", ToolPrefix = "docs_", Endpoint = "http://127.0.0.1:9/mcp" } });
        ConfigService.SetMcpWorkspaceGrants(granted, new[] { "docs" });
        ConfigService.EnsureMcpGuardPlugin();

        var pluginDir = Path.Combine(paths.ConfigDir, "opencode", "plugins");
        Assert.True(File.Exists(Path.Combine(pluginDir, "mcp-guard.js")));
        // The agent server loads the plugin as an ES module; plain Node needs to be told so.
        File.WriteAllText(Path.Combine(pluginDir, "package.json"), "{\"type\":\"module\"}");
        var script = """
            const { McpGuard } = await import('./mcp-guard.js');
            const run = async (dir, tool) => {
                const hooks = await McpGuard({ directory: dir });
                try { await hooks['tool.execute.before']({ tool, sessionID: 's', callID: 'c' }, { args: {} }); return 'allowed'; }
                catch (e) { return 'refused'; }
            };
            const [g, o] = process.argv.slice(1);
            console.log([await run(g, 'docs_search'), await run(o, 'docs_search'), await run(o, 'bash')].join(','));
            """;
        var (exit, stdout, stderr) = NodeProcess.Run(pluginDir, "--input-type=module", "-e", script, granted + Path.DirectorySeparatorChar, other);

        Assert.True(exit == 0, stderr);
        Assert.Equal("allowed,refused,allowed", stdout.Trim());
    }
}
