/*
 * What the remote-desktop host shows on the controlled machine: the consent prompt for an incoming
 * request, and the banner that stays up while the desktop is shared and lets the local user end
 * it. WpfRemoteDesktopUi is the Windows implementation.
 */
using System;
using System.Threading.Tasks;

namespace Cynevan.Clerk.Standard.ClerkClient.Services.RemoteDesktop
{
    public interface IRemoteDesktopUi
    {
        /// <summary>True when the local user allows the request; false on refusal or timeout.</summary>
        Task<bool> AskConsentAsync(string controllerMachine, bool viewOnly, TimeSpan timeout);

        /// <summary>stop runs when the local user ends the sharing from the banner.</summary>
        void ShowBanner(string controllerMachine, bool viewOnly, Action stop);

        void HideBanner();
    }
}
