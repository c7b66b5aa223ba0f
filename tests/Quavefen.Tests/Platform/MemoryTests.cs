/*
 * Builds a small IL2CPP game in memory and checks the metadata parser, the runtime class locator
 * and the memory adapters against it. MetadataImage writes a global-metadata.dat with a string
 * pool and type, image and field tables. ImageMemory serves byte blocks at fixed addresses through
 * the memory reader. Process copies the metadata into that memory, points a data section at the
 * copy and at a class table, and lays out class and field records using Il2CppRuntime's offsets.
 * The probe test instead places files in a temp folder.
 */
using System.Buffers.Binary;
using System.Text;
using Quavefen.Core.Profiles;
using Quavefen.Platform.Games;
using Quavefen.Platform.Memory;
using Quavefen.Tests.Core;

namespace Quavefen.Tests.Platform;

/// <summary>A process image made of byte arrays at addresses, read through the adapters' IMemoryReader seam.</summary>
internal sealed class ImageMemory : IMemoryReader
{
    /// <summary>
    /// Blocks are keyed by start address. Each block is also exposed as one region whose base and
    /// allocation base equal that address, with fixed protection and type values.
    /// </summary>
    public readonly SortedDictionary<long, byte[]> Blocks = new();
    public List<MemoryRegion> Regions => Blocks.Select(b => new MemoryRegion((nint)b.Key, (nint)b.Key, b.Value.Length, 0x04, 0x20000)).ToList();

    /// <summary>
    /// Stores a zeroed block, replacing any block at the same address, and returns it so callers
    /// can fill it in place.
    /// </summary>
    public byte[] Map(long at, int size) => Blocks[at] = new byte[size];

    /// <summary>
    /// Succeeds only when the whole read lies inside one block. A read that straddles two blocks or
    /// touches unmapped space returns false and leaves the buffer untouched.
    /// </summary>
    public bool TryRead(nint address, Span<byte> buffer)
    {
        foreach (var (at, bytes) in Blocks)
            if (address >= at && address + buffer.Length <= at + bytes.Length)
            {
                bytes.AsSpan((int)(address - at), buffer.Length).CopyTo(buffer);
                return true;
            }
        return false;
    }
}

/// <summary>Writes a global-metadata.dat: types (namespace, name, image, field names) in one image each.</summary>
internal sealed class MetadataImage
{
    /// <summary>
    /// The string pool; a string's offset into it is the string index written into records.
    /// </summary>
    private readonly MemoryStream _strings = new();
    private readonly Dictionary<string, int> _stringIndex = new();
    public readonly List<(string Ns, string Name, string Image, string[] Fields)> Types = new();

    /// <summary>
    /// Interns a string: a repeated string returns its first offset, and a new one is appended with
    /// a null terminator at the pool's current length.
    /// </summary>
    public int String(string s)
    {
        if (_stringIndex.TryGetValue(s, out var i)) return i;
        i = (int)_strings.Length;
        _strings.Write(Encoding.UTF8.GetBytes(s + "\0"));
        return _stringIndex[s] = i;
    }

