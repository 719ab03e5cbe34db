/*
 * One message the concierge recorded on top of an assistant session's own history (an execution
 * result or a failure notice shown in that session's panel), with whether it was uploaded yet.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public sealed class ConciergeOverlayMessage
{
    public string Id { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string Role { get; set; } = "assistant";
    public string Text { get; set; } = "";
    /// <summary>What produced the message, e.g. "exec" for an execution session's result.</summary>
    public string Kind { get; set; } = "";
    /// <summary>Unix milliseconds.</summary>
    public long Ts { get; set; }
    /// <summary>Set once the history upload has carried the message.</summary>
    public bool Synced { get; set; }
}
