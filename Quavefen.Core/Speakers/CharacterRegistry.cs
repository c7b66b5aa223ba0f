using Quavefen.Core.Dialogue;
using Quavefen.Core.Text;

namespace Quavefen.Core.Speakers;

/// <summary>
/// All read and mutate paths over <see cref="CharacterRegistryState"/>. Every public method locks a single
/// monitor and reads from / writes to <see cref="_state"/>; <see cref="State"/> hands out the live instance so
/// the persistence layer can serialise it. Events fire <i>after</i> the lock is released — a consumer that
/// re-enters the registry must not deadlock the producer. <see cref="Snapshot"/> returns a defensive copy
/// taken under the lock; every other read happens under the lock.
/// </summary>
public sealed class CharacterRegistry
{
    /// <summary>
    /// Name given to the fallback character that GetDefault creates; only that character carries
    /// it, so Rename never files it as an alias.
    /// </summary>
    public const string DefaultName = "Unbekannter Sprecher";
    private readonly object _gate = new();
    private readonly CharacterRegistryState _state;

    public event Action<Character>? CharacterAdded;
    public event Action<Character>? CharacterChanged;
    public event Action<string>? CharacterRemoved;
    public event Action<Character, VoiceSettings>? VoiceChanged;

    public CharacterRegistry(CharacterRegistryState? state = null)
    {
        _state = state ?? new CharacterRegistryState();
    }

    /// <summary>The live registry state; treat as read-only and use the locked accessors below.</summary>
    public CharacterRegistryState State { get { lock (_gate) return _state; } }

    /// <summary>
    /// Read-only copy of the roster taken under the lock. Consumers that iterate the live list directly
    /// race with the analysis thread's adds/merges — prefer this snapshot for any background use (export,
    /// counting, dashboards).
    /// </summary>
    public IReadOnlyList<Character> Snapshot()
    { lock (_gate) return _state.Characters.ToList(); }

    public Character? Get(string id)
    {
        // Returns null for an unknown id; the caller must handle a missing character.
        lock (_gate) return _state.Characters.FirstOrDefault(c => c.Id == id);
    }

    /// <summary>
    /// Display names compare case-insensitively with all whitespace removed: people type the same name with
    /// stray spaces, and a space is never meaningful inside a character name.
    /// </summary>
    public static string NameKey(string name) => TextNorm.Key(name);

    /// <summary>
    /// Exact match first (on <see cref="NameKey"/>, against name or alias), then, when <paramref name="tolerant"/>
    /// is set, a fuzzy match for a near-identical name. The fuzzy tier skips the default character, requires
    /// the same digits (a differing number means a different character) and ignores keys shorter than five
    /// characters.
    /// </summary>
    public Character? FindByName(string name, bool tolerant = true)
    {
        var key = NameKey(name);
        // A name that is empty or only whitespace has an empty key and never matches, not even the
        // default character.
        if (key.Length == 0) return null;
        lock (_gate)
        {
            var exact = _state.Characters.FirstOrDefault(c =>
                NameKey(c.Name) == key || c.Aliases.Any(a => NameKey(a) == key));
            // A non-null exact hit always wins over the fuzzy tier, even when tolerant is set.
            if (exact != null || !tolerant) return exact;
            // A key this short carries too little to match fuzzily.
            if (key.Length < 5) return null;

            // Names that differ by any digit are different characters ("Player 1" vs "Player 2").
            var digits = Digits(key);
            bool TolerantMatch(string other)
            {
                var o = NameKey(other);
                // Both the digit sequences and the 0.84 line similarity must agree; "Wache 1"
                // never fuzzily matches "Wache 12".
                return Digits(o) == digits && Quavefen.Core.Text.TextNorm.SameLine(o, key, 0.84);
            }
            // The first character in roster order wins, so with several near matches the earliest
            // added one is returned.
            return _state.Characters.FirstOrDefault(c =>
                !c.IsDefault && (TolerantMatch(c.Name) || c.Aliases.Any(TolerantMatch)));
        }
    }

    // ASCII digits only.
    private static string Digits(string key) => new(key.Where(char.IsAsciiDigit).ToArray());

    public Character GetDefault()
    {
        Character? d;
        lock (_gate)
        {
            d = _state.Characters.FirstOrDefault(c => c.Origin == CharacterOrigin.Default);
            if (d != null) return d;
            // Created lazily on first request, so the roster holds at most one default character
            // as long as only this method creates one.
            d = new Character { Name = DefaultName, Origin = CharacterOrigin.Default, Role = CharacterRole.Narrator, Presentation = Presentation.Unknown };
            _state.Characters.Add(d);
        }
        // Fires after the lock is released, like the other mutators.
        CharacterAdded?.Invoke(d);
        return d;
    }

