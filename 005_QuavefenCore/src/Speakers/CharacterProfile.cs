namespace Quavefen.Core.Speakers;

public enum Presentation { Unknown, Male, Female, Neutral }
public enum CharacterRole { Dialogue, Narrator }
/// <summary>
/// Records how the character was identified.
/// </summary>
public enum CharacterOrigin { Metadata, Label, NamePlate, Color, Default, Manual }