    public byte[] Build(int version = 29)
    {
        // On an image whose pool is still empty, this puts the empty string at offset 0.
        String("");
        // Types are regrouped by image in first-seen image order, and the public Types list is
        // replaced with that order. Each image's types are then contiguous, so an image record can
        // give a start index and a count.
        var images = Types.Select(t => t.Image).Distinct().ToList();
        var ordered = images.SelectMany(img => Types.Where(t => t.Image == img)).ToList();
        Types.Clear(); Types.AddRange(ordered);
        var fields = new List<int>();
        // Type records are 88 bytes each. Only name at 0, namespace at 4, first field index at 32
        // and field count at 68 are filled; the rest stays zero.
        var typeRecords = new byte[Types.Count * 88];
        for (var i = 0; i < Types.Count; i++)
        {
            var (ns, name, _, names) = Types[i];
            var r = typeRecords.AsSpan(i * 88);
            BinaryPrimitives.WriteInt32LittleEndian(r, String(name));
            BinaryPrimitives.WriteInt32LittleEndian(r[4..], String(ns));
            BinaryPrimitives.WriteInt32LittleEndian(r[32..], fields.Count);
            BinaryPrimitives.WriteUInt16LittleEndian(r[68..], (ushort)names.Length);
            fields.AddRange(names.Select(String));
        }
        // Image records are 40 bytes: the name string index, then at 8 the first type index and at
        // 12 the type count.
        var imageRecords = new byte[images.Count * 40];
        for (var i = 0; i < images.Count; i++)
        {
            var r = imageRecords.AsSpan(i * 40);
            BinaryPrimitives.WriteInt32LittleEndian(r, String(images[i]));
            BinaryPrimitives.WriteInt32LittleEndian(r[8..], Types.FindIndex(t => t.Image == images[i]));
            BinaryPrimitives.WriteInt32LittleEndian(r[12..], Types.Count(t => t.Image == images[i]));
        }
        // Field records are 12 bytes, of which only the leading name string index is written.
        var fieldRecords = new byte[fields.Count * 12];
        for (var i = 0; i < fields.Count; i++) BinaryPrimitives.WriteInt32LittleEndian(fieldRecords.AsSpan(i * 12), fields[i]);

        var file = new MemoryStream();
        // A 256-byte placeholder for the header, so the first section starts at offset 256.
        file.Write(new byte[256]);
        var header = new byte[256];
        BinaryPrimitives.WriteUInt32LittleEndian(header, Il2CppMetadata.Sanity);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), version);
        // Every header slot starts with offset 256 and a zero length, so slots no section fills
        // describe an empty section.
        for (var pos = 8; pos < 256; pos += 8) BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(pos), 256);
        // Writes the file length before the data as the slot's offset, then the data length, then
        // appends the data. Offsets follow from the file length, so the sections land in call
        // order.
        void Section(int pos, byte[] data)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(pos), (uint)file.Length);
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(pos + 4), data.Length);
            file.Write(data);
        }
        // Header slots 3, 12, 20 and 21 receive the strings, fields, type definitions and images.
        Section(3 * 8, _strings.ToArray());
        Section(12 * 8, fieldRecords);
        Section(20 * 8, typeRecords);
        Section(21 * 8, imageRecords);
        file.Write(new byte[256]);   // the tail the copy search samples
        var bytes = file.ToArray();
        // The filled header overwrites the placeholder only after every section has been placed.
        header.CopyTo(bytes, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(8), 256);
        return bytes;
    }
}

public class MemoryTests
{
    /// <summary>
    /// Eight System types in mscorlib.dll plus the two AC types with fields make ten type
    /// definitions.
    /// </summary>
    private static MetadataImage Game()
    {
        var md = new MetadataImage();
        md.Types.Add(("System", "Object", "mscorlib.dll", []));
        md.Types.Add(("System", "String", "mscorlib.dll", []));
        foreach (var name in new[] { "Int32", "Boolean", "Single", "Array", "Enum", "ValueType" })
            md.Types.Add(("System", name, "mscorlib.dll", []));
        md.Types.Add(("AC", "Speech", "Assembly-CSharp.dll", ["isAlive", "log"]));
        md.Types.Add(("AC", "Dialog", "Assembly-CSharp.dll", ["speechList"]));
        return md;
    }

    [Fact]
    public void MetadataIsParsedAndItsTypesFound()
    {
        var md = Il2CppMetadata.Parse(Game().Build());

        Assert.Equal(29, md.Version);
        // Ten definitions in all. Speech keeps its field order, so log has ordinal 1, and a type
        // that is absent gives -1.
        Assert.Equal(10, md.TypeDefinitionCount);
        var speech = md.FindType("AC", "Speech");
        Assert.Equal("AC.Speech", md.FullName(speech));
        Assert.Equal(["isAlive", "log"], md.FieldNames(speech));
        Assert.Equal(1, md.FieldOrdinal(speech, "log"));
        Assert.Equal(md.FindType("System", "String"), md.FindType("System", "String", "mscorlib.dll"));
        Assert.Equal(-1, md.FindType("AC", "KickStarter"));
    }

    [Fact]
    public void MetadataOfAnotherVersionOrFormatIsRefused()
    {
        // Version 24 and a flipped first header byte are each refused with their own message, and
        // a 100-byte buffer throws as well.
        Assert.Contains("unsupported IL2CPP metadata version 24", Assert.Throws<Il2CppMetadataException>(() => Il2CppMetadata.Parse(Game().Build(version: 24))).Message);
        var encrypted = Game().Build();
        encrypted[0] ^= 0xFF;
        Assert.Contains("not an IL2CPP metadata file", Assert.Throws<Il2CppMetadataException>(() => Il2CppMetadata.Parse(encrypted)).Message);
        Assert.Throws<Il2CppMetadataException>(() => Il2CppMetadata.Parse(new byte[100]));
    }

