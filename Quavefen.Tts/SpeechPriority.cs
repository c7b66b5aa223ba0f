namespace Quavefen.Tts;

/// <summary>
/// Queue order, lowest first: the queue runs the highest first, a request at Activity or above
/// interrupts a running Background sentence, and a full queue evicts the lowest. The session's
/// current line is Narration: it is foreground, as <c>SpeechSynthesizer.ForegroundActive</c> counts it.
/// </summary>
public enum SpeechPriority { Background, Prefetch, Normal, Activity, Narration, Preview, CurrentLine = Narration }
