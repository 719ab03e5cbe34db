/*
 * The Windows update slot (ClerkServices.UpdateService): the client's version as
 * ClientUpdateService reports it, for the platform-neutral code that compares or reports it
 * (ServerProvisioner's minimum-client check, the worker's registration).
 */
using Cynevan.Clerk.Standard.ClerkClient.Abstractions;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    public sealed class ClickOnceUpdateService : IUpdateService
    {
        public string CurrentVersionText => ClientUpdateService.CurrentVersionText;
    }
}
