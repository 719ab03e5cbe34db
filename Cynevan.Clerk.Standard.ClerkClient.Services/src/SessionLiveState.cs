/*
 * A session's live state as SessionLivenessResolver decides it; LocalUnknown is the state before
 * anything about the session is known locally.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public enum SessionLiveState
{
    LocalUnknown,
    Idle,
    Running,
    Interrupted
}
