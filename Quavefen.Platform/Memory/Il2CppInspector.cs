using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using static Quavefen.Platform.Memory.MemoryReaderExtensions;

namespace Quavefen.Platform.Memory;

/// <summary>
/// Generic IL2CPP live inspection driven purely by metadata introspection: field
/// enumeration with real types, struct recursion, managed-array and List walking,
/// pointer chains, static roots, dictionary walking and per-class hierarchy layouts.
/// No game-specific byte offsets.
/// </summary>
public sealed class Il2CppInspector
{
    private readonly Il2CppRuntime _rt;
    private readonly IMemoryReader _mem;
    private readonly int _list, _string;

    public Il2CppInspector(Il2CppRuntime rt)
    {
        _rt = rt;
        _mem = rt.Memory;
        _list = rt.Metadata.FindType("System.Collections.Generic", "List`1", "mscorlib.dll");
        _string = rt.Metadata.FindType("System", "String", "mscorlib.dll");
    }

    public Il2CppMetadata Metadata => _rt.Metadata;

    /// <summary>
    /// IL2CPP TypeIndex values (il2cpp-class.h enum). The pointer-sized primitives
    /// are handled before the reference fallback, otherwise an nint field would be
    /// dereferenced as an object.
    /// </summary>
    private const byte TChar = 0x03, TI1 = 0x04, TU1 = 0x05, TI2 = 0x06, TU2 = 0x07;
    private const byte TU4 = 0x09, TI8 = 0x0A, TU8 = 0x0B, TR4 = 0x0C, TR8 = 0x0D;
    private const byte TPtr = 0x0F, TVar = 0x13, TArray = 0x14, TI = 0x18, TU = 0x19, TMVar = 0x1E;

    /// <summary>
    /// Include the actual contents of string fields instead of just <c>&lt;N chars&gt;</c>,
    /// capped at <see cref="MaxStringChars"/>.
    /// </summary>
    public bool IncludeStrings { get; init; }

    /// <summary>Cap on returned string length when IncludeStrings is set.</summary>
    public int MaxStringChars { get; init; } = 400;

    /// <summary>
    /// Cap on items returned from an IList/array nested INSIDE another object field.
    /// </summary>
    public int MaxListItems { get; init; } = 12;

    /// <summary>Flattened instance fields per object class.</summary>
    private readonly Dictionary<nint, List<(Il2CppField Field, string Owner)>> _instanceFields = new();

    // ----------------------------------------------------------------- naming

    public string TypeName(Il2CppField f) => TypeName(f.TypeEnum, f.TypeData, 0);

    private string TypeName(byte t, ulong data, int depth)
    {
        switch (t)
        {
            case 0x02: return "bool"; case TChar: return "char";
            case TI1: return "sbyte"; case TU1: return "byte";
            case TI2: return "short"; case TU2: return "ushort";
            case 0x08: return "int"; case TU4: return "uint";
            case TI8: return "long"; case TU8: return "ulong";
            case TR4: return "float"; case TR8: return "double";
            case TI: return "nint"; case TU: return "nuint";
            case 0x0E: return "string"; case 0x1C: return "object";
            case TVar: case TMVar: return "T";
            case TPtr: return "pointer";
            case 0x11: case 0x12:
            {
                int idx = _rt.DefinitionIndexOfTypeData(data);
                return idx >= 0 ? Metadata.FullName(idx) : $"type?0x{data:X}";
            }
            case TArray: case 0x1D:
                // Nesting stops at 4 levels so a self-referencing type can't recurse without end.
                if (depth >= 4 || TypeAt((nint)data) is not (var et, var ed)) return "array";
                return TypeName(et, ed, depth + 1) + "[]";
            case 0x15:
                if (depth >= 4) return "generic";
                return GenericName((nint)data, depth);
            default:
                return $"type0x{t:X2}";
        }
    }

