using System.Collections.Concurrent;
using Quavefen.Core.Cache;
using Quavefen.Core.Packs;
using Quavefen.Core.Profiles;
using Quavefen.Tts.Audio;

namespace Quavefen.Runtime;

/// <summary>
/// The installed voice packs (<c>Root/&lt;game&gt;/&lt;pack&gt;/pack.json</c> and its clips), looked up by
/// the pack key of game, speaker and text: first the speaker's own key, then the same text under
/// each cast member of the game's packs.
/// </summary>
public sealed class VoicePackLookup(string root)
{
    private sealed record Entry(VoicePackManifest Pack, PackLine Line, string Dir);
    /// <summary>A game's pack lines by key, and the names of its packs' cast.</summary>
    private sealed record GameIndex(Dictionary<string, Entry> Lines, IReadOnlyList<string> Cast);

    private readonly ConcurrentDictionary<string, GameIndex> _index = new();

    public string Root { get; } = root;

    /// <summary>The name of a character id in the running game, for lookups by cache key.</summary>
    public Func<string, string?>? CharacterName { get; set; }

    public string PackDir(string game, string id) => Path.Combine(Root, GameIdentity.Slug(game), id);

    public IReadOnlyList<VoicePackManifest> Installed(string game)
    {
        var dir = Path.Combine(Root, GameIdentity.Slug(game));
        if (!Directory.Exists(dir)) return [];
        return Directory.EnumerateDirectories(dir)
            .Where(d => !d.EndsWith(".installing", StringComparison.Ordinal))
            .Select(d => VoicePackManifest.Read(Path.Combine(d, "pack.json")))
            .OfType<VoicePackManifest>().Where(m => m.Game == game)
            .OrderByDescending(m => m.Version).ToList();
    }

    /// <summary>Forgets the game's index: the next lookup reads the packs from disk again.</summary>
    public void Invalidate(string game) => _index.TryRemove(game, out _);

    private GameIndex Index(string game) => _index.GetOrAdd(game, g =>
    {
        var index = new Dictionary<string, Entry>(StringComparer.Ordinal);
        // The newest version of a pack comes first and keeps its keys.
        foreach (var pack in Installed(g))
            foreach (var line in pack.Lines)
                index.TryAdd(line.Key, new Entry(pack, line, PackDir(g, pack.Id)));
        return new GameIndex(index, index.Values.Select(e => e.Pack).Distinct().SelectMany(p => p.Cast).Select(c => c.Name).Distinct().ToList());
    });

    private Entry? Lookup(string game, string? speaker, string text)
    {
        var (index, cast) = Index(game);
        if (index.Count == 0) return null;
        if (index.TryGetValue(VoicePackKeys.For(game, speaker ?? "", text), out var hit)) return hit;
        foreach (var name in cast)
            if (index.TryGetValue(VoicePackKeys.For(game, name, text), out hit)) return hit;
        return null;
    }

    public bool Contains(string game, string? speaker, string text) => Lookup(game, speaker, text) is not null;

    /// <summary>The length of the game's own recording of the line, where the pack knows it.</summary>
    public double? OriginalMs(string game, string? speaker, string text) => Lookup(game, speaker, text)?.Line.OriginalMs;

    public PackHit? Find(string game, string? speaker, string text) => Hit(Lookup(game, speaker, text), speaker);

    /// <summary>A line by its pack key, such as the Next of another.</summary>
    public PackHit? FindKey(string game, string key, string? speaker) =>
        Hit(Index(game).Lines.GetValueOrDefault(key), speaker);

    /// <summary>The pack clip for a cache key: the character's name and the text make the pack key.</summary>
    public CachedAudio? TryGet(AudioCacheKey key) =>
        Find(key.GameId, CharacterName?.Invoke(key.CharacterId), key.Text)?.Audio;

    private static PackHit? Hit(Entry? entry, string? speaker)
    {
        if (entry is null) return null;
        var audio = Load(Path.Combine(entry.Dir, entry.Line.File), entry.Pack.Id);
        if (audio is null) return null;
        var cast = entry.Pack.Cast.FirstOrDefault(c => string.Equals(c.Name, speaker, StringComparison.OrdinalIgnoreCase));
        return new PackHit(audio, entry.Pack.Id, cast?.Speed ?? 1.0, entry.Line.Next);
    }

    /// <summary>An Opus clip (.vxo) or a WAV file; null when it is missing or damaged.</summary>
    private static CachedAudio? Load(string file, string packId)
    {
        try
        {
            if (file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
            {
                var (samples, rate) = WavIo.ReadMono(file);
                return new CachedAudio(samples, rate, "voicepack:" + packId);
            }
            return OpusClip.Decode(File.ReadAllBytes(file)) is { } clip ? new CachedAudio(clip.Samples, clip.SampleRate, "voicepack:" + packId) : null;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) { return null; }
    }
}
