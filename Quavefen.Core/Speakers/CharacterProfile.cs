namespace Quavefen.Core.Speakers;

/// <summary>A pack's narrator voice has no presentation of its own: Narration is Unknown.</summary>
public enum Presentation { Unknown, Male, Female, Neutral, Narration = Unknown }
public enum CharacterRole { Dialogue, Narrator }
/// <summary>
/// Records how the character was identified.
/// </summary>
public enum CharacterOrigin { Metadata, Label, NamePlate, Color, Default, Manual, Detected, Near, Created }
