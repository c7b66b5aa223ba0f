/*
 * Records four timestamps of one dialogue line; Clone lets a copy change them independently.
 */
namespace Quavefen.Core.Dialogue;

/// <summary>Timestamps of one dialogue line.</summary>
public sealed class LineTimeline
{
    public long FirstVisible { get; set; }
    public long FirstDetected { get; set; }
    public long FullTextSeen { get; set; }
    public long Stable { get; set; }

    /// <summary>
    /// All four properties are longs, so this shallow copy shares no state with the original.
    /// </summary>
    public LineTimeline Clone() => (LineTimeline)MemberwiseClone();
}
