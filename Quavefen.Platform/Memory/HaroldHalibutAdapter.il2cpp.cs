/*
 * Detects the game's x64 IL2CPP build, attaches to its process, and reads from memory both the AC
 * speech line on screen now and the whole AC speech script. Probe checks only files on disk.
 * Attach checks the loaded modules, the il2cpp_* exports and global-metadata.dat, then AttachCore
 * builds the type model from metadata and wraps the located runtime in a Reader. The Reader
 * resolves class pointers and field offsets lazily in Resolve, and both Read and ReadScript go
 * through that step before touching object memory. Shared regexes strip markup from shown text,
 * and every step records its findings in one AdapterDiagnostics.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Quavefen.Core.Profiles;
using Quavefen.Platform.Games;

namespace Quavefen.Platform.Memory;

public sealed class HaroldHalibutAdapter : IMemoryAdapter
{
    /// <summary>
    /// Probe compares this name with the game identity and Attach looks for it among loaded
    /// modules, both ignoring case.
    /// </summary>
    public const string ExecutableName = "Harold Halibut.exe";

    public string Id => "memory:harold-halibut";
    public string DisplayName => "Harold Halibut (Spieldaten, experimentell)";
    public string SupportedVersions => "1.1.x (Unity 2022.3, IL2CPP) – ungeprüft";

    /// <summary>
    /// The checks run in order and the first failing one supplies the reason. Only the file system
    /// is consulted here, not process memory: GameAssembly.dll must sit next to the executable and
    /// the metadata file must exist where Il2CppMetadata.PathFor expects it.
    /// </summary>
    public AdapterProbe Probe(GameIdentity game, GameWindow window)
    {
        if (!game.ExeName.Equals(ExecutableName, StringComparison.OrdinalIgnoreCase)) return AdapterProbe.No("nicht Harold Halibut");
        if (!game.Architecture.Equals("x64", StringComparison.OrdinalIgnoreCase)) return AdapterProbe.No($"Architektur {game.Architecture} nicht unterstützt");
        // When the executable path has no directory part, GetDirectoryName yields null, the empty
        // fallback is used, and the check looks for a relative "GameAssembly.dll".
        if (!File.Exists(Path.Combine(Path.GetDirectoryName(window.ExePath) ?? "", "GameAssembly.dll"))) return AdapterProbe.No("GameAssembly.dll fehlt (kein IL2CPP-Build)");
        if (!File.Exists(Il2CppMetadata.PathFor(window.ExePath))) return AdapterProbe.No("global-metadata.dat fehlt");
        return AdapterProbe.Yes("Harold Halibut (Unity IL2CPP, experimentell)");
    }

    /// <summary>
    /// Every failure is thrown as the exception that Il2CppRuntime.Fail builds from diag, so the
    /// reason is recorded before the caller sees it. The stopwatch also covers AttachCore, and
    /// AttachMs is set only when attaching succeeds.
    /// </summary>
    public IMemoryDialogueReader Attach(ProcessMemory memory, CancellationToken ct)
    {
        var diag = new AdapterDiagnostics { AdapterId = Id, Status = "attaching" };
        var watch = Stopwatch.StartNew();
        if (!memory.Is64Bit) throw Il2CppRuntime.Fail(diag, "incompatible", "32-bit process not supported");

        var modules = memory.Modules();
        var gameAssembly = modules.FirstOrDefault(m => m.Name.Equals("GameAssembly.dll", StringComparison.OrdinalIgnoreCase))
            ?? throw Il2CppRuntime.Fail(diag, "incompatible", "GameAssembly.dll is not loaded (not an IL2CPP build, or the game is still starting)");
        // The executable module is used only to find the metadata path; if no module has the exact
        // name, the first module ending in .exe is used.
        var exe = modules.FirstOrDefault(m => m.Name.Equals(ExecutableName, StringComparison.OrdinalIgnoreCase))
            ?? modules.FirstOrDefault(m => m.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
        // Without an executable module the path is empty, File.Exists returns false for it, and
        // attaching fails with "not found".
        var metadataPath = exe != null ? Il2CppMetadata.PathFor(exe.Path) : "";
        if (!File.Exists(metadataPath)) throw Il2CppRuntime.Fail(diag, "incompatible", "global-metadata.dat not found next to the executable");

        var pe = PeImage.FromMemory(memory, gameAssembly.Base) ?? throw Il2CppRuntime.Fail(diag, "incompatible", "GameAssembly.dll headers unreadable");
        // Counts only exports whose names start with il2cpp_; a count of zero means the module is
        // not an IL2CPP runtime, even though its name matches.
        var exports = pe.ReadExports(memory, gameAssembly.Base).Count(e => e.Name.StartsWith("il2cpp_", StringComparison.Ordinal));
        diag.Structure["il2cppExports"] = exports.ToString();
        if (exports == 0) throw Il2CppRuntime.Fail(diag, "incompatible", "GameAssembly.dll exports no il2cpp_* functions");

        // Metadata format errors and I/O errors both become "incompatible" failures; any other
        // exception from Load propagates unchanged.
        Il2CppMetadata md;
        try
        {
            md = Il2CppMetadata.Load(metadataPath);
        }
        catch (Il2CppMetadataException e)
        {
            throw Il2CppRuntime.Fail(diag, "incompatible", e.Message);
        }
        catch (IOException e)
        {
            throw Il2CppRuntime.Fail(diag, "incompatible", "global-metadata.dat unreadable: " + e.Message);
        }

        // Takes every readable region with no size cap and materialises the list, so its count can
        // be recorded and it can be passed on as a read-only list.
        var regions = memory.Regions(r => r.IsReadable, long.MaxValue).ToList();
        diag.RegionsScanned = regions.Count;
        var reader = AttachCore(memory, regions, gameAssembly.Base, pe.Sections, md, diag, ct);
        diag.AttachMs = watch.Elapsed.TotalMilliseconds;
        return reader;
    }

    /// <summary>
    /// Needs only an IMemoryReader and already gathered regions, sections and metadata, not a live
    /// ProcessMemory. The type model is built first, so a build without the AC types fails before
    /// Il2CppRuntime.Locate runs. Resolve returning Pending is accepted here, because the classes
    /// may not be loaded yet; only Mismatch stops the attach.
    /// </summary>
    internal static IMemoryDialogueReader AttachCore(IMemoryReader mem, IReadOnlyList<MemoryRegion> regions, nint moduleBase, IReadOnlyList<PeSection> sections,
        Il2CppMetadata md, AdapterDiagnostics diag, CancellationToken ct)
    {
        var model = AdventureCreatorModel.FromMetadata(md, diag);
        var reader = new Reader(Il2CppRuntime.Locate(mem, regions, moduleBase, sections, md, diag, ct), model, diag, md);
        if (reader.Resolve() == ModelState.Mismatch)
            throw Il2CppRuntime.Fail(diag, "dialogue model mismatch", "Adventure Creator types differ from the expected shape: " + diag.Structure["modelState"]);
        diag.Status = "attached";
        return reader;
    }

    // Rich-text tags and Adventure Creator's [wait]/[hold]/[token]… markers are stripped from what is shown.
    private static readonly Regex LineBreaks = new(@"<br\s*/?>|\n", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Tags must start with a letter and have at most 63 further characters, so text such as "a
    /// &lt; b" is kept. Bracket markers are removed only for the listed keywords. Example:
    /// "Hi&lt;br&gt;[wait=1]there" becomes "Hi [wait=1]there" after LineBreaks and "Hi there" after
    /// Markup and Spaces.
    /// </summary>
    private static readonly Regex Markup = new(@"</?[a-z][^<>]{0,63}>|\[(?:wait|expression|hold|continue|token|var)[^\[\]]{0,64}\]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a leading "C", two to four digits and an underscore, so "C014_OldFisher" loses
    /// "C014_".
    /// </summary>
    private static readonly Regex CharacterCode = new(@"^C\d{2,4}_", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches the empty position between a lowercase letter (umlauts and ß included) and an
    /// uppercase one, so "OldFisher" becomes "Old Fisher".
    /// </summary>
    private static readonly Regex CamelHump = new(@"(?<=[a-zäöüß])(?=[A-ZÄÖÜ])", RegexOptions.CultureInvariant);

    /// <summary>How long the KickStarter's dialog reference may point at an object of another type before the read reports it as invalid.</summary>
    internal static long StaleDialogMs { get; set; } = 8000;

    /// <summary>The Adventure Creator types of the speech model, as metadata type indices.</summary>
    internal sealed record AdventureCreatorModel(int KickStarter, int Dialog, int Speech, int SpeechLog, int List)
    {
        /// <summary>
        /// The four AC types are looked up in this namespace; List`1 is looked up separately in
        /// System.Collections.Generic of mscorlib.dll.
        /// </summary>
        public const string Namespace = "AC";

        /// <summary>
        /// A negative index from FindType means the type is absent. Missing types and missing
        /// fields are gathered into one list, so the failure message names all of them together.
        /// The displayText, background, speaker and line-ID fields are not required here; Resolve
        /// treats them as optional.
        /// </summary>
        public static AdventureCreatorModel FromMetadata(Il2CppMetadata md, AdapterDiagnostics diag)
        {
            var ks = md.FindType(Namespace, "KickStarter");
            var dialog = md.FindType(Namespace, "Dialog");
            var speech = md.FindType(Namespace, "Speech");
            var speechLog = md.FindType(Namespace, "SpeechLog");
            var list = md.FindType("System.Collections.Generic", "List`1", "mscorlib.dll");

            var missing = new List<string>();
            if (ks < 0) missing.Add("AC.KickStarter");
            if (dialog < 0) missing.Add("AC.Dialog");
            if (speech < 0) missing.Add("AC.Speech");
            if (speechLog < 0) missing.Add("AC.SpeechLog");
            if (list < 0) missing.Add("List`1");
            // Field checks run only when every type was found, so FieldOrdinal never receives a -1
            // type index.
            if (missing.Count == 0)
            {
                Require(md, dialog, "speechList", missing);
                Require(md, speech, "log", missing);
                Require(md, speech, "isAlive", missing);
                Require(md, speechLog, "fullText", missing);
                Require(md, list, "_items", missing);
                Require(md, list, "_size", missing);
            }

            if (missing.Count > 0)
            {
                var candidates = Candidates(md);
                // Up to 24 type names that look speech-related are kept in diagnostics, to show
                // what this build offers instead.
                diag.Structure["candidateTypes"] = candidates;
                throw Il2CppRuntime.Fail(diag, "dialogue model not found",
                    $"Adventure Creator speech model not in this build (missing {string.Join(", ", missing)}); candidate types: {candidates}");
            }

            diag.Structure["dialogModel"] = "Adventure Creator: AC.KickStarter -> AC.Dialog.speechList -> AC.Speech";
            return new AdventureCreatorModel(ks, dialog, speech, speechLog, list);
        }

        /// <summary>
        /// A negative ordinal means the field is absent; it is reported as the type's full name
        /// followed by the field name.
        /// </summary>
        private static void Require(Il2CppMetadata md, int type, string field, List<string> missing)
        {
            if (md.FieldOrdinal(type, field) < 0) missing.Add($"{md.FullName(type)}.{field}");
        }

        internal static string Candidates(Il2CppMetadata md)
        {
            // Any of the keywords anywhere in a name, in any letter case, makes the type a
            // candidate; results are de-duplicated and cut to 24, with "(none)" when nothing
            // matches.
            var pattern = new Regex("subtitle|speech|dialog|caption|conversation|voiceline|textline", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            var names = md.GameTypesMatching(pattern.IsMatch).Distinct().Take(24).ToList();
            return names.Count == 0 ? "(none)" : string.Join(", ", names);
        }

        // The compiler's backing-field name first, then the plain field name.
        public static readonly string[] DisplayTextNames = { "<displayText>k__BackingField", "displayText" };

        /// <summary>The flag that marks an <c>AC.Speech</c> as background speech.</summary>
        public static readonly string[] BackgroundNames = { "<isBackground>k__BackingField", "isBackground" };
    }

    /// <summary>
    /// Pending makes Resolve try again later; Resolved and Mismatch are cached, and Resolve returns
    /// them for good once reached.
    /// </summary>
    internal enum ModelState { Pending, Resolved, Mismatch }

    /// <summary>
    /// Serves three roles over the same resolved state: Read gives the line on screen, ReadScript
    /// gives the whole script, VoiceVolume gives the speech volume. Class pointers and field
    /// descriptors are cached by Resolve; only the list-layout cache is locked.
    /// </summary>
    private sealed class Reader : IMemoryDialogueReader, IScriptReader, IGameVoiceVolume
    {
        private Il2CppRuntime rt;
        private AdventureCreatorModel model;
        private AdapterDiagnostics diag;
        private Il2CppMetadata? md;

        /// <summary>
        /// Also caps the translation list length, the language index and the languages list, and
        /// bounds a language's "name" string.
        /// </summary>
        private const int MaxLines = 64;
        /// <summary>
        /// Upper bound on the length of every string read by Read and ReadSpeech.
        /// </summary>
        private const int MaxChars = 4096;

        // Upper bound for AC.SpeechManager.lines, so a list read from garbage is not walked without end.
        private const int MaxScriptLines = 200_000;

        private Il2CppInspector? _inspector;
        /// <summary>
        /// Created on first use and kept; IncludeStrings is switched on because the script readers
        /// read string fields through it.
        /// </summary>
        private Il2CppInspector Inspector => _inspector ??= new Il2CppInspector(rt) { IncludeStrings = true };


        public const string DialogueTable = "DialogueText";
        public const string NamesTable = "CharText";
        public const string PlayerSpeaker = "Player";
        public const string PlayerCharacter = "C001_Harold";
        public const string PlayerName = "Harold Halibut";

        private Dictionary<string, string>? _names;  // character code -> display name from the CharText table
        private string? _playerName;                 // AC.Player.speechLabel
        /// <summary>
        /// Environment.TickCount64 value before which LoadNames does not try again; ReadScript
        /// resets it to 0 to force an immediate attempt.
        /// </summary>
        private long _nextNames;

        private nint _kickStarter;
        private nint _dialogClass;
        private nint _speechClass;
        private Il2CppField _dialogStatic;
        private Il2CppField _speechList;
        private Il2CppField _log;
        private Il2CppField _isAlive;
        private Il2CppField _fullText;
        private Il2CppField? _displayText;
        private Il2CppField? _background;
        private Il2CppField? _speakerName;
        private Il2CppField? _lineId;
        private int? _structDelta;   // correction for the offsets of fields inside the log struct
        private ModelState _state = ModelState.Pending;
        /// <summary>
        /// Tick before which a Pending Resolve is not retried, which keeps class lookups to at most
        /// one per second.
        /// </summary>
        private long _nextResolve;
        /// <summary>
        /// Tick of the first foreign-typed dialog reference in a row; 0 means the last read found a
        /// proper AC.Dialog.
        /// </summary>
        private long _staleSince;

        /// <summary>
        /// Keyed by the runtime class pointer of the list, since the _items/_size offsets are a
        /// property of the class.
        /// </summary>
        private readonly Dictionary<nint, (int ItemsOff, int SizeOff)>? _listLayouts;

        /// <summary>
        /// Without md, Bad can report an object's type only by its index, not by its full name.
        /// </summary>
        public Reader(Il2CppRuntime rt, AdventureCreatorModel model, AdapterDiagnostics diag, Il2CppMetadata? md = null)
        {
            this.rt = rt;
            this.model = model;
            this.diag = diag;
            this.md = md;
            _listLayouts = new();
        }

        public string VoiceVolumeSetting => "Optionen › Ton";
        /// <summary>
        /// The first AC.OptionsData found among AC.Options' static references whose speechVolume
        /// lies within 0–1 wins. The result is null if the class is missing or unloaded, or if no
        /// such value is found.
        /// </summary>
        public float? VoiceVolume()
        {
            // AC.Options keeps the settings in a static AC.OptionsData; the speech volume is a fraction from 0 to 1.
            var oc = rt.Metadata.FindType("AC", "Options");
            if (oc < 0 || rt.GetClass(oc, out var cls) != Il2CppClassState.Loaded) return null;
            foreach (var (_, obj, type) in Inspector.StaticReferences(cls))
                if (type == "AC.OptionsData" && Inspector.FloatField(obj, "speechVolume") is { } v && v is >= 0f and <= 1f) return v;
            return null;
        }

        public string? ScriptLanguage { get; private set; }

        /// <summary>The whole script: every speech line in AC.SpeechManager.lines, in file order, with its speaker, its text and, for a translation, the original text.</summary>
        public IReadOnlyList<Quavefen.Core.Script.ScriptLine>? ReadScript(CancellationToken ct)
        {
            if (Resolve() != ModelState.Resolved) return null;
            var ins = Inspector;

            // AC.SpeechManager is searched for from the KickStarter's static references, at most two references deep.
            var roots = ins.StaticReferences(_kickStarter);
            // Reachable is given the KickStarter's static references as roots, a depth of 2 and a
            // limit of 400. A zero address in the result means no AC.SpeechManager was found.
            var managed = ins.Reachable(roots.Select(r => (r.Item1, r.Item2)), 2, 400).FirstOrDefault(r => r.Item2 == "AC.SpeechManager");
            if (managed.Item1 == 0) { diag.Structure["script"] = "no AC.SpeechManager reachable from KickStarter"; return null; }

            // Capped at MaxScriptLines items.
            var lines = ins.ListItems(ins.RefField(managed.Item1, "lines"), MaxScriptLines);
            if (lines.Count == 0) { diag.Structure["script"] = "AC.SpeechManager.lines empty or not a list"; return null; }

            // The AC language index is turned into a language name and then into a locale code for
            // table selection.
            var language = Language(ins);
            var locale = UnityLocalization.CodeOf(LanguageName(ins, managed.Item1, language));
            // Clearing the throttle makes LoadNames try right away instead of waiting for the
            // five-second gap.
            _nextNames = 0;
            LoadNames(ins, locale);

            Dictionary<string, string>? overrides = null;
            // PickTable may fall back to a table in another locale, which is why ScriptLanguage is
            // taken from the table and not from locale.
            var table = PickTable(UnityLocalization.LoadedTables(rt, ins), DialogueTable, locale);
            if (table != null)
            {
                // The literals in AC.SpeechManager.lines are stale or placeholder script text; what the game shows is the string table.
                if (_names == null) { diag.Structure["script"] = "waiting for the game to load its character names (CharText)"; return null; }
                overrides = UnityLocalization.Entries(ins, table.Address, ct);
                ScriptLanguage = table.Locale;
            }
            else if (lines.Where(l => ins.IntField(l, "textType") is null or 0).Take(400).Any(l => ins.BoolField(l, "useLocalizedString") == true))
            {
                // Lines that use a localized string have no usable literal until the table is loaded.
                diag.Structure["script"] = $"waiting for the game to load its localization table {DialogueTable}";
                return null;
            }
            else ScriptLanguage = locale;

            var result = new List<Quavefen.Core.Script.ScriptLine>(lines.Count);
            int skippedTypes = 0, missingOverrides = 0;
            foreach (var l in lines)
            {
                // Checks cancellation whenever the result count is a multiple of 256, so also on
                // every skipped line while the count rests on such a multiple.
                if ((result.Count & 255) == 0) ct.ThrowIfCancellationRequested();
                // A missing textType counts as speech; every other type is skipped and counted.
                if (ins.IntField(l, "textType") is { } type && type != 0) { skippedTypes++; continue; }
                // Without a lineID, the line's position among the lines kept so far serves as its
                // ID.
                var stableId = ins.IntField(l, "lineID") ?? result.Count;
                var literal = ins.StringField(l, "text", 8192);
                var text = literal;
                if (overrides != null)
                {
                    // Looked up by the line's localized-string key, else by the DFr_ key of its line ID.
                    var key = LocalizedKey(ins, l) ?? $"DFr_{stableId}";
                    // A line without a table entry is dropped entirely and counted, so that the
                    // completeness check below can judge the table.
                    if (!overrides.TryGetValue(key, out text)) { missingOverrides++; continue; }
                }
                else if (language > 0)
                {
                    // Adventure Creator's own translations: translationText holds one entry per further language, indexed by AC.Options.language - 1.
                    var translations = ins.ListItems(ins.RefField(l, "translationText"), MaxLines);
                    if (translations is not null && language - 1 < translations.Count)
                        if (ins.StringValue(translations[language - 1], 8192) is { Length: > 0 } translated) text = translated;
                }

                // Blank text, or text that is empty once cleaned, is counted with the skipped
                // types.
                if (string.IsNullOrWhiteSpace(text)) { skippedTypes++; continue; }
                var cleaned = Clean(text);
                if (cleaned.Length == 0) { skippedTypes++; continue; }

                // Lines flagged isPlayer get the "Player" speaker, which SpeakerName later maps to
                // the player's name.
                var speaker = ins.BoolField(l, "isPlayer") == true ? PlayerSpeaker : ins.StringField(l, "owner", 8192);
                // The cleaned literal is kept as the original only when the table supplied the
                // text and its locale is not "en".
                string? original = overrides != null && ScriptLanguage != "en"
                    ? (literal == null ? null : Clean(literal))
                    : null;
                result.Add(new Quavefen.Core.Script.ScriptLine(stableId.ToString(), SpeakerName(speaker), cleaned, null, original));
            }

            // More than one line in fifty without text in the table means the table is not fully loaded yet.
            if (overrides != null && missingOverrides > (result.Count + missingOverrides) / 50)
            {
                diag.Structure["script"] = $"localization table {DialogueTable} incomplete ({missingOverrides} of {result.Count + missingOverrides} lines missing), read again later";
                return null;
            }

            diag.Structure["script"] = $"{result.Count} speech lines ({skippedTypes} other texts skipped, {missingOverrides} without text in the player's language), " +
                                       $"language {ScriptLanguage ?? "?"} ({(overrides != null ? $"Unity Localization table {DialogueTable}" : $"AC language #{language}")}), " +
                                       $"{_names?.Count ?? 0} character names, via {managed.Item3}";
            // A script with no usable lines is reported as null, not as an empty list.
            return result.Count > 0 ? result : null;
        }

        // The collection's table in the wanted locale; a single table of the collection is taken whatever its locale.
        private static UnityLocalization.Table? PickTable(List<UnityLocalization.Table> tables, string collection, string language)
        {
            var same = tables.Where(t => t.Collection == collection).ToList();
            var t = same.FirstOrDefault(t => string.Equals(t.Locale, language, StringComparison.OrdinalIgnoreCase));
            if (t == null && same.Count == 1) t = same[0];
            return t;
        }

        // The key of the line's LocalizedString table entry reference, if it has one.
        private static string? LocalizedKey(Il2CppInspector ins, nint line)
        {
            // The reference lives as a struct inside the LocalizedString object: FieldAt gives its
            // address and field, and StructFieldAt then finds m_Key within it. An empty key, or
            // one that cannot be read, yields null.
            var lsr = ins.RefField(line, "localizedString");
            var tr = ins.FieldAt(lsr, "m_TableEntryReference", out var trf);
            if (tr != 0 && ins.StringAt(ins.StructFieldAt(tr, trf, "m_Key", out _), 256) is { Length: > 0 } k) return k;
            return null;
        }

        // Character names from the CharText table, the player's from AC.Player.speechLabel; tried at most every five seconds until both are known.
        private void LoadNames(Il2CppInspector ins, string language)
        {
            if (_names != null && _playerName != null) return;
            var tick = Environment.TickCount64;
            if (tick < _nextNames) return;
            _nextNames = tick + 5000;

            // The names are a separate table that may still be unloaded while the script is already readable; keep retrying until they are there.
            if (_names == null)
            {
                var table = PickTable(UnityLocalization.LoadedTables(rt, ins), NamesTable, language);
                if (table != null) _names = UnityLocalization.Entries(ins, table.Address, default);
            }

            if (_playerName == null)
                foreach (var (_, obj, type) in ins.StaticReferences(_kickStarter))
                    if (type == "AC.Player")
                        if (ins.StringField(obj, "speechLabel", 128) is { Length: > 0 } name1) { _playerName = Clean(name1); break; }

            diag.Structure["characterNames"] = $"{_names?.Count ?? 0} from {NamesTable}, player {(_playerName == null ? "unknown" : "named")}";
        }

        /// <summary>
        /// "Player" maps to speechLabel, else to the cleaned CharText entry for the player's code,
        /// else to the PlayerName constant. Any other code maps to its cleaned CharText entry, else
        /// to TidyName. Example: "C014_OldFisher" with no table entry becomes "Old Fisher".
        /// </summary>
        internal string? SpeakerName(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            raw = raw.Trim();
            if (raw == PlayerSpeaker) return _playerName ?? (_names?.TryGetValue(PlayerCharacter, out var p) == true ? Clean(p) is { Length: > 0 } c ? c : PlayerName : PlayerName);
            if (_names != null && _names.TryGetValue(raw, out var name) && Clean(name) is { Length: > 0 } cleaned) return cleaned;
            return TidyName(raw);
        }

        // AC.Options.language, an index into AC.SpeechManager.languages (0 = the original language); 0 while the options are not loaded.
        private int Language(Il2CppInspector ins)
        {
            // Only indices 0–63 are accepted; anything else, or options that cannot be read, gives
            // 0, the original language.
            var oc = rt.Metadata.FindType("AC", "Options");
            if (oc < 0 || rt.GetClass(oc, out var cls) != Il2CppClassState.Loaded) return 0;
            foreach (var (_, obj, type) in ins.StaticReferences(cls))
                if (type == "AC.OptionsData" && ins.IntField(obj, "language") is { } v && v is >= 0 and < MaxLines) return v;
            return 0;
        }

        /// <summary>
        /// The first list long enough for the index wins. Its item is read as a plain string, else
        /// through its "name" field. An index beyond both lists gives null.
        /// </summary>
        private static string? LanguageName(Il2CppInspector ins, nint speechManager, int index)
        {
            // The field is tried under both spellings.
            foreach (var name in new[] { "Languages", "languages" })
            {
                var list = ins.ListItems(ins.RefField(speechManager, name), MaxLines);
                if (index < list.Count) return ins.StringValue(list[index], 8192) ?? ins.StringField(list[index], "name", MaxLines);
            }
            return null;
        }

        public AdapterDiagnostics Diagnostics => diag;

        public ModelState Resolve()
        {
            // Resolved and Mismatch are final; a Pending result is recomputed at most once a
            // second.
            if (_state != ModelState.Pending) return _state;
            var tick = Environment.TickCount64;
            if (tick < _nextResolve) return ModelState.Pending;
            _nextResolve = tick + 1000;

            // The out arguments fill the cached class pointers even when the outcome is Pending;
            // they are simply overwritten on the next attempt.
            var states = new Il2CppClassState[]
            {
                rt.GetClass(model.KickStarter, out _kickStarter), rt.GetClass(model.Dialog, out _dialogClass),
                rt.GetClass(model.Speech, out _speechClass), rt.GetClass(model.SpeechLog, out var speechLogClass),
            };
            // An invalid class pointer is a permanent Mismatch, while classes that are not loaded
            // yet, or whose field tables are not ready, leave the state Pending.
            if (states.Contains(Il2CppClassState.Invalid))
                return Invalid("class pointer of an AC type");
            if (states.Contains(Il2CppClassState.NotLoaded))
            {
                diag.Structure["modelState"] = "classes not loaded yet";
                return ModelState.Pending;
            }

            var kickFields = rt.Fields(_kickStarter);
            var dialogFields = rt.Fields(_dialogClass);
            var speechFields = rt.Fields(_speechClass);
            var logFields = rt.Fields(speechLogClass);
            if (kickFields is null || dialogFields is null || speechFields is null || logFields is null)
            {
                diag.Structure["modelState"] = "fields not set up yet";
                return ModelState.Pending;
            }

            // The KickStarter holds the running AC.Dialog in a static field; the first one of that type is taken.
            var dialogStatics = kickFields.Where(f => f.IsStatic && !f.IsLiteral && !f.IsThreadStatic && rt.FieldTypeIs(f, model.Dialog)).ToList();
            if (dialogStatics.Count == 0) return Invalid("AC.KickStarter (no static field of type AC.Dialog)");
            _dialogStatic = dialogStatics[0];

            // Each required field must be an instance field of the expected kind; any deviation
            // makes the model a permanent Mismatch.
            if (rt.Field(_dialogClass, "speechList") is not { IsStatic: false } sp) return Invalid("AC.Dialog.speechList");
            if (rt.Field(_speechClass, "log") is not { IsStatic: false } lg || !rt.FieldTypeIs(lg, model.SpeechLog)) return Invalid("AC.Speech.log");
            if (rt.Field(_speechClass, "isAlive") is not { TypeEnum: Il2CppField.TypeBoolean } alive) return Invalid("AC.Speech.isAlive");
            if (rt.Field(speechLogClass, "fullText") is not { TypeEnum: Il2CppField.TypeString } full) return Invalid("AC.SpeechLog.fullText");

            _speechList = sp;
            _log = lg;
            _isAlive = alive;
            _fullText = full;
            // Both optional fields are tried under the backing-field name first and kept only with
            // the expected type; null turns off the typing check and the background check.
            _displayText = rt.Field(_speechClass, AdventureCreatorModel.DisplayTextNames) is { TypeEnum: Il2CppField.TypeString } d ? d : null;
            _background = rt.Field(_speechClass, AdventureCreatorModel.BackgroundNames) is { TypeEnum: Il2CppField.TypeBoolean } b ? b : null;

            // Optional: the speaker's name and the line ID in the log.
            _speakerName = rt.Field(speechLogClass, "speakerName") is { TypeEnum: Il2CppField.TypeString } sn ? sn : null;
            _lineId = rt.Field(speechLogClass, "lineID") is { TypeEnum: Il2CppField.TypeI4 } l ? l : null;

            diag.Structure["kickStarterField"] = _dialogStatic.Name;
            // Offsets are recorded in hexadecimal, with "-" for an optional field that is absent.
            diag.Structure["speechFields"] = $"log +0x{lg.Offset:X}, isAlive +0x{alive.Offset:X}, displayText {(_displayText is { } dt ? "+0x" + dt.Offset.ToString("X") : "-")}, isBackground {(_background is { } bg ? "+0x" + bg.Offset.ToString("X") : "-")}";
            diag.Structure["modelState"] = "resolved";
            return _state = ModelState.Resolved;
        }

        /// <summary>
        /// Counts the failure, records what was unexpected and makes the Mismatch permanent, since
        /// Resolve returns cached states at once.
        /// </summary>
        private ModelState Invalid(string what)
        {
            diag.InvalidStructures++;
            diag.Structure["modelState"] = "unexpected " + what;
            return _state = ModelState.Mismatch;
        }

        private static MemoryDialogue Hidden() => new() { Visible = false };

        /// <summary>
        /// Null means the read failed or found a broken structure; Hidden means nothing is being
        /// said right now. Pending is reported as Hidden, so a caller keeps polling while the game
        /// loads.
        /// </summary>
        public MemoryDialogue? Read()
        {
            diag.Reads++;
            switch (Resolve())
            {
                case ModelState.Pending:
                    return Hidden();
                case ModelState.Mismatch:
                    return null;
            }

            if (!rt.TryReadStaticPointer(_kickStarter, _dialogStatic, out var dialog)) { diag.FailedReads++; return null; }
            if (dialog == 0) return Hidden();
            // Example with the default 8000 ms: a foreign reference first seen at tick 1000 is
            // counted as torn until tick 9000 and then reported through Bad. Any later proper
            // dialog resets the clock.
            if (!rt.IsInstanceOf(dialog, _dialogClass))
            {
                // A reference of another type is tolerated for StaleDialogMs before it counts as invalid.
                var tick = Environment.TickCount64;
                if (_staleSince == 0) _staleSince = tick;
                if (tick - _staleSince < StaleDialogMs) { diag.TornReads++; return Hidden(); }
                return Bad($"KickStarter.{_dialogStatic.Name}", dialog);
            }
            _staleSince = 0;

            if (!rt.TryReadPointer(dialog + _speechList.Offset, out var list)) { diag.FailedReads++; return null; }
            if (list == 0) return Hidden();
            // The list must be an instance of List`1; its _items/_size offsets come from the cache
            // or are looked up once.
            if (ListLayout(list) is not { } layout) return Bad("Dialog.speechList", list);
            if (!rt.TryReadPointer(list + layout.ItemsOff, out var items) || !rt.TryReadInt32(list + layout.SizeOff, out var size)) { diag.FailedReads++; return null; }
            // A size outside 0–64 is taken as garbage rather than walked.
            if (size < 0 || size > MaxLines) return Bad($"Dialog.speechList size {size}", 0);

            (nint Address, bool Background)? best = null;
            // Walks from the end of the list toward the start; the first live line that is not
            // background speech wins at once.
            for (var i = size - 1; i >= 0; i--)
            {
                if (!rt.TryReadArrayElement(items, i, out var e)) { diag.FailedReads++; return null; }
                if (e == 0) { diag.TornReads++; continue; }  // a slot being rebuilt
                if (!rt.IsInstanceOf(e, _speechClass)) return Bad("speechList item", e);
                if (!rt.TryReadBool(e + _isAlive.Offset, out var alive) || !alive) continue;
                // When the background field is unknown or unreadable, every live line counts as
                // foreground. A background line found first is only kept as a fallback.
                if (_background is not { } bg || !rt.TryReadBool(e + bg.Offset, out var background) || !background) { best = (e, false); break; }
                best ??= (e, true);   // background speech only when no other line is alive
            }

            return best is { } choice ? ReadSpeech(choice.Address) : Hidden();
        }

        /// <summary>
        /// Reads fullText, the optional speaker and line ID from the log struct, and displayText
        /// from the AC.Speech object itself.
        /// </summary>
        private MemoryDialogue? ReadSpeech(nint sp)
        {
            var log = sp + _log.Offset;
            // log is a value type; its field offsets may or may not count the object header, so both are tried once.
            if (_structDelta is null)
            {
                // The -16 shift is tried before 0. The first shift for which fullText points at a
                // readable non-null string, and the speaker name is readable when that field
                // exists, is cached for all later reads. If neither fits, the line is hidden and
                // the probe repeats on the next read.
                foreach (var delta in new[] { -16, 0 })
                    if ((_speakerName is not { } sn || rt.TryReadPointer(log + sn.Offset + delta, out var np) && rt.TryReadString(np, MaxChars, out _)) &&
                        rt.TryReadPointer(log + _fullText.Offset + delta, out var fp) && fp != 0 && rt.TryReadString(fp, MaxChars, out _))
                    {
                        _structDelta = delta;
                        diag.Structure["structFieldDelta"] = delta.ToString();
                        break;
                    }

                if (_structDelta is null) return Hidden();
            }
            nint at = _structDelta.Value;
            var fullText = ReadStringField(log + _fullText.Offset + at);
            var displayText = _displayText is { } d ? ReadStringField(sp + d.Offset) : null;   // AC.Speech, not inside the log struct
            // A speech object with neither text field readable counts as a broken structure.
            if (fullText is null && displayText is null) return Bad("Speech text fields (fullText/displayText)", sp);
            var speaker = _speakerName is { } sn2 ? ReadStringField(log + sn2.Offset + at) : null;

            // While the game is still typing, displayText is a prefix of fullText: the prefix is shown and the line reported as incomplete.
            var id = _lineId is { } li && rt.TryReadInt32(log + li.Offset + at, out var n) ? n : -1;
            var fresh = Clean(fullText ?? displayText!);
            var complete = displayText is null ? fresh : Clean(displayText);
            // Example: fullText "Hello there" with displayText "Hel" gives typing true, Text
            // "Hel", FullText "Hello there", Complete false. An empty displayText under a
            // non-empty fullText also counts as typing, so the line is reported visible with empty
            // Text.
            var typing = complete.Length < fresh.Length && fresh.StartsWith(complete, StringComparison.Ordinal);
            var show = typing ? complete : (complete.Length > 0 ? complete : fresh);
            var line = typing ? fresh : show;
            if (show.Length == 0 && !typing) return Hidden();

            // Lets live reads pick up character names even when ReadScript has not loaded them;
            // LoadNames throttles itself.
            if (_names == null || _playerName == null) LoadNames(Inspector, ScriptLanguage!);

            // LineKey combines the speech object's address, the line ID and the full text, so a
            // new line in a reused speech object still gets a new key.
            return new MemoryDialogue
            {
                Visible = true,
                Text = show, FullText = line, Speaker = SpeakerName(speaker == null ? null : Clean(speaker)), Complete = !typing,
                LineKey = HashCode.Combine((long)sp, id, line),
            };
        }

        /// <summary>
        /// Always returns null after counting the structure as invalid. For a non-null object, the
        /// detail names its full type when metadata is at hand, else its type index, else any class
        /// name the runtime reports.
        /// </summary>
        private MemoryDialogue? Bad(string what, nint obj)
        {
            diag.InvalidStructures++;
            var detail = "";
            if (obj != 0)
            {
                var index = rt.TypeIndexOfObject(obj, out _);
                detail = index < 0 || md == null ? (index < 0 ? $" has an unknown class{(rt.ClassNameOfObject(obj) is { } name ? $" named '{name}'" : "")}" : $" is type #{index}") : $" is {md.FullName(index)}";
            }
            diag.Structure["lastInvalid"] = what + detail;
            return null;
        }

        /// <summary>
        /// Null when either the pointer or the string behind it cannot be read.
        /// </summary>
        private string? ReadStringField(nint at)
            => rt.TryReadPointer(at, out var p) && rt.TryReadString(p, MaxChars, out var s) ? s : null;

        /// <summary><c>_items</c>/<c>_size</c> offsets of a C# <c>List&lt;T&gt;</c>, cached per runtime class of the list.</summary>
        private (int ItemsOff, int SizeOff)? ListLayout(nint list)
        {
            // The class pointer returned through cls is the cache key. The lookup and the store
            // are each locked, but the field lookup between them is not, so two threads may both
            // compute the same layout.
            if (rt.TypeIndexOfObject(list, out var cls) != model.List) return null;
            lock (_listLayouts!)
                if (_listLayouts.TryGetValue(cls, out var cached)) return cached;

            // _items must be an instance field and _size an instance Int32; otherwise the list is
            // treated as not a list.
            if (rt.Field(cls, "_items") is not { IsStatic: false } items || rt.Field(cls, "_size") is not { IsStatic: false, TypeEnum: Il2CppField.TypeI4 } size)
                return null;
            lock (_listLayouts) _listLayouts[cls] = (items.Offset, size.Offset);
            return (items.Offset, size.Offset);
        }

        /// <summary>
        /// Reader's name for the shared CleanText, used for all text and names it reports.
        /// </summary>
        private static string Clean(string s) => CleanText(s);

        /// <summary>
        /// Dispose releases nothing; the reader holds no handles of its own.
        /// </summary>
        public void Dispose() { }
    }

    // The <c>&lt;br&gt;</c>/newline tokens are visual line breaks; every remaining thing that looks like markup is presentational
    internal static string CleanText(string s) => Spaces.Replace(Markup.Replace(LineBreaks.Replace(s, " "), ""), " ").Trim();

    // A speaker without a localized name: character code prefix dropped, underscores and camel humps turned into spaces.
    internal static string TidyName(string raw)
    {
        // Example: "C014_old_fisherMan" loses "C014_", becomes "old fisherMan" and then "old
        // fisher Man". A name that ends up empty, such as "C014_", falls back to the trimmed raw
        // code.
        var s = CharacterCode.Replace(raw.Trim(), "");
        s = CamelHump.Replace(s.Replace('_', ' '), " ");
        s = Spaces.Replace(s, " ").Trim();
        return s.Length > 0 ? s : raw.Trim();
    }
}
