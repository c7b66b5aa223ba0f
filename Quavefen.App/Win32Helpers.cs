/*
 * Tells whether a handle still names a visible, non-minimized window.
 */
using Quavefen.Platform.Native;

namespace Quavefen.App;

internal static class Win32Helpers
{
    public static bool IsVisibleGame(nint hwnd) =>
        Win32.IsWindow(hwnd) && !Win32.IsIconic(hwnd) && Win32.IsWindowVisible(hwnd);
}
