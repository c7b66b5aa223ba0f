using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Quavefen.App.Infrastructure;

/// <summary>
/// A system-wide hotkey on a window, written as the settings hold it: German key names joined by
/// "+", such as "Strg+Umschalt+F9". At least one modifier is required, so the hotkey never takes a
/// plain key away from the game.
/// </summary>
public sealed class GlobalHotkey : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_WIN = 0x8, MOD_NOREPEAT = 0x4000;
    private static int s_ids = 0x5100;

    private readonly nint _hwnd;
    private readonly int _id = Interlocked.Increment(ref s_ids);
    private readonly Action _action;
    private readonly HwndSource? _source;

    public string Gesture { get; }
    public bool IsRegistered { get; }

    public GlobalHotkey(nint hwnd, string gesture, Action action)
    {
        _hwnd = hwnd;
        _action = action;
        Gesture = gesture;
        if (!TryParse(gesture, out var modifiers, out var key)) return;
        IsRegistered = RegisterHotKey(hwnd, _id, modifiers | MOD_NOREPEAT, key);
        if (!IsRegistered) return;
        _source = HwndSource.FromHwnd(hwnd);
        _source?.AddHook(WndProc);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && wParam == _id)
        {
            handled = true;
            _action();
        }
        return 0;
    }

    private static readonly Dictionary<string, uint> Modifiers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Strg"] = MOD_CONTROL, ["Ctrl"] = MOD_CONTROL, ["Umschalt"] = MOD_SHIFT, ["Shift"] = MOD_SHIFT,
        ["Alt"] = MOD_ALT, ["Win"] = MOD_WIN,
    };

    private static readonly Dictionary<string, uint> NamedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Leertaste"] = 0x20, ["Space"] = 0x20, ["Pause"] = 0x13, ["Rollen"] = 0x91, ["Druck"] = 0x2C,
        ["Einfg"] = 0x2D, ["Entf"] = 0x2E, ["Pos1"] = 0x24, ["Ende"] = 0x23, ["BildAuf"] = 0x21, ["BildAb"] = 0x22,
    };

    /// <summary>The Win32 modifier flags and virtual key of a gesture; false when it is not one.</summary>
    public static bool TryParse(string? gesture, out uint modifiers, out uint key)
    {
        modifiers = 0;
        key = 0;
        if (string.IsNullOrWhiteSpace(gesture)) return false;
        var parts = gesture.Split('+', StringSplitOptions.TrimEntries);
        foreach (var part in parts[..^1])
        {
            if (!Modifiers.TryGetValue(part, out var flag) || (modifiers & flag) != 0) return false;
            modifiers |= flag;
        }
        var last = parts[^1];
        if (last.Length == 1 && char.IsAsciiLetterOrDigit(last[0])) key = char.ToUpperInvariant(last[0]);
        else if (last.Length is 2 or 3 && (last[0] is 'F' or 'f') && int.TryParse(last[1..], out var f) && f is >= 1 and <= 24) key = (uint)(0x70 + f - 1);
        else if (NamedKeys.TryGetValue(last, out var named)) key = named;
        return key != 0 && modifiers != 0;
    }

    public void Dispose()
    {
        _source?.RemoveHook(WndProc);
        if (IsRegistered) UnregisterHotKey(_hwnd, _id);
    }

    [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint hwnd, int id);
}
