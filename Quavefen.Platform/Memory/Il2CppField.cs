namespace Quavefen.Platform.Memory;

/// <summary>One field of an IL2CPP type: its metadata name, ordinal, instance offset (-1 for thread
/// statics), attribute flags and the runtime type's enum and data word.</summary>
public readonly record struct Il2CppField(string Name, int Ordinal, int Offset, ushort Attrs, byte TypeEnum, ulong TypeData)
{
    /// <summary>
    /// The bits are tested separately, so a field can be both static and literal.
    /// </summary>
    public const ushort AttrStatic = 0x10;
    public const ushort AttrLiteral = 0x40;
    public const byte TypeBoolean = 0x02;
    public const byte TypeI4 = 0x08;
    public const byte TypeString = 0x0E;
    public const byte TypeValueType = 0x11;
    public const byte TypeClass = 0x12;
    public const byte TypeGenericInst = 0x15;
    public const byte TypeObject = 0x1C;
    public const byte TypeSzArray = 0x1D;

    public bool IsStatic => (Attrs & AttrStatic) != 0;
    public bool IsLiteral => (Attrs & AttrLiteral) != 0;
    /// <summary>
    /// An offset of -1 marks a thread static, so this must be checked before the offset is used as
    /// a real position.
    /// </summary>
    public bool IsThreadStatic => Offset == -1;
}
