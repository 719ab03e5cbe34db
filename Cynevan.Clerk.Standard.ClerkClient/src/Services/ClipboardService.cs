/*
 * Writes text to the Windows clipboard in three stages: the Win32 clipboard API with retries, then
 * the WPF Clipboard class, and finally a readback that accepts the write if the clipboard already
 * holds the same text. TrySetText runs these stages in order and keeps the first error it
 * recorded. TryWin32SetText uses SetHGlobal to hand moveable global memory to Windows, and
 * TryReadBack polls TryReadText, which reads through Win32 with a WPF fallback. Every clipboard
 * open is paired with CloseClipboard in a finally block, so a failed attempt does not leave the
 * clipboard held.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    /// <summary>
    /// Robust clipboard write. WPF Clipboard.SetText often fails with
    /// COMException/CLIPBRD_E_CANT_OPEN when another process briefly holds the clipboard
    /// (RDP, password managers, clipboard history) — especially for large strings.
    /// We write via Win32 OpenClipboard with retries, then a WPF fallback, then check
    /// whether the clipboard already holds the text.
    /// </summary>
    public static class ClipboardService
    {
        private const int CLIPBRD_E_CANT_OPEN = unchecked((int)0x800401D0); // -2147221040
        private const uint GMEM_MOVEABLE = 0x0002;
        private const uint CF_TEXT = 1;
        private const uint CF_UNICODETEXT = 13;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool EmptyClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetClipboardData(uint uFormat);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseClipboard();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        public static bool TrySetText(string text, out string? error)
        {
            error = null;
            // Null or empty text counts as success and leaves the clipboard untouched.
            if (string.IsNullOrEmpty(text))
            {
                return true;
            }

            string normalized = text;

            if (TryWin32SetText(normalized, out string? win32Error))
            {
                return true;
            }

            if (TryWpfSetText(normalized, out string? wpfError))
            {
                return true;
            }

            // Another app may have raced us; accept if the clipboard already holds the text.
            if (TryReadBack(normalized))
            {
                return true;
            }

            // The Win32 message is preferred because that path is tried first; the generic text is
            // used only if neither stage recorded a message.
            error = win32Error ?? wpfError ?? "剪贴板写入失败";
            LogService.Error($"[Clipboard] SetText failed: {error}");
            return false;
        }

        /// <summary>
        /// Convenience overload for callers that only need the outcome; the failure is still
        /// logged.
        /// </summary>
        public static bool TrySetText(string text)
        {
            return TrySetText(text, out _);
        }

        private static bool TryWin32SetText(string text, out string? error)
        {
            error = null;
            const int maxAttempts = 4;

            // Each failed open waits longer than the last: 30, 70, 110 and 150 ms across the four
            // attempts, at most 360 ms of sleep before giving up.
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                // Passing IntPtr.Zero opens the clipboard for the current task without an owner
                // window.
                if (!OpenClipboard(IntPtr.Zero))
                {
                    error = "剪贴板被其它程序占用（OpenClipboard 失败）";
                    Thread.Sleep(30 + attempt * 40);
                    continue;
                }

                try
                {
                    // Clearing first removes the formats left by the previous owner, so the new
                    // text is not mixed with stale data.
                    EmptyClipboard();

                    // CF_UNICODETEXT must be null-terminated, so "ab" becomes 6 bytes of UTF-16.
                    byte[] utf16 = Encoding.Unicode.GetBytes(text + "\0");
                    if (!SetHGlobal(CF_UNICODETEXT, utf16))
                    {
                        error = $"SetClipboardData(CF_UNICODETEXT) 失败";
                        Thread.Sleep(30);
                        // The finally block below closes the clipboard before the next attempt,
                        // even on continue.
                        continue;
                    }

                    // Some legacy apps still look for CF_TEXT; best-effort, ignore failure.
                    try
                    {
                        // On .NET Framework, Encoding.Default is the system ANSI code page, which
                        // is what CF_TEXT readers expect.
                        byte[] ansi = Encoding.Default.GetBytes(text + "\0");
                        SetHGlobal(CF_TEXT, ansi);
                    }
                    catch
                    {
                        // ignore — UNICODETEXT is what WPF/Win10 use
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    // An exception ends this attempt, and the loop retries at once without the
                    // delays used above.
                    error = ex.Message;
                }
                finally
                {
                    CloseClipboard();
                }
            }

            return false;
        }

        private static bool TryWpfSetText(string text, out string? error)
        {
            error = null;
            try
            {
                System.Windows.Clipboard.SetText(text);
                return true;
            }
            catch (COMException cex) when (cex.HResult == CLIPBRD_E_CANT_OPEN)
            {
                error = cex.Message;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            return false;
        }

        private static bool SetHGlobal(uint format, byte[] bytes)
        {
            // Clipboard data must live in GMEM_MOVEABLE memory. The block is locked only long
            // enough to copy the bytes, and it must be unlocked before SetClipboardData takes it.
            IntPtr hGlobal = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)(ulong)bytes.Length);
            if (hGlobal == IntPtr.Zero)
            {
                return false;
            }

            IntPtr ptr = GlobalLock(hGlobal);
            if (ptr == IntPtr.Zero)
            {
                // Nothing has been handed to Windows yet, so the block is freed here to avoid
                // leaking it.
                GlobalFree(hGlobal);
                return false;
            }

            try
            {
                Marshal.Copy(bytes, 0, ptr, bytes.Length);
            }
            finally
            {
                GlobalUnlock(hGlobal);
            }

            if (SetClipboardData(format, hGlobal) == IntPtr.Zero)
            {
                GlobalFree(hGlobal);
                return false;
            }

            // Success: ownership transferred to Windows; do not free hGlobal.
            return true;
        }

        private static bool TryReadBack(string text)
        {
            int start = Environment.TickCount;
            string? lastError = "";
            // Polls about every 100 ms for up to 1500 ms, roughly 15 reads. Subtracting TickCount
            // values as ints stays correct across their wraparound in the default unchecked
            // context.
            while (Environment.TickCount - start < 1500)
            {
                string? read = TryReadText(out lastError);
                // Only an exact ordinal match counts, so a clipboard holding different or partial
                // text is rejected.
                if (read != null && string.Equals(read, text, StringComparison.Ordinal))
                {
                    return true;
                }

                Thread.Sleep(100);
            }

            // Only the error from the last read is logged.
            if (!string.IsNullOrEmpty(lastError))
            {
                LogService.Error($"[Clipboard] readback failed: {lastError}");
            }

            return false;
        }

        private static string? TryReadText(out string? error)
        {
            error = "";
            if (OpenClipboard(IntPtr.Zero))
            {
                try
                {
                    // Returning from inside this block skips the WPF fallback below. That fallback
                    // runs only when the clipboard could not be opened or an exception was thrown
                    // here.
                    IntPtr hGlobal = GetClipboardData(CF_UNICODETEXT);
                    if (hGlobal == IntPtr.Zero)
                    {
                        error = "剪贴板无文本";
                        return null;
                    }

                    IntPtr ptr = GlobalLock(hGlobal);
                    if (ptr == IntPtr.Zero)
                    {
                        error = "GlobalLock 失败";
                        return null;
                    }

                    try
                    {
                        // Reads up to the first null character, which matches the terminator
                        // written by TryWin32SetText.
                        return Marshal.PtrToStringUni(ptr);
                    }
                    finally
                    {
                        GlobalUnlock(hGlobal);
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
                finally
                {
                    CloseClipboard();
                }
            }
            else
            {
                error = "剪贴板被其它程序占用（OpenClipboard 失败）";
            }

            try
            {
                if (System.Windows.Clipboard.ContainsText())
                {
                    return System.Windows.Clipboard.GetText();
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            return null;
        }

    }
}
