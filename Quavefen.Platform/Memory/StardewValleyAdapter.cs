/*
 * Gives dialogue readings from a running Stardew Valley process by inspecting its .NET heap with
 * ClrMD. Probe accepts the game by executable name, a 1.6 version prefix when a version is known,
 * and the runtime debug library beside the executable. Attach attaches without suspending the
 * game, finds StardewValley.Game1 and its static active-menu field, then passes the data target,
 * runtime and field to Reader, which then owns the data target. Each Read reloads the menu and,
 * only for a dialogue box, returns its first page cut to the revealed characters.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Diagnostics.Runtime;
using Quavefen.Core.Profiles;
using Quavefen.Platform.Games;

namespace Quavefen.Platform.Memory;

/// <summary>
/// Reads Stardew Valley dialogue data from the attached .NET process.
/// The game is accepted for 1.6.x when the runtime's debug library
/// (mscordaccore.dll) sits next to the executable. The process itself is
/// inspected at runtime with ClrMD – no hard-coded addresses, and all reads
/// are non-invasive (attach, enumerate, read, detach).
/// </summary>
public sealed class StardewValleyAdapter : IMemoryAdapter
{
    public string Id => "memory:stardew-valley";
    public string DisplayName => "Stardew Valley (Spieldaten)";
    public string SupportedVersions => "1.6.x (.NET 6)";

    public AdapterProbe Probe(GameIdentity game, GameWindow window)
    {
        if (!game.ExeName.Equals("Stardew Valley.exe", StringComparison.OrdinalIgnoreCase))
            return AdapterProbe.No("nicht Stardew Valley");
        // A null FileVersion skips this check, so the version is enforced only when the file
        // reports one; the Yes reason then ends after "Stardew Valley ".
        if (game.FileVersion is not null && !game.FileVersion.StartsWith("1.6", StringComparison.Ordinal))
            return AdapterProbe.No($"Version {game.FileVersion} nicht unterstützt (1.6.x)");
        // When GetDirectoryName returns null, the empty fallback makes Combine yield the bare file
        // name, which File.Exists resolves against the current directory.
        var mscordac = Path.Combine(Path.GetDirectoryName(window.ExePath) ?? "", "mscordaccore.dll");
        if (!File.Exists(mscordac))
            return AdapterProbe.No("Laufzeit-Debugbibliothek neben dem Spiel nicht gefunden");
        return AdapterProbe.Yes("Stardew Valley " + game.FileVersion);
    }

    public IMemoryDialogueReader Attach(ProcessMemory memory, CancellationToken ct)
    {
        var diag = new AdapterDiagnostics { AdapterId = Id, Status = "attaching" };
        var sw = Stopwatch.StartNew();
        DataTarget? dt = null;
        try
        {
            // With suspend false the game keeps running, so later reads can catch its state
            // mid-update.
            dt = DataTarget.AttachToProcess(memory.ProcessId, suspend: false);
            // Only the first runtime found in the process is used.
            var clrInfo = dt.ClrVersions.FirstOrDefault()
                ?? throw Fail("no .NET runtime found in the process", diag);
            diag.Structure["clrVersion"] = clrInfo.Version.ToString();
            var runtime = clrInfo.CreateRuntime();

            ClrType? gameType = null;
            foreach (var module in runtime.EnumerateModules())
            {
                ct.ThrowIfCancellationRequested();
                // Matching is by suffix of the module path; a matching module that lacks Game1 is
                // passed over and the search goes on.
                if (module.Name?.EndsWith("Stardew Valley.dll", StringComparison.OrdinalIgnoreCase) == true)
                {
                    gameType = module.GetTypeByName("StardewValley.Game1");
                    if (gameType is not null) break;
                }
            }
            if (gameType is null)
                throw Fail("type StardewValley.Game1 not found", diag);

            // The three names cover a plain field, a field with a leading underscore and a
            // compiler-generated auto-property backing field; the first static field in
            // enumeration order with any of them wins.
            var menuField = gameType.StaticFields.FirstOrDefault(f =>
                    f.Name == "_activeClickableMenu" || f.Name == "activeClickableMenu"
                 || f.Name == "<activeClickableMenu>k__BackingField")
                ?? throw Fail("static field Game1._activeClickableMenu not found", diag);

            diag.Structure["menuField"] = menuField.Name ?? "?";
            diag.AttachMs = sw.Elapsed.TotalMilliseconds;
            diag.Status = "attached";
            return new Reader(dt, runtime, menuField, diag);
        }
        catch (AdapterIncompatibleException)
        {
            // The data target is released only on failure; on success it belongs to the returned
            // Reader.
            dt?.Dispose();
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            dt?.Dispose();
            // Any other exception becomes an incompatibility with the message kept, while
            // cancellation propagates unchanged because of the filter.
            throw Fail("runtime inspection failed: " + ex.Message, diag);
        }
    }

    /// <summary>
    /// Returns rather than throws so callers can write throw Fail(...), including on the right of
    /// ??, after marking the diagnostics incompatible and recording the message.
    /// </summary>
    private static AdapterIncompatibleException Fail(string message, AdapterDiagnostics diag)
    {
        diag.Status = "incompatible";
        diag.Error = message;
        return new AdapterIncompatibleException(message, diag);
    }

    /// <summary>
    /// Long-lived reader: keeps the data target and the ClrRuntime alive for
    /// the adapter's lifetime so field reads keep working.
    /// </summary>
    private sealed class Reader : IMemoryDialogueReader
    {
        private readonly DataTarget _dt;
        private readonly ClrRuntime _runtime;
        private readonly ClrStaticField _menuField;

        public Reader(DataTarget dt, ClrRuntime runtime, ClrStaticField menuField, AdapterDiagnostics diag)
        {
            _dt = dt;
            _runtime = runtime;
            _menuField = menuField;
            Diagnostics = diag;
        }

        public AdapterDiagnostics Diagnostics { get; }

        public MemoryDialogue? Read()
        {
            Diagnostics.Reads++;
            try
            {
                // Without the flush, ClrMD could return heap data cached by an earlier read
                // instead of the game's current state.
                _runtime.FlushCachedData();
                var domain = _runtime.AppDomains.FirstOrDefault();
                // A missing app domain returns null without counting a failed read.
                if (domain is null) return null;
                var menu = _menuField.ReadObject(domain);
                if (menu.IsNull || menu.Type is null)
                    return new MemoryDialogue { Visible = false };

                var typeName = menu.Type.Name ?? "";
                // Any menu type whose name ends in .DialogueBox counts; every other menu reads as
                // no dialogue.
                if (!typeName.EndsWith(".DialogueBox", StringComparison.Ordinal))
                    return new MemoryDialogue { Visible = false };
                Diagnostics.Structure["dialogueBoxType"] = typeName;

                var page = CurrentPage(menu);
                if (page is null) { Diagnostics.InvalidStructures++; return new MemoryDialogue { Visible = false }; }
                page = StripCodes(page);

                // If the field is absent, the whole page counts as revealed.
                var chars = TryInt(menu, "characterIndexInDialogue") ?? page.Length;
                var transitioning = TryBool(menu, "transitioning") ?? false;

                // Speaker via the active character dialogue object, when present.
                string? speaker = null;
                var cd = TryObject(menu, "characterDialogue");
                if (cd is { IsNull: false } c)
                {
                    var npc = TryObject(c, "speaker");
                    if (npc is { IsNull: false } n)
                        speaker = NpcName(n);
                }

                // Example: chars 120 on an 80-character page gives shown 80 and Complete true;
                // chars −5 gives shown 0 and an empty Text.
                var shown = Math.Clamp(chars, 0, page.Length);
                // Visible is false only while transitioning with nothing revealed; LineKey uses
                // the string hash, which .NET randomizes per process, so it only identifies a page
                // within this process run.
                return new MemoryDialogue
                {
                    Visible = !transitioning || shown > 0,
                    Text = page[..shown],
                    FullText = page,
                    Speaker = speaker,
                    Complete = shown >= page.Length,
                    LineKey = page.GetHashCode(),
                };
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Every failure except out-of-memory is counted, its message kept, and the read
                // yields null.
                Diagnostics.FailedReads++;
                Diagnostics.Error = ex.Message;
                return null;
            }
        }

        /// <summary>First entry of the box's dialogues list – the currently displayed page.</summary>
        private static string? CurrentPage(ClrObject menu)
        {
            // Reads List internals directly: _items may be longer than the list, so _size must be
            // positive before slot 0 is trusted, and the page string is read capped at 4096
            // characters.
            var list = TryObject(menu, "dialogues");
            if (list is not { IsNull: false }) return null;
            var size = TryInt(list.Value, "_size") ?? 0;
            var items = TryObject(list.Value, "_items");
            if (size <= 0 || items is not { IsNull: false }) return null;
            var arr = items.Value.AsArray();
            if (arr.Length == 0) return null;
            var page = arr.GetObjectValue(0);
            return page.IsNull ? null : page.AsString(4096);
        }

        /// <summary>
        /// NPC.displayName (field or auto-property backing field), otherwise
        /// the value of the name field.
        /// </summary>
        private static string? NpcName(ClrObject npc)
        {
            // Both display-name spellings are tried before the name field's inner value, and only
            // string-typed values are accepted, capped at 64 characters.
            foreach (var fieldName in new[] { "displayName", "<displayName>k__BackingField" })
            {
                var v = TryObject(npc, fieldName);
                if (v is { IsNull: false } && v.Value.Type?.IsString == true)
                    return v.Value.AsString(64);
            }
            var name = TryObject(npc, "name");
            if (name is { IsNull: false })
            {
                var val = TryObject(name.Value, "value");
                if (val is { IsNull: false } && val.Value.Type?.IsString == true)
                    return val.Value.AsString(64);
            }
            return null;
        }

        // Defensive field access: missing members return null instead of throwing.
        private static ClrObject? TryObject(ClrObject o, string field)
            => o.Type?.GetFieldByName(field) is not null ? o.ReadObjectField(field) : null;

        /// <summary>
        /// These helpers read only fields the object's type declares, so a missing member yields
        /// null rather than an exception.
        /// </summary>
        private static int? TryInt(ClrObject o, string field)
            => o.Type?.GetFieldByName(field) is not null ? o.ReadField<int>(field) : null;

        private static bool? TryBool(ClrObject o, string field)
            => o.Type?.GetFieldByName(field) is not null ? o.ReadField<bool>(field) : null;

        private static string StripCodes(string s)
        {
            // Example: "Hi $h there^Bye" is cut at '^' to "Hi $h there", the regex turns "$h" into
            // a space, and splitting and rejoining on spaces gives "Hi there".
            var stop = s.IndexOf('^');
            if (stop >= 0) s = s[..stop];
            s = Regex.Replace(s, @"\$[a-z0-9]+|#\$[a-z]#?|%[a-z]+|\[[0-9 ]+\]|@", " ");
            return string.Join(' ', s.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim();
        }

        /// <summary>
        /// Disposing the data target detaches from the process, after which the runtime and field
        /// can no longer be read.
        /// </summary>
        public void Dispose() => _dt.Dispose();
    }
}
