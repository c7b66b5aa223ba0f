/*
 * Voice profiles loaded from camelCase JSON, plus a similarity matrix whose rows and columns
 * follow the order of Voices. SimilarityOf turns ids into positions through an index built on
 * first use.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Quavefen.Core.Speakers;

namespace Quavefen.Core.Voices;

public sealed record VoiceProfile
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public Presentation Presentation { get; init; } = Presentation.Unknown;
    public double MedianF0 { get; init; }
    public Energy Energy { get; init; }
    public bool NarratorSuitable { get; init; }
    public required string Reference { get; init; }
    public double TimbreFactor { get; init; } = 1.0;
    public string Provenance { get; init; } = "";
}

public sealed class VoiceCatalog
{
    public int Version { get; init; } = 1;
    public List<VoiceProfile> Voices { get; init; } = [];
    public double[][] Similarity { get; init; } = [];

    /// <summary>
    /// The index is built on the first SimilarityOf call and then kept; duplicate voice ids make
    /// that build throw.
    /// </summary>
    [JsonIgnore] private Dictionary<string, int>? _index;

    public VoiceProfile? Get(string id) => Voices.FirstOrDefault(v => v.Id == id);

    public double SimilarityOf(string a, string b)
    {
        // Equal ids give 1.0 even when the id is not in the catalog.
        if (a == b) return 1.0;
        _index ??= Voices.Select((v, i) => (v.Id, i)).ToDictionary(x => x.Id, x => x.i);
        // An unknown id, or a row or column missing from the matrix, gives 0.5 instead of
        // throwing.
        if (!_index.TryGetValue(a, out var i) || !_index.TryGetValue(b, out var j)) return 0.5;
        if (i >= Similarity.Length || j >= Similarity[i].Length) return 0.5;
        return Similarity[i][j];
    }

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        WriteIndented = true
    };

    /// <summary>
    /// A JSON null deserializes to null and is turned into an InvalidDataException.
    /// </summary>
    public static VoiceCatalog Load(string path)
        => JsonSerializer.Deserialize<VoiceCatalog>(File.ReadAllText(path), Json)
           ?? throw new InvalidDataException("empty voice catalog " + path);
}
