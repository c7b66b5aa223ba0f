/*
 * Turns a request into a cloned-voice take. Text is prepared for English or German, and a speaker
 * embedding for the (voice, pitch) reference is taken from a cache or extracted on first use. The
 * ONNX pipeline writes a WAV into the work directory, which is read back, resampled to 24 kHz if
 * needed, peak-limited and then deleted. Synthesize and Dispose both hold _gate, so one instance
 * runs one take at a time and disposal waits for a running take.
 */
namespace Quavefen.Tts.Offline;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Quavefen.Core.Text;
using Quavefen.Tts.Articulino;
using Quavefen.Tts.Audio;
using Quavefen.Tts.Models;

/// <summary>Qwen3-TTS voice cloning over ONNX Runtime, with a
/// speaker-embedding cache keyed (voice,pitch). Requests are serialised
/// under one lock.</summary>
public sealed class QwenCloneEngine : IOfflineEngine
{
    public const int Rate = 24_000;

    /// <summary>The pinned revision is part of the key: a new model pin is a
    /// different model.</summary>
    public static string Key => $"qwen3-tts-06b-base@{OfflineManifests.Qwen3Clone.Revision[..8]}";

    public string Id => "qwen3-clone";
    public string ModelKey => Key;
    public string Device { get; }
    public int SampleRate => Rate;
    public bool Varies => true;

    private readonly ElBruno.QwenTTS.VoiceCloning.Pipeline.VoiceClonePipeline _pipeline;
    private readonly ConcurrentDictionary<string, float[]> _embeddings = new();
    private readonly CloneReferences _references;
    private readonly string _workDir;
    private readonly object _gate = new();

    public QwenCloneEngine(string modelRoot, CloneReferences references, string workDir, Func<Microsoft.ML.OnnxRuntime.SessionOptions>? options = null, string device = "cpu")
    {
        _references = references;
        _workDir = workDir;
        Device = device;
        Directory.CreateDirectory(workDir);
        _pipeline = new ElBruno.QwenTTS.VoiceCloning.Pipeline.VoiceClonePipeline(modelRoot, options ?? (() => OfflineOnnx.Cpu()));
    }

    public OfflineTake Synthesize(OfflineRequest r, int take, CancellationToken ct)
    {
        lock (_gate)
        {
            var w = Stopwatch.StartNew();
            // Any language other than "en" is spoken as German: "fr" gives "de" here and "german"
            // for the pipeline.
            var lang = r.Language == "en" ? "en" : "de";

            var prepared = string.Join(" ", SpeechText.Prepare(r.Text, lang));
            if (prepared.Length == 0) return new OfflineTake([], 0, "kein sprechbarer Text");

            // Keyed on (voice,pitch): one embedding per prepared reference.
            var embedding = _embeddings.GetOrAdd(
                CloneReferences.Key(r.Voice, r.PitchSemitones),
                _ => _pipeline.ExtractSpeakerEmbedding(_references.File(r.Voice, r.PitchSemitones, _workDir)));
            // The name combines the process id and the thread id, so engines sharing a work
            // directory from other processes or threads do not overwrite this output. Within one
            // instance the lock already serialises takes.
            var output = Path.Combine(_workDir, $"take-{Environment.ProcessId}-{Environment.CurrentManagedThreadId}.wav");

            try
            {
                // The async call is blocked on because an await cannot appear inside a lock
                // statement; cancellation still reaches it through ct.
                _pipeline.SynthesizeWithEmbeddingAsync(
                    prepared, embedding,
                    output,
                    language: lang == "en" ? "english" : "german",
                    progress: null, ct).GetAwaiter().GetResult();

                var (samples, wavRate) = WavIo.ReadMono(output);
                if (wavRate != Rate)
                    samples = Dsp.Resample(samples, wavRate, Rate);
                Dsp.LimitPeak(samples);
                return new OfflineTake(samples, w.Elapsed.TotalMilliseconds,
                    samples.Length == 0 ? "keine Sprache erzeugt" : null);
            }
            finally
            {
                // An IOException from the delete is swallowed, so it cannot replace the returned
                // take or an exception thrown by synthesis.
                try { File.Delete(output); } catch (IOException) { }
            }
        }
    }

    public void Dispose()
    {
        lock (_gate) _pipeline?.Dispose();
    }
}
