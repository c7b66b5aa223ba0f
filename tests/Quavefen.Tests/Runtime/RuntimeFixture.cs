using Quavefen.Core.Storage;
using Quavefen.Platform.Games;
using Quavefen.Runtime;
using Quavefen.Tests.Tts;

namespace Quavefen.Tests.Runtime;

/// <summary>A host on a temporary AppPaths, its engine started on the tiny graphs.</summary>
public sealed class RunningHost : IAsyncLifetime
{
    public string Root { get; } = Directory.CreateTempSubdirectory("quavefen-host-").FullName;
    public QuavefenHost Host { get; private set; } = null!;
    public bool InstalledBeforeStart { get; private set; }
    public HostState StateBeforeStart { get; private set; }

    public async Task InitializeAsync()
    {
        Host = new QuavefenHost(new AppPaths(Root));
        // No game detection here: it enumerates the desktop's windows.
        Host.Settings.Update(s => { s.AutoDetectGames = false; s.CheckVoicePacks = false; s.Sources = Quavefen.Core.Settings.SourcePreference.MemoryOnly; });
        InstalledBeforeStart = Host.Models.IsInstalled(Quavefen.Tts.Models.ModelSet.Core);
        StateBeforeStart = Host.State;
        TinyModels.Write(Host.Models.ModelRoot);
        await Host.StartEngineAsync();
    }

    /// <summary>A window of a game that is not running: the session's sources find nothing to read.</summary>
    public GameWindow Window(string exe = "Harbour Tales.exe")
    {
        var dir = Path.Combine(Root, "game");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, exe);
        if (!File.Exists(path)) File.WriteAllBytes(path, new byte[1024]);
        return new GameWindow { Hwnd = 0x1234, ProcessId = 4242, Title = "Harbour Tales", ClassName = "UnityWndClass", ExePath = path,
            ClientScreenRect = new PixelRect(0, 0, 1920, 1080), Mode = WindowMode.Borderless };
    }

    public Task DisposeAsync()
    {
        Host.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return Task.CompletedTask;
    }
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<RunningHost>;
