/*
 * The client's icon in the Windows notification area (a WinForms NotifyIcon showing clerk.ico
 * from beside the executable). App creates it at start and removes it at exit; the view model and
 * App show their notification balloons through it; a click on a balloon runs the action it was shown
 * with. A double-click brings the main window forward.
 */
using System;
using System.IO;

namespace Cynevan.Clerk.Standard.ClerkClient.Views;

public sealed class TrayIcon : IDisposable
{
    /// <summary>The icon while the app runs; null before App creates it and after exit.</summary>
    public static TrayIcon? Current { get; private set; }

    private readonly System.Windows.Forms.NotifyIcon _icon;
    private Action? _balloonClick;

    private TrayIcon()
    {
        var ico = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "clerk.ico");
        _icon = new System.Windows.Forms.NotifyIcon
        {
            Text = "Clerk Bit",
            Icon = File.Exists(ico) ? new System.Drawing.Icon(ico) : System.Drawing.SystemIcons.Application,
            Visible = true
        };
        _icon.DoubleClick += (_, _) => App.BringMainWindowToFront();
        _icon.BalloonTipClicked += (_, _) => _balloonClick?.Invoke();
    }

    public static void Create() => Current ??= new TrayIcon();

    public void ShowBalloon(string title, string text, Action? onClick = null)
    {
        _balloonClick = onClick;
        _icon.ShowBalloonTip(5000, title, text, System.Windows.Forms.ToolTipIcon.Info);
    }

    public void Dispose()
    {
        if (Current == this) Current = null;
        _icon.Visible = false;
        _icon.Dispose();
    }
}
