/*
 * Packs a game's pre-dubbed voice lines into a .vxpack ZIP and describes it for the offer list.
 * BuildAsync takes the plan from the predub service and walks its items in order. It writes each
 * distinct speaker-and-text clip as an Opus entry and records a PackLine and a cast entry for it.
 * LinkUnits then sets Next hints on those lines, and only after that is pack.json written. The
 * archive is built under a temporary name and renamed when complete, then hashed into the returned
 * offer.
 */
using System.IO.Compression;
using System.Text.Json;
using Quavefen.Core.Cache;
using Quavefen.Core.Packs;
using Quavefen.Core.Profiles;
using Quavefen.Core.Script;
using Quavefen.Core.Settings;
using Quavefen.Runtime.Predub;
using Quavefen.Tts.Models;

namespace Quavefen.Runtime.Packs;

// Baut die Stimmen-Pakete. Ein *.vxpack:
// pack.json + Opus-Samples im selben ZIP (stored, Opus ist schon komprimiert). Alles
// versprachlichte liegt im Schlüsselraum des Spiels - auch Sätze, die kein Skript-Eintrag kennt.
// Mit nextOf ist das Paket feiner: jede versprachlichte Zeile bekommt ihre
// Folgezeile als Hinweis, wo beide Aufnahmen aus einer Unit stammen.
public static class VoicePackBuilder
{
    public static async Task<VoicePackBuild> BuildAsync(PredubService predub, GameProfile profile,
        VoicePackInfo info, string outDir, Func<ScriptLine, bool>? only = null,
        IProgress<string>? progress = null, CancellationToken ct = default,
        Func<PredubItem, CachedAudio?>? audioFor = null,
        Func<PredubItem, ScriptLine?>? nextOf = null)
    {
        var game = profile.Identity.GameId;
        var plan = predub.Plan(profile) ?? throw new InvalidOperationException("kein Dialogskript oder keine Sprach-Engine");
        // Total is taken before narrowing, so coverage compares packed lines with the whole plan:
        // 300 packed of 1200 gives 0.25.
        var total = plan.Total;
        if (only is not null) plan = predub.Narrow(plan, only);

        Directory.CreateDirectory(outDir);
        // With Id "x" and Version 3 the pack is named "x-v3.vxpack".
        var final = Path.Combine(outDir, $"{info.Id}-v{info.Version}.vxpack");
        var building = final + ".building";
        var scriptLang = predub.Scripts.Find(game)?.Language;
        // Only a script language of "de" or "en" is used directly; otherwise the language is
        // inferred from the first planned line's text, or from "" when the plan is empty.
        var lang = scriptLang is "de" or "en"
            ? scriptLang
            : PredubService.LanguageFor(profile, new QuavefenSettings(), plan.Items.FirstOrDefault()?.Line.Text ?? "");

        var lines = new List<PackLine>();
        var cast = new Dictionary<string, PackCharacter>(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var unitClips = new HashSet<string>(StringComparer.Ordinal);
        var missing = 0;
        // A leftover temporary file from an earlier run is removed first, because Create mode
        // needs a fresh file.
        if (File.Exists(building)) File.Delete(building);
        using (var zip = ZipFile.Open(building, ZipArchiveMode.Create))
        {
            // Samples sind schon komprimiert (Opus): stored ersparen Zeit und kB.
            foreach (var item in plan.Items)
            {
                ct.ThrowIfCancellationRequested();
                var key = VoicePackKeys.For(game, item.Line.Speaker, item.Line.Text);
                // Keys depend only on game, speaker and text, so repeated lines keep the first
                // item's audio and cast data.
                if (!seen.Add(key)) continue;   // gleicher Text+Sprecher: einmal reicht
                // The audioFor callback wins; if it returns null, the library lookup is used
                // instead.
                var audio = audioFor?.Invoke(item) ?? predub.Library.TryGet(item.Key);
                // Items without audio are counted and left out, so they add no line, entry or cast
                // member.
                if (audio is null) { missing++; continue; }
                // Only clips whose origin starts with "predub-unit:" can later be linked by
                // LinkUnits.
                if (audio.Origin.StartsWith("predub-unit:", StringComparison.Ordinal)) unitClips.Add(key);
                // The name uses the count before this line is added, so entries run gap-free:
                // "a/00000.vxo", "a/00001.vxo".
                var rel = $"a/{lines.Count:D5}.vxo";
                var entry = zip.CreateEntry(rel, CompressionLevel.NoCompression);
                await using (var s = entry.Open())
                    await s.WriteAsync(OpusClip.EncodeAny(audio.Samples, audio.SampleRate, info.Bitrate), ct);
                // The original duration is kept only when strictly between 200 ms and 120 s;
                // anything else becomes null.
                var srcMs = item.Line.OriginalMs is > 200 and < 120_000
                    ? (int?)Math.Round(item.Line.OriginalMs.Value) : null;
                // Duration in milliseconds comes from samples over rate: 48000 samples at 24000 Hz
                // give 2000.
                lines.Add(new PackLine(key, rel, (int)Math.Round(audio.Samples.Length * 1000d / audio.SampleRate), null, srcMs));
                var ch = item.Character;
                var speaker = item.Line.Speaker ?? ch.Name;
                // The first item for a speaker fixes that cast entry, and the hint is reported
                // only then, when the speaker differs from the voiced character's name ignoring
                // case.
                if (cast.TryAdd(speaker, new PackCharacter(speaker, ch.Voice.VoiceId, ch.Voice.PitchSemitones, ch.Voice.Speed, ch.Presentation.ToString()))
                    && !string.Equals(speaker, ch.Name, StringComparison.OrdinalIgnoreCase))
                    progress?.Report($"Hinweis: \"{speaker}\" wurde als \"{ch.Name}\" vertont ({ch.Voice.VoiceId})");
                if (lines.Count % 100 == 0) progress?.Report($"{lines.Count} Sätze verpackt");
            }

            // Must run before the manifest is built, since it rewrites entries of lines with their
            // Next key.
            LinkUnits(game, plan.Items, lines, unitClips, nextOf);

            var manifest = new VoicePackManifest
            {
                Id = info.Id, Game = game, GameName = info.GameName ?? profile.Identity.DisplayName,
                Name = info.Name, Description = info.Description, Language = lang, Version = info.Version,
                Engine = info.Engine ?? plan.Engine,
                Coverage = info.Coverage ?? Math.Round(lines.Count / (double)Math.Max(1, total), 3),
                Cast = [.. cast.Values.OrderBy(c => c.Name)],
                Lines = lines
            };
            // Unlike the audio samples, the JSON manifest is compressed.
            var jsonEntry = zip.CreateEntry("pack.json", CompressionLevel.Optimal);
            await using (var s = jsonEntry.Open())
                await JsonSerializer.SerializeAsync(s, manifest, VoicePackManifest.Json, ct);
        }

        // File.Move does not overwrite here, so an existing pack of the same name is deleted
        // first.
        if (File.Exists(final)) File.Delete(final);
        File.Move(building, final);
        var offer = new VoicePackOffer
        {
            Id = info.Id, Game = game, GameName = info.GameName ?? profile.Identity.DisplayName,
            Name = info.Name, Description = info.Description, Language = lang, Version = info.Version,
            Lines = lines.Count, Characters = cast.Count, Engine = info.Engine ?? plan.Engine,
            Coverage = info.Coverage ?? Math.Round(lines.Count / (double)Math.Max(1, total), 3),
            Url = game + "/" + Path.GetFileName(final),
            Bytes = new FileInfo(final).Length,
            Sha256 = await ModelInstaller.Sha256Async(final, ct),
            MinApp = info.MinApp
        };
        // The missing count is returned so callers can see how many planned lines had no audio.
        return new VoicePackBuild(final, offer, missing);
    }

    // Zeile, die direkt von einer anderen versprachlichten Zeile gefolgt wird, bekommt deren
    // Schlüssel als "Next" - nur wenn beide Aufnahmen aus einer Unit stammen und beide im
    // Paket liegen.
    internal static void LinkUnits(string game, IEnumerable<PredubItem> items, List<PackLine> lines,
        HashSet<string> unitClips, Func<PredubItem, ScriptLine?>? nextOf = null)
    {
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        // Maps each packed key to its position in lines so Next can be set in place.
        for (var i = 0; i < lines.Count; i++) index[lines[i].Key] = i;
        foreach (var item in items)
        {
            // Folgezeile: von nextOf, sonst die nächste Zeile derselben Unit.
            ScriptLine? next;
            // A null result from nextOf skips the item, with no fallback to the unit order.
            if (nextOf is not null) next = nextOf(item);
            else
            {
                var units = item.Unit;
                if (units is null) continue;
                var pos = 0;
                while (pos < units.Count && units[pos].Key.Hash != item.Key.Hash) pos++;
                next = pos + 1 < units.Count ? units[pos + 1].Line : null;
            }
            if (next is null) continue;
            var cur = VoicePackKeys.For(game, item.Line.Speaker, item.Line.Text);
            var nxt = VoicePackKeys.For(game, next.Speaker, next.Text);
            // Both keys must be unit clips present in the pack; only the current line gets the
            // hint.
            if (unitClips.Contains(cur) && unitClips.Contains(nxt) && index.TryGetValue(cur, out var i) && index.ContainsKey(nxt))
                lines[i] = lines[i] with { Next = nxt };
        }
    }
}
