/*
 * The user32 calls that ClerkBridge.DragMove uses to let the chat page drag its window: release
 * the mouse capture, then send the window a non-client left-button-down on its caption, which
 * starts the system's move loop.
 */
using System;
using System.Runtime.InteropServices;

namespace Cynevan.Clerk.Standard.ClerkClient.Views;

public static class Win32
{
    public const int WM_NCLBUTTONDOWN = 0x00A1;
    public const int HTCAPTION = 2;

    [DllImport("user32.dll")]
    public static extern bool ReleaseCapture();

    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
}
