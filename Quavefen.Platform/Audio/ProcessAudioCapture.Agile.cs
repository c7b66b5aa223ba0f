using System.Runtime.InteropServices;

namespace Quavefen.Platform.Audio;

public sealed partial class ProcessAudioCapture
{
    /// <summary>Marks the completion handler as free-threaded, so the activation can call it back
    /// from any apartment.</summary>
    [ComImport, Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAgileObject { }
}