    /// <summary>Il2CppGenericClass = { Il2CppTypeDefinition* typeDefinition; Il2CppGenericInst* context (size; Il2CppType** type_argv) }.</summary>
    private string GenericName(nint gc, int depth)
    {
        // The generic class holds its definition type at 0 and the instance context at 8; the
        // context holds argc at 0 and the argument array at 8.
        if (gc == 0 || !_mem.TryReadPtr(gc, out var cls) || TypeAt(cls) is not (var b, var bd)) return "generic";
        string name = TypeName(b, bd, depth + 1);
        // More than 8 type arguments is taken as a bad read and the plain name is kept.
        if (!_mem.TryReadPtr(gc + 8, out var inst) || inst == 0 || !_mem.TryReadI32(inst, out int argc)
            || argc <= 0 || argc > 8 || !_mem.TryReadPtr(inst + 8, out var argv))
            return name;
        var args = new List<string>(argc);
        for (int i = 0; i < argc; i++)
            args.Add(_mem.TryReadPtr(argv + i * 8, out var ta) && TypeAt(ta) is {} ai ? TypeName(ai.Item1, ai.Item2, depth + 1) : "?");
        return $"{name}<{string.Join(", ", args)}>";
    }

    /// <summary>
    /// An interned Il2CppType { void* data; uint32 bits; } = 16 bytes.
    /// (bits &gt;&gt; 16) &amp; 0xFF is the TypeIndex.
    /// </summary>
    private (byte Type, ulong Data)? TypeAt(nint type)
    {
        if (type == 0)
            return null;
        Span<byte> t = stackalloc byte[16];
        if (!_mem.TryRead(type, t)) return null;
        // The type kind is bits 16 to 23 of the 32-bit word at offset 8; the data pointer is the
        // first 8 bytes.
        return ((byte)((BinaryPrimitives.ReadUInt32LittleEndian(t[8..])) >> 16 & 0xFF),
                BinaryPrimitives.ReadUInt64LittleEndian(t));
    }

    /// <summary>Fields of a class and its loaded base classes (for exploring an unfamiliar object's instance state).</summary>
    public List<(Il2CppField Field, string Owner)> InstanceFields(nint klass)
    {
        // The cache is locked for lookup and store, but the walk runs outside the lock, so two
        // threads may build the same list; the last store wins and both lists are equal.
        lock (_instanceFields)
            if (_instanceFields.TryGetValue(klass, out var cached)) return cached;
        var chain = new List<nint>();
        nint k = klass;
        // The parent chain stops at 16 classes so a corrupt parent link can't loop for ever.
        while (k != 0 && chain.Count < 16)
        {
            chain.Add(k);
            // Offset 88 holds the parent class pointer; the same offset is used by Layout and
            // IsValueTypeClass.
            if (!_mem.TryReadPtr(k + 88, out k)) break;   // parent
        }
        // Cache only fully-resolved hierarchies; a class that isn't initialised yet
        // yields no fields, so retry until the classes materialise.
        var list = new List<(Il2CppField, string)>();
        bool complete = true;
        // The walk runs root first, so base-class fields come before derived ones; a same-named
        // field in a derived class overwrites the base one in Object's row.
        for (int i = chain.Count - 1; i >= 0; i--)
        {
            int def = _rt.TypeIndexOf(chain[i]);
            var fs = def >= 0 ? _rt.Fields(chain[i]) : null;
            // A class whose fields can't be read yet is skipped and marks the result incomplete,
            // so it is rebuilt on a later call instead of cached short.
            if (fs == null) { complete = false; continue; }
            string owner = Metadata.FullName(def);
            foreach (var f in fs)
                if (!f.IsStatic && !f.IsLiteral)
                    list.Add((f, owner));
        }
        if (complete)
            lock (_instanceFields)
                _instanceFields[klass] = list;
        return list;
    }

    // ------------------------------------------------------------ generic API