    public Character Add(Character c)
    {
        // The add itself is locked but the event fires outside the lock. No duplicate check is
        // made, so adding an existing instance lists it twice.
        lock (_gate) _state.Characters.Add(c);
        CharacterAdded?.Invoke(c);
        return c;
    }

    /// <summary>Voice/role/presentation/name/alias changes are made on the object; this re-emits so the UI refreshes.</summary>
    public void NotifyChanged(Character c) => CharacterChanged?.Invoke(c);

    public void SetVoice(string id, VoiceSettings settings)
    {
        Character? c; VoiceSettings prev;
        lock (_gate)
        {
            c = _state.Characters.FirstOrDefault(x => x.Id == id);
            if (c == null) return;
            prev = c.Voice;
            c.Voice = settings;
        }
        // VoiceChanged carries the previous settings and fires only on a real change;
        // CharacterChanged always fires, even when the same settings are set again.
        if (prev != settings) VoiceChanged?.Invoke(c, prev);
        CharacterChanged?.Invoke(c);
    }

    public void Rename(string id, string newName)
    {
        Character? c;
        lock (_gate)
        {
            c = _state.Characters.FirstOrDefault(x => x.Id == id);
            // An unknown id or a blank name leaves the character untouched and fires no event.
            if (c == null || string.IsNullOrWhiteSpace(newName)) return;
            // The old name becomes an alias so FindByName still resolves the earlier spelling. The
            // default character keeps no alias, so its fixed name never lingers. The comparison is
            // case-sensitive, so a change of case alone also adds an alias.
            if (!string.Equals(c.Name, newName, StringComparison.Ordinal) && c.Origin != CharacterOrigin.Default)
                c.Aliases.Add(c.Name);
            c.Name = newName.Trim();
            c.UserEdited = true;
            // A rename by the user turns a detected or near-match character into a manual one;
            // Default and Color origins keep their origin.
            if (c.Origin is CharacterOrigin.Detected or CharacterOrigin.Near) c.Origin = CharacterOrigin.Manual;
        }
        CharacterChanged?.Invoke(c);
    }

    /// <summary>Merge <paramref name="sourceId"/> into <paramref name="targetId"/>: aliases, colors, counts, colour-usage links.</summary>
    public Character? Merge(string sourceId, string targetId)
    {
        Character? dst;
        lock (_gate)
        {
            var src = _state.Characters.FirstOrDefault(x => x.Id == sourceId);
            dst = _state.Characters.FirstOrDefault(x => x.Id == targetId);
            // Merging a character into itself, or an unknown id, returns null and fires nothing.
            if (src == null || dst == null || ReferenceEquals(src, dst)) return null;

            // The default character's name is never copied as an alias, so the generic name cannot
            // later resolve to the target.
            if (!src.IsDefault)
            {
                dst.Aliases.Add(src.Name);
                dst.Aliases.AddRange(src.Aliases);
                // Removes case-insensitive duplicates and the target's own name. The comparison
                // with dst.Name is ordinal, so an alias that differs from the name only by case
                // stays.
                dst.Aliases = dst.Aliases.Distinct(StringComparer.OrdinalIgnoreCase).Where(a => a != dst.Name).ToList();
            }
            foreach (var col in src.Colors)
                if (dst.Colors.FirstOrDefault(c => c.Center.FadeDeltaE(col.Center) < 14) == null && dst.Colors.Count < 4)
                    dst.Colors.Add(col);
            dst.LineCount += src.LineCount;
            if (src.FirstSeen < dst.FirstSeen) dst.FirstSeen = src.FirstSeen;

            // Links pointing at the source are moved to the target so the name proposer keeps the
            // speaker's colour evidence. The HashSet-style Add keeps a target that was already
            // linked from being counted twice.
            foreach (var usage in _state.ColorUsage)
                if (usage.NamedCharacters.Remove(src.Id)) usage.NamedCharacters.Add(dst.Id);
            _state.Characters.Remove(src);
            dst.UserEdited = true;
        }
        // Removed fires before Changed, so a listener can drop the source before it redraws the
        // target.
        CharacterRemoved?.Invoke(sourceId);
        CharacterChanged?.Invoke(dst);
        return dst;
    }

    /// <summary>
    /// Drop everything learned about the character's voice — clusters, detected y, and the saved voice — so
    /// analysis gives it a new one. Name and list membership are kept: only the audio identity is reset.
    /// </summary>
    public void Reset(string id)
    {
        Character? c; VoiceSettings prev;
        lock (_gate)
        {
            c = _state.Characters.FirstOrDefault(x => x.Id == id);
            if (c == null) return;
            prev = c.Voice;
            c.Colors.Clear();
            c.MeanY = null;
            c.Voice = new VoiceSettings();
            c.UserEdited = false;
            // Colour links are removed as well; otherwise RecordColor's history would go on
            // linking the old voice identity to this character.
            foreach (var usage in _state.ColorUsage) usage.NamedCharacters.Remove(c.Id);
        }
        // Fires even when the previous voice was already a default one, unlike SetVoice.
        VoiceChanged?.Invoke(c, prev);
        CharacterChanged?.Invoke(c);
    }

