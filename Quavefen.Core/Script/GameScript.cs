using System.Text.Json;
using System.Text.Json.Serialization;
using Quavefen.Core.Storage;
using Quavefen.Core.Text;

namespace Quavefen.Core.Script;

/// <summary>
/// A game's script as read from one source, with any measured original line lengths; the store
/// saves one per game.
/// </summary>
public sealed class GameScript
{
    public required string GameId { get; init; }
    public required string Source { get; init; }
    public string? Language { get; init; }
    public required IReadOnlyList<ScriptLine> Lines { get; init; }
    public DateTimeOffset ReadAt { get; init; } = DateTimeOffset.UtcNow;

    // When the original length of each line was measured, and a note on how.
    // The lengths are kept so later playthroughs can reuse them.
    public DateTimeOffset? VoiceLengthsAt { get; init; }
    public string? VoiceLengthsNote { get; init; }

    /// <summary>
    /// Lines with no speaker all count as one speaker, keyed by the empty string, and names
    /// differing only in case count once.
    /// </summary>
    public int SpeakerCount => Lines.Select(l => l.Speaker ?? "").Distinct(StringComparer.OrdinalIgnoreCase).Count();
    public long Letters => Lines.Sum(l => (long)TextNorm.CountLetters(l.Text));
    public int WithOriginalLength => Lines.Count(l => l.OriginalMs is not null);

    /// <summary>
    /// Compares line by line in order, so the same lines reordered count as different; header
    /// fields such as Source are not compared.
    /// </summary>
    public bool SameLines(GameScript other) =>
        Lines.Count == other.Lines.Count
        && Lines.Zip(other.Lines).All(p => p.First.Text == p.Second.Text
            && p.First.Speaker == p.Second.Speaker
            && p.First.OriginalMs == p.Second.OriginalMs
            && p.First.Original == p.Second.Original);

    // Carries the measured lengths of an earlier copy over to lines with the
    // same id and text that have no length of their own.
    public GameScript WithLengthsFrom(GameScript earlier)
    {
        // An earlier copy that was never measured has nothing to give, so this copy is returned
        // unchanged.
        if (earlier.VoiceLengthsAt is null) return this;
        // Both id and text must match, so a line that was reworded keeps no stale length; among
        // duplicates the first measured length wins.
        var lengths = earlier.Lines.Where(l => l.OriginalMs is not null)
                             .GroupBy(l => (l.Id, l.Text))
                             .ToDictionary(g => g.Key, g => g.First().OriginalMs);
        // Lines that already have a length keep it, and the earlier copy's measurement time and
        // note come over with the lengths.
        return new GameScript { GameId = GameId, Source = Source, Language = Language, ReadAt = ReadAt,
            VoiceLengthsAt = earlier.VoiceLengthsAt, VoiceLengthsNote = earlier.VoiceLengthsNote,
            Lines = Lines.Select(l => l.OriginalMs is null && lengths.TryGetValue((l.Id, l.Text), out var ms) ? l with { OriginalMs = ms } : l).ToList() };
    }
}

/// One file per game in the store's directory, named by the game's slug.
public sealed class GameScriptStore
{
    private readonly string _dir;
    /// <summary>
    /// A null entry records a file that is missing or unreadable, so later lookups skip the disk
    /// until Save or Delete changes it.
    /// </summary>
    private readonly Dictionary<string, GameScript?> _loaded = new();
    private static readonly JsonSerializerOptions Json = new()
        { WriteIndented = false, PropertyNameCaseInsensitive = true };

    public GameScriptStore(string directory) { _dir = directory; Directory.CreateDirectory(_dir); }

    private string PathFor(string gameId) => Path.Combine(_dir, Profiles.GameIdentity.Slug(gameId) + ".json");

    public GameScript? Find(string gameId)
    {
        lock (_loaded)
        {
            // Served from the cache without rereading, so edits made to the file by hand go unseen
            // while this store lives.
            if (_loaded.TryGetValue(gameId, out var cached)) return cached;
            GameScript? found = null;
            try
            {
                var path = PathFor(gameId);
                if (File.Exists(path)) found = JsonSerializer.Deserialize<GameScript>(File.ReadAllText(path), Json);
            }
            catch (Exception e) when (e is JsonException or IOException or NotSupportedException) { found = null; }
            _loaded[gameId] = found;
            return found;
        }
    }

    /// Saved when the script is new, and again when it is the same lines but now
    /// with lengths. Everything else unchanged would rewrite the file every play.
    public bool Save(GameScript script)
    {
        lock (_loaded)
        {
            var current = Find(script.GameId);
            // VoiceLengthsAt is compared so that a copy gaining lengths is written even when its
            // lines are otherwise unchanged.
            if (current is not null && current.SameLines(script) && current.Source == script.Source
                && current.VoiceLengthsAt == script.VoiceLengthsAt) return false;
            // The file is written before the cache is updated, so a failed write leaves the cached
            // copy as it was.
            AtomicFile.WriteAllText(PathFor(script.GameId), JsonSerializer.Serialize(script, Json));
            _loaded[script.GameId] = script;
        }
        // Raised outside the lock, so handlers may call back into the store without holding it.
        Saved?.Invoke(script);
        return true;
    }

    public event Action<GameScript>? Saved;

    public void Delete(string gameId)
    {
        // A file that cannot be deleted is ignored, but the cache entry is already gone, so the
        // next Find rereads it.
        lock (_loaded) { _loaded.Remove(gameId); try { File.Delete(PathFor(gameId)); } catch (IOException) { } }
    }
}
