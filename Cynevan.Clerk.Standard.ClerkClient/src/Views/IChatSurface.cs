/*
 * A window that shows the chat page: the main window, or a pop-out ChatWindow bound to one
 * session. The view model and ClerkBridge draw into it through scripts and manage it through
 * these members.
 */
using System.Threading.Tasks;
using System.Windows;

namespace Cynevan.Clerk.Standard.ClerkClient.Views;

public interface IChatSurface
{
    Window OwnerWindow { get; }

    /// <summary>The session a pop-out is bound to; null for the main window, which follows the current one.</summary>
    string? SessionId { get; }

    /// <summary>True once the page has called ReportReady; scripts sent before then are dropped.</summary>
    bool PageReady { get; set; }

    void NotifyPageReady();

    Task RunScriptAsync(string script);

    void ActivateWindow();

    void CloseWindow();

    void SetZoomFactor(double factor);

    /// <summary>A PNG of the chat area, or null when it cannot be taken.</summary>
    Task<byte[]?> CaptureChatAsync();
}
