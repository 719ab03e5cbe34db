/*
 * Gives the WPF chat windows the colours of the theme the chat page shows (ConfigService.Theme:
 * the page goes dark only for "dark"; "system" and "light" are light). The window background is
 * what shows around the web view (the main window's resize band) and before the page has drawn.
 */
using System.Windows;
using System.Windows.Media;
using Cynevan.Clerk.Standard.ClerkClient.Services;

namespace Cynevan.Clerk.Standard.ClerkClient.Views;

public static class ThemeManager
{
    // The page's body backgrounds (ChatPage.html: body and body.dark).
    private static readonly Color Light = Color.FromRgb(0xF5, 0xF6, 0xF8);
    private static readonly Color Dark = Color.FromRgb(0x1E, 0x1F, 0x22);

    /// <summary>Sets the background of the main window and of every pop-out to the stored theme.</summary>
    public static void ApplyWpfTheme()
    {
        var app = Application.Current;
        if (app == null) return;
        var brush = new SolidColorBrush(ConfigService.Theme == "dark" ? Dark : Light);
        brush.Freeze();
        foreach (Window w in app.Windows)
            if (w is MainWindow or ChatWindow)
                w.Background = brush;
    }
}
