namespace Quavefen.App.Infrastructure;

/// <summary>
/// One Quavefen per user session: the first instance holds a named mutex and waits on a named
/// event, which a later launch sets to bring the first one forward.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private const string Name = "Quavefen.SingleInstance";
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _signal;
    private readonly RegisteredWaitHandle? _wait;

    public bool IsFirst { get; }

    public SingleInstance(Action onSignal)
    {
        _mutex = new Mutex(true, @"Local\" + Name, out var created);
        IsFirst = created;
        _signal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\" + Name + ".Activate");
        if (IsFirst)
            _wait = ThreadPool.RegisterWaitForSingleObject(_signal, (_, _) => onSignal(), null, Timeout.Infinite, executeOnlyOnce: false);
    }

    /// <summary>Wakes the first instance.</summary>
    public void SignalFirst() => _signal.Set();

    public void Dispose()
    {
        _wait?.Unregister(null);
        if (IsFirst) _mutex.ReleaseMutex();
        _mutex.Dispose();
        _signal.Dispose();
    }
}
