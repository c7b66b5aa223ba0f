// STAND-IN, not the real library. The ElBruno.QwenTTS package (Qwen3-TTS voice cloning on ONNX
// Runtime) is not served by the package registry this project builds from, and a whole TTS model
// pipeline is not rebuilt here. This plain stand-in has only the members QwenCloneEngine calls, so
// the engine compiles and runs: it reads the reference WAV into a small speaker embedding (frame
// level statistics) and writes a WAV whose length follows the text and whose buzz follows the
// embedding. It produces no speech. With the real package, this project is dropped and the
// package is referenced instead.
using Microsoft.ML.OnnxRuntime;

namespace ElBruno.QwenTTS.VoiceCloning.Pipeline;

public sealed class VoiceClonePipeline : IDisposable
{
    private const int Rate = 24000, Dim = 16;

    public VoiceClonePipeline(string modelRoot, Func<SessionOptions> sessionOptions)
    {
        if (!Directory.Exists(modelRoot)) throw new DirectoryNotFoundException("model folder not found: " + modelRoot);
        using var _ = sessionOptions();
    }

    /// <summary>Mean level and level spread of the reference in <see cref="Dim"/> equal slices.</summary>
    public float[] ExtractSpeakerEmbedding(string wavPath)
    {
        var samples = ReadPcm16(wavPath);
        var embedding = new float[Dim];
        var slice = Math.Max(1, samples.Length / (Dim / 2));
        for (var i = 0; i < Dim / 2; i++)
        {
            var part = samples.Skip(i * slice).Take(slice).ToArray();
            if (part.Length == 0) continue;
            var mean = part.Average(Math.Abs);
            embedding[2 * i] = mean;
            embedding[2 * i + 1] = (float)Math.Sqrt(part.Average(s => (Math.Abs(s) - mean) * (Math.Abs(s) - mean)));
        }
        return embedding;
    }

    /// <summary>Writes 16-bit mono at 24 kHz: 70 ms a letter, a buzz pitched by the embedding.</summary>
    public async Task SynthesizeWithEmbeddingAsync(string text, float[] embedding, string outputWav, string language,
        IProgress<double>? progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var letters = text.Count(char.IsLetter);
        var samples = new short[letters * Rate * 70 / 1000];
        var pitch = 100 + 400 * embedding.Take(Dim / 2).Average();
        for (var i = 0; i < samples.Length; i++)
        {
            var t = (double)i / Rate;
            var syllable = 0.5 - 0.5 * Math.Cos(2 * Math.PI * t * 4);   // four syllables a second
            samples[i] = (short)(8000 * syllable * Math.Sin(2 * Math.PI * pitch * t));
        }
        await using var file = File.Create(outputWav);
        await using var w = new BinaryWriter(file);
        w.Write("RIFF"u8); w.Write(36 + samples.Length * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples.Length * 2);
        foreach (var s in samples) w.Write(s);
        progress?.Report(1);
    }

    private static float[] ReadPcm16(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var data = bytes.AsSpan(44);
        var samples = new float[data.Length / 2];
        for (var i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(data.Slice(i * 2, 2)) / 32768f;
        return samples;
    }

    public void Dispose() { }
}
