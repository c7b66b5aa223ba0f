/*
 * Runs the characters page: it lists games, loads the chosen game's character registry through a
 * CharacterEditor, and copies the selected character into editable fields. Choosing a game swaps
 * the editor and its CharacterAdded subscription. LoadItems then rebuilds the cards and reselects
 * by id, which refills the Edit fields and clears Dirty. Each Edit field change sets Dirty. Apply,
 * Reset, Remove and Merge go through the editor's ApplyAsync and reload the cards afterwards,
 * while previews are handed to the host.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Quavefen.Core.Packs;
using Quavefen.Core.Speakers;
using Quavefen.Core.Speech;
using Quavefen.Core.Storage;
using Quavefen.Core.Voices;
using Quavefen.Runtime;

namespace Quavefen.App.ViewModels;

/// <summary>
/// "Wer ist wer": the Games selector, the character cards and what the
/// selected card carries (name, voice, speed, pitch, volume). Editing a
/// running game writes through <see cref="CharacterEditor"/>.
/// </summary>
public sealed partial class CharactersViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    /// <summary>
    /// Editor for the selected game, or null when none is selected; only the current editor's
    /// registry has OnRegistryChanged attached.
    /// </summary>
    private CharacterEditor? _editor;
    /// <summary>
    /// Catalog loaded from voices.json on first use, needed only while the host has no synth.
    /// </summary>
    private VoiceCatalog? _catalog;

    public CharactersViewModel(MainViewModel main) => _main = main;

    public ObservableCollection<GameChoice> GamesList { get; } = [];
    public ObservableCollection<CharacterItem> Items { get; } = [];
    public ObservableCollection<VoiceProfile> Voices { get; } = [];
    public ObservableCollection<CharacterItem> MergeTargets { get; } = [];

    [ObservableProperty] private GameChoice? _selectedGame;
    [ObservableProperty] private CharacterItem? _selected;
    [ObservableProperty] private bool _isLive;

    [ObservableProperty] private string _editName = "";
    [ObservableProperty] private VoiceProfile? _editVoice;
    [ObservableProperty] private double _editSpeed = 1.0;
    [ObservableProperty] private double _editPitch;
    [ObservableProperty] private double _editGain = 1.0;
    [ObservableProperty] private CharacterItem? _mergeTarget;
    [ObservableProperty] private bool _dirty;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private string _previewText = "Wir müssen los, bevor es dunkel wird. Bist du bereit?";
    [ObservableProperty] private string? _packNote;
    [ObservableProperty] private bool _canEditVoice = true;

    public bool HasSelection => Selected is not null;
    public bool CanPreview => _main.Host.Synth is not null;

    /// <summary>
    /// Uses the running synth's catalog if there is one; otherwise loads the file once and caches
    /// it in _catalog.
    /// </summary>
    private VoiceCatalog Catalog => _main.Host.Synth?.Catalog ?? (_catalog ??=
        VoiceCatalog.Load(Path.Combine(AppPaths.VoicesDirectory, "voices.json")));

    /// <summary>
    /// Installed games that have characters, plus the running one.
    /// </summary>
    public void Reload()
    {
        // Keeps the current game, or the session's game on the first load, so the selection
        // survives rebuilding GamesList.
        var keep = SelectedGame?.GameId ?? _main.Host.Session?.Profile.Identity.GameId;
        GamesList.Clear();
        foreach (var p in _main.Host.Profiles.All())
            if (p.Characters.Characters.Count > 0 || ReferenceEquals(p, _main.Host.Session?.Profile))
                GamesList.Add(new GameChoice(p.Identity.GameId, p.Identity.DisplayName, p));

        // Voices is filled only while empty, so later reloads keep the first list.
        if (Voices.Count == 0)
            foreach (var v in Catalog.Voices)
                Voices.Add(v);

        var before = SelectedGame;
        SelectedGame = GamesList.FirstOrDefault(g => g.GameId == keep) ?? GamesList.FirstOrDefault();
        // The generated setter fires OnSelectedGameChanged only when the value changes, so for the
        // same game, or when no game exists, the handler is called directly to fetch the editor
        // and cards again.
        if (SelectedGame is null || Equals(before, SelectedGame)) OnSelectedGameChanged(SelectedGame);
    }

    /// <summary>Point the page at a specific game (e.g. the running one).</summary>
    public void Select(string gameId)
    {
        Reload();
        // Falls back to whatever Reload picked when the id is not listed.
        SelectedGame = GamesList.FirstOrDefault(g => g.GameId == gameId) ?? SelectedGame;
    }

    /// <summary>
    /// Re-runs the game handler for the current game so the editor and IsLive are fetched again
    /// from the host.
    /// </summary>
    public void OnSessionChanged() { if (SelectedGame is { } g) OnSelectedGameChanged(g); }

    partial void OnSelectedGameChanged(GameChoice? value)
    {
        // Detach from the old editor first so its registry no longer reloads this page.
        if (_editor is not null) _editor.Registry.CharacterAdded -= OnRegistryChanged;
        _editor = value is null ? null : _main.Host.EditCharacters(value.Profile);
        if (_editor is not null) _editor.Registry.CharacterAdded += OnRegistryChanged;
        IsLive = _editor?.IsLive ?? false;
        LoadItems();
    }

    /// <summary>
    /// With unsaved edits the list is still rebuilt, but since reselecting refills the fields from
    /// the registry, the pending values are saved first and put back.
    /// </summary>
    private void OnRegistryChanged(Character a) => MainViewModel.Ui(() =>
    {
        if (!Dirty) { LoadItems(); return; }
        var (keep, name, voice, speed, pitch, gain) = (Selected?.Id, EditName, EditVoice, EditSpeed, EditPitch, EditGain);
        LoadItems();
        // If the same character is no longer selected, the pending edits are dropped.
        if (Selected?.Id != keep) return;
        EditName = name; EditVoice = voice; EditSpeed = speed; EditPitch = pitch; EditGain = gain;
        // Needed because OnSelectedChanged cleared Dirty, and restoring values equal to the loaded
        // ones fires no change hook.
        Dirty = true;
    });

    private void LoadItems()
    {
        var keep = Selected?.Id;
        Items.Clear();
        if (_editor is not null)
        {
            var all = _editor.Registry.Snapshot().ToList();
            // Named characters first, narrators last, then by how often the
            // character speaks.
            foreach (var c in all.OrderBy(c => c.IsDefault).ThenByDescending(c => c.LineCount))
                Items.Add(new CharacterItem { Character = c, VoiceName = VoiceLabel(c) });
        }
        // Items are new objects, so selection is matched by id; this always fires
        // OnSelectedChanged, which refills the fields. When the character is gone the first card
        // is chosen, or null when the list is empty.
        Selected = Items.FirstOrDefault(i => i.Id == keep) ?? Items.FirstOrDefault();
    }

    /// <summary>
    /// Uses the catalog name, the raw id if the catalog lacks it, or a placeholder when the id is
    /// null or empty.
    /// </summary>
    private string VoiceLabel(Character c) => c.Voice.VoiceId is { Length: > 0 } id
        ? Catalog.Get(id)?.Name ?? id
        : "Stimme wird noch gewählt";

    partial void OnSelectedChanged(CharacterItem? value)
    {
        OnPropertyChanged(nameof(HasSelection));
        MergeTargets.Clear();
        if (value is null) return;
        // Merge targets leave out the card itself and all default characters.
        foreach (var other in Items.Where(i => !ReferenceEquals(i, value) && !i.Character.IsDefault))
            MergeTargets.Add(other);

        var c = value.Character;
        EditName = c.Name;
        // EditVoice is null when the character's voice id is not in Voices.
        EditVoice = Voices.FirstOrDefault(v => v.Id == c.Voice.VoiceId);
        EditSpeed = c.Voice.Speed;
        EditPitch = c.Voice.PitchSemitones;
        EditGain = c.Voice.Gain;
        // The manifest is looked up only for its display name; when it is not installed the pack
        // id is shown instead.
        var manifest = c.VoicePack is not null && SelectedGame is { } game
            ? _main.Host.VoicePacks.Installed(game.GameId).FirstOrDefault(m => m.Id == c.VoicePack)
            : null;
        CanEditVoice = c.VoicePack is null;
        PackNote = c.VoicePack is null ? null
            : $"Diese Figur kommt aus dem Sprachpaket „{manifest?.Name ?? c.VoicePack}“: Name, Stimme und Tonhöhe sind festgelegt, damit sie zu den vertonten Sätzen passen. Tempo und Lautstärke kannst du anpassen.";
        // Filling the fields above set Dirty through the change hooks, so it is cleared here for a
        // fresh selection.
        Dirty = false;
        Status = null;
    }

    /// <summary>
    /// Every change marks the card dirty, including the programmatic ones from OnSelectedChanged.
    /// </summary>
    partial void OnEditNameChanged(string value) => Dirty = true;
    partial void OnEditVoiceChanged(VoiceProfile? value) => Dirty = true;
    partial void OnEditSpeedChanged(double value) => Dirty = true;
    partial void OnEditPitchChanged(double value) => Dirty = true;
    partial void OnEditGainChanged(double value) => Dirty = true;

    /// <summary>
    /// Speed and gain round to two decimals and pitch to one, e.g. speed 1.2345 becomes 1.23 and
    /// pitch 2.46 becomes 2.5. When no voice is picked, the current id is kept.
    /// </summary>
    private VoiceSettings Edited(Character c) => new()
    {
        Gender = c.Voice.Gender,
        // Pack-fixed voices keep theirs: the recordings were made with it.
        VoiceId = c.VoicePack is null ? EditVoice?.Id ?? c.Voice.VoiceId : c.Voice.VoiceId,
        Speed = Math.Round(EditSpeed, 2),
        PitchSemitones = c.VoicePack is not null ? c.Voice.PitchSemitones : Math.Round(EditPitch, 1),
        Gain = Math.Round(EditGain, 2),
        UserChosen = true,
    };

    [RelayCommand]
    private async Task Apply()
    {
        if (_editor is null || Selected is not { } item) return;
        var c = item.Character;
        // Renames only characters without a pack, and only when the trimmed name is non-blank and
        // differs, e.g. " Anna " against "Anna" renames nothing.
        var newName = c.VoicePack is null && !string.IsNullOrWhiteSpace(EditName) && EditName.Trim() != c.Name
            ? EditName.Trim() : null;
        var settings = Edited(c);
        // Compared before applying, so the status can say whether cached lines will be spoken
        // again.
        var audioChanged = settings.CacheFingerprint != c.Voice.CacheFingerprint;

        // Rename and voice change go through a single ApplyAsync call.
        await _editor.ApplyAsync(r =>
        {
            if (newName != null) r.Rename(c.Id, newName);
            r.SetVoice(c.Id, settings);
        });
        // The returned task is not awaited, so Apply goes on without waiting for the voice to be
        // prepared.
        if (_main.Host.Synth is { } synth && Catalog.Get(settings.VoiceId) is { } voice)
            synth.PrepareVoiceAsync(voice, settings.PitchSemitones);

        Status = audioChanged
            ? "Gespeichert. Zeilen dieses Charakters im Cache werden mit der neuen Stimme neu gesprochen."
            : "Gespeichert.";
        // Reloading reselects by id, which refills the fields from the saved character.
        LoadItems();
        Dirty = false;
    }

    [RelayCommand]
    private void Preview()
    {
        if (Selected is not { } item) return;
        // Without a picked voice the first catalog voice is used, together with the card's edited
        // settings.
        var voice = EditVoice ?? Catalog.Voices[0];
        var job = _main.Host.PreviewVoice(voice, Edited(item.Character), PreviewText, "de");
        // A null job is reported as the speech engine not running yet.
        Status = job is null ? "Die Sprach-Engine läuft noch nicht." : null;
    }

    /// <summary>One of the picker's play buttons: the line with this voice,
    /// without affecting the character's chosen setup.</summary>
    [RelayCommand]
    private void PreviewVoiceOnly(VoiceProfile? voice)
    {
        if (voice is null) return;
        // Only the voice id is set; every other setting keeps its VoiceSettings default.
        _main.Host.PreviewVoice(voice,
            new VoiceSettings { VoiceId = voice.Id }, PreviewText, "de");
    }

    /// <summary>Stop whatever the picker is playing.</summary>
    [RelayCommand]
    private void StopPreview() => _main.Host.StopPreview();

    [RelayCommand]
    private async Task Reset()
    {
        if (_editor is null || Selected is not { } item) return;
        if (!Dialogs.Confirm(
                "Charakter zurücksetzen?",
                $"Quavefen vergisst die gelernten Farben und die Stimme von „{item.Name}“ und wählt bei der nächsten Zeile neu eine Stimme.",
                ok: "Zurücksetzen")) return;
        var id = item.Id;
        // The registry forgets the character's voice and learned values, as the dialog text says.
        await _editor.ApplyAsync(r => r.Reset(id));
        LoadItems();
    }

    [RelayCommand]
    private async Task Remove()
    {
        if (_editor is null || Selected is not { } item) return;
        if (!Dialogs.Confirm(
                "Charakter entfernen?",
                $"„{item.Name}“ und seine Zeilen im Cache werden entfernt. Spricht der Charakter wieder, wird er neu angelegt.",
                ok: "Entfernen", danger: true)) return;
        var id = item.Id;
        // The character and its cached lines are removed; it is created again if it speaks again.
        await _editor.ApplyAsync(r => r.Remove(id));
        LoadItems();
    }

    [RelayCommand]
    private async Task Merge()
    {
        if (_editor is null || Selected is not { } item || MergeTarget is not { } target) return;
        if (!Dialogs.Confirm(
                "Charaktere zusammenführen?",
                $"„{item.Name}“ wird Teil von „{target.Name}“ (gleiche Stimme, der Name bleibt als Alias erhalten).",
                ok: "Zusammenführen")) return;
        var source = item.Id; var targetId = target.Id;
        await _editor.ApplyAsync(r => r.Merge(source, targetId));
        LoadItems();
        // The source card no longer exists after merging, so the selection moves to the target, or
        // to null if it is missing.
        Selected = Items.FirstOrDefault(i => i.Id == targetId);
    }
}
