namespace Quavefen.Core.Scheduling;

/// <summary>
/// Playback surface for utterances.
/// </summary>
public interface IPlaybackPort
{
    void Play(Utterance u);
    /// <summary>
    /// fadeMs sets how long the stop fades out.
    /// </summary>
    void Stop(Utterance u, double fadeMs);

    /// <summary>Remaining playback time of the utterance in milliseconds.</summary>
    double RemainingMs(Utterance u);
}
