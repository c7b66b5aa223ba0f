/*
 * Runs the first-run setup wizard as a numbered step that the Next, Back and Retry commands move,
 * with work started as certain steps are entered. Hardware details are read from the host once, in
 * the constructor. Entering Download installs the model files and, on success, moves on to
 * Benchmark by itself. Benchmark measures the backends and starts the speech engine. Leaving the
 * Predub step for Done stores the chosen background engine. Finish saves the settings and raises
 * Finished, while Busy blocks Back during async work and _cts links a running download to Cancel.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics;
using System.IO;
using Quavefen.App.Infrastructure;
using Quavefen.Core.Diagnostics;
using Quavefen.Core.Speakers;
using Quavefen.Core.Voices;
using Quavefen.Platform.Hardware;
using Quavefen.Runtime;
using Quavefen.Runtime.Predub;
using Quavefen.Tts.Models;

namespace Quavefen.App.ViewModels;

public sealed partial class OnboardingViewModel : ObservableObject
{
    private readonly QuavefenHost _host;
    /// <summary>
    /// A new source is created by each DownloadAsync run, so Cancel reaches only the latest
    /// download; the benchmark never uses it.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Next adds one to Step and Back mostly subtracts one, so these values must stay consecutive
    /// and in wizard order.
    /// </summary>
    public const int Welcome = 0;
    public const int Hardware = 1;
    public const int Download = 2;
    public const int Benchmark = 3;
    public const int VoiceTest = 4;
    public const int Predub = 5;
    public const int Done = 6;

    /// <summary>
    /// This exact text is appended while the engine starts and later removed with Replace, so both
    /// uses must share this constant.
    /// </summary>
    private const string StartingEngine = "\nSprach-Engine wird gestartet…";

    /// <summary>
    /// Raised only at the end of Finish, after the engine is running and the settings are saved.
    /// </summary>
    public event Action? Finished;

    [ObservableProperty] private int _step;

    [ObservableProperty] private string _cpuText = "";
    [ObservableProperty] private string _memoryText = "";
    [ObservableProperty] private string _gpuText = "";
    [ObservableProperty] private bool _gpuAvailable;
    [ObservableProperty] private string _recommendation = "";
    [ObservableProperty] private bool _downloadGpu;
    [ObservableProperty] private string _downloadSize = "";
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private string _progressDetail = "";
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string _benchmarkText = "";
    [ObservableProperty] private bool _autoDetect = true;
    [ObservableProperty] private bool _startWithWindows;

    // --- Schritt "Hintergrund-Sprachausgabe" -------------------------------
    [ObservableProperty] private string _predubRecommendation = "";
    [ObservableProperty] private string? _predubNote;
    public ObservableCollection<PredubOption> PredubOptions { get; } = [];

    public OnboardingViewModel(QuavefenHost host)
    {
        _host = host;
        var s = host.System;
        CpuText = $"{s.CpuName} · {s.PhysicalCores} Kerne, {s.LogicalCores} Threads";
        // Shown as whole gigabytes, for example 16384 MB divided by 1024 gives "16 GB".
        MemoryText = $"{s.MemoryMb / 1024.0:0} GB Arbeitsspeicher";
        var best = SystemInfo.BestGpu(s.Gpus);
        GpuAvailable = best is not null;
        GpuText = best is null
            ? "Keine für DirectML geeignete GPU gefunden – Quavefen nutzt die CPU."
            : $"{best.Name} ({best.DedicatedMemoryMb / 1024.0:0.#} GB, {best.Vendor})";
        // Changing DownloadGpu recomputes the download size through OnDownloadGpuChanged; when no
        // GPU exists the value stays false, no change fires, and the explicit UpdateSize call
        // below covers that case.
        DownloadGpu = best is not null;
        Recommendation = best is null
            ? "CPU-Modus: Sprachausgabe in Echtzeit auf dem Prozessor, keine Grafikkarte nötig."
            : "Quavefen vergleicht nach dem Download CPU und GPU und nutzt die schnellere. Die GPU hält den Prozessor für das Spiel frei.";
        if (s.IsRemoteSession)
        {
            Recommendation += " Hinweis: Dies ist eine Remotedesktop-Sitzung. Die Bildschirmaufnahme kann sich anders verhalten als an einem lokalen Bildschirm.";
        }
        AutoDetect = host.Settings.Current.AutoDetectGames;
        StartWithWindows = StartupRegistration.IsEnabled();
        UpdateSize();
    }

    partial void OnDownloadGpuChanged(bool value) => UpdateSize();

    private void UpdateSize()
    {
        // Only sets not yet installed are counted; for example, with the runtime present and GPU
        // chosen, only the GPU file sizes are summed, and 1048576 bytes make one MB in the text.
        long bytes = 0;
        if (!_host.Models.IsInstalled(ModelSet.Runtime))
        {
            bytes += ArticulinoManifest.DownloadSize(ModelSet.Runtime);
        }
        if (DownloadGpu && !_host.Models.IsInstalled(ModelSet.GpuGraphs))
        {
            bytes += ArticulinoManifest.Gpu.Sum(f => f.Size);
        }
        DownloadSize = bytes == 0 ? "Das Sprachmodell ist bereits installiert." :
            $"Download: etwa {bytes / 1048576.0:N0} MB von Hugging Face (Articulino, Apache-2.0). Danach funktioniert Quavefen komplett offline.";
    }

    [RelayCommand]
    private void Next()
    {
        Error = null;
        // The step is raised first, so each check below sees the step just entered.
        Step += 1;
        if (Step == Download)
        {
            // The task is discarded; DownloadAsync catches its own exceptions and reports them
            // through Error.
            _ = DownloadAsync();
        }
        if (Step == Benchmark)
        {
            _ = BenchmarkAsync();
        }
        if (Step == Predub)
        {
            ShowPredubChoice();
        }
        if (Step == Done)
        {
            // Runs as Done is entered, that is, when the listener leaves the Predub step.
            ApplyPredubChoice();
        }
    }

    /// <summary>Lets the listener pick which background engine to use.</summary>
    public void ShowPredubChoice()
    {
        var predub = _host.Predub.Engines;
        var (recommended, reason) = predub.Recommendation();
        PredubRecommendation = $"Empfehlung für diesen PC: {PredubEngines.Info(recommended).Name}. {reason}";
        PredubOptions.Clear();
        foreach (var engine in PredubEngines.All)
        {
            PredubOptions.Add(new PredubOption(engine, predub.IsInstalled(engine.Id), engine.Id == recommended));
        }
    }

    private void ApplyPredubChoice()
    {
        // With no option reporting IsChosen, the settings stay untouched.
        var chosen = PredubOptions.FirstOrDefault(o => o.IsChosen);
        if (chosen is null)
        {
            return;
        }
        var predub = _host.Predub.Engines;
        // Only "articulino" is stored by name; every other choice is saved as "auto".
        _host.Settings.Update(s => s.PredubEngine = chosen.Id == "articulino" ? "articulino" : "auto");
        PredubNote = null;
        // Any other engine that is not installed yet starts installing in the background, and a
        // note points to the settings page for progress.
        if (chosen.Id != "articulino" && !predub.IsInstalled(chosen.Id))
        {
            predub.StartInstall(chosen.Id);
            PredubNote = $"{chosen.Name} wird im Hintergrund heruntergeladen und danach auf diesem PC getestet. Den Fortschritt siehst du unter Einstellungen › Vorab-Vertonung.";
        }
    }

    [RelayCommand]
    private void Back()
    {
        // Back is ignored while a download, benchmark or engine start is running.
        if (Busy || Step == Welcome)
        {
            return;
        }
        Error = null;
        // Back from Benchmark skips the Download step; Next from Hardware enters Download again,
        // which starts a new DownloadAsync run.
        Step = Step == Benchmark ? Hardware : Step - 1;
        // Returning from Done to Predub rebuilds the option list, replacing the previous options.
        if (Step == Predub)
        {
            ShowPredubChoice();
        }
    }

    [RelayCommand]
    private void Retry()
    {
        // Only the Download and Benchmark steps have work to repeat; other steps just clear the
        // error.
        Error = null;
        if (Step == Download)
        {
            _ = DownloadAsync();
        }
        else if (Step == Benchmark)
        {
            _ = BenchmarkAsync();
        }
    }

    /// <summary>Cancel pauses the download; downloaded parts are kept.</summary>
    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    private async Task DownloadAsync()
    {
        Busy = true;
        _cts = new CancellationTokenSource();
        var sw = Stopwatch.StartNew();
        long lastBytes = 0;
        double lastT = 0;
        double speed = 0;
        // Progress<T> posts its callback to the synchronization context captured here, so the
        // bound properties are set on that context.
        var progress = new Progress<InstallProgress>(p =>
        {
            // Fraction is scaled by 100 for the progress bar.
            Progress = p.Fraction * 100;
            ProgressText = p.Stage switch
            {
                "Downloading" => $"Wird heruntergeladen: {p.Done / 1048576.0:N0} von {p.Total / 1048576.0:N0} MB",
                "Verifying" => "Dateien werden geprüft (SHA-256)…",
                "Preparing GPU graphs" => "GPU-Version des Modells wird vorbereitet…",
                _ => p.Stage
            };
            var t = sw.Elapsed.TotalSeconds;
            // Speed is recomputed at most about twice a second; other Downloading updates change
            // only the percentage and text.
            if (p.Stage == "Downloading" && t - lastT > 0.5)
            {
                // Math.Max keeps the divisor above zero.
                var current = (p.Done - lastBytes) / Math.Max(0.001, t - lastT);
                // Exponential smoothing: with a previous 10 MB/s and a new 20 MB/s sample, 10 ×
                // 0.7 + 20 × 0.3 gives 13 MB/s.
                speed = speed == 0 ? current : speed * 0.7 + current * 0.3;
                lastBytes = p.Done;
                lastT = t;
                ProgressDetail = speed > 0 ? $"{Path.GetFileName(p.File)} · {speed / 1048576.0:0.0} MB/s" : Path.GetFileName(p.File);
            }
            else if (p.Stage != "Downloading")
            {
                ProgressDetail = Path.GetFileName(p.File);
            }
        });
        var installed = false;
        try
        {
            // The runtime set installs first, then the GPU graphs with the same progress and
            // token, so cancelling during either lands in the catch below.
            await _host.Models.InstallAsync(ModelSet.Runtime, progress, _cts.Token);
            if (DownloadGpu)
            {
                await _host.Models.InstallAsync(ModelSet.GpuGraphs, progress, _cts.Token);
            }
            Progress = 100;
            ProgressText = "Sprachmodell installiert und geprüft.";
            ProgressDetail = "";
            installed = true;
        }
        catch (OperationCanceledException)
        {
            Error = "Download pausiert. Bereits geladene Teile bleiben erhalten – mit „Erneut versuchen“ geht es später weiter.";
        }
        catch (Exception ex)
        {
            AppLog.Error("model download", ex);
            // The exception text passes through Redactor.Text before it is shown; the full
            // exception goes to the log.
            Error = "Der Download ist fehlgeschlagen: " + $"{Redactor.Text(ex.Message)} Bereits geladene Teile bleiben erhalten; „Erneut versuchen“ macht dort weiter, wo er aufgehört hat.";
        }
        finally
        {
            Busy = false;
        }
        // Called after the finally block so Busy is already false; Next enters Benchmark and
        // starts BenchmarkAsync.
        if (installed)
        {
            Next();
        }
    }

    private async Task BenchmarkAsync()
    {
        Busy = true;
        Progress = 0;
        BenchmarkText = "Es wird gemessen, wie schnell dieser PC spricht…";
        try
        {
            // Runs with CancellationToken.None, so Cancel has no effect here; progress strings
            // replace the text as they arrive.
            var best = await _host.BenchmarkBackendsAsync(new Progress<string>(p => BenchmarkText = p), CancellationToken.None);
            // One line per entry in LastBenchmarks, either the error or the median time and CPU
            // load.
            var report = string.Join("\n", _host.LastBenchmarks.Select(b =>
                b.Error is not null
                ? $"{(b.Backend == "gpu" ? "GPU" : "CPU")}: nicht nutzbar – {b.Error}"
                : $"{(b.Backend == "gpu" ? "GPU" : "CPU")}: {b.MedianMs:N0} ms, bis eine Zeile hörbar beginnt ({b.CpuCores:0.0} CPU-Kerne ausgelastet)"));
            BenchmarkText = report + $"\n\nQuavefen nutzt die {(best == "gpu" ? "GPU" : "CPU")}. Du kannst das in den Einstellungen ändern.";
            BenchmarkText += StartingEngine;
            // The engine starts right after the benchmark; detection is then stopped, and Finish
            // starts it again only when AutoDetect is on.
            await _host.StartEngineAsync();
            _host.StopDetection();
            BenchmarkText = BenchmarkText.Replace(StartingEngine, "");
            Busy = false;
        }
        catch (Exception ex)
        {
            AppLog.Error("benchmark", ex);
            Error = $"Der Hardwaretest ist fehlgeschlagen: {Redactor.Text(ex.Message)}";
            // Busy is cleared in both branches; on failure the step stays Benchmark so Retry can
            // rerun it.
            Busy = false;
        }
    }

    [RelayCommand]
    private void PlayVoice(string? id)
    {
        // Without a running synth the profile is null and nothing plays.
        var profile = _host.Synth?.Catalog.Get(id!);
        if (profile is null)
        {
            return;
        }
        // Ids starting with 'f' get the first sentence even when they also contain "deep"; other
        // ids containing "deep" get the story line, the rest the welcome line.
        var sentence = id!.StartsWith('f') ? "Hallo! Ich bin eine der Stimmen, die Quavefen deinen Spielfiguren gibt." :
            id.Contains("deep") ? "Es war einmal, in einem Land weit hinter den Bergen, eine alte Geschichte." :
            "Willkommen bei Quavefen. Jede Figur bekommt ihre eigene Stimme.";
        _host.PreviewVoice(profile, new VoiceSettings { VoiceId = profile.Id }, sentence, "de");
    }

    [RelayCommand]
    private async Task Finish()
    {
        // Starts the engine when the benchmark did not; on failure it returns before saving, so
        // FirstRunCompleted stays unset and Finished is not raised.
        if (_host.Synth is null)
        {
            Busy = true;
            try
            {
                await _host.StartEngineAsync();
            }
            catch (Exception ex)
            {
                AppLog.Error("engine start", ex);
                Error = $"Die Sprach-Engine konnte nicht starten: {Redactor.Text(ex.Message)}";
                return;
            }
            finally
            {
                Busy = false;
            }
        }
        // Settings are saved before the startup registration, whose failure is only logged and
        // does not stop the wizard.
        _host.Settings.Update(s =>
        {
            s.FirstRunCompleted = true;
            s.AutoDetectGames = AutoDetect;
            s.StartWithWindows = StartWithWindows;
        });
        try
        {
            StartupRegistration.Set(StartWithWindows);
        }
        catch (Exception ex)
        {
            AppLog.Warn("startup registration: " + ex.Message);
        }
        if (AutoDetect)
        {
            _host.StartDetection();
        }
        // Raised last, after detection may have been started.
        Finished?.Invoke();
    }
}
