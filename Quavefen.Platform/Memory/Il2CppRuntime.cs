using System.Buffers.Binary;
using System.Text;

namespace Quavefen.Platform.Memory;

/// <summary>
/// Reads IL2CPP runtime structures out of the running game.
///
/// The metadata copy held in memory is byte-identical to the file on disk, so
/// the disk copy parses the structure while the in-memory one is located by
/// matching its content.
/// </summary>
public sealed partial class Il2CppRuntime
{
	// Il2CppClass field offsets for pointer size 8.
	public const int ClassImage = 0x00;
	public const int ClassName = 0x10;
	public const int ClassNamespace = 0x18;
	public const int ClassElementClass = 0x40;
	public const int ClassParent = 0x58;
	public const int ClassGenericClass = 0x60;
	public const int ClassTypeHandle = 0x68;
	public const int ClassFields = 0x80;
	public const int ClassStaticFields = 0xB8;
	public const int ClassInstanceSize = 0xF8;
	public const int ClassElementSize = 0x104;
	public const int GenericClassCachedClass = 0x18;

	// Enough to reach ClassTypeHandle.
	const int ClassHeaderRead = 0x70;

	public const int FieldInfoSize = 0x20;

	public const int ObjectHeader = 0x10;          // klass, monitor
	public const int StringLength = 0x10;          // after the header
	/// <summary>
	/// The 0x10 header plus a 4-byte length.
	/// </summary>
	public const int StringChars = 0x14;           // after an int length field
	public const int ArrayMaxLength = 0x18;
	/// <summary>
	/// Follows the 8-byte max length at 0x18.
	/// </summary>
	public const int ArrayData = 0x20;

	readonly IMemoryReader _mem;
	readonly AdapterDiagnostics _diag;

	/// <summary>
	/// Resolved on first string read.
	/// </summary>
	nint _stringClass;

	readonly Dictionary<nint, int> _validClasses = new();
	readonly Dictionary<nint, IReadOnlyList<Il2CppField>> _fields = new();

	public Il2CppMetadata Metadata { get; }
	public nint MetadataBase { get; }
	public nint ClassTable { get; }

	internal IMemoryReader Memory => _mem;
	nint StringsBase => MetadataBase + Metadata.StringOffset;
	nint TypeDefsBase => MetadataBase + Metadata.TypeDefinitionsOffset;

	Il2CppRuntime(IMemoryReader mem, Il2CppMetadata md, nint metadataBase, nint classTable, AdapterDiagnostics diag)
	{
		_mem = mem;
		Metadata = md;
		MetadataBase = metadataBase;
		ClassTable = classTable;
		_diag = diag;
	}

