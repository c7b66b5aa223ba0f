using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Quavefen.Core.Profiles;
using Quavefen.Platform.Native;

namespace Quavefen.Platform.Games;

/// <summary>
/// Finds top-level windows that are likely a running game and works out what game each one is: identity from the PE version
/// resource, exe size and a content fingerprint, plus engine, store and anti-cheat detection.
/// </summary>
public sealed class GameDetector
{
    /// <summary>Minimum score for "a game" - see <see cref="Evaluate"/>.</summary>
    public const int GameThreshold = 4;

    /// <summary>Exe basenames that are never a game even when fullscreen.</summary>
    private static readonly HashSet<string> NotGames = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer.exe", "searchhost.exe", "startmenuexperiencehost.exe", "shellexperiencehost.exe", "applicationframehost.exe",
        "textinputhost.exe", "systemsettings.exe", "taskmgr.exe", "mmc.exe", "cmd.exe", "powershell.exe", "pwsh.exe",
        "windowsterminal.exe", "conhost.exe", "openconsole.exe", "notepad.exe", "notepad++.exe", "code.exe", "devenv.exe",
        "rider64.exe", "idea64.exe", "chrome.exe", "msedge.exe", "firefox.exe", "opera.exe", "brave.exe", "vivaldi.exe",
        "discord.exe", "slack.exe", "teams.exe", "ms-teams.exe", "zoom.exe", "skype.exe", "spotify.exe", "obs64.exe",
        "steam.exe", "steamwebhelper.exe", "epicgameslauncher.exe", "galaxyclient.exe", "eadesktop.exe", "origin.exe",
        "upc.exe", "battle.net.exe", "itch.exe", "playnite.desktopapp.exe", "playnite.fullscreenapp.exe", "xboxpcapp.exe",
        "winword.exe", "excel.exe", "powerpnt.exe", "outlook.exe", "onenote.exe", "acrobat.exe", "acrord32.exe",
        "claude.exe", "quavefen.exe", "lossless scaling.exe", "losslessscaling.exe", "wallpaper64.exe", "wallpaper32.exe",
        "rtss.exe", "msiafterburner.exe", "nvcontainer.exe", "radeonsoftware.exe", "lghub.exe", "icue.exe",
        "virtualdesktop.streamer.exe", "mstsc.exe", "msrdc.exe", "vlc.exe", "mpc-hc64.exe", "photos.exe",
        "gimp-2.10.exe", "blender.exe",
    };

    /// <summary>Path markers (lower case) of game library folders.</summary>
    private static readonly string[] LibraryMarkers =
    {
        "\\steamapps\\common\\", "\\epic games\\", "\\gog games\\", "\\gog galaxy\\games\\", "\\xboxgames\\",
        "\\itch\\apps\\", "\\ubisoft game launcher\\games\\", "\\ea games\\", "\\games\\", "\\amazon games\\library\\",
    };

    /// <summary>Engine fingerprints, checked in order (first match wins), relative to the exe's directory.</summary>
    private static readonly (string File, string Engine)[] EngineMarkers =
    {
        ("UnityPlayer.dll", "Unity"), ("GameAssembly.dll", "Unity (IL2CPP)"), ("MonoGame.Framework.dll", "MonoGame"),
        ("FNA.dll", "FNA"), ("Microsoft.Xna.Framework.dll", "XNA"), ("renpy", "Ren'Py"), ("lib\\py3-windows-x86_64", "Ren'Py"),
        ("data.win", "GameMaker"), ("www\\js\\rpg_core.js", "RPG Maker MV"), ("js\\rmmz_core.js", "RPG Maker MZ"),
        ("nw.dll", "NW.js"), ("acsetup.cfg", "Adventure Game Studio"), ("data.dcp", "Wintermute"), ("scummvm.exe", "ScummVM"),
        ("Engine\\Binaries", "Unreal Engine"), ("libgodot", "Godot"), ("Stardew Valley.dll", "MonoGame (.NET)"),
        ("Terraria.exe", "XNA/FNA (.NET)"), ("bin\\win64\\engine.dll", "Source"), ("love.dll", "LÖVE"), ("SDL2.dll", "SDL2"),
        ("Visionaire Studio", "Visionaire"), ("QuavefenTestGame.dll", "Quavefen Test Game (WPF)"),
    };

    /// <summary>Anti-cheat signatures, looked for as files or folders in the game's directory and its parents.</summary>
    private static readonly (string File, string Name)[] AntiCheatMarkers =
    {
        ("EasyAntiCheat", "Easy Anti-Cheat"), ("EasyAntiCheat_x64.dll", "Easy Anti-Cheat"), ("BattlEye", "BattlEye"),
        ("BEClient_x64.dll", "BattlEye"), ("PnkBstrA.exe", "PunkBuster"), ("XIGNCODE", "XIGNCODE3"),
        ("nProtect", "nProtect GameGuard"), ("GameGuard", "nProtect GameGuard"), ("EAAntiCheat.GameServiceLauncher.exe", "EA Anti-Cheat"),
        ("mhyprot2.sys", "mhyprot"), ("vgc.exe", "Riot Vanguard"), ("FACEIT", "FACEIT"), ("ricochet", "RICOCHET"),
        ("Denuvo", "Denuvo Anti-Cheat"),
    };

    /// <summary>Anti-cheat process names checked as a fallback.</summary>
    private static readonly string[] AntiCheatProcesses =
        { "BEService", "EasyAntiCheat", "EasyAntiCheat_EOS", "vgc", "FACEIT", "faceitservice", "EAAntiCheat.GameService" };

    private readonly Func<string, bool>? _isKnownGame;
    private readonly int _selfPid = Environment.ProcessId;

    /// <param name="isKnownGame">Optional lookup for "do we already have a profile for this game?" - takes a game ID, returns whether
    /// one is saved locally. null in tests.</param>
    public GameDetector(Func<string, bool>? isKnownGame = null) => _isKnownGame = isKnownGame;

    /// <summary>Every top-level window worth looking at - visible, unowned, not a tool window, not cloaked, has a title and belongs to
    /// another process whose path can be read. Each handle is measured by <see cref="Describe"/>.</summary>
    public IReadOnlyList<GameWindow> EnumerateWindows()
    {
        var found = new List<GameWindow>();
        var foreground = Win32.GetForegroundWindow();
        Win32.EnumWindows((hwnd, _) =>
        {
            var window = Describe(hwnd, foreground);
            if (window is not null) found.Add(window);
            // Returning false would stop EnumWindows early. One rejected window must not hide the
            // ones after it.
            return true; // keep enumerating
        }, 0);
        return found;
    }

    /// <summary>Builds a <see cref="GameWindow"/> for this handle, or null if it isn't worth considering (not visible, owned, a tool
    /// window, cloaked, owned by this process or a system process, no title, or no readable exe path). Runs in a physical-pixel DPI
    /// scope so every rectangle it reports is in screen pixels.</summary>
    public GameWindow? Describe(nint hwnd, nint foreground = 0)
    {
        // The scope is disposed at the end of the method, so the physical-pixel mode covers every
        // rectangle and DPI call made above.
        using var _ = Dpi.PhysicalPixels();
        if (!Win32.IsWindowVisible(hwnd)) return null;
        if (Win32.GetWindow(hwnd, Win32.GW_OWNER) != 0) return null; // owned windows are dialogs/tooltips, never a game's main window
        var exStyle = Win32.GetWindowLongPtr(hwnd, Win32.GWL_EXSTYLE);
        if ((exStyle & Win32.WS_EX_TOOLWINDOW) != 0) return null;
        // Cloaked by DWM - not actually on screen.
        if (Win32.DwmGetWindowAttributeInt(hwnd, Win32.DWMWA_CLOAKED, out var cloaked, 4) == 0 && cloaked != 0) return null;

        Win32.GetWindowThreadProcessId(hwnd, out var pid);
        // PIDs 0 to 4 are the idle and System processes. The detector's own windows are excluded
        // too.
        if (pid == _selfPid || pid <= 4) return null;
        var title = Win32.WindowText(hwnd);
        if (string.IsNullOrWhiteSpace(title)) return null;

        var path = Win32.ProcessPath(pid);
        if (path is null) return null; // exe path not readable (e.g. a protected process)

        var minimized = Win32.IsIconic(hwnd);

        // The client area in screen pixels, not the whole window rect (title bar, borders).
        Win32.GetClientRect(hwnd, out var client);
        var origin = default(Win32.POINT);
        // ClientToScreen turns the client origin (0,0) into screen coordinates. The width and
        // height come from GetClientRect, because its Left and Top are always 0.
        Win32.ClientToScreen(hwnd, ref origin);
        var clientScreen = new Win32.RECT
        {
            Left = origin.X, Top = origin.Y, Right = origin.X + client.Width, Bottom = origin.Y + client.Height,
        };

        var monitor = Win32.MonitorFromWindow(hwnd, Win32.MONITOR_DEFAULTTONEAREST);
        var info = new Win32.MONITORINFOEX { cbSize = Marshal.SizeOf<Win32.MONITORINFOEX>() };
        Win32.GetMonitorInfo(monitor, ref info);

        var style = Win32.GetWindowLongPtr(hwnd, Win32.GWL_STYLE);
        // "Fills" allows overhang. A client area that is larger than the monitor, or offset past
        // its edges, still counts as long as every monitor edge is covered.
        var fillsMonitor = clientScreen.Left <= info.rcMonitor.Left && clientScreen.Top <= info.rcMonitor.Top
                        && clientScreen.Right >= info.rcMonitor.Right && clientScreen.Bottom >= info.rcMonitor.Bottom;
        // A window filling its monitor without a full caption counts as fullscreen; one that still has its caption as borderless.
        var mode = minimized ? WindowMode.Minimized
                 : fillsMonitor && (style & Win32.WS_CAPTION) != Win32.WS_CAPTION ? WindowMode.Fullscreen
                 : fillsMonitor ? WindowMode.Borderless
                 : WindowMode.Windowed;

        var dpi = Win32.GetDpiForWindow(hwnd);

        // A display affinity other than WDA_NONE keeps the window out of screen capture.
        var affinity = Win32.GetWindowDisplayAffinity(hwnd, out var affinityBits) && affinityBits is not Win32.WDA_NONE;

        return new GameWindow
        {
            Hwnd = hwnd,
            ProcessId = pid,
            Title = title,
            ClassName = Win32.ClassName(hwnd),
            ExePath = path,
            ClientScreenRect = PixelRect.From(clientScreen),
            MonitorRect = PixelRect.From(info.rcMonitor),
            Dpi = Math.Max(96u, dpi),
            Mode = mode,
            IsForeground = hwnd == foreground,
            CaptureExcluded = affinity,
        };
    }

    /// <summary>Enumerates candidate windows, skips known non-game executables and scores the rest. Returns the candidates with a
    /// positive score, best first (foreground first among equals) - empty is a legitimate answer.</summary>
    public IReadOnlyList<DetectedGame> Detect()
    {
        var results = new List<DetectedGame>();
        foreach (var window in EnumerateWindows())
        {
            if (NotGames.Contains(window.ExeName)) continue;
            var game = Evaluate(window);
            if (game.Score > 0) results.Add(game);
        }
        // Sorts by score, highest first; among equal scores the foreground window comes first
        // because true sorts above false when descending. The sort is stable, so windows that tie
        // on both keep the order EnumWindows gave them.
        return results.OrderByDescending(d => d.Score).ThenByDescending(d => d.Window.IsForeground).ToList();
    }

    /// <summary>Scores a window as a possible game from a saved profile, library folder, engine or Steam API, fullscreen/borderless mode
    /// and focus, minus points for small windows and system components. Each signal that applied is listed.</summary>
    public DetectedGame Evaluate(GameWindow w)
    {
        var signals = new List<string>();
        var score = 0;

        var identity = Identify(w.ExePath, w.Title);
        var lower = w.ExePath.ToLowerInvariant();
        // A saved profile is the strongest signal. 6 on its own is above GameThreshold (4), even
        // before the folder and mode checks run.
        if (_isKnownGame?.Invoke(identity.GameId) is true) { score += 6; signals.Add("saved game profile"); }
        // The markers are lower case, so they are matched against the lower-cased path. "\games\"
        // catches any folder with that exact name anywhere in the path.
        if (LibraryMarkers.Any(marker => lower.Contains(marker))) { score += 3; signals.Add("in a game library folder"); }
        // Engine and Steam API are alternatives, so together they add at most 3. HasSteamApi is
        // only checked when no engine was found.
        if (identity.Engine is { } engine) { score += 3; signals.Add("engine: " + engine); }
        else if (HasSteamApi(Path.GetDirectoryName(w.ExePath) ?? "")) { score += 3; signals.Add("Steam API"); }
        if (w.Mode is WindowMode.Fullscreen or WindowMode.Borderless) { score += 2; signals.Add(w.Mode.ToString()); }
        if (w.IsForeground) { score += 1; signals.Add("foreground"); }
        // Any window narrower than 480 or shorter than 320 client pixels loses 3. A library-folder
        // game with an engine (3+3) in a 400x300 window scores 3, which is below the threshold.
        if (w.ClientScreenRect.Width < 480 || w.ClientScreenRect.Height < 320) { score -= 3; signals.Add("small window"); }
        // Paths under \windows\ or under Microsoft packages in WindowsApps lose 5. This outweighs
        // the engine and mode signals (3+2) together.
        if (lower.Contains("\\windows\\")
         || lower.Contains("\\windowsapps\\microsoft.")) { score -= 5; signals.Add("system component"); }

        return new DetectedGame(w, identity, score, signals);
    }

    // -- Identification ----------------

    public static GameIdentity Identify(string exePath, string? windowTitle = null)
    {
        FileVersionInfo? fvi = null;
        // Only FileNotFoundException is caught here. Any other failure from GetVersionInfo reaches
        // the caller.
        try { fvi = FileVersionInfo.GetVersionInfo(exePath); } catch (FileNotFoundException) { }

        var exeName = Path.GetFileName(exePath);
        var rawName = Path.GetFileNameWithoutExtension(exePath);
        var productName = fvi?.ProductName is { } p && !string.IsNullOrWhiteSpace(p) && !IsGenericProduct(p) ? p.Trim() : rawName;
        var displayName = fvi?.FileDescription is { } d && !string.IsNullOrWhiteSpace(d) && !IsGenericProduct(d) && d.Length < 60 ? d.Trim() : productName;
        // Falls back to the title only when both resource strings were unusable and the name is
        // still just the exe's base name. Titles of 60 characters or more are skipped.
        if (string.Equals(displayName, rawName, StringComparison.OrdinalIgnoreCase) && windowTitle is { } t && !string.IsNullOrWhiteSpace(t) && t.Length < 60)
            displayName = t.Trim(); // last resort: no usable resource strings, name it from the window title

        var dir = Path.GetDirectoryName(exePath) ?? "";
        long size = 0;
        string? fingerprint = null;
        try
        {
            size = new FileInfo(exePath).Length;
            // This is inside the same try as the size read. If hashing fails, size keeps its value
            // but fingerprint stays null.
            fingerprint = Fingerprint(exePath, size);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        var lower = exePath.ToLowerInvariant();
        var store = lower.Contains("\\steamapps\\") ? "Steam"
                  : lower.Contains("\\epic games\\") ? "Epic"
                  : lower.Contains("gog") ? "GOG"
                  : lower.Contains("\\xboxgames\\") ? "Xbox"
                  : lower.Contains("\\itch\\") ? "itch.io" : null;

        return new GameIdentity
        {
            GameId = GameIdentity.Slug(rawName),
            DisplayName = displayName,
            ExeName = exeName,
            ProductName = fvi?.ProductName,
            CompanyName = fvi?.CompanyName,
            FileVersion = fvi?.FileVersion,
            ProductVersion = fvi?.ProductVersion,
            ExeSize = size,
            ExeFingerprint = fingerprint,
            Engine = DetectEngine(dir, rawName),
            AntiCheat = DetectAntiCheat(dir),
            Store = store,
        };
    }

    /// <summary>Product or description strings that name an engine or platform rather than the game itself
    /// ("Unity 2022.3.4f1", "Microsoft .NET").</summary>
    private static bool IsGenericProduct(string s) =>
        s.Contains("Unity", StringComparison.OrdinalIgnoreCase) || s.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)
     || s.Equals("Game", StringComparison.OrdinalIgnoreCase) || s.Contains("Godot Engine", StringComparison.OrdinalIgnoreCase)
     || s.Contains(".NET", StringComparison.OrdinalIgnoreCase);

    /// <summary>SHA-256 over the exe's size, its first MiB and, for files over 2 MiB, its last MiB - lower-case hex.</summary>
    private static string Fingerprint(string path, long size)
    {
        // FileShare.ReadWrite lets the file be opened while the running game process still holds
        // it open.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Hashing the length first makes files of different sizes produce different fingerprints
        // even when the bytes that get read are the same. BitConverter uses the machine's byte
        // order, so the hex result only matches across machines with the same endianness.
        sha.AppendData(BitConverter.GetBytes(size));
        var buffer = new byte[1 << 20];
        // A single Read call may return fewer bytes than were asked for. Only the bytes actually
        // read are hashed, so a short read gives a different fingerprint for the same file.
        var read = fs.Read(buffer, 0, buffer.Length);
        sha.AppendData(buffer, 0, read);
        // 2L << 20 is 2 MiB. Only files larger than that get their last MiB hashed. A file of 2
        // MiB or less is covered by the size prefix and the first read, so this step would add
        // nothing new for it.
        if (size > 2L << 20) // also the tail, without reading the whole file
        {
            // The seek goes to 1 MiB before the end. For a 3 MiB file the head covers bytes 0 to 1
            // MiB and the tail covers 2 to 3 MiB, so the middle MiB is never read. Edits there
            // leave the fingerprint unchanged unless the size changes.
            fs.Seek(-(1L << 20), SeekOrigin.End);
            read = fs.Read(buffer, 0, buffer.Length);
            sha.AppendData(buffer, 0, read);
        }
        return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>Engine the game was built with, from marker files in the exe's directory, the exe's base name (a "_Data" folder,
    /// "-Win64-Shipping", a ".pck" file) and an Unreal-style layout in the game's directories.</summary>
    public static string? DetectEngine(string dir, string baseName)
    {
        if (dir.Length is 0) return null;
        try
        {
            // The list is checked in order and the first match wins. Order changes the result: a
            // folder containing both UnityPlayer.dll and GameAssembly.dll reports "Unity", not
            // IL2CPP. Each marker may be a file or a folder.
            foreach (var (file, engine) in EngineMarkers)
                if (File.Exists(Path.Combine(dir, file)) || Directory.Exists(Path.Combine(dir, file))) return engine;
            if (Directory.Exists(Path.Combine(dir, baseName + "_Data"))) return "Unity";
            if (baseName.EndsWith("-Win64-Shipping", StringComparison.OrdinalIgnoreCase)) return "Unreal Engine";
            if (File.Exists(Path.Combine(dir, baseName + ".pck"))) return "Godot";
            // An "Engine" folder next to a folder holding Binaries\Win64 - the Unreal shape.
            foreach (var gameDir in GameDirs(dir))
                if (Directory.Exists(Path.Combine(gameDir, "Engine")) && Directory.EnumerateDirectories(gameDir).Any(sub =>
                        Directory.Exists(Path.Combine(sub, "Binaries", "Win64")))) return "Unreal Engine";
        }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }
        return null;
    }

    /// <summary>The game's install directory and up to three parents, stopping at the drive root or at a usual install-root folder.</summary>
    internal static IEnumerable<string> GameDirs(string dir)
    {
        if (dir.Length is 0) yield break;
        yield return dir;
        var d = new DirectoryInfo(dir);
        // Goes at most three levels up. For C:\A\B\C\D\bin this yields bin, D, C and B, and never
        // A, even when none of the names match an install root.
        for (var i = 0; i < 3; i++)
        {
            var parent = d.Parent;
            // If the parent has no parent of its own, the parent is the drive root. The walk stops
            // there, so a root like "C:\" is never reported as a game directory.
            if (parent?.Parent is null) break; // parent IS the drive root
            var name = parent.Name;
            // Usual install-root directories - stop before leaving the game's own install.
            if (name.Equals("common", StringComparison.OrdinalIgnoreCase)
             || name.StartsWith("Program Files", StringComparison.OrdinalIgnoreCase)
             || name.Equals("Games", StringComparison.OrdinalIgnoreCase)
             || name.Equals("SteamLibrary", StringComparison.OrdinalIgnoreCase)
             || name.Equals("Epic Games", StringComparison.OrdinalIgnoreCase)
             || name.Equals("GOG Games", StringComparison.OrdinalIgnoreCase)
             || name.Equals("XboxGames", StringComparison.OrdinalIgnoreCase)
             || name.Equals("steamapps", StringComparison.OrdinalIgnoreCase)) break;
            d = parent;
            yield return d.FullName;
        }
    }

    /// <summary><c>steam_api(64).dll</c> next to the exe.</summary>
    public static bool HasSteamApi(string dir) => dir.Length > 0 &&
        (File.Exists(Path.Combine(dir, "steam_api64.dll")) || File.Exists(Path.Combine(dir, "steam_api.dll")));

    /// <summary>Anti-cheat installed under the game's directories or running right now, or null if none is found.</summary>
    public static string? DetectAntiCheat(string dir)
    {
        try
        {
            // The game dir and its parents: known marker files first, then any entry named like an anti-cheat in the dir itself,
            // its Installers and its _CommonRedist folder.
            foreach (var gameDir in GameDirs(dir))
            {
                foreach (var (file, name) in AntiCheatMarkers)
                    if (File.Exists(Path.Combine(gameDir, file)) || Directory.Exists(Path.Combine(gameDir, file))) return name;
                // Besides the directory itself, its Installers and _CommonRedist folders are
                // scanned. Any of these that do not exist are skipped.
                foreach (var source in new[] { gameDir, Path.Combine(gameDir, "Installers"), Path.Combine(gameDir, "_CommonRedist") })
                {
                    if (!Directory.Exists(source)) continue;
                    foreach (var entry in Directory.EnumerateFileSystemEntries(source))
                    {
                        var entryName = Path.GetFileName(entry);
                        // The match is case-insensitive on the entry name alone, so a name like
                        // "AntiCheatConfig.txt" also counts. The first entry found is returned,
                        // and enumeration order is not defined.
                        if (entryName is not null && entryName.Contains("anticheat", StringComparison.OrdinalIgnoreCase))
                            return "Anti-Cheat-Software (" + entryName + ")";
                    }
                }
            }
        }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }

        // This runs even when directory scanning threw, because the catch only ends the file
        // search. A hit here reflects whatever is running on the machine, not necessarily
        // something tied to this game.
        foreach (var name in AntiCheatProcesses)
        {
            var running = Process.GetProcessesByName(name);
            var any = running.Length > 0;
            // Process objects hold OS handles, so each one is disposed even though only the count
            // is used.
            foreach (var p in running) p.Dispose();
            if (any) return name + " (running)";
        }
        return null;
    }
}

/// <summary>A top-level window considered for game detection, with its process, exe path, rectangles in screen pixels, DPI and mode.</summary>
public sealed record GameWindow
{
    public required nint Hwnd { get; init; }
    public required int ProcessId { get; init; }
    public required string Title { get; init; }
    public required string ClassName { get; init; }
    public required string ExePath { get; init; }
    public string ExeName => Path.GetFileName(ExePath);

    /// <summary>The client area (the window's contents, no title bar / border chrome) in screen pixels.</summary>
    public PixelRect ClientScreenRect { get; init; }

    /// <summary>The rectangle of the monitor the window is on, in screen pixels.</summary>
    public PixelRect MonitorRect { get; init; }

    /// <summary>The window's DPI (GetDpiForWindow, never below 96).</summary>
    public uint Dpi { get; init; } = 96;

    public WindowMode Mode { get; init; }
    public bool IsForeground { get; init; }

    /// <summary>The window has a display affinity set, so screen capture of it is blocked.</summary>
    public bool CaptureExcluded { get; init; }

    public double DpiScale => Dpi / 96.0;
    public string ResolutionText => $"{ClientScreenRect.Width}x{ClientScreenRect.Height}";
}
