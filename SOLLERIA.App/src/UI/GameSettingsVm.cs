/*
 * Holds one owned game's two numeric options and its list of event-to-command mappings, validates
 * them, and writes them as a single snapshot through Gameplay.SaveSettings. Option text edits wait
 * for a 500 ms quiet period before saving. Row enable toggles, duplicates, removals and editor
 * commits call Persist directly, and undo their list change if the save fails. The mapping editor
 * works on a cloned draft that replaces the row only on commit. Load must run before the view is
 * used, FlushNow or ConfirmLeave at each leave point, and Dispose unhooks the runtime, timer, row,
 * draft and gift handlers.
 */
using System.ComponentModel;

using System.Collections.ObjectModel;

using System.Globalization;

using System.IO;

using System.Windows;

using System.Windows.Input;

using SOLLERIA.Core;

using SOLLERIA.App.Services;




namespace SOLLERIA.App.UI;



/// <summary>
/// Universal owned-game settings. Auto-save only, no Save button: text values commit after a
/// quiet period, discrete rows immediately, then the owned game receives the new snapshot.
/// </summary>
public sealed partial class GameSettingsVm : ObservableObject, IDataErrorInfo, IDisposable
{
    /// <summary>
    /// Caps the number of mappings and is also the upper bound for StartingBlocks, so valid
    /// starting blocks run from 0 to 100.
    /// </summary>
    public const int MaxBindings = 100;

    private readonly StudioRuntime _rt;
    private readonly GiftPickerVm _picker;
    /// <summary>
    /// Status sink taking a message and an is-error flag; every failure and test result is also
    /// reported here.
    /// </summary>
    private readonly Action<string, bool> _status;
    private readonly Action _startGame;
    private readonly Action _stopGame;
    private readonly Action _back;
    /// <summary>
    /// Supplies the LiveEvent passed as the viewer when a test mapping is executed.
    /// </summary>
    private readonly Func<LiveEvent> _testViewer;
    private readonly System.Windows.Threading.DispatcherTimer _debounce;

    /// <summary>
    /// Raw text as typed; it is parsed only by validation and by Persist, never stored back as a
    /// number here.
    /// </summary>
    private string _startingBlocksText;
    private string _jumpStrengthText;
    private string _errorText = "";
    private string _testResult = "";
    /// <summary>
    /// _editing is the draft shown in the editor; _editingOriginal is the Bindings row it will
    /// replace, or null when the draft is a new mapping.
    /// </summary>
    private GameBindingVm? _editing;
    private GameBindingVm? _editingOriginal;
    private GiftItemVm? _editingGift;
    /// <summary>
    /// Last trigger seen on the draft, so the gift picker opens only when the trigger actually
    /// changes, not when a draft is reopened.
    /// </summary>
    private TriggerKind _lastDraftTrigger = TriggerKind.Gift;
    private bool _isNewBinding;
    /// <summary>
    /// Set while fields are filled from code (Load, toggle rollback) so those assignments neither
    /// schedule a save nor persist a row toggle.
    /// </summary>
    private bool _loading;
    private bool _disposed;
    private bool _testIsError;
    private AutoSaveState _saveState = AutoSaveState.Saved;

