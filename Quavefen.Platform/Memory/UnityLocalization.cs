using Quavefen.Core.Profiles;
using Quavefen.Platform.Games;

namespace Quavefen.Platform.Memory;

/// <summary>
/// Unity Localization data access for il2cpp games: the string tables held
/// by <c>LocalizationSettings</c> are read from memory and resolved to
/// key → localized text dictionaries.
/// </summary>
public static class UnityLocalization
{
    public const string Namespace = "UnityEngine.Localization.Settings";
    public const string SettingsType = "LocalizationSettings";
    private const int MaxTables = 256;
    private const int MaxEntries = 200_000;

    public sealed record Table(string Locale, string Collection, nint Address);

    /// <summary>
    /// The currently loaded tables, taken from the string database's table
    /// operation cache. Results that are not string tables, or that lack a
    /// locale code or collection name, are skipped.
    /// </summary>
    public static List<Table> LoadedTables(Il2CppRuntime rt, Il2CppInspector ins)
    {
        var tables = new List<Table>();
        // A missing settings type or class yields an empty list rather than an error.
        var typeIndex = rt.Metadata.FindType(Namespace, SettingsType);
        if (typeIndex < 0 || rt.GetClass(typeIndex, out var k) != Il2CppClassState.Loaded)
            return tables;
        var instance = ins.StaticReferences(k).FirstOrDefault(s => s.Name == "s_Instance").Object;
        var db = ins.RefField(instance, "m_StringDatabase");
        var ops = ins.RefField(db, "<TableOperations>k__BackingField", "TableOperations");
        if (ops == 0) return tables;

        var entries = ins.DictionaryEntries(ops, MaxTables, out var fields);
        var valueField = fields.FirstOrDefault(f => f.Name == "value");
        // Without a "value" field in the dictionary entry layout no table can be located.
        if (valueField.Name is null) return tables;

        var seen = new HashSet<nint>();
        foreach (var entry in entries)
        {
            // The 16 subtracted is applied to the value field's offset before reading the
            // operation handle inside it.
            var value = entry + valueField.Offset - 16;
            var op = ins.PointerAt(ins.StructFieldAt(value, valueField, "m_InternalOp", out _));
            var result = ins.RefField(op, "<Result>k__BackingField", "Result");
            // The same table can be cached under several keys; seen keeps each table address once.
            if (result == 0 || !seen.Add(result) || ins.ClassOf(result) != "UnityEngine.Localization.Tables.StringTable")
                continue;

            var localeAddr = ins.FieldAt(result, "m_LocaleId", out var localeField);
            // The locale code is read up to 32 characters.
            var locale = ins.StringAt(ins.StructFieldAt(localeAddr, localeField, "m_Code", out _), 32);
            var shared = ins.RefField(result, "m_SharedData");
            var name = ins.StringField(shared, "m_TableCollectionName", MaxTables);
            if (!string.IsNullOrEmpty(locale) && !string.IsNullOrEmpty(name))
                tables.Add(new Table(locale, name, result));
        }
        return tables;
    }

    /// <summary>
    /// Resolves one table to its full string set: shared Id → key, then
    /// each string entry's Id → value. Both lists are capped well above any
    /// real table.
    /// </summary>
    public static Dictionary<string, string> Entries(Il2CppInspector ins, nint table,
        CancellationToken ct = default)
    {
        var shared = ins.RefField(table, "m_SharedData");
        var idToKey = new Dictionary<long, string>();
        var sharedEntries = ins.ListItems(ins.RefField(shared, "m_Entries"), MaxEntries);
        for (var i = 0; i < sharedEntries.Count; i++)
        {
            // Cancellation is checked once every 1024 entries to keep the loop cheap.
            if ((i & 0x3FF) == 0) ct.ThrowIfCancellationRequested();
            var e = sharedEntries[i];
            // Shared entries without an Id or with an empty key are skipped; a repeated Id keeps
            // the last key.
            if (ins.LongField(e, "m_Id") is { } id && ins.StringField(e, "m_Key", 512) is { Length: > 0 } key)
                idToKey[id] = key;
        }

        var translations = new Dictionary<string, string>(StringComparer.Ordinal);
        var tableEntries = ins.ListItems(ins.RefField(table, "m_TableData"), MaxEntries);
        for (var i = 0; i < tableEntries.Count; i++)
        {
            if ((i & 0x3FF) == 0) ct.ThrowIfCancellationRequested();
            var e = tableEntries[i];
            // Entries whose Id has no shared key, or with empty text, are left out, so the result
            // may hold fewer keys than the shared data.
            if (ins.LongField(e, "m_Id") is not { } id || !idToKey.TryGetValue(id, out var key))
                continue;
            if (ins.StringField(e, "m_Localized", 8192) is { Length: > 0 } text)
                translations[key] = text;
        }
        return translations;
    }

    /// <summary>Maps the game's language names onto BCP-47 codes.</summary>
    public static string? CodeOf(string? language) => language?.Trim().ToLowerInvariant() switch
    {
        "german" or "deutsch" or "de" => "de",
        "english" or "en" or "englisch" or "original" => "en",
        "french" or "fr" or "français" or "francais" => "fr",
        "español" or "espanol" or "spanish" or "es" => "es",
        "italian" or "it" or "italiano" => "it",
        "pt" or "brazilian portuguese" or "portuguese" or "pt-br" => "pt-BR",
        "russian" or "ru" => "ru",
        "turkish" or "tr" => "tr",
        "ja" or "japanese" => "ja",
        "korean" or "ko" => "ko",
        "chinese" or "zh-hans" or "zh" or "simplified chinese" => "zh-Hans",
        _ => null,
    };
}
