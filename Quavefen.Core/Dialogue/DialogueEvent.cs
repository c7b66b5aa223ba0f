using Quavefen.Core.Text;

namespace Quavefen.Core.Dialogue;

/// <summary>One line-object transition flowing through the pipeline. Every enrichment ships via `with` copies.</summary>
public sealed record DialogueEvent
{
    public required DialogueEventKind Kind { get; init; }
    public required long LineId { get; init; }
    public required string SourceId { get; init; }    // which adapter produced it
    public required SourceKind SourceKind { get; init; }
    public required string Channel { get; init; }
    public required string Text { get; init; }
    public required string Body { get; init; }         // Text minus the speaker label
    /// <summary>This event's own segment; empty when the whole Body is the segment.</summary>
    public string SegmentText { get; init; } = "";
    public int SegmentIndex { get; init; }            // 0 for the first segment of a block
    /// <summary>
    /// Defaults to true so a line that is not split into segments counts as complete.
    /// </summary>
    public bool IsFinalSegment { get; init; } = true;
    public required LabelParse Label { get; init; }
    public required TextBlock Block { get; init; }
    public FilterResult? Filter { get; init; }
    public bool Typewriter { get; init; }
    public required LineTimeline Timeline { get; init; }
    public long TraceId { get; init; }
    public string? Reason { get; init; }
    /// <summary>Held by a watchdog source before the line finished being read.</summary>
    public bool Early { get; init; }
    /// <summary>The blocks of the observation the line came with, where a source hands them on.</summary>
    public IReadOnlyList<TextBlock> Blocks { get; init; } = [];

    /// <summary>
    /// Committed events print their segment rather than the whole text, matching what that event
    /// carries.
    /// </summary>
    public override string ToString()
        => $"{Kind} #{LineId}.{SegmentIndex} [{SourceId}/{Channel}] \"{(Kind == DialogueEventKind.Committed ? SegmentText : Text)}\"";
}
