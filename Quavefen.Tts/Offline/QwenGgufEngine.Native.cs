/*
 * Runs offline speech synthesis through a native library over GGUF talker and codec models. The
 * constructor loads the library and opens one native context. Synthesize prepares the text, gets a
 * cached speaker embedding for the reference voice, runs the native call and turns its buffer into
 * a peak-limited mono clip at Rate. Synthesize and Dispose both hold _gate, so calls on the
 * context never overlap.
 */
namespace Quavefen.Tts.Offline;

using System.Diagnostics;
using System.Runtime.InteropServices;
using Quavefen.Tts.Articulino;

public sealed partial class QwenGgufEngine
{
    /// <summary>
    /// Loads the native library from <paramref name="nativeDirectory"/> (default: beside the
    /// assembly) and the talker and codec GGUF models from <paramref name="modelDir"/>.
    /// </summary>
    public unsafe QwenGgufEngine(string modelDir, CloneReferences references, string device = "cpu", string? nativeDirectory = null)
    {
        _references = references;
        _embeddings = new();
        _gate = new();
        Device = device;
        _native = Native.Load(nativeDirectory ?? DefaultNativeDirectory);
        NativeVersion = Marshal.PtrToStringUTF8(_native.Version()) ?? "?";

        var models = Directory.GetFiles(modelDir, "*.gguf");
        // The first file whose name contains "talker" becomes the talker model; if there is none,
        // construction stops with FileNotFoundException.
        var talker = models.FirstOrDefault(p => Path.GetFileName(p).Contains("talker", StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException("talker GGUF model not found in " + modelDir);
        // A file whose name contains "codec" or "tokenizer" serves as the codec model.
        var codec = models.FirstOrDefault(p => Path.GetFileName(p).Contains("codec", StringComparison.OrdinalIgnoreCase)
                                            || Path.GetFileName(p).Contains("tokenizer", StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException("codec GGUF model not found in " + modelDir);

        // The holder lives until the constructor returns, which is after the Init call that reads
        // the pointers it hands out.
        using var strings = new Utf8Strings();
        InitParams p;
        _native.InitDefaultParams(&p);
        p.AbiVersion = AbiVersion;
        p.TalkerPath = strings.Add(talker);
        p.CodecPath = strings.Add(codec);
        p.Device = strings.Add(device);
        _ctx = _native.Init(&p);
        if (_ctx == 0) throw new InvalidOperationException("qwentts: " + (Marshal.PtrToStringUTF8(_native.LastError()) ?? "init failed"));
        ModelKey = "qwen3-gguf@" + (Marshal.PtrToStringUTF8(_native.ModelType(_ctx)) ?? "?");
    }

    public unsafe OfflineTake Synthesize(OfflineRequest r, int take, CancellationToken ct)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_ctx == 0, this);
            var w = Stopwatch.StartNew();
            // Only exactly "en" selects English; any other language code is spoken as German.
            var lang = r.Language == "en" ? "en" : "de";
            var prepared = string.Join(" ", SpeechText.Prepare(r.Text, lang));
            if (prepared.Length == 0) return new OfflineTake([], 0, "kein sprechbarer Text");

            var reference = _references.Get(r.Voice, r.PitchSemitones);
            // The speaker embedding of a (voice, pitch) reference is extracted once.
            var embedding = _embeddings.GetOrAdd(CloneReferences.Key(r.Voice, r.PitchSemitones), _ =>
            {
                VoiceRef v;
                fixed (float* audio = reference)
                    if (_native.ExtractVoiceRef(_ctx, audio, reference.Length, &v) != 0)
                        throw new InvalidOperationException("qwentts: " + Marshal.PtrToStringUTF8(_native.LastError()));
                // The native struct is copied into a managed array and freed at once, so the
                // cached embedding holds no native memory.
                try { return new ReadOnlySpan<float>(v.SpkEmb, v.SpkDim).ToArray(); }
                finally { _native.VoiceRefFree(&v); }
            });

            using var strings = new Utf8Strings();
            // The handle lets the native cancel callback reach the token through CancelUserData.
            // It is freed only after the native call has returned.
            var box = GCHandle.Alloc(new CancelBox(ct));
            try
            {
                // Both arrays stay pinned for the whole native call, which reads them through raw
                // pointers.
                fixed (float* audio = reference)
                fixed (float* spk = embedding)
                {
                    TtsParams p;
                    _native.TtsDefaultParams(&p);
                    p.AbiVersion = AbiVersion;
                    p.Text = strings.Add(prepared);
                    p.Lang = strings.Add(lang == "en" ? "english" : "german");
                    p.RefAudio24k = audio;
                    p.RefNSamples = reference.Length;
                    p.RefSpkEmb = spk;
                    p.RefSpkDim = embedding.Length;
                    // The take number is the seed, so take 0 and take 1 of a line run with
                    // different seeds.
                    p.Seed = take;
                    p.MaxNewTokens = MaxFrames(prepared, r.TargetMs);
                    p.Cancel = &CancelRequested;
                    p.CancelUserData = GCHandle.ToIntPtr(box);
                    Audio result;
                    var status = _native.Synthesize(_ctx, &p, &result);
                    // A cancellation is thrown rather than returned; any other failure becomes an
                    // empty take with the elapsed time and the native error text.
                    if (status == StatusCancelled) throw new OperationCanceledException(ct);
                    if (status != 0)
                        return new OfflineTake([], w.Elapsed.TotalMilliseconds, "qwentts: " + Marshal.PtrToStringUTF8(_native.LastError()));
                    try
                    {
                        var channels = Math.Max(1, result.Channels);
                        // Integer division drops a trailing partial frame, and Max(1, …) keeps a
                        // reported channel count of zero from dividing by zero. For example,
                        // stereo values 0.2 and 0.4 average to 0.3.
                        var samples = new float[result.NSamples / channels];
                        // Channels are averaged down to mono.
                        for (var i = 0; i < samples.Length; i++)
                        {
                            float sum = 0;
                            for (var c = 0; c < channels; c++) sum += result.Samples[i * channels + c];
                            samples[i] = sum / channels;
                        }
                        // If the reported rate is zero or less, the samples stay at the rate they
                        // came in.
                        if (result.SampleRate != Rate && result.SampleRate > 0) samples = Dsp.Resample(samples, result.SampleRate, Rate);
                        Dsp.LimitPeak(samples);
                        return new OfflineTake(samples, w.Elapsed.TotalMilliseconds, samples.Length == 0 ? "keine Sprache erzeugt" : null);
                    }
                    finally { _native.AudioFree(&result); }
                }
            }
            finally { box.Free(); }
        }
    }

    public unsafe void Dispose()
    {
        // Taking the lock makes disposal wait for a running synthesis. Zeroing _ctx makes a second
        // Dispose return at once and a later Synthesize throw ObjectDisposedException.
        lock (_gate)
        {
            if (_ctx == 0) return;
            _native.Free(_ctx);
            _ctx = 0;
        }
    }
}
