/*
 * Lowers the volume of every audio session that belongs to one process on the default playback
 * device while speech plays, and raises it back once speech stops. SetSpeaking cancels any running
 * fade and starts a new one on the thread pool, and Ramp finds the sessions, records their volumes
 * and steps them toward the target. The recorded volumes are written to a state file before the
 * first fade down. RestoreAfterCrash reads that file on a later run, and Dispose runs a restore
 * synchronously.
 */
using NAudio.CoreAudioApi;

namespace Quavefen.Platform.Audio;

/// Ducks the game's own audio sessions while we speak (FR-7.2). Off by default;
/// the saved volumes are persisted so a crash can't leave the game muted.
public sealed class GameAudioDucker : IDisposable
{
    private readonly int _pid;
    private readonly string _stateFile;
    /// <summary>
    /// Volumes from before the duck, keyed by session instance identifier; each fade computes its
    /// values from these, so they must hold un-ducked levels.
    /// </summary>
    private readonly Dictionary<string, float> _original = new();
    private readonly object _gate = new();
    /// <summary>
    /// The source for the fade in progress; each SetSpeaking call replaces it so only the newest
    /// fade keeps stepping.
    /// </summary>
    private CancellationTokenSource? _ramp;
    private bool _ducked;

    public bool Enabled { get; set; }
    /// <summary>
    /// Fraction removed from each recorded volume: with 0.35, a session at 0.8 fades to 0.52.
    /// </summary>
    public double Amount { get; set; } = 0.35; // duck by 35%

    public GameAudioDucker(int processId, string stateFile)
    {
        _pid = processId;
        _stateFile = stateFile;
    }

    private static IEnumerable<AudioSessionControl> Sessions(MMDevice device)
    {
        var mgr = device.AudioSessionManager;
        // Sessions are refreshed on every call so sessions the game opened since the last fade are
        // seen.
        mgr.RefreshSessions();
        var list = mgr.Sessions;
        for (int i = 0; i < list.Count; i++)
            yield return list[i];
    }

    public void SetSpeaking(bool speaking)
    {
        // When ducking has been switched off but a duck is still active, this still lets the
        // restore path run.
        if (!Enabled && !_ducked) return;
        lock (_gate)
        {
            _ramp?.Cancel();
            _ramp = new CancellationTokenSource();
            var ct = _ramp.Token;
            if (speaking && Enabled)
                _ = Task.Run(() => Ramp(down: true, ct), ct);
            else if (!speaking && _ducked)
                _ = Task.Run(async () => { await Task.Delay(350, ct); Ramp(down: false, ct); }, ct);
        }
    }

    private void Ramp(bool down, CancellationToken ct)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var mine = Sessions(device).Where(s => (int)s.GetProcessID == _pid).ToList();
            if (mine.Count == 0) return;

            // Remember the current volumes once, then fade — 120 ms in 6 steps.
            lock (_gate)
            {
                // Volumes are captured only on the first duck, so a second fade down does not save
                // already-lowered levels as originals. They are saved to disk before the flag is
                // set.
                if (down && !_ducked)
                {
                    foreach (var s in mine)
                        _original[s.GetSessionInstanceIdentifier] = s.SimpleAudioVolume.Volume;
                    SaveState();
                    _ducked = true;
                }
            }
            // Six steps of 20 ms give the 120 ms fade; cancellation stops it mid-step and leaves
            // the volume where it is.
            for (int step = 1; step <= 6 && !ct.IsCancellationRequested; step++)
            {
                foreach (var s in mine)
                {
                    if (!_original.TryGetValue(s.GetSessionInstanceIdentifier, out var orig)) continue;
                    // Example, fading down from 0.8 with Amount 0.35: step 3 sets 0.8 + (0.52 −
                    // 0.8) × 3/6 = 0.66.
                    float target = down ? (float)(orig * (1 - Amount)) : orig;
                    float from = down ? orig : (float)(orig * (1 - Amount));
                    s.SimpleAudioVolume.Volume = from + (target - from) * step / 6f;
                }
                Thread.Sleep(20);
            }
            // State is cleared only after a restore has reached its last step, so a cancelled
            // restore keeps the originals for the next fade.
            if (!down && !ct.IsCancellationRequested)
            {
                lock (_gate)
                {
                    _ducked = false;
                    _original.Clear();
                    try { File.Delete(_stateFile); } catch (IOException) { }
                }
            }
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
        }
    }

    /// Second-level safety: persist must-restore sessions across a crash.
    private void SaveState()
    {
        try
        {
            string json = System.Text.Json.JsonSerializer.Serialize(new { pid = _pid, volumes = _original });
            File.WriteAllText(_stateFile, json);
        }
        catch (IOException) { }
    }

    /// Restores anything a previous run left ducked.
    public static void RestoreAfterCrash(string stateFile)
    {
        // Static and independent of any instance; it needs only the state file from an earlier
        // run.
        if (!File.Exists(stateFile)) return;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(stateFile));
            int pid = doc.RootElement.GetProperty("pid").GetInt32();
            var volumes = doc.RootElement.GetProperty("volumes")
                .EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetSingle());
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            foreach (var s in Sessions(device))
            {
                // Only sessions whose process id and instance identifier both match the saved ones
                // get a volume back.
                if ((int)s.GetProcessID == pid && volumes.TryGetValue(s.GetSessionInstanceIdentifier, out var v))
                    s.SimpleAudioVolume.Volume = v;
            }
        }
        catch (Exception) { }
        // The state file is deleted even when parsing or restoring failed, so a bad file is not
        // retried on every run.
        try { File.Delete(stateFile); } catch (IOException) { }
    }

    public void Dispose()
    {
        // Any pending fade is cancelled first. The restore then runs on this thread with no token,
        // so it finishes before Dispose returns.
        lock (_gate) _ramp?.Cancel();
        if (_ducked)
            Ramp(down: false, CancellationToken.None);
    }
}
