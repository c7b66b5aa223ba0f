namespace Quavefen.Platform.Capture;

/// <summary>Recoverable: this backend cannot capture the current window; try another one.</summary>
public sealed class CaptureUnavailableException : Exception
{
    /// <summary>
    /// Callers catch this type to move on to the next backend instead of failing.
    /// </summary>
    public CaptureUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}
