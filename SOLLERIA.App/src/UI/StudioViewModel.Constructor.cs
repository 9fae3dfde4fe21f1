/*
 * Backs the studio window. The constructor wraps the runtime document's actions and rules in
 * observable view models and keeps change subscriptions in step with both collections, so rule
 * action names and action usage counts refresh on every edit. It also makes sure the six overlay
 * preferences exist, builds the tool view models around one shared gift picker and status
 * callback, and wires every command to editor, test, project and copy handlers. It finishes by
 * starting a 500 ms background timer that calls Poll. The fields hold page navigation, simulator
 * inputs, live counter text, connection settings and chat-to-speech drafts.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using SOLLERIA.App.Services;
using SOLLERIA.App.Services.TikTok;
using SOLLERIA.Core;

namespace SOLLERIA.App.UI;

public sealed partial class StudioViewModel : ObservableObject, System.ComponentModel.IDataErrorInfo, IDisposable
{
    private string _activitySignature = "";
    private string _supporterSignature = "";
    private string _chatSignature = "";

    /// <summary>
    /// avatarLoader is optional and is passed unchanged to InitializeLiveChannel near the end. _rt
    /// is assigned first because the overlay URL lambdas, tool view models and command predicates
    /// below all read it.
    /// </summary>
    internal StudioViewModel(StudioRuntime runtime, IChannelSource channelSource, Func<string, CancellationToken, Task<System.Windows.Media.ImageSource?>>? avatarLoader = null)
    {
        _rt = runtime;
        var c = runtime.Document.Configuration;
        Actions = new ObservableCollection<ActionVm>(c.Actions.Select(a => new ActionVm(a)));
        // Each rule gets LookupActionName as a callback, so it can show action names from its
        // stored action ids.
        Rules = new ObservableCollection<RuleVm>(c.Rules.Select(r => new RuleVm(r, LookupActionName)));
        // Actions loaded from the configuration are subscribed here. The CollectionChanged handler
        // below only covers items added or removed later.
        foreach (var a in Actions) a.PropertyChanged += OnActionPropertyChanged;
        Actions.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null) foreach (ActionVm a in e.NewItems) a.PropertyChanged += OnActionPropertyChanged;
            if (e.OldItems != null) foreach (ActionVm a in e.OldItems) a.PropertyChanged -= OnActionPropertyChanged;
            // A Reset brings neither NewItems nor OldItems, so every current item is detached and
            // then attached again. Removing first leaves one subscription per item, because
            // removing a handler that is not attached does nothing.
            if (e.Action == NotifyCollectionChangedAction.Reset)
                foreach (var a in Actions) { a.PropertyChanged -= OnActionPropertyChanged; a.PropertyChanged += OnActionPropertyChanged; }
            // Adding, removing or renaming an action can change the action names rules display and
            // the usage counts, so both are recomputed.
            RefreshRuleActionNames();
            RefreshActionUsage();
        };
        foreach (var r in Rules) r.PropertyChanged += OnRulePropertyChanged;
        Rules.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null) foreach (RuleVm r in e.NewItems) r.PropertyChanged += OnRulePropertyChanged;
            if (e.OldItems != null) foreach (RuleVm r in e.OldItems) r.PropertyChanged -= OnRulePropertyChanged;
            if (e.Action == NotifyCollectionChangedAction.Reset)
                foreach (var r in Rules) { r.PropertyChanged -= OnRulePropertyChanged; r.PropertyChanged += OnRulePropertyChanged; }
            // Rule changes only affect how often each action is used, so rule names need no
            // refresh here.
            RefreshActionUsage();
        };
        // Computes the first usage counts once both collections and their subscriptions exist.
        RefreshActionUsage();
        foreach (var k in new[] { "likes", "coins", "latest", "supporters", "chat", "actions" })
        {
            // A missing preference is created and stored back into the document's Overlays
            // dictionary, so the OverlayVm edits the same object the document saves. Six keys
            // always produce six OverlayVm entries.
            if (!runtime.Document.Overlays.TryGetValue(k, out var d)) runtime.Document.Overlays[k] = d = new OverlayPreference();
            // The URL factory defers to the runtime, so a URL is built when asked for rather than
            // fixed at construction.
            Overlays.Add(new OverlayVm(k, d, (x, s) => _rt.OverlayUrl(x, s)));
        }
        foreach (var g in runtime.Document.Games) Games.Add(new GameVm(g));
        KindOptions = StepVm.GenericKindOptions;
        // Builds one link to the "actions" overlay for each screen 1 to 5, matching the values in
        // ScreenOptions.
        for (var s = 1; s <= 5; s++) ScreenLinks.Add(new ScreenLinkVm(s, _rt.OverlayUrl("actions", s)));
        BuildCatalogue();
        TriggerOptions = Enum.GetValues<TriggerKind>().Select(t => new LocalizedOption(t, "trigger_" + t)).ToArray();
        // The filter list puts the string "all" before the TriggerKind values. The rule filter
        // below treats any non-TriggerKind value as "show every rule".
        TriggerFilterOptions = new[] { new LocalizedOption("all", "events_filter_all") }.Concat(TriggerOptions).ToArray();
        MatchOptions = Enum.GetValues<CommandMatch>().Select(m => new LocalizedOption(m, "match_" + m)).ToArray();
        ScopeOptions = Enum.GetValues<DestinationScope>().Select(s => new LocalizedOption(s, "scope_" + s)).ToArray();
        ThemeOptions = new[] { new LocalizedOption("light", "theme_light"), new LocalizedOption("dark", "theme_dark") };
        // Writes the backing field directly, so the initial filter value is set before the view
        // filter exists.
        _ruleFilter = "all";
        LoadSettings(c.Settings);
        // Filters the default collection view shared by bindings to Actions. The view is only
        // refiltered when it is refreshed.
        CollectionViewSource.GetDefaultView(Actions).Filter = o => o is ActionVm a && Matches(a.Name, ActionSearch);
        // Joins name, command text, gift name and gift id with spaces, so one search box matches
        // any of them. Searching "5655" finds a rule whose GiftId is 5655. The trigger test
        // narrows further only when RuleFilter holds a TriggerKind.
        CollectionViewSource.GetDefaultView(Rules).Filter = o =>
            o is RuleVm r && Matches(r.Name + " " + r.CommandText + " " + r.GiftName + " " + r.GiftId, RuleSearch) &&
            (RuleFilter is not TriggerKind t || r.Trigger == t);
        // The live gift catalogue can be null. GiftPicker then gets true as its second argument.
        _gifts = runtime.LiveGiftCatalogue;
        // One GiftPickerVm is shared by the rule editor, countdown, overlay workspace, image
        // creator, gift sounds and win counter.
        GiftPicker = new GiftPickerVm(_gifts, _gifts == null, ShowStatus);
        CountdownTool = new CountdownVm(runtime, GiftPicker, ShowStatus, url => Copy(url, "countdown_status_copied"));
        OverlayWorkspace = new OverlayWorkspaceVm(runtime, GiftPicker, Overlays, ShowStatus,
            (value, str) => Copy(value, str));
        ImageCreator = new ImageCreatorVm(runtime, GiftPicker, ShowStatus);
        Soundboard = new SoundboardVm(runtime, ShowStatus);
        GiftSounds = new GiftSoundsVm(runtime, GiftPicker, ShowStatus);
        Wins = new WinCounterVm(runtime, ShowStatus, link => Copy(link, "ovw_status_copied"), GiftPicker);
        Rehearsal = new RehearsalStackVm(runtime, ShowStatus);
        // The check runs on every call, so later changes to the speech shortcut or the win counter
        // keys are respected without rewiring.
        Soundboard.ShortcutReserved = code =>
            code == SpeechShortcut || code == Wins.PlusKey || code == Wins.MinusKey;
        // Picking a gift is only enabled when the selected rule shows a gift field.
        ChooseGiftCommand = new RelayCommand(_ => OpenRuleGiftPicker(), _ => SelectedRule?.ShowGift == true);
        CopyScreenUrlCommand = new RelayCommand(p => { if (p is ScreenLinkVm s) Copy(s.Url, "status_screen_copied"); });
        StartCatalogGameCommand = new RelayCommand(p => StartCatalogGame(p as GameCardVm), p => p is GameCardVm g && g.CanPlay);
        OpenCatalogSettingsCommand = new RelayCommand(p => { if (p is GameCardVm g && g.CanOpenSettings) OpenGameSettings(g.Id); },
            p => p is GameCardVm g && g.CanOpenSettings);
        // Every list-level add, edit, duplicate, remove and test command is disabled while an
        // editor is open, so only one draft is edited at a time.
        AddActionCommand = new RelayCommand(_ => OpenActionEditor(null), _ => !IsEditorOpen);
        EditActionCommand = new RelayCommand(p => OpenActionEditor(p as ActionVm), p => p is ActionVm && !IsEditorOpen);
        DuplicateActionCommand = new RelayCommand(p => DuplicateAction(p as ActionVm), p => p is ActionVm && !IsEditorOpen);
        RemoveActionCommand = new RelayCommand(p => RemoveAction(p as ActionVm), p => p is ActionVm && !IsEditorOpen);
        // Saving is blocked while a media pick is in progress, so the draft cannot be committed
        // before the picked file arrives.
        SaveActionEditorCommand = new RelayCommand(_ => CommitActionEditor(), _ => IsActionEditorOpen && !_mediaPickInProgress);
        CancelActionEditorCommand = new RelayCommand(_ => { CloseActionEditor(); ShowStatusKey("status_editor_canceled", false); }, _ => IsActionEditorOpen);
        // The returned task is discarded. The command only starts the async test.
        TestDraftActionCommand = new RelayCommand(_ => _ = TestDraftActionAsync(), _ => IsActionEditorOpen && !IsTesting);
        AddStepCommand = new RelayCommand(_ => AddStep(), _ => SelectedAction != null);
        // Step commands act on a StepVm passed as the parameter, or fall back to SelectedStep when
        // none is passed.
        RemoveStepCommand = new RelayCommand(p => RemoveStep(p as StepVm ?? SelectedStep), p => (p as StepVm ?? SelectedStep) != null);
        MoveStepUpCommand = new RelayCommand(p => MoveStep(p as StepVm ?? SelectedStep, -1),
            p => CanMove(p as StepVm ?? SelectedStep, -1));
        MoveStepDownCommand = new RelayCommand(p => MoveStep(p as StepVm ?? SelectedStep, 1),
            p => CanMove(p as StepVm ?? SelectedStep, 1));
        BrowseMediaCommand = new RelayCommand(_ => _ = BrowseMediaAsync(), _ => SelectedStep?.ShowMedia == true && !_mediaPickInProgress);
        // Key recording is only offered when the runtime's key backend reports it is available.
        RecordKeysCommand = new RelayCommand(p => ToggleKeyRecording(p as StepVm ?? SelectedStep), _ => WindowsInput.IsAvailable);
        TestStepCommand = new RelayCommand(_ => _ = TestStepAsync(), _ => SelectedStep != null && !IsTesting);
        TestActionCommand = new RelayCommand(p => TestActionAsync(p as ActionVm), p => p is ActionVm && !IsTesting && !IsEditorOpen);
        OpenMediaLibraryCommand = new RelayCommand(_ => _ = ReplaceMediaAsync(), _ => !_libraryBusy && !_backupBusy);
        PortableBackupCommand = new RelayCommand(p => RunBackupAsync(p as string), _ => !_backupBusy);
        SaveCommand = new RelayCommand(_ => SaveAll());
        AddRuleCommand = new RelayCommand(_ => OpenEventEditor(null), _ => !IsEditorOpen);
        EditRuleCommand = new RelayCommand(p => OpenEventEditor(p as RuleVm), p => p is RuleVm && !IsEditorOpen);
        DuplicateRuleCommand = new RelayCommand(p => DuplicateRule(p as RuleVm), p => p is RuleVm && !IsEditorOpen);
        RemoveRuleCommand = new RelayCommand(p => RemoveRule(p as RuleVm), p => p is RuleVm && !IsEditorOpen);
        // A rule can be tested only when it resolves to at least one action id.
        TestRuleCommand = new RelayCommand(p => TestRuleAsync(p as RuleVm), p => p is RuleVm rule && rule.EffectiveActionIds.Count > 0 && !IsTesting && !IsEditorOpen);
        SaveEventEditorCommand = new RelayCommand(_ => CommitEventEditor(), _ => IsEventEditorOpen);
        CancelEventEditorCommand = new RelayCommand(_ => { CloseEventEditor(); ShowStatusKey("status_editor_canceled", false); }, _ => IsEventEditorOpen);
        // The draft rule test needs at least one action in the editor's ordered action list.
        TestDraftRuleCommand = new RelayCommand(_ => _ = TestDraftRuleAsync(), _ => IsEventEditorOpen && _editorActionOrder.Count > 0 && !IsTesting);
        RemoveMissingActionRefsCommand = new RelayCommand(_ => RemoveMissingActionRefs(), _ => IsEventEditorOpen && EditorMissingActionCount > 0);
        CopyOverlayCommand = new RelayCommand(p => { if (p is OverlayVm v) Copy(v.Url, "status_overlay_copied"); });
        SaveOverlaysCommand = new RelayCommand(_ => SaveOverlays());
        // A non-string parameter is simulated as the empty string.
        SimulateCommand = new RelayCommand(p => SimulateAsync(p as string ?? ""));
        ChooseTestGiftCommand = new RelayCommand(_ => ChooseTestGift());
        TogglePauseCommand = new RelayCommand(_ => TogglePause());
        ResetCommand = new RelayCommand(_ => ResetSession());
        OpenHarnessCommand = new RelayCommand(_ => OpenHarness());
        OpenGameSettingsCommand = new RelayCommand(_ => OpenGameSettings("mz-harness"));
        // Stopping is enabled only while gameplay is running. The Changed subscription on the next
        // line is attached after this command exists.
        StopGameCommand = new RelayCommand(_ => StopGame(), _ => _rt.Gameplay.IsRunning);
        _rt.Gameplay.Changed += OnGameplayChanged;
        AddGameCommand = new RelayCommand(_ => AddGame());
        LaunchGameCommand = new RelayCommand(p => LaunchGame(p as GameVm), p => p is GameVm);
        RemoveGameCommand = new RelayCommand(p => RemoveGame(p as GameVm), p => p is GameVm);
        CopyApiKeyCommand = new RelayCommand(_ => Copy(_rt.Document.WriteKey!, "status_key_copied"));
        CopyEndpointCommand = new RelayCommand(_ => Copy(ApiEndpoint, "status_endpoint_copied"));
        CopyProjectIdCommand = new RelayCommand(_ => Copy(_rt.ActiveProjectId!, "status_project_id_copied"));
        NavigateCommand = new RelayCommand(p => { if (p is string v) Page = v; });
        NewProjectCommand = new RelayCommand(_ => CreateProject(false));
        DuplicateProjectCommand = new RelayCommand(_ => CreateProject(true));
        RenameProjectCommand = new RelayCommand(_ => RenameProject(), _ => ActiveProject != null);
        // Deleting needs more than one project, so the last project can never be deleted through
        // this command.
        DeleteProjectCommand = new RelayCommand(_ => DeleteProject(), _ => Projects.Count > 1);
        // Project sync, live channel setup and voice preview run after every command exists, since
        // they can raise property changes that bindings evaluate against these commands.
        SyncProjects();
        InitializeLiveChannel(channelSource, avatarLoader);
        InitializeVoicePreview();
        Localization.Instance.LanguageChanged += OnLanguageChanged;
        // Background priority lets input and rendering run before polling. Poll is also called
        // once right away, so counters show before the first 500 ms tick.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += (_, _) => Poll();
        _timer.Start();
        Poll();
        // The runtime's startup warning follows the localized prefix and is shown with true as
        // ShowStatus's second argument.
        if (!string.IsNullOrEmpty(runtime.StartupWarning)) ShowStatus(Localization.T("status_host_failed") + " " + runtime.StartupWarning, true);
    }

    public ObservableCollection<ActionVm> Actions { get; }
    public ObservableCollection<RuleVm> Rules { get; }
    public ObservableCollection<OverlayVm> Overlays { get; } = new();
    public ObservableCollection<GameVm> Games { get; } = new();
    public IReadOnlyList<LocalizedOption> KindOptions { get; }
    public IReadOnlyList<LocalizedOption> TriggerOptions { get; }
    public IReadOnlyList<LocalizedOption> TriggerFilterOptions { get; }
    public IReadOnlyList<LocalizedOption> MatchOptions { get; }
    public IReadOnlyList<LocalizedOption> ScopeOptions { get; }
    public IReadOnlyList<LocalizedOption> ThemeOptions { get; }
    /// <summary>
    /// Passes through to the localization singleton, so the list follows whatever languages it
    /// loads.
    /// </summary>
    public IReadOnlyList<LanguageOption> LanguageOptions => Localization.Instance.Languages;
    public ObservableCollection<ActivityItem> Activity { get; } = new();
    public ObservableCollection<SupporterItem> Supporters { get; } = new();
    public ObservableCollection<string> ChatLines { get; } = new();
    public MediaCatalog MediaStore => _rt.Media;
    public IReadOnlyList<LocalizedOption> MediaSizeOptions => StepVm.MediaSizeOptions;
    public IReadOnlyList<LocalizedOption> MediaHorizontalOptions => StepVm.MediaHorizontalOptions;
    public IReadOnlyList<LocalizedOption> MediaVerticalOptions => StepVm.MediaVerticalOptions;
    /// <summary>
    /// Fixed method choices offered for HTTP steps.
    /// </summary>
    public IReadOnlyList<string> HttpMethods { get; } = new[] { "POST", "GET", "PUT", "PATCH", "DELETE" };
    public IReadOnlyList<int> ScreenOptions { get; } = new[] { 1, 2, 3, 4, 5 };
    public ObservableCollection<ScreenLinkVm> ScreenLinks { get; } = new();
    public ObservableCollection<ProjectVm> Projects { get; } = new();
    public ICommand AddActionCommand { get; }
    public ICommand EditActionCommand { get; }
    public ICommand SaveActionEditorCommand { get; }
    public ICommand CancelActionEditorCommand { get; }
    public ICommand TestDraftActionCommand { get; }
    public ICommand EditRuleCommand { get; }
    public ICommand SaveEventEditorCommand { get; }
    public ICommand CancelEventEditorCommand { get; }
    public ICommand TestDraftRuleCommand { get; }
    public ICommand RemoveMissingActionRefsCommand { get; }
    public ICommand DuplicateActionCommand { get; }
    public ICommand RemoveActionCommand { get; }
    public ICommand AddStepCommand { get; }
    public ICommand RemoveStepCommand { get; }
    public ICommand MoveStepUpCommand { get; }
    public ICommand MoveStepDownCommand { get; }
    public ICommand BrowseMediaCommand { get; }
    public ICommand RecordKeysCommand { get; }
    public ICommand TestStepCommand { get; }
    public ICommand TestActionCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand AddRuleCommand { get; }
    public ICommand DuplicateRuleCommand { get; }
    public ICommand RemoveRuleCommand { get; }
    public ICommand TestRuleCommand { get; }
    public ICommand ChooseGiftCommand { get; }
    public ICommand CopyScreenUrlCommand { get; }
    /// <summary>
    /// Navigation starts on "home". NavigateCommand replaces it with any string parameter.
    /// </summary>
    private string _page = "home";
    private bool _windowShown = true;
    public ObservableCollection<GameCardVm> CatalogueGames { get; } = new();
    public ObservableCollection<GameCardVm> MyGames { get; } = new();
    public ObservableCollection<GameCardVm> FilteredGames { get; } = new();
    public ICommand StartCatalogGameCommand { get; }
    public ICommand OpenCatalogSettingsCommand { get; }
    private string _gamesFilter = "all";
    private string _actionSearch = "";
    private string _ruleSearch = "";
    private string _status = "";
    private string _actionTestFeedback = "";
    public ObservableCollection<ActionChoiceVm> ActionChoices { get; } = new();
    /// <summary>
    /// Ordered action ids chosen in the event editor. TestDraftRuleCommand checks its count.
    /// </summary>
    private readonly List<string> _editorActionOrder = new();
    /// <summary>
    /// Simulator inputs are kept as strings, the defaults shown in their text boxes.
    /// </summary>
    private string _simGiftId = "5655", _simGift = "Rose", _simCount = "1", _simCoins = "1", _simLikes = "10", _simMessage = "!jump";
    private string _lastReceipt = "";
    private readonly Dictionary<string, string> _rehearsalReceivers = new();
    /// <summary>
    /// Live counters are stored as preformatted text and start at "0".
    /// </summary>
    private string _likesText = "0", _coinsText = "0", _giftsText = "0", _followsText = "0", _queueText = "0", _blocksText = "0", _jumpsText = "0", _latestGift = "", _latestUser = "";
    /// <summary>
    /// These defaults apply until LoadSettings, called in the constructor, reads the saved
    /// settings.
    /// </summary>
    private string _language = "th", _theme = "light", _obsUrl = "", _obsPassword = "", _rconHost = "", _rconPassword = "", _rconPort = "", _port = "";
    private string _hotkeyStatus = "";
    /// <summary>
    /// Field initializers run on the constructing thread, so this captures the dispatcher of the
    /// thread that built the view model.
    /// </summary>
    private readonly Dispatcher _channelUi = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// The default avatar loader. The constructor hands the optional avatarLoader to
    /// InitializeLiveChannel.
    /// </summary>
    private Func<string, CancellationToken, Task<System.Windows.Media.ImageSource?>> _loadChannelAvatar = GetAvatarAsync;
    private string _channelHandle = "";
    private string _toastKey = "";
    private string _speechShortcutNoteKey = "";
    private string _voiceGreeting = "";
    private string _voiceText = "";
    private string _voiceStatusKind = "";
    private double _voiceVolume = 85;
    private bool _speechTermsValid = true;
    private string _speechVoiceId = "default";
    private string _speechRedactionText = "";
    private double _speechSpeed = 1;
    private ChatSpeechSettings _speechDraft = new();
    private string _speechOutputDeviceId = "";
    private string _speechOutputDefaultName = "";
    private IReadOnlyList<SpeechOutputDevice> _speechOutputDevices = Array.Empty<SpeechOutputDevice>();
    private IReadOnlyList<SpeechOutputOption> _speechOutputOptions = Array.Empty<SpeechOutputOption>();
    public IReadOnlyList<SpeechVoiceOption> SpeechVoiceOptions { get; } = new[]
    {
        new SpeechVoiceOption("default", "speech_voice_default"),
        new SpeechVoiceOption("translate", "speech_voice_translate")
    };
    private int _speechInterval = 2;
    private string _speechTermInput = "";
    private bool _speechSkipBang = true, _speechSkipSlash = true, _speechSkipStar = true, _speechReadEveryone = true;
    private string _speechLookupText = "";
    /// <summary>
    /// Settable so the profile lookup can be replaced. By default it calls the shared public
    /// profile client with the handle and cancellation token.
    /// </summary>
    public Func<string, CancellationToken, Task<TikTokProfileLookupResult>> SpeechProfileLookup { get; set; } =
        (handle, token) => TikTokPublicProfileClient.Shared.LookupAsync(handle, token);
    public ObservableCollection<SpeechBlockedViewerRow> SpeechBlockedViewers { get; } = new();
    /// <summary>
    /// Starts at 1.
    /// </summary>
    private int _speechMinimumTeamLevel = 1;
}
