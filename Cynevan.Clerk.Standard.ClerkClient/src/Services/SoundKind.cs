/*
 * The events that have an alert sound, each with its own switch in the settings.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public enum SoundKind
{
    Done = 0,
    Question = 1,
    Permission = 2,
    Error = 3,
}
