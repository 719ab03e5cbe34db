/*
 * Records a desktop workflow on Windows and turns it into a skill. While recording, low-level
 * mouse and keyboard hooks (on a thread of their own with a message loop) log clicks, scrolls and
 * keys (typed characters are never kept, only key and shortcut names), and a poll timer logs the
 * foreground window (application, title and, for browsers, the address bar through UI Automation),
 * clipboard text and a PNG frame of the active monitor every few seconds while the user is active.
 * StopRecording cuts the events into a RecorderBundle; AnalyzeStreamAsync has Describer read it;
 * Save writes the SKILL.md into the local skills folder. Frames and bundle.json live in a folder
 * under the temp root until the next recording or Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Cynevan.Clerk.Standard.ClerkClient.Models;

namespace Cynevan.Clerk.Standard.ClerkClient.Services;

public sealed class RecorderController : IDisposable
{
    private const int PollMs = 300;
    private const int FrameMs = 3000;
    private const int MaxFrames = 300;
    private const int FrameMaxWidth = 1600;
    private const int ScrollCoalesceMs = 500;
    private const int ClipPreviewChars = 120;

    private static readonly HashSet<string> Browsers = new(StringComparer.OrdinalIgnoreCase)
        { "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "iexplore", "360se", "360chrome", "qqbrowser", "sogouexplorer" };

    private readonly object _gate = new();
    private readonly List<RecEvent> _events = new();
    private readonly Stopwatch _clock = new();
    private readonly Dictionary<uint, string> _apps = new();
    private long _seq;
    private string _name = "";
    private DateTime _startedAt;
    private string? _dir;

    private Thread? _hookThread;
    private uint _hookThreadId;
    private IntPtr _mouseHook, _keyHook;
    private HookProc? _mouseProc, _keyProc;
    private Timer? _poll;
    private int _polling;

    private IntPtr _lastHwnd;
    private string _lastTitle = "";
    private uint _clipSeq;
    private long _lastScrollMs = -ScrollCoalesceMs;
    private long _lastFrameMs = -FrameMs;
    private long _lastActivityMs;
    private int _frameCount;

    public RecorderState State { get; private set; } = RecorderState.Idle;
    public bool IsRecording => State == RecorderState.Recording;
    /// <summary>The last stopped recording; null before the first stop and after a cancel.</summary>
    public RecorderBundle? Bundle { get; private set; }
    /// <summary>Why the last analysis gave no result (no model, model error, unreadable reply); null otherwise.</summary>
    public string? LastError { get; private set; }
    /// <summary>The skills-folder slug of the last Save, which the upload of the recorded skill uses.</summary>
    public string? SavedSlug { get; private set; }

    /// <summary>Starts capturing; does nothing while a recording runs. Throws when the hooks cannot be installed.</summary>
    public void StartRecording(string name)
    {
        if (IsRecording) return;
        DeleteTempFolder();
        _name = string.IsNullOrWhiteSpace(name) ? "" : name.Trim();
        Bundle = null;
        LastError = null;
        SavedSlug = null;
        lock (_gate) { _events.Clear(); _seq = 0; }
        _lastHwnd = IntPtr.Zero;
        _lastTitle = "";
        _lastScrollMs = -ScrollCoalesceMs;
        _lastFrameMs = -FrameMs;
        _lastActivityMs = 0;
        _frameCount = 0;
        _dir = Path.Combine(ClerkServices.TempRoot, "recordings", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        Directory.CreateDirectory(Path.Combine(_dir, "frames"));
        _clipSeq = GetClipboardSequenceNumber();
        _startedAt = DateTime.Now;
        _clock.Restart();
        State = RecorderState.Recording;
        try
        {
            StartHooks();
        }
        catch
        {
            StopCapture();
            State = RecorderState.Idle;
            DeleteTempFolder();
            throw;
        }
        _poll = new Timer(_ => Poll(), null, 0, PollMs);
        LogService.Info("Recording started: " + _dir);
    }

    /// <summary>Stops capturing and builds the bundle (also written as bundle.json beside the frames).</summary>
    public RecorderBundle? StopRecording()
    {
        if (!IsRecording) return Bundle;
        StopCapture();
        List<RecEvent> events;
        lock (_gate) events = _events.ToList();
        Bundle = RecorderBundleBuilder.Build(_name, _startedAt, _clock.ElapsedMilliseconds, events);
        State = RecorderState.Stopped;
        try { File.WriteAllText(Path.Combine(_dir!, "bundle.json"), JsonSerializer.Serialize(Bundle, RecorderJson.Options)); }
        catch (Exception ex) { LogService.Warn("Recording bundle not written: " + ex.Message); }
        LogService.Info($"Recording stopped: {events.Count} events, {Bundle.Steps.Count} steps, {_frameCount} frames");
        return Bundle;
    }

    /// <summary>Stops capturing and throws the recording away, frames included.</summary>
    public void CancelRecording()
    {
        if (!IsRecording) return;
        StopCapture();
        lock (_gate) _events.Clear();
        Bundle = null;
        State = RecorderState.Idle;
        DeleteTempFolder();
    }

    /// <summary>The PNG frames of the last recording in capture order; empty when there are none.</summary>
    public List<string> GetFrameFiles()
    {
        var dir = _dir == null ? null : Path.Combine(_dir, "frames");
        if (dir == null || !Directory.Exists(dir)) return new List<string>();
        return Directory.GetFiles(dir, "*.png").OrderBy(f => f, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Has Describer read the bundle (with the vision notes), streaming the reply through onDelta.
    /// Returns null with LastError set when there is no bundle or model, the model call fails or
    /// the reply cannot be parsed; cancellation propagates as OperationCanceledException.
    /// </summary>
    public async Task<Analysis?> AnalyzeStreamAsync(ILlmCompletion? llm, Action<string> onDelta, string? visualBrief, CancellationToken ct)
    {
        LastError = null;
        if (Bundle == null) { LastError = "没有可分析的录制"; return null; }
        if (llm == null) { LastError = "没有可用的模型"; return null; }
        State = RecorderState.Analyzing;
        try
        {
            var analysis = await new Describer(llm).DescribeStreamAsync(Bundle, onDelta, visualBrief, ct);
            if (analysis == null && !ct.IsCancellationRequested) LastError = "模型输出无法解析";
            return analysis;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return null;
        }
        finally
        {
            if (State == RecorderState.Analyzing) State = RecorderState.Stopped;
        }
    }

    /// <summary>Back to Idle after an analysis was cancelled or finished; a running recording is left alone.</summary>
    public void ResetToIdle()
    {
        if (IsRecording) return;
        State = RecorderState.Idle;
        LastError = null;
    }

    /// <summary>
    /// Writes md as SKILL.md into the skills folder named by SkillMdRenderer.Slugify(name), the same
    /// slug the rendered front matter carries, and returns the folder. A folder of that name that
    /// this recording did not save is not overwritten: that throws instead.
    /// </summary>
    public string Save(string name, string md)
    {
        var slug = SkillMdRenderer.Slugify(name);
        if (SkillLocalStore.Exists(slug) && !string.Equals(slug, SavedSlug, StringComparison.Ordinal))
            throw new InvalidOperationException("已存在同名技能：" + slug);
        var file = SkillLocalStore.SaveSkillMd(slug, md);
        SavedSlug = slug;
        if (!IsRecording) State = RecorderState.Idle;
        LogService.Info("Recorded skill saved: " + file);
        return Path.GetDirectoryName(file)!;
    }

    public void Dispose()
    {
        if (IsRecording) StopCapture();
        State = RecorderState.Idle;
        DeleteTempFolder();
    }

    // ==================== capture ====================

    private void StartHooks()
    {
        _mouseProc = MouseHook;
        _keyProc = KeyHook;
        Exception? failure = null;
        using var ready = new ManualResetEventSlim();
        _hookThread = new Thread(() =>
        {
            _hookThreadId = GetCurrentThreadId();
            var module = GetModuleHandle(null);
            _mouseHook = SetWindowsHookEx(WH_MOUSE_LL, _mouseProc, module, 0);
            _keyHook = SetWindowsHookEx(WH_KEYBOARD_LL, _keyProc, module, 0);
            if (_mouseHook == IntPtr.Zero || _keyHook == IntPtr.Zero)
                failure = new Win32Exception(Marshal.GetLastWin32Error(), "无法安装键鼠钩子");
            ready.Set();
            if (failure == null)
                while (GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0) { TranslateMessage(ref msg); DispatchMessage(ref msg); }
            if (_mouseHook != IntPtr.Zero) UnhookWindowsHookEx(_mouseHook);
            if (_keyHook != IntPtr.Zero) UnhookWindowsHookEx(_keyHook);
            _mouseHook = _keyHook = IntPtr.Zero;
        }) { IsBackground = true, Name = "recorder-hooks" };
        _hookThread.Start();
        ready.Wait();
        if (failure != null) throw failure;
    }

    private void StopCapture()
    {
        _poll?.Dispose();
        _poll = null;
        // A poll already running finishes its frame before the events are read.
        for (int i = 0; i < 100 && Volatile.Read(ref _polling) == 1; i++) Thread.Sleep(20);
        if (_hookThread != null)
        {
            PostThreadMessage(_hookThreadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
            _hookThread.Join(2000);
            _hookThread = null;
        }
        _clock.Stop();
    }

    private void Add(RecEventType type, string source, Dictionary<string, string> payload)
    {
        lock (_gate)
        {
            var t = _clock.ElapsedMilliseconds;
            _events.Add(new RecEvent
            {
                Seq = ++_seq,
                T = t,
                Source = source,
                Epoch = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Type = type,
                Payload = payload
            });
            if (type != RecEventType.Screenshot) _lastActivityMs = t;
        }
    }

    private IntPtr MouseHook(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0 && IsRecording)
        {
            int msg = (int)wParam;
            if (msg == WM_LBUTTONDOWN || msg == WM_RBUTTONDOWN || msg == WM_MBUTTONDOWN)
            {
                var info = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
                var button = msg == WM_LBUTTONDOWN ? "left" : msg == WM_RBUTTONDOWN ? "right" : "middle";
                Add(RecEventType.MouseClick, "mouse", new Dictionary<string, string>
                    { ["button"] = button, ["x"] = info.pt.X.ToString(), ["y"] = info.pt.Y.ToString() });
            }
            else if (msg == WM_MOUSEWHEEL)
            {
                // A wheel turn sends a burst of messages; one event per burst is enough.
                var now = _clock.ElapsedMilliseconds;
                if (now - _lastScrollMs >= ScrollCoalesceMs)
                {
                    var info = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
                    Add(RecEventType.Scroll, "mouse", new Dictionary<string, string> { ["delta"] = ((short)(info.mouseData >> 16)).ToString() });
                }
                _lastScrollMs = now;
            }
        }
        return CallNextHookEx(IntPtr.Zero, nCode, wParam, lParam);
    }

    private IntPtr KeyHook(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0 && IsRecording && ((int)wParam == WM_KEYDOWN || (int)wParam == WM_SYSKEYDOWN))
        {
            var vk = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam).vkCode;
            if (!IsModifier(vk))
                Add(RecEventType.KeyPress, "keyboard", new Dictionary<string, string> { ["key"] = KeyLabel(vk) });
        }
        return CallNextHookEx(IntPtr.Zero, nCode, wParam, lParam);
    }

    private static bool IsModifier(uint vk)
        => vk is 0x10 or 0x11 or 0x12 or 0x14 or 0x5B or 0x5C or (>= 0xA0 and <= 0xA5);

    /// <summary>"" for plain typing (characters are not kept); otherwise the key's name, with Ctrl/Alt/Win (and Shift beside them) as a prefix.</summary>
    private static string KeyLabel(uint vk)
    {
        bool ctrl = Down(0x11), alt = Down(0x12), win = Down(0x5B) || Down(0x5C), shift = Down(0x10);
        var name = vk switch
        {
            0x08 => "Backspace", 0x09 => "Tab", 0x0D => "Enter", 0x1B => "Esc", 0x20 => "Space",
            0x21 => "PageUp", 0x22 => "PageDown", 0x23 => "End", 0x24 => "Home",
            0x25 => "Left", 0x26 => "Up", 0x27 => "Right", 0x28 => "Down", 0x2E => "Delete",
            >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)vk).ToString(),
            >= 0x70 and <= 0x87 => "F" + (vk - 0x6F),
            _ => ""
        };
        if (ctrl || alt || win)
            return name.Length == 0 ? "" : (ctrl ? "Ctrl+" : "") + (alt ? "Alt+" : "") + (win ? "Win+" : "") + (shift ? "Shift+" : "") + name;
        return name.Length == 1 || name == "Space" ? "" : name;
    }

    private static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    private void Poll()
    {
        if (Interlocked.Exchange(ref _polling, 1) == 1) return;
        try
        {
            if (!IsRecording) return;
            PollForeground();
            PollClipboard();
            var now = _clock.ElapsedMilliseconds;
            if (_frameCount < MaxFrames && now - _lastFrameMs >= FrameMs && (_frameCount == 0 || _lastActivityMs > _lastFrameMs))
            {
                _lastFrameMs = now;
                CaptureFrame();
            }
        }
        catch (Exception ex)
        {
            LogService.Debug("Recorder poll failed: " + ex.Message);
        }
        finally
        {
            Volatile.Write(ref _polling, 0);
        }
    }

    private void PollForeground()
    {
        var hwnd = GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return;
        var title = WindowText(hwnd);
        if (hwnd == _lastHwnd && title == _lastTitle) return;
        _lastHwnd = hwnd;
        _lastTitle = title;
        GetWindowThreadProcessId(hwnd, out var pid);
        var app = AppName(pid);
        var payload = new Dictionary<string, string> { ["app"] = app, ["title"] = title };
        if (Browsers.Contains(app))
        {
            var url = ReadBrowserUrl(hwnd);
            if (url.Length > 0) payload["url"] = url;
        }
        Add(RecEventType.WindowFocus, "window", payload);
    }

    /// <summary>The process name, "Clerk" for this program's own windows (the prompt tells the model to skip those).</summary>
    private string AppName(uint pid)
    {
        if (pid == (uint)Environment.ProcessId) return "Clerk";
        if (_apps.TryGetValue(pid, out var name)) return name;
        try { using var p = Process.GetProcessById((int)pid); name = p.ProcessName; }
        catch { name = "unknown"; }
        _apps[pid] = name;
        return name;
    }

    private static string WindowText(IntPtr hwnd)
    {
        var len = GetWindowTextLength(hwnd);
        if (len <= 0) return "";
        var buf = new char[len + 1];
        var n = GetWindowText(hwnd, buf, buf.Length);
        return new string(buf, 0, Math.Max(0, n));
    }

    /// <summary>The browser's address bar (its first edit box) through UI Automation; "" when it can't be read.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string ReadBrowserUrl(IntPtr hwnd)
    {
        try
        {
            var root = System.Windows.Automation.AutomationElement.FromHandle(hwnd);
            var edit = root.FindFirst(System.Windows.Automation.TreeScope.Descendants,
                new System.Windows.Automation.PropertyCondition(System.Windows.Automation.AutomationElement.ControlTypeProperty,
                    System.Windows.Automation.ControlType.Edit));
            if (edit == null || !edit.TryGetCurrentPattern(System.Windows.Automation.ValuePattern.Pattern, out var pattern)) return "";
            var value = (((System.Windows.Automation.ValuePattern)pattern).Current.Value ?? "").Trim();
            if (value.Length == 0 || value.Contains(' ')) return "";
            if (!value.Contains("://")) value = "https://" + value;
            return Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri.AbsoluteUri : "";
        }
        catch
        {
            return "";
        }
    }

    private void PollClipboard()
    {
        var seq = GetClipboardSequenceNumber();
        if (seq == _clipSeq) return;
        _clipSeq = seq;
        var text = ReadClipboardText();
        if (string.IsNullOrWhiteSpace(text)) return;
        text = string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (text.Length > ClipPreviewChars) text = text.Substring(0, ClipPreviewChars) + "…";
        Add(RecEventType.Clipboard, "clipboard", new Dictionary<string, string> { ["text"] = text });
    }

    private static string? ReadClipboardText()
    {
        if (!IsClipboardFormatAvailable(CF_UNICODETEXT)) return null;
        // Another program may hold the clipboard for a moment after it changed.
        for (int i = 0; i < 3; i++)
        {
            if (OpenClipboard(IntPtr.Zero))
            {
                try
                {
                    var h = GetClipboardData(CF_UNICODETEXT);
                    if (h == IntPtr.Zero) return null;
                    var p = GlobalLock(h);
                    if (p == IntPtr.Zero) return null;
                    try { return Marshal.PtrToStringUni(p); }
                    finally { GlobalUnlock(h); }
                }
                finally { CloseClipboard(); }
            }
            Thread.Sleep(30);
        }
        return null;
    }

    /// <summary>A PNG of the monitor that holds the foreground window, scaled to at most FrameMaxWidth wide.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CaptureFrame()
    {
        var bounds = System.Windows.Forms.Screen.FromHandle(_lastHwnd).Bounds;
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        using var shot = new System.Drawing.Bitmap(bounds.Width, bounds.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var g = System.Drawing.Graphics.FromImage(shot))
            g.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);
        var file = Path.Combine(_dir!, "frames", $"frame-{_frameCount + 1:D4}.png");
        if (bounds.Width > FrameMaxWidth)
        {
            using var small = new System.Drawing.Bitmap(shot, FrameMaxWidth, (int)((long)bounds.Height * FrameMaxWidth / bounds.Width));
            small.Save(file, System.Drawing.Imaging.ImageFormat.Png);
        }
        else shot.Save(file, System.Drawing.Imaging.ImageFormat.Png);
        _frameCount++;
        Add(RecEventType.Screenshot, "screen", new Dictionary<string, string> { ["file"] = Path.GetFileName(file) });
    }

    private void DeleteTempFolder()
    {
        if (_dir == null) return;
        try { if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true); }
        catch (Exception ex) { LogService.Debug("Recording folder not removed: " + ex.Message); }
        _dir = null;
    }

    // ==================== Win32 ====================

    private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

    private const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
    private const int WM_QUIT = 0x0012, WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104;
    private const int WM_LBUTTONDOWN = 0x0201, WM_RBUTTONDOWN = 0x0204, WM_MBUTTONDOWN = 0x0207, WM_MOUSEWHEEL = 0x020A;
    private const uint CF_UNICODETEXT = 13;

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT { public POINT pt; public uint mouseData, flags, time; public IntPtr dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public IntPtr dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public POINT pt; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);
    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);
    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG lpMsg);
    [DllImport("user32.dll")]
    private static extern IntPtr DispatchMessage(ref MSG lpMsg);
    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint idThread, int msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, char[] lpString, int nMaxCount);
    [DllImport("user32.dll")]
    private static extern int GetWindowTextLength(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll")]
    private static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr hWndNewOwner);
    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();
    [DllImport("user32.dll")]
    private static extern IntPtr GetClipboardData(uint uFormat);
    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalLock(IntPtr hMem);
    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(IntPtr hMem);
}
