/*
 * Reads and writes WAV files as float sample arrays. ReadMono walks the RIFF chunks, takes the
 * format from the fmt chunk and decodes the first data chunk, averaging the channels into one.
 * WritePcm16 emits a fixed 44-byte mono 16-bit PCM header, then writes the samples in chunks to a
 * path or an open stream.
 */
using System.Buffers.Binary;

namespace Quavefen.Tts.Audio;

public static class WavIo
{
    /// <summary>Reads a WAV as mono float in -1..1 (channels averaged): PCM int16, int24 and int32, and float32.</summary>
    public static (float[] Samples, int Rate) ReadMono(string path)
    {
        var b = File.ReadAllBytes(path);
        // Checks the two header tags at offsets 0 and 8; files shorter than 12 bytes are rejected
        // before either is read.
        if (b.Length < 12 || BinaryPrimitives.ReadUInt32LittleEndian(b) != 0x46464952u || BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(8)) != 0x45564157u)
            throw new InvalidDataException(path + " is not a WAV file");
        int pos = 12, channels = 0, bits = 0, rate = 0, format = 0;
        while (pos + 8 <= b.Length)
        {
            uint id = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(pos));
            int size = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(pos + 4));
            int body = pos + 8;
            if (id == 0x20746D66) // fmt
            {
                format = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body));
                channels = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body + 2));
                rate = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(body + 4));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body + 14));
                // For the extensible format code, the real code is the first field of the
                // subformat at body + 24, read only when the chunk is long enough.
                if (format == 0xFFFE && size >= 26) format = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body + 24));
            }
            else if (id == 0x61746164) // data
            {
                // A data size past the end of the file is clipped, so a truncated file yields the
                // samples that are present.
                size = (int)Math.Min((uint)size, (uint)(b.Length - body));
                int bytesPerSample = bits / 8;
                // The data chunk is decoded with the fmt fields read before it; a trailing partial
                // frame is dropped.
                int frames = size / (bytesPerSample * channels);
                var mono = new float[frames];
                for (int f = 0; f < frames; f++)
                {
                    double sum = 0;
                    for (int c = 0; c < channels; c++)
                    {
                        int p = body + (f * channels + c) * bytesPerSample;
                        // For 24-bit, three little-endian bytes are shifted up 8 and
                        // arithmetically back down, which sign-extends bit 23; bytes 00 00 80 give
                        // -8388608, which is -1.0.
                        sum += (format, bits) switch
                        {
                            (1, 16) => BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(p)) / 32768.0,
                            (1, 24) => (((b[p] | (b[p + 1] << 8) | (b[p + 2] << 16)) << 8) >> 8) / 8388608.0,
                            (1, 32) => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(p)) / 2147483648.0,
                            (3, 32) => BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(p)),
                            _ => throw new InvalidDataException($"unsupported WAV format {format}/{bits} bit"),
                        };
                    }
                    mono[f] = (float)(sum / channels);
                }
                return (mono, rate);
            }
            // A chunk with an odd size is followed by one pad byte.
            pos = body + size + (size & 1);
        }
        throw new InvalidDataException(path + " has no audio data");
    }

    /// <summary>Writes mono 16-bit PCM with a 44-byte header: rounded, clipped to 16 bits, little-endian.</summary>
    public static void WritePcm16(string path, ReadOnlySpan<float> samples, int sampleRate)
    {
        using var f = File.Create(path);
        WritePcm16(f, samples, sampleRate);
    }

    public static void WritePcm16(Stream s, ReadOnlySpan<float> samples, int sampleRate)
    {
        Span<byte> header = stackalloc byte[44];
        int bytes = samples.Length * 2;
        BinaryPrimitives.WriteUInt32LittleEndian(header, 0x46464952u);
        // The RIFF size counts everything after its own field, 36 header bytes plus the data; one
        // second at 24000 Hz gives 48000 data bytes and a size of 48036.
        BinaryPrimitives.WriteInt32LittleEndian(header[4..], 36 + bytes);
        BinaryPrimitives.WriteUInt32LittleEndian(header[8..], 0x45564157u);
        BinaryPrimitives.WriteUInt32LittleEndian(header[12..], 0x20746D66u);
        BinaryPrimitives.WriteInt32LittleEndian(header[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(header[20..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(header[22..], 1);
        BinaryPrimitives.WriteInt32LittleEndian(header[24..], sampleRate);
        // Byte rate and block align for one 16-bit channel: rate × 2 and 2.
        BinaryPrimitives.WriteInt32LittleEndian(header[28..], sampleRate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(header[32..], 2);
        BinaryPrimitives.WriteInt16LittleEndian(header[34..], 16);
        BinaryPrimitives.WriteUInt32LittleEndian(header[36..], 0x61746164u);
        BinaryPrimitives.WriteInt32LittleEndian(header[40..], bytes);
        s.Write(header);

        // Writes up to 64 KiB (32768 samples) at a time; an empty signal writes only the header.
        var chunk = new byte[Math.Min(bytes, 64 * 1024)];
        for (int i = 0; i < samples.Length;)
        {
            int n = Math.Min(chunk.Length / 2, samples.Length - i);
            for (int k = 0; k < n; k++)
            {
                // Each sample is scaled by 32767, rounded and clamped: 1.0 gives 32767, while 1.5
                // gives 49150 and is clamped to 32767.
                double v = Math.Round((double)(samples[i + k] * 32767f));
                BinaryPrimitives.WriteInt16LittleEndian(chunk.AsSpan(k * 2), (short)Math.Clamp(v, short.MinValue, short.MaxValue));
            }
            s.Write(chunk, 0, n * 2);
            i += n;
        }
    }
}
