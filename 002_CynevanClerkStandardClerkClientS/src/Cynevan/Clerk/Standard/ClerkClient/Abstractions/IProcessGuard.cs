/*
 * The platform slot for the guard that keeps the client's child processes from outliving it.
 * The platform code assigns it in ClerkServices.ProcessGuard.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Abstractions;

public interface IProcessGuard
{
}
