/*
 * The local desktop as the remote-desktop host sees it: its monitors, a capture of one of them,
 * whether the input desktop is locked, how long the local user has been idle, and the injection of
 * the controller's mouse, keyboard and text input. GdiScreenSource is the Windows implementation.
 */
using System;
using System.Collections.Generic;

namespace Cynevan.Clerk.Standard.ClerkClient.Services.RemoteDesktop
{
    public interface IRdScreenSource : IDisposable
    {
        IReadOnlyList<RdMonitorInfo> GetMonitors();

        /// <summary>Null when the screen cannot be read (secure desktop, no such monitor).</summary>
        RdScreenFrame? Capture(int monitorIndex);

        /// <summary>0 normal desktop, 1 locked, 2 secure desktop (elevation prompt).</summary>
        byte DesktopState { get; }

        uint IdleMs { get; }

        /// <summary>x and y are pixels inside the captured frame of that monitor.</summary>
        void MouseMove(int monitorIndex, int x, int y);

        /// <summary>mask: 1 left, 2 right, 4 middle; every set bit is pressed or released.</summary>
        void MouseButton(byte mask, bool down);

        void Wheel(short delta);
        void Key(RdKey key);
        void Text(string text);

        /// <summary>Lifts every key and button that injected input still holds down.</summary>
        void ReleaseAll();

        /// <summary>JSON describing whether input can be injected here.</summary>
        string SelfTest();
    }
}
