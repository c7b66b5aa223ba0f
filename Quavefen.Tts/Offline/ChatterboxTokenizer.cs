using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Linq;

namespace Quavefen.Tts.Offline;

/// <summary>The Turbo BPE (GPT-2 family, Hugging Face <c>tokenizer.json</c>) as *Chatterbox* drives it:
/// the speaker-conditioning token (6563) and the start-of-text marker (255) are prepended, spaces become
/// <c>[SPACE]</c>, and the prompt is closed with 0, 6561, 6561. Unknown word pieces → UNK (1).</summary>
public sealed partial class ChatterboxTokenizer
{
    /// <summary>
    /// Prepended to every prompt ahead of Bos, so each encoded sequence starts with this id and
    /// then 255.
    /// </summary>
    public const int Exaggeration = 6563;
    public const int Bos = 255;
    public const int Eos = 0;
    public const int StartSpeech = 6561;
    public const int StopSpeech = 6562;
    public const int Unknown = 1;

    private readonly Dictionary<(string, string), int> _ranks = new();
    private readonly Dictionary<string, int> _vocab;
    private readonly List<(string Text, int Id, bool Normalized)> _added;

    [GeneratedRegex(@"\w+|[^\w\s]+", RegexOptions.CultureInvariant)] private static partial Regex WordsRx();

    public static ChatterboxTokenizer Embedded()
    {
        var assembly = typeof(ChatterboxTokenizer).Assembly;
        // Matched by suffix because resource names carry the assembly's namespace prefix; First
        // throws when no such resource is embedded.
        var name = assembly.GetManifestResourceNames().First(n => n.EndsWith(".chatterbox_tokenizer.json", StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(name)!;
        return new ChatterboxTokenizer(stream);
    }

    public ChatterboxTokenizer(Stream tokenizerJson)
    {
        using var json = JsonDocument.Parse(tokenizerJson);
        var root = json.RootElement;
        var model = root.GetProperty("model");
        _vocab = model.GetProperty("vocab").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetInt32());
        var rank = 0;
        // merges come either as ["a","b"] pairs or in the single-string "a b" form — accept both.
        foreach (var merge in model.GetProperty("merges").EnumerateArray())
        {
            var (a, b) = merge.ValueKind == JsonValueKind.Array ? (merge[0].GetString()!, merge[1].GetString()!) : SplitMerge(merge.GetString()!);
            // TryAdd keeps the first rank for a repeated pair, so an earlier line in the merges
            // list always wins.
            _ranks.TryAdd((a, b), rank++);
        }
        // longest added tokens first, so a special token can never be shadowed by a shorter one
        _added = root.GetProperty("added_tokens").EnumerateArray()
                    .Select(t => (t.GetProperty("content").GetString()!, t.GetProperty("id").GetInt32(), t.GetProperty("normalized").GetBoolean()))
                    .OrderByDescending(t => t.Item1.Length).ToList();
    }

    /// <summary>
    /// Output always begins 6563, 255 and ends 0, 6561, 6561, so an empty string still yields five
    /// ids.
    /// </summary>
    public long[] Encode(string text)
    {
        var ids = new List<long> { Exaggeration, Bos };
        // two passes: special tokens are cut out of the raw text first (normalized=false),
        // and again out of the [SPACE]-normalized text.
        foreach (var (chunk, special) in SplitAdded(text, false))
        {
            if (special is { } id) { ids.Add(id); continue; }
            // Every single space becomes the literal text [SPACE], which the second pass can then
            // match as an added token.
            var normalized = chunk.Replace(" ", "[SPACE]");
            foreach (var (piece, pieceId) in SplitAdded(normalized, true))
            {
                if (pieceId is { } sid) { ids.Add(sid); continue; }
                // word chars form words, each run of non-space symbols is its own pretoken;
                // whitespace is dropped here because the [SPACE] convention has already turned it into tokens.
                foreach (Match m in WordsRx().Matches(piece))
                    foreach (var piece2 in Bpe(m.Value))
                        ids.Add(_vocab.TryGetValue(piece2, out var tokenId) ? tokenId : Unknown);
            }
        }
        // StopSpeech is never emitted here; the prompt ends with StartSpeech twice.
        ids.Add(Eos); ids.Add(StartSpeech); ids.Add(StartSpeech);
        return ids.ToArray();
    }

    private IEnumerable<(string Text, int? Id)> SplitAdded(string text, bool normalizedPass)
    {
        var start = 0;
        for (var i = 0; i < text.Length;)
        {
            // Scans added tokens longest first, so at each position the longest match of the
            // requested kind is taken; a miss advances one char.
            var hit = _added.FirstOrDefault(a => a.Normalized == normalizedPass && string.CompareOrdinal(text, i, a.Text, 0, a.Text.Length) == 0);
            if (hit.Text is null) { i++; continue; }
            // Flushes the plain text gathered since the last special token, skipping it when
            // empty.
            if (i > start) yield return (text[start..i], null);
            yield return (hit.Text, hit.Id);
            i += hit.Text.Length; start = i;
        }
        if (start < text.Length) yield return (text[start..], null);
    }

    private List<string> Bpe(string word)
    {
        var symbols = new List<string>(word.Length);
        // Splitting by rune keeps a surrogate pair as one symbol instead of two halves.
        foreach (var rune in word.EnumerateRunes()) symbols.Add(rune.ToString());     // one symbol per Unicode scalar
        while (symbols.Count > 1)
        {
            var best = -1; var bestRank = int.MaxValue;
            for (var i = 0; i < symbols.Count - 1; i++)
                if (_ranks.TryGetValue((symbols[i], symbols[i + 1]), out var rank) && rank < bestRank) { bestRank = rank; best = i; }
            // No adjacent pair has a rank left, so the remaining symbols are final.
            if (best < 0) break;
            symbols[best] += symbols[best + 1]; symbols.RemoveAt(best + 1);
        }
        return symbols;
    }

    /// <summary>
    /// Splits at the first space only; a merge string without a space makes IndexOf return -1 and
    /// the slice throws.
    /// </summary>
    internal static (string A, string B) SplitMerge(string merge)
    {
        var separator = merge.IndexOf(' ');
        return (merge[..separator], merge[(separator + 1)..]);
    }
}
