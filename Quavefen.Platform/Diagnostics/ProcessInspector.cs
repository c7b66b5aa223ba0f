/*
 * Builds dictionary-shaped diagnostic reports about a game window and its process. Fingerprint
 * combines window facts, a filtered module list with file versions, the rendering APIs it detects,
 * child window class counts, a UI Automation summary and a probe of each capture backend.
 * MemoryLayout separately summarizes committed memory regions by type and protection. A
 * ProcessAccessException is recorded in the report as a reason instead of propagating, so the
 * report is still returned when the process cannot be opened.
 */
using System.Diagnostics;
using System.Windows.Automation;
using Quavefen.Platform.Capture;
using Quavefen.Platform.Games;
using Quavefen.Platform.Memory;
using Quavefen.Platform.Native;

namespace Quavefen.Platform.Diagnostics;

/// <summary>Reports what we know about the current game. Module paths stay on this machine; the fingerprint
/// carries names, sizes, versions and presence flags only.</summary>
public static class ProcessInspector
{
    /// <summary>
    /// Maps a module file name to the graphics API its presence suggests. Names are matched whole
    /// and case-insensitively, and a match also keeps the module in the listing even when it comes
    /// from a system folder.
    /// </summary>
    private static readonly (string Module, string Api)[] RenderingModules =
    {
        ("d3d12.dll", "Direct3D 12"), ("d3d11.dll", "Direct3D 11"), ("d3d9.dll", "Direct3D 9"), ("d3d8.dll", "Direct3D 8"),
        ("vulkan-1.dll", "Vulkan"), ("opengl32.dll", "OpenGL"), ("ddraw.dll", "DirectDraw")
    };

    /// <summary>
    /// These are substrings, not full names, matched case-insensitively against module names. A hit
    /// marks the module as engine-related and keeps it listed even when it lives in a system path.
    /// </summary>
    private static readonly string[] EngineModuleHints =
    {
        "UnityPlayer.dll", "GameAssembly.dll", "mono-2.0-bdwgc.dll", "MonoGame.Framework.dll", "FNA.dll",
        "SDL2.dll", "SDL3.dll", "coreclr.dll", "clrjit.dll", "python3", "libgodot", "nw.dll", "libcef.dll",
        "Qt5Core.dll", "Qt6Core.dll", "steam_api64.dll", "steam_api.dll", "Galaxy64.dll", "EOSSDK-Win64-Shipping.dll",
        "PhysX", "fmod", "bink", "Wwise", "lua", "renpy"
    };

