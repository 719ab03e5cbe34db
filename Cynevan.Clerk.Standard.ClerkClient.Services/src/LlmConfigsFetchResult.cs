/*
 * Holds the server's LLM configuration items and the block reasons it sent, both starting as empty
 * lists.
 */
using System.Collections.Generic;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>
/// 服务端下发的 LLM 配置拉取结果：配置项列表与服务端给出的拦截原因。
/// </summary>
public class LlmConfigsFetchResult
{
    public List<LlmConfigItem> Items { get; } = new();
    public List<string> BlockedReasons { get; } = new();
}
