/*
 * Captures a window's client area through DXGI Desktop Duplication of the monitor the window sits
 * on. Start finds the DXGI output whose monitor handle matches that window, builds a D3D11 device
 * on that output's adapter, and opens the duplication. Each TryGetRegion call then pumps at most
 * one new desktop frame into the ClientCrop, which crops it to the client area, and reads the
 * requested region back out. The Pump/Read and Dispose paths are serialized on _gate; the frame
 * time and frame count are published with Interlocked so the properties can read them without the
 * lock.
 */
using Vortice.Direct3D11;
using Vortice.DXGI;
using Quavefen.Core.Timing;
using Quavefen.Platform.Native;
using static Quavefen.Platform.Native.Win32;

namespace Quavefen.Platform.Capture;

public sealed class DxgiDuplicationCapture : ICaptureBackend
{
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDXGIOutputDuplication? _dup;
    private readonly ClientCrop _crop = new();
    /// <summary>
    /// Window handle given to Start; TryGetRegion checks it and passes it to the crop.
    /// </summary>
    private nint _hwnd;
    /// <summary>
    /// Desktop coordinates of the duplicated output, used to place the window's client area inside
    /// the full-output texture.
    /// </summary>
    private RECT _outputRect;
    /// <summary>
    /// Latest stored frame's time: LastPresentTime when nonzero, otherwise MonoClock.Now.
    /// </summary>
    private long _latestTime;
    private long _frames;
    private readonly object _gate = new();

    public string Name => "DXGI Desktop Duplication";
    public long LatestFrameTime => Interlocked.Read(ref _latestTime);
    public long FramesArrived => Interlocked.Read(ref _frames);
    public (int Width, int Height) ClientSize => _crop.ClientSize;

    public void Start(nint hwnd)
    {
        _hwnd = hwnd;
        // Physical-pixel DPI scope, so window and monitor coordinates are not scaled by DPI
        // virtualization while the output is matched.
        using var scope = Dpi.PhysicalPixels();
        var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint i = 0; factory.EnumAdapters1(i, out var adapter).Success; i++)
            {
                using var adapter1 = adapter;
                for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
                {
                    using var o1 = output;
                    if (output.Description.Monitor != monitor) continue;
                    var flags = DeviceCreationFlags.BgraSupport;
                    // DriverType.Unknown goes with passing an explicit adapter, so the device
                    // lives on the adapter that owns the window's output, which duplication needs.
                    D3D11.D3D11CreateDevice(adapter, Vortice.Direct3D.DriverType.Unknown, flags,
                            new[] { Vortice.Direct3D.FeatureLevel.Level_11_0 }, out _device).CheckError();
                    _context = _device!.ImmediateContext;
                    using var out1 = output.QueryInterface<IDXGIOutput1>();
                    _dup = out1.DuplicateOutput(_device);
                    var dc = output.Description.DesktopCoordinates;
                    _outputRect = new RECT { Left = dc.Left, Top = dc.Top, Right = dc.Right, Bottom = dc.Bottom };
                    return;
                }
            }
            // Reached only when no adapter has an output on the window's monitor; the catch filter
            // lets this exception through unwrapped.
            throw new CaptureUnavailableException("no DXGI output found for the window's monitor");
        }
        catch (Exception e) when (e is not CaptureUnavailableException)
        {
            // Frees whatever was created before the failure, so a half-started instance holds no
            // device or duplication.
            Dispose();
            throw new CaptureUnavailableException("DXGI Desktop Duplication unavailable: " + e.Message, e);
        }
    }

    private void Pump()
    {
        if (_dup is null || _device is null || _context is null) return;
        // A zero timeout makes this a non-blocking poll; a timeout result just means nothing
        // changed since the last frame.
        var r = _dup.AcquireNextFrame(0, out var info, out var res);
        // A lost duplication is thrown on purpose so TryGetRegion can report DuplicationLost;
        // other failures below are treated as no new frame.
        if (r == Vortice.DXGI.ResultCode.AccessLost) r.CheckError();
        if (r.Failure) return; // Unavailable = no new frame
        try
        {
            // Zero present time means only the pointer changed, so the stored image stays. The
            // very first frame is still stored so the crop has something to read.
            if (info.LastPresentTime == 0 && _crop.HasFrame) return; // pointer-only update
            using var tex = res!.QueryInterface<ID3D11Texture2D>();
            using var scope = Dpi.PhysicalPixels();
            if (!_crop.Store(_device, _context, tex, _hwnd, _outputRect.Left, _outputRect.Top, _outputRect.Width, _outputRect.Height)) return;
            var pt = info.LastPresentTime;
            // Example: LastPresentTime 0 on the first frame, so the time comes from MonoClock.Now
            // instead.
            Interlocked.Exchange(ref _latestTime, pt > 0 ? pt : MonoClock.Now);
            Interlocked.Increment(ref _frames);
        }
        finally { res?.Dispose(); _dup.ReleaseFrame(); }
    }

    public CaptureStatus TryGetRegion(CaptureRect region, out CapturedImage? image, double scale = 1.0)
    {
        image = null;
        // Window state is checked before taking the lock, so a closed or minimized window is
        // reported without touching the device.
        if (!IsWindow(_hwnd)) return CaptureStatus.WindowGone;
        if (IsIconic(_hwnd)) return CaptureStatus.WindowMinimized;
        lock (_gate)
        {
            try { Pump(); }
            catch (SharpGen.Runtime.SharpGenException) { return CaptureStatus.DuplicationLost; }

            // Null after Dispose, or after a failed Start, so the read becomes a harmless
            // no-new-frame result.
            if (_device is null || _context is null) return CaptureStatus.NoNewFrame;
            return _crop.Read(_device, _context, region, scale, LatestFrameTime, out image);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // The duplication goes first and the device last, since the duplication and the crop's
            // resources were made from the device. Nulling the fields turns later Pump calls into
            // no-ops.
            _dup?.Dispose(); _crop.Dispose(); _context?.Dispose(); _device?.Dispose();
            _dup = null; _context = null; _device = null;
        }
    }
}
