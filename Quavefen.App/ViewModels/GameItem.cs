using Quavefen.Core.Profiles;

namespace Quavefen.App.ViewModels;

/// <summary>A game profile shaped for the view: the <see cref="GameProfile"/> itself plus the derived
/// text that shows in lists and on the details page.</summary>
public sealed class GameItem
{
    /// <summary>
    /// Every derived text below reads from this profile on each access, so none of them is cached
    /// here.
    /// </summary>
    public required Quavefen.Core.Profiles.GameProfile Profile { get; init; }

    /// <summary>
    /// Required, so an item is never built without its cache text; nothing here derives it from the
    /// profile.
    /// </summary>
    public required string CacheText { get; init; }
    public string Name => Profile.Identity.DisplayName;
    public string GameId => Profile.Identity.GameId;

    /// <summary>The executable name, engine and store, in that order, joined so an empty
    /// field costs neither its column nor its separator.</summary>
    public string Detail => string.Join("  ·  ",
        new[] { Profile.Identity.ExeName, Profile.Identity.Engine, Profile.Identity.Store }
            .Where(x => !string.IsNullOrEmpty(x)));

    /// <summary>When the user ran a game last, as the locale's date and time pattern.</summary>
    public string LastPlayed => Profile.LastPlayed.LocalDateTime.ToString("g");

    /// <summary>Every character the profile holds, leaving out the default speaker.</summary>
    public int CharacterCount => Profile.Characters.Characters.Count(c => !c.IsDefault);

    /// <summary>The character count and last play that the game list carries under each game's
    /// heading.</summary>
    public string ListDetail => $"{CharacterCount} {(CharacterCount == 1 ? "Charakter" : "Charaktere")} · zuletzt gespielt {LastPlayed}";

    /// <summary>The dialogue lines recorded in the profile's compatibility data.</summary>
    public int Lines => Profile.Compatibility.DialogueLines;

    /// <summary>How the subtitle region is known: set by the user, learned, or not known yet.</summary>
    public string Region
    {
        // Evaluated on every read, so the text follows changes to the region list without a
        // refresh.
        get
        {
            // A single user-defined region outranks any number of learned ones, so this check has
            // to run before the count.
            if (Profile.Regions.Any(r => r.UserDefined)) return "von dir festgelegt";
            // An empty region list is the only case that reads as not known yet.
            return Profile.Regions.Count > 0 ? "gelernt" : "noch unbekannt";
        }
    }

    /// <summary>The anti-cheat found in this game, phrased for the view. Null where none was
    /// found.</summary>
    public string? AntiCheat => Profile.Identity.AntiCheat is { } name
        ? $"Anti-Cheat erkannt ({name}): Das Auslesen des Spielspeichers ist für dieses Spiel deaktiviert."
        : null;

    /// <summary>The sources disabled for this game, each with its reason. Null where none was
    /// disabled.</summary>
    public string? Disabled => Profile.DisabledSources.Count > 0
        ? "Deaktiviert: " + string.Join("; ", Profile.DisabledSources.Select(kv => kv.Key + " (" + kv.Value + ")"))
        : null;
}
