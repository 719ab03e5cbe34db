using System;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>
/// Provider definition: one API endpoint can host multiple models (Kimi/claude_code, GLM/glm-5).
/// </summary>
public class ProviderDef(string name, string apiUrl, (string Name, string Id, bool First)[] models)
{
    /// <summary>Provider display name (e.g. "Kimi", "GLM", "Claude").</summary>
    public string Name { get; } = name;

    /// <summary>API URL for this provider (shared by all models).</summary>
    public string ApiUrl { get; } = apiUrl;

    /// <summary>Available models under this provider: (Name, Id, First).</summary>
    public (string Name, string Id, bool First)[] Models { get; } = models;
}

/// <summary>
/// A model under a provider.
/// </summary>
public class ProviderModelDef(string name, string id)
{
    /// <summary>Display name (e.g. "claude_code", "glm-5").</summary>
    public string Name { get; } = name;

    /// <summary>Model ID for the API.</summary>
    public string Id { get; } = id;
}

/// <summary>
/// A single ACP permission rule.
/// Example: type="bash", directory="*".
/// </summary>
public class PermissionRule
{
    /// <summary>Unique ID for this rule.</summary>
    public string Id { get; set; } = "";
    /// <summary>ACP tool type: "bash", "edit", "read", "write", "grep", "glob", "webFetch", "webSearch", "ask", "task", "external_directory", etc.</summary>
    public string Type { get; set; } = "*";
    /// <summary>Directory scope: "*" for any, or specific directory path.</summary>
    public string Directory { get; set; } = "";
    /// <summary>UTC timestamp of when the rule was created.</summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
