namespace Quavefen.Core.Speech;

/// <summary>Reading style for speech.</summary>
public enum SpeechStyle { Neutral, Urgent, Angry, Excited, Sad, Calm, Whisper }
