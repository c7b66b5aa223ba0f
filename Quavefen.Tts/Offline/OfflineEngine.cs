/*
 * Prepares pitch-shifted voice reference audio and ONNX Runtime session settings for offline
 * synthesis. CloneReferences derives a key from the voice and pitch factor, memoises the resampled
 * reference under that key, and can write it once to a hash-named WAV file. OfflineOnnx builds CPU
 * or DirectML session options after setting up the shared runtime environment.
 */
using System.Security.Cryptography;
using System.Text;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Quavefen.Core.Speech;
using Quavefen.Core.Voices;
using Quavefen.Tts.Articulino;
using Quavefen.Tts.Audio;

namespace Quavefen.Tts.Offline;

public sealed record OfflineRequest
(
    string Text,
    string Language,
    VoiceProfile Voice,
    double PitchSemitones,
    SpeechStyle Style,
    double Intensity,
    double? TargetMs = null
);

public sealed record OfflineTake(float[] Samples, double ComputeMs, string? Problem = null);

/// <summary>Content-addressed voice prompts. A pitch move is a resample of the reference, so the factor is
/// part of the key; results are memoised and written once.</summary>
public sealed class CloneReferences
{
    private readonly ConcurrentDictionary<string, float[]> _prepared = new();
    private string _voicesDir;
    private int _sampleRate;

    public CloneReferences(string voicesDir, int sampleRate = 24000)
    {
        _voicesDir = voicesDir;
        _sampleRate = sampleRate;
    }

    /// <summary>
    /// The timbre factor is scaled by 2^(semitones/12); for example, timbre 1.0 at +12 semitones
    /// gives 2.0.
    /// </summary>
    public static double Factor(VoiceProfile voice, double pitchSemitones) =>
        voice.TimbreFactor * Math.Pow(2, pitchSemitones / 12);

    /// <summary>
    /// The factor is rounded to four decimals, so pitches that round to the same factor share one
    /// cached entry.
    /// </summary>
    public static string Key(VoiceProfile voice, double pitchSemitones) =>
        FormattableString.Invariant($"{voice.Id}|{voice.Reference}|{Factor(voice, pitchSemitones):0.0000}");

    /// <summary>
    /// The source rate is multiplied by the factor before resampling. With ConcurrentDictionary,
    /// the factory may run more than once under contention, but only one result is kept.
    /// </summary>
    public float[] Get(VoiceProfile voice, double pitchSemitones) =>
        _prepared.GetOrAdd(Key(voice, pitchSemitones), _ =>
        {
            var (wav, rate) = WavIo.ReadMono(Path.Combine(_voicesDir, voice.Reference));
            return Dsp.Resample(wav, rate * Factor(voice, pitchSemitones), _sampleRate);
        });

    public string File(VoiceProfile voice, double pitchSemitones, string dir)
    {
        // The name is the first 16 hex digits of the key's SHA-256, so the same key always maps to
        // the same file.
        var path = Path.Combine(dir, "ref-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Key(voice, pitchSemitones))))[..16] + ".wav");
        if (System.IO.File.Exists(path)) return path;
        Directory.CreateDirectory(dir);
        // Writing to a temporary file and then moving it means the final path never holds a
        // half-written WAV.
        var temporary = path + ".tmp"; WavIo.WritePcm16(temporary, Get(voice, pitchSemitones), _sampleRate);
        System.IO.File.Move(temporary, path, overwrite: true);
        return path;
    }
}

/// <summary>ONNX Runtime session options for the offline models, on CPU or through DirectML.</summary>
public static class OfflineOnnx
{
    /// <summary>
    /// Uses half the cores, clamped to 1–16; 8 cores give 4, and 1 core gives 1.
    /// </summary>
    public static int Threads => Math.Clamp(Environment.ProcessorCount / 2, 1, 16);

    public static SessionOptions Cpu(int? threads = null)
    {
        ArticulinoEngine.EnsureEnvironment(Threads);
        var options = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL, ExecutionMode = ExecutionMode.ORT_SEQUENTIAL };
        options.IntraOpNumThreads = threads ?? Threads; options.InterOpNumThreads = 1;
        options.LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR;
        return options;
    }

    public static SessionOptions DirectMl(int deviceId)
    {
        ArticulinoEngine.EnsureEnvironment(Threads);
        // The DirectML provider needs memory patterns off and sequential execution.
        var options = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL, ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            EnableMemoryPattern = false, IntraOpNumThreads = 2, LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR,
        };
        options.AppendExecutionProvider_DML(deviceId);
        return options;
    }
}
