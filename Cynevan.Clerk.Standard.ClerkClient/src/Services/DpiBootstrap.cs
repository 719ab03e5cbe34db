/*
 * Reports the process's DPI awareness for the start-up diagnostics in the main window's log. The
 * awareness itself comes from the WPF runtime's defaults; this reads what Windows applied.
 */
using System;
using System.Runtime.InteropServices;

namespace Cynevan.Clerk.Standard.ClerkClient.Services
{
    public static class DpiBootstrap
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetThreadDpiAwarenessContext();

        [DllImport("user32.dll")]
        private static extern int GetAwarenessFromDpiAwarenessContext(IntPtr value);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool AreDpiAwarenessContextsEqual(IntPtr a, IntPtr b);

        /// <summary>DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2.</summary>
        private static readonly IntPtr PerMonitorAwareV2 = new(-4);

        /// <summary>
        /// "unaware", "system", "per-monitor" or "per-monitor-v2" for the calling thread (the UI
        /// thread when logged from the window); "unknown" where Windows can't tell (before
        /// Windows 10 1607, or off Windows).
        /// </summary>
        public static string AwarenessText
        {
            get
            {
                try
                {
                    IntPtr context = GetThreadDpiAwarenessContext();
                    if (AreDpiAwarenessContextsEqual(context, PerMonitorAwareV2)) return "per-monitor-v2";
                    return GetAwarenessFromDpiAwarenessContext(context) switch
                    {
                        0 => "unaware",
                        1 => "system",
                        2 => "per-monitor",
                        _ => "unknown"
                    };
                }
                catch
                {
                    return "unknown";
                }
            }
        }
    }
}
