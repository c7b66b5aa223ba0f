using Quavefen.Core.Profiles;
using Quavefen.Platform.Games;

namespace Quavefen.Platform.Memory;

/// <summary>
/// Off-process game dialogue reading. An adapter knows one game process's memory layout.
/// </summary>
public interface IMemoryAdapter
{
    string Id { get; }
    string DisplayName { get; }

    /// <summary>The game version(s) this adapter supports, or null when not version-bound.</summary>
    string? SupportedVersions { get; }

    /// <summary>Viability check for one game window.</summary>
    AdapterProbe Probe(GameIdentity game, GameWindow window);

    /// <summary>Connect to an already-probed process. Return null on any failure.</summary>
    IMemoryDialogueReader? Attach(ProcessMemory memory, CancellationToken ct = default);
}

/// <summary>A connected reader over one game process.</summary>
public interface IMemoryDialogueReader : IDisposable
{
    /// <summary>
    /// The caller that got this reader from Attach disposes it. Attach returns null rather than
    /// throwing on failure.
    /// </summary>
    MemoryDialogue? Read();
    AdapterDiagnostics Diagnostics { get; }
}
