/*
 * The host object "clipboard" that the main window hands to the chat page
 * (chrome.webview.hostObjects.clipboard): the page writes text to the Windows clipboard through
 * ClipboardService, which retries when another program holds the clipboard.
 */
using System.Runtime.InteropServices;
using Cynevan.Clerk.Standard.ClerkClient.Services;

namespace Cynevan.Clerk.Standard.ClerkClient.Views
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ClipboardBridge
    {
        /// <summary>
        /// True when the clipboard holds the text afterwards (empty text counts as done); a failure
        /// is logged by ClipboardService.
        /// </summary>
        public bool SetText(string text) => ClipboardService.TrySetText(text ?? "");
    }
}
