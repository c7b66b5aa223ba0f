/*
 * Carries the engine's construction options and a cloned voice's conditioning, which can be
 * written to a binary file and read back. Save writes a header (magic, version, key, prefix frame
 * count, rate) followed by four length-prefixed float arrays. TryLoad reads the same sequence and
 * returns null when the magic, version or key disagree or the file can't be read.
 */
using Quavefen.Core.Speech;

namespace Quavefen.Tts.Articulino;

public sealed class ArticulinoOptions
{
    public required string ModelRoot { get; init; }
    public required string CpuGraphs { get; init; }
    public string? GpuGraphs { get; init; }
    public InferenceDevice Device { get; init; }
    public int DeviceId { get; init; }
    public bool SpinWait { get; init; }
    public bool UniformRate { get; init; }
    /// <summary>
    /// Threads and SpinWait take effect only for the first engine in the process, which creates the
    /// shared ONNX thread pool.
    /// </summary>
    public int Threads { get; init; } = 4;
    public bool RetryBroken { get; init; } = true;
    public bool LeadingPause { get; init; } = true;
    public bool TightenSilence { get; init; } = true;
    /// <summary>
    /// Upper bound, in duration units, on the leading pause; ignored when zero or when LeadingPause
    /// is off.
    /// </summary>
    public float LeadingPauseUnits { get; init; } = 30f;
    public bool Intonation { get; init; } = true;
}

public sealed class VoiceConditioning
{
    public required string Key { get; init; }
    public required float[] Tokens { get; init; }
    public required float[] Vector { get; init; }
    public required float[] Cache { get; init; }
    public required int PrefixFrames { get; init; }
    public required float[] LeadIn { get; init; }
    public required float Rate { get; init; }

    /// <summary>
    /// With the default config this is [8, 2, 1, 6, PrefixFrames, 64]; at 125 prefix frames Cache
    /// must hold 8×2×6×125×64 = 768000 floats.
    /// </summary>
    public long[] CacheShape(ArticulinoConfig c) => [c.Layers, 2, 1, c.Heads, PrefixFrames, c.HeadDim];

    public void Save(string path)
    {
        string tempPath = path + ".tmp";
        using (var f = File.Create(tempPath))
        using (var w = new BinaryWriter(f))
        {
            w.Write(0x5658_4C56);
            w.Write(1);
            w.Write(Key);
            w.Write(PrefixFrames);
            w.Write(Rate);
            foreach (var a in new[] { Tokens, Vector, Cache, LeadIn })
            {
                w.Write(a.Length);
                // Floats are written as raw memory bytes, so Read takes them back with a plain
                // block copy.
                var bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(a.AsSpan());
                w.Write(bytes);
            }
        }
        // Written to a temporary file first and moved over the target once closed, so readers see the
        // whole file or the previous one.
        File.Move(tempPath, path, true);
    }

    public static VoiceConditioning? TryLoad(string path, string expectedKey)
    {
        try
        {
            using var f = File.OpenRead(path);
            using var r = new BinaryReader(f);
            float[] Read()
            {
                int n = r.ReadInt32();
                var a = new float[n];
                var bytes = r.ReadBytes(n * 4);
                // A truncated array throws EndOfStreamException, which is an IOException, so
                // TryLoad returns null.
                if (bytes.Length != n * 4) throw new EndOfStreamException();
                Buffer.BlockCopy(bytes, 0, a, 0, bytes.Length);
                return a;
            }
            if (r.ReadInt32() != 0x5658_4C56 || r.ReadInt32() != 1 || r.ReadString() != expectedKey) return null;
            // Initialiser members are evaluated in written order, which must match Save:
            // PrefixFrames, Rate, then Tokens, Vector, Cache, LeadIn.
            return new VoiceConditioning
            {
                Key = expectedKey,
                PrefixFrames = r.ReadInt32(),
                Rate = r.ReadSingle(),
                Tokens = Read(),
                Vector = Read(),
                Cache = Read(),
                LeadIn = Read(),
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }
    }
}
