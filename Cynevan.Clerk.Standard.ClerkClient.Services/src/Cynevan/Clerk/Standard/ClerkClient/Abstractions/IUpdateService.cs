/*
 * The client's own version, as the platform's update mechanism reports it.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Abstractions;

public interface IUpdateService
{
    string CurrentVersionText { get; }
}
