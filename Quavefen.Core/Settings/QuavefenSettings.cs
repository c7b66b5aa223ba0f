using System.Text.Json;
using Quavefen.Core.Profiles;
using Quavefen.Core.Scheduling;
using Quavefen.Core.Storage;

namespace Quavefen.Core.Settings;

/// <summary>The program's settings, one JSON file. A game's profile overrides the per-game ones.</summary>
public sealed class QuavefenSettings
{
    public int SchemaVersion { get; set; } = 1;
    public bool FirstRunCompleted { get; set; }

    // Speech engine
    public QualityMode Quality { get; set; } = QualityMode.Auto;
    /// <summary>What the backend benchmark chose for <see cref="QualityMode.Auto"/>: "cpu" or "gpu".</summary>
    public string ChosenBackend { get; set; } = "cpu";
    public int GpuDeviceId { get; set; }
    /// <summary>The speech engine's threads, which follow <see cref="Performance"/> from the next start.</summary>
    public int Threads => Performance switch { PerformanceProfile.LowImpact => 2, PerformanceProfile.Fastest => 6, _ => 4 };
    public PerformanceProfile Performance { get; set; } = PerformanceProfile.Balanced;
    /// <summary>"auto" or an engine id.</summary>
    public string PredubEngine { get; set; } = "auto";
    /// <summary>"auto", "cpu" or "gpu".</summary>
    public string PredubDevice { get; set; } = "auto";

    // Dubbing
    public SchedulingMode Scheduling { get; set; } = SchedulingMode.Smart;
    public SourcePreference Sources { get; set; } = SourcePreference.Automatic;
    public bool SpeakAllText { get; set; }
    public bool ReadSpeakerNames { get; set; }
    /// <summary>"auto", "de" or "en": the language of the games' text.</summary>
    public string DefaultLanguage { get; set; } = "auto";
    public double SpeechTempo { get; set; } = 1.0;
    public bool ExpressiveDelivery { get; set; } = true;
    public bool PrefetchUpcoming { get; set; } = true;
    public bool AutoDetectGames { get; set; } = true;
    public bool PauseWhenMinimized { get; set; } = true;

    // Audio
    public string? OutputDeviceId { get; set; }
    /// <summary>0..1.</summary>
    public double Volume { get; set; } = 1.0;
    public bool DuckGameAudio { get; set; } = true;
    /// <summary>How far the game is turned down while a line plays, 0.05..0.9.</summary>
    public double DuckAmount { get; set; } = 0.3;

    // Program
    public bool StartWithWindows { get; set; }
    public bool CloseToTray { get; set; } = true;
    public bool ShowOverlay { get; set; } = true;
    public long CacheLimitMb { get; set; } = 1024;

    // Diagnostics
    public string DiagnosticsHotkey { get; set; } = "Strg+Umschalt+F9";
    public int ExtendedRecordingMaxMinutes { get; set; } = 10;
    public bool ExtendedRecordingIncludeTexts { get; set; }
    public int DiagnosticsRetentionDays { get; set; } = 14;
    public int DiagnosticsMaxReports { get; set; } = 20;

    // Updates and voice packs
    public bool AutoCheckUpdates { get; set; } = true;
    public string UpdateFeedUrl { get; set; } = "";
    public bool CheckVoicePacks { get; set; } = true;
    public string VoicePackCatalogUrl { get; set; } = "https://voicepacks.quavefen.example/catalog.json";
    /// <summary>Voice packs the user declined for good ("game/pack").</summary>
    public List<string> DeclinedVoicePacks { get; set; } = new();
}

/// <summary>
/// Loads and saves the settings file. <see cref="Current"/> stays one instance for the program's
/// life: a running session holds it, so <see cref="Update"/> changes it in place.
/// </summary>
public sealed class SettingsStore
{
    private readonly string _path;
    private readonly object _gate = new();

    public QuavefenSettings Current { get; }
    public event Action<QuavefenSettings>? Changed;

    public SettingsStore(string path)
    {
        _path = path;
        Current = Load(path);
    }

    /// <summary>A missing or damaged file gives the defaults; the damaged one is replaced at the next save.</summary>
    private static QuavefenSettings Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<QuavefenSettings>(File.ReadAllText(path), GameProfile.Json) ?? new();
        }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException) { }
        return new();
    }

    public void Update(Action<QuavefenSettings> change)
    {
        lock (_gate)
        {
            change(Current);
            AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(Current, GameProfile.Json));
        }
        Changed?.Invoke(Current);
    }
}
