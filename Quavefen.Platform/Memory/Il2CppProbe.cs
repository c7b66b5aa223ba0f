/*
 * Attaches to a running 64-bit process that has GameAssembly.dll loaded, locates the IL2CPP
 * runtime using the game's metadata file, and turns what it finds into dictionaries ready for
 * serialization. Open performs the process and module checks and then hands off to Create, which
 * times the runtime search. The constructor resolves the AC.KickStarter type index once, and every
 * live report depends on that index. Runtime and Types read only metadata. Snapshot and Sample
 * read live objects reached from KickStarter's statics through one shared inspector. Sample also
 * builds a canonical signature text so that successive states can be compared as strings.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Quavefen.Platform.Memory;

/// <summary>
/// The read-only IL2CPP inspector (RESEARCH-1). Its outputs are the runtime layout report, the type
/// layouts of Adventure Creator and dialogue-related types, and DTO-shaped snapshots of the Unity
/// Adventure Creator structures mined from inside the running process: KickStarter statics,
/// SpeechManager's loaded lines, the ActionListManager's live action lists and the actions they run.
/// A title without Adventure Creator only yields the layout and type reports.
/// </summary>
public sealed class Il2CppProbe : IDisposable
{
    /// <summary>
    /// Caps on how much is read: at most 8 active lists, 400 actions per list (also reused for
    /// other list caps), 6 actions shown after each running one, and 16 speeches.
    /// </summary>
    private const int MaxActiveLists = 8, MaxActions = 400, ActionsAhead = 6, MaxSpeeches = 16;

    /// <summary>
    /// Anchored, so the whole type name must match one alternative; Types applies it only to types
    /// in the AC namespace.
    /// </summary>
    private static readonly Regex AcTypes = new(@"^(KickStarter|Dialog|Speech|SpeechLog|SpeechLine|SpeechManager|SpeechTag|Subtitles?.*|.*Subtitle.*|ActionList|ActionListAsset|ActionListManager|ActiveList|Action|ActionSpeech|ActionConversation|ActionEnd|Conversation|ButtonDialog|Options|OptionsData|RuntimeLanguages|Language|References|Char|NPC|Player|PlayerMenus|MenuManager|Menu|MenuDialogList|MenuLabel|StateHandler|SceneSettings|.*Translat.*)$"
        , RegexOptions.CultureInvariant);
    /// <summary>
    /// Unanchored and case-insensitive, so any name containing one of these fragments matches, such
    /// as a name containing "line".
    /// </summary>
    private static readonly Regex Dialogueish = new("subtitle|speech|dialog|caption|conversation|voiceline|textline|line|talk|bark|localiz|translat"
        , RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private readonly ProcessMemory _process;
    private readonly Il2CppRuntime _rt;
    private readonly Il2CppInspector _ins;
    private readonly AdapterDiagnostics _diag;
    /// <summary>
    /// Metadata type index of AC.KickStarter, negative when the title has no such type; it gates
    /// every live report.
    /// </summary>
    private readonly int _kickStarter;

    public Il2CppMetadata Metadata => _rt.Metadata;
    internal Il2CppRuntime Il2CppRuntime => _rt;
    internal Il2CppInspector Inspector => _ins;
    public bool HasAdventureCreator => _kickStarter >= 0;

    private Il2CppProbe(ProcessMemory process, Il2CppRuntime rt, AdapterDiagnostics diag, bool includeStrings)
    {
        _process = process; _rt = rt; _diag = diag;
        _ins = new Il2CppInspector(rt) { IncludeStrings = includeStrings };
        _kickStarter = rt.Metadata.FindType("AC", "KickStarter");
    }

    /// <summary>
    /// The process handle is opened before any check, so the try block below disposes it whenever a
    /// later step throws.
    /// </summary>
    public static Il2CppProbe Open(int pid, string? exePath, bool includeStrings, CancellationToken ct)
    {
        var diag = new AdapterDiagnostics { AdapterId = "probe:il2cpp", Status = "opening" };
        var process = ProcessMemory.Open(pid);
        try
        {
            // Only 64-bit targets get past this point.
            if (!process.Is64Bit)
                throw new InvalidOperationException("32-bit process not supported");
            var ga = process.Modules().FirstOrDefault(m => m.Name.Equals("GameAssembly.dll", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("GameAssembly.dll is not loaded");
            var pe = PeImage.FromMemory(process, ga.Base)
                ?? throw new InvalidOperationException("GameAssembly.dll headers unreadable");
            // The metadata file location is derived from the executable path, and all readable
            // memory regions are collected for the runtime search.
            var metadata = Il2CppMetadata.Load(Il2CppMetadata.PathFor(exePath));
            var regions = process.Regions(r => r.IsReadable).ToList();
            return Create(process, regions, ga.Base, pe.Sections, metadata, includeStrings, ct, process, diag);
        }
        catch { process.Dispose(); throw; }
    }

    /// <summary>
    /// Takes any IMemoryReader, so a probe can be built without a live process; when no owner is
    /// passed, _process stays null, which Dispose tolerates.
    /// </summary>
    internal static Il2CppProbe Create(IMemoryReader mem, IReadOnlyList<MemoryRegion> regions, nint moduleBase,
        IReadOnlyList<PeSection> sections, Il2CppMetadata md, bool includeStrings, CancellationToken ct,
        ProcessMemory? owner = null, AdapterDiagnostics? diag = null)
    {
        diag ??= new AdapterDiagnostics { AdapterId = "probe:il2cpp" };
        // The elapsed time of Locate is stored as AttachMs and later reported by Runtime as
        // locateMs, rounded to one decimal place.
        var sw = Stopwatch.StartNew();
        var rt = Il2CppRuntime.Locate(mem, regions, moduleBase, sections, md, diag, ct);
        diag.Status = "located";
        diag.AttachMs = sw.Elapsed.TotalMilliseconds;
        return new Il2CppProbe(owner!, rt, diag, includeStrings);
    }

    // ===== report surface =====

    public Dictionary<string, object?> Runtime() => new()
    {
        ["status"] = _diag.Status,
        ["locateMs"] = Math.Round(_diag.AttachMs, 1),
        ["structure"] = new Dictionary<string, string>(_diag.Structure),
        ["metadataVersion"] = Metadata.Version,
        ["typeDefinitions"] = Metadata.TypeDefinitionCount,
        ["images"] = Enumerable.Range(0, Metadata.ImageCount).Select(Metadata.ImageName).Where(n => !Il2CppMetadata.IsFrameworkImage(n)).ToList(),
        ["adventureCreator"] = HasAdventureCreator,
    };

    /// <summary>Every metadata-known type that plausibly touches dialogue or text: candidates for field
    /// mapping against a title.</summary>
    public Dictionary<string, object?> Types()
    {
        var ac = new List<object?>();
        // Stops after 160 layouts, even if more AC types match.
        for (int t = 0; t < Metadata.TypeDefinitionCount && ac.Count < 160; t++)
            if (Metadata.TypeNamespace(t) == "AC" && AcTypes.IsMatch(Metadata.TypeName(t)))
                ac.Add(_ins.Layout(t));
        // Duplicate names are removed before the cap of 400 is applied.
        var related = Metadata.GameTypesMatching(n => Dialogueish.IsMatch(n)).Distinct().Take(MaxActions).ToList();
        return new() { ["adventureCreator"] = ac, ["dialogueRelatedTypes"] = related };
    }

    /// <summary>One DTO-shaped snapshot of the live process.</summary>
    public Dictionary<string, object?> Snapshot()
    {
        var root = new Dictionary<string, object?>
        {
            ["atUtc"] = DateTime.UtcNow.ToString("O"),
        };
        // Both early returns still carry the timestamp, plus a note explaining why no state was
        // read.
        if (!HasAdventureCreator) { root["note"] = "no AC.KickStarter in this game: see types.json for its dialogue-related types"; return root; }
        if (_rt.GetClass(_kickStarter, out var ks) != Il2CppClassState.Loaded) { root["note"] = "AC.KickStarter not loaded yet (title screen?)"; return root; }

        root["kickStarterStatics"] = _ins.Statics(ks, 0, new Il2CppInspector.Budget(800));
        var refs = _ins.StaticReferences(ks);
        // Follows references two levels out from KickStarter's static reference fields, collecting
        // at most 400 objects, with each path prefixed by "KickStarter.".
        var reachable = _ins.Reachable(refs.Select(h => ("KickStarter." + h.Name, h.Object)), 2, MaxActions);
        root["reachableObjects"] = reachable.Select(r => new { r.Path, r.Class }).ToList();

        var managers = new Dictionary<string, object?>();
        foreach (var (obj, cls, path) in reachable)
        {
            // Stops once 16 manager entries exist.
            if (managers.Count >= MaxSpeeches) break;
            var name = cls.StartsWith("AC.", StringComparison.Ordinal) ? cls[3..] : cls;
            // The "AC." prefix is removed only for matching; entries stay keyed by the full class
            // name, and the first reachable instance of each class wins.
            if (name is "Dialog" or "ActionListManager" or "SpeechManager" or "RuntimeLanguages"
                or "Options" or "OptionsData" or "PlayerMenus" or "MenuManager" or "References" or "StateHandler"
                && !managers.ContainsKey(cls))
                managers[cls] = new { Path = path, Fields = _ins.Object(obj, name is "Dialog" or "ActionListManager" ? 3 : 1, new Il2CppInspector.Budget(2500)) };
        }
        root["managers"] = managers;

        // When no AC.SpeechManager is reachable, the default element has address zero, so this
        // section is skipped.
        if (reachable.FirstOrDefault(r => r.Class == "AC.SpeechManager").Address is { } sm && sm != 0)
            root["speechManager"] = SpeechManager(sm);

        // Options statics, when the class is loaded.
        var optionsClass = Metadata.FindType("AC", "Options");
        if (optionsClass >= 0 && _rt.GetClass(optionsClass, out var optionsKlass) == Il2CppClassState.Loaded)
            root["optionsStatics"] = _ins.Statics(optionsKlass, 1, new Il2CppInspector.Budget(MaxActions));

        // Only the export part of Sample is embedded; its signature is dropped.
        root["sample"] = Sample()?.Export;
        return root;
    }

    /// <summary>AC.SpeechManager: its loaded lines list, the first few lines and any language lists.</summary>
    private Dictionary<string, object?> SpeechManager(nint sm)
    {
        var report = new Dictionary<string, object?>
        {
            ["$class"] = _ins.ClassOf(sm),
        };
        // When the lines field is zero, the report stores null for it, while firstLines holds
        // whatever the first six list items yield.
        var lines = _ins.RefField(sm, "lines");
        var items = _ins.ListItems(lines, 6);
        report["lines"] = lines == 0 ? null : _ins.Object(lines, 0, new Il2CppInspector.Budget(50));
        report["firstLines"] = items.Select(l => _ins.Object(l, 1, new Il2CppInspector.Budget(300))).ToList();
        // Language names list and the languages-by-number list, when present.
        foreach (var name in new[] { "languages", "Languages", "languageNames" })
        {
            var obj = _ins.RefField(sm, name);
            if (obj != 0) report[name] = _ins.Object(obj, 1, new Il2CppInspector.Budget(200));
        }
        return report;
    }

    /// <summary>The comparable Adventure Creator state at this instant, or null when the game has no
    /// KickStarter or it is not loaded. The signature skips addresses, pointer strings and
    /// floating-point values.</summary>
    public (string Signature, Dictionary<string, object?> Export)? Sample()
    {
        // Re-checks the same preconditions as Snapshot and returns null instead of a note.
        if (!HasAdventureCreator || _rt.GetClass(_kickStarter, out var ks) != Il2CppClassState.Loaded) return null;
        var refs = _ins.StaticReferences(ks);
        var export = new Dictionary<string, object?>();
        // This single budget instance is passed to every Object call below, whereas Snapshot
        // creates a fresh budget for each call.
        var budget = new Il2CppInspector.Budget(4000);

        // Dialog.speechList: the speeches the Dialog holds, with their speakers.
        var dialog = refs.FirstOrDefault(h => h.Class == "AC.Dialog");
        if (dialog.Object != 0)
        {
            var speeches = new List<object?>();
            foreach (var sp in _ins.ListItems(_ins.RefField(dialog.Object, "speechList"), MaxSpeeches))
            {
                var report = _ins.Object(sp, 0, budget);
                if (report is not null)
                {
                    var speaker = _ins.RefField(sp, "speaker");
                    if (speaker != 0) report["$speaker"] = _ins.Strings(speaker);
                }
                speeches.Add(report);
            }
            export["speechList"] = speeches;
        }

        // ActionListManager.activeLists: the lists running in this scene, with bounded action windows.
        var alm = refs.FirstOrDefault(h => h.Class == "AC.ActionListManager");
        if (alm.Object != 0)
        {
            var lists = new List<object?>();
            foreach (var al in _ins.ListItems(_ins.RefField(alm.Object, "activeLists"), MaxActiveLists))
            {
                var report = new Dictionary<string, object?> { ["activeList"] = _ins.Object(al, 0, budget) };
                // Read whichever of actionList / actionListAsset is set.
                var run = _ins.RefField(al, "actionList");
                var asset = _ins.RefField(al, "actionListAsset");
                // The live actionList is preferred, and actionListAsset is used only when it is
                // zero.
                var source = run != 0 ? run : asset;
                report["source"] = source == 0 ? null : _ins.ClassOf(source);
                var actions = _ins.ListItems(_ins.RefField(source, "actions"), MaxActions);
                report["actionCount"] = actions.Count;
                var running = new List<int>();
                for (int i = 0; i < actions.Count; i++)
                    if (_ins.BoolField(actions[i], "isRunning") == true) running.Add(i);
                report["running"] = running;
                // Example with 20 actions and running actions 3 and 5: the windows 3..9 and 5..11
                // merge in the sorted set into 3..11, with no duplicates. When nothing is running,
                // actions 0..5 are shown instead.
                var window = new SortedSet<int>();
                foreach (var r in running)
                    for (int i = r; i < Math.Min(actions.Count, r + ActionsAhead + 1); i++) window.Add(i);
                if (running.Count == 0)
                    for (int i = 0; i < Math.Min(actions.Count, ActionsAhead); i++) window.Add(i);
                report["actions"] = window.Select(i => new Dictionary<string, object?>
                {
                    ["index"] = i,
                    ["action"] = _ins.Object(actions[i], 0, budget),
                }).ToList();
                lists.Add(report);
            }
            export["activeLists"] = lists;
        }

        return (Signature(export), export);
    }

    /// <summary>Canonical serialization: $addr keys, pointer-like "0x" strings and floating-point values
    /// are left out, so the text is stable across processes and runs.</summary>
    internal static string Signature(object? value)
    {
        var sb = new StringBuilder();
        AppendCanonical(value, sb);
        return sb.ToString();
    }

    /// <summary>
    /// Case order matters here. A string must be handled before IEnumerable, or it would be written
    /// out as a list of characters. A dictionary must also come before the general sequence case so
    /// that its keys are written. Example: a dictionary holding $addr "0x1f", name "Bob", x 1.5 and
    /// n null produces "name=Bob;x=;n=~;".
    /// </summary>
    private static void AppendCanonical(object? v, StringBuilder sb)
    {
        switch (v)
        {
            case null: sb.Append('~'); break;
            case double or float: break;
            case string s: if (!s.StartsWith("0x", StringComparison.Ordinal)) sb.Append(s); break;
            case Dictionary<string, object?> d:
                foreach (var (k, x) in d) { if (k == "$addr") continue; sb.Append(k).Append('='); AppendCanonical(x, sb); sb.Append(';'); }
                break;
            case System.Collections.IEnumerable seq:
                sb.Append('[');
                foreach (var x in seq) { AppendCanonical(x, sb); sb.Append(','); }
                sb.Append(']');
                break;
            default: sb.Append(v); break;
        }
    }

    /// <summary>
    /// The null check covers probes built by Create without an owning process.
    /// </summary>
    public void Dispose() => _process?.Dispose();
}
