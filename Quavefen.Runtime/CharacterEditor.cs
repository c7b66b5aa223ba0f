using Quavefen.Core.Profiles;
using Quavefen.Core.Speakers;

namespace Quavefen.Runtime;

/// <summary>
/// Lets a dialogue picker rename / reassign / merge characters without doing a string→id
/// exchange. `Registry` is the projected view to read for display; `ApplyAsync` is the one
/// mutation path — it runs on the runtime thread when this handle is part of a running
/// <see cref="DubbingSession"/>, or directly otherwise (offline / tests).
/// </summary>
public sealed class CharacterEditor
{
    private readonly DubbingSession? _session;

    public GameProfile Profile { get; }
    public CharacterRegistry Registry { get; }
    public bool IsLive => _session != null;

    internal CharacterEditor(GameProfile profile, CharacterRegistry registry,
        DubbingSession? session, Action? wireOffline)
    {
        Profile = profile;
        Registry = registry;
        _session = session;
        // Runs before the constructor returns, after all properties are set, so the hook can
        // already read Profile and Registry.
        wireOffline?.Invoke();
    }

    /// <summary>Apply a registry mutation. Validation errors (unknown id, merge cycle)
    /// surface to the returned task exactly like a direct registry call.</summary>
    public Task ApplyAsync(Action<CharacterRegistry> change)
    {
        // Offline, the change runs synchronously on the caller's thread, so an exception from it
        // is thrown here directly rather than carried by the returned task.
        if (_session == null) { change(Registry); return Task.CompletedTask; }  // Offline path.
        // A live session routes the change through its runtime thread so the registry is only
        // mutated where the running pipeline reads it.
        return _session.InvokeAsync(() => change(Registry));
    }
}
