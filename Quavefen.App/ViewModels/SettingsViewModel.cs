/*
 * Binds the settings page to the host's settings store. Each observable property mirrors one
 * stored value, and its generated change hook writes the value back through Update, which passes a
 * mutation delegate to the store. Reload copies the stored values into the properties while
 * _loading is set, so the hooks fired during that fill write nothing back and trigger no side
 * effects. Reload also rebuilds the device and GPU lists and the cache and model summaries. Some
 * hooks act beyond storing, switching the audio device, the speech backend, the startup
 * registration or the hotkey. Relay commands clear the cache, verify the models and run the
 * backend benchmark, setting Busy while the async ones run.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Quavefen.App.Infrastructure;
using Quavefen.Core.Settings;

namespace Quavefen.App.ViewModels;

/// <summary>Einstellungen. Jede Änderung wird sofort gespeichert.</summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    /// <summary>
    /// True only while Reload fills the properties. Update and several hooks check it, so loading
    /// does not save values again or switch devices and backends.
    /// </summary>
    private bool _loading;

    public SettingsViewModel(MainViewModel main) => _main = main;

    /// <summary>
    /// Each field generates a property plus an OnXChanged hook further down that persists it. Some
    /// doubles hold display-scale values, e.g. DuckAmount as a percentage.
    /// </summary>
    [ObservableProperty] QualityMode _quality;
    [ObservableProperty] PerformanceProfile _performance;
    [ObservableProperty] Core.Scheduling.SchedulingMode _scheduling;
    [ObservableProperty] Choice? _outputDevice;
    [ObservableProperty] Choice? _gpu;
    [ObservableProperty] Choice? _language;
    [ObservableProperty] Choice? _sourcePreference;
    [ObservableProperty] bool _duckGameAudio;
    [ObservableProperty] double _duckAmount;
    [ObservableProperty] bool _pauseWhenMinimized;
    [ObservableProperty] bool _speakAllText;
    [ObservableProperty] bool _readSpeakerNames;
    [ObservableProperty] double _speechTempo;
    [ObservableProperty] bool _expressiveDelivery;
    [ObservableProperty] bool _prefetchUpcoming;
    [ObservableProperty] bool _autoDetectGames;
    [ObservableProperty] bool _startWithWindows;
    [ObservableProperty] bool _closeToTray;
    [ObservableProperty] bool _showOverlay;
    [ObservableProperty] double _cacheLimitMb;
    [ObservableProperty] string _diagnosticsHotkey = "";
    [ObservableProperty] double _recordingMinutes;
    [ObservableProperty] double _retentionDays;

    /// <summary>
    /// Display-only state: these have no change hooks and are never written to the settings.
    /// </summary>
    [ObservableProperty] string _cacheText = "";
    [ObservableProperty] string _modelText = "";
    [ObservableProperty] string? _modelStatus;
    [ObservableProperty] string? _benchmarkStatus;
    [ObservableProperty] bool _busy;
    [ObservableProperty] string? _hotkeyStatus;

    /// <summary>Die verfügbaren Auswahlen für die Textquellen.</summary>
    public Choice[] SourceChoices { get; } =
    [
        new("Automatic", "Automatisch (empfohlen)"),
        new("OcrOnly", "Nur Bildschirm-Texterkennung"),
        new("MemoryOnly", "Nur Spielspeicher"),
        new("AccessibilityOnly", "Nur UI Automation"),
    ];

    /// <summary>
    /// Created on first access. Reload calls Refresh on it each time.
    /// </summary>
    public PredubEnginesViewModel Predub => _predub ??= new(_main.Host);
    private PredubEnginesViewModel? _predub;

    /// <summary>
    /// Computed on every read; Reload raises PropertyChanged for it so bindings read it again.
    /// Memory is shown in whole GB, e.g. 16384 MB becomes 16 GB.
    /// </summary>
    public string HardwareText
    {
        get
        {
            var system = _main.Host.System;
            if (system is null) return "";
            // When BestGpu returns null, the text reports no usable GPU.
            var gpu = Platform.Hardware.SystemInfo.BestGpu(system.Gpus);
            return $"{system.CpuName} · {system.PhysicalCores} Kerne / {system.LogicalCores} Threads · "
                   + $"{system.MemoryMb / 1024.0:0} GB RAM"
                   + (gpu is null ? " · keine nutzbare GPU" : " · " + gpu.Name);
        }
    }

    public Choice[] LanguageChoices { get; } =
    [
        new("auto", "Automatisch erkennen"),
        new("de", "Deutsch"),
        new("en", "Englisch"),
    ];

    public ObservableCollection<Choice> OutputDevices { get; } = [];
    public ObservableCollection<Choice> Gpus { get; } = [];

    /// <summary>Lädt alle Werte aus den aktuellen Einstellungen.</summary>
    public void Reload()
    {
        _loading = true;
        var settings = _main.Host.Settings.Current;

        Quality = settings.Quality;
        Performance = settings.Performance;
        Scheduling = settings.Scheduling;

        OutputDevices.Clear();
        // The empty value stands for the Windows default device; OnOutputDeviceChanged turns it
        // back into a null id.
        OutputDevices.Add(new Choice("", "Windows-Standardgerät"));
        // A failure while listing devices is only logged, which leaves just the default entry.
        try
        {
            foreach (var device in _main.Host.Audio.Devices())
                OutputDevices.Add(new Choice(device.Id, device.Name));
        }
        catch (Exception ex) { AppLog.Warn("audio devices: " + ex.Message); }
        // A stored null id matches the default entry via ?? "". An id that is no longer present
        // also falls back to index 0, which was added above.
        OutputDevice = OutputDevices.FirstOrDefault(d => d.Value == (settings.OutputDeviceId ?? ""))
                       ?? OutputDevices[0];

        Gpus.Clear();
        // Software adapters are skipped, and with no system info the list stays empty. The value
        // is the adapter index as invariant text, e.g. index 1 becomes "1", which OnGpuChanged
        // parses back.
        foreach (var gpu in _main.Host.System?.Gpus.Where(g => !g.IsSoftware) ?? [])
            Gpus.Add(new Choice(gpu.Index.ToString(CultureInfo.InvariantCulture),
                                $"{gpu.Name} ({gpu.DedicatedMemoryMb / 1024.0:0.#} GB)"));
        // If the stored index is not listed, the first GPU is chosen, or null when the list is
        // empty. Since _loading is set, that fallback is not saved.
        Gpu = Gpus.FirstOrDefault(g => g.Value == settings.GpuDeviceId.ToString(CultureInfo.InvariantCulture))
              ?? Gpus.FirstOrDefault();

        Language = LanguageChoices.FirstOrDefault(l => l.Value == settings.DefaultLanguage)
                   ?? LanguageChoices[0];
        // First throws when the stored Sources name has no matching choice. SourceChoices values
        // must equal the enum member names, which OnSourcePreferenceChanged also parses.
        SourcePreference = SourceChoices.First(c => c.Value == settings.Sources.ToString());

        DuckGameAudio = settings.DuckGameAudio;
        // Stored as a fraction, shown as a percentage: 0.3 becomes 30.
        DuckAmount = settings.DuckAmount * 100;
        PauseWhenMinimized = settings.PauseWhenMinimized;
        SpeakAllText = settings.SpeakAllText;
        ReadSpeakerNames = settings.ReadSpeakerNames;
        SpeechTempo = settings.SpeechTempo;
        ExpressiveDelivery = settings.ExpressiveDelivery;
        PrefetchUpcoming = settings.PrefetchUpcoming;
        AutoDetectGames = settings.AutoDetectGames;
        // Read from the actual startup registration, not from the stored flag.
        StartWithWindows = StartupRegistration.IsEnabled();
        CloseToTray = settings.CloseToTray;
        ShowOverlay = settings.ShowOverlay;
        CacheLimitMb = settings.CacheLimitMb;
        DiagnosticsHotkey = settings.DiagnosticsHotkey;
        RecordingMinutes = settings.ExtendedRecordingMaxMinutes;
        RetentionDays = settings.DiagnosticsRetentionDays;

        RefreshStorage();
        Predub.Refresh();
        OnPropertyChanged(nameof(HardwareText));
        // Cleared last, so every assignment above reaches the hooks while loading is still true.
        _loading = false;
    }

    private void RefreshStorage()
    {
        try
        {
            var stats = _main.Host.Cache.Stats();
            // 1 << 20 is bytes per MiB: 3145728 bytes shows as 3.0 MB. Any failure reading the
            // cache stats shows "-" instead.
            CacheText = $"{stats.Entries:N0} {(stats.Entries == 1 ? "Zeile" : "Zeilen")} · " +
                        $"{stats.Bytes / (double)(1 << 20):N1} MB";
        }
        catch (Exception)
        {
            CacheText = "-";
        }

        var models = _main.Host.Models;
        // CPU and GPU installation are checked separately; the size is the total installed bytes
        // in whole MB.
        ModelText = $"Articulino DE/EN (Apache-2.0) · CPU-Version {(models.IsInstalled(Tts.Models.ModelSet.Cpu) ? "installiert" : "fehlt")} · " +
                    $"GPU-Version {(models.IsInstalled(Tts.Models.ModelSet.Gpu) ? "installiert" : "nicht installiert")} · " +
                    $"{models.InstalledBytes() / (double)(1 << 20):N0} MB";
    }

    /// <summary>
    /// Every hook saves through this one path, so the _loading guard covers all of them.
    /// </summary>
    private void Update(Action<QuavefenSettings> change)
    {
        if (_loading) return;   // kein Speichern beim Befüllen
        _main.Host.Settings.Update(change);
    }

    partial void OnQualityChanged(QualityMode value)
    {
        // This explicit check also stops the backend switch during loading, which Update's own
        // guard would not cover.
        if (_loading) return;
        Update(s => s.Quality = value);
        // Not awaited; the switch runs on its own and reports problems through BenchmarkStatus.
        _ = ApplyBackendAsync();
    }

    partial void OnPerformanceChanged(PerformanceProfile value)
    {
        // Saving relies on Update's guard; only the restart notice needs its own _loading test.
        Update(s => s.Performance = value);
        if (!_loading)
            BenchmarkStatus = "Die Zahl der Sprach-Threads ändert sich nach einem Neustart von Quavefen, " +
                              "die OCR-Rate beim Neustart der Vertonung.";
    }
    partial void OnSchedulingChanged(Core.Scheduling.SchedulingMode value) => Update(s => s.Scheduling = value);

    partial void OnOutputDeviceChanged(Choice? value)
    {
        if (_loading || value is null) return;
        // The default entry's empty value is stored as null.
        var id = value.Value.Length == 0 ? null : value.Value;
        Update(s => s.OutputDeviceId = id);
        _main.Host.Audio.SetDevice(id);
    }

    partial void OnGpuChanged(Choice? value)
    {
        if (_loading || value is null) return;
        Update(s => s.GpuDeviceId = int.Parse(value.Value, CultureInfo.InvariantCulture));
        BenchmarkStatus = "Die GPU-Auswahl gilt nach einem Neustart von Quavefen.";
    }

    partial void OnLanguageChanged(Choice? value)
    {
        if (value is not null) Update(s => s.DefaultLanguage = value.Value);
    }
    partial void OnSourcePreferenceChanged(Choice? value)
    {
        if (value is not null) Update(s => s.Sources = Enum.Parse<SourcePreference>(value.Value));
    }
    partial void OnDuckGameAudioChanged(bool value) => Update(s => s.DuckGameAudio = value);
    /// <summary>
    /// The percentage is converted to a fraction and clamped: 50 gives 0.5, 2 gives 0.05, and 95
    /// gives 0.9. The property itself keeps the unclamped value.
    /// </summary>
    partial void OnDuckAmountChanged(double value) => Update(s => s.DuckAmount = Math.Clamp(value / 100.0, 0.05, 0.9));
    partial void OnPauseWhenMinimizedChanged(bool value) => Update(s => s.PauseWhenMinimized = value);
    partial void OnSpeakAllTextChanged(bool value) => Update(s => s.SpeakAllText = value);
    partial void OnReadSpeakerNamesChanged(bool value) => Update(s => s.ReadSpeakerNames = value);
    /// <summary>
    /// Rounded to two decimals, then clamped to 0.8–1.4, e.g. 1.456 becomes 1.46 and then 1.4.
    /// </summary>
    partial void OnSpeechTempoChanged(double value) => Update(s => s.SpeechTempo = Math.Clamp(Math.Round(value, 2), 0.8, 1.4));
    partial void OnExpressiveDeliveryChanged(bool value) => Update(s => s.ExpressiveDelivery = value);
    partial void OnPrefetchUpcomingChanged(bool value) => Update(s => s.PrefetchUpcoming = value);
    partial void OnAutoDetectGamesChanged(bool value) => Update(s => s.AutoDetectGames = value);

    partial void OnStartWithWindowsChanged(bool value)
    {
        if (_loading) return;
        // Registration is tried first. If it fails, the failure is logged and the requested value
        // is still stored.
        try { StartupRegistration.Set(value); }
        catch (Exception ex) { AppLog.Warn("startup registration: " + ex.Message); }
        Update(s => s.StartWithWindows = value);
    }
    partial void OnCloseToTrayChanged(bool value) => Update(s => s.CloseToTray = value);
    partial void OnShowOverlayChanged(bool value) => Update(s => s.ShowOverlay = value);
    /// <summary>
    /// Rounded to whole megabytes: 511.6 becomes 512.
    /// </summary>
    partial void OnCacheLimitMbChanged(double value) => Update(s => s.CacheLimitMb = (long)Math.Round(value));

    partial void OnDiagnosticsHotkeyChanged(string value)
    {
        if (_loading) return;
        // Text that does not parse only shows a hint and is not saved, so partial combinations
        // never reach the store.
        if (!GlobalHotkey.TryParse(value, out _, out _))
        {
            HotkeyStatus = "Nutze eine Kombination wie Strg+Umschalt+F9.";
            return;
        }
        Update(s => s.DiagnosticsHotkey = value);
        // The combination is saved before registration is attempted. If registration fails, the
        // saved value stays and only the status text says so.
        HotkeyStatus = App.Current.RegisterDiagnosticsHotkey()
            ? "Hotkey aktiv."
            : "Diese Kombination wird bereits von einem anderen Programm genutzt.";
    }

    /// <summary>
    /// Rounded to whole units with Math.Round's default to-even mode, so 2.5 becomes 2.
    /// </summary>
    partial void OnRecordingMinutesChanged(double value) => Update(s => s.ExtendedRecordingMaxMinutes = (int)Math.Round(value));
    partial void OnRetentionDaysChanged(double value) => Update(s => s.DiagnosticsRetentionDays = (int)Math.Round(value));

    // ------------------------------------------------------------------
    // Aktionen
    // ------------------------------------------------------------------

    [RelayCommand]
    private void ClearCache()
    {
        // Nothing happens unless the dialog is confirmed. The stats are refreshed after clearing.
        if (!Dialogs.Confirm("Sprach-Cache leeren?",
                "Alle Zeilen im Cache werden für alle Spiele entfernt. Beim nächsten Sprechen werden sie neu erzeugt.",
                "Cache leeren", false, "Abbrechen")) return;
        _main.Host.Cache.Clear();
        RefreshStorage();
    }

    [RelayCommand]
    private async Task VerifyModels()
    {
        Busy = true;
        ModelStatus = "Modelldateien werden geprüft…";
        try
        {
            // Jede installierte Ausführung einzeln prüfen.
            var bad = await _main.Host.Models.VerifyAsync(Tts.Models.ModelSet.Cpu, CancellationToken.None);
            // The CPU set is always verified and the GPU set only when installed, with its bad
            // entries appended to the same list.
            if (_main.Host.Models.IsInstalled(Tts.Models.ModelSet.Gpu))
                bad.AddRange(await _main.Host.Models.VerifyAsync(Tts.Models.ModelSet.Gpu, CancellationToken.None));
            ModelStatus = bad.Count == 0
                ? "Alle Modelldateien sind vollständig und stimmen mit ihren Prüfsummen überein."
                : $"{bad.Count} {(bad.Count == 1 ? "Datei ist beschädigt oder fehlt" : "Dateien sind beschädigt oder fehlen")}: "
                  + "Starte die Einrichtung erneut, um sie zu reparieren.";
        }
        catch (Exception ex) { ModelStatus = "Prüfung fehlgeschlagen: " + ex.Message; }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task RunBenchmark()
    {
        Busy = true;
        BenchmarkStatus = "Wird gemessen…";
        try
        {
            // Progress<T> posts each message to the context captured when it was created,
            // replacing the status while measuring.
            var chosen = await _main.Host.BenchmarkBackendsAsync(
                new Progress<string>(p => BenchmarkStatus = p), CancellationToken.None);
            var results = string.Join(" · ", _main.Host.LastBenchmarks.Select(b => b.Error is null
                ? $"{b.Backend.ToUpperInvariant()} {b.MedianMs:N0} ms pro Zeile"
                : $"{b.Backend.ToUpperInvariant()} nicht verfügbar ({b.Error})"))
                + " → Der automatische Modus nutzt die " + chosen.ToUpperInvariant() + ".";
            BenchmarkStatus = results;
            // In automatic mode the measured choice is applied at once. ApplyBackendAsync sets the
            // status to null on success, so ??= restores the results, while an error or
            // missing-GPU message stays.
            if (Quality == QualityMode.Automatic) { await ApplyBackendAsync(); BenchmarkStatus ??= results; }
        }
        catch (Exception ex) { BenchmarkStatus = "Test fehlgeschlagen: " + ex.Message; }
        finally { Busy = false; }
    }

    private async Task ApplyBackendAsync()
    {
        var host = _main.Host;
        var target = host.PreferredDevice();
        // A GPU target needs the GPU model files; without them nothing is switched and the status
        // explains why.
        if (target == Tts.Articulino.InferenceDevice.Gpu && !host.Models.IsInstalled(Tts.Models.ModelSet.Gpu))
        {
            BenchmarkStatus = "Die GPU-Modelldateien sind noch nicht installiert. Starte die Einrichtung erneut, um sie herunterzuladen.";
            return;
        }
        // A null result means the switch succeeded; otherwise it is the error text shown below.
        var error = await host.SwitchBackendAsync(target);
        // On success the status is cleared; RunBenchmark then shows its results again.
        BenchmarkStatus = error is null ? null : "Wechsel fehlgeschlagen: " + error;
    }

    [RelayCommand]
    private void OpenSetup() => App.Current.ShowOnboarding();

    [RelayCommand]
    private void OpenDataFolder() => App.OpenFolder(_main.Host.Paths.Root);

    [RelayCommand]
    private void OpenLicenses()
    {
        // Looks in the application's base directory; when the file is missing, a notice is shown
        // instead.
        var licenses = Path.Combine(AppContext.BaseDirectory, "LICENSES.md");
        if (File.Exists(licenses)) App.OpenFile(licenses);
        else _main.ShowNotice("LICENSES.md liegt nicht neben Quavefen.exe.");
    }
}
