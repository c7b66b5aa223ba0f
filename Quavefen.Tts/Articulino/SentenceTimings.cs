/*
 * Per-sentence stage times in milliseconds, counts and device, filled in by Synthesize.
 */
namespace Quavefen.Tts.Articulino;

public sealed class SentenceTimings
{
    public double TextMs, DitMs, DecoderMs, PostMs, TotalMs, AudioMs;
    public int Letters, Frames, Bucket, Attempts;
    public string Device = "cpu";
}
