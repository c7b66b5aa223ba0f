using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using Quavefen.Core.Profiles;
using Quavefen.Core.Script;
using Quavefen.Platform.Games;

namespace Quavefen.Platform.Memory;

/// <summary>
/// Reads the simulator's DialogueState from process memory. The state is
/// located by the magic bytes "QUAVEFEN-TESTGAME" at the start of a private,
/// writable allocation – not by a hard-coded address, so ASLR and allocator
/// changes only cost the scan time. Layouts v1–v3 share the 48-byte root.
/// </summary>
public sealed class QuavefenTestGameAdapter : IMemoryAdapter
{
    public const string Magic = "QUAVEFEN-TESTGAME";
    private static readonly byte[] MagicBytes = Encoding.ASCII.GetBytes(Magic);

    public string Id => "memory:quavefen-testgame";
    public string DisplayName => "Quavefen-Testspiel (Spieldaten)";
    public string SupportedVersions => "layout v1 – v3";

    public AdapterProbe Probe(GameIdentity game, GameWindow window) =>
        game.ExeName.Equals("QuavefenTestGame.exe", StringComparison.OrdinalIgnoreCase)
            ? AdapterProbe.Yes("executable QuavefenTestGame.exe")
            : AdapterProbe.No("nicht das Quavefen-Testspiel");

    public IMemoryDialogueReader Attach(ProcessMemory memory, CancellationToken ct)
    {
        var diag = new AdapterDiagnostics { AdapterId = Id, Status = "scanning" };
        var sw = Stopwatch.StartNew();
        Span<byte> head = stackalloc byte[48];

        nint root = 0;
        // Only private, writable regions at the start of their allocation are scanned, since the
        // root sits at an allocation start; maxRegions is unbounded so the whole address space can
        // be searched.
        foreach (var region in memory.Regions(
                     r => r.IsPrivate && r.IsWritable && r.Size >= 4096 && r.Base == r.AllocationBase,
                     maxRegions: long.MaxValue))
        {
            ct.ThrowIfCancellationRequested();
            diag.RegionsScanned++;
            if (!memory.TryRead(region.Base, head)) continue;
            // The first 16 of the 48 bytes hold the magic; version and root size follow at 16 and
            // 20.
            if (!head[..16].SequenceEqual(MagicBytes.AsSpan(0, 16))) continue;
            root = region.Base;
            break;
        }
        diag.AttachMs = sw.Elapsed.TotalMilliseconds;

        if (root == 0)
        {
            diag.Status = "signature not found";
            throw new AdapterIncompatibleException(
                "dialogue root signature not found (different game version or memory output disabled)",
                diag);
        }

        var version = BitConverter.ToUInt32(head[16..]);
        var rootSize = BitConverter.ToUInt32(head[20..]);
        diag.Structure["layoutVersion"] = version.ToString();
        diag.Structure["rootSize"] = rootSize.ToString();
        // All supported layouts share a 48-byte root, so any other size is rejected even with a
        // known version.
        if (version is < 1 or > 3 || rootSize != 48)
        {
            diag.Status = "unsupported layout";
            throw new AdapterIncompatibleException(
                $"unsupported dialogue layout version {version} (size {rootSize}); supported: v1 – v3", diag);
        }

        var reader = new Reader(memory, root, diag, version);
        // Attach fails early when the manager is missing, so a reader is only returned with a
        // valid manager.
        if (reader.ResolveManager() == 0)
        {
            diag.Status = "invalid manager pointer";
            throw new AdapterIncompatibleException("dialogue manager pointer invalid", diag);
        }

        diag.Status = "attached";
        return reader;
    }

    /// <remarks>All reads are bounded and defensive: the manager magic and
    /// the line tag are checked, and counts and strings are length-capped.</remarks>
    private sealed class Reader : IMemoryDialogueReader, IScriptReader
    {
        private const int MaxScriptLines = 200000;
        private const uint LineTag = 0x454E494C;
        private const uint ManagerMagic = 0x4D474C44;
        private const int NameMax = 64;
        private const int TextMax = 1024;
        private const int LineNameOffset = 16;
        private const int LineTextOffset = 144;

