/*
 * Home-screen view model that turns the dubbing host's state into bindable display strings and
 * keeps a short feed of recently spoken lines. Refresh reads the current session, window, text
 * sources, synthesizer and latency metrics from the host and overwrites every status property in
 * one pass. OnSessionStarted and OnSessionEnded attach and detach the LineUpdated handler, which
 * creates or updates rows in Lines, newest first. A separate voice-pack card is filled by
 * OnPackOffer, updated by OnPackProgress for the pack currently offered, and driven by the
 * download, pause, later, never and close commands.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Quavefen.Core.Dialogue;
using Quavefen.Platform.Games;
using Quavefen.Runtime;
using Quavefen.Runtime.Packs;
using Quavefen.Runtime.Sources;
using Quavefen.Tts.Articulino;

namespace Quavefen.App.ViewModels;

public sealed partial class HomeViewModel : ObservableObject
{
    /// <summary>
    /// Source of the host, notices and navigation used by every command and by Refresh.
    /// </summary>
    private readonly MainViewModel _main;
    /// <summary>
    /// Session whose LineUpdated event currently has OnLine attached; kept so the handler can be
    /// removed again.
    /// </summary>
    private DubbingSession? _session;

    [ObservableProperty] private bool _hasGame;
    [ObservableProperty] private string _gameName = "Kein Spiel erkannt";
    [ObservableProperty] private string _gameDetail = "Starte ein Spiel – Quavefen findet es automatisch.";
    [ObservableProperty] private string _sourceName = "-";
    [ObservableProperty] private string _sourceDetail = "";
    [ObservableProperty] private string _engineName = "-";
    [ObservableProperty] private string _engineDetail = "";
    [ObservableProperty] private string _latency = "-";
    [ObservableProperty] private string _latencyDetail = "noch keine Zeilen";
    [ObservableProperty] private bool _canToggle;
    [ObservableProperty] private string _toggleText = "Pausieren";
    [ObservableProperty] private string _toggleIcon = "\uE769";
    [ObservableProperty] private bool _isOcr;
    [ObservableProperty] private string? _captureWarning;
    /// <summary>
    /// Row shown as the featured line; follows rows whose outcome starts with "playing", or the
    /// first row of a session.
    /// </summary>
    [ObservableProperty] private LineItem? _lastLine;
    /// <summary>
    /// Newest row at index 0; OnLine trims it to at most 30 rows.
    /// </summary>
    public ObservableCollection<LineItem> Lines { get; } = new();

    [ObservableProperty] private bool _packVisible;
    [ObservableProperty] private string _packTitle = "";
    [ObservableProperty] private string _packText = "";
    [ObservableProperty] private string _packButton = "Herunterladen";
    [ObservableProperty] private string? _packStatus;
    [ObservableProperty] private double _packProgress;
    [ObservableProperty] private bool _packBusy;
    [ObservableProperty] private bool _packDone;
    /// <summary>
    /// Offer shown on the pack card; OnPackProgress ignores reports for any other pack id, and the
    /// commands act on this offer.
    /// </summary>
    private VoicePackOffer? _packOffer;

    public HomeViewModel(MainViewModel main)
    {
        _main = main;
    }

    public void OnPackOffer(VoicePackOffer offer)
    {
        _packOffer = offer;
        // Name fallback order: the offer's game name, then the running session's display name,
        // then offer.Game.
        var name = !string.IsNullOrEmpty(offer.GameName) ? offer.GameName
            : _main.Host.Session?.Profile.Identity.DisplayName ?? offer.Game;
        var hat = offer.Engine is { } e ? Quavefen.Runtime.Predub.PredubEngines.Info(e).Name : "einem Sprachmodell";
        // Coverage text appears only when a value is present and below 0.99, e.g. 0.853 becomes
        // "etwa 85 %"; a missing value or full coverage adds nothing.
        var abdeckung = offer.Coverage is { } k and < 0.99 ? $", deckt etwa {k * 100:0} % des Spiels ab" : "";
        if (offer.IsUpdate)
        {
            PackTitle = "Update für das Sprachpaket von " + name;
            PackText = $"{offer.Name}: Version {offer.InstalledVersion} → {offer.Version}, jetzt {offer.Lines:N0} " +
                $"Sätze von {offer.Characters} Figuren{abdeckung}. {offer.SizeText} Download. Das installierte Paket " +
                "bleibt in Gebrauch, bis das Update geprüft und installiert ist.";
        }
        else
        {
            PackTitle = "Sprachpaket für " + name;
            PackText = $"{offer.Name}: {offer.Lines:N0} Sätze von {offer.Characters} Figuren, vertont mit {hat}" +
                $"{abdeckung}. {offer.SizeText} Download. Jeder Satz aus dem Paket wird sofort in der Stimme des " +
                "Pakets gesprochen; die Figuren übernehmen dessen Stimmen.";
        }
        // Resets all card state so a new offer never shows the progress, status or done flag of
        // the previous one.
        PackButton = offer.IsUpdate ? "Update laden" : "Herunterladen";
        PackStatus = null;
        PackProgress = 0;
        PackBusy = false;
        PackDone = false;
        PackVisible = true;
    }

    public void OnPackProgress(VoicePackProgress p)
    {
        if (_packOffer is null || p.PackId != _packOffer.Id) return;
        // Busy only while downloading or installing, so a failed, cancelled or ready pack
        // re-enables the download button.
        PackBusy = p.State is VoicePackState.Downloading or VoicePackState.Installing;
        PackProgress = p.Fraction;
        PackDone = p.State == VoicePackState.Ready;
        // Appends the error after the progress text when one is reported.
        PackStatus = p.Error is null ? p.Text : p.Text + ": " + p.Error;
    }

    [RelayCommand]
    private async Task DownloadPack()
    {
        // Reads the field once so a new offer arriving during the await does not change which pack
        // the success notice names.
        var offer = _packOffer;
        // Stops a second install while one is running; PackBusy is cleared only by later progress
        // reports, not by this method.
        if (offer is null || PackBusy) return;
        PackBusy = true;
        PackStatus = "Startet…";
        // The install runs on the thread pool; its result only decides the notice, while failures
        // reach the user through progress status.
        var ok = await Task.Run(() => _main.Host.VoicePacks.InstallAsync(offer));
        if (ok) _main.ShowNotice(offer.IsUpdate
            ? $"Sprachpaket aktualisiert: {offer.Name}, Version {offer.Version}"
            : "Sprachpaket installiert: " + offer.Name);
    }

    [RelayCommand]
    private void PausePack() => _main.Host.VoicePacks.CancelInstall();

    [RelayCommand]
    private void LaterPack()
    {
        // Temporary decline, unlike NeverPack, which passes permanently: true.
        if (_packOffer is not null) _main.Host.VoicePacks.Decline(_packOffer, permanently: false);
        PackVisible = false;
    }

    [RelayCommand]
    private void NeverPack()
    {
        if (_packOffer is not null) _main.Host.VoicePacks.Decline(_packOffer, permanently: true);
        PackVisible = false;
    }

    /// <summary>
    /// Hides the card without declining the offer.
    /// </summary>
    [RelayCommand]
    private void ClosePack() => PackVisible = false;

    public double Volume
    {
        // Settings hold volume as a fraction; the bound value is a percentage, so 0.65 reads as 65
        // and setting 140 stores 1.0 after clamping.
        get => _main.Host.Settings.Current.Volume * 100;
        set
        {
            _main.Host.Settings.Update(s => s.Volume = Math.Clamp(value, 0, 100) / 100);
            // No generated backing field exists for this property, so the change is raised by
            // hand.
            OnPropertyChanged(nameof(Volume));
        }
    }

    public void OnSessionStarted(DubbingSession s)
    {
        // Detaches from any earlier session so one event is never handled twice.
        if (_session != null) _session.LineUpdated -= OnLine;
        _session = s;
        Lines.Clear();
        LastLine = null;
        s.LineUpdated += OnLine;
    }

    public void OnSessionEnded()
    {
        if (_session != null) _session.LineUpdated -= OnLine;
        _session = null;
    }

    private void OnLine(SpokenLine l)
    {
        MainViewModel.Ui(() =>
        {
            // A row is matched on both id and text, so a line whose text changes under the same id
            // gets a new row.
            var item = Lines.FirstOrDefault(x => x.LineId == l.LineId && x.Text == l.Text);
            if (item is null)
            {
                // Row colour comes from the first colour of the line's character; no character or
                // colour leaves the hex empty.
                var cc = _session?.Characters.Get(l.CharacterId)?.Colors.FirstOrDefault();
                var hex = cc is null ? "" : cc.Center.ToColor().Hex ?? "";
                item = new LineItem
                {
                    LineId = l.LineId,
                    Character = l.CharacterName,
                    Text = l.Text,
                    Voice = l.VoiceName,
                    ColorHex = hex,
                    Time = l.Time
                };
                // New rows go to the top; the oldest beyond 30 are dropped from the end.
                Lines.Insert(0, item);
                while (Lines.Count > 30) Lines.RemoveAt(Lines.Count - 1);
            }
            item.Outcome = OutcomeText(l.Outcome);
            item.Delivery = DeliveryText(l);
            // Latency is only filled when the line reports a stable-to-playback time; a prefetched
            // line is labelled as such even if it was also a cache hit.
            if (l.StableToPlaybackMs is { } ms)
                item.Latency = DiagnosticsViewModel.Ms(ms) + (l.Prefetched ? " (vorab erzeugt)" : l.CacheHit ? " (aus dem Cache)" : "");
            // Every update for a playing line moves the featured line to it; otherwise the first
            // row of a session is featured until a line plays.
            if (l.Outcome.StartsWith("playing", StringComparison.Ordinal) || LastLine is null)
                LastLine = item;
        });
    }

    private static string DeliveryText(SpokenLine l)
    {
        var style = l.Style switch
        {
            Quavefen.Core.Speech.SpeechStyle.Urgent => "dringlich",
            Quavefen.Core.Speech.SpeechStyle.Angry => "wütend",
            Quavefen.Core.Speech.SpeechStyle.Excited => "aufgeregt",
            Quavefen.Core.Speech.SpeechStyle.Sad => "traurig",
            Quavefen.Core.Speech.SpeechStyle.Calm => "ruhig",
            Quavefen.Core.Speech.SpeechStyle.Whisper => "flüsternd",
            _ => null
        };
        // Tempo with two decimals, e.g. 1.1 becomes "1.10×".
        var tempo = $"{l.Tempo:0.00}×";
        // Styles not listed above show only the tempo.
        return style is null ? tempo : style + " · " + tempo;
    }

    /// <summary>
    /// Exact outcomes are translated first; for prefixed ones the text after the prefix is kept,
    /// e.g. "dropped: stale" becomes "verworfen: stale"; anything unknown passes through unchanged.
    /// </summary>
    private static string OutcomeText(string outcome) => outcome switch
    {
        "queued" => "wartet",
        "spoken" => "gesprochen",
        "stopped" => "gestoppt",
        _ when outcome.StartsWith("playing", StringComparison.Ordinal) => "spricht",
        _ when outcome.StartsWith("interrupted: ", StringComparison.Ordinal) =>
            "unterbrochen: " + outcome["interrupted: ".Length..],
        _ when outcome.StartsWith("dropped: ", StringComparison.Ordinal) =>
            "verworfen: " + outcome["dropped: ".Length..],
        _ => outcome
    };

    /// <summary>
    /// Modes without a label fall back to the enum name.
    /// </summary>
    internal static string ModeText(WindowMode mode) => mode switch
    {
        WindowMode.Windowed => "Fenstermodus",
        WindowMode.BorderlessFullscreen => "randloses Vollbild",
        WindowMode.ExclusiveFullscreen => "Vollbild",
        WindowMode.Minimized => "minimiert",
        _ => $"{mode}"
    };

    /// <summary>
    /// Rebuilds every status property from the host each call; nothing here is event-driven, so
    /// values are only as current as the last call.
    /// </summary>
    public void Refresh()
    {
        var host = _main.Host;
        var session = host.Session;
        HasGame = session is not null;
        if (session is not null)
        {
            var g = session.Profile.Identity;
            GameName = g.DisplayName;
            // Parts that are null or empty are skipped, so a game without anti-cheat shows three
            // parts at most.
            GameDetail = string.Join("  ·  ", new[]
            {
                g.ExeName,
                g.Engine,
                session.Window.ResolutionText + " " + ModeText(session.Window.Mode),
                g.AntiCheat is null ? null : "Anti-Cheat: Speicherlesen aus"
            }.Where(x => !string.IsNullOrEmpty(x)));

            var sm = session.Sources;
            // No source with the primary id gives null, which yields the searching label and the
            // "keine Quelle verfügbar" detail.
            var primary = sm.Sources.FirstOrDefault(x => x.Id == sm.PrimaryId);
            SourceName = primary?.Kind switch
            {
                SourceKind.Memory => "Spielspeicher",
                SourceKind.UiAutomation => "UI-Automation-Text",
                SourceKind.Ocr => "Bildschirm-Texterkennung",
                SourceKind.Integration => "Engine-Integration",
                _ => "Wird gesucht…"
            };
            // Every non-primary source is listed after the primary's status; OCR sources get a
            // fixed label instead of their display name.
            var alive = sm.Sources.Where(x => x != primary).Select(x => x.Kind == SourceKind.Ocr ? "OCR-Kontrolle" : x.DisplayName).ToList();
            SourceDetail = primary is null
                ? "keine Quelle verfügbar"
                : primary.Status + (alive.Count > 0 ? "  ·  " + string.Join(", ", alive) : "");
            IsOcr = sm.Ocr is not null;
            // The warning appears only when an OCR source exists and reports blocked capture.
            CaptureWarning = sm.Ocr is { CaptureBlocked: true }
                ? "Windows liefert für dieses Spiel nur schwarze Bilder (geschützter Inhalt oder exklusives " +
                  "Vollbild). Stell das Spiel auf randloses Vollbild oder den Fenstermodus um." : null;
            ToggleText = host.IsPaused ? "Fortsetzen" : "Pausieren";
            ToggleIcon = host.IsPaused ? "\uE768" : "\uE769";
            CanToggle = true;
        }
        else
        {
            // Needing setup takes precedence over the paused state in both title and detail.
            GameName = host.State == HostState.NeedsSetup ? "Einrichtung erforderlich"
                : host.IsPaused ? "Vertonung pausiert" : "Kein Spiel erkannt";
            GameDetail = host.State == HostState.NeedsSetup
                ? "Quavefen braucht sein Sprachmodell, bevor es Spiele vertonen kann."
                : host.IsPaused ? "Die automatische Spielerkennung ist pausiert."
                : "Starte ein Spiel – Quavefen findet es automatisch. Oder wähle sein Fenster aus.";
            SourceName = "-";
            SourceDetail = "";
            IsOcr = false;
            CaptureWarning = null;
            ToggleText = host.IsPaused ? "Fortsetzen" : "Pausieren";
            ToggleIcon = host.IsPaused ? "\uE768" : "\uE769";
            // Without a session, pausing is offered only once a synthesizer exists.
            CanToggle = host.Synth is not null;
        }

        var synth = host.Synth;
        if (synth is not null)
        {
            EngineName = synth.Device == InferenceDevice.Gpu ? "GPU" : "CPU";
            var gpu = synth.GpuStatus;
            // Shows GPU preparation while some parts are not ready, e.g. Ready 3 of Total 5 gives
            // "wird vorbereitet 3/5"; a total of 0 adds nothing.
            var gpuHint = gpu.Total > 0 && gpu.Ready < gpu.Total ? $" · wird vorbereitet {gpu.Ready}/{gpu.Total}" : "";
            EngineDetail = synth.DeviceLabel + gpuHint + (synth.FallbackReason is { } fb ? " · " + fb : "");
        }
        else { EngineName = "-"; EngineDetail = host.State == HostState.NeedsSetup ? "nicht eingerichtet" : "startet"; }

        var lat = host.Metrics.StableToPlayback.Summary();
        var vis = host.Metrics.VisibleToPlayback.Summary();
        // Stable-to-playback medians take precedence; cache-hit timing is shown only when no
        // stable line has been measured.
        if (lat.Count > 0)
        {
            Latency = DiagnosticsViewModel.Ms(lat.Median);
            LatencyDetail = "Zeile stabil → Stimme · p95 " + DiagnosticsViewModel.Ms(lat.P95) +
                (vis.Count > 0 ? " · Bildschirm → Stimme " + DiagnosticsViewModel.Ms(vis.Median) : "");
        }
        else
        {
            var cache = host.Metrics.CacheHitToPlayback.Summary();
            Latency = cache.Count > 0 ? DiagnosticsViewModel.Ms(cache.Median) : "-";
            LatencyDetail = cache.Count > 0 ? "Zeilen aus dem Cache" : "noch keine Zeilen";
        }
    }

    [RelayCommand]
    private void Toggle() => _main.Host.SetPaused(!_main.Host.IsPaused);

    [RelayCommand]
    private void StopGame() => _main.Host.StopSession(false);

    [RelayCommand]
    private void Restart() => _main.Host.RestartSession();

    [RelayCommand]
    private void PickWindow() => App.Current.ShowWindowPicker();

    [RelayCommand]
    private void SetRegion()
    {
        if (_main.Host.Session is { } s) App.Current.ShowRegionSelector(s);
    }

    [RelayCommand]
    private void ExcludeLine(LineItem? line)
    {
        if (line is null || _main.Host.Session is not { } s) return;
        s.ExcludeText(line.Text);
        // Marks the row at once; a later LineUpdated for the same row overwrites this outcome.
        line.Outcome = "wird nicht mehr gesprochen";
        _main.ShowNotice("Dieser Text wird in diesem Spiel nicht mehr gesprochen. Ausgeschlossene Texte findest du unter „Spiele“.");
    }

    [RelayCommand]
    private void OpenCharacters()
    {
        // With a session the character page opens for its game; otherwise the plain characters
        // page is shown.
        if (_main.Host.Session is { } s) _main.OpenCharactersFor(s.Profile.Identity.GameId);
        else _main.NavigateCommand.Execute("characters");
    }
}
