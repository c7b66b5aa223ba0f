using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Quavefen.App.Infrastructure;

/// <summary>The Win32 side of the app's windows.</summary>
public static class NativeWindow
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    /// <summary>The window's handle, created now if the window was never shown.</summary>
    public static nint Handle(Window window) => new WindowInteropHelper(window).EnsureHandle();

    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>A dark title bar to match the app's dark theme.</summary>
    public static void UseDarkTitleBar(Window window)
    {
        var on = 1;
        DwmSetWindowAttribute(Handle(window), DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int));
    }
}
