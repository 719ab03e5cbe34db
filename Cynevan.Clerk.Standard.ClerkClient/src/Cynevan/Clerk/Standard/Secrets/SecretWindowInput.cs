/*
 * Types a secret into a desktop window for secret scripts (Windows only): Focus brings the window
 * with the given title, or the main window of the named process, to the front, and TypeSecret
 * sends the secret as Unicode keystrokes through SendInput, so it never passes the clipboard.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Cynevan.Clerk.Standard.Secrets
{
    public static class SecretWindowInput
    {
        private const uint InputKeyboard = 1;
        private const uint KeyEventUp = 0x0002;
        private const uint KeyEventUnicode = 0x0004;

        [StructLayout(LayoutKind.Sequential)]
        private struct KeyboardInput
        {
            public ushort Vk;
            public ushort Scan;
            public uint Flags;
            public uint Time;
            public IntPtr ExtraInfo;
        }

        /// <summary>INPUT with the union sized for its largest member (MOUSEINPUT).</summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        private struct Input
        {
            [FieldOffset(0)] public uint Type;
            [FieldOffset(8)] public KeyboardInput Keyboard;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint count, Input[] inputs, int size);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int cmd);

        /// <summary>Brings the window to the front; with neither title nor process name it does nothing.</summary>
        public static void Focus(string windowTitle, string processName)
        {
            if (string.IsNullOrWhiteSpace(windowTitle) && string.IsNullOrWhiteSpace(processName)) return;
            var hwnd = string.IsNullOrWhiteSpace(windowTitle) ? IntPtr.Zero : FindWindow(null, windowTitle);
            if (hwnd == IntPtr.Zero && !string.IsNullOrWhiteSpace(processName))
            {
                var name = System.IO.Path.GetFileNameWithoutExtension(processName.Trim());
                hwnd = Process.GetProcessesByName(name).Select(p => p.MainWindowHandle).FirstOrDefault(h => h != IntPtr.Zero);
            }
            if (hwnd == IntPtr.Zero) throw new InvalidOperationException("window not found");
            ShowWindow(hwnd, 9); // SW_RESTORE
            if (!SetForegroundWindow(hwnd)) throw new InvalidOperationException("cannot focus window");
            Thread.Sleep(150);
        }

        public static void TypeSecret(string secret, string windowTitle, string processName, int delayMs)
        {
            Focus(windowTitle, processName);
            var size = Marshal.SizeOf<Input>();
            foreach (var ch in secret ?? "")
            {
                var inputs = new[]
                {
                    new Input { Type = InputKeyboard, Keyboard = new KeyboardInput { Scan = ch, Flags = KeyEventUnicode } },
                    new Input { Type = InputKeyboard, Keyboard = new KeyboardInput { Scan = ch, Flags = KeyEventUnicode | KeyEventUp } },
                };
                if (SendInput(2, inputs, size) != 2) throw new InvalidOperationException("keystrokes were blocked");
                Thread.Sleep(Math.Clamp(delayMs, 0, 1000));
            }
        }
    }
}