        private readonly ProcessMemory _mem;
        private readonly nint _root;
        private readonly AdapterDiagnostics _diag;
        private readonly uint _version;

        public Reader(ProcessMemory mem, nint root, AdapterDiagnostics diag, uint version)
        {
            _mem = mem;
            _root = root;
            _diag = diag;
            _version = version;
        }

        public AdapterDiagnostics Diagnostics => _diag;

        public string? ScriptLanguage => null;

        /// <summary>
        /// The generator's complete script – v3 layouts only: speaker, text
        /// and, where present, the timeline offset of each line.
        /// Every count is bounded (the heap may hold a stale script).
        /// </summary>
        public IReadOnlyList<ScriptLine>? ReadScript(CancellationToken ct)
        {
            if (_version < 3) return null;
            if (_manager == 0 && ResolveManager() == 0) return null;
            // In the v3 manager the line count is at +40, the line pointer array at +48 and the
            // optional offsets array at +56.
            if (!_mem.TryRead<uint>(_manager + 40, out var count) ||
                !_mem.TryRead<ulong>(_manager + 48, out var linesPtr) || linesPtr == 0 || count == 0)
                return null;
            // The count is capped before allocating so a stale or corrupt count cannot request a
            // huge buffer; at 200000 lines the pointer array is 1.6 MB.
            if (count > MaxScriptLines)
            {
                _diag.InvalidStructures++;
                return null;
            }
            var lines = new byte[(int)count * 8];
            if (!_mem.TryRead((nint)linesPtr, lines)) { _diag.FailedReads++; return null; }
            byte[]? offsets = null;
            if (_mem.TryRead<ulong>(_manager + 56, out var offsetsPtr) && offsetsPtr != 0)
            {
                // Timeline offsets are optional: if unreadable, every line gets no offset instead
                // of failing the script.
                var o = new byte[(int)count * 4];
                if (_mem.TryRead((nint)offsetsPtr, o)) offsets = o;
            }
            var result = new List<ScriptLine>((int)count);
            Span<byte> head = stackalloc byte[16];
            for (var i = 0; i < (int)count; i++)
            {
                if ((i & 0xFF) == 0) ct.ThrowIfCancellationRequested();
                var item = (nint)BitConverter.ToInt64(lines, i * 8);
                // One bad line rejects the whole script, so a partly overwritten script is never
                // returned.
                if (item == 0 || !_mem.TryRead(item, head) || BinaryPrimitives.ReadUInt32LittleEndian(head) != LineTag)
                {
                    _diag.InvalidStructures++;
                    return null;
                }
                var line = ReadLine(item);
                if (line is null) { _diag.InvalidStructures++; return null; }
                var at = offsets is null ? 0 : BitConverter.ToUInt32(offsets, i * 4);
                // The line id is the signed 32-bit value at byte 4 of the line header.
                result.Add(new ScriptLine(BinaryPrimitives.ReadInt32LittleEndian(head[4..]).ToString(),
                    line.Speaker, line.Text, at > 0 ? at : null, null));
            }
            _diag.Structure["scriptLines"] = result.Count.ToString();
            return result;
        }

        private const int UpcomingMax = 3;

