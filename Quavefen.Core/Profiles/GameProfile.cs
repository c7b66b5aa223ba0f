/*
 * Holds a game's saved profile, which covers its identity, speech preferences, subtitle regions,
 * exclusions, source state and notes. GameProfileStore keeps each profile as one indented
 * camelCase JSON file named by the slug of its game id, with an in-memory cache in front. Find and
 * All fill the cache from disk. GetOrCreate saves a new profile or refreshes the identity of an
 * existing one. Save serializes under a lock, writes atomically and then raises Saved. An
 * unreadable file is copied aside with a .corrupt suffix and treated as absent.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Quavefen.Core.Speakers;
using Quavefen.Core.Speech;
using Quavefen.Core.Storage;

namespace Quavefen.Core.Profiles;

public sealed class GameProfile
{
    public int SchemaVersion { get; set; } = 1;
    public required GameIdentity Identity { get; set; }
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastPlayed { get; set; } = DateTimeOffset.UtcNow;
    public string Language { get; set; } = "auto";
    /// <summary>Die Quelle, aus der zuletzt erfolgreich Dialog gelesen wurde.</summary>
    public string? LastGoodSource { get; set; }
    public bool SpeakAllText { get; set; }
    public bool ReadSpeakerNames { get; set; }
    public string? SchedulingMode { get; set; }
    public double? Volume { get; set; }
    public List<SubtitleRegion> Regions { get; set; } = new();
    public List<string> ExcludedTexts { get; set; } = new();
    public List<string> ExcludedPatterns { get; set; } = new();
    public bool ConfirmedGame { get; set; }
    public List<string> SourceOverrides { get; set; } = new();
    /// <summary>Abgeschaltete Quellen und ihre Gründe.</summary>
    public Dictionary<string, string> DisabledSources { get; set; } = new();
    public CharacterRegistryState Characters { get; set; } = new();
    public CompatibilityNotes Compatibility { get; set; } = new();
    public PacingNotes Pacing { get; set; } = new();

    /// <summary>
    /// Used by both Save and TryLoadFile so files round-trip. Enums are written as camelCase
    /// strings, integers are still accepted on read, and null properties are left out.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}

/// <summary>Kompatibilitätsnotizen zu einem Spiel.</summary>
public sealed class CompatibilityNotes
{
    public string? MemoryAdapter { get; set; }
    public string? MemoryAdapterStatus { get; set; }
    public string? CaptureBackend { get; set; }
    public bool CaptureBlocked { get; set; }
    public bool UiaTextAvailable { get; set; }
    public int DialogueLines { get; set; }
    public int Fallbacks { get; set; }
    public string? LastError { get; set; }
}

public sealed class GameProfileStore
{
    private readonly string _dir;
    /// <summary>
    /// Keyed by the raw GameId, while file names come from its slug.
    /// </summary>
    private readonly ConcurrentDictionary<string, GameProfile> _loaded = new();
    /// <summary>
    /// Only Save takes this lock; reads and Delete do not.
    /// </summary>
    private readonly object _ioGate = new();
    public event Action<GameProfile>? Saved;
    public event Action<string>? Deleted;

    public GameProfileStore(string directory)
    { _dir = directory; Directory.CreateDirectory(_dir); }

    private string PathFor(string gameId) => Path.Combine(_dir, GameIdentity.Slug(gameId) + ".json");

    public IReadOnlyList<GameProfile> All()
    {
        var list = new List<GameProfile>();
        foreach (var f in Directory.EnumerateFiles(_dir, "*.json"))
        {
            var p = TryLoadFile(f);
            // If the id is already cached, GetOrAdd returns the cached instance and the copy just
            // read is discarded, so callers share one object per id.
            if (p is not null) list.Add(_loaded.GetOrAdd(p.Identity.GameId, p));
        }
        // Newest LastPlayed first.
        return list.OrderByDescending(p => p.LastPlayed).ToList();
    }

    public GameProfile? Find(string gameId)
    {
        // The cached instance wins over the file. On a miss the file is read, and GetOrAdd keeps
        // whichever instance is stored first if two callers race.
        if (_loaded.TryGetValue(gameId, out var p)) return p;
        p = TryLoadFile(PathFor(gameId));
        return p is null ? null : _loaded.GetOrAdd(gameId, p);
    }

    public GameProfile GetOrCreate(GameIdentity identity)
    {
        var p = Find(identity.GameId);
        if (p is null)
        {
            p = new GameProfile { Identity = identity };
            // Cached first, then saved right away so a file exists for the new profile.
            _loaded[identity.GameId] = p;
            Save(p);
        }
        else
        {
            // VersionKey changes when the file version or the fingerprint prefix changes, for
            // example "1.0/abc" versus "1.1/abc". Nothing in this branch saves, so the caller must
            // call Save to persist the note and the new identity.
            if (p.Identity.VersionKey != identity.VersionKey)
                p.Compatibility.MemoryAdapterStatus = "Spielversion geändert: Adapter wird neu geprüft";
            // Takes every field of the new identity but keeps a non-blank stored DisplayName.
            p.Identity = identity with
            {
                DisplayName = string.IsNullOrWhiteSpace(p.Identity.DisplayName) ? identity.DisplayName : p.Identity.DisplayName
            }; // add, don't blindly overwrite
        }
        return p;
    }

    public void Save(GameProfile profile)
    {
        lock (_ioGate)
        {
            var text = JsonSerializer.Serialize(profile, GameProfile.Json);
            AtomicFile.WriteAllText(PathFor(profile.Identity.GameId), text);
        }
        // Raised outside the lock, after the file is written.
        Saved?.Invoke(profile);
    }

    public bool Delete(string gameId)
    {
        // The cache entry is evicted even when no file exists; in that case the method returns
        // false and Deleted is not raised.
        _loaded.TryRemove(gameId, out _);
        var p = PathFor(gameId);
        if (!File.Exists(p)) return false;
        File.Delete(p);
        Deleted?.Invoke(gameId);
        return true;
    }

    private static GameProfile? TryLoadFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<GameProfile>(File.ReadAllText(path), GameProfile.Json);
        }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException)
        {
            // A copy replaces any earlier .corrupt file, and a failed copy is ignored. Returning
            // null makes GetOrCreate build a fresh profile whose save overwrites the original
            // file.
            try { File.Copy(path, path + ".corrupt", overwrite: true); } catch (IOException) { }
            return null;
        }
    }
}
