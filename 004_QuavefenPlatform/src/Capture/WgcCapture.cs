using System.Runtime.InteropServices;
using Quavefen.Core.Timing;
using Quavefen.Platform.Native;
using Vortice.Direct3D11;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;
using static Quavefen.Platform.Native.Win32;

namespace Quavefen.Platform.Capture;

/// <summary>
/// Windows.Graphics.Capture of one window: frames arrive on a free-threaded frame pool, and the
/// client area of the newest one is kept on the GPU until TryGetRegion copies a region out.
/// Captures the window itself, so windows on top of it don't get in.
/// </summary>
public sealed class WgcCapture : ICaptureBackend
{
    private static readonly Guid GraphicsCaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private const DirectXPixelFormat Format = DirectXPixelFormat.B8G8R8A8UIntNormalized;
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

    private readonly object _gate = new();
    private nint _hwnd;
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDirect3DDevice? _winrtDevice;
    private GraphicsCaptureItem? _item;
    private Direct3D11CaptureFramePool? _pool;
    private GraphicsCaptureSession? _session;
    private Windows.Graphics.SizeInt32 _poolSize;
    private ID3D11Texture2D? _latest, _staging;
    private int _latestW, _latestH;
    private long _latestTime, _frames;

    public string Name => "Windows Graphics Capture";
    public long LatestFrameTime => Interlocked.Read(ref _latestTime);
    public long FramesArrived => Interlocked.Read(ref _frames);
    public (int Width, int Height) ClientSize { get; private set; }

    public void Start(nint hwnd)
    {
        _hwnd = hwnd;
        if (!GraphicsCaptureSession.IsSupported()) throw new CaptureUnavailableException("Windows Graphics Capture is not supported here");
        try
        {
            D3D11.D3D11CreateDevice(null, Vortice.Direct3D.DriverType.Hardware, DeviceCreationFlags.BgraSupport,
                new[] { Vortice.Direct3D.FeatureLevel.Level_11_0 }, out _device).CheckError();
            _context = _device!.ImmediateContext;
            using (var dxgi = _device.QueryInterface<Vortice.DXGI.IDXGIDevice>())
            {
                Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var inspectable));
                _winrtDevice = MarshalInterface<IDirect3DDevice>.FromAbi(inspectable);
                Marshal.Release(inspectable);
            }
            var interop = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem").AsInterface<IGraphicsCaptureItemInterop>();
            var itemPtr = interop.CreateForWindow(hwnd, GraphicsCaptureItemIid);
            _item = GraphicsCaptureItem.FromAbi(itemPtr);
            Marshal.Release(itemPtr);
            _poolSize = _item.Size;
            _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(_winrtDevice, Format, 2, _poolSize);
            _pool.FrameArrived += OnFrameArrived;
            _session = _pool.CreateCaptureSession(_item);
            _session.IsCursorCaptureEnabled = false;
            _session.StartCapture();
        }
        catch (Exception e) when (e is not CaptureUnavailableException)
        {
            Dispose();
            throw new CaptureUnavailableException("Windows Graphics Capture failed: " + e.Message, e);
        }
    }

    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        using var frame = sender.TryGetNextFrame();
        if (frame is null) return;
        lock (_gate)
        {
            if (_device is null || _context is null || _winrtDevice is null) return;
            // The window was resized: the pool follows with its next frames.
            if (frame.ContentSize.Width != _poolSize.Width || frame.ContentSize.Height != _poolSize.Height)
            {
                _poolSize = frame.ContentSize;
                sender.Recreate(_winrtDevice, Format, 2, _poolSize);
            }
            var access = frame.Surface.As<IDirect3DDxgiInterfaceAccess>();
            using var tex = new ID3D11Texture2D(access.GetInterface(typeof(ID3D11Texture2D).GUID));

            using var scope = Dpi.PhysicalPixels();
            // The frame covers the window's visible bounds; the client area sits inside them.
            if (DwmGetWindowAttribute(_hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT bounds, Marshal.SizeOf<RECT>()) != 0) return;
            GetClientRect(_hwnd, out var client);
            var origin = new POINT(); ClientToScreen(_hwnd, ref origin);
            int ox = origin.X - bounds.Left, oy = origin.Y - bounds.Top;
            int cw = Math.Min(client.Width, frame.ContentSize.Width - ox), ch = Math.Min(client.Height, frame.ContentSize.Height - oy);
            if (ox < 0 || oy < 0 || cw <= 0 || ch <= 0) return;
            ClientSize = (client.Width, client.Height);
            if (_latest is null || _latestW != cw || _latestH != ch)
            {
                _latest?.Dispose();
                _latest = _device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)cw, Height = (uint)ch, MipLevels = 1, ArraySize = 1,
                    Format = Vortice.DXGI.Format.B8G8R8A8_UNorm, SampleDescription = new(1, 0),
                    Usage = ResourceUsage.Default, BindFlags = BindFlags.None,
                });
                _latestW = cw; _latestH = ch;
            }
            _context.CopySubresourceRegion(_latest, 0, 0, 0, 0, tex, 0,
                new Vortice.Mathematics.Box { Left = ox, Top = oy, Right = ox + cw, Bottom = oy + ch, Front = 0, Back = 1 });
            Interlocked.Exchange(ref _latestTime, MonoClock.Now);
            Interlocked.Increment(ref _frames);
        }
    }

    public CaptureStatus TryGetRegion(CaptureRect region, out CapturedImage? image, double scale = 1.0)
    {
        image = null;
        if (!IsWindow(_hwnd)) return CaptureStatus.WindowGone;
        if (IsIconic(_hwnd)) return CaptureStatus.WindowMinimized;
        lock (_gate)
        {
            if (_latest is null || _device is null || _context is null) return CaptureStatus.NoNewFrame;
            var r = (region.IsEmpty ? new CaptureRect(0, 0, _latestW, _latestH) : region).Clamp(_latestW, _latestH);
            if (r.IsEmpty) return CaptureStatus.Failed;
            if (_staging is null || _staging.Description.Width < r.Width || _staging.Description.Height < r.Height)
            {
                _staging?.Dispose();
                _staging = _device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)Math.Max(r.Width, 64), Height = (uint)Math.Max(r.Height, 64), MipLevels = 1, ArraySize = 1,
                    Format = Vortice.DXGI.Format.B8G8R8A8_UNorm, SampleDescription = new(1, 0),
                    Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read,
                });
            }
            _context.CopySubresourceRegion(_staging, 0, 0, 0, 0, _latest, 0,
                new Vortice.Mathematics.Box { Left = r.X, Top = r.Y, Right = r.X + r.Width, Bottom = r.Y + r.Height, Front = 0, Back = 1 });
            var map = _context.Map(_staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
            try { image = ImageOps.FromMapped(map.DataPointer, (int)map.RowPitch, r.Width, r.Height, scale, LatestFrameTime, r, ClientSize.Width, ClientSize.Height); }
            finally { _context.Unmap(_staging, 0); }
        }
        return CaptureStatus.Ok;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _session?.Dispose(); _pool?.Dispose();
            _latest?.Dispose(); _staging?.Dispose(); _context?.Dispose(); _device?.Dispose();
            _session = null; _pool = null; _item = null; _winrtDevice = null;
            _latest = _staging = null; _context = null; _device = null;
        }
    }

    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        nint CreateForWindow(nint window, in Guid iid);
        nint CreateForMonitor(nint monitor, in Guid iid);
    }

    [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        nint GetInterface(in Guid iid);
    }

    [DllImport("d3d11.dll")] private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);
}
