namespace Quavefen.Core.Dialogue;

using Quavefen.Core.Speakers;
using Quavefen.Core.Text;

/// <summary>
/// Kinds of text source that dialogue arrives from.
/// </summary>
public enum SourceKind
{
    Engine, Memory, Accessibility, Ocr,
    Integration = Engine, Uia = Accessibility, UiAutomation = Accessibility,
}
/// <summary>
/// A committed line is New to the sources and a LineCommitted to the session; a line that leaves
/// the screen (cleared or replaced) is LineEnded to the stabilizer and LineCleared downstream.
/// </summary>
public enum DialogueEventKind
{
    Candidate, Committed, Revised, Cleared, Filtered, Dropped, Abandoned,
    New = Committed, LineCommitted = Committed, Changed = Revised, LineEnded = Cleared, LineCleared = Cleared,
}
