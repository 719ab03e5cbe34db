/*
 * How a browser sign-in ended: Success with the authorization Code, Cancelled by the user or the
 * app, or failed with a Message for the user (timeout, a refused sign-in, a state mismatch).
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public sealed class BrowserLoginResult
{
    public bool Success { get; init; }
    public bool Cancelled { get; init; }
    public string Code { get; init; } = "";
    public string Message { get; init; } = "";
}
