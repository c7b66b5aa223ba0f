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
    /// <summary>
    /// CreateForWindow is asked for the item through this interface id, and FromAbi below wraps the
    /// pointer it returns.
    /// </summary>
    private static readonly Guid GraphicsCaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private const DirectXPixelFormat Format = DirectXPixelFormat.B8G8R8A8UIntNormalized;

    private readonly object _gate = new();
    private nint _hwnd;
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDirect3DDevice? _winrtDevice;
    private GraphicsCaptureItem? _item;
    private Direct3D11CaptureFramePool? _pool;
    private GraphicsCaptureSession? _session;
    private Windows.Graphics.SizeInt32 _poolSize;
    private readonly ClientCrop _crop = new();
    private long _latestTime, _frames;

    public string Name => "Windows Graphics Capture";
    public long LatestFrameTime => Interlocked.Read(ref _latestTime);
    public long FramesArrived => Interlocked.Read(ref _frames);
    public (int Width, int Height) ClientSize => _crop.ClientSize;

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
                // The raw pointer returned by the call is released once FromAbi has wrapped it.
                Marshal.Release(inspectable);
            }
            var interop = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem").AsInterface<IGraphicsCaptureItemInterop>();
            var itemPtr = interop.CreateForWindow(hwnd, GraphicsCaptureItemIid);
            _item = GraphicsCaptureItem.FromAbi(itemPtr);
            Marshal.Release(itemPtr);
            _poolSize = _item.Size;
            // A free-threaded pool raises FrameArrived on a worker thread, which is why the
            // handler takes _gate. The pool holds two buffers.
            _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(_winrtDevice, Format, 2, _poolSize);
            _pool.FrameArrived += OnFrameArrived;
            _session = _pool.CreateCaptureSession(_item);
            // The cursor is kept out of the frames.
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
        // TryGetNextFrame can return null when no frame is waiting. The frame is disposed when the
        // handler ends, which gives its buffer back to the pool.
        using var frame = sender.TryGetNextFrame();
        if (frame is null) return;
        lock (_gate)
        {
            // Frames that arrive after Dispose find null fields and are dropped.
            if (_device is null || _context is null || _winrtDevice is null) return;
            // The window was resized: the pool follows with its next frames.
            if (frame.ContentSize.Width != _poolSize.Width || frame.ContentSize.Height != _poolSize.Height)
            {
                _poolSize = frame.ContentSize;
                // Only later frames get the new size; this frame is still cropped at its own
                // ContentSize.
                sender.Recreate(_winrtDevice, Format, 2, _poolSize);
            }
            var access = frame.Surface.As<IDirect3DDxgiInterfaceAccess>();
            using var tex = new ID3D11Texture2D(access.GetInterface(typeof(ID3D11Texture2D).GUID));

            using var scope = Dpi.PhysicalPixels();
            // The frame covers the window's visible bounds; the client area sits inside them.
            if (DwmGetWindowAttributeRect(_hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT bounds, Marshal.SizeOf<RECT>()) != 0) return;
            if (!_crop.Store(_device, _context, tex, _hwnd, bounds.Left, bounds.Top, frame.ContentSize.Width, frame.ContentSize.Height)) return;
            // The arrival time comes from the local clock, because this backend uses no present
            // time.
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
            // No pump is needed here, because the handler pushes frames into _crop as they arrive.
            if (_device is null || _context is null) return CaptureStatus.NoNewFrame;
            return _crop.Read(_device, _context, region, scale, LatestFrameTime, out image);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // The session and pool are closed first. A handler that is already running waits on
            // _gate and then finds null fields.
            _session?.Dispose(); _pool?.Dispose();
            _crop.Dispose(); _context?.Dispose(); _device?.Dispose();
            _session = null; _pool = null; _item = null; _winrtDevice = null;
            _context = null; _device = null;
        }
    }

    /// <summary>
    /// Members must stay in the native vtable order, so they cannot be reordered or removed.
    /// </summary>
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

    /// <summary>
    /// The call returns an HRESULT, which Start turns into an exception through
    /// ThrowExceptionForHR.
    /// </summary>
    [DllImport("d3d11.dll")] private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);
}