	/// <summary>
	/// Locates the in-memory metadata copy and the class instance table.
	///
	/// The metadata copy is the global-metadata file, found by its content.
	/// The class table is searched for in the writable data sections of
	/// GameAssembly.dll: first among the pointers near slots that hold the
	/// metadata copy's address, then among all pointers that lead into a
	/// private region large enough for the table. Each candidate is proven
	/// element by element against its own definitions.
	/// </summary>
	public static Il2CppRuntime Locate(IMemoryReader mem, IReadOnlyList<MemoryRegion> regions,
		nint moduleBase, IReadOnlyList<PeSection> sections, Il2CppMetadata md, AdapterDiagnostics diag, CancellationToken ct)
	{
		diag.Structure["metadataVersion"] = md.Version.ToString();
		diag.Structure["typeDefinitions"] = md.TypeDefinitionCount.ToString();

		var copies = FindMetadataCopies(mem, regions, md, diag, ct);
		if (copies.Count == 0)
			throw Fail(diag, "metadata not found",
				"global-metadata.dat is not mapped in the game (the file on disk differs from the running build, or the game protects its metadata)");

		var data = new List<(PeSection Section, byte[] Bytes)>();
		foreach (var section in sections)
		{
			// Sections over 512 MiB are skipped, which keeps the int cast and the rounding below
			// in range.
			if (!section.IsWritable || !section.IsReadable || section.MappedSize == 0 || section.MappedSize > 512u << 20)
				continue;

			// Rounds the buffer up to a multiple of 8 so the 8-byte slot scans reach the tail:
			// 0x1003 bytes become 0x1008.
			var bytes = new byte[(int)section.MappedSize + 7 & ~7];
			if (mem.ReadLarge(moduleBase + (nint)section.VirtualAddress, bytes) >= 0)
				data.Add((section, bytes));
		}
		if (data.Count == 0)
			throw Fail(diag, "no data section", "GameAssembly.dll has no readable writable section");

		diag.Structure["dataSections"] = string.Join(",",
			data.Select(d => $"{d.Section.Name}:{d.Bytes.Length / 1024}K"));

		var regionList = regions.Where(r => r.IsReadable).OrderBy(r => r.Base).ToArray();
		// -1 when the type is absent, which turns off the quick check below.
		int typeObject = md.FindType("System", "Object", "mscorlib.dll");

		foreach (var copy in copies)
		{
			ct.ThrowIfCancellationRequested();

			// Every pointer-aligned slot in the module that holds the copy's address.
			var slots = new List<(int Section, int Offset)>();
			for (int s = 0; s < data.Count; s++)
				for (int at = 0; at + 8 <= data[s].Bytes.Length; at += 8)
					if (BinaryPrimitives.ReadInt64LittleEndian(data[s].Bytes.AsSpan(at)) == copy)
						slots.Add((s, at));
			diag.Structure["metadataSlots"] = slots.Count.ToString();

			// The pointers within 1 KiB of each such slot are tried as the
			// class table first.
			var candidate = new Il2CppRuntime(mem, md, copy, 0, diag);
			var classes = new HashSet<long>();
			foreach (var (sIndex, at) in slots)
			{
				var bytes = data[sIndex].Bytes;

				// The window is 1 KiB either side of the slot, clipped to the section's bounds.
				for (int table = Math.Max(0, at - 1024); table + 8 <= Math.Min(bytes.Length, at + 1024); table += 8)
				{
					long pointer = BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(table));
					// The set removes duplicates across slots and keeps the full scan from
					// retrying pointers already tried here.
					if (!Plausible(pointer) || !classes.Add(pointer))
						continue;

					if (typeObject >= 0 && !candidate.QuickClassCheck((nint)pointer, typeObject))
						continue;

					if (candidate.ValidateClassTable((nint)pointer, out int loadedCount))
					{
						diag.Structure["classTableSlot"] = data[sIndex].Section.Name + "+0x" + table.ToString("X");
						diag.Structure["classTableLoaded"] = loadedCount + "/" + md.TypeDefinitionCount;
						return new Il2CppRuntime(mem, md, copy, (nint)pointer, diag);
					}
				}
			}

			// Otherwise every pointer in the data sections that leads into a
			// private region with room for eight bytes per type is tried as the
			// table, up to a fixed number of candidates.
			var tableSize = (long)md.TypeDefinitionCount * 8;
			var regionsSorted = regionList;
			var probed = 0;
			for (int s = 0; s < data.Count && probed < 250000; s++)
			{
				byte[] bytes = data[s].Bytes;
				for (int at = 0; at + 8 <= bytes.Length && probed < 250000; at += 8)
				{
					long pointer = BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(at));
					if (!Plausible(pointer) || classes.Contains(pointer))
						continue;

					var region = RegionAt(regionsSorted, pointer);
					// The table needs TypeDefinitionCount * 8 bytes from the pointer to the
					// region's end, and must lie in private memory.
					if (region == null || !region.IsPrivate || region.Base + region.Size - pointer < tableSize)
						continue;

					// Only pointers that pass the region test count toward the 250000 limit.
					classes.Add(pointer);
					probed++;
					// Checks for cancellation once every 1024 probes.
					if ((probed & 1023) == 0)
						ct.ThrowIfCancellationRequested();

					if (typeObject >= 0 && !candidate.QuickClassCheck((nint)pointer, typeObject))
						continue;

					if (candidate.ValidateClassTable((nint)pointer, out int loadedCount))
					{
						diag.Structure["classTableSlot"] = data[s].Section.Name + "+0x" + at.ToString("X") + " (scan)";
						diag.Structure["classTableLoaded"] = loadedCount + "/" + md.TypeDefinitionCount;
						return new Il2CppRuntime(mem, md, copy, (nint)pointer, diag);
					}
				}
			}
			// Overwritten for each copy, so it holds the count from the last copy tried.
			diag.Structure["classTableProbes"] = probed.ToString();
		}

		throw Fail(diag, "class table not found",
			"IL2CPP class table not found (different Unity/IL2CPP version or class layout)");
	}

	internal static AdapterIncompatibleException Fail(AdapterDiagnostics diag, string status, string message)
	{
		diag.Status = status;
		diag.Error = message;
		return new AdapterIncompatibleException(message, diag);
	}

	/// <summary>
	/// At least 0x10000, below 0x7FFFFFFF0000 and 8-byte aligned.
	/// </summary>
	static bool Plausible(long p) => p >= 0x10000 && p < 0x7FFFFFFF0000 && (p & 7) == 0;

	/// <summary>
	/// Needs regions sorted by base and not overlapping; returns null for an address that falls in
	/// a gap.
	/// </summary>
	static MemoryRegion? RegionAt(MemoryRegion[] sorted, long address)
	{
		int lo = 0, hi = sorted.Length - 1;
		while (lo <= hi)
		{
			int mid = (lo + hi) >> 1;
			var r = sorted[mid];
			if (address < r.Base) hi = mid - 1;
			else if (address >= r.Base + r.Size) lo = mid + 1;
			else return r;
		}
		return null;
	}

	/// <summary>
	/// Addresses in process memory at which the game holds a byte-identical
	/// copy of the disk metadata file. Confirmed by comparing samples of the
	/// header, the string and type sections, the middle and the end.
	/// </summary>
	internal static List<nint> FindMetadataCopies(IMemoryReader mem, IReadOnlyList<MemoryRegion> regions,
		Il2CppMetadata md, AdapterDiagnostics diag, CancellationToken ct)
	{
		ReadOnlySpan<byte> file = md.Bytes;
		ulong magic = BinaryPrimitives.ReadUInt64LittleEndian(file);

		var found = new List<nint>();
		var chunk = new byte[4096];

		foreach (var region in regions)
		{
			ct.ThrowIfCancellationRequested();
			// Only the first 4 KiB of each region is searched, so a copy is found only if it
			// starts there, on a 16-byte boundary.
			if (!region.IsReadable || region.Size < md.Length)
				continue;

			int read = (int)Math.Min(chunk.Length, region.Size);
			if (!mem.TryRead(region.Base, chunk.AsSpan(0, read)))
				continue;

			for (int at = 0; at + 16 <= read; at += 16)
			{
				if (BinaryPrimitives.ReadUInt64LittleEndian(chunk.AsSpan(at)) != magic)
					continue;

				nint copy = region.Base + at;
				// The whole file must fit between the copy and the region's end; the 256-byte
				// header check cheaply rejects most magic hits.
				if (region.Base + region.Size - copy < md.Length || !SameBytes(mem, copy, file, 0, 256))
					continue;

				if (!SameBytes(mem, copy, file, md.StringOffset, 256)
					|| !SameBytes(mem, copy, file, md.TypeDefinitionsOffset, 256)
					|| !SameBytes(mem, copy, file, md.Length / 2, 256)
					|| !SameBytes(mem, copy, file, md.Length - 256, 256))
				{
					diag.Structure["metadataMismatch"] = region.TypeName + " " + region.ProtectName;
					continue;
				}

				found.Add(copy);
				// Several copies can be found, but only the last one is described here.
				diag.Structure["metadataCopy"] = region.TypeName + " " + region.ProtectName + (at == 0 ? "" : $" +0x{at:X}");
			}
		}

		return found;
	}

	static bool SameBytes(IMemoryReader mem, nint at, ReadOnlySpan<byte> file, int offset, int length)
	{
		// An offset past the end clamps to the file length, so the sample is empty and counts as a
		// match. A file under 256 bytes makes the tail offset negative, which clamps to 0.
		offset = Math.Clamp(offset, 0, file.Length);
		length = Math.Min(length, file.Length - offset);
		if (length <= 0) return true;

		Span<byte> memory = stackalloc byte[length];
		return mem.TryRead(at + offset, memory)
			&& memory.SequenceEqual(file.Slice(offset, length));
	}

	/// <summary>
	/// Cheap pre-check of a candidate table by a single type index and its name pointer.
	/// table[typeDef] must point at a class whose name is that type's name.
	/// </summary>
	bool QuickClassCheck(nint table, int typeIndex)
	{
		if (!_mem.TryReadPtr(table + typeIndex * 8, out nint klass) || !Plausible(klass))
			return false;
		return _mem.TryReadPtr(klass + ClassName, out nint name)
			&& name == StringsBase + Metadata.Type(typeIndex).NameIndex;
	}

	/// <summary>
	/// A real class table is an array of pointers, one per type definition,
	/// populated for the types the game actually loaded. That is not unique
	/// enough on its own (structures such as the method pointer tables also
	/// hold one pointer per type), so a candidate is confirmed by checking that
	/// classes reached through it carry the name and namespace of the type they
	/// are stored under.
	/// </summary>
	internal bool ValidateClassTable(nint table, out int loaded)
	{
		loaded = 0;
		int count = Metadata.TypeDefinitionCount;
		var entries = _mem.TryReadBytes(table, count * 8);
		if (entries == null)
			return false;

		var populated = new List<int>();
		for (int i = 0; i < count; i++)
		{
			long p = BinaryPrimitives.ReadInt64LittleEndian(entries.AsSpan(i * 8));
			if (p == 0) continue;
			// A single nonzero entry that is not a plausible pointer rejects the whole table.
			if (!Plausible(p)) return false;
			populated.Add(i);
		}

		loaded = populated.Count;
		// Needs at least 8 populated entries, or every type when there are fewer than 8.
		if (loaded < Math.Min(8, count))
			return false;

		int sample = Math.Min(64, loaded);
		int confirmed = 0;
		for (int i = 0; i < sample; i++)
		{
			// Spreads the sample evenly over populated entries: 640 loaded with a sample of 64
			// checks every 10th.
			int typeIndex = populated[(int)((long)i * loaded / sample)];
			nint klass = (nint)BinaryPrimitives.ReadInt64LittleEndian(entries.AsSpan(typeIndex * 8));
			if (MatchesDefinition(klass, typeIndex)) confirmed++;
		}

		// With a sample of 64, 57 must match (64 * 9 / 10, rounded down); a small sample needs all
		// of its entries, up to 8.
		return confirmed >= Math.Max(Math.Min(8, sample), sample * 9 / 10);
	}

	bool MatchesDefinition(nint klass, int typeIndex)
	{
		// A populated class table element always points at this type's class
		// struct, so its name and namespace read out as this type's strings.
		Span<byte> head = stackalloc byte[ClassHeaderRead];
		if (!_mem.TryRead(klass, head))
			return false;

		var def = Metadata.Type(typeIndex);
		return (nint)BinaryPrimitives.ReadInt64LittleEndian(head[ClassName..]) == StringsBase + def.NameIndex
			&& (nint)BinaryPrimitives.ReadInt64LittleEndian(head[ClassNamespace..]) == StringsBase + def.NamespaceIndex
			&& (nint)BinaryPrimitives.ReadInt64LittleEndian(head[ClassTypeHandle..]) == TypeDefsBase + typeIndex * 0x58;
	}

	/// <summary>Runtime class of an IL2CPP type definition, by its 0-based index.</summary>
	public Il2CppClassState GetClass(int typeIndex, out nint klass)
	{
		klass = 0;
		// The unsigned cast rejects negative indexes as well.
		if ((uint)typeIndex >= (uint)Metadata.TypeDefinitionCount)
			return Il2CppClassState.Invalid;

		if (!_mem.TryReadPtr(ClassTable + typeIndex * 8, out nint value))
			return Il2CppClassState.Invalid;

		if (value == 0)
			return Il2CppClassState.NotLoaded;

		// A stale or misaligned table element can point at unrelated memory.
		if (TypeIndexOf(value) != typeIndex)
			return Il2CppClassState.Invalid;

		klass = value;
		return Il2CppClassState.Loaded;
	}

	/// <summary>Maps an Il2CppType.data / Il2CppClass.typeHandle back to a definition index.</summary>
	internal int DefinitionIndexOfTypeData(ulong data)
	{
		// Pointer into the type definition table.
		int byIndex = DefinitionIndex((long)data);
		// The pointer form is tried first, so a small value is read as an inline index only if it
		// is not a pointer into the table.
		if (byIndex >= 0)
			return byIndex;

		// Inline TypeDefinitionIndex.
		if (data < (ulong)Metadata.TypeDefinitionCount)
			return (int)data;

		return -1;
	}

	int DefinitionIndex(long handlePointer)
	{
		long offset = handlePointer - TypeDefsBase;
		// Only exact multiples of 0x58 from the table start are accepted.
		if (offset < 0 || offset % 0x58 != 0)
			return -1;

		long index = offset / 0x58;
		return index < Metadata.TypeDefinitionCount ? (int)index : -1;
	}

	public string? ReadCString(nint at, int max)
	{
		if (at == 0)
			return null;

		byte[]? bytes = _mem.TryReadBytes(at, max);
		if (bytes == null)
			return null;

		int end = Array.IndexOf(bytes, (byte)0);
		// A string with no terminator within max bytes yields null rather than a truncated string.
		return end >= 0 ? Encoding.UTF8.GetString(bytes, 0, end) : null;
	}

	/// <summary>Name of the runtime class of a managed object.</summary>
	public string? ClassNameOfObject(nint obj)
	{
		if (obj == 0
			|| !_mem.TryReadPtr(obj, out nint klass) || klass == 0
			|| !_mem.TryReadPtr(klass + ClassName, out nint name))
			return null;

		return ReadCString(name, 128);
	}

	public Il2CppField? Field(nint klass, string name) => Field(klass, new[] { name });

	public Il2CppField? Field(nint klass, IEnumerable<string> names)
	{
		var fields = Fields(klass);
		if (fields == null)
			return null;

		// Names are tried in the order given; the first name that matches any field wins.
		foreach (string name in names)
			foreach (var field in fields)
				if (field.Name == name)
					return field;

		return null;
	}

	/// <summary>True when <paramref name="f"/> holds a reference to the given definition.</summary>
	public bool FieldTypeIs(Il2CppField f, int typeIndex)
	{
		// valuetype or class, instantiated from the definition.
		if (f.TypeEnum is not (0x11 or 0x12))
			return false;

		return (long)f.TypeData == TypeDefsBase + typeIndex * 0x58
			// The runtime occasionally stores the bare definition index.
			|| (long)f.TypeData == typeIndex;
	}

	/// <summary>Static field backing pointer: Il2CppClass.static_fields + offset.</summary>
	public bool TryReadStaticPointer(nint klass, Il2CppField f, out nint value)
	{
		value = 0;
		// Literals, thread statics and negative offsets have no slot in static_fields.
		if (!f.IsStatic || f.IsLiteral || f.IsThreadStatic || f.Offset < 0)
			return false;

		if (!_mem.TryReadPtr(klass + ClassStaticFields, out nint backing))
			return false;

		// With no static storage pointer this succeeds and value stays 0.
		if (backing == 0)
			return true;

		return _mem.TryReadPtr(backing + f.Offset, out value);
	}

	public bool TryReadPointer(nint address, out nint value) => _mem.TryReadPtr(address, out value);

	public bool TryReadInt32(nint address, out int value) => _mem.TryReadI32(address, out value);

	public bool TryReadBool(nint address, out bool value)
	{
		// On a failed read, value is false.
		bool ok = _mem.TryReadU8(address, out byte v);
		value = v != 0;
		return ok;
	}

	public bool IsInstanceOf(nint obj, nint klass)
	{
		if (obj == 0 || klass == 0 || !_mem.TryReadPtr(obj, out nint k))
			return false;

		// Walks the parent chain, at most 32 levels deep.
		for (int depth = 0; depth < 32 && k != 0; depth++)
		{
			if (k == klass)
				return true;

			if (!_mem.TryReadPtr(k + ClassParent, out k))
				return false;
		}

		return false;
	}

	public int TypeIndexOfObject(nint obj, out nint klass)
	{
		klass = 0;
		if (obj == 0 || !_mem.TryReadPtr(obj, out klass))
			return -1;

		return TypeIndexOf(klass);
	}

	public bool TryReadString(nint str, int maxChars, out string? value)
	{
		value = null;
		if (str == 0)
			return true;

		// The class is resolved on first use; a failure is not cached, so later calls try again.
		if (_stringClass == 0)
		{
			int def = Metadata.FindType("System", "String", "mscorlib.dll");
			if (def < 0 || GetClass(def, out _stringClass) != Il2CppClassState.Loaded)
				return false;
		}

		if (!_mem.TryReadPtr(str, out nint klass) || klass != _stringClass)
			return false;

		// The length is bounded by maxChars before it sizes the read below.
		if (!_mem.TryReadI32(str + StringLength, out int length) || length < 0 || length > maxChars)
			return false;

		if (length == 0)
		{
			value = "";
			return true;
		}

		// UTF-16, two bytes per character.
		byte[]? chars = _mem.TryReadBytes(str + StringChars, length * 2);
		if (chars == null)
			return false;

		value = Encoding.Unicode.GetString(chars);
		return true;
	}

	public bool TryReadArrayElement(nint array, int index, out nint value)
	{
		value = 0;
		// The index is compared as unsigned against the 64-bit max_length.
		if (array == 0 || index < 0
			|| !_mem.TryReadU64(array + ArrayMaxLength, out ulong length)
			|| (ulong)index >= length)
			return false;

		// The 8-byte stride holds only for arrays of references or pointers.
		return _mem.TryReadPtr(array + ArrayData + index * 8, out value);
	}
}
