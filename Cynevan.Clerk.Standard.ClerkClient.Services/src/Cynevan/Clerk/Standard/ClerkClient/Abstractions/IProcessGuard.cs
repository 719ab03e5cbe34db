/*
 * The platform slot for the guard that keeps the client's child processes from outliving it.
 * ClerkServices.ProcessGuard holds it; nothing in the client reads or assigns it, so it stays null.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Abstractions;

public interface IProcessGuard
{
}
