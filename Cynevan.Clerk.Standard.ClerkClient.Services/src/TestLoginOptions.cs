/*
 * Process-wide test login settings; Enabled is true only when both the username and the password
 * are non-blank.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public static class TestLoginOptions
{
    public static string? Username { get; set; }

    public static string? Password { get; set; }

    public static bool SelfTestVision { get; set; }

    public static bool Enabled =>
        !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password);
}
