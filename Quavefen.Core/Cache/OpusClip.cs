using Concentus;
using Concentus.Common;
using Concentus.Structs;

namespace Quavefen.Core.Cache;

/// <summary>
/// Opus encoding for clips, using the pure-managed Concentus codec. Opus only accepts 8/12/16/24/48 kHz
/// input, so other rates (such as 22.05 kHz engine output) are resampled to 24 kHz first.
/// </summary>
public static partial class OpusClip
{
    const uint Magic = 0x314F_5856; // "VXO1"
    const uint SkipMagic = 0x5049_4B53; // "SKIP"
    /// <summary>The shared bitrate for Opus clips (28 kbit/s).</summary>
    public const int DefaultBitrate = 28_000;

    /// <summary>
    /// Forces the managed codec so behavior does not depend on a native Opus library being present.
    /// </summary>
    static OpusClip() => OpusCodecFactory.AttemptToUseNativeLibrary = false; // pure .NET decode/encode

    public static bool Supports(int sampleRate) =>
        sampleRate is 8000 or 12000 or 16000 or 24000 or 48000;

    /// <summary>Any rate → Opus: native 8/12/16/24/48 kHz encodes directly; other rates go through
    /// the SpeexResampler to 24 kHz first.</summary>
    public static byte[] EncodeAny(float[] samples, int sampleRate, int bitrate = DefaultBitrate)
    {
        if (Supports(sampleRate)) return Encode(samples, sampleRate, bitrate);
        // Mono, from the source rate to 24 kHz, at quality 8 of Speex's 0–10 scale.
        SpeexResampler r = new(1, sampleRate, 24000, 8);
        // Sizes the buffer for the expected output plus 1024 samples of headroom; 22,050 samples
        // at 22,050 Hz give 24,000 + 1024.
        int outCount = (int)((long)samples.Length * 24000 / sampleRate) + 1024;
        float[] up = new float[outCount];
        int inCount = samples.Length;
        r.Process(0, samples, ref inCount, up, ref outCount);
        // outCount now holds the samples actually produced, so the unused headroom is not encoded.
        return Encode(up.AsSpan(0, outCount), 24000, bitrate);
    }
}
