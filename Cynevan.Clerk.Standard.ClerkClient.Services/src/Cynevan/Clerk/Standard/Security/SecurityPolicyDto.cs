/*
 * The enterprise security policy as the account server sends it (JSON, camelCase), and its rules.
 * A rule is an id or pattern with one of the actions allow, ask or deny; Posture is the action
 * when no rule matches. Lists start empty so a policy that leaves one out still reads as empty.
 */
using System.Collections.Generic;

namespace Cynevan.Clerk.Standard.Security;

public sealed class SecurityPolicyDto
{
    public string Posture { get; set; } = "deny";
    public List<SecurityRuleDto> Tools { get; set; } = new();
    public List<SecurityRuleDto> Commands { get; set; } = new();
    public List<SecurityRuleDto> CustomCommands { get; set; } = new();
    public List<SecurityRuleDto> McpTools { get; set; } = new();
    public List<SecurityRuleDto> Capabilities { get; set; } = new();
    public List<string> AllowedDirectories { get; set; } = new();
    public List<string> DeniedPatterns { get; set; } = new();
    public List<string> AllowedProviders { get; set; } = new();
}

public sealed class SecurityRuleDto
{
    public string Id { get; set; } = "";
    public string Action { get; set; } = "";
}

/// <summary>A rule ready for matching: a wildcard pattern and its action.</summary>
public sealed class SecurityRule
{
    public string Pattern { get; set; } = "";
    public string Action { get; set; } = "";
}