        /// <summary>
        /// The line on screen. Root: +24 the write sequence the game bumps around every update,
        /// +28 flags (bit 0 visible, bit 1 fully revealed), +40 the current line. Manager: +4 the
        /// revealed characters, +8 the current line's index in the script (v3). Line header: +4
        /// id, +8 colour (0xAARRGGBB). A sequence that moved during the read is a torn read.
        /// </summary>
        public MemoryDialogue? Read()
        {
            _diag.Reads++;
            if (_manager == 0 && ResolveManager() == 0) { _diag.FailedReads++; return null; }
            Span<byte> root = stackalloc byte[48];
            if (!_mem.TryRead(_root, root)) { _diag.FailedReads++; return null; }
            var sequence = BinaryPrimitives.ReadUInt32LittleEndian(root[24..]);
            var flags = BinaryPrimitives.ReadUInt32LittleEndian(root[28..]);
            if ((flags & 1) == 0) return new MemoryDialogue { Visible = false };

            var current = (nint)BinaryPrimitives.ReadInt64LittleEndian(root[40..]);
            Span<byte> head = stackalloc byte[16];
            var line = current == 0 ? null : ReadLine(current);
            if (line is null || !_mem.TryRead(current, head)) { _diag.InvalidStructures++; return null; }
            var complete = (flags & 2) != 0;
            var text = line.Text;
            if (!complete && _mem.TryRead<uint>(_manager + 4, out var revealed) && revealed < text.Length)
                text = text[..(int)revealed];

            var upcoming = new List<UpcomingLine>();
            if (_version >= 3 && _mem.TryRead<int>(_manager + 8, out var index) && index >= 0
                && _mem.TryRead<uint>(_manager + 40, out var count) && _mem.TryRead<ulong>(_manager + 48, out var lines) && lines != 0)
            {
                for (var i = index + 1; i < Math.Min(count, (long)index + 1 + UpcomingMax); i++)
                    if (_mem.TryReadPointer((nint)lines + i * 8, out var next) && ReadLine(next) is { } u) upcoming.Add(u);
            }

            // The game rewrote the state while it was read: the pieces may not belong together.
            if (!_mem.TryRead<uint>(_root + 24, out var after) || after != sequence) { _diag.TornReads++; return null; }
            return new MemoryDialogue
            {
                Visible = true, Text = text, FullText = line.Text, Speaker = line.Speaker,
                ColorArgb = BinaryPrimitives.ReadUInt32LittleEndian(head[8..]) is var c and not 0 ? c : null,
                Complete = complete || text.Length == line.Text.Length,
                LineKey = BinaryPrimitives.ReadInt32LittleEndian(head[4..]),
                Upcoming = upcoming,
            };
        }

        private nint _manager;

        /// <summary>
        /// Reads the manager pointer from the root, checks its magic and
        /// caches it.
        /// </summary>
        public nint ResolveManager()
        {
            // The manager pointer sits at offset 32 of the root.
            if (!_mem.TryReadPointer(_root + 32, out var mgr) || mgr == 0) return 0;
            if (!_mem.TryRead<uint>(mgr, out var magic) || magic != ManagerMagic)
            {
                _diag.InvalidStructures++;
                return 0;
            }
            // The region description is recorded for diagnostics only.
            var region = _mem.RegionOf(mgr);
            _diag.Structure["managerRegion"] = region is null ? "unreadable" : region.TypeName + " " + region.ProtectName;
            _manager = mgr;
            return mgr;
        }

        /// <summary>
        /// One script line at its address (v3 only).
        /// </summary>
        private UpcomingLine? ReadLine(nint p)
        {
            Span<byte> head = stackalloc byte[16];
            if (!_mem.TryRead(p, head) || BinaryPrimitives.ReadUInt32LittleEndian(head) != LineTag)
                return null;
            // Name and text lengths are UTF-16 character counts at header bytes 12 and 14.
            var nameLen = BinaryPrimitives.ReadUInt16LittleEndian(head[12..]);
            var textLen = BinaryPrimitives.ReadUInt16LittleEndian(head[14..]);
            // Empty text marks an invalid line; an empty name is allowed and becomes no speaker.
            if (nameLen > NameMax || textLen > TextMax || textLen == 0) return null;
            var name = _mem.TryReadUtf16(p + LineNameOffset, nameLen);
            var text = _mem.TryReadUtf16(p + LineTextOffset, textLen);
            return text is null ? null : new UpcomingLine(string.IsNullOrEmpty(name) ? null : name, text);
        }

        public void Dispose()
        {
            // The process memory is not owned by the reader; nothing to release.
        }
    }
}
