/*
 * Decides whether a caption should be skipped, and guesses whether a text is German or English.
 * FilterRules first compares the text's normalized key against an exact set, then tries
 * case-insensitive regex patterns that are compiled on the first call that needs them.
 * LanguageGuesser scores each word against two function-word lists plus spelling hints, and falls
 * back to a given language on a tie.
 */
using System.Text.RegularExpressions;

namespace Quavefen.Core.Text;

/// <summary>Things never to say — health bars, key prompts, system messages.</summary>
public sealed class FilterRules
{
    public HashSet<string> ExcludedKeys { get => _keys; init => _keys = value; }
    public List<string> ExcludedPatterns { get; init; } = new();

    /// <summary>The shared rule set with nothing excluded.</summary>
    public static FilterRules Default { get; } = new();

    /// <summary>
    /// Exclude swaps in a copy instead of adding in place, so a concurrent IsExcluded never sees
    /// the set change during a lookup; volatile publishes the new reference to other threads.
    /// </summary>
    private volatile HashSet<string> _keys = new(StringComparer.Ordinal);
    /// <summary>
    /// Filled from ExcludedPatterns on the first lookup that reaches it; patterns added to the list
    /// later are not compiled.
    /// </summary>
    private List<Regex>? _compiled;

    public void Exclude(string text) { _keys = new HashSet<string>(_keys, _keys.Comparer) { TextNorm.Key(text) }; }

    public bool IsExcluded(string text)
    {
        // Keys drop case and punctuation, so excluding "Press E!" also excludes "press e": both
        // become "presse".
        if (ExcludedKeys.Count > 0 && ExcludedKeys.Contains(TextNorm.Key(text)))
            return true;
        if (ExcludedPatterns.Count == 0)
            return false;
        _compiled ??= ExcludedPatterns.Select(p => new Regex(p, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(20))).ToList();
        foreach (var rx in _compiled)
        {
            // A timeout counts as no match, and the loop moves on to the next pattern.
            try { if (rx.IsMatch(text)) return true; }
            catch (RegexMatchTimeoutException) { /* a pathological pattern must not stall the pipeline */ }
        }
        return false;
    }
}

/// <summary>Whole-dialogue language heuristic. Used to skip work that cannot help.</summary>
public static class LanguageGuesser
{
    private static readonly HashSet<string> German = new(StringComparer.OrdinalIgnoreCase)
    {
        "der","die","das","und","ist","nicht","ich","du","wir","ihr","sie","es","ein","eine","einen","mit","auf","für","von",
        "zu","den","dem","des","sich","auch","noch","nur","schon","wie","was","wer","wo","warum","hier","jetzt","dann","aber",
        "oder","doch","mal","bin","bist","sind","seid","habe","hast","hat","haben","kann","kannst","muss","musst","will","willst",
        "wird","werden","kein","keine","mein","dein","sein","uns","euch","mir","dir","mich","dich","ja","nein","gut","sehr","so",
        "im","zum","zur","beim","vom","als","wenn","weil","dass","ob","nach","über","unter","aus","bei","gegen","ohne","um","durch",
        "endlich","gehen",
    };

    private static readonly HashSet<string> English = new(StringComparer.OrdinalIgnoreCase)
    {
        "the","and","is","are","not","you","we","they","he","she","it","a","an","with","on","for","of","to","this","that",
        "what","who","where","why","how","here","now","then","but","or","do","does","did","have","has","had","can","could","must",
        "will","would","should","no","yes","my","your","our","their","me","him","her","us","them","be","been","was","were","am",
        "i","i'm","you're","don't","can't","won't","it's","there","out","get","go","need","time","let's","just","from","at",
        "by","about","into","if","because",
    };

    public static string Guess(string text, string fallback = "de")
    {
        int de = 0, en = 0;
        // The apostrophe is not a separator, so "don't" stays one word and can match the English
        // list.
        foreach (var raw in text.Split(new[] { ' ', ',', '.', '!', '?', ';', ':', '"', '(', ')', '-' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var w = raw.Trim('\'', '’', '„', '“', '”');
            if (w.Length == 0)
                continue;
            if (German.Contains(w)) de += 2;
            if (English.Contains(w)) en += 2;
            // Three points for an umlaut or ß outweigh one list hit. For "the thing", English gets
            // 2+1 for "the" and 1 for "thing", so en is 4.
            if (w.IndexOfAny(new[] { 'ä', 'ö', 'ü', 'Ä', 'Ö', 'Ü', 'ß' }) >= 0) de += 3;
            if (w.Contains("th", StringComparison.OrdinalIgnoreCase) || w.EndsWith("ing", StringComparison.OrdinalIgnoreCase)) en += 1;
            if (w.Contains("sch", StringComparison.OrdinalIgnoreCase) || w.EndsWith("ung", StringComparison.OrdinalIgnoreCase) || w.Contains("ei", StringComparison.OrdinalIgnoreCase)) de += 1;
        }
        // Empty text and equal scores both return the fallback.
        return de == en ? fallback : de > en ? "de" : "en";
    }
}
