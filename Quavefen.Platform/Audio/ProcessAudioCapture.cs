/*
 * Records the audio that one process renders into a 48 kHz stereo 16-bit WAV file. StartAsync
 * activates a process-loopback audio client, and the private constructor initializes it, fetches
 * the capture service, binds an event and writes a 44-byte placeholder header. A background thread
 * then waits on that event, drains every pending packet, and places each one on the timeline using
 * its performance-counter timestamp. Gaps are filled with zeros. Stop ends the thread, stops the
 * client and rewrites the header with the final data size, then rethrows any error the thread
 * recorded.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Quavefen.Platform.Audio;

/// Captures ONE process' outbound audio via WASAPI process loopback
/// (ActivateAudioInterfaceAsync on "VAD\Process_Loopback"). Uses the plain
/// IAudioClient interface (not IAudioClient2), a 16-bit PCM request format
/// with stream-side conversion, and writes silent packets (flag 0x2) as zeros.
/// Output is a 48 kHz stereo s16le WAV at the given path.
public sealed partial class ProcessAudioCapture : IDisposable
{
    public const int SampleRate = 48000;
    public const int Channels = 2;
    /// <summary>
    /// Two channels of two bytes each make one frame four bytes.
    /// </summary>
    private const int BlockAlign = 4;

    private readonly IAudioClient _client;
    private readonly IAudioCaptureClient _capture;
    private readonly FileStream _file;
    private readonly IntPtr _event;
    private readonly Thread _thread;
    private volatile bool _stop;
    /// <summary>
    /// Frames written so far, counting both captured frames and inserted silence; Recorded reads it
    /// with Interlocked while the capture thread adds to it.
    /// </summary>
    private long _frames;
    /// <summary>
    /// Timestamp of the first packet; every later position is measured from it.
    /// </summary>
    private long? _qpc0;
    /// <summary>
    /// Set by the capture thread when it fails, and thrown to the caller from Stop.
    /// </summary>
    private Exception? _error;

    public DateTimeOffset? StartedAt { get; private set; }
    public TimeSpan Recorded => TimeSpan.FromSeconds(Interlocked.Read(ref _frames) / (double)SampleRate);

    private ProcessAudioCapture(IAudioClient client, string path)
    {
        _client = client;
        // Requested 48k 16-bit PCM; AUTOCONVERTPCM + SRC_DEFAULT_QUALITY makes the
        // stream convert whatever the process renders; LOOPBACK + EVENTCALLBACK
        // deliver the packets through the event handle.
        var fmt = new WaveFormatEx {
            Tag = 1, Channels = Channels, SamplesPerSec = SampleRate,
            AvgBytesPerSec = SampleRate * BlockAlign, BlockAlign = BlockAlign, BitsPerSample = 16,
        };
        // The 2,000,000 buffer duration is in 100 ns units, which is 200 ms.
        Check(_client.Initialize(0, 0x80000000 | 0x08000000 | 0x00020000 | 0x00040000, 2_000_000, 0, ref fmt, IntPtr.Zero), "Initialize");
        var iid = typeof(IAudioCaptureClient).GUID;
        Check(_client.GetService(ref iid, out object svc), "GetService");
        _capture = (IAudioCaptureClient)svc;
        // An auto-reset event, so each wait consumes one signal from the stream.
        _event = CreateEventW(IntPtr.Zero, false, false, null);
        Check(_client.SetEventHandle(_event), "SetEventHandle");
        _file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        // Reserves the 44 header bytes so audio starts at the right offset; WriteHeader fills them
        // in later.
        _file.Write(new byte[44]); // header, finalized on stop
        // The thread is created here but started in StartAsync only after the client has started.
        _thread = new Thread(Run) { IsBackground = true, Name = "process-audio-capture", Priority = ThreadPriority.AboveNormal };
    }

    /// Activates process loopback, then starts capturing on a background thread.
    public static async Task<ProcessAudioCapture> StartAsync(int processId, string path)
    {
        var client = await ActivateAsync(processId);
        var cap = new ProcessAudioCapture(client, path);
        Check(client.Start(), "Start");
        cap._thread.Start();
        return cap;
    }

    private void Run()
    {
        try
        {
            while (!_stop)
            {
                // The 100 ms timeout lets the loop notice _stop even when the process renders
                // nothing.
                WaitForSingleObject(_event, 100);
                // Inner loop drains all queued packets per wake; it ends when the next packet size
                // is zero or the call fails.
                while (_capture.GetNextPacketSize(out uint packets) == 0 && packets > 0)
                {
                    // Positions come from the QPC timestamp (100 ns units);
                    // silent packets (flag 0x2) are written as zeros.
                    Check(_capture.GetBuffer(out IntPtr data, out uint frames, out uint flags, out _, out ulong qpc), "GetBuffer");
                    StartedAt ??= DateTimeOffset.UtcNow;
                    _qpc0 ??= (long)qpc;
                    // Converts the 100 ns timestamp delta to frames: a delta of 200,000 (20 ms)
                    // gives 200,000 × 48,000 / 10,000,000 = 960.
                    long pos = ((long)qpc - _qpc0.Value) * SampleRate / 10_000_000;
                    // Only a gap longer than 960 frames (20 ms) is filled, so small timestamp
                    // jitter does not insert silence.
                    if (pos > _frames + 960) WriteSilence(pos - _frames); // gap: fill with silence
                    var payload = new byte[frames * BlockAlign];
                    // For silent packets the copy is skipped, and the freshly allocated payload
                    // stays all zeros.
                    if ((flags & 0x2) == 0) Marshal.Copy(data, payload, 0, payload.Length);
                    _file.Write(payload);
                    Interlocked.Add(ref _frames, frames);
                    // Each buffer is released before the next GetBuffer call.
                    Check(_capture.ReleaseBuffer(frames), "ReleaseBuffer");
                }
            }
        }
        catch (Exception ex) { _error = ex; }
    }

    private void WriteSilence(long frames)
    {
        // The zero block is capped at one second (48,000 frames, 192,000 bytes), and longer gaps
        // are written in repeated pieces.
        var zeros = new byte[Math.Min(frames, SampleRate) * BlockAlign];
        long left = frames;
        while (left > 0)
        {
            _file.Write(zeros, 0, (int)Math.Min(left, zeros.Length / BlockAlign) * BlockAlign);
            left -= zeros.Length / BlockAlign;
        }
        Interlocked.Add(ref _frames, frames);
    }

    public void Stop()
    {
        // A second call returns at once, so Dispose after an explicit Stop does nothing twice.
        if (_stop) return;
        _stop = true;
        // Joining first means no packet write can land in the file while the header is rewritten.
        _thread.Join();
        _client.Stop();
        WriteHeader();
        // The header is already written, so the partial file stays a valid WAV even when an error
        // is thrown.
        if (_error != null) throw new InvalidOperationException("process audio capture failed: " + _error.Message, _error);
    }

    private void WriteHeader()
    {
        long data = _frames * BlockAlign;
        _file.Position = 0;
        using var bw = new BinaryWriter(_file, Encoding.ASCII, leaveOpen: true);
        // The RIFF size is 36 plus the data bytes: one second of audio is 192,000 data bytes and
        // 192,036 here.
        bw.Write("RIFF"u8); bw.Write((int)(36 + data)); bw.Write("WAVE"u8);
        bw.Write("fmt "u8); bw.Write(16); bw.Write((short)1); bw.Write((short)Channels);
        bw.Write(SampleRate); bw.Write(SampleRate * BlockAlign); bw.Write((short)BlockAlign); bw.Write((short)16);
        bw.Write("data"u8); bw.Write((int)data);
        _file.Flush();
    }

    public void Dispose()
    {
        // Errors from Stop are ignored here so the file, event and COM objects are still released.
        try { Stop(); } catch { }
        _file.Dispose();
        if (_event != IntPtr.Zero) CloseHandle(_event);
        Marshal.ReleaseComObject(_capture);
        Marshal.ReleaseComObject(_client);
    }

    private static void Check(int hr, string what)
    {
        // Negative HRESULTs are failures; zero and positive success codes pass.
        if (hr < 0) throw new InvalidOperationException($"{what} failed: 0x{hr:X8}");
    }

    private static async Task<IAudioClient> ActivateAsync(int processId)
    {
        var loopback = new ActivationParams { Type = 1, TargetProcessId = (uint)processId, Mode = 0 };
        int size = Marshal.SizeOf<ActivationParams>();
        // Both unmanaged blocks stay allocated until the awaited activation finishes, because the
        // finally runs only after the await.
        var blob = Marshal.AllocHGlobal(size);
        var variant = Marshal.AllocHGlobal(Marshal.SizeOf<PropVariantBlob>());
        try
        {
            Marshal.StructureToPtr(loopback, blob, false);
            // The activation parameters are passed as a blob inside a PROPVARIANT that points at
            // the structure above.
            Marshal.StructureToPtr(new PropVariantBlob { Vt = 0x41 /* VT_BLOB */, Size = (uint)size, Data = blob }, variant, false);
            var completion = new Completion();
            var iid = typeof(IAudioClient).GUID;
            Check(ActivateAudioInterfaceAsync("VAD\\Process_Loopback", ref iid, variant, completion, out _), "ActivateAudioInterfaceAsync");
            return await completion.Result.Task;
        }
        finally { Marshal.FreeHGlobal(variant); Marshal.FreeHGlobal(blob); }
    }

    // ---- COM plumbing ------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    private struct ActivationParams { public int Type; public uint TargetProcessId; public int Mode; }

    /// <summary>
    /// Explicit offsets place the type tag at byte 0 and the blob's size and pointer in the union
    /// starting at byte 8.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct PropVariantBlob { [FieldOffset(0)] public ushort Vt; [FieldOffset(8)] public uint Size; [FieldOffset(16)] public IntPtr Data; }

    /// <summary>
    /// Pack = 2 keeps the 18-byte layout of the native format structure; Size stays 0 because no
    /// extra format bytes follow.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WaveFormatEx
    { public ushort Tag, Channels; public int SamplesPerSec, AvgBytesPerSec; public ushort BlockAlign, BitsPerSample, Size; }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D")]
    private interface IActivateAudioInterfaceAsyncOperation
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetActivateResult(out int activateResult, [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("41D949AB-9862-444A-80F6-C261334DA5EB")]
    private interface IActivateAudioInterfaceCompletionHandler
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int ActivateCompleted(IActivateAudioInterfaceAsyncOperation op);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317")]
    private interface IAudioCaptureClient
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetBuffer(out IntPtr data, out uint frames, out uint flags, out ulong devicePosition, out ulong qpcPosition);
        [MethodImpl(MethodImplOptions.PreserveSig)] int ReleaseBuffer(uint frames);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetNextPacketSize(out uint frames);
    }

    /// <summary>
    /// COM calls go through the vtable in declaration order, so the unused methods must stay listed
    /// to keep Start, Stop, SetEventHandle and GetService in their slots.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2")]
    private interface IAudioClient
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Initialize(int shareMode, uint streamFlags, long bufferDuration, long periodicity, ref WaveFormatEx format, IntPtr sessionGuid);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetBufferSize(out uint frames);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetStreamLatency(out long latency);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetCurrentPadding(out uint frames);
        [MethodImpl(MethodImplOptions.PreserveSig)] int IsFormatSupported(int shareMode, IntPtr format, out IntPtr closest);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetMixFormat(out IntPtr format);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);
        [MethodImpl(MethodImplOptions.PreserveSig)] int Start();
        [MethodImpl(MethodImplOptions.PreserveSig)] int Stop();
        [MethodImpl(MethodImplOptions.PreserveSig)] int Reset();
        [MethodImpl(MethodImplOptions.PreserveSig)] int SetEventHandle(IntPtr handle);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetService(ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object service);
    }

    [ComVisible(true)]
    private sealed class Completion : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        /// <summary>
        /// Continuations run asynchronously, so the code awaiting activation does not resume on the
        /// callback's thread.
        /// </summary>
        public readonly TaskCompletionSource<IAudioClient> Result = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public int ActivateCompleted(IActivateAudioInterfaceAsyncOperation op)
        {
            try
            {
                // Two results are checked: the call that reads the outcome, then the activation's
                // own HRESULT.
                Check(op.GetActivateResult(out int hr, out object obj), "GetActivateResult");
                Check(hr, "process loopback activation");
                Result.TrySetResult((IAudioClient)obj);
            }
            catch (Exception ex) { Result.TrySetException(ex); }
            // Always reports success to the caller; failures reach StartAsync through the task
            // instead.
            return 0;
        }
    }

    [DllImport("Mmdevapi.dll", ExactSpelling = true)]
    private static extern int ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath, ref Guid riid, IntPtr activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler, out IActivateAudioInterfaceAsyncOperation operation);

    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateEventW(IntPtr attributes, bool manualReset, bool initialState, string? name);

    [DllImport("kernel32")]
    private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

    [DllImport("kernel32")]
    private static extern bool CloseHandle(IntPtr handle);
}
