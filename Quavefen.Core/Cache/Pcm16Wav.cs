using System.Buffers.Binary;

namespace Quavefen.Core.Cache;

/// <summary>
/// Reads PCM16 WAV files: RIFF scan for "fmt " and "data", 16-bit samples, any channel count
/// (averaged to mono), float samples at source rate out.
/// </summary>
public static class Pcm16Wav
{
    /// <summary>A WAV's mono samples and its source rate, or null for a missing/short/non-PCM file.</summary>
    public static (float[] Samples, int SampleRate)? Read(string path)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            // 44 bytes is the minimum canonical WAV header; the RIFF form type at offset 8 is not
            // checked.
            if (bytes.Length < 44 || BinaryPrimitives.ReadUInt32LittleEndian(bytes) != 0x4646_4952) return null; // "RIFF"
            var pos = 12;
            // Channel count 1 so a malformed file that arrives without a fmt chunk reads as Pcm16 mono
            // rather than tripping the channel divisor with zero; well-formed files still
            // set it from the fmt chunk before data is read.
            var channels = 1;
            var rate = 0;
            var bits = 0;
            // Chunks are walked in order, so a data chunk before fmt is skipped because bits is
            // still 0.
            while (pos + 8 <= bytes.Length)
            {
                var id = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(pos));
                var size = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(pos + 4));
                var available = bytes.Length - pos - 8;
                if (id == 0x2074_6D66) // "fmt "
                {
                    if (available < 16) return null;
                    // Offsets are relative to the chunk header: channels at +10, rate at +12, bits
                    // per sample at +22.
                    channels = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(pos + 10));
                    if (channels == 0) return null;
                    rate = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(pos + 12));
                    bits = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(pos + 22));
                }
                else if (id == 0x6174_6164 && bits == 16) // "data"
                {
                    // A data size larger than the bytes present is clamped, so truncated files
                    // yield the frames that exist; stereo with 400 data bytes gives 100 frames.
                    var frames = Math.Clamp(size, 0, available) / (2 * channels);
                    var mono = new float[frames];
                    for (var f = 0; f < frames; f++)
                    {
                        // Mono per frame: the average of all channel samples.
                        float acc = 0f;
                        for (var c = 0; c < channels; c++)
                            acc += BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(pos + 8 + (f * channels + c) * 2)) / 32768f;
                        mono[f] = acc / channels;
                    }
                    // A rate of 0 is returned as is if the fmt chunk held 0.
                    return (mono, rate);
                }
                // Stops on a negative size or a chunk running past the end, so a file with no
                // usable data chunk returns null.
                if (size < 0 || size >= available) break;
                // RIFF chunks are word-aligned: an odd size is followed by a pad byte.
                pos += 8 + size + (size & 1);
            }
        }
        catch (IOException) { }
        return null;
    }

}