    public bool Remove(string id)
    {
        lock (_gate)
        {
            var c = _state.Characters.FirstOrDefault(x => x.Id == id);
            if (c == null) return false;
            _state.Characters.Remove(c);
            // Dangling colour-usage links are removed together with the character.
            foreach (var u in _state.ColorUsage) u.NamedCharacters.Remove(id);
        }
        CharacterRemoved?.Invoke(id);
        return true;
    }

    // --- color usage (feeds the name proposer) -------------------------------------------------

    /// <summary>Record one line's colour against the clusters; if <paramref name="named"/> says who spoke there, link them.</summary>
    public ColorUsage RecordColor(TextColor color, Character? named)
    {
        var lab = Lab.FromColor(color);
        lock (_gate)
        {
            // The nearest cluster by fade-adjusted distance. A colour more than 12 away from every
            // cluster opens a new one, so the same colour at a different fade joins an existing
            // cluster.
            var best = _state.ColorUsage.OrderBy(x => x.Cluster.Center.FadeDeltaE(lab)).FirstOrDefault();
            if (best == null || best.Cluster.Center.FadeDeltaE(lab) > 12)
            {
                best = new ColorUsage { Cluster = ColorCluster.From(lab) };
                _state.ColorUsage.Add(best);
            }
            else
            {
                // Shifts the cluster centre, so later assignments can drift; see ColorCluster.Add.
                best.Cluster.Add(lab);
            }
            best.Lines++;
            // Lines spoken by the default character never link their colour to it.
            if (named != null && !named.IsDefault) best.NamedCharacters.Add(named.Id);
            return best;
        }
    }

    public ColorUsage? ColorUsageFor(TextColor color)
    {
        var lab = Lab.FromColor(color);
        lock (_gate)
            return _state.ColorUsage.Where(x => x.Cluster.Center.FadeDeltaE(lab) <= 12).OrderBy(x => x.Cluster.Center.FadeDeltaE(lab)).FirstOrDefault();
    }

    /// <summary>
    /// Merge colour-clustered characters that are the same colour at different fade levels. A line fades as
    /// its timestamp approaches, so one speaker can collect clusters at several brightness levels;
    /// <see cref="Lab.FadeDeltaE"/> divides brightness out before comparing.
    /// <para>
    /// Only characters of origin <see cref="CharacterOrigin.Color"/> that have colours, are not
    /// <c>UserEdited</c> and have no <c>Voice.UserChosen</c> take part. The one with more lines absorbs the
    /// other: its line count, first-seen time and colour-usage links. Returns the number of characters removed.
    /// </para>
    /// </summary>
    /// <param name="maxDeltaE">
    /// Largest fade-adjusted distance between any colour of the absorbed character and any colour of the kept one.</param>
    public int MergeFadedColorDuplicates(double maxDeltaE = 14)
    {
        var removedIds = new List<string>();
        var changed = new HashSet<Character>();
        lock (_gate)
        {
            // Sorted by line count, largest first, so the better-attested character always
            // survives. For equal counts the roster order decides.
            var candidates = _state.Characters
                .Where(c => c.Origin == CharacterOrigin.Color
                    && !c.UserEdited && !c.Voice.UserChosen && c.Colors.Count > 0)
                .OrderByDescending(c => c.LineCount).ToList();
            for (var i = 0; i < candidates.Count; i++)
            {
                var dst = candidates[i];
                // A character already absorbed this round is skipped as a keeper.
                if (!_state.Characters.Contains(dst)) continue;   // already absorbed into an earlier one
                // The ToList copy lets _state.Characters be changed while this loop runs.
                foreach (var src in candidates.Skip(i + 1).Where(_state.Characters.Contains).ToList())
                {
                    // One pair of colours within maxDeltaE is enough. The kept character's colours
                    // are not extended, so the absorbed one's colours do not widen later matches.
                    if (!src.Colors.Any(a => dst.Colors.Any(b => a.Center.FadeDeltaE(b.Center) <= maxDeltaE))) continue;

                    dst.LineCount += src.LineCount;
                    if (src.FirstSeen < dst.FirstSeen) dst.FirstSeen = src.FirstSeen;
                    foreach (var usage in _state.ColorUsage)
                        if (usage.NamedCharacters.Remove(src.Id)) usage.NamedCharacters.Add(dst.Id);
                    _state.Characters.Remove(src);
                    removedIds.Add(src.Id);
                    changed.Add(dst);
                }
            }
        }
        // Events fire only after the lock is released, removals first; each changed keeper is
        // reported once.
        foreach (var id in removedIds) CharacterRemoved?.Invoke(id);
        foreach (var c in changed) CharacterChanged?.Invoke(c);
        return removedIds.Count;
    }
}
