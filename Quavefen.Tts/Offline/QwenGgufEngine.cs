/*
 * Declares the interop layer to the native qwentts library, which clones a voice from a reference
 * and synthesizes speech with GGUF models. Sequential structs mirror the C layouts for init
 * parameters, synthesis parameters, audio output and voice references. Native loads the platform
 * library once per process and resolves its exports into unmanaged function pointers. Utf8Strings
 * owns the UTF-8 copies of strings placed in those structs, and CancelRequested lets native code
 * poll a CancellationToken held behind a GCHandle. MaxFrames turns text length and an optional
 * target duration into a frame limit.
 */
namespace Quavefen.Tts.Offline;

using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Quavefen.Core.Text;
using Quavefen.Tts.Models;

/// <summary>Qwen3-TTS voice cloning from a reference through the native
/// qwentts library and its GGUF models. Cancellation reaches the native
/// worker through an UnmanagedCallersOnly callback over a GCHandle to the
/// token.</summary>
public sealed partial class QwenGgufEngine : IOfflineEngine
{
    public const int Rate = 24_000;
    private const double FrameRate = 12.5, SecondsPerLetter = 0.079;
    // The native library's expected ABI version.
    private const int AbiVersion = 6;
    private const int StatusCancelled = -5;

    private readonly Native _native;
    private readonly CloneReferences _references;
    private readonly ConcurrentDictionary<string, float[]> _embeddings;
    private readonly object _gate;
    private nint _ctx;

    public string Id => "qwen3-gguf";
    public string ModelKey { get; }
    public string Device { get; }
    public int SampleRate => Rate;
    public bool Varies => true;
    public string NativeVersion { get; }

    /// <summary>Next to the assembly.</summary>
    public static string DefaultNativeDirectory => Path.Combine(AppContext.BaseDirectory, "qwentts");

    /// <summary>Frame budget for one take at 12.5 Hz: 2.5 times the
    /// letter-based duration estimate plus 3 s, at least 6 s, at least twice
    /// a target duration when one is given, and at most 2048 frames.</summary>
    internal static int MaxFrames(string text, double? targetMs)
    {
        // Example: 100 letters give 100 × 0.079 × 2.5 + 3 = 22.75 s. Text with no letters gives 3
        // s, which is raised to 6 s, or 75 frames.
        var seconds = Math.Max(6, TextNorm.CountLetters(text) * SecondsPerLetter * 2.5 + 3);
        if (targetMs is { } ms)
            seconds = Math.Max(seconds, ms / 1000 * 2);
        // Ceiling rounds up before the cast, so 22.75 s × 12.5 = 284.375 becomes 285 frames. From
        // about 814 letters on, the cap of 2048 frames (163.84 s) applies.
        return (int)Math.Min(2048, Math.Ceiling(seconds * FrameRate));
    }

    // Constant C ABI callback: reports whether the boxed token was cancelled.
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static byte CancelRequested(nint user) =>
        GCHandle.FromIntPtr(user).Target is CancelBox box
        && box.Token.IsCancellationRequested ? (byte)1 : (byte)0;

    /// <summary>
    /// CancellationToken is a struct, so it is wrapped in this class to give the GCHandle a
    /// reference target. The callback reports 0 when the handle's target is not a CancelBox.
    /// </summary>
    private sealed class CancelBox(CancellationToken ct)
    {
        public readonly CancellationToken Token = ct;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Audio { public unsafe float* Samples; public int NSamples, SampleRate, Channels; }

