using Vortice.Direct3D11;
using static Quavefen.Platform.Native.Win32;

namespace Quavefen.Platform.Capture;

/// <summary>
/// The GPU copy of a window's client area that the frame-based backends keep between frames, and
/// the read back of a region of it. Callers hold their own lock and a DPI scope around Store.
/// </summary>
internal sealed class ClientCrop : IDisposable
{
    private ID3D11Texture2D? _latest;
    private ID3D11Texture2D? _staging;
    private int _latestW, _latestH;

    public bool HasFrame => _latest is not null;
    public (int Width, int Height) ClientSize { get; private set; }

    /// <summary>
    /// Copies the client area of hwnd out of a frame whose top-left corner is at (left, top) on the
    /// screen and which is width × height large; false when the client area is not inside the
    /// frame, and then the previous crop is kept.
    /// </summary>
    public bool Store(ID3D11Device device, ID3D11DeviceContext context, ID3D11Texture2D frame, nint hwnd,
                      int left, int top, int width, int height)
    {
        GetClientRect(hwnd, out var client);
        var origin = new POINT(); ClientToScreen(hwnd, ref origin);
        // Client origin relative to the frame; e.g. frame left 1920, client origin 2020
        // gives ox = 100.
        int ox = origin.X - left, oy = origin.Y - top;
        // Width is cut at the frame's right edge so the copy box never leaves the frame.
        int cw = Math.Min(client.Width, width - ox);
        int ch = Math.Min(client.Height, height - oy);
        // Skipped when the client area starts left of or above the frame or lies wholly
        // outside it.
        if (ox < 0 || oy < 0 || cw <= 0 || ch <= 0) return false;
        ClientSize = (client.Width, client.Height);

        // The cached texture is rebuilt only when the visible client size changes, so steady
        // frames reuse it.
        if (_latest is null || _latestW != cw || _latestH != ch)
        {
            _latest?.Dispose();
            _latest = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)cw, Height = (uint)ch, MipLevels = 1, ArraySize = 1,
                Format = Vortice.DXGI.Format.B8G8R8A8_UNorm, SampleDescription = new(1, 0),
                Usage = ResourceUsage.Default, BindFlags = BindFlags.None
            });
            _latestW = cw; _latestH = ch;
        }
        context.CopySubresourceRegion(_latest!, 0, 0, 0, 0, frame, 0,
            new Vortice.Mathematics.Box { Left = ox, Top = oy, Right = ox + cw, Bottom = oy + ch, Front = 0, Back = 1 });
        return true;
    }

    /// <summary>Reads a region of the kept crop; an empty region means the whole crop.</summary>
    public CaptureStatus Read(ID3D11Device device, ID3D11DeviceContext context, CaptureRect region, double scale,
                              long frameTime, out CapturedImage? image)
    {
        image = null;
        if (_latest is null) return CaptureStatus.NoNewFrame;
        var cr = region.IsEmpty ? new CaptureRect(0, 0, _latestW, _latestH) : region;
        var r = cr.Clamp(_latestW, _latestH);
        if (r.IsEmpty) return CaptureStatus.Failed;

        // staging sized to the request
        if (_staging is null || _staging.Description.Width < r.Width || _staging.Description.Height < r.Height)
        {
            _staging?.Dispose();
            _staging = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)Math.Max(r.Width, 64), Height = (uint)Math.Max(r.Height, 64), MipLevels = 1, ArraySize = 1,
                Format = Vortice.DXGI.Format.B8G8R8A8_UNorm, SampleDescription = new(1, 0),
                Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read
            });
        }
        context.CopySubresourceRegion(_staging!, 0, 0, 0, 0, _latest!, 0,
            new Vortice.Mathematics.Box { Left = r.X, Top = r.Y, Right = r.X + r.Width, Bottom = r.Y + r.Height, Front = 0, Back = 1 });
        var map = context.Map(_staging!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        // RowPitch can exceed Width*4, so it is passed through rather than assumed.
        try { image = ImageOps.FromMapped(map.DataPointer, (int)map.RowPitch, r.Width, r.Height, scale, frameTime, r, ClientSize.Width, ClientSize.Height); }
        finally { context.Unmap(_staging!, 0); }
        return CaptureStatus.Ok;
    }

    public void Dispose()
    {
        _latest?.Dispose(); _staging?.Dispose();
        _latest = _staging = null;
    }
}
