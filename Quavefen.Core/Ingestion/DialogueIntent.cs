namespace Quavefen.Core.Ingestion;

/// <summary>What a transcribed line is: spoken game text, or the game's log and notification chrome.</summary>
public enum DialogueIntent { Unknown, Dialogue, GameLog }

/// <summary>One transcribed line of on-screen text.</summary>
public sealed record TranscriptLine(string Text);