    /// <summary>Field order is the frozen qwen-tts-c.h ABI.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct InitParams
    {
        public int AbiVersion;
        public IntPtr TalkerPath, CodecPath;
        /// <summary>
        /// One byte each; changing their width would shift the offset of every later field and
        /// break the fixed layout.
        /// </summary>
        public byte UseFa, ClampFp16;
        public int MaxBatch;
        public float CodecChunkSec;
        public IntPtr Device;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TtsParams
    {
        public int AbiVersion;
        public IntPtr Text, Lang, Instruct, Speaker;
        public unsafe float* RefAudio24k;
        public int RefNSamples;
        public IntPtr RefText;
        public long Seed;
        public int MaxNewTokens;
        public float Temperature; public int TopK; public float TopP, RepetitionPenalty;
        public float SubtalkerTemperature; public int SubtalkerTopK; public float SubtalkerTopP;
        public IntPtr DumpDir;
        /// <summary>
        /// CancelRequested fits this slot, taking a pointer and returning a byte. It reads that
        /// pointer as a GCHandle to a CancelBox and returns 1 only once the token is cancelled.
        /// </summary>
        public unsafe delegate* unmanaged[Cdecl]<IntPtr, byte> Cancel;
        public IntPtr CancelUserData;
        public IntPtr OnChunk, OnChunkUserData;
        public unsafe float* RefSpkEmb;
        public int RefSpkDim;
        public unsafe int* RefCodes;
        public int RefT;
    }

    /// <summary>Layout: spkEmb(f32*, dim), codes(i32*, T), T, codebook count.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct VoiceRef
    {
        public unsafe float* SpkEmb;
        public int SpkDim;
        public unsafe int* Codes;
        public int T, NumCodebooks;
    }

    private sealed unsafe class Native
    {
        private static Native? _loaded;
        private static readonly object Gate = new();

        public delegate* unmanaged[Cdecl]<IntPtr> Version;
        public delegate* unmanaged[Cdecl]<IntPtr> LastError;
        public delegate* unmanaged[Cdecl]<InitParams*, void> InitDefaultParams;
        public delegate* unmanaged[Cdecl]<InitParams*, IntPtr> Init;
        public delegate* unmanaged[Cdecl]<IntPtr, void> Free;
        public delegate* unmanaged[Cdecl]<IntPtr, IntPtr> ModelType;
        public delegate* unmanaged[Cdecl]<TtsParams*, void> TtsDefaultParams;
        public delegate* unmanaged[Cdecl]<IntPtr, TtsParams*, Audio*, int> Synthesize;
        public delegate* unmanaged[Cdecl]<Audio*, void> AudioFree;
        public delegate* unmanaged[Cdecl]<IntPtr, float*, int, VoiceRef*, int> ExtractVoiceRef;
        public delegate* unmanaged[Cdecl]<VoiceRef*, void> VoiceRefFree;

        /// <summary>The library is loaded and its exports resolved once per process.</summary>
        public static Native Load(string directory)
        {
            // The lock makes concurrent first calls load the library only once. After one success,
            // the directory argument is ignored, so the first directory that loads wins.
            lock (Gate)
            {
                if (_loaded is { } loaded) return loaded;
                var file = OperatingSystem.IsWindows() ? "qwentts.dll" : OperatingSystem.IsMacOS() ? "libqwentts.dylib" : "libqwentts.so";
                // If the load or any export lookup throws, _loaded stays null and the next call
                // tries again.
                var h = new LibraryHandle { lib = NativeLibrary.Load(Path.Combine(directory, file)) };
                var n = new Native
                {
                    Version = (delegate* unmanaged[Cdecl]<IntPtr>)ResolveExport("qwentts_version", ref h),
                    LastError = (delegate* unmanaged[Cdecl]<IntPtr>)ResolveExport("qwentts_last_error", ref h),
                    InitDefaultParams = (delegate* unmanaged[Cdecl]<InitParams*, void>)ResolveExport("qwentts_init_default_params", ref h),
                    Init = (delegate* unmanaged[Cdecl]<InitParams*, IntPtr>)ResolveExport("qwentts_init", ref h),
                    Free = (delegate* unmanaged[Cdecl]<IntPtr, void>)ResolveExport("qwentts_free", ref h),
                    ModelType = (delegate* unmanaged[Cdecl]<IntPtr, IntPtr>)ResolveExport("qwentts_model_type", ref h),
                    TtsDefaultParams = (delegate* unmanaged[Cdecl]<TtsParams*, void>)ResolveExport("qwentts_tts_default_params", ref h),
                    Synthesize = (delegate* unmanaged[Cdecl]<IntPtr, TtsParams*, Audio*, int>)ResolveExport("qwentts_synthesize", ref h),
                    AudioFree = (delegate* unmanaged[Cdecl]<Audio*, void>)ResolveExport("qwentts_audio_free", ref h),
                    ExtractVoiceRef = (delegate* unmanaged[Cdecl]<IntPtr, float*, int, VoiceRef*, int>)ResolveExport("qwentts_extract_voice_ref", ref h),
                    VoiceRefFree = (delegate* unmanaged[Cdecl]<VoiceRef*, void>)ResolveExport("qwentts_voice_ref_free", ref h),
                };
                // Published only after every export has resolved, so no caller sees a partly
                // filled Native.
                return _loaded = n;
            }
        }

        internal static IntPtr ResolveExport(string name, ref LibraryHandle a) =>
            NativeLibrary.GetExport(a.lib, name);

        [StructLayout(LayoutKind.Auto)]
        internal struct LibraryHandle
        {
            public IntPtr lib;
        }
    }

    private sealed class Utf8Strings : IDisposable
    {
        private readonly List<IntPtr> _all = [];

        public IntPtr Add(string? s)
        {
            // Null becomes a null pointer with no allocation, so optional string fields reach
            // native code as NULL.
            if (s is null) return IntPtr.Zero;
            var p = Marshal.StringToCoTaskMemUTF8(s);
            _all.Add(p);
            return p;
        }

        public void Dispose()
        {
            // Clear makes a second Dispose free nothing more, so a pointer is not freed twice.
            foreach (var p in _all) Marshal.FreeCoTaskMem(p);
            _all.Clear();
        }
    }
}
