/*
 * A chosen voice id with its score and the reasons for it.
 */
namespace Quavefen.Core.Voices;
public sealed record VoiceChoice(
    string VoiceId, double Score,
    IReadOnlyList<string> Reasons);