    public GameSettingsVm(string gameId, StudioRuntime rt, GiftPickerVm gifts,
        Action<string, bool> status, Action startGame, Action stopGame, Action back,
        Func<LiveEvent> testViewer)
    {
        GameId = gameId;
        _rt = rt;
        _picker = gifts;
        _status = status;
        _startGame = startGame;
        _stopGame = stopGame;
        _back = back;
        _testViewer = testViewer;
        // Capabilities are read once, so command options and default commands reflect the game at
        // construction time.
        Capabilities = rt.Gameplay.GetCapabilities(gameId);

        // The selectable surface is exactly what the owned game asks the Studio to bridge.
        CommandOptions = Capabilities.Select(c => new GameCommandOption(c)).ToList();
        // Each option's resource key is the prefix plus the enum name, e.g. TriggerKind.Like gives
        // "trigger_Like".
        TriggerOptions = new[] { TriggerKind.Gift, TriggerKind.Follow, TriggerKind.Chat, TriggerKind.Like, TriggerKind.Coins, TriggerKind.Custom }
            .Select(t => new LocalizedOption(t, "trigger_" + t)).ToList();
        MatchOptions = new[] { CommandMatch.Exact, CommandMatch.Prefix, CommandMatch.Contains }
            .Select(m => new LocalizedOption(m, "match_" + m)).ToList();

        // Empty until Load copies the saved values in.
        _startingBlocksText = "";
        _jumpStrengthText = "";
        Bindings = new ObservableCollection<GameBindingVm>();
        // Hooked before any row is added so every row, including those added by Load, gets the
        // toggle handler.
        Bindings.CollectionChanged += OnBindingsChanged;

        // Text fields are saved after a short pause; toggles still persist at once.
        _debounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _debounce.Tick += OnDebounceTick;

        // Running state follows Gameplay, so every entry point shows the same state.
        _rt.Gameplay.Changed += OnGameplayChanged;

        BackCommand = new RelayCommand(_ => _back());
        // Starting and testing are blocked while a draft is open or while the library says the
        // game cannot be played.
        StartCommand = new RelayCommand(_ => Start(), _ => !IsBindingEditorOpen && CanPlay);
        StopCommand = new RelayCommand(_ => _stopGame(), _ => IsRunning);
        // Available only after a failed save; FlushNow then retries because the state is Failed.
        RetrySaveCommand = new RelayCommand(_ => FlushNow(), _ => _saveState == AutoSaveState.Failed);
        TestOptionsCommand = new RelayCommand(_ => TestOptions(), _ => !IsBindingEditorOpen && CanPlay);
        TestBindingCommand = new RelayCommand(p => TestBinding(p as GameBindingVm),
            p => p is GameBindingVm && !IsBindingEditorOpen && CanPlay);
        // Creating and duplicating stop at MaxBindings; OpenEditor and Duplicate repeat the check
        // in case the command runs anyway.
        NewBindingCommand = new RelayCommand(_ => OpenEditor(null), _ => !IsBindingEditorOpen && Bindings.Count < MaxBindings);
        EditBindingCommand = new RelayCommand(p => OpenEditor(p as GameBindingVm), p => p is GameBindingVm && !IsBindingEditorOpen);
        DuplicateBindingCommand = new RelayCommand(p => Duplicate(p as GameBindingVm),
            p => p is GameBindingVm && !IsBindingEditorOpen && Bindings.Count < MaxBindings);
        RemoveBindingCommand = new RelayCommand(p => Remove(p as GameBindingVm), p => p is GameBindingVm && !IsBindingEditorOpen);
        SaveBindingCommand = new RelayCommand(_ => CommitEditor(), _ => IsBindingEditorOpen);
        CancelBindingCommand = new RelayCommand(_ => CloseEditor(), _ => IsBindingEditorOpen);
        // Enabled only when the draft's trigger shows a gift field.
        ChooseGiftCommand = new RelayCommand(_ => OpenGiftPicker(), _ => EditingBinding?.ShowGift == true);
    }

    public string GameId { get; }
    public IReadOnlyList<GameCapability> Capabilities { get; }
    public IReadOnlyList<GameCommandOption> CommandOptions { get; }
    public IReadOnlyList<LocalizedOption> TriggerOptions { get; }
    public IReadOnlyList<LocalizedOption> MatchOptions { get; }
    public ObservableCollection<GameBindingVm> Bindings { get; }

    public bool HasBindings => Bindings.Count > 0;
    public string BindingsCountText => Localization.F("game_mappings_count", Bindings.Count, MaxBindings);

    public string Title => Localization.T(GameId == "mz-harness" ? "library_harness_title" : "game_settings_title");

    public ICommand BackCommand { get; }
    public ICommand StartCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand RetrySaveCommand { get; }
    public ICommand TestOptionsCommand { get; }
    public ICommand TestBindingCommand { get; }
    public ICommand NewBindingCommand { get; }
    public ICommand EditBindingCommand { get; }
    public ICommand DuplicateBindingCommand { get; }
    public ICommand RemoveBindingCommand { get; }
    public ICommand SaveBindingCommand { get; }
    public ICommand CancelBindingCommand { get; }
    public ICommand ChooseGiftCommand { get; }

    /// <summary>
    /// Access is queried on every read, so RaiseRunning re-raising it is enough to refresh the
    /// access banner.
    /// </summary>
    public bool CanPlay => _rt.GameLibrary.Access(GameId).CanPlay;
    public bool IsAccessBlocked => !CanPlay;
    public string AccessNote => Localization.T(_rt.GameLibrary.Access(GameId).Kind ==
        GameAccessKind.Expired ? "game_access_expired_note" : "game_access_locked_note");

