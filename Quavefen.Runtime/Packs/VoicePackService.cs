using System.Text.Json;
using System.IO.Compression;
using Quavefen.Core.Packs;
using Quavefen.Core.Settings;
using Quavefen.Core.Profiles;
using Quavefen.Core.Speakers;
using Quavefen.Core.Diagnostics;
using Quavefen.Runtime.Diagnostics;

namespace Quavefen.Runtime.Packs;


/// <summary>Der Katalog der Cloud: Schema und alle angebotenen Pakete.</summary>
public sealed record VoicePackCatalog
{
    public string              Schema { get; init; } = "quavefen.packs/1";
    public List<VoicePackOffer> Packs  { get; init; } = new();
}

/// <summary>Fortschritt eines Paket-Downloads.</summary>
public sealed record VoicePackProgress(
    string Game, string PackId, VoicePackState State, double Fraction, string Text, string? Error = null);

/// <summary>
/// Die Stimmen zu einem Spiel kommen als Paket (ADR-0061). Dieser Dienst prüft, ob für das Spiel ein
/// besseres Paket vorliegt, prüft dessen Inhalt beim Entpacken und setzt die Besetzung ein.
/// </summary>
public sealed partial class VoicePackService : IDisposable
{
    readonly SettingsStore       _settings;
    readonly VoicePackLookup     _lookup;
    readonly GameProfileStore    _profiles;
    readonly Func<string, CharacterRegistry?> _liveRegistry;   // das Register der laufenden Engine, wenn das Spiel aktiv ist
    readonly PipelineTrace       _trace;
    readonly HttpClient          _http;
    readonly string              _downloads;

    (DateTime At, VoicePackCatalog Catalog, string Etag)? _catalog;
    /// <summary>
    /// Offers are keyed by game id and only touched under _gate.
    /// </summary>
    readonly Dictionary<string, VoicePackOffer> _offers = [];
    readonly object _gate = new();
    CancellationTokenSource? _install;

    /// <summary>Für ein Spiel liegt ein neues Angebot vor.</summary>
    public event Action<string, VoicePackOffer>?   OfferAvailable;
    /// <summary>Fortschritt beim Herunterladen und Installieren.</summary>
    public event Action<VoicePackProgress>?        Changed;
    /// <summary>Die installierten Pakete eines Spiels haben sich geändert.</summary>
    public event Action<string>?                   PacksChanged;

    public VoicePackProgress? Current           { get; private set; }

    public VoicePackService(VoicePackLookup lookup, SettingsStore settings, GameProfileStore profiles,
                            Func<string, CharacterRegistry?> liveRegistry, PipelineTrace trace, HttpClient? http = null)
    {
        _lookup       = lookup;
        _settings     = settings;
        _profiles     = profiles;
        _liveRegistry = liveRegistry;
        _trace        = trace;
        // A 30-minute timeout leaves room for large pack downloads.
        _http         = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        _downloads    = Path.Combine(lookup.Root, "_downloads");
    }
    public VoicePackLookup Lookup => _lookup;

    /// <summary>Das vorliegende Angebot zu einem Spiel.</summary>
    public VoicePackOffer? OfferFor(string gameId)
    {
        lock (_gate) return _offers.GetValueOrDefault(gameId);
    }
    public IReadOnlyList<VoicePackManifest> Installed(string gameId) => _lookup.Installed(gameId);

    /// <summary>
    /// Das beste Paket für ein Spiel: Sprache stimmt, App passt, besser als was hier liegt, nichts abgelehnt.
    /// Ohne Netz.
    /// </summary>
    public static VoicePackOffer? Choose(VoicePackCatalog catalog, string gameId, string language,
                                         IReadOnlyList<VoicePackManifest> installed, ICollection<string> declined, string appVersion)
    {
        var best = catalog.Packs
            .Where(p => p.Game == gameId && string.Equals(p.Language, language, StringComparison.OrdinalIgnoreCase))
            .Where(p => p.MinApp is null || AppVersion.Compare(appVersion, p.MinApp) >= 0)
            .Where(p => !installed.Any(i => i.Id == p.Id && i.Version >= p.Version))
            .Where(p => !declined.Contains($"{p.Id}@{p.Version}") && !declined.Contains($"{p.Id}@*"))
            .OrderByDescending(p => installed.Any(i => i.Id == p.Id))        // erst Revisionen einer installierten Besetzung
            .ThenByDescending(p => p.Coverage ?? 0)
            .ThenByDescending(p => p.Version)
            .FirstOrDefault();
        // InstalledVersion is the highest installed version of the same pack id. The cast to int?
        // makes Max return null instead of throwing when none of that id is installed.
        return best is null ? null : best with { InstalledVersion = installed.Where(i => i.Id == best.Id).Max(i => (int?)i.Version) };
    }

    /// <summary>Sprache des Spiels wie Quavefen sie kennt: des Profils, sonst der Einstellungen, sonst deutsch.</summary>
    public static string LanguageOf(GameProfile p, QuavefenSettings s)
        => p.Language is "de" or "en" ? p.Language : s.DefaultLanguage is "de" or "en" ? s.DefaultLanguage : "de";


