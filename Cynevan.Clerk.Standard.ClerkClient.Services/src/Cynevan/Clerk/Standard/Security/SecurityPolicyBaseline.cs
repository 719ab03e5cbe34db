/*
 * Tells the "allow everything" baseline from a policy that restricts anything: a policy is
 * non-restrictive when its posture is allow, every rule allows, no path is denied and the model
 * providers are not limited.
 */
using System.Collections.Generic;
using System.Linq;

namespace Cynevan.Clerk.Standard.Security;

public static class SecurityPolicyBaseline
{
    public static bool IsNonRestrictive(SecurityPolicyDto p)
    {
        if (p.Posture != SecurityAction.Allow) return false;
        var rules = new[] { p.Tools, p.Commands, p.CustomCommands, p.McpTools, p.Capabilities }
            .SelectMany(list => list ?? new List<SecurityRuleDto>())
            .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Id));
        if (rules.Any(r => r.Action != SecurityAction.Allow)) return false;
        return !(p.DeniedPatterns ?? new List<string>()).Any(x => !string.IsNullOrWhiteSpace(x))
            && !(p.AllowedProviders ?? new List<string>()).Any(x => !string.IsNullOrWhiteSpace(x));
    }
}
