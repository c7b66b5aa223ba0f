using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Quavefen.App.Infrastructure;
using Quavefen.Core.Diagnostics;
using Quavefen.Runtime.Diagnostics;

namespace Quavefen.App.ViewModels;

/// <summary>
/// The diagnostics page: save a basic report, record an extended one, the saved reports, and the
/// latency figures and subtitle sources of the running session.
/// </summary>
public sealed partial class DiagnosticsViewModel : ObservableObject
{
    private readonly MainViewModel _main;

    public DiagnosticsViewModel(MainViewModel main) => _main = main;

    private DiagnosticsService Service => _main.Diagnostics;

    public ObservableCollection<ReportRow> Reports { get; } = [];
    public ObservableCollection<MetricRow> Metrics { get; } = [];
    public ObservableCollection<SourceRow> Sources { get; } = [];
    /// <summary>A finished recording's images, to be checked before it is saved.</summary>
    public ObservableCollection<SampleItem> Samples { get; } = [];

    [ObservableProperty] private ReportRow? _selectedReport;
    [ObservableProperty] private bool _includeSamples;
    [ObservableProperty] private bool _isRecording;
    [ObservableProperty] private bool _hasRecording;
    [ObservableProperty] private string _recordingText = "Keine Aufzeichnung";
    [ObservableProperty] private string? _status;

    /// <summary>Milliseconds as the pages show them: "85 ms", "1,2 s".</summary>
    public static string Ms(double ms) =>
        double.IsNaN(ms) ? "-" : ms < 1000 ? ms.ToString("0", CultureInfo.CurrentCulture) + " ms" : (ms / 1000).ToString("0.0", CultureInfo.CurrentCulture) + " s";

    public void Refresh()
    {
        var m = _main.Host.Metrics;
        // The order of this array is the order of the rows on the page.
        var rows = new (string Stage, Stat Stat)[]
        {
            ("Text erkannt", m.Detection), ("Zeile stabil", m.Stabilization), ("Sprecher zugeordnet", m.SpeakerAssignment),
            ("Erste Audiodaten", m.TtsFirstAudio), ("Zeile stabil → Stimme", m.StableToPlayback), ("Bildschirm → Stimme", m.VisibleToPlayback),
            ("Aus dem Cache → Stimme", m.CacheHitToPlayback), ("Bildaufnahme", m.CaptureMs), ("Texterkennung", m.OcrMs),
        };
        Metrics.Clear();
        foreach (var (stage, stat) in rows)
            if (stat.Summary() is { Count: > 0 } s)
                Metrics.Add(new MetricRow(stage, Ms(s.Median), Ms(s.P95), s.Count.ToString("N0", CultureInfo.CurrentCulture)));
        Sources.Clear();
        // Without a running session the sources list stays empty.
        if (_main.Host.Session is { } session)
            foreach (var source in session.Sources.Sources)
                Sources.Add(new SourceRow(source.DisplayName, source.Kind.ToString(), source.Health.ToString(),
                    Redactor.Text(source.Status), source.Id == session.Sources.PrimaryId));
        // Also updates the recording state, so one call refreshes the whole page.
        OnRecordingChanged();
    }

    public void ReloadReports()
    {
        Reports.Clear();
        foreach (var r in Service.List()) Reports.Add(new ReportRow(r));
    }

    public void OnRecordingChanged()
    {
        var rec = Service.Recording;
        // IsRecording and HasRecording are never both true; with no recording both are false.
        IsRecording = rec is { IsRunning: true };
        HasRecording = rec is { IsRunning: false };
        RecordingText = rec is null ? "Keine Aufzeichnung"
            : rec.IsRunning ? $"Aufzeichnung läuft seit {rec.Elapsed:mm\\:ss}"
            : $"Aufgezeichnet: {rec.Elapsed:mm\\:ss} – speichern oder verwerfen";
        // Samples are shown only for a finished recording; while one is running or none exists,
        // the list is emptied.
        var samples = rec is { IsRunning: false } ? rec.Samples : [];
        // Comparing counts avoids decoding every PNG again on each refresh; the items are rebuilt
        // only when the number of samples differs.
        if (samples.Count == Samples.Count) return;
        Samples.Clear();
        foreach (var s in samples)
            Samples.Add(new SampleItem { Id = s.Id, Image = SampleItem.Png(s.Png),
                Caption = $"Ausschnitt {s.Id} · {s.Time:HH:mm:ss}" + (s.MaskedWords > 0 ? $" · {s.MaskedWords} Wörter verdeckt" : "") });
    }

    [RelayCommand]
    private void SaveReport()
    {
        // Only the file name of the saved path is shown; an error message is redacted before it
        // reaches the status line.
        try { Status = "Gespeichert: " + Path.GetFileName(Service.SaveBasicReport()); }
        catch (Exception ex) { AppLog.Error("report", ex); Status = "Der Bericht konnte nicht gespeichert werden: " + Redactor.Text(ex.Message); }
    }

    [RelayCommand]
    private void StartRecording()
    {
        // A finished recording that was neither saved nor discarded is dropped before a new one
        // starts.
        if (Service.Recording is { IsRunning: false }) Service.DiscardExtended();
        Service.StartExtended(IncludeSamples);
        OnRecordingChanged();
    }

    [RelayCommand]
    private void StopRecording() => Service.StopExtended(RecordingStopReason.UserStop);

    [RelayCommand]
    private void SaveRecording()
    {
        try { Status = "Gespeichert: " + Path.GetFileName(Service.SaveExtended()); }
        catch (Exception ex) { AppLog.Error("extended report", ex); Status = "Die Aufzeichnung konnte nicht gespeichert werden: " + Redactor.Text(ex.Message); }
        // Runs after a failed save too, so the display follows the service's state either way.
        OnRecordingChanged();
    }

    [RelayCommand]
    private void DiscardRecording()
    {
        Service.DiscardExtended();
        OnRecordingChanged();
    }

    [RelayCommand]
    private void OpenReport(ReportRow? row)
    {
        // An explicit row takes precedence over the selection; with neither, nothing opens.
        if ((row ?? SelectedReport) is { } r) App.Current.ShowReport(r.Info.Path);
    }

    [RelayCommand]
    private void DeleteReport(ReportRow? row)
    {
        // Same rule as OpenReport: the row argument first, then the selection, else nothing.
        if ((row ?? SelectedReport) is not { } r) return;
        if (!Dialogs.Confirm("Bericht löschen?", $"„{r.Name}“ wird gelöscht.", "Löschen", danger: true)) return;
        Service.Delete(r.Info.Path);
        ReloadReports();
    }

    [RelayCommand]
    private void OpenFolder() => App.OpenFolder(Service.Folder);
}
