using System.Buffers.Binary;
using System.Text;

namespace Quavefen.Platform.Games.UnityAudioClips;

/// <summary>One audio clip a Unity game ships: its asset name and its length.</summary>
public sealed record Clip(string Name, double LengthMs);

/// <summary>
/// Lists the AudioClip objects in a Unity game's data folder: the serialized asset files
/// (<c>*.assets</c>, <c>level*</c>) and the asset bundles (UnityFS, uncompressed or LZ4 blocks).
/// Only what the clip's name and length need is read: the file's object table and the start of
/// each AudioClip object (m_Name, four ints, m_Length in seconds, as laid out since Unity 5).
/// </summary>
public static class UnityAudioClipReader
{
    private const int AudioClipClassId = 83;

    /// <summary>The clips under the data folder beside the game's exe; unreadable files are skipped.</summary>
    public static IReadOnlyList<Clip> Find(string exePath)
    {
        var dir = Path.Combine(Path.GetDirectoryName(exePath) ?? "", Path.GetFileNameWithoutExtension(exePath) + "_Data");
        var clips = new List<Clip>();
        if (!Directory.Exists(dir)) return clips;
        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            var name = Path.GetFileName(file);
            if (name.EndsWith(".resS", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".resource", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
            try { clips.AddRange(Read(File.ReadAllBytes(file))); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException
                                          or ArgumentOutOfRangeException or IndexOutOfRangeException or OverflowException) { }
        }
        return clips;
    }

    /// <summary>The clips of one file: a bundle or a serialized file; nothing for anything else.</summary>
    public static IReadOnlyList<Clip> Read(byte[] data)
    {
        if (data.Length > 8 && Encoding.ASCII.GetString(data, 0, 7) == "UnityFS")
            return Bundle(data).SelectMany(f => SerializedFile(f)).ToList();
        return SerializedFile(data);
    }

    // ---- UnityFS bundles --------------------------------------------------

    private static IEnumerable<byte[]> Bundle(byte[] d)
    {
        var p = 8;
        var version = ReadU32BE(d, ref p);
        CString(d, ref p); CString(d, ref p);
        p += 8; // bundle size
        var compressedInfo = (int)ReadU32BE(d, ref p);
        var infoSize = (int)ReadU32BE(d, ref p);
        var flags = ReadU32BE(d, ref p);
        if (version >= 7) p = (p + 15) & ~15;
        var infoAtEnd = (flags & 0x80) != 0;
        var infoStart = infoAtEnd ? d.Length - compressedInfo : p;
        var info = Decompress(d.AsSpan(infoStart, compressedInfo), infoSize, (int)(flags & 0x3F));
        var dataStart = infoAtEnd ? p : infoStart + compressedInfo;
        if ((flags & 0x200) != 0) dataStart = (dataStart + 15) & ~15;

        var q = 16; // hash
        var blockCount = ReadI32BE(info, ref q);
        using var stream = new MemoryStream();
        for (var i = 0; i < blockCount; i++)
        {
            var size = (int)ReadU32BE(info, ref q);
            var packed = (int)ReadU32BE(info, ref q);
            var blockFlags = BinaryPrimitives.ReadUInt16BigEndian(info.AsSpan(q)); q += 2;
            stream.Write(Decompress(d.AsSpan(dataStart, packed), size, blockFlags & 0x3F));
            dataStart += packed;
        }
        var all = stream.GetBuffer();
        var nodeCount = ReadI32BE(info, ref q);
        for (var i = 0; i < nodeCount; i++)
        {
            var offset = BinaryPrimitives.ReadInt64BigEndian(info.AsSpan(q)); q += 8;
            var size = BinaryPrimitives.ReadInt64BigEndian(info.AsSpan(q)); q += 8;
            var nodeFlags = ReadU32BE(info, ref q);
            CString(info, ref q);
            // Flag 4 marks a serialized file; the rest are resources and scenes' extra data.
            if ((nodeFlags & 4) != 0) yield return all.AsSpan((int)offset, (int)size).ToArray();
        }
    }

    private static byte[] Decompress(ReadOnlySpan<byte> src, int size, int kind) => kind switch
    {
        0 => src[..size].ToArray(),
        2 or 3 => Lz4.Decode(src, size),
        _ => throw new InvalidDataException($"compression {kind} not supported"),
    };

    // ---- serialized files ---------------------------------------------------

    private static List<Clip> SerializedFile(byte[] d)
    {
        var clips = new List<Clip>();
        if (d.Length < 48) return clips;
        var p = 8;
        var version = (int)ReadU32BE(d, ref p);
        if (version is < 9 or > 30) return clips;
        long dataOffset = ReadU32BE(d, ref p);
        var bigEndian = d[p] != 0; p += 4;
        if (version >= 22)
        {
            p += 4 + 8;                                   // metadata size, file size
            dataOffset = BinaryPrimitives.ReadInt64BigEndian(d.AsSpan(p)); p += 16;
        }
        var r = new Reader(d, p, bigEndian);
        r.CString();                                      // Unity version
        r.I32();                                          // target platform
        var typeTrees = version >= 13 && r.U8() != 0;
        var classIds = new List<int>();
        var typeCount = r.I32();
        for (var i = 0; i < typeCount; i++)
        {
            var classId = r.I32();
            classIds.Add(classId);
            if (version >= 16) r.U8();
            if (version >= 17) r.Skip(2);
            if (version >= 13) r.Skip(classId is 114 or < 0 ? 32 : 16);
            if (typeTrees)
            {
                var nodes = r.I32();
                var strings = r.I32();
                r.Skip(nodes * (version >= 19 ? 32 : 24) + strings);
                if (version >= 21) r.Skip(r.I32() * 4);
            }
        }
        var objectCount = r.I32();
        for (var i = 0; i < objectCount; i++)
        {
            if (version >= 14) r.Align(4);
            if (version >= 14) r.Skip(8); else r.Skip(4);  // path id
            long start = version >= 22 ? r.I64() : r.U32();
            var size = r.U32();
            var typeIndex = r.I32();
            if (version < 16) r.Skip(2);                   // class id
            if (version < 11) r.Skip(2);                   // destroyed flag
            if (version is >= 11 and < 17) r.Skip(2);      // script type index
            if (version is 15 or 16) r.Skip(1);            // stripped
            var classId = version >= 16 ? (typeIndex >= 0 && typeIndex < classIds.Count ? classIds[typeIndex] : -1) : typeIndex;
            if (classId == AudioClipClassId && dataOffset + start + size <= d.Length && AudioClip(d, (int)(dataOffset + start), bigEndian) is { } clip)
                clips.Add(clip);
        }
        return clips;
    }

    /// <summary>m_Name, then m_LoadType, m_Channels, m_Frequency, m_BitsPerSample, then m_Length in seconds.</summary>
    private static Clip? AudioClip(byte[] d, int at, bool bigEndian)
    {
        var r = new Reader(d, at, bigEndian);
        var length = r.I32();
        if (length is < 0 or > 1024) return null;
        var name = Encoding.UTF8.GetString(d, r.Position, length);
        r.Skip(length);
        r.Align(4);
        r.Skip(16);
        var seconds = r.F32();
        return seconds is > 0 and < 36_000 ? new Clip(name, Math.Round(seconds * 1000, 1)) : null;
    }

    private static uint ReadU32BE(byte[] d, ref int p) { var v = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p)); p += 4; return v; }
    private static int ReadI32BE(byte[] d, ref int p) { var v = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(p)); p += 4; return v; }

    private static string CString(byte[] d, ref int p)
    {
        var end = Array.IndexOf(d, (byte)0, p);
        if (end < 0) throw new InvalidDataException("unterminated string");
        var s = Encoding.UTF8.GetString(d, p, end - p);
        p = end + 1;
        return s;
    }

    /// <summary>Reads a serialized file's metadata and objects in the file's own byte order.</summary>
    private sealed class Reader(byte[] d, int position, bool bigEndian)
    {
        public int Position { get; private set; } = position;
        public void Skip(int n) => Position += n;
        public void Align(int n) => Position = (Position + n - 1) / n * n;
        public byte U8() => d[Position++];
        public int I32() { var v = bigEndian ? BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(Position)) : BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(Position)); Position += 4; return v; }
        public uint U32() => unchecked((uint)I32());
        public long I64() { var v = bigEndian ? BinaryPrimitives.ReadInt64BigEndian(d.AsSpan(Position)) : BinaryPrimitives.ReadInt64LittleEndian(d.AsSpan(Position)); Position += 8; return v; }
        public float F32() => BitConverter.Int32BitsToSingle(I32());
        public string CString() { var p = Position; var s = UnityAudioClipReader.CString(d, ref p); Position = p; return s; }
    }
}
