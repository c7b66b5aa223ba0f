namespace Quavefen.Platform.Capture;

/// <summary>
/// No new frame yet is a transient failure; Minimized names WindowMinimized.
/// </summary>
public enum CaptureStatus
{
    Ok, NoNewFrame, WindowMinimized, WindowGone, Blocked, Failed, DuplicationLost,
    TransientFailure = NoNewFrame, Minimized = WindowMinimized,
}

/// <summary>
/// Disposable, so whoever creates a backend ends it with Dispose.
/// </summary>
public interface ICaptureBackend : IDisposable
{
    string Name { get; }
    /// <summary>Start capturing the given window.</summary>
    void Start(nint hwnd);
    /// <summary>Timestamp of the newest frame the backend has, 0 if none.</summary>
    long LatestFrameTime { get; }
    /// <summary>Current client-area size in pixels.</summary>
    (int Width, int Height) ClientSize { get; }
    /// <summary>Copy the region out of the most recent frame into <paramref name="image"/>.</summary>
    CaptureStatus TryGetRegion(CaptureRect region, out CapturedImage image, double scale = 1.0);
    /// <summary>
    /// A running count, separate from LatestFrameTime.
    /// </summary>
    long FramesArrived { get; }
}
