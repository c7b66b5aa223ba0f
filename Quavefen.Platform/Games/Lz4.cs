/*
 * Decodes a raw LZ4 block of literal runs and back-references into a buffer of a known
 * uncompressed size. Input whose lengths or offsets would run past either buffer is rejected.
 */
namespace Quavefen.Platform.Games;

/// <summary>Pure-managed LZ4 block decoder.</summary>
public static class Lz4
{
    /// <summary>Decodes one raw LZ4 block into exactly <paramref name="size"/> bytes.</summary>
    public static byte[] Decode(ReadOnlySpan<byte> src, int size)
    {
        var dst = new byte[size];
        int ip = 0, op = 0;
        while (ip < src.Length)
        {
            int token = src[ip++];
            int lit = token >> 4;
            // A length nibble of 15 is extended by adding each following byte until one is below
            // 255. For example, 15 followed by 255 and then 10 gives 280.
            if (lit == 15) { int b; do { b = src[ip++]; lit += b; } while (b == 255); }
            if (op + lit > dst.Length || ip + lit > src.Length) throw new InvalidDataException("corrupt LZ4 block (literals)");
            src.Slice(ip, lit).CopyTo(dst.AsSpan(op));
            ip += lit; op += lit;
            if (ip >= src.Length) break; // last sequence: literals only, no match
            // The match offset is two bytes, read little-endian.
            int offset = src[ip] | (src[ip + 1] << 8);
            ip += 2;
            int matchLen = token & 0xF;
            if (matchLen == 15) { int b; do { b = src[ip++]; matchLen += b; } while (b == 255); }
            matchLen += 4;
            if (offset == 0 || offset > op || op + matchLen > dst.Length) throw new InvalidDataException("corrupt LZ4 block (match)");
            // The copy goes byte by byte so that overlapping matches, where the offset is smaller
            // than the length, repeat output just written.
            for (int i = 0; i < matchLen; i++) { dst[op] = dst[op - offset]; op++; }
        }
        // This also catches input that ends before the expected size is filled.
        if (op != size) throw new InvalidDataException($"LZ4 block decoded to {op} bytes, expected {size}");
        return dst;
    }
}
