namespace Quavefen.Platform.Memory;

/// <summary>
/// One parsed line of the upcoming-dialogue queue.
/// </summary>
public sealed record UpcomingLine(string Speaker, string Text);

/// <summary>
/// What the in-game dialogue box currently shows, as read from the game's own
/// memory, together with the line the read is attributed to and the lines
/// queued after it.
/// </summary>
public sealed record MemoryDialogue
{
    /// <summary>True while a dialogue box is on screen.</summary>
    public bool Visible { get; init; }

    /// <summary>The typewriter-revealed text currently displayed.</summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>The full, unrevealed text of the displayed line.</summary>
    public string? FullText { get; init; }

    /// <summary>The speaker name, or empty for narration.</summary>
    public string? Speaker { get; init; }

    /// <summary>The line's text color (0xAARRGGBB), when read.</summary>
    public uint? ColorArgb { get; init; }

    /// <summary>True once the displayed line has finished revealing.</summary>
    public bool Complete { get; init; }

    /// <summary>
    /// The dialogue instance this showing is attributed to, or 0 when
    /// unavailable.
    /// </summary>
    public long LineKey { get; init; }

    /// <summary>The next lines in the queue.</summary>
    public IReadOnlyList<UpcomingLine> Upcoming { get; init; } = Array.Empty<UpcomingLine>();
}

/// <summary>
/// Machine-readable adapter health, verification, error codes, timing and
/// decoded-structure summaries for orchestrated runs.
/// </summary>
public sealed class AdapterDiagnostics
{
    public string AdapterId { get; set; } = "";
    /// <summary>
    /// Starts as "detached" so a report taken before any Attach still states a status.
    /// </summary>
    public string Status { get; set; } = "detached";
    public string? Error { get; set; }
    public int RegionsScanned { get; set; }
    public double AttachMs { get; set; }
    public long Reads { get; set; }
    public long FailedReads { get; set; }
    /// <summary>
    /// Counted apart from FailedReads: a torn read succeeded but saw the game mid-update, so its
    /// data is inconsistent rather than missing.
    /// </summary>
    public long TornReads { get; set; }
    public long Reattaches { get; set; }
    /// <summary>
    /// Counts reads whose bytes came back but failed structural checks, so drift shows up as a
    /// number instead of garbage text.
    /// </summary>
    public long InvalidStructures { get; set; }
    /// <summary>
    /// Free-form key/value summaries of decoded structures; getter-only so callers add entries
    /// rather than replace the map.
    /// </summary>
    public Dictionary<string, string> Structure { get; } = new();
}

/// <summary>
/// Thrown by Attach when the running process is not a validated build:
/// unsupported version, launcher, translation/mod, or game state. Drift must
/// fail the attach, not produce plausible-looking garbage.
/// </summary>
public sealed class AdapterIncompatibleException : Exception
{
    /// <summary>
    /// Carries the diagnostics gathered up to the failure, so the caller can report why the attach
    /// was refused.
    /// </summary>
    public AdapterIncompatibleException(string message, AdapterDiagnostics diagnostics)
        : base(message) => Diagnostics = diagnostics;

    public AdapterDiagnostics Diagnostics { get; }
}

/// <summary>
/// Registry that callers match executables against through CanHandle.
/// </summary>
public static class MemoryAdapters
{
    /// <summary>
    /// Order matters if more than one adapter accepts the same executable name; a caller taking the
    /// first match gets the earliest entry.
    /// </summary>
    public static IReadOnlyList<IMemoryAdapter> All { get; } =
    [
        new QuavefenTestGameAdapter(),
        new StardewValleyAdapter(),
        new HaroldHalibutAdapter()
    ];
}
