namespace Quavefen.Platform.Memory;

/// <summary>
/// One PE section: where it lives in the file (raw) and where it maps in
/// memory (virtual, RVA-relative to the image base).
/// </summary>
public sealed record PeSection(
    string Name,
    uint VirtualAddress,
    uint VirtualSize,
    uint RawPointer,
    uint RawSize,
    uint Characteristics)
{
    /// <summary>
    /// IMAGE_SCN_MEM_* flags from the PE section header Characteristics field.
    /// </summary>
    public const uint MemExecute = 0x2000_0000;
    public const uint MemRead = 0x4000_0000;
    public const uint MemWrite = 0x8000_0000;

    public bool IsReadable => (Characteristics & MemRead) != 0;
    public bool IsWritable => (Characteristics & MemWrite) != 0;
    public bool IsExecutable => (Characteristics & MemExecute) != 0;

    /// <summary>Mapped size: the larger of VirtualSize and RawSize (disk padding).</summary>
    public uint MappedSize => Math.Max(VirtualSize, RawSize);

    /// <summary>
    /// Half-open range: an RVA equal to VirtualAddress + MappedSize belongs to the next section.
    /// </summary>
    public bool Contains(uint rva) =>
        rva >= VirtualAddress && rva < VirtualAddress + MappedSize;
}

/// <summary>
/// Forwarder holds the forwarded target name when the export is forwarded to another module.
/// </summary>
public sealed record PeExport(
    string Name,
    ushort Ordinal,
    uint Rva,
    string Forwarder);