    public Dictionary<string, object?> Layout(int typeIndex)
    {
        var row = new Dictionary<string, object?> { ["type"] = Metadata.FullName(typeIndex) };
        var state = _rt.GetClass(typeIndex, out nint klass);
        row["loaded"] = state == Il2CppClassState.Loaded;
        if (state == Il2CppClassState.Loaded && _rt.Fields(klass) is { } fs)
        {
            if (_mem.TryReadPtr(klass + 88, out var parent))
            {
                int pi = _rt.TypeIndexOf(parent);
                if (pi >= 0) row["base"] = Metadata.FullName(pi);
            }
            row["fields"] = fs.Select(f => new Dictionary<string, object?>
            {
                ["name"] = f.Name, ["type"] = TypeName(f),
                ["offset"] = f.IsLiteral ? null : f.IsThreadStatic ? "thread-static" : $"0x{f.Offset:X}",
                ["static"] = f.IsStatic ? true : null, ["const"] = f.IsLiteral ? true : null,
            }.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value)).ToList();
        }
        else
        {
            row["fieldNames"] = Metadata.FieldNames(typeIndex);
        }
        return row;
    }

    /// <summary>Dynamic class name of an object via its Il2CppClass fields (object+0).</summary>
    public string? ClassOf(nint obj)
    {
        int id = _rt.TypeIndexOfObject(obj, out _);
        return id >= 0 ? Metadata.FullName(id) : _rt.ClassNameOfObject(obj);
    }

    /// <summary>
    /// READ-ONLY snapshot of a managed object's instance fields (`depth` levels of
    /// nested reference expansion, `budget` total nodes/sub-objects to protect frame time).
    /// Generic over any live object.
    /// </summary>
    public Dictionary<string, object?>? Object(nint obj, int depth, Budget budget)
    {
        if (obj == 0 || budget.Left <= 0) return null;
        int klass = _rt.TypeIndexOfObject(obj, out var cls);
        if (klass < 0)
            return new Dictionary<string, object?> { ["$class"] = _rt.ClassNameOfObject(obj) ?? "?", ["$invalid"] = true };
        // Addresses are written as hex strings, so the snapshot needs no number support for
        // pointer-sized values.
        var row = new Dictionary<string, object?> { ["$class"] = Metadata.FullName(klass), ["$addr"] = Hex(obj) };
        // An address already in Seen returns a stub marked $seen, so cycles and shared objects are
        // expanded once per budget; it still shows class and address.
        if (!budget.Seen.Add(obj)) { row["$seen"] = true; return row; }   // cycle contract
        budget.Left--;
        // List objects are shown through _size and _items rather than their raw fields, so the
        // count and items appear directly.
        if (klass == _list) return ListObject(obj, cls, depth, budget, row);

        foreach (var (f, _) in InstanceFields(cls))
        {
            if (budget.Left <= 0) { row["$truncated"] = true; break; }
            row[f.Name] = Value(obj + f.Offset, f.TypeEnum, f.TypeData, depth, budget);
        }
        return row;
    }

    private Dictionary<string, object?>? ListObject(nint list, nint klass, int depth, Budget budget, Dictionary<string, object?> row)
    {
        if (_rt.Field(klass, "_items") is not { } itemsF || _rt.Field(klass, "_size") is not { } sizeF) return row;
        if (!_mem.TryReadI32(list + sizeF.Offset, out int count) ||
            !_mem.TryReadPtr(list + itemsF.Offset, out var items)) return row;
        row["$type"] = TypeName(itemsF).EndsWith("[]", StringComparison.Ordinal) ? "List<" + TypeName(itemsF)[..^2] + ">" : "List";
        row["count"] = count;
        if (count <= 0 || items == 0) return row;
        // Element type is known only when _items is typed as an SZARRAY; otherwise items are read
        // as references.
        var elem = itemsF.TypeEnum == 0x1D ? TypeAt((nint)itemsF.TypeData) : null;   // SZARRAY → element type
        // Items are cut to MaxListItems even when count is larger; count still reports the full
        // size.
        row["items"] = ArrayItems(items, Math.Min(count, MaxListItems), elem, depth + 1, budget);
        return row;
    }

    /// <summary>
    /// Raw live references of a List&lt;T&gt;'s items (capped at `max`) without expanding them.
    /// </summary>
    public List<nint> ListItems(nint list, int max)
    {
        var refs = new List<nint>();
        if (_rt.TypeIndexOfObject(list, out var klass) != _list ||
            _rt.Field(klass, "_items") is not { } itemsF || _rt.Field(klass, "_size") is not { } sizeF ||
            !_mem.TryReadI32(list + sizeF.Offset, out int size) ||
            !_mem.TryReadPtr(list + itemsF.Offset, out var items) || size <= 0) return refs;
        for (int i = 0; i < Math.Min(size, max); i++)
        {
            if (!_rt.TryReadArrayElement(items, i, out var e)) break;
            refs.Add(e);
        }
        return refs;
    }

    /// <summary>
    /// First reference field among `names` anywhere in obj's hierarchy (resolves relocated
    /// state — e.g. a pawn's stats may live directly on the pawn or on its entity payload).
    /// </summary>
    public nint RefField(nint obj, params string[] names)
    {
        if (obj == 0 || !_mem.TryReadPtr(obj, out var klass)) return 0;
        // Names are tried in the order given, so an earlier name wins over a later one even when
        // both exist.
        foreach (var n in names)
            foreach (var (f, _) in InstanceFields(klass))
                if (f.Name == n && f.TypeEnum is 0x12 or 0x15 or 0x1C or 0x1D)
                    return _mem.TryReadPtr(obj + f.Offset, out var p) ? p : 0;
        return 0;
    }

    public nint FieldAt(nint obj, string name, out Il2CppField field)
    {
        field = default;
        if (obj == 0 || !_mem.TryReadPtr(obj, out var klass)) return 0;
        foreach (var (f, _) in InstanceFields(klass))
            if (f.Name == name) { field = f; return obj + f.Offset; }
        return 0;
    }

    /// <summary>
    /// Address of a struct field given the STRUCT's start. The object path returns
    /// obj+offset−16 (for a VALUETYPE the reported v.Offset is that field's absolute
    /// offset, so at = v_start + Offset − 16); this extends it to a field inside a
    /// struct-valued field: v_start = fieldStart + structField.Offset − 16.
    /// </summary>
    public nint StructFieldAt(nint at, Il2CppField structField, string name, out Il2CppField field)
    {
        field = default;
        if (at == 0) return 0;
        nint cls = 0;
        if (structField.TypeEnum == 0x11)                       // non-generic valuetype
        {
            int def = _rt.DefinitionIndexOfTypeData(structField.TypeData);
            if (def < 0 || _rt.GetClass(def, out cls) != Il2CppClassState.Loaded) return 0;
        }
        else if (structField.TypeEnum == 0x15)                  // instance of a generic valuetype
            cls = GenericStruct(structField.TypeData);
        if (cls == 0 || _rt.Fields(cls) is not { } fs) return 0;
        foreach (var f in fs)
            if (f.Name == name && !f.IsStatic) { field = f; return at + f.Offset - 16; }
        return 0;
    }

    public nint PointerAt(nint at) => at != 0 && _mem.TryReadPtr(at, out var p) ? p : 0;

    public string? StringAt(nint at, int maxChars = 8192)
    {
        var s = PointerAt(at);
        return s != 0 && _rt.TryReadString(s, maxChars, out var str) ? str : null;
    }

    public float? FloatField(nint obj, string name)
    {
        if (obj == 0 || !_mem.TryReadPtr(obj, out var k)) return null;
        foreach (var (f, _) in InstanceFields(k))
            if (f.Name == name && f.TypeEnum == 0x0C) return Read<float>(obj + f.Offset);
        return null;
    }

    public long? LongField(nint obj, string name)
    {
        if (obj == 0 || !_mem.TryReadPtr(obj, out var k)) return null;
        foreach (var (f, _) in InstanceFields(k))
            if (f.Name == name && f.TypeEnum is 0x0A or 0x0B)
                return _mem.TryReadU64(obj + f.Offset, out var v) ? (long)v : null;
        return null;
    }

    /// <summary>Integer field by name (I4/U4/enum).</summary>
    public int? IntField(nint obj, string name)
    {
        if (obj == 0 || !_mem.TryReadPtr(obj, out var k)) return null;
        foreach (var (f, _) in InstanceFields(k))
            if (f.Name == name && f.TypeEnum is 0x08 or 0x09 or 0x11)
                return _mem.TryReadI32(obj + f.Offset, out var v) ? v : null;
        return null;
    }

    public string? StringField(nint obj, string name, int maxChars = 8192)
    {
        if (obj == 0 || !_mem.TryReadPtr(obj, out var k)) return null;
        foreach (var (f, _) in InstanceFields(k))
            if (f.Name == name && f.TypeEnum == 0x0E)
                return _mem.TryReadPtr(obj + f.Offset, out var s) && _rt.TryReadString(s, maxChars, out var str) ? str : null;
        return null;
    }

    /// <summary>Read a String object directly (by its pointer) — for string-keyed dictionary keys/values.</summary>
    public string? StringValue(nint str, int maxChars = 8192) =>
        _rt.TryReadString(str, maxChars, out var s) ? s : null;

    public bool? BoolField(nint obj, string name)
    {
        if (obj == 0 || !_mem.TryReadPtr(obj, out var k)) return null;
        foreach (var (f, _) in InstanceFields(k))
            if (f.Name == name && f.TypeEnum == 0x02)
                return _mem.TryReadU8(obj + f.Offset, out var b) ? b != 0 : null;
        return null;
    }

    /// <summary>All string fields of an object by name (member names, authored lines, action logs).</summary>
    public Dictionary<string, object?> Strings(nint obj)
    {
        var row = new Dictionary<string, object?> { ["$class"] = ClassOf(obj) };
        if (obj == 0 || !_mem.TryReadPtr(obj, out var k)) return row;
        foreach (var (f, _) in InstanceFields(k))
            if (f.TypeEnum == 0x0E && _mem.TryReadPtr(obj + f.Offset, out var s) && s != 0)
                row[f.Name] = Str(s);
        return row;
    }

    /// <summary>
    /// Live reference statics as (name, object, class) — the reachability roots of a
    /// class. Value-type statics hold no child objects and are skipped.
    /// </summary>
    public List<(string Name, nint Object, string Class)> StaticReferences(nint klass)
    {
        var refs = new List<(string, nint, string)>();
        // Offset 184 holds the static field storage, which stays 0 until the class's static
        // constructor has run.
        if (_rt.Fields(klass) is not { } fs || !_mem.TryReadPtr(klass + 184, out var sv) || sv == 0) return refs;
        // Thread-static fields and negative offsets don't live in the shared static block, so they
        // are left out.
        foreach (var f in fs.Where(f => f.IsStatic && !f.IsLiteral && !f.IsThreadStatic && f.Offset >= 0
                                        && f.TypeEnum is 0x12 or 0x1C))
            if (_mem.TryReadPtr(sv + f.Offset, out var o) && o != 0) refs.Add((f.Name, o, ClassOf(o)!));
        return refs;
    }

    /// <summary>
    /// Objects transitively held by the given roots via class-typed reference fields,
    /// breadth-first and bounded by `levels` and `max`.
    /// </summary>
    public List<(nint Address, string Class, string Path)> Reachable(
        IEnumerable<(string Path, nint Object)> roots, int levels, int max)
    {
        var found = new List<(nint, string, string)>();
        var seen = new HashSet<nint>();
        var q = new Queue<(nint, string, int)>();
        foreach (var (path, obj) in roots) q.Enqueue((obj, path, 0));
        // max limits results found, not nodes queued; a duplicate or null entry in the queue costs
        // nothing.
        while (q.Count > 0 && found.Count < max)
        {
            var (obj, path, depth) = q.Dequeue();
            if (obj == 0 || !seen.Add(obj)) continue;
            int klass = _rt.TypeIndexOfObject(obj, out var cls);
            if (klass < 0) continue;
            found.Add((obj, Metadata.FullName(klass), path));
            // Lists and strings are recorded but not walked, so their internals don't fill the
            // result.
            if (depth >= levels || klass == _list || klass == _string) continue;
            foreach (var (f, _) in InstanceFields(cls))
                if (f.TypeEnum == 0x12 && _mem.TryReadPtr(obj + f.Offset, out var o) && o != 0)
                    q.Enqueue((o, path + "." + f.Name, depth + 1));
        }
        return found;
    }

    // ---------------------------------------------------- arrays / dictionaries

    /// <summary>
    /// True if `array` is a readable SZARRAY whose element class is a valuetype stored
    /// inline; the stride is the aligned field start (vclass+248) − 16.
    /// </summary>
    public bool StructArray(nint array, out IReadOnlyList<Il2CppField> fields, out int stride)
    {
        fields = Array.Empty<Il2CppField>();
        stride = 0;
        if (array == 0 || !_mem.TryReadPtr(array, out var vt) ||
            !_mem.TryReadPtr(vt + 64, out var elem) || elem == 0) return false;
        if (!IsValueTypeClass(elem)) return false;
        // Read the array class's element size (vt+260) and cross-check it against the
        // aligned field start (vclass+248) = 16-byte object header + stride.
        if (!_mem.TryReadI32(vt + 260, out stride) || !_mem.TryReadI32(elem + 248, out int start)) return false;
        // The stride must match the element class's field start minus the 16-byte header, so a
        // class whose element size and layout disagree is refused rather than walked with a wrong
        // step. Strides above 4096 are also refused.
        if (stride <= 0 || stride > 4096 || stride != start - 16) return false;
        if (_rt.Fields(elem) is not { } fs) return false;
        fields = fs.Where(f => !f.IsStatic && !f.IsLiteral).ToList();
        return true;
    }

    /// <summary>Addresses of live Dictionary&lt;TKey,TValue&gt; entries (array[0..count), skipping freed slots).</summary>
    public List<nint> DictionaryEntries(nint dict, int max, out IReadOnlyList<Il2CppField> fields)
    {
        var entries = new List<nint>();
        fields = Array.Empty<Il2CppField>();
        nint arr = RefField(dict, "_entries", "entries");
        // Fall back to the un-prefixed field names.
        int count = IntField(dict, "_count") ?? IntField(dict, "count") ?? 0;
        int free = IntField(dict, "_freeCount") ?? IntField(dict, "freeCount") ?? 0;
        if (arr == 0 || count <= 0 || !StructArray(arr, out fields, out int stride)) return entries;
        // The free list links freed slots through "next" using values at or below -2 (chained as
        // -3 - index in the managed Dictionary), while live entries hold -1 or a bucket chain
        // index of 0 or more; so next >= -1 marks a slot as in use.
        var nextF = fields.FirstOrDefault(f => f.Name == "next");   // free-list link at (addr + nextOffset - 16)
        for (int i = 0; i < count && entries.Count < max; i++)
        {
            // An SZARRAY puts its data at 0x20: 16-byte object header, 8-byte bounds pointer,
            // 8-byte max_length. With a stride of 24, entry 3 starts at arr + 0x20 + 72 = arr +
            // 0x68.
            nint e = arr + 0x20 + i * stride;                       // SZARRAY data origin
            // When nothing has been freed, every slot below count is live and the "next" read is
            // skipped; a failed read also keeps the entry rather than dropping it.
            if (free <= 0 || nextF.Name == null || !_mem.TryReadI32(e + nextF.Offset - 16, out int next) || next >= -1)
                entries.Add(e);
        }
        return entries;
    }

    private bool IsValueTypeClass(nint klass)
    {
        // A value type is recognised by its direct parent being named ValueType or Enum, read from
        // the name pointer at class offset 16.
        if (!_mem.TryReadPtr(klass + 88, out var parent) || parent == 0) return false;
        return _mem.TryReadPtr(parent + 16, out var pn) && _rt.ReadCString(pn, 32) is "ValueType" or "Enum";
    }

    /// <summary>Generic VALUETYPE instantiation (e.g. Nullable&lt;Entity&gt;) → its definition class, for
    /// recursing its fields; 0 for reference generics.</summary>
    private nint GenericStruct(ulong data)
    {
        // Offset 24 of the generic class data is read as the definition class; it is 0 when
        // unreadable or not a value type.
        if (data == 0 || !_mem.TryReadPtr((nint)data + 24, out var gdef) || gdef == 0 || !IsValueTypeClass(gdef)) return 0;
        return gdef;
    }

    private Dictionary<string, object?> StructFields(nint at, nint klass, string name, int depth, Budget budget)
    {
        var row = new Dictionary<string, object?> { ["$struct"] = name };
        foreach (var f in (_rt.Fields(klass) ?? Array.Empty<Il2CppField>()).Where(f => !f.IsStatic && !f.IsLiteral))
            row[f.Name] = Value(at + f.Offset - 16, f.TypeEnum, f.TypeData, depth - 1, budget);
        return row;
    }

    private List<object?> ArrayItems(nint arr, int count, (byte, ulong)? element, int depth, Budget budget)
    {
        var items = new List<object?>();
        // Generic value-type elements are read inline only when StructArray confirms the element
        // class and stride.
        if (element is (0x15, _) && StructArray(arr, out _, out int stride) &&
            _mem.TryReadPtr(arr, out var e) && _mem.TryReadPtr(e + 64, out var felem))
        {
            string sname = _rt.ClassNameOfObject(arr)?.TrimEnd('[', ']') ?? "struct";
            for (int i = 0; i < count && budget.Left > 0; i++)
                items.Add(StructFields(arr + 0x20 + i * stride, felem, sname, depth, budget));
            return items;
        }
        // With no known element type the array is treated as references, since reading each slot
        // as a pointer is the only layout that needs no element size.
        bool byRef = element is not { } el || el.Item1 is 0x0E or 0x12 or 0x13 or 0x15 or 0x1C or 0x1D;
        for (int i = 0; i < count && budget.Left > 0; i++)
        {
            if (byRef)
            {
                if (!_rt.TryReadArrayElement(arr, i, out var o)) break;
                items.Add(element is (0x0E, _) ? Str(o) : Reference(o, depth - 1, budget));
            }
            else
            {
                // Scalar elements are packed at their natural size from the 0x20 data origin; a
                // size of 0 means a value type whose stride isn't known here, so the walk stops
                // after one marker.
                int sz = Size(element!.Value.Item1);
                if (sz > 0)
                    items.Add(Value(arr + 0x20 + i * sz, element.Value.Item1, element.Value.Item2, depth - 1, budget));
                else { items.Add("(struct elements)"); break; }    // valuetype array: stride unknown
            }
        }
        return items;
    }

    /// <summary>Typed read of one instance field (struct value, primitive, or "-&gt; Class").</summary>
    public object? Value(nint at, byte type, ulong data, int depth, Budget budget)
    {
        // The budget is charged for every value, scalars included, so a wide object can use up the
        // budget on its own; Object checks Left before each field.
        budget.Left--;
        switch (type)
        {
            case 0x02: return _mem.TryReadU8(at, out var b) ? b != 0 : null;
            case TChar: return this.Read<ushort>(at) is { } u ? ((char)u).ToString() : null;
            case TI1: return this.Read<sbyte>(at);
            case TU1: return this.Read<byte>(at);
            case TI2: return this.Read<short>(at);
            case TU2: return this.Read<ushort>(at);
            case 0x08: return this.Read<int>(at);
            case 0x09: return this.Read<uint>(at);
            case TI8: return this.Read<long>(at);
            case TU8: return this.Read<ulong>(at);
            case TR4: return this.Read<float>(at) is { } f ? Math.Round(f, 4) : null;
            case TR8: return this.Read<double>(at) is { } d ? Math.Round(d, 4) : null;
            case TPtr: case TI: case TU: return this.Read<long>(at) is { } ptr ? Hex((nint)ptr) : null;
            case 0x0E: return _mem.TryReadPtr(at, out var s) ? Str(s) : null;
            case 0x11: return Struct(at, data, depth, budget);
            // Only generic instances that resolve to a value-type definition are read inline;
            // reference generics fall through to the pointer path in the default branch.
            case 0x15 when GenericStruct(data) is var gs && gs != 0:
                return depth < 0 || budget.Left <= 0
                    ? "(generic struct)"
                    : StructFields(at, gs, _mem.TryReadPtr(gs + 16, out var gn) ? _rt.ReadCString(gn, 64) ?? "struct" : "struct", depth, budget);
            default:
                // Only reference-like kinds are dereferenced; any other unrecognised kind returns
                // null instead of reading a pointer from arbitrary bytes.
                if (type is not (0x12 or TVar or TArray or 0x15 or 0x1C or 0x1D)) return null;
                if (!_mem.TryReadPtr(at, out var p)) return null;
                if (type == 0x1D && p != 0)
                {
                    // Managed SZARRAY { Il2CppObject header; Il2CppArrayBounds* bounds; il2cpp_array_size_t max_length; T items[]; }
                    var node = new Dictionary<string, object?> { ["$type"] = TypeName(type, data, 0) };
                    if (_mem.TryReadU64(p + 24, out var al)) node["length"] = (long)al;
                    // Item expansion needs a successful length read and a length below 2^20, so a
                    // garbage length can't drive a huge loop; items are then capped at
                    // MaxListItems.
                    if (al > 0 && al < 1 << 20)
                        node["items"] = ArrayItems(p, (int)Math.Min((long)al, MaxListItems), TypeAt((nint)data), depth + 1, budget);
                    return node;
                }
                return Reference(p, depth, budget);
        }
    }

    /// <summary>Expand a managed reference: String → text, else → an object node.</summary>
    private object? Reference(nint obj, int depth, Budget budget)
    {
        if (obj == 0) return null;
        if (_mem.TryReadPtr(obj, out var c) && _rt.TypeIndexOf(c) == _string) return Str(obj);
        if (depth > 0) return Object(obj, depth - 1, budget);
        string? name = ClassOf(obj);
        return name != null ? $"-> {name}" : "-> ?";
    }

    /// <summary>Valuetype: scalars inline with type name, nested string/reference/struct recursed.</summary>
    private object? Struct(nint at, ulong data, int depth, Budget budget)
    {
        int def = _rt.DefinitionIndexOfTypeData(data);
        IReadOnlyList<Il2CppField>? fs = null;
        if (def >= 0 && _rt.GetClass(def, out var sk) == Il2CppClassState.Loaded)
            fs = _rt.Fields(sk);
        // With no loaded class the value is shown as a raw 32-bit int, which also covers enums
        // whose class isn't initialised yet.
        if (fs == null) return this.Read<int>(at);
        var insts = fs.Where(f => !f.IsStatic && !f.IsLiteral).ToList();
        // Enums carry a single value__ field: render the raw value with the enum's
        // type name instead of a nested struct node.
        if (insts.Count == 1 && insts[0].Name == "value__")
        {
            var raw = Value(at, insts[0].TypeEnum, insts[0].TypeData, 0, budget);
            return raw == null ? null : $"{raw} ({Metadata.TypeName(def)})";
        }
        if (depth < 0 || budget.Left <= 0) return "(" + Metadata.FullName(def) + ")";
        var row = new Dictionary<string, object?> { ["$struct"] = Metadata.FullName(def) };
        foreach (var f in insts)
            row[f.Name] = Value(at + f.Offset - 16, f.TypeEnum, f.TypeData, depth - 1, budget);
        return row;
    }

    /// <summary>Bounded expansion of a class's live static fields.</summary>
    public Dictionary<string, object?> Statics(nint klass, int depth, Budget budget)
    {
        var row = new Dictionary<string, object?>();
        if (_rt.Fields(klass) is not { } fs || !_mem.TryReadPtr(klass + 184, out var sv)) return row;
        // Static storage not yet allocated is reported rather than read, as no static field has a
        // value yet.
        if (sv == 0) { row["$statics"] = "not allocated yet"; return row; }    // cctor not run
        foreach (var f in fs.Where(f => f.IsStatic && !f.IsLiteral && !f.IsThreadStatic && f.Offset >= 0))
        {
            if (budget.Left <= 0) { row["$truncated"] = true; break; }
            row[f.Name] = Value(sv + f.Offset, f.TypeEnum, f.TypeData, depth, budget);
        }
        return row;
    }

    private object? Str(nint s)
    {
        if (s == 0) return null;
        // Strings are read up to 65536 chars before the MaxStringChars cut, so the reported length
        // is exact below that limit.
        if (!(_rt.TryReadString(s, 1 << 16, out var t) && t != null)) return "(not a string)";
        if (!IncludeStrings) return $"<{t.Length} chars>";
        // With MaxStringChars 400 and a 1000-char string, the result is the first 400 chars and "…
        // (+600 chars)".
        if (t.Length > MaxStringChars)
            return t.Substring(0, MaxStringChars) + $"… (+{t.Length - MaxStringChars} chars)";
        return t;
    }

    private T? Read<T>(nint at) where T : unmanaged =>
        _mem.TryReadBytes(at, Marshal.SizeOf<T>()) is { } raw ? MemoryMarshal.Read<T>(raw) : null;

    private static int Size(byte t) => t switch
    {
        0x02 or TI1 or TU1 => 1,
        TChar or TI2 or TU2 => 2,
        0x08 or TU4 or TR4 => 4,
        TI8 or TU8 or TR8 or TI or TU => 8,
        _ => 0,
    };

    /// <summary>Bounded reachability budget — node count plus a cycle-guard set (cost contract).</summary>
    public sealed class Budget
    {
        public int Left;
        public readonly HashSet<nint> Seen;
        public Budget(int maxNodes) { Left = maxNodes; Seen = new(); }
    }

    internal static string Hex(nint p) => "0x" + ((long)p).ToString("X", CultureInfo.InvariantCulture);
}
