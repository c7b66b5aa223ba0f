namespace Quavefen.Core.Speech;

/// <summary>Reading style for speech.</summary>
/// <summary>
/// Neutral is the plain voice for every part: Normal and Speaking name the same value. Auto lets the
/// synthesizer pick; the rest are styles of the offline engines and the voice shaping.
/// </summary>
public enum SpeechStyle
{
    Neutral, Urgent, Angry, Excited, Sad, Calm, Whisper,
    Auto, Happy, Emphatic, Serious, Fearful, Alarm, House, Overlay, Radio, Telephone,
    Normal = Neutral, Speaking = Neutral,
}
