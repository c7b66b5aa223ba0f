using System.Buffers.Binary;
using System.Text;

namespace Quavefen.Platform.Memory;

/// <summary>Thrown when a file is not the IL2CPP metadata format, or is corrupt.</summary>
public sealed class Il2CppMetadataException(string message) : Exception(message);

/// <summary>
/// Reader for the Unity IL2CPP metadata file (<c>global-metadata.dat</c>). Supports
/// format versions 27–31 (Unity 2020.2 through 2022.3).
/// </summary>
/// <remarks>
/// <para>
/// The metadata file carries the complete type/method/field catalogue for an
/// IL2CPP game — the same data that <c>il2cppdumper</c> extracts — and needs no
/// cooperation from the running process. Only the fixed part of each definition
/// record is read, and every cross-reference it uses — field ranges, image type
/// ranges, string indices — is at a stable offset, so the 88-byte
/// <c>Il2CppTypeDefinition</c> layout is read the same way for every supported version.
/// </para>
/// <para>
/// <b>Obfuscated and encrypted metadata is refused deliberately</b>, as is any
/// layout mismatch (payload size not a whole number of records, an index out of
/// bounds): that is exactly where an unverified offset becomes a silently wrong read.
/// </para>
/// </remarks>
public sealed class Il2CppMetadata
{
    /// <summary>Magic at offset 0 of every metadata file.</summary>
    public const uint Sanity = 0xFAB11BAF;

    /// <summary>Offsets 0..256 are the header: a sanity word, a version word, then (offset,length) pairs.</summary>
    public const int HeaderSize = 256;

    /// <summary>Size of one <c>Il2CppTypeDefinition</c> record.</summary>
    public const int TypeDefinitionSize = 88;

    /// <summary>Size of one <c>Il2CppFieldDefinition</c>: three ints.</summary>
    public const int FieldDefinitionSize = 12;

    /// <summary>Size of one <c>Il2CppPropertyDefinition</c>: five ints (token included).</summary>
    public const int PropertyDefinitionSize = 20;

    /// <summary>Size of one <c>Il2CppImageDefinition</c>: ten ints.</summary>
    public const int ImageDefinitionSize = 40;

    public const int MinVersion = 27, MaxVersion = 31;

    /// <summary>
    /// Byte offsets of the sections this reader uses. These identify Unity's
    /// fixed metadata header, so they are wire-format constants rather than
    /// product configuration.
    /// </summary>
    internal const int
        HStringLiteral = 1 * 8,
        HString = 3 * 8,
        HProperties = 5 * 8,
        HFields = 12 * 8,
        HTypeDefinitions = 20 * 8,
        HImages = 21 * 8,
        HAssemblies = 22 * 8;

    private readonly byte[] _data;
    private readonly Dictionary<int, string> _strings = new();          // string index → value, decoded once
    private Dictionary<string, List<int>>? _byName;                     // "Ns.Name" → type indices, built lazily

    public int Version { get; }
    public int Length => _data.Length;
    public int StringOffset { get; }
    public int StringSize { get; }
    public int TypeDefinitionsOffset { get; }
    public int TypeDefinitionCount { get; }
    public int FieldsOffset { get; }
    public int FieldCount { get; }
    public int PropertiesOffset { get; }
    public int PropertyCount { get; }
    public int ImagesOffset { get; }
    public int ImageCount { get; }
    public ReadOnlySpan<byte> Bytes => _data;

