using Quavefen.Core.Dialogue;

namespace Quavefen.Runtime.Sources.Ocr;

/// <summary>An area of the screen that has shown text, and what it has shown so far.</summary>
public sealed class RegionCandidate
{
    public RectF Box { get; set; }
    public RectF MaxExtent { get; set; }
    public int Observations { get; set; }
    public int DialogueTexts { get; set; }
    public long FirstSeen { get; set; }
    public long LastSeen { get; set; }
    public long LastChanged { get; set; }
    public bool Confirmed { get; set; }
    public bool UserDefined { get; set; }
    public bool Fixed { get; set; }

    /// <summary>
    /// Where dialogue is read: the full window width, from above the area (room for the lines before it,
    /// at least 0.11 of the window) to about half a line's height below it, for descenders. A user-drawn
    /// or known area is taken as it is.
    /// </summary>
    public RectF ReadArea
    {
        get
        {
            var area = MaxExtent;
            // Areas the user drew or the text layer gave are already the exact dialogue body, so
            // no margin is added.
            if (UserDefined || Fixed) return area;
            float below = MathF.Max(0.025f, area.Height * 0.45f);
            // At least 0.11 of the window above, or 1.1 heights for a tall box. A 0.05-high box at
            // Y 0.8 reads from 0.69 to about 0.8725.
            float above = MathF.Max(0.11f, area.Height * 1.1f);
            float top = MathF.Max(0f, area.Y - above);
            float bottom = MathF.Min(1f, area.Bottom + below);
            // Full width on purpose: a line that starts further left or right than the learned box
            // is still read.
            return new RectF(0f, top, 1f, bottom - top);
        }
    }

    public override string ToString() =>
        $"{Box} texts {DistinctTexts.Count} dialogue {DialogueTexts}{(Confirmed ? " confirmed" : "")}";

    /// <summary>
    /// Normalized keys of every text this area has shown; it only grows, and its count drives
    /// confirmation and demotion.
    /// </summary>
    public HashSet<string> DistinctTexts { get; } = new();

    public string LastKey { get; set; } = "";
}
