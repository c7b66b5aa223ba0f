namespace Quavefen.Runtime;

/// <summary>
/// What the host is doing. A first start (or missing models) is NeedsSetup, on which the App opens
/// onboarding (NeedsOnboarding); waiting for a game is Idle (Ready).
/// </summary>
public enum HostState
{
    Starting, NeedsSetup, Idle, Dubbing, Paused, Error,
    NeedsOnboarding = NeedsSetup, Ready = Idle,
}
