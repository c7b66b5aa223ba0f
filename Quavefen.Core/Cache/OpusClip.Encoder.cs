using System.Buffers.Binary;
using Concentus;
using Concentus.Enums;

namespace Quavefen.Core.Cache;

public static partial class OpusClip
{
    /// <summary>20 ms frames: Opus's usual size for speech.</summary>
    const int FrameMs = 20;

    /// <summary>
    /// Mono float samples at a rate Opus accepts → one clip. Layout, little-endian: "VXO1", the
    /// int32 rate, the int32 sample count, "SKIP" and the int32 encoder lookahead a decoder drops
    /// from the front, then each 20 ms packet as a uint16 length and its bytes. The last frame is
    /// padded with silence; the sample count says where the clip ends.
    /// </summary>
    public static byte[] Encode(ReadOnlySpan<float> samples, int sampleRate, int bitrate = DefaultBitrate)
    {
        if (!Supports(sampleRate)) throw new ArgumentOutOfRangeException(nameof(sampleRate), sampleRate, "Opus needs 8, 12, 16, 24 or 48 kHz");
        var encoder = OpusCodecFactory.CreateEncoder(sampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        encoder.Bitrate = bitrate;
        int frame = sampleRate * FrameMs / 1000;
        using var ms = new MemoryStream();
        Span<byte> head = stackalloc byte[20];
        BinaryPrimitives.WriteUInt32LittleEndian(head, Magic);
        BinaryPrimitives.WriteInt32LittleEndian(head[4..], sampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(head[8..], samples.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(head[12..], SkipMagic);
        BinaryPrimitives.WriteInt32LittleEndian(head[16..], encoder.Lookahead);
        ms.Write(head);
        var pcm = new float[frame];
        var packet = new byte[1275]; // the largest Opus packet
        Span<byte> len = stackalloc byte[2];
        // The lookahead is encoded too, so the decoder's output covers the whole clip after the skip.
        int total = samples.Length + encoder.Lookahead;
        for (int at = 0; at < total; at += frame)
        {
            Array.Clear(pcm);
            if (at < samples.Length) samples.Slice(at, Math.Min(frame, samples.Length - at)).CopyTo(pcm);
            int n = encoder.Encode(pcm, frame, packet, packet.Length);
            BinaryPrimitives.WriteUInt16LittleEndian(len, (ushort)n);
            ms.Write(len);
            ms.Write(packet, 0, n);
        }
        return ms.ToArray();
    }

    /// <summary>A clip written by <see cref="Encode"/> back to samples at its rate; null when it is not one.</summary>
    public static (float[] Samples, int SampleRate)? Decode(ReadOnlySpan<byte> clip)
    {
        if (clip.Length < 20 || BinaryPrimitives.ReadUInt32LittleEndian(clip) != Magic
            || BinaryPrimitives.ReadUInt32LittleEndian(clip[12..]) != SkipMagic) return null;
        var rate = BinaryPrimitives.ReadInt32LittleEndian(clip[4..]);
        var count = BinaryPrimitives.ReadInt32LittleEndian(clip[8..]);
        var skip = BinaryPrimitives.ReadInt32LittleEndian(clip[16..]);
        if (!Supports(rate) || count < 0 || skip < 0) return null;
        var decoder = OpusCodecFactory.CreateDecoder(rate, 1);
        var frame = rate * FrameMs / 1000;
        var all = new float[count + skip + frame];
        var pcm = new float[frame];
        int written = 0, at = 20;
        while (at + 2 <= clip.Length && written < count + skip)
        {
            int n = BinaryPrimitives.ReadUInt16LittleEndian(clip[at..]);
            at += 2;
            if (at + n > clip.Length) return null;
            var decoded = decoder.Decode(clip.Slice(at, n), pcm, frame);
            at += n;
            pcm.AsSpan(0, Math.Min(decoded, all.Length - written)).CopyTo(all.AsSpan(written));
            written += decoded;
        }
        // The encoder's lookahead comes first: it is dropped, and the clip ends at its sample count.
        return (all.AsSpan(skip, Math.Min(count, Math.Max(0, written - skip))).ToArray(), rate);
    }
}
