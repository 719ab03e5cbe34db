/*
 * What the concierge's router makes of a phone message: work to dispatch to a project, or a
 * question it can answer itself.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public enum ConciergeIntent
{
    Work = 0,
    Answer = 1,
}