    /// <summary>The running game: the metadata copy, GameAssembly's data section pointing at it and at the class table, and the classes.</summary>
    private static (ImageMemory Memory, PeSection Data, Il2CppMetadata Md, long[] Classes) Process(bool loadDialog = true)
    {
        var file = Game().Build();
        var md = Il2CppMetadata.Parse(file);
        var mem = new ImageMemory();
        // Fixed addresses for the metadata copy, the module base, the class table, the class
        // records, the field infos and the field type records. The module base is what Locate
        // receives.
        const long MetadataAt = 0x10_0000, ModuleAt = 0x40_0000, TableAt = 0x50_0000, ClassesAt = 0x60_0000, FieldsAt = 0x70_0000, TypesAt = 0x78_0000;
        // The block leaves 4096 spare bytes after the copied file.
        mem.Map(MetadataAt, file.Length + 4096);
        file.CopyTo(mem.Blocks[MetadataAt], 0);
        // A readable, writable .data section described at 0x1000 and mapped at module base plus
        // 0x1000. Its slots at 0x100 and 0x108 hold the metadata copy and the class table
        // addresses.
        var data = new PeSection(".data", 0x1000, 0x1000, 0x1000, 0x1000, PeSection.MemRead | PeSection.MemWrite);
        var section = mem.Map(ModuleAt + 0x1000, 0x1000);
        BinaryPrimitives.WriteInt64LittleEndian(section.AsSpan(0x100), MetadataAt);
        BinaryPrimitives.WriteInt64LittleEndian(section.AsSpan(0x108), TableAt);

        var table = mem.Map(TableAt, md.TypeDefinitionCount * 8);
        var classes = mem.Map(ClassesAt, md.TypeDefinitionCount * 0x200);
        var infos = mem.Map(FieldsAt, 0x1000);
        var types = mem.Map(TypesAt, 0x100);
        // The absolute address of the copied string pool, so name pointers in class and field
        // records point into the copy.
        long strings = MetadataAt + md.StringOffset;
        var addresses = new long[md.TypeDefinitionCount];
        var fieldAt = 0;
        // Each type gets a 0x200-byte class record whose address goes into the table. Skipping
        // Dialog leaves its table slot and address zero.
        for (var i = 0; i < md.TypeDefinitionCount; i++)
        {
            if (!loadDialog && md.TypeName(i) == "Dialog") continue;
            var klass = ClassesAt + i * 0x200;
            addresses[i] = klass;
            BinaryPrimitives.WriteInt64LittleEndian(table.AsSpan(i * 8), klass);
            var k = classes.AsSpan(i * 0x200);
            var def = md.Type(i);
            BinaryPrimitives.WriteInt64LittleEndian(k[Il2CppRuntime.ClassName..], strings + def.NameIndex);
            BinaryPrimitives.WriteInt64LittleEndian(k[Il2CppRuntime.ClassNamespace..], strings + def.NamespaceIndex);
            // The type handle points at this type's 0x58-byte definition record inside the copy;
            // 0x58 is the 88 bytes per record written by Build.
            BinaryPrimitives.WriteInt64LittleEndian(k[Il2CppRuntime.ClassTypeHandle..], MetadataAt + md.TypeDefinitionsOffset + i * 0x58);
            if (def.FieldCount == 0) continue;
            // Field infos for all types are packed one after another, and each class points at its
            // own first entry.
            BinaryPrimitives.WriteInt64LittleEndian(k[Il2CppRuntime.ClassFields..], FieldsAt + fieldAt * Il2CppRuntime.FieldInfoSize);
            for (var f = 0; f < def.FieldCount; f++, fieldAt++)
            {
                var info = infos.AsSpan(fieldAt * Il2CppRuntime.FieldInfoSize);
                BinaryPrimitives.WriteInt64LittleEndian(info, strings + md.FieldNameIndex(def.FieldStart + f));
                // Each field gets a 16-byte type record whose byte 10 holds the type enum: Boolean
                // for isAlive, Class otherwise. The field offset is 0x10 plus 8 per field, so log,
                // the second field, sits at 0x18.
                BinaryPrimitives.WriteInt64LittleEndian(info[8..], TypesAt + fieldAt * 16);
                BinaryPrimitives.WriteInt32LittleEndian(info[0x18..], 0x10 + f * 8);
                types[fieldAt * 16 + 10] = md.FieldName(def.FieldStart + f) == "isAlive" ? Il2CppField.TypeBoolean : Il2CppField.TypeClass;
            }
        }
        return (mem, data, md, addresses);
    }

