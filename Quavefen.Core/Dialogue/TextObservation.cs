/*
 * Holds text read from a source: an opaque RGB colour with ARGB conversion, a text block with
 * optional speaker, bounds and colour data, and an observation grouping blocks under a source id
 * and timestamp.
 */
namespace Quavefen.Core.Dialogue;

public readonly record struct TextColor(byte R, byte G, byte B)
{
    /// <summary>
    /// Takes bits 16–23, 8–15 and 0–7 as R, G and B and drops alpha, so 0x80FF0000 gives (255, 0,
    /// 0).
    /// </summary>
    public static TextColor FromArgb(uint argb) =>
        new((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    /// <summary>
    /// Alpha is always 0xFF, so 0x80FF0000 read by FromArgb comes back as 0xFFFF0000.
    /// </summary>
    public uint ToArgb() => 0xFF000000u | ((uint)R << 16) | ((uint)G << 8) | B;

    public string Hex => $"#{R:X2}{G:X2}{B:X2}";

    public override string ToString() => Hex;
}

public sealed record TextBlock
{
    public required string Text { get; init; }
    public string? Speaker { get; init; }
    public RectF? Bounds { get; init; }
    public TextColor? Color { get; init; }
    public TextColor? LabelColor { get; init; }
    public string? NamePlate { get; init; }
    public float Confidence { get; init; } = 1f;
    public string Channel { get; init; } = "main";
    public bool? Complete { get; init; }
    public string? FullText { get; init; }
    public bool FromScript { get; init; }
    public IReadOnlyDictionary<string, string>? Details { get; init; }
}

public sealed record TextObservation
{
    public required string SourceId { get; init; }
    public required SourceKind Kind { get; init; }
    public required long Timestamp { get; init; }
    public long? ChangeTimestamp { get; init; }
    public required IReadOnlyList<TextBlock> Blocks { get; init; }
    public bool Fresh { get; init; } = true;
    public long TraceId { get; init; }
}
