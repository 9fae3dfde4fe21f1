/*
 * Soundboard view model that keeps the active project's pads as in-memory rows, plays them through
 * WPF MediaPlayer instances, and records and dispatches global shortcut chords. Every edit changes
 * a pad row or _settings and then calls ScheduleSave, which restarts a 400 ms debounce whose tick
 * runs Flush; Flush copies the rows back into the settings and writes them for the project
 * captured at the last Reload. Live playbacks sit in _playing, capped at four, and each one leaves
 * through Finish, while a 20 ms timer enforces trim end points. The shortcut host reads
 * DesiredShortcutKeys after ShortcutsChanged fires, reports blocked chords through
 * ReportShortcutConflicts, and sends presses to PlayShortcut, or to RecordKey while recording.
 * Reload must run on every project switch, and Dispose cancels a pending online pick and flushes.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using SOLLERIA.App.Services;

namespace SOLLERIA.App.UI;

// Soundboard owns only RAM/WPF audio resources. Durable bytes are media library items or online URLs.
public sealed partial class SoundboardVm : ObservableObject, IDisposable
{
    /// <summary>
    /// Supplies the media catalog, the active project id and the load and save of soundboard
    /// settings.
    /// </summary>
    private readonly StudioRuntime _runtime;
    /// <summary>
    /// Receives a localized message and a flag that is true for error messages.
    /// </summary>
    private readonly Action<string, bool> _status;
    /// <summary>
    /// Polls playback positions against trim ends; it runs only while some playback has a positive
    /// EndMs, starting in MediaOpened and stopping in Finish.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _trimClock = new(System.Windows.Threading.DispatcherPriority.Input)
    {
        Interval = TimeSpan.FromMilliseconds(20)
    };
    private SoundPadVm? _selected;
    /// <summary>
    /// Reload replaces this object wholesale; its Pads list goes stale between flushes, because
    /// live rows are kept in Pads and copied back only by Flush.
    /// </summary>
    private SoundboardSettings _settings = new();
    private bool _importing, _dirty, _disposed, _recording;
    /// <summary>
    /// Project id captured at Reload; Flush writes to it, and AddOnlineAsync compares against it to
    /// notice a project switch during its await.
    /// </summary>
    private string _project = "";
    /// <summary>
    /// Debounce: each ScheduleSave restarts it, so a burst of edits writes once, 400 ms after the
    /// last one.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _autosave = new() { Interval = TimeSpan.FromMilliseconds(400) };
    private readonly CancellationTokenSource _close = new();
    private readonly List<Playback> _playing = [];
    /// <summary>
    /// Chords the host reported as conflicting; PlayShortcut ignores them.
    /// </summary>
    private readonly HashSet<int> _blocked = [];
    public MediaCatalog Media => _runtime.Media;
    public ICommand AddOnlineCommand { get; }
    /// <summary>
    /// Maps the 0–100 pad volume to 0.0–1.0; setting 0.456 rounds to 46.
    /// </summary>
    public double ClipVolume { get => SelectedVolume / 100d; set => SelectedVolume = (int)Math.Round(value * 100d); }
    /// <summary>
    /// Both bounds read 0 with no selection, and writes go through EditRange, which changes only
    /// the bound it is given.
    /// </summary>
    public int ClipStartMs { get => Selected?.Value.StartMs ?? 0; set => EditRange(start: value); }
    public int ClipEndMs { get => Selected?.Value.EndMs ?? 0; set => EditRange(end: value); }

    // A clip edit stops playback, changes the RAM row and schedules an autosave.
    private void EditRange(int? start = null, int? end = null)
    {
        var pad = Selected;
        if (pad is null) return;
        var next = pad.Value with { StartMs = start ?? pad.Value.StartMs, EndMs = end ?? pad.Value.EndMs };
        // Writing the current value produces an equal record, so nothing is stopped or saved.
        if (next == pad.Value) return;
        // Each Playback keeps the EndMs it started with, so a running copy of this pad is stopped
        // rather than left running with the old trim.
        StopPad(pad);
        pad.Update(next);
        Raise(nameof(ClipStartMs));
        Raise(nameof(ClipEndMs));
        ScheduleSave();
    }

    // Adding is one RAM row only.
    private async Task AddOnlineAsync()
    {
        // Captured before the await so a pick finished after Reload switched projects is dropped
        // instead of landing in the new project.
        var project = _project;
        _importing = true;
        Raise(nameof(IsImporting));
        try
        {
            var selected = await OnlineSoundPicker.ChooseAsync(_runtime, _close.Token);
            // Drops the pick on a null result, after dispose, after a project switch, or when the
            // 24-pad cap was reached while the picker was open.
            if (selected is null || _disposed || project != _project || Pads.Count >= SoundboardSettings.MaxPads) return;
            // The id is a new Guid in "N" format, and the picked URL is stored as the pad's file
            // value.
            var pad = new SoundPadVm(new(Guid.NewGuid().ToString("N"), selected.Value.Name, selected.Value.Url));
            Pads.Add(pad);
            Selected = pad;
            Raise(nameof(HasPads));
            ScheduleSave();
            // Writes at once instead of waiting for the debounce.
            Flush();
        }
        catch (Exception ex) when (OnlineSoundPicker.Recoverable(ex))
        {
            if (!_disposed) _status(Localization.T("sound_online_error"), true);
        }
        finally
        {
            // Runs on every exit path, and the requery re-enables the add commands once importing
            // ends.
            _importing = false;
            Raise(nameof(IsImporting));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public ObservableCollection<SoundPadVm> Pads { get; } = [];
    private string _recordTarget = "pad";

    // Tells why a recorded key was rejected.
    private string _captureFeedback = "";
    public SoundboardVm(StudioRuntime runtime, Action<string, bool> status)
    {
        _runtime = runtime;
        // Both add commands stay disabled while importing and once 24 pads exist.
        AddOnlineCommand = new RelayCommand(async _ => await AddOnlineAsync(), _ => !_importing && Pads.Count < SoundboardSettings.MaxPads);
        _trimClock.Tick += (_, _) =>
        {
            // Walks backward because Finish removes entries from _playing.
            for (var index = _playing.Count - 1; index >= 0; index--)
            {
                var playing = _playing[index];
                // EndMs 0 means no trim end; the Playing check waits for MediaOpened, so a
                // position read before the start seek is never compared.
                if (playing.EndMs > 0 && playing.Pad.Playing && playing.Player.Position.TotalMilliseconds >= playing.EndMs)
                    Finish(playing);
            }
        };
        // Unsubscribed in Dispose.
        Localization.Instance.LanguageChanged += RefreshKeyLabel;
        _status = status;
        _autosave.Tick += (_, _) => Flush();
        AddCommand = new RelayCommand(async _ => await AddAsync(), _ => !_importing && Pads.Count < SoundboardSettings.MaxPads);
        // Stops any recording first and reports "saved" only when Flush succeeds.
        SavePadCommand = new RelayCommand(_ => { StopRecording(); if (Flush()) _status(Localization.T("status_saved"), false); }, _ => Selected is not null && !IsImporting);
        RemoveCommand = new RelayCommand(_ => Remove(), _ => Selected is not null);
        // An optional pad parameter also becomes the selection; without one the current selection
        // plays.
        PlayCommand = new RelayCommand(p => { if (p is SoundPadVm pad) Selected = pad; Play(Selected); });
        StopCommand = new RelayCommand(_ => StopAll());
        // 0 means unbound throughout, so clearing Stop All removes it from DesiredShortcutKeys.
        ClearStopShortcutCommand = new RelayCommand(_ => { StopRecording(); _settings.StopAllShortcut = 0; Raise(nameof(StopShortcutLabel)); Raise(nameof(HasStopShortcut)); ShortcutsChanged?.Invoke(this, EventArgs.Empty); ScheduleSave(); });
        // The Volume setter clamps, so repeated presses stop at 0 or 100.
        LowerCommand = new RelayCommand(_ => Volume -= 5);
        RaiseCommand = new RelayCommand(_ => Volume += 5);
        RecordCommand = new RelayCommand(parameter =>
        {
            if (IsRecording)
                StopRecording();
            else
            {
                // The parameter picks the target: "pad", "stop" or "up", and RecordKey treats any
                // other string as volume down; pad recording needs a selection.
                _recordTarget = parameter as string ?? "pad";
                if (_recordTarget != "pad" || Selected is not null)
                    SetRecording(true);
            }
        });
        ClearKeyCommand = new RelayCommand(_ => { StopRecording(); SetShortcut(0); }, _ => Selected?.HasShortcut == true);
        // Runs after every command exists and loads the active project's soundboard.
        Reload();
    }

    public event EventHandler? ShortcutsChanged;
    public ICommand RecordCommand { get; }
    /// <summary>
    /// Lets the host veto chords it already uses; when unset, no chord is reserved.
    /// </summary>
    internal Func<int, bool>? ShortcutReserved { get; set; }
    public ICommand ClearStopShortcutCommand { get; }
    public bool HasStopShortcut => _settings.StopAllShortcut != 0;
    public string StopShortcutLabel => IsRecording && _recordTarget == "stop" ? Localization.T("snd_record_cancel")
        : HasStopShortcut ? SoundboardSettings.ShortcutLabel(_settings.StopAllShortcut) : Localization.T("snd_record");
    public ICommand ClearKeyCommand { get; }
    public bool RecordingPad => IsRecording && _recordTarget == "pad";
    /// <summary>
    /// True for every non-pad target, Stop All included.
    /// </summary>
    public bool RecordingVolume => IsRecording && _recordTarget != "pad";
    public string VolumeUpLabel => SoundboardSettings.ShortcutLabel(_settings.VolumeUpShortcut);
    public string VolumeDownLabel => SoundboardSettings.ShortcutLabel(_settings.VolumeDownShortcut);
    public string CaptureFeedback { get => _captureFeedback; private set => Set(ref _captureFeedback, value); }
    public bool IsRecording => _recording;
    public string SelectedKeyLabel => Selected?.Keycap is { Length: > 0 } key ? key : Localization.T("snd_key_none");
    /// <summary>
    /// Sorted so the conflict text keeps a stable order.
    /// </summary>
    public string ConflictingKeys => string.Join(", ", _blocked.Order().Select(SoundboardSettings.ShortcutLabel));
    public void StopRecording() => SetRecording(false);

    private void SetRecording(bool active)
    {
        // Set returns false when the value is unchanged, which avoids repeated events.
        if (!Set(ref _recording, active, nameof(IsRecording))) return;
        Raise(nameof(RecordingPad));
        Raise(nameof(RecordingVolume));
        Raise(nameof(StopShortcutLabel));
        CaptureFeedback = "";
        // DesiredShortcutKeys is empty while recording, so listeners are told to re-read it on
        // both start and stop.
        ShortcutsChanged?.Invoke(this, EventArgs.Empty);
    }

    // Called by the hook only while recording; Escape cancels.
    public void RecordKey(Key key, ModifierKeys mods)
    {
        // Modifier-only presses are ignored, so a chord such as Ctrl+F5 can be held down while it
        // is built.
        if (!IsRecording || KeyCapture.IsModifier(key)) return;
        if (key == Key.Escape)
        {
            StopRecording();
            return;
        }
        var binding = SoundboardSettings.CaptureShortcut(key, mods);
        // A 0 binding cannot be bound; this return keeps recording on, so the user can try another
        // chord.
        if (binding == 0 || ShortcutReserved?.Invoke(binding) == true)
        {
            CaptureFeedback = Localization.T("snd_key_unavailable");
            return;
        }
        // For the pad target the selected pad is skipped, so re-recording its own chord is no
        // conflict; for volume and Stop All targets every pad is checked.
        var owner = Pads.FirstOrDefault(pad => (_recordTarget != "pad" || pad != Selected) && pad.Value.Shortcut == binding);
        if (owner is not null) CaptureFeedback = Localization.F("snd_key_owner", owner.Name);
        else if (_recordTarget != "stop" && binding == _settings.StopAllShortcut) CaptureFeedback = Localization.F("snd_key_owner", Localization.T("snd_stop_all"));
        else if (_recordTarget != "up" && binding == _settings.VolumeUpShortcut || _recordTarget != "down" && binding == _settings.VolumeDownShortcut)
            CaptureFeedback = Localization.F("snd_key_owner", Localization.T(binding == _settings.VolumeUpShortcut ? "snd_raise" : "snd_lower"));
        else if (_recordTarget == "pad") SetShortcut(binding);
        else
        {
            // Any target other than "up" or "stop" lands here as volume down.
            if (_recordTarget == "up") _settings.VolumeUpShortcut = binding;
            else if (_recordTarget == "stop")
            {
                _settings.StopAllShortcut = binding;
                Raise(nameof(HasStopShortcut));
            }
            else _settings.VolumeDownShortcut = binding;
            // Pad bindings save inside SetShortcut; this branch schedules the save for the
            // settings chords.
            Raise(nameof(VolumeUpLabel)); Raise(nameof(VolumeDownLabel)); ScheduleSave();
        }
        StopRecording();
    }

    public ICommand AddCommand { get; }
    public ICommand SavePadCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand PlayCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand LowerCommand { get; }
    public ICommand RaiseCommand { get; }
    public bool HasPads => Pads.Count > 0;
    public bool HasSelection => Selected is not null;
    public bool IsImporting => _importing;
    public bool HasShortcutConflict => _blocked.Count > 0;

    public SoundPadVm? Selected
    {
        get => _selected;
        set
        {
            // Set returns false when the same pad is chosen again, so nothing else runs.
            if (!Set(ref _selected, value)) return;
            // Recording stops because the pad being bound changes.
            StopRecording();
            // The id is stored so Reload restores this selection.
            _settings.SelectedPadId = value?.Value.Id;
            RefreshEditor();
            ScheduleSave();
        }
    }

    public int Volume
    {
        get => _settings.Volume;
        set
        {
            var next = Math.Clamp(value, 0, 100);
            if (next == _settings.Volume) return;
            _settings.Volume = next;
            // The master level is reapplied to every live player.
            foreach (var playback in _playing) ApplyVolume(playback);
            Raise(); ScheduleSave();
        }
    }
    public bool StopPreviousOnPlay
    {
        get => _settings.StopPreviousOnPlay;
        set
        {
            if (_settings.StopPreviousOnPlay == value) return;
            _settings.StopPreviousOnPlay = value;
            Raise(); ScheduleSave();
        }
    }
    public bool ShortcutsEnabled
    {
        get => _settings.ShortcutsEnabled;
        set
        {
            if (_settings.ShortcutsEnabled == value) return;
            _settings.ShortcutsEnabled = value;
            Raise();
            // Disabling empties DesiredShortcutKeys, so the host is told to re-read it.
            ShortcutsChanged?.Invoke(this, EventArgs.Empty);
            ScheduleSave();
        }
    }
    public string SelectedName
    {
        get => Selected?.Name ?? "";
        set
        {
            if (Selected is not { } pad) return;
            // An empty or whitespace name is rejected, and Raise pushes the stored name back into
            // the bound field.
            var trimmed = (value ?? "").Trim();
            if (trimmed.Length == 0) { Raise(); return; }
            if (pad.Name == trimmed) return;
            pad.Update(pad.Value with { Name = trimmed });
            ScheduleSave();
        }
    }
    public int SelectedVolume
    {
        get => Selected?.Value.Volume ?? 100;
        set
        {
            if (Selected is not { } pad || pad.Value.Volume == value) return;
            // Stored clamped, so 130 becomes 100, and reapplied only to this pad's playbacks.
            pad.Update(pad.Value with { Volume = Math.Clamp(value, 0, 100) });
            Raise(nameof(ClipVolume)); Raise();
            foreach (var playback in _playing.Where(item => item.Pad == pad)) ApplyVolume(playback);
            ScheduleSave();
        }
    }

    // A RAM-only shortcut row change immediately refreshes hooks. Persistence waits for a normal settings flush.
    private void SetShortcut(int key)
    {
        // 0 clears the binding, and the same chord again is a no-op.
        if (Selected is not { } pad || pad.Value.Shortcut == key) return;
        pad.Update(pad.Value with { Shortcut = key });
        Raise(nameof(SelectedKeyLabel));
        ShortcutsChanged?.Invoke(this, EventArgs.Empty);
        CommandManager.InvalidateRequerySuggested();
        ScheduleSave();
    }

    // Computes the enabled pad, volume, and reserved Stop All chords on demand.
    public IEnumerable<int> DesiredShortcutKeys => ShortcutsEnabled && !IsRecording
        ? Pads.Select(pad => pad.Value.Shortcut).Append(_settings.VolumeUpShortcut).Append(_settings.VolumeDownShortcut)
            .Append(_settings.StopAllShortcut).Where(key => key != 0) : [];
    public void ReportShortcutConflicts(IEnumerable<int> keys)
    {
        // Replaces the whole set; an empty sequence clears all conflicts.
        _blocked.Clear(); _blocked.UnionWith(keys);
        Raise(nameof(HasShortcutConflict)); Raise(nameof(ConflictingKeys));
    }

    public void PlayShortcut(int key)
    {
        // Priority order: Stop All, volume up, volume down, then the first pad with that chord; a
        // chord no pad owns yields null, which Play ignores.
        if (key == 0 || IsRecording || !ShortcutsEnabled || _blocked.Contains(key)) return;
        if (key == _settings.StopAllShortcut) StopAll();
        else if (key == _settings.VolumeUpShortcut) Volume += 5;
        else if (key == _settings.VolumeDownShortcut) Volume -= 5;
        else Play(Pads.FirstOrDefault(pad => pad.Value.Shortcut == key));
    }

    // Project switches stop audio and reload that project's soundboard; only Flush writes.
    public void Reload()
    {
        StopRecording();
        // Old players are finished before _settings and Pads are swapped out.
        StopAll();
        _autosave.Stop();
        // Pending edits are discarded rather than written, so a caller that wants them kept calls
        // Flush first.
        _dirty = false;
        _project = _runtime.ActiveProjectId;
        _settings = _runtime.LoadSoundboard();
        Raise(nameof(HasStopShortcut)); Raise(nameof(StopShortcutLabel));
        Pads.Clear();
        foreach (var pad in _settings.Pads) Pads.Add(new(pad));
        // Assigns the field directly, which skips the setter's save and recording stop; a missing
        // id falls back to the first pad or null.
        _selected = Pads.FirstOrDefault(p => p.Value.Id == _settings.SelectedPadId) ?? Pads.FirstOrDefault();
        RaiseAll();
        ShortcutsChanged?.Invoke(this, EventArgs.Empty);
    }
    public bool Flush()
    {
        // Stopping here keeps a manual flush from being followed by a redundant tick.
        _autosave.Stop();
        if (!_dirty) return true;
        // The order of Pads becomes the persisted order.
        _settings.Pads = Pads.Select(pad => pad.Value).ToList();
        try
        {
            // A false result and the caught exceptions both report failure and leave _dirty set,
            // so a later flush retries; other exceptions propagate.
            if (!_runtime.SaveSoundboard(_project, _settings)) { _status(Localization.T("status_save_failed"), true); return false; }
            _dirty = false;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            _status(Localization.T("status_save_failed"), true);
            return false;
        }
    }
    private void ScheduleSave()
    {
        _dirty = true; _autosave.Stop(); _autosave.Start();
    }
    private void RefreshEditor()
    {
        Raise(nameof(HasSelection)); Raise(nameof(SelectedName)); Raise(nameof(SelectedVolume));
        Raise(nameof(ClipVolume)); Raise(nameof(ClipStartMs)); Raise(nameof(ClipEndMs)); Raise(nameof(SelectedKeyLabel));
        CommandManager.InvalidateRequerySuggested();
    }

    // This soft RAM-only confirm never deletes the shared media file or touches another project.
    private void Remove()
    {
        // A cancelled confirm leaves everything unchanged.
        if (Selected is not { } pad || !StudioDialog.Confirm(Localization.T("snd_remove"), Localization.F("snd_remove_detail", pad.Name), Localization.T("snd_remove_button"), DialogTone.Danger)) return;
        StopPad(pad);
        Pads.Remove(pad);
        // The next selection is the first pad, or null when none remain.
        Selected = Pads.FirstOrDefault();
        Raise(nameof(HasPads));
        ShortcutsChanged?.Invoke(this, EventArgs.Empty);
        ScheduleSave(); Flush();
    }

    // Checks the file, opens one player per pad, and evicts the oldest when the cap is full.
    private void Play(SoundPadVm? pad)
    {
        // The Contains check rejects a pad removed after a command or shortcut captured it.
        if (_disposed || pad is null || !Pads.Contains(pad)) return;
        var file = _runtime.Media.InspectPreview(pad.Value.File);
        if (file.State != MediaPreviewState.Ready) { _status(Localization.T("snd_missing"), true); return; }
        // Without StopPreviousOnPlay only this pad restarts, so each pad has at most one playback.
        if (StopPreviousOnPlay) StopAll(); else StopPad(pad);
        // Add appends, so index 0 is the oldest; with four already playing, the oldest ends before
        // the fifth opens.
        if (_playing.Count >= 4) Finish(_playing[0]);
        var player = new System.Windows.Media.MediaPlayer();
        // Snapshot so edits made while the media opens do not change this playback's start.
        var clip = pad.Value;
        var playback = new Playback(pad, player, clip.EndMs);
        player.MediaOpened += (_, _) =>
        {
            // The playback may have been finished before the open completed; then nothing starts.
            if (!_playing.Contains(playback)) return;
            // An unknown duration becomes int.MaxValue, and a known one is clamped to at least 1
            // ms, so 0.4 ms reads as 1.
            var duration = player.NaturalDuration.HasTimeSpan
                ? (int)Math.Clamp(player.NaturalDuration.TimeSpan.TotalMilliseconds, 1, int.MaxValue)
                : int.MaxValue;
            var (start, _) = clip.RangeFor(duration);
            player.Position = TimeSpan.FromMilliseconds(start);
            pad.Playing = true;
            player.Play();
            // The clock is needed only when this playback has a trim end.
            if (playback.EndMs > 0) _trimClock.Start();
        };
        player.MediaEnded += (_, _) => Finish(playback);
        player.MediaFailed += (_, _) => { if (!_playing.Contains(playback)) return; Finish(playback); _status(Localization.T("snd_missing"), true); };
        // Added before Open so the Contains checks in the callbacks see it.
        _playing.Add(playback);
        try { ApplyVolume(playback); player.Open(new Uri(file.Path, UriKind.Absolute)); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { Finish(playback); _status(Localization.T("snd_missing"), true); }
    }
    private void ApplyVolume(Playback playback)
    {
        // Master volume and the sound's own level multiply: both 100 is full 1.0.
        playback.Player.Volume = Volume * playback.Pad.Value.Volume / 10000d;
    }
    private void StopPad(SoundPadVm pad)
    {
        // Only the first match is finished; Play keeps one playback per pad.
        if (_playing.FirstOrDefault(item => item.Pad == pad) is { } playback) Finish(playback);
    }
    private void Finish(Playback playback)
    {
        // A late callback can race one already removed by stop or cap; close/raise once.
        if (!_playing.Remove(playback)) return;
        playback.Player.Close();
        playback.Pad.Playing = false;
        // The clock stops once no trimmed playback remains.
        if (!_playing.Any(p => p.EndMs > 0)) _trimClock.Stop();
    }
    public void StopAll()
    {
        // Copied with ToArray because Finish removes from _playing.
        foreach (var playback in _playing.ToArray()) Finish(playback);
    }
    private sealed record Playback(SoundPadVm Pad, System.Windows.Media.MediaPlayer Player, int EndMs);
    private void RefreshKeyLabel(object? sender, EventArgs e)
    {
        // Keycap and clip labels are localized, so a language change raises them again.
        Raise(nameof(SelectedKeyLabel));
        Raise(nameof(StopShortcutLabel));
        foreach (var pad in Pads) pad.RefreshClipLabel();
    }

    public void Dispose()
    {
        StopRecording();
        Localization.Instance.LanguageChanged -= RefreshKeyLabel;
        // Set before Cancel so the AddOnlineAsync continuation sees _disposed and adds nothing.
        _disposed = true;
        _close.Cancel();
        StopAll();
        // Pending edits are written before the token source is disposed.
        Flush();
        _close.Dispose();
    }
}
