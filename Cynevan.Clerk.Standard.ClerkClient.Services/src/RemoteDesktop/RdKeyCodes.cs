/*
 * Looks up a browser KeyboardEvent.code string in a fixed table and returns its Set-1 scan code
 * and extended flag, which RdKeyInput uses to build an RdKey. Keys missing from the table report
 * no scan code, so the key is sent with its virtual key and the caller's extended flag alone.
 */
using System.Collections.Generic;

namespace Cynevan.Clerk.Standard.ClerkClient.Services.RemoteDesktop;

/// <summary>
/// Maps browser <c>KeyboardEvent.code</c> (physical key) to a Set-1 <b>scan code</b>
/// for <c>SendInput(KEYEVENTF_SCANCODE)</c>. VK+scan together make Windows report the
/// intended character/shortcut and match apps that use low-level keyboard hooks.
/// </summary>
public static class RdKeyCodes
{
    /// <summary>code → (scan, extended). Unlisted keys return scan 0 (fall back to VK+extended).</summary>
    private static readonly Dictionary<string, (ushort Scan, bool Extended)> Map = new()
    {
        ["Escape"] = (0x01, false),
        ["Digit1"] = (0x02, false), ["Digit2"] = (0x03, false), ["Digit3"] = (0x04, false),
        ["Digit4"] = (0x05, false), ["Digit5"] = (0x06, false), ["Digit6"] = (0x07, false),
        ["Digit7"] = (0x08, false), ["Digit8"] = (0x09, false), ["Digit9"] = (0x0A, false),
        ["Digit0"] = (0x0B, false), ["Minus"] = (0x0C, false), ["Equal"] = (0x0D, false),
        ["Backspace"] = (0x0E, false), ["Tab"] = (0x0F, false),
        ["KeyQ"] = (0x10, false), ["KeyW"] = (0x11, false), ["KeyE"] = (0x12, false), ["KeyR"] = (0x13, false),
        ["KeyT"] = (0x14, false), ["KeyY"] = (0x15, false), ["KeyU"] = (0x16, false), ["KeyI"] = (0x17, false),
        ["KeyO"] = (0x18, false), ["KeyP"] = (0x19, false),
        ["BracketLeft"] = (0x1A, false), ["BracketRight"] = (0x1B, false), ["Enter"] = (0x1C, false),
        ["ControlLeft"] = (0x1D, false),
        ["KeyA"] = (0x1E, false), ["KeyS"] = (0x1F, false), ["KeyD"] = (0x20, false), ["KeyF"] = (0x21, false),
        ["KeyG"] = (0x22, false), ["KeyH"] = (0x23, false), ["KeyJ"] = (0x24, false), ["KeyK"] = (0x25, false),
        ["KeyL"] = (0x26, false), ["Semicolon"] = (0x27, false), ["Quote"] = (0x28, false), ["Backquote"] = (0x29, false),
        ["ShiftLeft"] = (0x2A, false), ["Backslash"] = (0x2B, false),
        ["IntlBackslash"] = (0x56, false),
        ["KeyZ"] = (0x2C, false), ["KeyX"] = (0x2D, false), ["KeyC"] = (0x2E, false), ["KeyV"] = (0x2F, false),
        ["KeyB"] = (0x30, false), ["KeyN"] = (0x31, false), ["KeyM"] = (0x32, false),
        ["Comma"] = (0x33, false), ["Period"] = (0x34, false), ["Slash"] = (0x35, false),
        ["ShiftRight"] = (0x36, false), ["AltLeft"] = (0x38, false), ["Space"] = (0x39, false),
        ["CapsLock"] = (0x3A, false),
        ["F1"] = (0x3B, false), ["F2"] = (0x3C, false), ["F3"] = (0x3D, false), ["F4"] = (0x3E, false),
        ["F5"] = (0x3F, false), ["F6"] = (0x40, false), ["F7"] = (0x41, false), ["F8"] = (0x42, false),
        ["F9"] = (0x43, false), ["F10"] = (0x44, false),
        ["F11"] = (0x57, false), ["F12"] = (0x58, false),
        ["F13"] = (0x64, false), ["F14"] = (0x65, false), ["F15"] = (0x66, false),
        ["F16"] = (0x67, false), ["F17"] = (0x68, false), ["F18"] = (0x69, false),
        ["F19"] = (0x6A, false), ["F20"] = (0x6B, false), ["F21"] = (0x6C, false),
        ["F22"] = (0x6D, false), ["F23"] = (0x6E, false), ["F24"] = (0x76, false),
        ["NumLock"] = (0x45, false), ["ScrollLock"] = (0x46, false),
        ["Numpad7"] = (0x47, false), ["Numpad8"] = (0x48, false), ["Numpad9"] = (0x49, false),
        ["NumpadSubtract"] = (0x4A, false),
        ["Numpad4"] = (0x4B, false), ["Numpad5"] = (0x4C, false), ["Numpad6"] = (0x4D, false),
        ["NumpadAdd"] = (0x4E, false),
        ["Numpad1"] = (0x4F, false), ["Numpad2"] = (0x50, false), ["Numpad3"] = (0x51, false), ["Numpad0"] = (0x52, false),
        ["NumpadDecimal"] = (0x53, false), ["NumpadEqual"] = (0x59, false), ["NumpadComma"] = (0x7E, false),
        ["NumpadEnter"] = (0x1C, true),
        ["ControlRight"] = (0x1D, true),
        ["NumpadDivide"] = (0x35, true),
        ["PrintScreen"] = (0x37, true),
        ["AltRight"] = (0x38, true),
        ["Home"] = (0x47, true), ["ArrowUp"] = (0x48, true), ["PageUp"] = (0x49, true),
        ["ArrowLeft"] = (0x4B, true), ["ArrowRight"] = (0x4D, true),
        ["End"] = (0x4F, true), ["ArrowDown"] = (0x50, true), ["PageDown"] = (0x51, true),
        ["Insert"] = (0x52, true), ["Delete"] = (0x53, true),
        ["MetaLeft"] = (0x5B, true), ["MetaRight"] = (0x5C, true), ["ContextMenu"] = (0x5D, true),
        ["KanaMode"] = (0x70, false), ["Lang1"] = (0x72, false), ["Lang2"] = (0x71, false),
        ["Convert"] = (0x79, false), ["NonConvert"] = (0x7B, false),
        ["IntlRo"] = (0x73, false), ["IntlYen"] = (0x7D, false),
    };

    /// <summary>
    /// The lookup uses the dictionary's default ordinal comparer, so code must match the table's
    /// spelling exactly, including case; "keya" finds nothing.
    /// </summary>
    public static bool TryFromCode(string? code, out ushort scan, out bool extended)
    {
        // Null and empty strings are rejected before the lookup, since Dictionary.TryGetValue
        // throws on a null key.
        if (!string.IsNullOrEmpty(code) && Map.TryGetValue(code, out var hit))
        {
            // The extended bit is what separates keys that share a scan code. Enter and
            // NumpadEnter both give 0x1C, but only NumpadEnter returns extended true; ControlLeft
            // and ControlRight share 0x1D in the same way.
            scan = hit.Scan;
            extended = hit.Extended;
            return true;
        }
        // On a miss both outputs are zero or false, so callers can use them without checking the
        // return value; scan 0 is what RdKey treats as no scan code.
        scan = 0;
        extended = false;
        return false;
    }

    /// <summary>
    /// Drops the extended flag, so ArrowLeft returns 0x4B, the same value as Numpad4. Use
    /// TryFromCode when the extended bit matters.
    /// </summary>
    public static ushort ScanFromCode(string? code) => TryFromCode(code, out var scan, out _) ? scan : (ushort)0;
}