    // ------------------------------------------------------------------ Angebot

    /// <summary>Nachschauen und ein Angebot aussprechen — der Leser im Spiel bekommt es später, der Banner sofort.</summary>
    public async Task<VoicePackOffer?> CheckAsync(GameProfile profile, CancellationToken ct = default, bool force = false)
    {
        var s = _settings.Current;
        // force bypasses the user's opt-out, for a manual check.
        if (!s.CheckVoicePacks && !force) return null;                                      // Opt-out (ADR-0061)
        var cat = await CatalogAsync(force, ct);
        if (cat is null) return null;
        var gameId = profile.Identity.GameId;
        var best   = Choose(cat, gameId, LanguageOf(profile, s), _lookup.Installed(gameId), s.DeclinedVoicePacks, Diagnostics.ReportWriter.AppVersion);
        // The offer map mirrors the latest check: an old offer is removed when nothing qualifies
        // any more.
        lock (_gate) { if (best is null) _offers.Remove(gameId); else _offers[gameId] = best; }
        if (best is not null)
        {
            _trace.Add(TraceStage.VoicePack, 0, "voicepacks", best.Lines,
                $"voice pack offered: {best.Id} v{best.Version}");
            OfferAvailable?.Invoke(gameId, best);
        }
        return best;
    }

    /// <summary>Ablehnen — für dieses Paket oder für immer (ADR-0061).</summary>
    public void Decline(VoicePackOffer offer, bool permanently)
    {
        // "id@*" declines every version of the pack; otherwise only this exact version is
        // declined.
        var entry = permanently ? offer.Id + "@*" : $"{offer.Id}@{offer.Version}";
        // The Contains check keeps repeated declines from adding duplicate entries.
        _settings.Update(s => { if (!s.DeclinedVoicePacks.Contains(entry)) s.DeclinedVoicePacks.Add(entry); });
        lock (_gate) _offers.Remove(offer.Game);
    }

    // ------------------------------------------------------------------ Installation

    public bool IsInstalling => Current?.State is VoicePackState.Downloading or VoicePackState.Verifying;
    public void CancelInstall() => _install?.Cancel();

    /// <summary>Zuordnung ist Herkunftsdaten (ADR-0061) — eine vorhandene passen wir an, fehlende legen wir an.</summary>
    public void ApplyCast(string gameId, VoicePackManifest manifest)
    {
        var live = _liveRegistry(gameId);                                     // läuft das Spiel, ins Register der Engine (ADR-0046)
        var profile = _profiles.Find(gameId);
        // A running game's registry is changed on its session's own thread, as the character editor does it.
        if (live is not null && profile is not null && Editor?.Invoke(profile) is { IsLive: true } editor)
        {
            editor.ApplyAsync(reg => Cast(reg, manifest)).GetAwaiter().GetResult();
            return;
        }
        // The fallback registry wraps profile.Characters, so changes land in the profile that is
        // saved below.
        var reg = live ?? (profile is not null ? new CharacterRegistry(profile.Characters) : null);
        if (reg is null) return;
        Cast(reg, manifest);
        // A live registry belongs to the running engine; the profile is saved here only when no
        // game is running.
        if (live is null && profile is not null) _profiles.Save(profile);       // lief das Spiel nicht, sichert der Dienst selbst
    }

    /// <summary>Opens the character editor of a game: the host's, which works on a running session's thread.</summary>
    public Func<GameProfile, CharacterEditor>? Editor { get; set; }

    static void Cast(CharacterRegistry reg, VoicePackManifest manifest)
    {
        foreach (var pc in manifest.Cast)
        {
            var ch = reg.FindByName(pc.Name);
            // Names in the cast that are missing from the registry become new characters created
            // by the pack. An unknown presentation value falls back to Narration.
            ch ??= reg.Add(new Character { Name = pc.Name, Origin = CharacterOrigin.Created,
                                           Presentation = ParsePresentation(pc.Presentation), PresentationSource = "pack" });
            // A user's speed survives only when they chose the voice and the speed differs from
            // 1.0 by more than 0.001. A user-chosen 1.0 counts as default and takes the pack
            // speed.
            var user = ch.Voice.UserChosen && Math.Abs(ch.Voice.Speed - 1.0) > 0.001;
            ch.VoicePack = manifest.Id;
            // Stimme, Höhe und Tempo kommen vom Paket; ein selbst gewähltes Tempo bleibt.
            reg.SetVoice(ch.Id, ch.Voice with { VoiceId = pc.Voice, PitchSemitones = pc.PitchSemitones, Speed = user ? ch.Voice.Speed : pc.Speed });
            reg.NotifyChanged(ch);
        }
    }

    static Presentation ParsePresentation(string p) => Enum.TryParse<Presentation>(p, true, out var v) ? v : Presentation.Narration;

    // ------------------------------------------------------------------ Entpacken

