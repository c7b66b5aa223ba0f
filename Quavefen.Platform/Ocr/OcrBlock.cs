using Quavefen.Core.Dialogue;

namespace Quavefen.Platform.Ocr;

/// <summary>A recognized visual block of lines.</summary>
public sealed record OcrBlock
{
    public required IReadOnlyList<OcrLine> Lines { get; init; }
    public required BoxF Box { get; init; }
    public required string Text { get; init; }
    public TextColor? Color { get; init; }
    /// <summary>Color of the text-label glyphs alone.</summary>
    public TextColor? LabelColor { get; init; }
    /// <summary>Speaker name plate read for this block, if any.</summary>
    public string? NamePlate { get; init; }
    public TextColor? NamePlateColor { get; init; }
    public float Confidence { get; init; }
    public float LineHeight { get; init; }
}
