/*
 * Grabs a window's client area from the screen with a GDI BitBlt on every call, so it returns
 * whatever is showing at that spot, including anything on top of the window. It keeps no GDI
 * objects between calls: each TryGetRegion creates the screen DC, a memory DC and a 32-bit
 * top-down DIB section. It copies the pixels out through ImageOps.FromMapped and frees all of
 * those objects in a finally block.
 */
using System.Runtime.InteropServices;
using Quavefen.Core.Timing;
using Quavefen.Platform.Native;
using static Quavefen.Platform.Native.Dpi;
using static Quavefen.Platform.Native.Win32;

namespace Quavefen.Platform.Capture;

/// <summary>
/// BitBlt from the screen DC (SRCCOPY | CAPTUREBLT) over the window's client area - captures what
/// is visible on screen at that spot, including anything that sits on top of the window.
/// </summary>
public sealed class GdiRegionCapture : ICaptureBackend
{
    private nint _hwnd;
    private long _frames;

    public string Name => "GDI screen region";
    /// <summary>
    /// Every call reads the screen afresh, so the latest frame time is simply the current clock.
    /// </summary>
    public long LatestFrameTime => MonoClock.Now;
    public long FramesArrived => _frames;
    /// <summary>
    /// Refreshed from GetClientRect on each TryGetRegion that gets past the window checks.
    /// </summary>
    public (int Width, int Height) ClientSize { get; private set; }

    public void Start(nint hwnd) { _hwnd = hwnd; }

    public CaptureStatus TryGetRegion(CaptureRect region, out CapturedImage? image, double scale = 1.0)
    {
        image = null;
        if (!IsWindow(_hwnd)) return CaptureStatus.WindowGone;
        if (IsIconic(_hwnd)) return CaptureStatus.WindowMinimized;
        using var dpi = PhysicalPixels();
        GetClientRect(_hwnd, out var cr);
        ClientSize = (cr.Width, cr.Height);
        var origin = new POINT(); ClientToScreen(_hwnd, ref origin);
        // An empty region means the whole client area. Either way, the clamp keeps the copy inside
        // the client rectangle, and a region wholly outside it becomes Failed.
        var want = region.IsEmpty ? new CaptureRect(0, 0, cr.Width, cr.Height) : region;
        var r = want.Clamp(cr.Width, cr.Height);
        if (r.IsEmpty) return CaptureStatus.Failed;

        // Timestamp taken before the blit, so it marks when the read started.
        long ts = MonoClock.Now;

        nint screenDc = GetDC(0);
        nint memDc = CreateCompatibleDC(screenDc);
        // A 40-byte BITMAPINFOHEADER with negative height gives a top-down DIB, whose rows run in
        // the same order FromMapped reads. At 32 bits per pixel each row is exactly Width*4 bytes,
        // which is the pitch passed below.
        var bmi = new BITMAPINFO { biSize = 40, biWidth = r.Width, biHeight = -r.Height, biPlanes = 1, biBitCount = 32 };
        nint bmp = CreateDIBSection(memDc, ref bmi, 0 /*DIB_RGB_COLORS*/, out nint bits, 0, 0);
        nint old = SelectObject(memDc, bmp);
        try
        {
            // Source position is the client origin in screen coordinates plus the region offset;
            // the finally still frees everything on failure.
            if (!BitBlt(memDc, 0, 0, r.Width, r.Height, screenDc, origin.X + r.X, origin.Y + r.Y, SRCCOPY | CAPTUREBLT)) return CaptureStatus.Failed;
            // Pixels are copied out of the DIB memory here, before the finally deletes the bitmap
            // that owns it.
            image = ImageOps.FromMapped(bits, r.Width * 4, r.Width, r.Height, scale, ts, r, cr.Width, cr.Height);
            _frames++;
        }
        finally
        {
            // The original bitmap is selected back first, since a bitmap still selected into a DC
            // should not be deleted.
            SelectObject(memDc, old);
            DeleteObject(bmp);
            DeleteDC(memDc);
            ReleaseDC(0, screenDc);
        }
        return CaptureStatus.Ok;
    }

    /// <summary>
    /// No native resources outlive a call, so there is nothing to release.
    /// </summary>
    public void Dispose() { }

    [DllImport("user32.dll")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(nint dst, int x, int y, int w, int h, nint src, int sx, int sy, uint rop);
    [DllImport("gdi32.dll")] private static extern nint CreateDIBSection(nint dc, ref BITMAPINFO bmi, uint usage, out nint bits, nint section, uint offset);
    private const uint SRCCOPY = 0x00CC0020, CAPTUREBLT = 0x40000000;
    /// <summary>
    /// Only the header part of BITMAPINFO; no color table is needed at 32 bits per pixel.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct BITMAPINFO
    {
        public int biSize, biWidth, biHeight; public short biPlanes, biBitCount; public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }
}
