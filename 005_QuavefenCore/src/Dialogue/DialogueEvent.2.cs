namespace Quavefen.Core.Dialogue;

using Quavefen.Core.Speakers;
using Quavefen.Core.Text;

/// <summary>
/// Kinds of text source that dialogue arrives from.
/// </summary>
public enum SourceKind { Engine, Memory, Accessibility, Ocr }
public enum DialogueEventKind { Candidate, Committed, Revised, Cleared, Filtered, Dropped }