    private Il2CppMetadata(byte[] data)
    {
        // Assigned before any check because U32 and I32 read from this array.
        _data = data;
        if (data.Length < HeaderSize)
            throw new Il2CppMetadataException("file too small for an IL2CPP metadata header");

        var sanity = U32(0);
        if (sanity != Sanity)
            throw new Il2CppMetadataException(
                $"not an IL2CPP metadata file (sanity 0x{sanity:X8}; encrypted or obfuscated metadata is not supported)");

        Version = I32(4);
        if (Version is < MinVersion or > MaxVersion)
            throw new Il2CppMetadataException(
                $"unsupported IL2CPP metadata version {Version} (supported: {MinVersion}–{MaxVersion}, Unity 2020.2 – 2022.3)");

        // The first section must begin right after the 256-byte header. Otherwise the header holds
        // a different number of pairs, and the fixed H* positions would read the wrong ones.
        if (U32(8) != HeaderSize)
            throw new Il2CppMetadataException($"unexpected metadata header layout (first section at 0x{U32(8):X})");

        // Checks all 31 (offset, size) pairs from 8 to 248, not only the ones used, so any header
        // entry that points outside the file is refused up front.
        for (var pos = 8; pos < HeaderSize; pos += 8) Section(pos, 1, "header section");

        (StringOffset, StringSize) = Section(HString, 1, "strings");
        (TypeDefinitionsOffset, TypeDefinitionCount) = Section(HTypeDefinitions, TypeDefinitionSize, "type definitions");
        (FieldsOffset, FieldCount) = Section(HFields, FieldDefinitionSize, "field definitions");
        (PropertiesOffset, PropertyCount) = Section(HProperties, PropertyDefinitionSize, "property definitions");
        (ImagesOffset, ImageCount) = Section(HImages, ImageDefinitionSize, "image definitions");

        // An empty type or image table is refused, so the sampling loop below always checks at
        // least type 0.
        if (TypeDefinitionCount == 0 || ImageCount == 0)
            throw new Il2CppMetadataException("metadata has no types or images");

        for (var i = 0; i < ImageCount; i++)
        {
            // Image record: name index at +0, first type index at +8, type count at +12.
            var img = ImagesOffset + i * ImageDefinitionSize;
            var start = I32(img + 8);
            var count = I32(img + 12);
            // Long arithmetic keeps a huge start plus count from wrapping. Once this passes, the
            // int sums in ImageOfType and GameTypesMatching cannot overflow.
            if (start < 0 || count < 0 || (long)start + count > TypeDefinitionCount)
                throw new Il2CppMetadataException($"image {i} type range out of bounds");
            if (!ValidString(I32(img)))
                throw new Il2CppMetadataException($"image {i} name out of bounds");
        }

        // Spot-check a sample of type records rather than the whole table.
        var step = Math.Max(1, TypeDefinitionCount / 64);
        for (var t = 0; t < TypeDefinitionCount; t += step)
        {
            var type = Type(t);
            if (!ValidString(type.NameIndex) || !ValidString(type.NamespaceIndex))
                throw new Il2CppMetadataException($"type {t} name out of bounds");
            // A type with no fields has its start ignored, so only non-empty ranges must fit
            // inside the field table.
            if (type.FieldCount > 0 && (type.FieldStart < 0 || (long)type.FieldStart + type.FieldCount > FieldCount))
                throw new Il2CppMetadataException($"type {t} field range out of bounds");
        }
    }

    public static Il2CppMetadata Parse(byte[] data) => new(data);

    public static Il2CppMetadata Load(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new Il2CppMetadataException("global-metadata.dat not found");
        // The whole file is read into memory, so anything over 512 MiB (536,870,912 bytes) is
        // refused before reading.
        if (info.Length > 512L * 1024 * 1024) throw new Il2CppMetadataException("global-metadata.dat implausibly large");
        return new Il2CppMetadata(File.ReadAllBytes(path));
    }

    /// <summary>
    /// Where Unity puts the metadata beside a game executable:
    /// <c>&lt;Name&gt;_Data/il2cpp_data/Metadata/global-metadata.dat</c>.
    /// </summary>
    public static string PathFor(string exePath) =>
        Path.Combine(
            Path.GetDirectoryName(exePath) ?? "",
            Path.GetFileNameWithoutExtension(exePath) + "_Data",
            "il2cpp_data",
            "Metadata",
            "global-metadata.dat");

    /// <summary>
    /// Bounds- and record-size-checked reader for one header section: its byte
    /// offset and its number of records. 0 is a real empty section.
    /// </summary>
    private (int Offset, int Count) Section(int headerPos, int recordSize, string what)
    {
        var offset = U32(headerPos);
        var size = I32(headerPos + 4);
        // The offset is read unsigned, so anything at or above 2^31 fails the length test, and the
        // long sum cannot overflow. Together these make the int cast in the return safe.
        if (size < 0 || offset > _data.Length || (long)offset + size > _data.Length)
            throw new Il2CppMetadataException(what + " section out of bounds");
        if (size % recordSize != 0)
            throw new Il2CppMetadataException(
                $"{what} section size {size} is not a multiple of {recordSize} (different metadata layout)");
        return ((int)offset, size / recordSize);
    }

