/*
 * The Windows desktop for the remote-desktop host. Monitors come from the screen list, a capture
 * copies one monitor through GDI into BGRA pixels, and the controller's input is injected with
 * SendInput: absolute mouse moves over the virtual desktop, buttons, wheel, keys by scan code or
 * virtual key, and text as Unicode key events. Keys and buttons pressed through here are remembered
 * so ReleaseAll can lift them. The desktop state is read from the name of the input desktop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace Cynevan.Clerk.Standard.ClerkClient.Services.RemoteDesktop
{
    public sealed class GdiScreenSource : IRdScreenSource
    {
        private const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
        private const uint MOUSEEVENTF_MOVE = 0x0001, MOUSEEVENTF_LEFTDOWN = 0x0002, MOUSEEVENTF_LEFTUP = 0x0004,
            MOUSEEVENTF_RIGHTDOWN = 0x0008, MOUSEEVENTF_RIGHTUP = 0x0010, MOUSEEVENTF_MIDDLEDOWN = 0x0020,
            MOUSEEVENTF_MIDDLEUP = 0x0040, MOUSEEVENTF_WHEEL = 0x0800, MOUSEEVENTF_VIRTUALDESK = 0x4000,
            MOUSEEVENTF_ABSOLUTE = 0x8000;
        private const uint KEYEVENTF_EXTENDEDKEY = 0x0001, KEYEVENTF_KEYUP = 0x0002, KEYEVENTF_UNICODE = 0x0004,
            KEYEVENTF_SCANCODE = 0x0008;

        private readonly object _gate = new();
        private readonly Dictionary<ushort, RdKey> _heldKeys = new();
        private byte _heldButtons;

        public IReadOnlyList<RdMonitorInfo> GetMonitors()
        {
            var list = new List<RdMonitorInfo>();
            var screens = Forms.Screen.AllScreens;
            for (var i = 0; i < screens.Length; i++)
            {
                var b = screens[i].Bounds;
                list.Add(new RdMonitorInfo(i, screens[i].DeviceName, b.X, b.Y, b.Width, b.Height, screens[i].Primary));
            }
            return list;
        }

        public RdScreenFrame? Capture(int monitorIndex)
        {
            var screens = Forms.Screen.AllScreens;
            if (monitorIndex < 0 || monitorIndex >= screens.Length) monitorIndex = 0;
            var b = screens[monitorIndex].Bounds;
            try
            {
                using var bmp = new Drawing.Bitmap(b.Width, b.Height, Drawing.Imaging.PixelFormat.Format32bppRgb);
                using (var g = Drawing.Graphics.FromImage(bmp))
                    g.CopyFromScreen(b.X, b.Y, 0, 0, b.Size, Drawing.CopyPixelOperation.SourceCopy);
                var data = bmp.LockBits(new Drawing.Rectangle(0, 0, b.Width, b.Height), Drawing.Imaging.ImageLockMode.ReadOnly, Drawing.Imaging.PixelFormat.Format32bppRgb);
                try
                {
                    var pixels = new byte[data.Stride * b.Height];
                    Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                    return new RdScreenFrame(monitorIndex, b.Width, b.Height, data.Stride, pixels);
                }
                finally { bmp.UnlockBits(data); }
            }
            catch (Exception)
            {
                // The secure desktop (lock screen, elevation prompt) cannot be read from here.
                return null;
            }
        }

        public byte DesktopState
        {
            get
            {
                var h = OpenInputDesktop(0, false, 0x0001 /* DESKTOP_READOBJECTS */);
                if (h == IntPtr.Zero) return 1;
                try
                {
                    var name = new byte[256];
                    if (!GetUserObjectInformation(h, 2 /* UOI_NAME */, name, name.Length, out var len)) return 1;
                    var desk = Encoding.Unicode.GetString(name, 0, Math.Max(0, (int)len - 2));
                    if (desk.Equals("Default", StringComparison.OrdinalIgnoreCase)) return 0;
                    return Process.GetProcessesByName("LogonUI").Length > 0 ? (byte)1 : (byte)2;
                }
                finally { CloseDesktop(h); }
            }
        }

        public uint IdleMs
        {
            get
            {
                var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
                return GetLastInputInfo(ref info) ? (uint)Environment.TickCount - info.dwTime : 0;
            }
        }

        public void MouseMove(int monitorIndex, int x, int y)
        {
            var screens = Forms.Screen.AllScreens;
            if (monitorIndex < 0 || monitorIndex >= screens.Length) monitorIndex = 0;
            var b = screens[monitorIndex].Bounds;
            var vs = Forms.SystemInformation.VirtualScreen;
            var sx = b.X + Math.Clamp(x, 0, b.Width - 1) - vs.X;
            var sy = b.Y + Math.Clamp(y, 0, b.Height - 1) - vs.Y;
            SendMouse(sx * 65535 / Math.Max(1, vs.Width - 1), sy * 65535 / Math.Max(1, vs.Height - 1), 0,
                MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_VIRTUALDESK);
        }

        public void MouseButton(byte mask, bool down)
        {
            lock (_gate) _heldButtons = down ? (byte)(_heldButtons | mask) : (byte)(_heldButtons & ~mask);
            if ((mask & 1) != 0) SendMouse(0, 0, 0, down ? MOUSEEVENTF_LEFTDOWN : MOUSEEVENTF_LEFTUP);
            if ((mask & 2) != 0) SendMouse(0, 0, 0, down ? MOUSEEVENTF_RIGHTDOWN : MOUSEEVENTF_RIGHTUP);
            if ((mask & 4) != 0) SendMouse(0, 0, 0, down ? MOUSEEVENTF_MIDDLEDOWN : MOUSEEVENTF_MIDDLEUP);
        }

        public void Wheel(short delta) => SendMouse(0, 0, delta, MOUSEEVENTF_WHEEL);

        public void Key(RdKey key)
        {
            lock (_gate)
            {
                if (key.Down != 0) _heldKeys[key.Vk] = key;
                else _heldKeys.Remove(key.Vk);
            }
            var flags = key.Down != 0 ? 0u : KEYEVENTF_KEYUP;
            if (key.Extended) flags |= KEYEVENTF_EXTENDEDKEY;
            if (key.Scan != 0) SendKey(0, key.Scan, flags | KEYEVENTF_SCANCODE);
            else SendKey(key.Vk, 0, flags);
        }

        public void Text(string text)
        {
            foreach (var ch in text ?? "")
            {
                SendKey(0, ch, KEYEVENTF_UNICODE);
                SendKey(0, ch, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP);
            }
        }

        public void ReleaseAll()
        {
            List<RdKey> keys;
            byte buttons;
            lock (_gate) { keys = new List<RdKey>(_heldKeys.Values); buttons = _heldButtons; }
            foreach (var k in keys) Key(new RdKey(k.Vk, k.Scan, k.Flags, 0));
            if (buttons != 0) MouseButton(buttons, false);
        }

        /// <summary>
        /// Sends an empty relative mouse move: SendInput answers 0 when input is blocked, e.g. by a
        /// window of a higher integrity level.
        /// </summary>
        public string SelfTest()
        {
            var injected = SendMouse(0, 0, 0, MOUSEEVENTF_MOVE);
            return JsonSerializer.Serialize(new
            {
                ok = injected == 1,
                sendInput = injected,
                desktop = DesktopState,
                interactive = Environment.UserInteractive,
                session = Process.GetCurrentProcess().SessionId,
            });
        }

        private static uint SendMouse(int dx, int dy, int data, uint flags)
        {
            var input = new INPUT { type = INPUT_MOUSE };
            input.u.mi = new MOUSEINPUT { dx = dx, dy = dy, mouseData = data, dwFlags = flags };
            return SendInput(1, new[] { input }, Marshal.SizeOf<INPUT>());
        }

        private static uint SendKey(ushort vk, ushort scan, uint flags)
        {
            var input = new INPUT { type = INPUT_KEYBOARD };
            input.u.ki = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags };
            return SendInput(1, new[] { input }, Marshal.SizeOf<INPUT>());
        }

        public void Dispose() { }

        [StructLayout(LayoutKind.Sequential)]
        private struct INPUT { public uint type; public InputUnion u; }

        [StructLayout(LayoutKind.Explicit)]
        private struct InputUnion
        {
            [FieldOffset(0)] public MOUSEINPUT mi;
            [FieldOffset(0)] public KEYBDINPUT ki;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MOUSEINPUT { public int dx, dy, mouseData; public uint dwFlags, time; public IntPtr dwExtraInfo; }

        [StructLayout(LayoutKind.Sequential)]
        private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }

        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO { public uint cbSize, dwTime; }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr OpenInputDesktop(uint dwFlags, bool fInherit, uint dwDesiredAccess);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseDesktop(IntPtr hDesktop);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetUserObjectInformation(IntPtr hObj, int nIndex, byte[] pvInfo, int nLength, out uint lpnLengthNeeded);
    }
}
