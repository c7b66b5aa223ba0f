using System.Buffers.Binary;
using System.Text;

namespace Quavefen.Platform.Memory;

/// <summary>A PE image as it is mapped in a process: its section table and its export directory,
/// read through any <see cref="IMemoryReader"/>.</summary>
public sealed class PeImage
{
    private readonly uint _exportRva, _exportSize;

    private PeImage(IReadOnlyList<PeSection> sections, uint exportRva, uint exportSize)
    {
        Sections = sections;
        _exportRva = exportRva;
        _exportSize = exportSize;
    }

    public IReadOnlyList<PeSection> Sections { get; }

    /// <summary>The headers at the module's base; null when they are unreadable or not a PE image.</summary>
    public static PeImage? FromMemory(IMemoryReader reader, nint moduleBase)
    {
        var dos = new byte[64];
        if (!reader.TryRead(moduleBase, dos) || dos[0] != 'M' || dos[1] != 'Z') return null;
        var peOffset = BinaryPrimitives.ReadInt32LittleEndian(dos.AsSpan(0x3C));
        // Bounding e_lfanew keeps the header read within 4 KiB of the base.
        if (peOffset is <= 0 or > 4096) return null;
        var head = new byte[24];
        // 0x00004550 is the "PE\0\0" signature read little-endian.
        if (!reader.TryRead(moduleBase + peOffset, head) || BinaryPrimitives.ReadUInt32LittleEndian(head) != 0x0000_4550) return null;
        // NumberOfSections is at 6 and SizeOfOptionalHeader at 20 in the 24-byte signature and
        // file header.
        var sectionCount = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(6));
        var optionalSize = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(20));
        var optional = new byte[optionalSize];
        // Needs at least the 2-byte magic that selects the directory offset.
        if (!reader.TryRead(moduleBase + peOffset + 24, optional) || optionalSize < 2) return null;
        // PE32+ (0x20B) keeps its data directories at 112, PE32 (0x10B) at 96; the export directory is the first.
        var dirOffset = BinaryPrimitives.ReadUInt16LittleEndian(optional) == 0x20B ? 112 : 96;
        uint exportRva = 0, exportSize = 0;
        // An optional header too short to hold the export directory leaves the export list empty.
        if (optionalSize >= dirOffset + 8)
        {
            exportRva = BinaryPrimitives.ReadUInt32LittleEndian(optional.AsSpan(dirOffset));
            exportSize = BinaryPrimitives.ReadUInt32LittleEndian(optional.AsSpan(dirOffset + 4));
        }
        // Section headers are 40 bytes each and follow the optional header directly.
        var table = new byte[sectionCount * 40];
        if (!reader.TryRead(moduleBase + peOffset + 24 + optionalSize, table)) return null;
        var sections = new List<PeSection>(sectionCount);
        for (var i = 0; i < sectionCount; i++)
        {
            var s = table.AsSpan(i * 40, 40);
            // Names are padded with NULs to 8 bytes.
            sections.Add(new PeSection(Encoding.ASCII.GetString(s[..8]).TrimEnd('\0'),
                BinaryPrimitives.ReadUInt32LittleEndian(s[12..]), BinaryPrimitives.ReadUInt32LittleEndian(s[8..]),
                BinaryPrimitives.ReadUInt32LittleEndian(s[20..]), BinaryPrimitives.ReadUInt32LittleEndian(s[16..]),
                BinaryPrimitives.ReadUInt32LittleEndian(s[36..])));
        }
        return new PeImage(sections, exportRva, exportSize);
    }

    /// <summary>The named exports; a forwarded one carries its target ("DLL.Function").</summary>
    public IReadOnlyList<PeExport> ReadExports(IMemoryReader reader, nint moduleBase)
    {
        var exports = new List<PeExport>();
        var dir = new byte[40];
        if (_exportRva == 0 || !reader.TryRead(moduleBase + (nint)_exportRva, dir)) return exports;
        // The standard export directory offsets apply: Base at 16, counts at 20 and 24, and the
        // three table RVAs at 28, 32 and 36.
        var ordinalBase = BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(16));
        var functionCount = BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(20));
        var nameCount = BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(24));
        // The cap keeps each table allocation under 4 MiB.
        if (functionCount > 1 << 20 || nameCount > 1 << 20) return exports;
        var functions = new byte[functionCount * 4];
        var names = new byte[nameCount * 4];
        var ordinals = new byte[nameCount * 2];
        if (!reader.TryRead(moduleBase + (nint)BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(28)), functions)
            || !reader.TryRead(moduleBase + (nint)BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(32)), names)
            || !reader.TryRead(moduleBase + (nint)BinaryPrimitives.ReadUInt32LittleEndian(dir.AsSpan(36)), ordinals))
            return exports;
        for (var i = 0; i < nameCount; i++)
        {
            var name = reader.TryReadUtf8Z(moduleBase + (nint)BinaryPrimitives.ReadUInt32LittleEndian(names.AsSpan(i * 4)));
            // The ordinal table holds unbiased indexes into the function table; ordinalBase is
            // added only to the reported ordinal.
            var index = BinaryPrimitives.ReadUInt16LittleEndian(ordinals.AsSpan(i * 2));
            // Unreadable names and out-of-range indexes are skipped, not treated as errors.
            if (name is null || index >= functionCount) continue;
            var rva = BinaryPrimitives.ReadUInt32LittleEndian(functions.AsSpan(index * 4));
            // An RVA inside the export directory is the text of a forwarder, not code.
            var forwarder = rva >= _exportRva && rva < _exportRva + _exportSize ? reader.TryReadUtf8Z(moduleBase + (nint)rva) ?? "" : "";
            exports.Add(new PeExport(name, (ushort)(ordinalBase + index), rva, forwarder));
        }
        return exports;
    }
}