    private uint U32(int at) => BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(at, 4));
    private int I32(int at) => BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(at, 4));
    private ushort U16(int at) => BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(at, 2));

    private bool ValidString(int index) => index >= 0 && index < StringSize;

    /// <summary>The NUL-terminated string a value points at. Throws on an out-of-range pointer.</summary>
    public string GetString(int index)
    {
        if (!ValidString(index)) throw new ArgumentOutOfRangeException(nameof(index));
        // The cache is shared, so lookups and inserts happen under one lock. Each distinct index
        // is decoded once and kept for the object's lifetime.
        lock (_strings)
        {
            if (_strings.TryGetValue(index, out var cached)) return cached;
            // The span runs from the index to the end of the string section, so a string with no
            // NUL terminator takes the rest of the section.
            var span = _data.AsSpan(StringOffset + index, StringSize - index);
            var end = span.IndexOf((byte)0);
            var value = Encoding.UTF8.GetString(end < 0 ? span : span[..end]);
            _strings[index] = value;
            return value;
        }
    }

    /// <summary>Like <see cref="GetString"/>, but -1 / an out-of-range index is <c>null</c> (a valid unnamed slot).</summary>
    public string? TryGetString(long index) =>
        index < 0 || index >= StringSize ? null : GetString((int)index);

    /// <summary>The <c>Il2CppTypeDefinition</c> at <paramref name="index"/>, read field by field (layout is fixed for all versions 27–31).</summary>
    public Il2CppTypeDef Type(int index)
    {
        // The uint cast turns a negative index into a large one, so one compare rejects both ends.
        if ((uint)index >= (uint)TypeDefinitionCount) throw new ArgumentOutOfRangeException(nameof(index));
        var at = TypeDefinitionsOffset + index * TypeDefinitionSize;
        // Offsets within the 88-byte record: name at +0, namespace at +4, flags at +28, field
        // start at +32 and property start at +44. The two 16-bit counts sit at +66 for properties
        // and +68 for fields. Both counts widen from ushort, so they are never negative.
        return new Il2CppTypeDef(index, I32(at), I32(at + 4), U32(at + 28), I32(at + 32), U16(at + 68), I32(at + 44), U16(at + 66));
    }

    public string TypeName(int index) => GetString(Type(index).NameIndex);

    /// <summary>"" for the global namespace.</summary>
    public string TypeNamespace(int index) => GetString(Type(index).NamespaceIndex);

    public string FullName(int index)
    {
        var ns = TypeNamespace(index);
        return ns.Length == 0 ? TypeName(index) : ns + "." + TypeName(index);
    }

    /// <summary>An <c>Il2CppFieldDefinition</c>: nameIndex, typeIndex, token.</summary>
    public int FieldNameIndex(int fieldIndex)
    {
        if ((uint)fieldIndex >= (uint)FieldCount) throw new ArgumentOutOfRangeException(nameof(fieldIndex));
        return I32(FieldsOffset + fieldIndex * FieldDefinitionSize);
    }

    public string FieldName(int fieldIndex) => GetString(FieldNameIndex(fieldIndex));

    /// <summary>Field names in layout order — what tells you a game's Plugin/ConfigEntry shape.</summary>
    public IReadOnlyList<string> FieldNames(int typeIndex)
    {
        var type = Type(typeIndex);
        var names = new List<string>(type.FieldCount);
        for (var i = 0; i < type.FieldCount; i++) names.Add(FieldName(type.FieldStart + i));
        return names;
    }

    /// <returns>The field's ordinal within the containing type's layout, -1 if absent.</returns>
    public int FieldOrdinal(int typeIndex, string name)
    {
        var type = Type(typeIndex);
        for (var i = 0; i < type.FieldCount; i++)
            if (FieldName(type.FieldStart + i) == name) return i;
        return -1;
    }

    /// <summary>An <c>Il2CppImageDefinition</c>: nameIndex, assemblyIndex, typeStart, typeCount.</summary>
    public string ImageName(int imageIndex) => GetString(I32(ImagesOffset + imageIndex * ImageDefinitionSize));

    /// <returns>The image (assembly) a type belongs to, -1 if it isn't inside any image's type range.</returns>
    public int ImageOfType(int typeIndex)
    {
        for (var i = 0; i < ImageCount; i++)
        {
            var img = ImagesOffset + i * ImageDefinitionSize;
            var start = I32(img + 8);
            var count = I32(img + 12);
            if (typeIndex >= start && typeIndex < start + count) return i;
        }
        return -1;
    }

    /// <summary>
    /// Every type index with this full name (namespace may be "").
    /// Built lazily once, by a one-off scan of the type table.
    /// </summary>
    public IReadOnlyList<int> FindTypes(string ns, string name)
    {
        if (_byName is null)
        {
            // Keys are ordinal and case-sensitive. One full name can map to several indices, and
            // each list stays in ascending type order because the scan runs upward.
            var map = new Dictionary<string, List<int>>(TypeDefinitionCount, StringComparer.Ordinal);
            for (var i = 0; i < TypeDefinitionCount; i++)
            {
                var key = FullName(i);
                if (!map.TryGetValue(key, out var list)) map[key] = list = new List<int>(1);
                list.Add(i);
            }
            _byName = map;
        }
        // The key is built exactly as FullName builds it, so an empty namespace matches types in
        // the global namespace.
        return _byName.TryGetValue(ns.Length == 0 ? name : ns + "." + name, out var found)
            ? found : (IReadOnlyList<int>)[];
    }

    /// <summary>
    /// First type with this full name in the given assembly; if none is there (or no
    /// assembly is given), the first type with this name anywhere; -1 if there is none.
    /// </summary>
    public int FindType(string ns, string name, string? image = null)
    {
        var hits = FindTypes(ns, name);
        if (hits.Count == 0) return -1;
        if (image is not null)
            foreach (var t in hits)
            {
                var img = ImageOfType(t);
                // Image names compare case-insensitively, and a type outside every image range is
                // skipped.
                if (img >= 0 && ImageName(img).Equals(image, StringComparison.OrdinalIgnoreCase)) return t;
            }
        // With no match in the requested image, or no image given, this returns the lowest type
        // index with that name.
        return hits[0];
    }

    /// <summary>
    /// Every type whose name satisfies <paramref name="match"/>, outside the
    /// engine's own assemblies (Unity*, System, Mono, …). The engine metadata is a
    /// large share of all <see cref="TypeDefinitionCount"/> types, so callers that
    /// only care about game code should use this rather than walk the whole table.
    /// </summary>
    public IEnumerable<string> GameTypesMatching(Func<string, bool> match)
    {
        for (var img = 0; img < ImageCount; img++)
        {
            // This is a prefix test only, so a game assembly whose name starts with one of these
            // prefixes is skipped too.
            if (IsFrameworkImage(ImageName(img))) continue;
            var start = I32(ImagesOffset + img * ImageDefinitionSize + 8);
            var count = I32(ImagesOffset + img * ImageDefinitionSize + 12);
            for (var t = start; t < start + count; t++)
                if (match(TypeName(t))) yield return FullName(t);
        }
    }

    /// <summary>Images that are the engine/BCL rather than the game: prefix test, so it stays robust to Unity's built-in/trampoline image names.</summary>
    internal static bool IsFrameworkImage(string name) =>
        name.StartsWith("Unity", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("System", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("Mono.", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("mscorlib", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("netstandard", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("__Generated", StringComparison.OrdinalIgnoreCase);
}

/// <summary>The read fields of an <c>Il2CppTypeDefinition</c> (layout fixed across versions 27–31).</summary>
public readonly record struct Il2CppTypeDef(
    int Index, int NameIndex, int NamespaceIndex, uint Flags,
    int FieldStart, int FieldCount, int PropertyStart, int PropertyCount);