    [Fact]
    public void TheRuntimeClassesOfTheGameAreFoundAndTheirFieldsRead()
    {
        var (mem, data, md, classes) = Process();
        var diag = new AdapterDiagnostics();

        // Locate is given module base 0x40_0000 and the data section whose pointers lead to the
        // metadata copy and the class table.
        var rt = Il2CppRuntime.Locate(mem, mem.Regions, 0x40_0000, [data], md, diag, CancellationToken.None);

        var speech = md.FindType("AC", "Speech");
        Assert.Equal(Il2CppClassState.Loaded, rt.GetClass(speech, out var klass));
        Assert.Equal(classes[speech], (long)klass);
        Assert.Equal(speech, rt.TypeIndexOf(klass));
        // An address eight bytes into a class record is not the start of any class, so no type
        // index is found.
        Assert.Equal(-1, rt.TypeIndexOf((nint)classes[speech] + 8));
        var fields = rt.Fields(klass)!;
        Assert.Equal(["isAlive", "log"], fields.Select(f => f.Name));
        Assert.Equal(Il2CppField.TypeBoolean, rt.Field(klass, "isAlive")!.Value.TypeEnum);
        // Given a list of names, the lookup returns the first one present; here that is log at
        // 0x18.
        Assert.Equal(0x18, rt.Field(klass, ["missing", "log"])!.Value.Offset);
        // All ten table slots point at classes, reported as loaded over total.
        Assert.Equal("10/10", diag.Structure["classTableLoaded"]);
    }

    [Fact]
    public void AClassNotLoadedYetOrAMissingMetadataCopyIsReported()
    {
        var (mem, data, md, _) = Process(loadDialog: false);
        var rt = Il2CppRuntime.Locate(mem, mem.Regions, 0x40_0000, [data], md, new AdapterDiagnostics(), CancellationToken.None);
        // Dialog's zero table slot reads as NotLoaded, and index 99, beyond the ten types, reads
        // as Invalid.
        Assert.Equal(Il2CppClassState.NotLoaded, rt.GetClass(md.FindType("AC", "Dialog"), out _));
        Assert.Equal(Il2CppClassState.Invalid, rt.GetClass(99, out _));

        // Removing the metadata block makes Locate throw and leaves metadata not found as the
        // diagnostics status.
        mem.Blocks.Remove(0x10_0000);
        var diag = new AdapterDiagnostics();
        Assert.Throws<AdapterIncompatibleException>(() => Il2CppRuntime.Locate(mem, mem.Regions, 0x40_0000, [data], md, diag, CancellationToken.None));
        Assert.Equal("metadata not found", diag.Status);
    }

    [Fact]
    public void AGameWithoutAdventureCreatorIsIncompatibleWithTheHaroldHalibutAdapter()
    {
        var (mem, data, md, _) = Process();
        var diag = new AdapterDiagnostics();
        // The built game has no AC.KickStarter type, so attaching fails with that name in the
        // message and carries the diagnostics object passed in.
        var error = Assert.Throws<AdapterIncompatibleException>(() =>
            HaroldHalibutAdapter.AttachCore(mem, mem.Regions, 0x40_0000, [data], md, diag, CancellationToken.None));
        Assert.Contains("AC.KickStarter", error.Message);
        Assert.Same(diag, error.Diagnostics);
    }

    [Fact]
    public void AdaptersProbeOnlyTheirOwnGame()
    {
        using var dir = new TempDir();
        GameIdentity Game(string exe, string? version = null) => new() { GameId = "g", DisplayName = "G", ExeName = exe, FileVersion = version };
        // Window paths point into the temp folder, so files placed beside the exe can affect a
        // probe.
        GameWindow Window(string exe) => new() { Hwnd = 1, ProcessId = 1, Title = "T", ClassName = "C", ExePath = Path.Combine(dir.Path, exe) };

        var adapters = MemoryAdapters.All;
        Assert.True(adapters.OfType<QuavefenTestGameAdapter>().Single().Probe(Game("QuavefenTestGame.exe"), Window("QuavefenTestGame.exe")).Applicable);
        Assert.All(adapters, a => Assert.False(a.Probe(Game("notepad.exe"), Window("notepad.exe")).Applicable));

        var stardew = adapters.OfType<StardewValleyAdapter>().Single();
        // For 1.5.6 the reason mentions 1.5. Version 1.6.8 is not applicable until an
        // mscordaccore.dll exists beside the exe.
        Assert.Contains("1.5", stardew.Probe(Game("Stardew Valley.exe", "1.5.6"), Window("Stardew Valley.exe")).Reason);
        Assert.False(stardew.Probe(Game("Stardew Valley.exe", "1.6.8"), Window("Stardew Valley.exe")).Applicable);
        File.WriteAllBytes(Path.Combine(dir.Path, "mscordaccore.dll"), [0]);
        Assert.True(stardew.Probe(Game("Stardew Valley.exe", "1.6.8"), Window("Stardew Valley.exe")).Applicable);

        var harold = adapters.OfType<HaroldHalibutAdapter>().Single();
        // With no GameAssembly.dll in the folder, the probe reason says so.
        Assert.Equal("GameAssembly.dll fehlt (kein IL2CPP-Build)", harold.Probe(Game(HaroldHalibutAdapter.ExecutableName), Window(HaroldHalibutAdapter.ExecutableName)).Reason);
    }
}
