using System.Text.Json.Serialization;

namespace Quavefen.Runtime.Packs;

// Eintrag der Angebotsliste für Stimmen-Pakete. Jedes Angebot kann seine Mindest-App-Version
// tragen; JSON-Leser, die das Feld nicht kennen, ignorieren es.
public sealed record VoicePackOffer
{
    public required string Id { get; init; }
    public required string Game { get; init; }
    public string GameName { get; init; } = "";
    public required string Name { get; init; }
    public string? Description { get; init; }
    public string Language { get; init; } = "de";
    public int Version { get; init; } = 1;
    public int Lines { get; init; }
    public int Characters { get; init; }
    public string? Engine { get; init; }
    public double? Coverage { get; init; }
    /// <summary>
    /// Built as game plus the file name, so the channel must host packs in one folder per game.
    /// </summary>
    public required string Url { get; init; }       // relativ zum Kanal: "<game>/<name>"
    public long Bytes { get; init; }
    public required string Sha256 { get; init; }
    public string? MinApp { get; init; }            // "0.8.0": erst ab dieser App anbieten

    /// <summary>
    /// Not serialized; only set locally to compare against the offered version.
    /// </summary>
    [JsonIgnore] public int? InstalledVersion { get; init; }   // vom Dienst gesetzt
    [JsonIgnore] public bool IsUpdate => InstalledVersion is int v && Version > v;
    /// <summary>
    /// Sizes from 1,073,741,824 bytes on show decimal GB with a comma, for example 1.5e9 bytes as
    /// "1,5 GB"; smaller sizes show whole MB with at least 1, so 400 kB shows "1 MB".
    /// </summary>
    [JsonIgnore] public string SizeText => Bytes >= 1_073_741_824 ? FormattableString.Invariant($"{Bytes / 1e9:0.0} GB").Replace('.', ',')
                                         : $"{Math.Max(1, Bytes / 1_000_000)} MB";
}
