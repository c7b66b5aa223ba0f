/*
 * Backs the per-game settings page: it lists every stored game profile with its cache usage,
 * copies the selected profile's options into bindable properties and writes edits back, and shows
 * pre-dub and voice pack state for that game. Selecting a game drives everything:
 * OnSelectedChanged loads the fields, then RefreshPredub and RefreshPacks rebuild the two panels.
 * Edits pass through Save and Mutate, which go through the running session when the profile is the
 * one being dubbed. Duration estimates run on a background task, and their results are marshalled
 * back through MainViewModel.Ui.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Quavefen.Core.Profiles;
using Quavefen.Core.Scheduling;
using Quavefen.Core.Script;
using Quavefen.Runtime.Predub;
using Quavefen.Runtime.Packs;

namespace Quavefen.App.ViewModels;

/// <summary>Everything adjustable per game: language, caption area, scheduling, cache and profile.</summary>
public sealed partial class GamesViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Set while OnSelectedChanged copies profile values into the properties; without it, each
    /// assignment would fire its generated change handler and Save would write the just-loaded
    /// values straight back.
    /// </summary>
    private bool _loading;

    public GamesViewModel(MainViewModel main) => _main = main;

    public ObservableCollection<GameItem> Items { get; } = new();
    /// <summary>
    /// The first value of each Choice is what gets stored; "auto" also stands in for any profile
    /// language other than "de" or "en" (see OnSelectedChanged).
    /// </summary>
    public Choice[] Languages { get; } = [new("auto", "Automatisch"), new("de", "Deutsch"), new("en", "Englisch")];
    /// <summary>
    /// "default" is stored as a null SchedulingMode; the other keys only take effect in a live
    /// session if they parse as SchedulingMode names.
    /// </summary>
    public Choice[] SchedulingModes { get; } = [new("default", "Standard (global)"), new("Smart", "Smart"), new("Natural", "Natürlich"), new("Responsive", "Reaktionsschnell")];
    /// <summary>
    /// Computed, so OnSelectedChanged raises its change notification by hand.
    /// </summary>
    public bool HasSelection => Selected != null;

    [ObservableProperty] private GameItem? _selected;
    [ObservableProperty] private string _language = "auto";
    [ObservableProperty] private string _scheduling = "default";
    [ObservableProperty] private bool _speakAllText;
    [ObservableProperty] private bool _readSpeakerNames;
    [ObservableProperty] private string? _status;
    public ObservableCollection<string> ExcludedTexts { get; } = new();
    [ObservableProperty] private string _predubTitle = "";
    [ObservableProperty] private string _predubDetail = "";
    [ObservableProperty] private string _predubQuality = "";
    [ObservableProperty] private double _predubFraction;
    [ObservableProperty] private bool _hasScript;
    [ObservableProperty] private bool _predubRunning;
    [ObservableProperty] private bool _predubPaused;
    [ObservableProperty] private bool _canStartPredub;
    [ObservableProperty] private bool _hasPredubbed;
    private PredubService Service => _main.Host.Predub;
    /// <summary>
    /// Token of the latest duration estimate; each RefreshPredub cancels it so a slower, older
    /// estimate cannot overwrite the panel of a newer selection.
    /// </summary>
    private CancellationTokenSource? _estimate;

    public ObservableCollection<PackItem> Packs { get; } = new();
    [ObservableProperty] private string _packsTitle = "";
    [ObservableProperty] private string? _packOfferText;
    [ObservableProperty] private bool _canInstallPack;
    [ObservableProperty] private bool _packBusy;
    [ObservableProperty] private double _packFraction;
    [ObservableProperty] private string _installPackText = "Sprachpaket laden";

    private VoicePackService VoicePacks => _main.Host.VoicePacks;

    /// <summary>What Quavefen already knows about this game: the pre-dub and its quality.</summary>
    public void RefreshPredub()
    {
        // Cancel first so the estimate for the previous game is dropped even if this call returns
        // early.
        _estimate?.Cancel();
        var item = Selected;
        var script = item == null ? null : Service.Scripts.Find(item.GameId);
        HasScript = script != null;
        if (item == null || script == null)
        {
            PredubTitle = "Noch kein Dialogskript bekannt";
            PredubDetail = "Quavefen liest das Skript eines Spiels aus, während du es spielst – bei Spielen, deren Spielspeicher Quavefen lesen kann. Danach lässt sich hier das ganze Spiel vorab vertonen.";
            PredubFraction = 0;
            HasPredubbed = PredubRunning = PredubPaused = CanStartPredub = false;
            return;
        }
        PredubTitle = $"{script.Lines.Count:N0} Sätze von {script.SpeakerCount:N0} Sprechern bekannt";
        PredubQuality = QualityText(item.GameId, script);
        var progress = Service.Current;
        // While the service is already working on this game, live progress replaces the estimate.
        if (progress != null && progress.GameId == item.GameId && Service.IsBusy) { OnPredubChanged(progress); return; }
        PredubDetail = "Dauer wird geschätzt…";
        CanStartPredub = false;
        // The lambda checks this local source rather than the field, so a later refresh that
        // cancels it makes this result be thrown away.
        var cts = _estimate = new CancellationTokenSource();
        var profile = item.Profile;
        _ = Task.Run(async () =>
        {
            try
            {
                var plan = await Service.EstimateAsync(profile, cts.Token);
                // The result is applied only if this estimate was not cancelled and the same game
                // is still selected by id.
                MainViewModel.Ui(() => { if (!cts.IsCancellationRequested && Selected?.GameId == profile.Identity.GameId) ShowPlan(plan); });
            }
            catch (OperationCanceledException) { }
            catch (Exception error) { MainViewModel.Ui(() => PredubDetail = "Schätzung fehlgeschlagen: " + Quavefen.Core.Diagnostics.Redactor.Text(error.Message)); }
        });
    }

    /// <summary>
    /// A null plan means the engine is not ready. Example: Total 1200, Done 300 gives fraction
    /// 0.25, 900 remaining, start enabled, and the text opens with "300 von 1.200"; EstimatedBytes
    /// divided by 1048576 gives MB.
    /// </summary>
    private void ShowPlan(PredubPlan? plan)
    {
        if (plan == null) { PredubDetail = "Die Sprach-Engine ist noch nicht bereit."; CanStartPredub = false; return; }
        HasPredubbed = plan.Done > 0;
        PredubFraction = plan.Total == 0 ? 0 : (double)plan.Done / plan.Total;
        PredubRunning = PredubPaused = false;
        var remaining = plan.Total - plan.Done;
        CanStartPredub = remaining > 0;
        var engine = PredubEngines.Info(plan.Engine).Name;
        PredubDetail = remaining == 0
            ? $"Fertig: alle {plan.Total:N0} Sätze sind vorab vertont. Beim Spielen wird jeder sofort gesprochen."
            : $"{(plan.Done > 0 ? $"{plan.Done:N0} von {plan.Total:N0} Sätzen sind schon vertont. " : "")}" +
              $"Quavefen kann {(plan.Done > 0 ? "den Rest" : "dein Spiel")} mit {engine} in hoher Qualität vorab vertonen – das dauert auf deiner Hardware " +
              $"{(plan.Estimate is { } d ? "ungefähr " + Duration(d) : "eine Weile")} und belegt etwa {plan.EstimatedBytes / 1048576.0:N0} MB. " +
              "Danach wird jeder Satz beim Spielen sofort und ohne Zeitdruck gesprochen. Du kannst jederzeit pausieren und später weitermachen." +
              (plan.Engine == "articulino" && !PredubEngines.All.Any(e => e.Model != null && Service.Engines.IsInstalled(e.Id))
                  ? " Natürlicher klingt es mit einem Stimmklon-Modell (Einstellungen › Vorab-Vertonung)." : "");
    }

    /// <summary>
    /// Progress for any game other than the selected one is ignored.
    /// </summary>
    public void OnPredubChanged(PredubProgress p)
    {
        if (Selected?.GameId != p.GameId) return;
        // Quality is recomputed only in states where work has stopped, not on every running
        // update.
        if (p.State is PredubState.Paused or PredubState.Completed or PredubState.Cancelled)
        {
            var script = Service.Scripts.Find(p.GameId);
            if (script != null) PredubQuality = QualityText(p.GameId, script);
        }
        PredubFraction = p.Fraction;
        PredubRunning = p.State is PredubState.Estimating or PredubState.Running;
        PredubPaused = p.State == PredubState.Paused;
        HasPredubbed = p.Done > 0;
        // Starting is offered only when the service is idle and lines remain.
        CanStartPredub = !Service.IsBusy && p.Done < p.Total;
        var engine = PredubEngines.Info(p.Engine).Name;
        // A Note replaces the standard text while estimating or running. The final arm keeps the
        // previous text for any other state.
        PredubDetail = p.State switch
        {
            _ when p.Note != null && p.State is PredubState.Estimating or PredubState.Running => engine + ": " + p.Note,
            PredubState.Estimating => $"Dauer wird gemessen: die ersten Sätze werden mit {engine} vertont…",
            PredubState.Running => $"{p.Done:N0} von {p.Total:N0} Sätzen mit {engine} vertont" +
                                  (p.Remaining is { } r ? " · noch ungefähr " + Duration(r) : "") +
                                  (p.Failed > 0 ? $" · {p.Failed} fehlgeschlagen" : ""),
            PredubState.Paused => $"Pausiert bei {p.Done:N0} von {p.Total:N0} Sätzen.",
            PredubState.Completed => $"Fertig: {p.Done:N0} von {p.Total:N0} Sätzen vorab vertont ({p.Bytes / 1048576.0:N0} MB neu) in {Duration(p.Elapsed)}." +
                                     (p.Failed > 0 ? $" {p.Failed} Sätze sind fehlgeschlagen und werden live vertont." : " Beim Spielen wird jeder Satz sofort gesprochen."),
            PredubState.Cancelled => $"Abgebrochen bei {p.Done:N0} von {p.Total:N0} Sätzen. Das Vertonte bleibt erhalten.",
            PredubState.Failed => "Die Vorab-Vertonung ist fehlgeschlagen: " + p.Error,
            _ => PredubDetail,
        };
    }

    /// <summary>
    /// Joins up to three sentences: original-length coverage (or why lengths were not found), how
    /// many voiced lines match their original length, and the pacing check when reports exist.
    /// Returns an empty string when none apply.
    /// </summary>
    private string QualityText(string gameId, GameScript script)
    {
        var parts = new List<string>();
        if (script.WithOriginalLength > 0)
            parts.Add($"Originallänge bekannt für {script.WithOriginalLength:N0} von {script.Lines.Count:N0} Sätzen – vorab vertonte Sätze werden genauso lang.");
        else if (script.VoiceLengthsAt != null)
            parts.Add("Originallängen nicht gefunden: " + script.VoiceLengthsNote);
        var (native, measured, off) = Service.Quality(gameId);
        if (measured > 0)
            parts.Add($"{native:N0} von {measured:N0} vertonten Sätzen sind so lang wie die Originalaufnahme.");
        if (Service.Reports(gameId).Count > 0)
            parts.Add(off == 0 ? "Pacing-Prüfung: alle Sätze in Ordnung." : $"Pacing-Prüfung: {off:N0} Sätze mit Hinweisen (z. B. Pausen nicht an den Satzgrenzen).");
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Examples: 40 s gives "weniger als eine Minute"; 12 min 10 s rounds up to "13 Minuten"; 2 h 5
    /// min gives "2:05 Stunden".
    /// </summary>
    internal static string Duration(TimeSpan t) => t.TotalMinutes < 1 ? "weniger als eine Minute"
        : t.TotalHours < 1 ? $"{Math.Ceiling(t.TotalMinutes):0} Minuten"
        : $"{(int)t.TotalHours}:{t.Minutes:00} Stunden";

    /// <summary>
    /// If Service.Start returns false nothing changes; on success the panel shows a starting state
    /// until OnPredubChanged receives progress.
    /// </summary>
    [RelayCommand] private void StartPredub()
    {
        if (Selected == null) return;
        if (Service.Start(Selected.Profile)) { CanStartPredub = false; PredubRunning = true; PredubDetail = "Startet…"; }
    }
    /// <summary>
    /// These only forward to the service; the panel changes when OnPredubChanged is next called.
    /// </summary>
    [RelayCommand] private void PausePredub() => Service.Pause();
    [RelayCommand] private void ResumePredub() => Service.Resume();
    [RelayCommand] private void CancelPredub() => Service.Cancel();
    [RelayCommand] private void DeletePredub()
    {
        if (Selected == null) return;
        if (!Dialogs.Confirm("Vorab-Vertonung löschen?", $"Quavefen löscht alle vorab vertonten Sätze von „{Selected.Name}“. Das Dialogskript bleibt, du kannst jederzeit neu vertonen.", "Löschen"))
            return;
        // Delete returns the number of removed lines; the following RefreshPredub re-estimates
        // from the new state.
        var deleted = Service.Delete(Selected.GameId);
        Status = $"{deleted:N0} vorab vertonte Sätze gelöscht.";
        RefreshPredub();
    }

    /// <summary>
    /// Rebuilds Items from the profile store and reselects the previous game by id, which rebuilds
    /// the selected fields and both panels.
    /// </summary>
    public void Reload()
    {
        var keep = Selected?.GameId;
        Dictionary<string, (long Count, long Bytes)> sizes;
        // If the cache statistics cannot be read, every game shows an empty cache instead of the
        // page failing.
        try { sizes = _main.Host.Cache.StatsByGame(); }
        catch (Exception) { sizes = new(); }
        Items.Clear();
        foreach (var profile in _main.Host.Profiles.All())
        {
            // Games with no cache entry get a zero tuple.
            var stats = sizes.TryGetValue(profile.Identity.GameId, out var s) ? s : (Count: 0L, Bytes: 0L);
            Items.Add(new GameItem
            {
                Profile = profile,
                CacheText = stats.Count == 0 ? "keine Zeilen im Cache" : $"{stats.Count:N0} Zeilen im Cache · {stats.Bytes / 1048576.0:N1} MB",
            });
        }
        // Falls back to the first item when the previous game is gone, or to null when the list is
        // empty.
        Selected = Items.FirstOrDefault(i => i.GameId == keep) ?? Items.FirstOrDefault();
    }

    partial void OnSelectedChanged(GameItem? value)
    {
        OnPropertyChanged(nameof(HasSelection));
        _loading = true;
        ExcludedTexts.Clear();
        if (value != null)
        {
            var p = value.Profile;
            // Languages other than "de" and "en" show as "auto" but are not written back, because
            // _loading is set.
            Language = p.Language is "de" or "en" ? p.Language : "auto";
            Scheduling = p.SchedulingMode ?? "default";
            SpeakAllText = p.SpeakAllText;
            ReadSpeakerNames = p.ReadSpeakerNames;
            foreach (var text in p.ExcludedTexts) ExcludedTexts.Add(text);
        }
        _loading = false;
        // Clears the status message of the previous game.
        Status = null;
        RefreshPredub();
        RefreshPacks();
    }

    partial void OnLanguageChanged(string value) => Save(p => p.Language = value);
    partial void OnSchedulingChanged(string value) => Save(p =>
    {
        // Inside Mutate, so this runs on the live session when that session owns the profile.
        p.SchedulingMode = value == "default" ? null : value;
        if (_main.Host.Session is { } s && s.Profile == p)
            s.Scheduler.Mode = Enum.TryParse<SchedulingMode>(p.SchedulingMode, out var mode) ? mode : _main.Host.Settings.Current.Scheduling;
    });
    partial void OnSpeakAllTextChanged(bool value) => Save(p => p.SpeakAllText = value);
    partial void OnReadSpeakerNamesChanged(bool value) => Save(p => p.ReadSpeakerNames = value);

    /// <summary>
    /// Mutate's task is not awaited; the status appears immediately.
    /// </summary>
    private void Save(Action<GameProfile> change)
    {
        if (_loading || Selected == null) return;
        Mutate(Selected.Profile, change);
        // Detection options of the game being dubbed need a restart, so the message says so.
        Status = _main.Host.Session?.Profile == Selected.Profile
            ? "Gespeichert. Erkennungsoptionen gelten, sobald die Vertonung neu startet."
            : "Gespeichert.";
    }

    /// <summary>
    /// A change to the profile of the game that is currently being dubbed goes through the running session,
    /// which applies it and saves the profile; any other profile is changed and saved directly.
    /// </summary>
    private Task Mutate(GameProfile profile, Action<GameProfile> change)
    {
        // Profiles are compared by reference with the session's own profile.
        var session = _main.Host.Session;
        if (session != null && session.Profile == profile)
            return session.InvokeAsync(() => { change(profile); session.SaveNow(); });
        change(profile);
        _main.Host.Profiles.Save(profile);
        return Task.CompletedTask;
    }

    [RelayCommand] private void OpenCharacters()
    {
        if (Selected != null) _main.OpenCharactersFor(Selected.GameId);
    }

    /// <summary>
    /// The await ensures the regions are cleared before Reload rebuilds the list.
    /// </summary>
    [RelayCommand] private async Task ResetRegion()
    {
        if (Selected == null) return;
        await Mutate(Selected.Profile, p => p.Regions.Clear());
        Status = "Der Untertitelbereich wird neu gesucht" + (_main.Host.Session?.Profile == Selected.Profile ? " (starte die Vertonung neu, damit es sofort gilt)." : ".");
        Reload();
    }

    [RelayCommand] private async Task EnableSources()
    {
        if (Selected == null) return;
        await Mutate(Selected.Profile, p => p.DisabledSources.Clear());
        Status = "Alle Erkennungsmethoden sind wieder erlaubt.";
        Reload();
    }

    /// <summary>
    /// The bound list shrinks at once; the profile change is started without awaiting.
    /// </summary>
    [RelayCommand] private void RemoveExcluded(string? text)
    {
        if (Selected == null || text == null) return;
        ExcludedTexts.Remove(text);
        Mutate(Selected.Profile, p => p.ExcludedTexts.Remove(text));
    }

    [RelayCommand] private void ClearCache()
    {
        if (Selected == null) return;
        var removed = _main.Host.Cache.InvalidateGame(Selected.GameId);
        // Singular text for exactly one line, otherwise the formatted count.
        Status = removed == 1 ? "1 Zeile aus dem Cache entfernt." : $"{removed:N0} Zeilen aus dem Cache entfernt.";
        Reload();
    }

    /// <summary>
    /// Refused while this game is being dubbed; otherwise both its cache lines and its profile are
    /// removed after confirmation.
    /// </summary>
    [RelayCommand] private void Delete()
    {
        if (Selected == null) return;
        if (_main.Host.Session?.Profile == Selected.Profile) { Status = "Beende zuerst die Vertonung dieses Spiels."; return; }
        if (!Dialogs.Confirm("Spiel vergessen?", $"Quavefen entfernt das Profil von „{Selected.Name}“ samt Charakteren, Stimmen, Untertitelbereich und Zeilen im Cache. Das Spiel selbst bleibt unangetastet.", "Spiel vergessen"))
            return;
        _main.Host.Cache.InvalidateGame(Selected.GameId);
        _main.Host.Profiles.Delete(Selected.GameId);
        // With no selection kept, Reload selects the first remaining game.
        Selected = null;
        Reload();
    }

    // ---- Voice packs ---------------------------------------------------------------------------

    public void RefreshPacks()
    {
        // Packs is cleared before the selection check, so with no game selected the list stays
        // empty.
        Packs.Clear();
        var item = Selected;
        if (item == null) return;
        foreach (var pack in VoicePacks.Installed(item.GameId))
        {
            var engine = pack.Engine is { } e ? PredubEngines.Info(e).Name : "unbekanntes Modell";
            // Coverage is shown only below 0.99; for example 0.734 shows as "etwa 73 %".
            var coverage = pack.Coverage is { } c && c < 0.99 ? $" · etwa {c * 100:0} % des Spiels" : "";
            Packs.Add(new PackItem(pack.Id, pack.Name, $"{pack.Lines.Count:N0} Sätze · {pack.Cast.Count} Figuren mit festen Stimmen · {engine}{coverage} · Version {pack.Version}"));
        }
        PacksTitle = Packs.Count == 0 ? "Kein Sprachpaket installiert" : Packs.Count == 1 ? "1 Sprachpaket installiert" : $"{Packs.Count} Sprachpakete installiert";

        var offer = VoicePacks.OfferFor(item.GameId);
        var current = VoicePacks.Current;
        // The service's current job counts only if it belongs to this game.
        var here = current is { Game: var g } && g == item.GameId ? current : null;
        PackBusy = here?.State is VoicePackState.Downloading or VoicePackState.Installing;
        PackFraction = here?.Fraction ?? 0;
        // Installing is offered only when an offer exists and no download or install of this game
        // is running.
        CanInstallPack = offer != null && !PackBusy;
        InstallPackText = offer?.IsUpdate == true ? "Update laden" : "Sprachpaket laden";
        // Text priority: the state or error of this game's unfinished job, then an update offer,
        // then a new offer, then a hint when nothing is installed, otherwise null.
        PackOfferText = here != null && here.State != VoicePackState.Installed ? (here.Error != null ? here.Text + ": " + here.Error : here.Text)
            : offer is { IsUpdate: true } u ? $"Update verfügbar: Version {u.InstalledVersion} → {u.Version}, jetzt {u.Lines:N0} Sätze ({u.SizeText})" + (u.Description != null ? " – " + u.Description : "")
            : offer is { } o ? $"Auf dem Server: {o.Name} ({o.Lines:N0} Sätze, {o.SizeText})" + (o.Description != null ? " – " + o.Description : "")
            : Packs.Count == 0 ? "Sprachpakete enthalten fertig vertonte Sätze samt Besetzung. Quavefen sucht beim Spielstart danach." : null;
    }

    /// <summary>
    /// force: true asks the service to check again; a null offer replaces the refreshed text with a
    /// "nothing new" message.
    /// </summary>
    [RelayCommand] private async Task CheckPacks()
    {
        if (Selected == null) return;
        PackOfferText = "Sucht…";
        var offer = await Task.Run(() => VoicePacks.CheckAsync(Selected.Profile, CancellationToken.None, force: true));
        RefreshPacks();
        if (offer == null) PackOfferText = "Für dieses Spiel gibt es gerade kein (neues) Sprachpaket.";
    }

    /// <summary>
    /// Returns unless a game is selected and it has an offer; the button is disabled before the
    /// await so it cannot be pressed twice.
    /// </summary>
    [RelayCommand] private async Task InstallPack()
    {
        if (Selected is not { } item || VoicePacks.OfferFor(item.GameId) is not { } offer) return;
        CanInstallPack = false;
        PackBusy = true;
        await Task.Run(() => VoicePacks.InstallAsync(offer));
        RefreshPacks();
    }

    /// <summary>
    /// Pausing a pack cancels the running install through the service.
    /// </summary>
    [RelayCommand] private void PausePack() => VoicePacks.CancelInstall();

    /// <summary>
    /// Removes the chosen pack after confirmation and rebuilds the pack list.
    /// </summary>
    [RelayCommand] private void RemovePack(PackItem? item)
    {
        if (Selected == null || item == null) return;
        if (!Dialogs.Confirm("Sprachpaket entfernen?", $"Quavefen löscht „{item.Name}“. Die Figuren behalten ihre Stimmen, lassen sich danach aber wieder frei einstellen; Sätze werden wieder live vertont.", "Entfernen"))
            return;
        VoicePacks.Remove(Selected.GameId, item.Id);
        Status = "Sprachpaket entfernt.";
        RefreshPacks();
    }
}
