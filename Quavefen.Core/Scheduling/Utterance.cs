namespace Quavefen.Core.Scheduling;

/// One segment bound to one voice — the unit the scheduler and the filter place in time.
public sealed class Utterance
{
    private static long s_ids;

    /// Unique for the life of the process.
    public long Id { get; } = Interlocked.Increment(ref s_ids);
    public required long LineId { get; init; }
    public required string CharacterId { get; init; }
    public required string Text { get; init; }
    public int SegmentIndex { get; init; }               // split chunk; 0 if unsplit
    public long CommittedAt { get; init; }               // monotonic ms

    public UtteranceState State { get; internal set; }
    public long ReadyAt { get; internal set; }           // first sample handed to the engine
    public long StartedAt { get; internal set; }         // the audible account began
    public long EndedAt { get; internal set; }           // its playing end
    public long LineClearedAt { get; internal set; }
    public bool LineVisible { get; internal set; } = true;
    /// <summary>
    /// An utterance covering other lines counts as speaking them too, through Speaks.
    /// </summary>
    internal HashSet<long> Covered { get; } = new();     // lines folded into this one's visual extent
    internal bool Speaks(long lineId) => LineId == lineId || Covered.Contains(lineId);
    public double? ExpectedShownMs { get; init; }
    public bool ExpectedShownEstimated { get; init; }    // estimated, not a measurement

    /// Which plan produced the audio: synthesised, or a saved recording of this
    /// exact line. Once <see cref="UtteranceState.Played"/> it says what was said.
    public string? Outcome { get; internal set; }
    public bool IsDone => State is UtteranceState.Played or UtteranceState.Interrupted or UtteranceState.Skipped;

    // Engine's per-segment data, held up here where the shell can reach it.
    public object? Handle { get; set; }
    public object? Tag { get; set; }

    public override string ToString() => $"#{Id} line {LineId}.{SegmentIndex} {State} \"{Text}\"";
}