    public bool IsRunning => _rt.Gameplay.ActiveGameId == GameId;
    public string RunningText => Localization.T(IsRunning ? "game_state_running" : "game_state_stopped");
    public string StartLabel => Localization.T(IsRunning ? "game_open" : "game_start");

    /// <summary>
    /// Posts the refresh onto the UI dispatcher; with no current Application the notification is
    /// dropped.
    /// </summary>
    private void OnGameplayChanged() => Application.Current?.Dispatcher.BeginInvoke(RaiseRunning);

    private void RaiseRunning()
    {
        // The queued call may run after Dispose, so it stops here.
        if (_disposed) return;
        Raise(nameof(IsRunning)); Raise(nameof(RunningText)); Raise(nameof(StartLabel));
        Raise(nameof(CanPlay)); Raise(nameof(IsAccessBlocked)); Raise(nameof(AccessNote));
        // Forces WPF to re-ask CanExecute so Start, Stop and Test buttons follow the new running
        // or access state.
        CommandManager.InvalidateRequerySuggested();
    }

    public string StartingBlocksText
    {
        get => _startingBlocksText;
        // Null becomes empty, and the save pipeline runs only when the value really changed.
        set { if (Set(ref _startingBlocksText, value ?? "")) OnOptionEdited(); }
    }

    public string JumpStrengthText
    {
        get => _jumpStrengthText;
        set { if (Set(ref _jumpStrengthText, value ?? "")) OnOptionEdited(); }
    }

    /// <summary>
    /// The indexer accepts StartingBlocks as an integer 0..MaxBindings and JumpStrength as a number
    /// 0.5..3; an empty message means the field is valid.
    /// </summary>
    private bool OptionsValid => this[nameof(StartingBlocksText)].Length == 0 && this[nameof(JumpStrengthText)].Length == 0;

    /// <summary>
    /// Typing "1" then "12" within 500 ms restarts the timer each time, giving one save of "12";
    /// invalid text stops any pending save and marks the state Invalid without writing.
    /// </summary>
    private void OnOptionEdited()
    {
        if (_loading || _disposed) return;
        _debounce.Stop();
        if (!OptionsValid) { SaveState = AutoSaveState.Invalid; return; }
        SaveState = AutoSaveState.Pending;
        _debounce.Start();
    }

    private void OnDebounceTick(object? sender, EventArgs e)
    {
        // Stopped first so the timer fires once per quiet period instead of every 500 ms.
        _debounce.Stop();
        if (!_disposed) Persist();
    }

