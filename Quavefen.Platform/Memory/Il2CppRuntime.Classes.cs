using System.Buffers.Binary;

namespace Quavefen.Platform.Memory;

public sealed partial class Il2CppRuntime
{
	// Il2CppType: data (8 bytes), then attrs (16 bits) and the type enum (8 bits).
	const int TypeAttrs = 0x08;
	const int TypeEnum = 0x0A;
	// FieldInfo: name, type, parent, offset, token.
	const int FieldName = 0x00;
	const int FieldType = 0x08;
	const int FieldOffset = 0x18;

	/// <summary>
	/// The type definition index of a runtime class, or -1 when the pointer is not a class of
	/// this metadata: its type handle must lead back into the definitions and its name and
	/// namespace must be that definition's. Proven classes are remembered.
	/// </summary>
	public int TypeIndexOf(nint klass)
	{
		if (klass == 0) return -1;
		lock (_validClasses)
			if (_validClasses.TryGetValue(klass, out var known)) return known;

		if (!_mem.TryReadPtr(klass + ClassTypeHandle, out nint handle)) return -1;
		int index = DefinitionIndexOfTypeData((ulong)handle);
		if (index < 0 || !MatchesDefinition(klass, index)) return -1;

		lock (_validClasses) _validClasses[klass] = index;
		return index;
	}

	/// <summary>
	/// The class's own fields in layout order, from Il2CppClass.fields and the metadata's field
	/// definitions; null while the runtime has not set them up yet or when they don't match the
	/// metadata (the caller tries again later).
	/// </summary>
	public IReadOnlyList<Il2CppField>? Fields(nint klass)
	{
		lock (_fields)
			if (_fields.TryGetValue(klass, out var cached)) return cached;

		int def = TypeIndexOf(klass);
		if (def < 0) return null;
		var type = Metadata.Type(def);
		if (type.FieldCount == 0) return Remember(klass, []);

		if (!_mem.TryReadPtr(klass + ClassFields, out nint table) || table == 0) return null;
		var infos = _mem.TryReadBytes(table, type.FieldCount * FieldInfoSize);
		if (infos == null) return null;

		var fields = new List<Il2CppField>(type.FieldCount);
		Span<byte> il2cppType = stackalloc byte[12];
		for (int i = 0; i < type.FieldCount; i++)
		{
			var info = infos.AsSpan(i * FieldInfoSize, FieldInfoSize);
			int nameIndex = Metadata.FieldNameIndex(type.FieldStart + i);
			// Each FieldInfo names its field through the metadata's own string.
			if ((nint)BinaryPrimitives.ReadInt64LittleEndian(info[FieldName..]) != StringsBase + nameIndex)
			{
				_diag.InvalidStructures++;
				return null;
			}
			var typePtr = (nint)BinaryPrimitives.ReadInt64LittleEndian(info[FieldType..]);
			if (typePtr == 0 || !_mem.TryRead(typePtr, il2cppType)) return null;
			fields.Add(new Il2CppField(Metadata.GetString(nameIndex), i,
				BinaryPrimitives.ReadInt32LittleEndian(info[FieldOffset..]),
				BinaryPrimitives.ReadUInt16LittleEndian(il2cppType[TypeAttrs..]),
				il2cppType[TypeEnum],
				BinaryPrimitives.ReadUInt64LittleEndian(il2cppType)));
		}
		return Remember(klass, fields);
	}

	IReadOnlyList<Il2CppField> Remember(nint klass, IReadOnlyList<Il2CppField> fields)
	{
		lock (_fields) _fields[klass] = fields;
		return fields;
	}
}
