namespace Quavefen.Runtime.Packs;

/// <summary>Ein Katalogeintrag für ein Stimmpaket.</summary>
public sealed record VoicePackInfo(string Id, string Name,
    string? Description = null, int Version = 1, double? Coverage = null,
    string? MinApp = null,
    /// <summary>Name des Spiels, dem das Paket zugeordnet ist.</summary>
    string? GameName = null,
    /// <summary>Ziel-Bitrate der Clips in bit/s.</summary>
    int Bitrate = 28_000,
    /// <summary>Clip-Engine des Pakets.</summary>
    string? Engine = null);

/// <summary>
/// Ergebnis eines Paketbaus: erzeugte Datei, zugehöriger Eintrag und Anzahl fehlender Einträge.
/// </summary>
public sealed record VoicePackBuild(string File, VoicePackOffer Entry, int Missing);
