using Quavefen.Core.Profiles;
using Quavefen.Core.Speakers;

namespace Quavefen.App.ViewModels;

/// <summary>A game in the characters page's selector.</summary>
public sealed record GameChoice(string GameId, string Name, GameProfile Profile)
{
    public override string ToString() => Name;
}

/// <summary>A character card: the character and the name of its voice.</summary>
public sealed class CharacterItem
{
    public required Character Character { get; init; }
    public required string VoiceName { get; init; }
    public string Id => Character.Id;
    public string Name => Character.Name;
    public override string ToString() => Name;
}