    internal VoicePackManifest Unpack(string file, VoicePackOffer offer, CancellationToken ct)
    {
        var target = _lookup.PackDir(offer.Game, offer.Id);
        var temp   = target + ".installing";
        // A leftover temp folder from an aborted install would mix old files into the new pack, so
        // it is wiped first.
        if (Directory.Exists(temp)) Directory.Delete(temp, true);
        Directory.CreateDirectory(temp);
        try
        {
            using var archive = ZipFile.OpenRead(file);
            // The trailing separator stops a sibling folder that shares the prefix, such as one
            // with "x" appended to the name, from passing the StartsWith check.
            var root = Path.GetFullPath(temp) + Path.DirectorySeparatorChar;
            foreach (var e in archive.Entries)
            {
                ct.ThrowIfCancellationRequested();
                // Entries whose names end in '/' are directory records with no content; folders
                // are created from file paths instead.
                if (e.FullName.EndsWith('/')) continue;
                // GetFullPath collapses ".." segments, so an entry like "../evil.wav" resolves
                // outside root and is rejected below.
                var dest = Path.GetFullPath(Path.Combine(temp, e.FullName)); // kein Ausbruch aus dem Ordner
                if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ungültiger Pfad im Paket");
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                e.ExtractToFile(dest, overwrite: true);
            }

            var m = VoicePackManifest.Read(Path.Combine(temp, "pack.json")) ??
                    throw new InvalidDataException("pack.json fehlt oder ist unlesbar");
            if (m.Id != offer.Id || m.Game != offer.Game) throw new InvalidDataException("das Paket passt nicht zum Angebot");
            var missing = m.Lines.Count(l => !File.Exists(Path.Combine(temp, l.File)));
            if (missing > 0) throw new InvalidDataException($"{missing} Audiodateien fehlen im Paket");

            // The lookup is invalidated before and after the swap, so no cached view points at the
            // deleted folder or misses the new one.
            _lookup.Invalidate(offer.Game);
            if (Directory.Exists(target)) Directory.Delete(target, true);
            // The pack appears under its final name only after the manifest and every audio file
            // have been checked.
            Directory.Move(temp, target);
            _lookup.Invalidate(offer.Game);
            return m;
        }
        catch
        {
            // Only IOException from the cleanup is swallowed, so the original exception is
            // rethrown, not the cleanup failure.
            try { Directory.Delete(temp, true); } catch (IOException) { }
            throw;
        }
    }

    // ------------------------------------------------------------------ löschen / verwalten

    /// <summary>Löscht ein installiertes Paket und löst die Figuren davon.</summary>
    public bool Remove(string gameId, string packId)
    {
        var dir = _lookup.PackDir(gameId, packId);
        // Returns false, with no event raised, when the pack folder does not exist.
        if (!Directory.Exists(dir)) return false;
        // Invalidating before the delete stops lookups from handing out paths into the folder
        // being removed.
        _lookup.Invalidate(gameId);                       // den Zeiger nicht auf den Gelöschten legen
        Directory.Delete(dir, true);
        _lookup.Invalidate(gameId);
        // Die Figuren, die auf das Paket zeigten, lösen wir davon — im laufenden Register oder im Profil.
        var live    = _liveRegistry(gameId);
        var profile = _profiles.Find(gameId);
        var reg     = live ?? (profile is not null ? new CharacterRegistry(profile.Characters) : null);
        if (reg is not null)
        {
            // Only characters bound to this pack id are detached; their voice settings stay as
            // they are.
            foreach (var c in reg.Snapshot().Where(c => c.VoicePack == packId)) { c.VoicePack = null; reg.NotifyChanged(c); }
            if (live is null && profile is not null) _profiles.Save(profile);
        }
        PacksChanged?.Invoke(gameId);
        return true;
    }

    /// <summary>Relative Links gelten gegenüber der Adresse des Katalogs.</summary>
    string Resolve(string url)
    {
        // Absolute URLs pass through unchanged; relative ones resolve against the catalog URL by
        // standard Uri rules.
        if (Uri.TryCreate(url, UriKind.Absolute, out var abs)) return abs.ToString();
        return new Uri(new Uri(_settings.Current.VoicePackCatalogUrl), url).ToString();
    }

    void CheckSpace(long needed)
    {
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_lookup.Root))!);
            // 256 MiB of headroom is kept on top of the need: for needed = 1,000,000,000, at least
            // 1,268,435,456 bytes must be free.
            if (drive.AvailableFreeSpace < needed + 256L * 1024 * 1024)
                throw new IOException(FormattableString.Invariant($"Nicht genug freier Speicher auf {drive.Name}: {needed / 1e9:0.0} GB nötig"));
        }
        catch (ArgumentException) { }
    }

    void Publish(VoicePackProgress p)
    {
        // Current is set before the event, so handlers that read it see the new state.
        Current = p;
        Changed?.Invoke(p);
    }

    public void Dispose()
    {
        _install?.Cancel();
        _http.Dispose();
    }

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
        WriteIndented               = true,
    };
    /// <summary>So lange gilt ein geholter Katalog.</summary>
    public static readonly TimeSpan CatalogLifetime = TimeSpan.FromMinutes(30);
}
