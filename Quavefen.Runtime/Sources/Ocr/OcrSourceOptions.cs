/*
 * Immutable init-only settings for an OCR-based source: polling and discovery intervals in
 * milliseconds, a target line height, preset regions and an ordered list of capture backend names.
 */
using Quavefen.Core.Dialogue;
using Quavefen.Core.Diagnostics;
using Quavefen.Core.Text;
using Quavefen.Core.Timing;
using Quavefen.Platform.Capture;
using Quavefen.Platform.Games;
using Quavefen.Platform.Ocr;

namespace Quavefen.Runtime.Sources.Ocr;

public sealed class OcrSourceOptions
{
    public string? Language { get; init; }
    public int ActiveIntervalMs { get; init; } = 40;
    public int IdleIntervalMs { get; init; } = 40;
    public int RediscoverIntervalMs { get; init; } = 700;
    public int DiscoveryIntervalMs { get; init; } = 200;
    public double TargetLineHeight { get; init; } = 30;
    /// <summary>
    /// Each region pairs a rectangle with a flag, and the default is an empty array rather than
    /// null, so consumers can enumerate it unless a caller assigns null.
    /// </summary>
    public IReadOnlyList<(RectF rect, bool relative)> KnownRegions { get; init; } = Array.Empty<(RectF, bool)>();
    public IReadOnlyList<string> Backends { get; init; } = new[] { "wgc", "dxgi", "gdi" };
}
