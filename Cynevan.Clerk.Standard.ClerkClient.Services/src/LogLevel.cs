/*
 * Log levels, least verbose first: a level passes when it is not above LogService.MinLevel.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    public enum LogLevel
    {
        Error,
        Warn,
        Info,
        Debug
    }
}
