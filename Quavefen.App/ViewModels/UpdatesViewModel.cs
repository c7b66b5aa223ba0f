/*
 * Drives the update page on top of AppUpdater. Start finds out whether this copy can update at all
 * and whether a finished download still awaits a restart, then arms the automatic checks. Check,
 * Download and Install form a chain gated by CanUpdate, CanDownload and CanInstall, while Busy and
 * Downloading keep checks and downloads from overlapping. Settings for automatic checks are read
 * from and written to the host settings on each access. Failures are shown in Status, with the
 * exception message passed through Redactor.Text, and are not rethrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Linq;
using Quavefen.App.Infrastructure;
using Quavefen.Core.Diagnostics;
using Quavefen.Core.Settings;
using Quavefen.Runtime.Diagnostics;

namespace Quavefen.App.ViewModels;

/// <summary>Sucht nach Programm-Updates, zeigt Versionen und Release Notes und stößt Downloads an.</summary>
public sealed partial class UpdatesViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private readonly AppUpdater _updater = new();
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private CancellationTokenSource? _download;
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    [ObservableProperty] private string _installedVersion = ReportWriter.AppVersion;
    [ObservableProperty] private string _status = "Noch nicht gesucht.";
    [ObservableProperty] private string? _availableVersion;
    [ObservableProperty] private string? _releaseNotes;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private bool _downloading;
    [ObservableProperty] private bool _canDownload;
    [ObservableProperty] private bool _canInstall;
    [ObservableProperty] private bool _canUpdate = true;
    [ObservableProperty] private string? _lastCheck;

    public UpdatesViewModel(MainViewModel main)
    {
        _main = main;
        // Repeats every six hours, but only runs while AutoCheck is on.
        _timer = new(System.Windows.Threading.DispatcherPriority.Background) { Interval = CheckInterval };
        _timer.Tick += async (_, _) => await AutoCheckAsync();
    }

    /// <summary>
    /// Re-read on every use, so a changed feed URL takes effect at once; AppUpdater builds a new
    /// manager and forgets its result when the text differs.
    /// </summary>
    private string Feed => string.IsNullOrEmpty(_main.Host.Settings.Current.UpdateFeedUrl)
        ? "https://downloads.example/releases"
        : _main.Host.Settings.Current.UpdateFeedUrl;

    public string FeedText => Feed;

    public string NavText => AvailableVersion is null ? "Updates" : "Updates •";

    /// <summary>
    /// NavText is computed, so its change has to be raised by hand.
    /// </summary>
    partial void OnAvailableVersionChanged(string? value) => OnPropertyChanged(nameof(NavText));

    public bool AutoCheck
    {
        get => _main.Host.Settings.Current.AutoCheckUpdates;
        set
        {
            // Skips the settings write and the timer toggle when nothing changes.
            if (value == AutoCheck) return;
            _main.Host.Settings.Update(s => s.AutoCheckUpdates = value);
            OnPropertyChanged();
            // Switching on at runtime waits a full interval; only Start schedules the early first
            // check.
            if (value) _timer.Start(); else _timer.Stop();
        }
    }

    public bool CheckVoicePacks
    {
        get => _main.Host.Settings.Current.CheckVoicePacks;
        set
        {
            if (value == CheckVoicePacks) return;
            _main.Host.Settings.Update(s => s.CheckVoicePacks = value);
            OnPropertyChanged();
        }
    }

    public void Start()
    {
        try
        {
            // Any exception here lands in the catch below, which turns updates off for the session
            // and skips the timers.
            CanUpdate = _updater.IsInstalled(Feed);
            InstalledVersion = _updater.InstalledVersion(Feed) ?? ReportWriter.AppVersion;
            if (!CanUpdate)
            {
                Status = "Diese Kopie ist nicht installiert (portable oder Entwicklerversion) und kann sich nicht selbst aktualisieren. Lade den Installer von downloads.example.";
            }
            else if (_updater.PendingRestart(Feed) is { } pending)
            {
                // Voriger Lauf hat geladen, aber nicht mehr neu gestartet: jetzt bereit machen.
                AvailableVersion = pending;
                // Install works without a check, because ApplyOnExit falls back to the pending
                // release when nothing is available.
                CanInstall = true;
                Status = $"Version {pending} ist heruntergeladen und wird beim nächsten Start installiert.";
            }
        }
        catch (Exception ex)
        {
            Status = "Update-Funktion nicht verfügbar: " + Redactor.Text(ex.Message);
            CanUpdate = false;
            return;
        }
        if (AutoCheck)
        {
            _timer.Start();
            // Erste Prüfung mit etwas Abstand zum Start.
            var first = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(20) };
            // One-shot: the timer stops itself, so the first check comes about 20 s after Start
            // and later ones every six hours.
            first.Tick += async (_, _) => { first.Stop(); await AutoCheckAsync(); };
            first.Start();
        }
    }

    private async Task AutoCheckAsync()
    {
        // Skipped while a manual check or a download runs.
        if (!AutoCheck || Busy || Downloading) return;
        var before = AvailableVersion;
        await CheckCoreAsync(quiet: true);
        // The notice appears only when the version differs from the one shown before, so repeated
        // checks of the same release stay silent.
        if (AvailableVersion != null && AvailableVersion != before)
            _main.ShowNotice($"Quavefen {AvailableVersion} ist verfügbar. Unter „Updates“ installieren.");
    }

    [RelayCommand]
    private Task Check() => CheckCoreAsync(quiet: false);

    private async Task CheckCoreAsync(bool quiet)
    {
        // Without an installation every check is a no-op.
        if (!CanUpdate || Busy) return;
        Busy = true;
        if (!quiet) Status = "Suche nach Updates…";
        try
        {
            // The check runs off the UI thread; ConfigureAwait(true) returns here so the
            // properties below change on the dispatcher.
            var info = await Task.Run(() => _updater.CheckAsync(Feed)).ConfigureAwait(true);
            LastCheck = $"Zuletzt gesucht: {DateTime.Now:g}";
            if (info is null)
            {
                AvailableVersion = null;
                ReleaseNotes = null;
                CanDownload = CanInstall = false;
                Status = $"Quavefen ist aktuell ({InstalledVersion}).";
                return;
            }
            var target = info.TargetFullRelease;
            AvailableVersion = target.Version.ToString();
            ReleaseNotes = string.IsNullOrWhiteSpace(target.NotesMarkdown) ? null : target.NotesMarkdown.Trim();
            // Wurde bereits geladen (Update am Ende verpasst), braucht es
            // keinen erneuten Download mehr, nur den Neustart.
            CanDownload = !_updater.Downloaded;
            // AppUpdater resets Downloaded whenever a check reports a target version other than
            // the previous one.
            CanInstall = _updater.Downloaded;
            // Deltas count when present, else the full package; deltas of 3 MB and 2 MB give
            // 5,242,880 bytes, which shows as "5 MB".
            var bytes = info.DeltasToTarget is { Length: > 0 } deltas ? deltas.Sum(d => d.Size) : target.Size;
            Status = $"Version {AvailableVersion} ist verfügbar ({bytes / 1_048_576d:N0} MB{(info.DeltasToTarget is { Length: > 0 } ? ", nur die Änderungen" : "")}).";
        }
        catch (Exception ex)
        {
            Status = "Update-Server nicht erreichbar: " + Redactor.Text(ex.Message);
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private async Task Download()
    {
        if (!CanDownload || Downloading) return;
        Downloading = true;
        // Stays off during the download and comes back after a cancel or a failure.
        CanDownload = false;
        Progress = 0;
        Status = $"Lade Version {AvailableVersion}…";
        // CancelDownload always cancels the token of the latest download.
        _download = new();
        try
        {
            // Progress values reach Progress through MainViewModel.Ui.
            await Task.Run(() => _updater.DownloadAsync(Feed, p => MainViewModel.Ui(() => Progress = p), _download.Token)).ConfigureAwait(true);
            CanInstall = true;
            Status = $"Version {AvailableVersion} ist bereit. Quavefen startet zum Installieren kurz neu.";
        }
        catch (OperationCanceledException)
        {
            Status = "Download abgebrochen.";
            CanDownload = true;
        }
        catch (Exception ex)
        {
            Status = "Download fehlgeschlagen: " + Redactor.Text(ex.Message);
            CanDownload = true;
        }
        finally
        {
            Downloading = false;
        }
    }

    [RelayCommand]
    private void CancelDownload() => _download?.Cancel();

    [RelayCommand]
    private void Install()
    {
        if (!CanInstall) return;
        // Asks only while a session is running; declining leaves everything as it was.
        if (_main.Host.Session is not null && !Dialogs.Confirm("Jetzt aktualisieren?",
                "Gerade wird ein Spiel vertont. Quavefen beendet sich für das Update kurz und startet danach von selbst wieder.",
                "Aktualisieren", danger: false)) return;
        try
        {
            // Velopack waits for this process to end before it installs and restarts, so the app
            // has to exit right after.
            _updater.ApplyOnExit(Feed);
            App.Current.ExitApp();
        }
        catch (Exception ex)
        {
            // On failure the app stays open and Install can be tried again.
            Status = "Update konnte nicht gestartet werden: " + Redactor.Text(ex.Message);
        }
    }
}
