namespace Quavefen.Core.Speech;

/// <summary>Reading style for speech.</summary>
/// <remarks>
/// Neutral is the plain voice for every part: Normal, Speaking and Auto (a request that names no
/// style) are the same value. The rest are styles of the delivery, the offline engines and the
/// voice shaping.
/// </remarks>
public enum SpeechStyle
{
    Neutral, Urgent, Angry, Excited, Sad, Calm, Whisper,
    Happy, Emphatic, Serious, Fearful, Alarm, House, Overlay, Radio, Telephone,
    Normal = Neutral, Speaking = Neutral, Auto = Neutral,
}
