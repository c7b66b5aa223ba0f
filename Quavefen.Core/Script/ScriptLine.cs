namespace Quavefen.Core.Script;

/// <summary>One line of a game's script: its id in the game, the speaker the game names, the
/// German text, and where known the original recording's length and text.</summary>
public sealed record ScriptLine(string Id, string? Speaker, string Text, double? OriginalMs = null, string? Original = null);
