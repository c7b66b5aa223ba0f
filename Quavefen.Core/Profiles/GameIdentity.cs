/*
 * Describes a game executable as an immutable record and turns any id into a file-safe slug.
 * GameProfileStore names profile files by Slug(GameId) and compares VersionKey values to spot a
 * changed executable.
 */
using Quavefen.Core.Dialogue;

namespace Quavefen.Core.Profiles;

/// <summary>Die Identität eines Spiels, nach der sein Profil gefunden wird. Der Dateiname wird aus <c>GameId</c> abgeleitet.</summary>
public sealed record GameIdentity
{
    public required string GameId { get; init; }
    public required string DisplayName { get; init; }
    public required string ExeName { get; init; }
    public string? ProductName { get; init; }
    public string? CompanyName { get; init; }
    public string? FileVersion { get; init; }
    public string? ProductVersion { get; init; }
    public long ExeSize { get; init; }
    public string? ExeFingerprint { get; init; }
    public string? Engine { get; init; }
    public string? Architecture { get; init; } = "x64";
    public string? AntiCheat { get; init; }
    public string? Store { get; init; }
    /// <summary>
    /// Takes the file version and up to the first 12 fingerprint characters, using "?" for each
    /// missing part. For example, version 1.2 with no fingerprint gives "1.2/?".
    /// </summary>
    public string VersionKey => $"{FileVersion ?? "?"}/{ExeFingerprint?[..Math.Min(12, ExeFingerprint.Length)] ?? "?"}";

    public static string Slug(string s)
    {
        // Non-letters and non-digits become '-', then runs collapse and ends trim, so "My Game:
        // II" gives "my-game-ii". Input with no letters or digits gives "game".
        var cleaned = new string(s.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
        var slug = string.Join('-', cleaned.Split('-', StringSplitOptions.RemoveEmptyEntries));
        return slug.Length == 0 ? "game" : slug;
    }
}

/// <summary>Ein Bildbereich, in dem Untertitel erscheinen.</summary>
public sealed record SubtitleRegion(RectF Rect, bool UserDefined, DateTimeOffset Updated, int Confidence = 0);