    public static Dictionary<string, object> Fingerprint(GameWindow window, bool processAccess)
    {
        var fp = new Dictionary<string, object?>
        {
            ["schema"] = "quavefen.fingerprint/1",
            ["exe"] = window.ExeName,
            ["windowClass"] = window.ClassName,
            ["windowMode"] = window.Mode.ToString(),
            ["clientResolution"] = window.ResolutionText,
            ["dpi"] = window.Dpi,
            ["dpiScale"] = window.DpiScale,
            ["captureExcludedByWindow"] = window.CaptureExcluded
        };

        try
        {
            // When access is not permitted, the process is never opened. Throwing here reuses the
            // catch below, so the report records the reason and all module fields are skipped.
            if (!processAccess) throw new ProcessAccessException("not opened: anti-cheat software detected", 0);
            using var mem = ProcessMemory.Open(window.ProcessId);
            fp["architecture"] = mem.Is64Bit ? "x64" : "x86";
            var modules = mem.Modules();
            fp["moduleCount"] = modules.Count;
            var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            var info = new List<object>();
            var renderingApis = new List<string>();
            foreach (var m in modules)
            {
                foreach (var (name, api) in RenderingModules)
                    if (m.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) renderingApis.Add(api);
                // A module counts as system if it lives under the Windows system folder or
                // contains \WinSxS\ in its path. The full path is used only for this test and the
                // version lookup, and it is not put into the report.
                var isSystem = m.Path.StartsWith(system, StringComparison.OrdinalIgnoreCase)
                               || m.Path.Contains(@"\WinSxS\", StringComparison.OrdinalIgnoreCase);
                var isEngine = EngineModuleHints.Any(h => m.Name.Contains(h, StringComparison.OrdinalIgnoreCase));
                // Modules outside system paths, engine-hinted modules and rendering modules are
                // listed, and the remaining system modules are left out.
                if (!isSystem || isEngine || RenderingModules.Any(r => r.Module.Equals(m.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    string? version = null;
                    // A file whose version cannot be read leaves version null instead of failing
                    // the whole fingerprint.
                    try { version = FileVersionInfo.GetVersionInfo(m.Path).FileVersion; } catch { }
                    info.Add(new { name = m.Name, version, kb = m.Size / 1024, origin = isSystem ? "system" : "game", engine = isEngine });
                }
            }
            // Distinct removes repeated API names when several loaded modules share a rendering
            // module's name.
            fp["renderingApis"] = renderingApis.Distinct().ToList();
            fp["modules"] = info;
        }
        catch (ProcessAccessException ex) { fp["processAccess"] = ex.Message; }

        // These probes run whether or not the process could be opened, because they need only the
        // window handle.
        fp["childWindows"] = ChildWindowClasses(window.Hwnd);
        fp["uiAutomation"] = UiaStructure(window.Hwnd);
        fp["captureMethods"] = CaptureAvailability(window.Hwnd);
        // The null-forgiving operator only bridges the nullability annotation of the value type,
        // and values are not checked for null here.
        return fp!;
    }

    /// <summary>
    /// Counts child windows per class name.
    /// </summary>
    private static Dictionary<string, int> ChildWindowClasses(IntPtr hwnd)
    {
        var counts = new Dictionary<string, int>();
        Win32.EnumChildWindows(hwnd, (h, _) =>
        {
            var cls = Win32.ClassName(h);
            counts[cls] = counts.TryGetValue(cls, out var n) ? n + 1 : 1;
            // Returning false stops the enumeration once 50 distinct classes have been seen, so
            // the map holds at most 50 keys.
            return counts.Count < 50;
        }, 0);
        return counts;
    }

    public static Dictionary<string, object?> UiaStructure(IntPtr hwnd)
    {
        var result = new Dictionary<string, object?>();
        var sw = Stopwatch.StartNew();
        // Any exception from UI Automation is reduced to its type name under "error", and the
        // other counts are then absent.
        try
        {
            var root = AutomationElement.FromHandle(hwnd);
            // All descendants are gathered in one call, so the cap in the loop limits only the
            // per-element property and pattern queries.
            var all = root.FindAll(TreeScope.Descendants, Condition.TrueCondition);
            var types = new Dictionary<string, int>();
            int text = 0, value = 0, named = 0, n = 0;
            foreach (AutomationElement el in all)
            {
                // With more than 2000 descendants, the loop processes 2000 and stops with n at
                // 2001, so any reported value above 2000 means the walk was capped.
                if (++n > 2000) break;
                var cur = el.Current;
                // A ProgrammaticName such as "ControlType.Button" becomes "Button", which is the
                // histogram key.
                var type = cur.ControlType.ProgrammaticName.Replace("ControlType.", "");
                types[type] = types.TryGetValue(type, out var c) ? c + 1 : 1;
                if (!string.IsNullOrWhiteSpace(cur.Name)) named++;
                if (el.TryGetCurrentPattern(TextPattern.Pattern, out _)) text++;
                if (el.TryGetCurrentPattern(ValuePattern.Pattern, out _)) value++;
            }
            result["elements"] = n;
            result["controlTypes"] = types;
            result["elementsWithName"] = named;
            result["textPatternElements"] = text;
            result["valuePatternElements"] = value;
        }
        catch (Exception ex) { result["error"] = ex.GetType().Name; }
        // Elapsed time is recorded on success and failure alike, rounded to 0.1 ms.
        result["queryMs"] = Math.Round(sw.Elapsed.TotalMilliseconds, 1);
        return result;
    }

    /// <summary>
    /// Tries each capture backend against the window. For each one, it reports the last poll
    /// status, whether the image was black, the client size the backend reports and the elapsed
    /// time.
    /// </summary>
    public static List<Dictionary<string, object?>> CaptureAvailability(IntPtr hwnd)
    {
        var result = new List<Dictionary<string, object?>>();
        // A fresh backend instance is created for each probe, and the finally block disposes it
        // whether the probe succeeds or throws.
        foreach (ICaptureBackend backend in new ICaptureBackend[] { new WgcCapture(), new DxgiDuplicationCapture(), new GdiRegionCapture() })
        {
            var entry = new Dictionary<string, object?> { ["backend"] = backend.Name };
            var sw = Stopwatch.StartNew();
            try
            {
                backend.Start(hwnd);
                CaptureStatus s = CaptureStatus.NoNewFrame;
                CapturedImage? img = null;
                // Polls up to 20 times with a 25 ms sleep before each attempt, giving about half a
                // second. The last status is kept even if it never became Ok.
                for (int i = 0; i < 20 && s != CaptureStatus.Ok; i++)
                {
                    Thread.Sleep(25);
                    s = backend.TryGetRegion(default, out img, scale: 0.25);
                }
                entry["status"] = s.ToString();
                // black is false when no image came back.
                entry["black"] = img != null && ImageOps.IsBlack(img);
                entry["clientSize"] = $"{backend.ClientSize.Width}x{backend.ClientSize.Height}";
            }
            catch (CaptureUnavailableException ex) { entry["status"] = "unavailable"; entry["reason"] = ex.Message; }
            finally { backend.Dispose(); }
            // Only CaptureUnavailableException is caught, so any other exception leaves this
            // method after the backend is disposed.
            entry["ms"] = Math.Round(sw.Elapsed.TotalMilliseconds, 1);
            result.Add(entry);
        }
        return result;
    }

    /// <summary>Committed-memory layout summary (no values read).</summary>
    public static Dictionary<string, object?> MemoryLayout(int pid)
    {
        var result = new Dictionary<string, object?> { ["schema"] = "quavefen.memory-layout/1" };
        try
        {
            using var mem = ProcessMemory.Open(pid);
            result["readable"] = true;
            result["architecture"] = mem.Is64Bit ? "x64" : "x86";
            // Keyed by "type/protection", accumulating region count and total bytes per key. For
            // example, regions of 4096 and 8192 bytes sharing a key give (2, 12288).
            var byType = new Dictionary<string, (int count, long bytes)>();
            int count = 0;
            long largestPrivateWritable = 0;
            foreach (var r in mem.Regions())
            {
                count++;
                var key = $"{r.TypeName}/{r.ProtectName}";
                byType[key] = byType.TryGetValue(key, out var v) ? (v.count + 1, v.bytes + r.Size) : (1, r.Size);
                // Tracks the single largest region that is both private and writable, not their
                // sum.
                if (r.IsPrivate && r.IsWritable) largestPrivateWritable = Math.Max(largestPrivateWritable, r.Size);
                // The check runs after counting, so at most 200,001 regions are tallied.
                if (count > 200000) break;
            }
            result["committedRegions"] = count;
            // Byte totals become megabytes rounded to one decimal, so 12,582,912 bytes gives 12.0.
            result["byTypeAndProtection"] = byType.ToDictionary(k => k.Key, k => new { count = k.Value.count, mb = Math.Round(k.Value.bytes / 1048576.0, 1) });
            result["largestPrivateWritableMb"] = Math.Round(largestPrivateWritable / 1048576.0, 1);
            result["readCallsForThisAnalysis"] = mem.ReadCalls;
        }
        catch (ProcessAccessException ex)
        {
            result["readable"] = false;
            result["reason"] = ex.Message;
            // The Win32 error code carried by the exception is reported next to its message.
            result["win32Error"] = ex.Win32Error;
        }
        return result;
    }
}
