using Quavefen.Core.Cache;
using Quavefen.Core.Script;
using Quavefen.Core.Speakers;
using Quavefen.Core.Speech;
using Quavefen.Core.Voices;

namespace Quavefen.Runtime.Predub;

/// <summary>
/// Unit is init-only and stays null for a solo line; when set, it lists the grouped items, each
/// itself a PredubItem carrying its own text, tempo and cache key.
/// </summary>
public sealed record PredubItem(
    ScriptLine Line,
    Character Character,
    VoiceProfile Voice,
    string Text,            // the text as rendered for TTS
    string Language,
    Delivery Delivery,
    double Tempo,           // the speed this line will be rendered at
    AudioCacheKey Key)
{
    /// <summary>Non-null when this item is part of a combined unit of items. Null = ordinary solo line.</summary>
    public IReadOnlyList<PredubItem>? Unit { get; init; }
}