    public AutoSaveState SaveState
    {
        get => _saveState;
        private set
        {
            // Dependent text, flags and the Retry command are refreshed only on a real state
            // change.
            if (!Set(ref _saveState, value)) return;
            Raise(nameof(SaveStateText)); Raise(nameof(SaveStateIsError));
            Raise(nameof(SaveStateIsSaved)); Raise(nameof(CanRetrySave));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Resource key is the prefix plus the state name, e.g. Failed gives "autosave_Failed".
    /// </summary>
    public string SaveStateText => Localization.T("autosave_" + _saveState);
    public bool SaveStateIsError => _saveState is AutoSaveState.Invalid or AutoSaveState.Failed;
    public bool SaveStateIsSaved => _saveState == AutoSaveState.Saved;
    public bool CanRetrySave => _saveState == AutoSaveState.Failed;

    public string ErrorText
    {
        get => _errorText;
        private set { if (Set(ref _errorText, value)) Raise(nameof(HasError)); }
    }

    public bool HasError => _errorText.Length > 0;

    public string TestResult
    {
        get => _testResult;
        private set { if (Set(ref _testResult, value)) Raise(nameof(HasTestResult)); }
    }

    public bool HasTestResult => _testResult.Length > 0;

    public bool TestIsError
    {
        get => _testIsError;
        private set => Set(ref _testIsError, value);
    }

    // ---------------- input validation ----------------

    public string this[string columnName] => columnName switch
    {
        nameof(StartingBlocksText) => NumberInput.TryInt(StartingBlocksText, 0, MaxBindings, out _) ? "" : NumberInput.IntegerError(0, MaxBindings),
        nameof(JumpStrengthText) => NumberInput.TryDouble(JumpStrengthText, 0.5, 3, out _) ? "" : NumberInput.RangeError(0.5, 3),
        _ => ""
    };

    /// <summary>
    /// The object-level error is always empty; per-field messages come only from the indexer.
    /// </summary>
    public string Error => "";

    // ---------------- load / save ----------------

    public void Load()
    {
        // Keeps the property setters below from scheduling saves; finally clears it even if
        // GetSettings throws.
        _loading = true;
        try
        {
            _debounce.Stop();
            // Any open draft is discarded so the editor cannot refer to a row that is about to be
            // cleared.
            if (IsBindingEditorOpen) CloseEditor();
            var s = _rt.Gameplay.GetSettings(GameId);
            // Invariant culture keeps the integer text parseable regardless of the UI culture.
            StartingBlocksText = s.StartingBlocks.ToString(CultureInfo.InvariantCulture);
            JumpStrengthText = NumberInput.Format(s.JumpStrength);
            Bindings.Clear();
            // A missing binding list is treated as empty.
            foreach (var b in s.Bindings ?? new List<GameEventBinding>()) Bindings.Add(new GameBindingVm(b, Capabilities));
            ErrorText = "";
            // The freshly loaded snapshot matches storage, so the state is Saved.
            SaveState = AutoSaveState.Saved;
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// Invalid option text does not block saving mappings: the stored values are kept instead. For
    /// JumpStrength "9" the saved jump stays, mappings are written, and the state ends Invalid
    /// rather than Saved.
    /// </summary>
    private bool Persist()
    {
        _debounce.Stop();
        var errors = new List<string>();

        var current = _rt.Gameplay.GetSettings(GameId);
        var optionsValid = OptionsValid;
        int starting = current.StartingBlocks;
        double jump = current.JumpStrength;
        if (optionsValid)
        {
            // Results are ignored because OptionsValid already checked the same ranges.
            NumberInput.TryInt(StartingBlocksText, 0, MaxBindings, out starting);
            NumberInput.TryDouble(JumpStrengthText, 0.5, 3, out jump);
        }

        var models = new List<GameEventBinding>();
        foreach (var b in Bindings)
        {
            // ToModel appends any messages to errors; rows returning null are left out.
            var model = b.ToModel(errors);
            if (model != null) models.Add(model);
        }

        // Any error in any row aborts the whole save, and only the first three messages are shown.
        if (errors.Count > 0)
        {
            // Invalid mappings do not overwrite the last valid saved snapshot.
            Fail(Localization.F("status_validation_failed", errors.Count) + " " + string.Join("  •  ", errors.Take(3)));
            return false;
        }

        // Only these exception types become a Failed state; others propagate to the caller.
        try
        {
            _rt.Gameplay.SaveSettings(GameId, new OwnedGameSettings
            {
                StartingBlocks = starting, JumpStrength = jump, Bindings = models
            });
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception)
        {
            Fail(Localization.T("autosave_failed_detail") + " " + ex.Message);
            return false;
        }

        ErrorText = "";
        SaveState = optionsValid ? AutoSaveState.Saved : AutoSaveState.Invalid;
        return true;
    }

    private void Fail(string message)
    {
        // Failed enables Retry and makes the next FlushNow try the save again.
        SaveState = AutoSaveState.Failed;
        ErrorText = message;
        _status(message, true);
    }

    /// <summary>Commit any pending/failed edit synchronously — called at every leave point.</summary>
    public void FlushNow()
    {
        // Saves only when a debounced save is pending or the last save failed; Invalid or Saved
        // states do nothing, so invalid text is never written.
        if (_disposed) return;
        if (_debounce.IsEnabled || _saveState is AutoSaveState.Pending or AutoSaveState.Failed) Persist();
    }

    /// <summary>
    /// Returns true when leaving may proceed. An open draft or an Invalid/Failed state asks first;
    /// choosing discard reloads the saved snapshot, which also closes the editor.
    /// </summary>
    public bool ConfirmLeave()
    {
        FlushNow();
        bool draft = IsBindingEditorOpen, unsaved = _saveState is AutoSaveState.Invalid or AutoSaveState.Failed;
        if (!draft && !unsaved) return true;
        var message = Localization.T(draft ? "game_leave_draft" : "game_leave_invalid");
        if (!StudioDialog.Confirm(Localization.T("game_leave_title"), message,
            Localization.T("game_leave_discard"), DialogTone.Warning, Localization.T("dialog_stay"), null))
            return false;
        Load();
        return true;
    }

    private void Start()
    {
        FlushNow();                       // a pending valid edit reaches the game before it opens
        // Invalid options were not written, so the user is told the game starts with the last
        // saved values.
        if (_saveState == AutoSaveState.Invalid) _status(Localization.T("game_start_uses_saved"), false);
        _startGame();
    }

    // ---------------- test output ----------------

    /// <summary>
    /// Starts the game, or starts it again when it runs, so it opens with the saved starting blocks
    /// and jump strength.
    /// </summary>
    private void TestOptions()
    {
        FlushNow();
        if (_saveState is AutoSaveState.Failed or AutoSaveState.Invalid) { ShowTest(Localization.T("game_test_fix_first"), true); return; }
        if (!CanPlay) { ShowTest(AccessNote, true); return; }
        try
        {
            if (IsRunning) _rt.Gameplay.Start(GameId); else _startGame();
            if (IsRunning) ShowTest(Localization.T("game_test_options"), false);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            ShowTest(Localization.T("game_test_failed") + " " + ex.Message, true);
        }
    }

    private void TestBinding(GameBindingVm? row)
    {
        if (row == null) return;
        // Flushed first so the lookup below sees the latest saved list.
        FlushNow();
        if (_saveState == AutoSaveState.Failed) { ShowTest(Localization.T("game_test_fix_first"), true); return; }
        if (!CanPlay) { ShowTest(AccessNote, true); return; }
        // The test runs the stored copy found by Id, not the row's possibly unsaved state; a row
        // never saved gives the not-saved message.
        var saved = _rt.Gameplay.GetSettings(GameId).Bindings.FirstOrDefault(b => b.Id == row.Id);
        if (saved == null) { ShowTest(Localization.T("game_test_not_saved"), true); return; }

        if (!IsRunning)
        {
            // If starting does not leave the game running, the test ends without a message.
            _startGame();
            if (!IsRunning) return;
        }

        try
        {
            // No cancellation token, so the call runs to completion or throws.
            _rt.Gameplay.Execute(GameId, saved.CommandId, saved.Amount, _testViewer(), CancellationToken.None);
            var cap = Capabilities.FirstOrDefault(c => c.Id == saved.CommandId);
            // Falls back to the row's display name when the saved name is blank, and to the raw
            // command id when no capability matches.
            ShowTest(Localization.F("game_test_sent", string.IsNullOrWhiteSpace(saved.Name) ? row.DisplayName : saved.Name,
                cap != null ? Localization.T(cap.LabelKey) : saved.CommandId, saved.Amount), false);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OperationCanceledException)
        {
            ShowTest(Localization.T("game_test_failed") + " " + ex.Message, true);
        }
    }

    private void ShowTest(string message, bool error)
    {
        // Shown both inline and through the status sink.
        TestResult = message;
        TestIsError = error;
        _status(message, error);
    }

    // ---------------- list editing ----------------

    private void OnBindingsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Removed rows lose the toggle handler.
        if (e.OldItems != null) foreach (GameBindingVm o in e.OldItems) o.PropertyChanged -= OnRowChanged;
        // Removing before adding keeps a row that is re-added, as in a replace or rollback, from
        // getting two handlers.
        if (e.NewItems != null) foreach (GameBindingVm n in e.NewItems) { n.PropertyChanged -= OnRowChanged; n.PropertyChanged += OnRowChanged; }
        // Reset carries no item lists, so the handler is re-attached to every remaining row,
        // removing it first to avoid doubles.
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            foreach (var b in Bindings) { b.PropertyChanged -= OnRowChanged; b.PropertyChanged += OnRowChanged; }
        Raise(nameof(HasBindings)); Raise(nameof(BindingsCountText));
    }

    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only row enabled toggles are saved immediately; other fields go through the mapping editor.
        if (!_loading && !_disposed && e.PropertyName == nameof(GameBindingVm.Enabled) && sender is GameBindingVm row)
        {
            if (!Persist())
            {
                // The flip back runs under _loading so it does not start a second Persist.
                _loading = true;
                try { row.Enabled = !row.Enabled; } finally { _loading = false; }
            }
        }
    }

    /// <summary>
    /// The copy is enabled and named from the source, and is inserted right after it: a source at
    /// index 2 gives a copy at index 3.
    /// </summary>
    private void Duplicate(GameBindingVm? source)
    {
        if (source == null || Bindings.Count >= MaxBindings) return;
        var copy = source.Clone(newId: true, name: Localization.F("copy_of", source.DisplayName));
        Bindings.Insert(Bindings.IndexOf(source) + 1, copy);
        // A failed save takes the copy out again, so the list matches storage.
        if (!Persist()) Bindings.Remove(copy);
    }

    private void Remove(GameBindingVm? binding)
    {
        if (binding == null) return;
        if (!StudioDialog.Confirm(Localization.T("game_remove_title"),
            Localization.F("game_remove_confirm", binding.DisplayName),
            Localization.T("game_remove_button"), DialogTone.Danger)) return;
        var index = Bindings.IndexOf(binding);
        Bindings.Remove(binding);
        // On failure the row goes back at its old index, clamped to the current count.
        if (!Persist()) Bindings.Insert(Math.Clamp(index, 0, Bindings.Count), binding);
    }

    // ---------------- mapping editor ----------------

    public GameBindingVm? EditingBinding
    {
        get => _editing;
        private set
        {
            // Reference check stops handler moves and change notices when the same draft is set
            // again.
            if (ReferenceEquals(_editing, value)) return;
            if (_editing != null) _editing.PropertyChanged -= OnEditingChanged;
            _editing = value;
            // Seeding the trigger means opening a draft does not count as a trigger change.
            if (value != null) { value.PropertyChanged += OnEditingChanged; _lastDraftTrigger = value.Trigger; }
            Raise(nameof(EditingBinding)); Raise(nameof(IsBindingEditorOpen));
            RefreshEditingGift();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// The editor is open exactly when a draft is set.
    /// </summary>
    public bool IsBindingEditorOpen => _editing != null;
    public string BindingEditorTitle => Localization.T(_isNewBinding ? "game_mapping_new" : "game_mapping_edit");
    public string BindingEditorDoneText => Localization.T(_isNewBinding ? "game_mapping_add_done" : "game_mapping_done");

    public GiftItemVm? EditingGift
    {
        get => _editingGift;
        private set { if (Set(ref _editingGift, value)) Raise(nameof(HasEditingGiftImage)); }
    }

    public bool HasEditingGiftImage => _editingGift?.HasThumbnail == true;

    private void RefreshEditingGift()
    {
        // The previous gift view model is unhooked before a new one is described.
        if (_editingGift != null) _editingGift.PropertyChanged -= OnEditingGiftChanged;
        var draft = EditingBinding;
        // A gift preview exists only for a draft whose trigger shows a gift.
        EditingGift = draft != null && draft.ShowGift ? _picker.Describe(draft.GiftId) : null;
        if (_editingGift != null) _editingGift.PropertyChanged += OnEditingGiftChanged;
        Raise(nameof(HasEditingGiftImage));
    }

    private void OnEditingGiftChanged(object? sender, PropertyChangedEventArgs e) => Raise(nameof(HasEditingGiftImage));

    private void OnEditingChanged(object? sender, PropertyChangedEventArgs e)
    {
        var draft = EditingBinding;
        if (draft == null) return;
        // An empty property name means all properties changed, so the gift preview is rebuilt then
        // as well.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(GameBindingVm.GiftId)) RefreshEditingGift();

        // Once per actual trigger change only. Reopening the same draft must not trigger the modal again.
        if (draft.Trigger != _lastDraftTrigger)
        {
            _lastDraftTrigger = draft.Trigger;
            CommandManager.InvalidateRequerySuggested();
            // The picker is opened later at Background priority, and only if the same draft is
            // still open and still needs a gift when that runs.
            if (draft.NeedsGiftChoice)
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ReferenceEquals(EditingBinding, draft) && draft.NeedsGiftChoice) OpenGiftPicker();
                }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private void OpenGiftPicker()
    {
        var draft = EditingBinding;
        if (draft == null) return;
        _picker.Open(draft.GiftId, (id, name) =>
        {
            // A result arriving after the editor closed or moved to another draft is ignored.
            if (!ReferenceEquals(EditingBinding, draft)) return;
            draft.GiftId = id;
            draft.GiftName = name;
            draft.IsGiftChoiceConfirmed = true;
            RefreshEditingGift();
        }, allowAnyGift: true);
    }

    private void OpenEditor(GameBindingVm? original)
    {
        // Only one draft at a time; a second open request is ignored.
        if (IsBindingEditorOpen) return;
        if (original == null && Bindings.Count >= MaxBindings)
        {
            ShowError(Localization.F("game_err_too_many", MaxBindings));
            return;
        }
        // Editing clones the row, so Cancel leaves it untouched. A new mapping starts as a Gift
        // trigger with threshold 100, using the first capability and its Minimum, or an empty
        // command and amount 1 when there are none.
        var draft = original?.Clone(newId: false) ?? new GameBindingVm(new GameEventBinding
        {
            Name = Localization.T("game_mapping_new_name"),
            Trigger = TriggerKind.Gift, Threshold = 100,
            CommandId = Capabilities.FirstOrDefault()?.Id ?? "",
            Amount = Capabilities.FirstOrDefault()?.Minimum ?? 1
        }, Capabilities);
        // Set before EditingBinding so the title and button text are correct when the editor
        // appears.
        _editingOriginal = original;
        _isNewBinding = original == null;
        Raise(nameof(BindingEditorTitle)); Raise(nameof(BindingEditorDoneText));
        EditingBinding = draft;
    }

    private bool CommitEditor()
    {
        var draft = EditingBinding;
        if (draft == null) return false;
        var errors = new List<string>();
        // A missing gift choice is reported alone; field validation runs only once it is fixed.
        if (draft.NeedsGiftChoice) errors.Add(draft.DisplayName + " · " + Localization.T("picker_required"));
        if (errors.Count == 0) draft.ToModel(errors);
        if (errors.Count > 0) { ShowError(Localization.F("status_validation_failed", errors.Count) + " " + string.Join("  •  ", errors.Take(3))); return false; }

        var original = _editingOriginal;
        // The draft replaces its original in place; if the original is no longer in the list it is
        // added as new, subject to the cap.
        var replacing = original == null ? -1 : Bindings.IndexOf(original);
        if (replacing >= 0) Bindings[replacing] = draft;
        else if (Bindings.Count < MaxBindings) Bindings.Add(draft);
        else { ShowError(Localization.F("game_err_too_many", MaxBindings)); return false; }

        // On a failed save the list change is undone; the editor stays open with the message Fail
        // set.
        if (!Persist())
        {
            // Keep the rejected setup in the editor for the inline message, but never save it.
            if (replacing >= 0) Bindings[replacing] = original!;
            else Bindings.Remove(draft);
            return false;
        }
        CloseEditor();
        ErrorText = "";
        // The message differs depending on whether the game is running.
        _status(Localization.T(IsRunning ? "game_mapping_saved_running" : "game_mapping_saved"), false);
        return true;
    }

    private void CloseEditor()
    {
        // The picker is closed first so its callback cannot fill a draft that is being dropped.
        if (_picker.IsOpen) _picker.Close();
        _editingOriginal = null;
        // Setting null also unhooks the draft and clears the gift preview.
        EditingBinding = null;
    }

    private void ShowError(string message)
    {
        // Unlike Fail, this leaves SaveState unchanged.
        ErrorText = message;
        _status(message, true);
    }

    /// <summary>
    /// Rows, draft and gift redo their own texts; the two option fields are raised again so bound
    /// validation messages are fetched anew.
    /// </summary>
    public void RefreshLocalized()
    {
        foreach (var b in Bindings) b.RefreshLocalized();
        EditingBinding?.RefreshLocalized();
        EditingGift?.RefreshLocalized();
        Raise(nameof(Title)); Raise(nameof(BindingsCountText));
        Raise(nameof(BindingEditorTitle)); Raise(nameof(BindingEditorDoneText));
        Raise(nameof(SaveStateText));
        Raise(nameof(StartingBlocksText)); Raise(nameof(JumpStrengthText));
        RaiseRunning();
    }

    public void Dispose()
    {
        // Safe to call twice; later calls do nothing.
        if (_disposed) return;
        _disposed = true;
        // Stopping the timer drops any pending save; callers flush before disposing if it must be
        // kept.
        _debounce.Stop(); _debounce.Tick -= OnDebounceTick;
        _rt.Gameplay.Changed -= OnGameplayChanged;
        Bindings.CollectionChanged -= OnBindingsChanged;
        // Rows keep existing after disposal, so each one's toggle handler is removed here.
        foreach (var b in Bindings) b.PropertyChanged -= OnRowChanged;
        if (_editing != null) _editing.PropertyChanged -= OnEditingChanged;
        if (_editingGift != null) _editingGift.PropertyChanged -= OnEditingGiftChanged;
        if (_picker.IsOpen) _picker.Close();
    }
}
