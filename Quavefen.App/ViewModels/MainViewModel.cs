/*
 * Holds the main window's shared state: it builds each page view model with itself as the shared
 * parent, forwards host and diagnostics events to those pages and recomputes the status texts in
 * Refresh. Event handlers can run on other threads, so each is routed through Ui before it touches
 * bound properties. A 500 ms timer calls Refresh even without events, and a second timer clears a
 * shown notice after 8 s. PredubOption wraps engine info as a selectable entry that starts chosen
 * when recommended.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Quavefen.Runtime;
using Quavefen.Runtime.Diagnostics;
using Quavefen.Runtime.Packs;
using Quavefen.Runtime.Predub;

namespace Quavefen.App.ViewModels;

/// <summary>
/// ViewModel des Hauptfensters: Navigation, gemeinsamer Laufzeit-Zustand und
/// die Unterseiten.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
	/// <summary>
	/// Periodic poll so GPU preparation progress and the recording clock keep advancing between
	/// events.
	/// </summary>
	private readonly DispatcherTimer _timer;
	/// <summary>
	/// Acts as a one-shot: its tick clears Notice and stops the timer until ShowNotice starts it
	/// again.
	/// </summary>
	private readonly DispatcherTimer _noticeTimer;

	public QuavefenHost Host { get; }
	public DiagnosticsService Diagnostics { get; }

	public HomeViewModel Home { get; }
	public CharactersViewModel Characters { get; }
	public GamesViewModel Games { get; }
	public SettingsViewModel Settings { get; }
	public DiagnosticsViewModel DiagnosticsPage { get; }
	public UpdatesViewModel Updates { get; }

	public string Version => ReportWriter.AppVersion;

	/// <summary>Einrichtung erforderlich – das Fenster zeigt den Einrichtungsassistenten.</summary>
	public event Action? SetupRequested;

	[ObservableProperty] private object _currentPage;
	[ObservableProperty] private string _page = "home";

	[ObservableProperty] private string _stateText = "Startet…";
	[ObservableProperty] private string _stateKind = "starting";
	[ObservableProperty] private string _engineText = "Sprach-Engine startet";
	[ObservableProperty] private bool _engineOnGpu;
	[ObservableProperty] private bool _isRecording;
	[ObservableProperty] private string _recordingText = "";
	[ObservableProperty] private string? _notice;
	[ObservableProperty] private bool _needsSetup;

	public MainViewModel(QuavefenHost host, DiagnosticsService diagnostics)
	{
		Host = host;
		Diagnostics = diagnostics;
		Home = new HomeViewModel(this);
		Characters = new CharactersViewModel(this);
		Games = new GamesViewModel(this);
		Settings = new SettingsViewModel(this);
		DiagnosticsPage = new DiagnosticsViewModel(this);
		Updates = new UpdatesViewModel(this);
		_currentPage = Home;

		// Each subscription goes through Ui so the pages and bound properties only change on the
		// dispatcher thread.
		host.StateChanged += _ => Ui(Refresh);
		host.SessionStarted += s => Ui(() =>
		{
			Home.OnSessionStarted(s);
			Characters.OnSessionChanged();
			Refresh();
		});
		// Games is reloaded when a session ends, and every session handler finishes with Refresh
		// so the status bar matches the new host state.
		host.SessionEnded += () => Ui(() =>
		{
			Home.OnSessionEnded();
			Characters.OnSessionChanged();
			Games.Reload();
			Refresh();
		});
		host.Notice += m => Ui(() => ShowNotice(m));
		diagnostics.RecordingChanged += () => Ui(() => { DiagnosticsPage.OnRecordingChanged(); Refresh(); });
		diagnostics.ReportsChanged += () => Ui(DiagnosticsPage.ReloadReports);
		host.Predub.Changed += p => Ui(() => Games.OnPredubChanged(p));
		host.Predub.Scripts.Saved += _ => Ui(Games.RefreshPredub);
		host.VoicePacks.OfferAvailable += (_, offer) => Ui(() =>
		{
			Home.OnPackOffer(offer);
			// Auch bei minimiertem Fenster bemerkbar machen.
			var name = string.IsNullOrEmpty(offer.GameName) ? offer.Game : offer.GameName;
			App.Current.NotifyInBackground(
				offer.IsUpdate ? "Sprachpaket-Update verfügbar" : "Sprachpaket verfügbar",
				offer.IsUpdate
					? $"Das Sprachpaket für {name} hat eine neue Version ({offer.Lines:N0} Sätze, {offer.SizeText}). Öffne Quavefen, um es zu aktualisieren."
					: $"Für {name} gibt es ein Sprachpaket ({offer.Lines:N0} Sätze, {offer.SizeText}). Öffne Quavefen, um es zu laden.");
		});
		host.VoicePacks.Changed += p => Ui(() => { Home.OnPackProgress(p); Games.RefreshPacks(); });
		// Fertig geladenes Stimmenpaket taucht als Charakter auf – die Seite eben aktualisieren
		host.VoicePacks.PacksChanged += _ => Ui(() => { Characters.Reload(); Games.RefreshPacks(); });

		// The dispatcher passed here is the application's, so Refresh runs on the UI thread.
		_timer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background,
			(_, _) => Refresh(), System.Windows.Application.Current.Dispatcher);
		_noticeTimer = new DispatcherTimer(TimeSpan.FromSeconds(8), DispatcherPriority.Background,
			(_, _) => { Notice = null; _noticeTimer.Stop(); }, System.Windows.Application.Current.Dispatcher);
		// This DispatcherTimer constructor overload starts the timer at once, so the notice timer
		// is stopped until a notice is shown.
		_noticeTimer.Stop();
		_timer.Start();
	}

	/// <summary>
	/// Runs the action directly on the UI thread and otherwise queues it with BeginInvoke without
	/// waiting for it. When Application.Current is null, the action is not run.
	/// </summary>
	public static void Ui(Action a)
	{
		var d = System.Windows.Application.Current?.Dispatcher;
		if (d is null) return;
		if (d.CheckAccess()) a();
		else d.BeginInvoke(a);
	}

	[RelayCommand]
	private void Navigate(string? page)
	{
		// Page keeps the string as passed, while any value without a matching case shows Home.
		Page = page!;
		CurrentPage = page switch
		{
			"characters" => Characters,
			"games" => Games,
			"settings" => Settings,
			"diagnostics" => DiagnosticsPage,
			"updates" => Updates,
			_ => Home,
		};
		// Each opened page reloads so it shows current data instead of what it held when last
		// visible.
		if (CurrentPage is CharactersViewModel) Characters.Reload();
		if (CurrentPage is GamesViewModel) Games.Reload();
		if (CurrentPage is DiagnosticsViewModel) DiagnosticsPage.ReloadReports();
		if (CurrentPage is SettingsViewModel) Settings.Reload();
	}

	/// <summary>„Charaktere für X aktualisieren" – Startseite, Sichern-Dialog, Titelleiste.</summary>
	public void OpenCharactersFor(string? gameId)
	{
		// Navigating first reloads the character list before Select is applied to it.
		Navigate("characters");
		Characters.Select(gameId);
	}

	[RelayCommand]
	private void OpenSetup() => SetupRequested?.Invoke();

	[RelayCommand]
	private void DismissNotice() => Notice = null;

	public void ShowNotice(string text)
	{
		Notice = text;
		// Stopping before starting restarts the full 8 s, so a newer notice is not cleared early
		// by an older countdown.
		_noticeTimer.Stop();
		_noticeTimer.Start();
	}

	public void Refresh()
	{
		var host = Host;
		// Host.State is read again inside the switch and elsewhere, so it is not captured once for
		// the whole update.
		NeedsSetup = host.State == HostState.NeedsSetup;

		(StateKind, StateText) = host.State switch
		{
			HostState.Starting => ("starting", "Startet…"),
			HostState.NeedsSetup => ("setup", "Einrichtung erforderlich"),
			HostState.Ready when host.IsPaused => ("paused", "Pausiert"),
			HostState.Ready => ("idle", "Wartet auf ein Spiel"),
			HostState.Dubbing => ("dubbing", "Vertont " + host.Session?.Profile.Identity.DisplayName),
			HostState.Paused => ("paused", "Pausiert"),
			HostState.Error => ("error", "Fehler: " + host.StateDetail),
			_ => ("idle", host.State.ToString()),
		};

		// Engine-Status
		var synth = host.Synth;
		if (synth is not null)
		{
			EngineOnGpu = synth.Device == Quavefen.Tts.Articulino.InferenceDevice.Gpu;
			var st = synth.GpuStatus;
			// Example: on GPU with GpuStatus (3, 10) the text is "GPU wird vorbereitet (3/10)". At
			// (10, 10), or with a total of 0, DeviceLabel is shown.
			EngineText = EngineOnGpu && st.Item2 > 0 && st.Item1 < st.Item2
				? $"GPU wird vorbereitet ({st.Item1}/{st.Item2})"
				: synth.DeviceLabel;
		}
		else
		{
			EngineText = NeedsSetup ? "Sprachmodell nicht eingerichtet" : "Sprach-Engine startet";
		}

		// Diagnoseaufnahme
		var rec = Diagnostics.Recording;
		// Three cases: no recording gives empty text, a running one shows the elapsed time as
		// mm:ss, for example 01:05, and a finished one asks the user to review and save.
		IsRecording = rec is not null && rec.IsRunning;
		RecordingText = rec is null ? ""
			: rec.IsRunning ? $"Diagnose-Aufnahme {rec.Elapsed:mm\\:ss}"
			: "Diagnose aufgezeichnet – prüfen und speichern";

		// Aktiven Unterseiten-VM kurz auffrischen
		Home.Refresh();
		// Home is refreshed on every call, the diagnostics page only while it is visible.
		if (CurrentPage is DiagnosticsViewModel) DiagnosticsPage.Refresh();

		App.Current.UpdateShell(this);
	}

	/// <summary>
	/// Only the timers are stopped, and the event handlers attached to the host and diagnostics
	/// stay registered.
	/// </summary>
	public void Dispose()
	{
		_timer.Stop();
		_noticeTimer.Stop();
	}
}

// ---------- Predub ----------------------------------------------------------

/// <summary>Eine wählbare Sprachmodell-Art beim Predub.</summary>
public sealed partial class PredubOption : ObservableObject
{
	private readonly PredubEngineInfo _info;
	private readonly bool _installed;

	public PredubOption(PredubEngineInfo info, bool installed, bool recommended)
	{
		_info = info;
		_installed = installed;
		Recommended = recommended;
		// The backing field is set directly, so the initial choice raises no change notification.
		_isChosen = recommended;
	}

	public string Id => _info.Id;
	public string Name => _info.Name;
	public string Summary => _info.Summary;
	public bool Recommended { get; }
	[ObservableProperty] private bool _isChosen;

	/// <summary>
	/// A null model is checked before the installed flag. Example: 2,400,000,000 bytes gives 2.4
	/// with the invariant culture, which becomes "2,4 GB Download im Hintergrund" after the dot is
	/// replaced.
	/// </summary>
	public string SizeText =>
		_info.Model is null ? "kein Download"
		: _installed ? "bereits installiert"
		: System.FormattableString.Invariant($"{_info.DownloadBytes / 1e9:0.0} GB Download im Hintergrund").Replace('.', ',');
}
