namespace Quavefen.Tts;

/// <summary>
/// Queue order, lowest first: the queue runs the highest first, a request at Activity or above
/// interrupts a running Background sentence, and a full queue evicts the lowest.
/// </summary>
public enum SpeechPriority { Background, Prefetch, Normal, Activity, Narration, CurrentLine, Preview }
