/*
 * Backs the settings page for pre-dubbing engines. It builds one row per engine in
 * PredubEngines.All, and Refresh copies the current settings, install progress, the device
 * recommendation and benchmark results into those rows and the summary texts. The commands change
 * settings or call the engine service, and most then call Refresh. Changed events from the engines
 * are passed through MainViewModel.Ui before Refresh runs. The _loading flag stops the Auto and
 * Device change handlers from writing settings while Refresh is only reading them in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Quavefen.App.Infrastructure;
using Quavefen.Core.Diagnostics;
using Quavefen.Core.Settings;
using Quavefen.Runtime;
using Quavefen.Runtime.Predub;

namespace Quavefen.App.ViewModels;

/// <summary>One row in the engine list: the engine, its install state, whether this device
/// recommends it and the resulting active/select rules.</summary>
public sealed partial class PredubEngineRow : ObservableObject
{
    public PredubEngineRow(PredubEngineInfo info)
    {
        Info = info;
        _status = string.Empty;
    }

    public PredubEngineInfo Info { get; }

    public string Id => Info.Id;

    public string Name => Info.Name;

    public string Summary => Info.Summary;

    /// <summary>Quality dots, e.g. "●●○".</summary>
    public string QualityDots => new string('●', Info.Quality) + new string('○', 3 - Info.Quality);

    public string License => "Lizenz: " + Info.License;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isRecommended;

    [ObservableProperty]
    private bool _installed;

    [ObservableProperty]
    private bool _installing;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private string _status;

    [ObservableProperty]
    private bool _canDownload;

    [ObservableProperty]
    private bool _canRemove;
}

public sealed partial class PredubEnginesViewModel : ObservableObject
{
    private readonly QuavefenHost _host;
    /// <summary>
    /// True only while Refresh runs, so the property-changed hooks below can tell loading from user
    /// edits.
    /// </summary>
    private bool _loading;

    public PredubEnginesViewModel(QuavefenHost host)
    {
        _host = host;
        foreach (var info in PredubEngines.All)
        {
            Rows.Add(new PredubEngineRow(info));
        }

        Engines.Changed += () => MainViewModel.Ui(Refresh);
        Refresh();
    }

    public bool GpuAvailable
    {
        get
        {
            var snapshot = _host.System;
            // True only when a system snapshot exists and SystemInfo.BestGpu picks a GPU from it.
            return snapshot is not null && Quavefen.Platform.Hardware.SystemInfo.BestGpu(snapshot.Gpus) is not null;
        }
    }

    private PredubEngines Engines => _host.Predub.Engines;

    public ObservableCollection<PredubEngineRow> Rows { get; } = new();

    [ObservableProperty]
    private bool _auto;

    [ObservableProperty]
    private string _recommendationText = string.Empty;

    [ObservableProperty]
    private string _activeText = string.Empty;

    [ObservableProperty]
    private string? _testStatus;

    [ObservableProperty]
    private bool _testing;

    [ObservableProperty]
    private string _device = "auto";

    /// <summary>Re-reads settings, install states and benchmark results into the rows.</summary>
    public void Refresh()
    {
        // Assigning Auto and Device below raises OnAutoChanged and OnDeviceChanged, which return
        // early while this is set.
        _loading = true;
        var settings = _host.Settings.Current;
        var active = Engines.Selected;
        var (recommended, advice) = Engines.Recommendation();

        // Auto mode is exactly the literal setting "auto", and any other value names an engine id.
        Auto = settings.PredubEngine == "auto";
        Device = settings.PredubDevice;

        foreach (var row in Rows)
        {
            var id = row.Id;
            var install = Engines.InstallState(id);
            row.Installed = Engines.IsInstalled(id);
            row.Installing = install is not null && install.Running;
            row.Progress = install?.Fraction ?? 0;
            row.IsRecommended = id == recommended;
            // In auto mode no row is marked selected, even the engine that is actually active.
            row.IsSelected = !Auto && settings.PredubEngine == id;
            // Engines without a Model can never be downloaded or removed, and removal is also held
            // back while pre-dubbing is busy.
            row.CanDownload = !row.Installed && !row.Installing && row.Info.Model is not null;
            row.CanRemove = row.Installed && row.Info.Model is not null && !_host.Predub.IsBusy;
            // Status is computed last because StatusFor reads the Installed flag set just above.
            row.Status = StatusFor(row, install);
        }

        RecommendationText = "Empfehlung für diesen PC: " + PredubEngines.Info(recommended).Name + ". " + advice;
        var activeInfo = PredubEngines.Info(active);
        // The active engine comes from Engines.Selected, so in auto mode it can differ from every
        // row's IsSelected.
        ActiveText = "Vorab vertont wird mit " + activeInfo.Name + (Engines.UseGpu(active) ? " (Klang auf der Grafikkarte)." : ".");
        Testing = Engines.IsBenchmarking;
        _loading = false;
    }

    private string StatusFor(PredubEngineRow row, EngineInstallState? install)
    {
        var id = row.Id;
        // A running install shows only its own progress text, hiding size and benchmark details.
        if (install is not null && install.Running)
        {
            return install.Text;
        }

        var parts = new List<string>();
        if (row.Installed)
        {
            var model = row.Info.Model;
            if (model is not null)
            {
                // Formatting with the invariant culture and then swapping the dot gives a German
                // decimal comma on any system culture, e.g. 1_234_000_000 bytes becomes
                // "Installiert (1,2 GB)".
                parts.Add(FormattableString.Invariant($"Installiert ({model.DownloadSize / 1_000_000_000.0:0.0} GB)").Replace('.', ','));
            }
            else
            {
                parts.Add("Immer verfügbar");
            }

            var cpu = Engines.Result(id, "cpu");
            var gpu = Engines.Result(id, "directml");
            if (cpu is null && gpu is null)
            {
                parts.Add("noch nicht getestet");
            }

            // The GPU result is listed before the CPU result, and a missing result is skipped.
            foreach (var item in new[] { gpu, cpu })
            {
                if (item is null)
                {
                    continue;
                }

                var deviceLabel = item.Device == "directml" ? "Grafikkarte" : "Prozessor";
                parts.Add(item.Error is null
                    ? $"{deviceLabel}: 1 Stunde Dialog dauert etwa " + PredubEngines.Hours(item.Rtf)
                    : $"{deviceLabel}: Test fehlgeschlagen ({item.Error})");
            }
        }
        else
        {
            // A failed install shows its step text with the error, and an unfinished download with
            // some progress shows just the step text.
            if (install?.Error is { } installError)
            {
                parts.Add(install.Text + ": " + installError);
            }
            else if (install is not null && install.Fraction > 0)
            {
                parts.Add(install.Text);
            }

            parts.Add(FormattableString.Invariant($"{row.Info.DownloadBytes / 1_000_000_000.0:0.0} GB Download").Replace('.', ','));
            if (row.Info.MinMemoryGb > 0)
            {
                parts.Add($"braucht {row.Info.MinMemoryGb} GB RAM");
            }
        }

        return string.Join(" · ", parts);
    }

    [RelayCommand]
    private void Select(string id)
    {
        // Selecting an engine that is not installed is ignored, so the setting only ever names an
        // installed engine through this path.
        if (!Engines.IsInstalled(id))
        {
            return;
        }

        _host.Settings.Update(settings => settings.PredubEngine = id);
        Refresh();
    }

    [RelayCommand]
    private void Download(string id)
    {
        Engines.StartInstall(id);
        Refresh();
    }

    [RelayCommand]
    private void Pause(string id)
    {
        Engines.CancelInstall(id);
    }

    [RelayCommand]
    private void Remove(string id)
    {
        var info = PredubEngines.Info(id);
        if (!Dialogs.Confirm(
                info.Name + " entfernen?",
                "Die Modelldateien werden gelöscht. Bereits vorab vertonte Sätze bleiben erhalten und werden weiter abgespielt.",
                "Entfernen",
                false,
                "Abbrechen"))
        {
            return;
        }

        // Remove returns false when the engine is in use, and the user is told to pause
        // pre-dubbing first.
        if (!Engines.Remove(id))
        {
            TestStatus = info.Name + " vertont gerade. Halte die Vorab-Vertonung an, um das Modell zu entfernen.";
            return;
        }

        // If the removed engine was the chosen one, the setting falls back to "auto" so it does
        // not point at a missing model.
        if (_host.Settings.Current.PredubEngine == id)
        {
            _host.Settings.Update(s => s.PredubEngine = "auto");
        }

        Refresh();
    }

    /// <summary>Benchmarks every installed engine.</summary>
    [RelayCommand]
    private async Task Test()
    {
        // Does nothing while a test is already running or while pre-dubbing is busy.
        if (Testing || _host.Predub.IsBusy)
        {
            return;
        }

        Testing = true;

        try
        {
            // ToList fixes the set of installed rows at the start, so later changes to Installed
            // do not alter which engines are tested.
            foreach (var row in Rows.Where(r => r.Installed).ToList())
            {
                // Engines are benchmarked one after another, and each progress report is written
                // to TestStatus.
                await Engines.BenchAsync(row.Id, new Progress<string>(p => TestStatus = p), CancellationToken.None);
            }

            TestStatus = "Gerätetest abgeschlossen.";
        }
        catch (Exception ex)
        {
            AppLog.Error("predub device test", ex);
            // The full exception goes to the log, while the user sees only the message after
            // Redactor.Text.
            TestStatus = "Gerätetest fehlgeschlagen: " + Redactor.Text(ex.Message);
        }
        finally
        {
            // Runs on success and failure alike, so Testing is always cleared and the rows show
            // any new results.
            Testing = false;
            Refresh();
        }
    }

    partial void OnAutoChanged(bool value)
    {
        // Unchecking Auto writes nothing, because the setting only leaves "auto" when a row is
        // chosen through Select.
        if (_loading || !value)
        {
            return;
        }

        _host.Settings.Update(settings => settings.PredubEngine = "auto");
        Refresh();
    }

    partial void OnDeviceChanged(string value)
    {
        if (_loading)
        {
            return;
        }

        // Any device value other than "cpu" or "gpu" is stored as "auto".
        _host.Settings.Update(settings => settings.PredubDevice = value is "cpu" or "gpu" ? value : "auto");
        Refresh();
    }
}
