/*
 * The agent server's tool permission keys that a policy can govern, each with the action it gets
 * when no policy is in force. Tools whose permission takes no input pattern are written as one
 * flat action in the agent config.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cynevan.Clerk.Standard.Security;

public static class SecurityActionCatalog
{
    public sealed record ToolEntry(string Id, string DefaultAction);

    public static IReadOnlyList<ToolEntry> Tools { get; } = new[]
    {
        new ToolEntry("read", SecurityAction.Allow),
        new ToolEntry("edit", SecurityAction.Allow),
        new ToolEntry("glob", SecurityAction.Allow),
        new ToolEntry("grep", SecurityAction.Allow),
        new ToolEntry("list", SecurityAction.Allow),
        new ToolEntry("bash", SecurityAction.Allow),
        new ToolEntry("task", SecurityAction.Allow),
        new ToolEntry("skill", SecurityAction.Allow),
        new ToolEntry("lsp", SecurityAction.Allow),
        new ToolEntry("todoread", SecurityAction.Allow),
        new ToolEntry("todowrite", SecurityAction.Allow),
        new ToolEntry("webfetch", SecurityAction.Allow),
        new ToolEntry("websearch", SecurityAction.Allow),
        new ToolEntry("codesearch", SecurityAction.Allow),
        new ToolEntry("external_directory", SecurityAction.Ask),
        new ToolEntry("doom_loop", SecurityAction.Ask),
    };

    private static readonly HashSet<string> FlatOnly =
        new(StringComparer.OrdinalIgnoreCase) { "todoread", "todowrite", "doom_loop" };

    public static bool IsFlatOnly(string toolId) => FlatOnly.Contains(toolId ?? "");
}
