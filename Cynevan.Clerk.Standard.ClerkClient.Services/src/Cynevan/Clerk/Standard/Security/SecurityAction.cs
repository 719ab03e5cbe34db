/*
 * The three decisions a policy rule can make.
 */
namespace Cynevan.Clerk.Standard.Security;

public static class SecurityAction
{
    public const string Allow = "allow";
    public const string Ask = "ask";
    public const string Deny = "deny";

    /// <summary>Exact, lower-case match only; anything else is treated as deny by the callers.</summary>
    public static bool IsValid(string? action) => action == Allow || action == Ask || action == Deny;
}
