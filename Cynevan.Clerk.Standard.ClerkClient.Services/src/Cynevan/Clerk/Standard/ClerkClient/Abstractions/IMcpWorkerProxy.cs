/*
 * The local MCP proxy as the task worker sees it: before dispatching a task the worker probes
 * whether the cloud accepts the proxy's current worker credential. McpProxyService implements it.
 */
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Abstractions;

public interface IMcpWorkerProxy
{
    /// <summary>True when a call through the proxy to the cloud MCP endpoint is accepted.</summary>
    Task<bool> ProbeAsync();
}
