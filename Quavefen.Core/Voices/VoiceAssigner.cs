/*
 * Picks a voice for a character by scoring each catalog voice and keeping the highest. The score
 * depends only on the inputs, because the random-looking term is a hash of the game id, the
 * lowercased name and the voice id. Other characters count twice: every voiced one costs shareCost
 * on the voice it holds, and the six seen most recently add a similarity penalty.
 */
using Quavefen.Core.Speakers;

namespace Quavefen.Core.Voices;

// Wählt die beste Stimme für eine Figur, gegen die in diesem Spiel vergebenen.
// - Geschlecht zuerst
// + bereits vergebene Stimmen abwerten
// + bei zu hoher Ähnlichkeit zu einer lebenden Stimme abwerten
// + leichtes zufälliges Rauschen
public sealed class VoiceAssigner(VoiceCatalog catalog)
{
    public VoiceChoice Choose(Character character, IReadOnlyList<Character> others, string gameId,
        Func<Character, double>? shareCost = null)
    {
        // The character itself is left out, so its current voice counts neither as shared nor as
        // similar.
        var active = others
            .Where(o => o.Id != character.Id && !string.IsNullOrEmpty(o.Voice.VoiceId))
            .ToList();
        var live = active.OrderByDescending(o => o.LastSeen).Take(6).ToList();

        VoiceChoice? best = null;
        foreach (var v in catalog.Voices)
        {
            var reasons = new List<string>();
            double s = 0;

            switch (character.Presentation)
            {
                case Presentation.Male or Presentation.Female:
                    // A male or female match gives +3, a neutral voice +0.5, and the opposite
                    // presentation −4.
                    if (v.Presentation == character.Presentation) { s += 3; reasons.Add("presentation match"); }
                    else if (v.Presentation == Presentation.Neutral) s += 0.5;
                    else s -= 4;
                    break;
                case Presentation.Neutral:
                    if (v.Presentation == Presentation.Neutral) s += 3;
                    break;
                case Presentation.Unknown:
                    if (v.Presentation == Presentation.Neutral) s += 0.8;
                    break;
            }

            if (character.Role == CharacterRole.Narrator)
            {
                if (v.NarratorSuitable) { s += 2; reasons.Add("narrator voice"); }
                if (v.Energy == Energy.Lively) s -= 1;
            }

            var holders = active.Where(o => o.Voice.VoiceId == v.Id).ToList();
            s -= holders.Sum(o => shareCost?.Invoke(o) ?? 2.5);
            if (holders.Count > 0) reasons.Add($"already used by {holders.Count}");

            if (live.Count > 0)
            {
                double maxSim = live.Max(o => catalog.SimilarityOf(o.Voice.VoiceId, v.Id));
                // Only similarity above 0.30 costs anything: a maxSim of 0.70 subtracts 3 × 0.40 =
                // 1.2. A voice held by a live character has similarity 1.0 and loses 2.1.
                s -= 3 * Math.Max(0, maxSim - 0.30);
                reasons.Add($"max similarity to active voices {maxSim:0.00}");
            }

            s += Jitter(gameId, character.Name, v.Id) * 0.4;

            // The comparison is strict, so on an exact tie the earlier catalog voice is kept.
            if (best is null || s > best.Score)
                best = new VoiceChoice(v.Id, s, reasons);
        }
        return best ?? new VoiceChoice(catalog.Voices.First().Id, 0, ["fallback"]);
    }

    private static double Jitter(string gameId, string name, string voiceId)
    {
        Span<byte> h = stackalloc byte[32];
        System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"{gameId}\n{name.ToLowerInvariant()}\n{voiceId}"), h);
        // Reads the first four hash bytes as an unsigned integer and divides by uint.MaxValue,
        // which gives a value from 0 to 1; the caller scales it by 0.4.
        return BitConverter.ToUInt32(h) / (double)uint.MaxValue;
    }
}
