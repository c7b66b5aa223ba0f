using System.Buffers.Binary;
using System.Text;

namespace Quavefen.Platform.Memory;

/// <summary>
/// Typed reads over the generic memory reader. Extension methods (not an
/// interface) so reads stay inlinable and add no surface to every
/// implementer; each returns false (or null) on an unreadable address rather
/// than throwing.
/// </summary>
internal static class MemoryReaderExtensions
{
    public static bool TryReadU64(this IMemoryReader m, nint address, out ulong value)
    {
        Span<byte> b = stackalloc byte[8];
        var ok = m.TryRead(address, b);
        // On failure the out value is 0, so a caller that ignores the result reads 0 rather than
        // stale stack bytes.
        value = ok ? BinaryPrimitives.ReadUInt64LittleEndian(b) : 0;
        return ok;
    }

    public static bool TryReadPtr(this IMemoryReader m, nint address, out nint value)
    {
        var ok = m.TryReadU64(address, out var v);
        // Assumes a 64-bit target: pointers are read as 8 bytes little-endian and cast to nint.
        value = (nint)v;
        return ok;
    }

    public static bool TryReadI32(this IMemoryReader m, nint address, out int value)
    {
        Span<byte> b = stackalloc byte[4];
        var ok = m.TryRead(address, b);
        value = ok ? BinaryPrimitives.ReadInt32LittleEndian(b) : 0;
        return ok;
    }

    public static bool TryReadU8(this IMemoryReader m, nint address, out byte value)
    {
        Span<byte> b = stackalloc byte[1];
        var ok = m.TryRead(address, b);
        value = ok ? b[0] : (byte)0;
        return ok;
    }

    /// <summary>Reads arbitrary bytes; null when the address is unreadable.</summary>
    public static byte[]? TryReadBytes(this IMemoryReader m, nint address, int length)
    {
        // Sanity-bound the allocation: a corrupted length must not explode.
        if (length < 0 || length > 64 * 1024 * 1024) return null;
        var bytes = new byte[length];
        return m.TryRead(address, bytes) ? bytes : null;
    }

    /// <summary>
    /// Reads potentially large spans in 1 MiB chunks. A chunk that cannot be
    /// read as a whole is retried page by page (4 KiB); unreadable pages are
    /// zero-filled rather than discarding an otherwise valid snapshot.
    /// Return contract: the number of zero-filled pages when at least one
    /// page was readable (or the buffer is empty), -1 when nothing could be
    /// read.
    /// </summary>
    public static int ReadLarge(this IMemoryReader m, nint address, byte[] dest)
    {
        const int chunk = 1 << 20;
        const int page = 4096;
        var zeroed = 0;
        var any = 0;
        for (var off = 0; off < dest.Length; off += chunk)
        {
            var len = Math.Min(chunk, dest.Length - off);
            if (m.TryRead(address + off, dest.AsSpan(off, len)))
            {
                // Counts whole pages, rounding up; a 5000-byte tail chunk counts as 2 readable
                // pages.
                any += (len + page - 1) / page;
                continue;
            }
            // Whole-chunk read failed; retry in 4 KiB steps so one unmapped page does not lose the
            // other 255 pages of the chunk.
            for (var sub = 0; sub < len; sub += page)
            {
                var subLen = Math.Min(page, len - sub);
                if (m.TryRead(address + off + sub, dest.AsSpan(off + sub, subLen))) any++;
                else
                {
                    // Clears the page explicitly because a failed read may have left partial bytes
                    // in the span.
                    dest.AsSpan(off + sub, subLen).Clear();
                    zeroed++;
                }
            }
        }
        // An empty buffer returns 0, not -1, since there was nothing to fail to read.
        return any == 0 && dest.Length > 0 ? -1 : zeroed;
    }

    /// <summary>
    /// Reads a UTF-8 NUL-terminated string, capped at maxBytes. When the full
    /// window is unreadable the read length is halved until it succeeds; null
    /// when nothing is readable or no terminator lies within the read bytes.
    /// </summary>
    public static string? TryReadUtf8Z(this IMemoryReader m, nint address, int maxBytes = 256)
    {
        var buffer = new byte[maxBytes];
        var readable = maxBytes;
        // Halving narrows the window until it stops crossing into an unreadable page; 256 tries
        // 128, 64, ... down to 1.
        while (readable > 0 && !m.TryRead(address, buffer.AsSpan(0, readable)))
            readable /= 2;
        if (readable == 0) return null;
        // Searches only the bytes actually read, so zeros in the unread tail of the buffer cannot
        // pose as the terminator.
        var end = Array.IndexOf(buffer, (byte)0, 0, readable);
        return end >= 0 ? Encoding.UTF8.GetString(buffer, 0, end) : null;
    }
}
