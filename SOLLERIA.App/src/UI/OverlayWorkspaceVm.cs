/*
 * View model for the overlay design workspace. It keeps an editable draft of every widget's
 * settings, keyed by widget id, and exposes the selected widget's draft as bindable properties.
 * Each edit goes through Changed, which rebuilds the preview look and restarts a 450 ms debounce
 * timer whose tick calls Flush. Flush serializes the settings and saves only when the JSON differs
 * from the last saved signature. Selecting a widget, reloading or activating the view rebuilds
 * theme choices, color fields and sample data. Jar samples are placed in a JarPile or sent outside
 * on overflow paths, board captions rotate on a timer, and the chat section looks up viewers to
 * give them name colors.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SOLLERIA.App.Services;
using SOLLERIA.Core;
using StringComparer = System.StringComparer;

namespace SOLLERIA.App.UI;

/// <summary>
/// Both timers are DispatcherTimers, so debounced saves and caption rotation run on the dispatcher
/// thread that created this object, the same thread that edits the bound collections.
/// </summary>
public sealed class OverlayWorkspaceVm : ObservableObject
{
    /// <summary>
    /// Cap on hearts alive at once in PreviewHearts. AddHeart ignores further requests until hearts
    /// remove themselves through their callback.
    /// </summary>
    private const int MaxPreviewHearts = 12;
    /// <summary>
    /// Chat sample lines kept in the preview. PlaySample drops the oldest lines from the front once
    /// more than eight are present.
    /// </summary>
    private const int MaxPreviewChat = 8;
    /// <summary>
    /// Layer for sprites resting outside the jar. Held stacks use OverflowLayer + 1 so they draw
    /// above them, while sprites inside the jar take their rounded Y position as their layer.
    /// </summary>
    private const int OverflowLayer = 1000;
    /// <summary>
    /// Converts jar units from the pile and overflow geometry into preview pixels. For example, a
    /// placed radius of 5 units gives a sprite Size of 5 × 2 × 3.2 = 32 px.
    /// </summary>
    private const double JarPixelsPerUnit = 3.2;
    /// <summary>
    /// Sheet of three square poses laid side by side. LatestMoleFrames cuts it into frames.
    /// </summary>
    private const string LatestMoleFile = "mole-poses.png";
    /// <summary>
    /// Frames cut from the pose sheet, cached after the first successful cut.
    /// </summary>
    private ImageSource[] _moleFrames;

    /// <summary>
    /// Drop scales used when the catalogue offers no sample gifts. RebuildJarSample walks all 14
    /// entries and drops one item for even indexes and two for odd ones: 7 + 14 = 21 drops.
    /// </summary>
    private static readonly int[] SampleScales = [1, 2, 1, 3, 1, 4, 2, 1, 2, 3, 1, 1, 2, 1];
    /// <summary>
    /// Names for every sample. Index 0 serves as both the top gifter and the latest-gift sender,
    /// all ten seed the rank list, and chat samples pick names offset by five.
    /// </summary>
    private static readonly string[] SampleNames =
    [
        "Mali", "Niran", "Ploy", "Arthit", "Fah", "Krit", "Dao", "Beam", "Mint", "Tawan"
    ];
    /// <summary>
    /// Chat sample texts. ResetSamples pairs them with the first five sample names, and PlaySample
    /// cycles through them by sample tick.
    /// </summary>
    private static readonly string[] SampleChat =
    [
        "สวัสดีครับ", "Great stream!", "ส่งหัวใจให้นะ", "Xin chào", "加油!"
    ];
    /// <summary>
    /// Background art per jar theme, loaded from Web/overlay-art. A theme with no entry shows no
    /// jar art.
    /// </summary>
    private static readonly Dictionary<string, string> JarFiles = new(StringComparer.Ordinal)
    {
        ["pearl"] = "jar-glass.png",
        ["candy"] = "jar-candy.png",
        ["midnight"] = "jar-neon.png",
        ["forest"] = "jar-forest.png",
        ["reef"] = "jar-reef.png",
        ["boat"] = "jar-boat.png"
    };
    /// <summary>
    /// Mascot art per jar theme. X and Width are fractions of a 320 px wide preview and Y is a
    /// fraction of 400 px. The forest image comes from the mole pose sheet instead, but its
    /// position still comes from here.
    /// </summary>
    private static readonly Dictionary<string, (string File, double X, double Y, double Width)> CastFiles =
        new(StringComparer.Ordinal)
        {
            ["forest"] = ("mole-gift.png", 0.82, 0.62, 0.17),
            ["candy"] = ("candy-mascot.png", 0.81, 0.09, 0.16)
        };
    /// <summary>
    /// Gift count of the sample latest-gift event. It gives the "×3" text and feeds the coin total
    /// through EventCoins.
    /// </summary>
    private const int LatestSampleCount = 3;
    /// <summary>
    /// Scene size in pixels when the mole or a pet animation plays. Other effects use the 112 px
    /// plain scene.
    /// </summary>
    private const double LatestMoleScene = 150;
    private const double LatestPlainScene = 112;
    private const double LatestGround = 0.16;
    /// <summary>
    /// Mole pose width as a fraction of the scene: 0.76 × 150 = 114 px.
    /// </summary>
    private const double LatestMoleWidth = 0.76;

    private readonly StudioRuntime _rt;
    private readonly GiftPickerVm _picker;
    /// <summary>
    /// Status sink taking a message and a flag. The calls shown pass true for failures and
    /// duplicates.
    /// </summary>
    private readonly Action<string, bool> _status;
    /// <summary>
    /// Copy sink taking the text to copy and the localization key of the confirmation status.
    /// </summary>
    private readonly Action<string, string> _copy;
    /// <summary>
    /// Debounce timer. Every edit stops and restarts it, so Flush runs only after 450 ms without
    /// further edits.
    /// </summary>
    private readonly DispatcherTimer _saveDelay;
    /// <summary>
    /// Caption rotation timer for the gift board. SyncRotation sets its interval and starts it only
    /// when the board is visible with two or more rows.
    /// </summary>
    private readonly DispatcherTimer _rotation;
    /// <summary>
    /// Cache of every image LoadImage has decoded, keyed by full path. Missing or undecodable files
    /// are stored as null, so they are not read again.
    /// </summary>
    private readonly Dictionary<string, ImageSource> _imageCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Placement state of the jar sample. Null means it must be rebuilt; it is set to null when the
    /// jar is hidden or inactive, and when tiers change on the live jar.
    /// </summary>
    private JarPile _samplePile;
    /// <summary>
    /// Running drop number within the current pile. It seeds placement, rotation and the outside
    /// slot of each drop, and resets with the pile.
    /// </summary>
    private long _sampleNumber;
    private readonly OverlayColorField _titleColor;
    private readonly OverlayColorField _nameColor;
    private readonly OverlayColorField _accentColor;
    private readonly OverlayColorField _panelColor;
    private readonly OverlayColorField _strokeColor;
    private OverlayPreviewLook _look;
    /// <summary>
    /// Gates image loading, jar sample building, the latest-gift sample and caption rotation, so
    /// nothing heavy happens while the workspace is off screen.
    /// </summary>
    private bool _viewActive;
    private bool _showLegacy;
    /// <summary>
    /// Index of the board row shown in the preview. PreviewRow clamps it, and RemoveRow resets it
    /// when it runs past the end.
    /// </summary>
    private int _captionIndex;
    /// <summary>
    /// Counter wrapped at 100000 and raised on every caption change, so the view can replay the
    /// caption animation even when the text is unchanged.
    /// </summary>
    private int _captionTick;
    private int _sampleTick;
    private int _heartSerial;
    private int _leaderPulse;
    private int _castTick;
    private long _heartTotal;
    /// <summary>
    /// Sample rank rows. Rank is a fixed token from the starting order rather than the shown place:
    /// RebuildRanks numbers rows by list position and uses the token to mark the raised row.
    /// </summary>
    private List<(int Rank, string Name, long Score)> _sampleRanks = [];
    /// <summary>
    /// Drafts keyed by widget id. ChatDraft, Board, LatestDraft and Current index it directly, so a
    /// missing id throws KeyNotFoundException.
    /// </summary>
    private Dictionary<string, LiveOverlayWidgetSettings> _drafts = new(StringComparer.Ordinal);
    private IReadOnlyList<OverlayThemeChoice> _themeChoices = [];
    private IReadOnlyList<OverlayColorField> _colorFields = [];
    private string _projectId = "";
    /// <summary>
    /// JSON of the settings last loaded or saved. Flush compares against it to skip saves that
    /// change nothing.
    /// </summary>
    private string _savedSignature = "";
    private string _selectedId = "jar";
    private long _leaderScore = 12_800;
    private GiftEntry _latestEntry;
    private GiftItemVm _latestGift;
    private int _latestSerial;
    /// <summary>
    /// The serial grows with every play, so each sample replay is a distinct value even when the
    /// animation id repeats.
    /// </summary>
    private OverlayLatestPlay _latestPlay = new(0, "mole");
    /// <summary>
    /// Cache of picker descriptions for gifts dropped into the jar, keyed by gift id. It is cleared
    /// when the catalogue changes or the jar sample is cleared.
    /// </summary>
    private readonly Dictionary<string, GiftItemVm> _jarGifts = new(StringComparer.Ordinal);
    private IReadOnlyList<GiftEntry> _jarSamples = [];
    /// <summary>
    /// Raw text typed into the minimum-coins box, kept even when invalid so the box is not
    /// overwritten while typing. Null means the stored value is shown.
    /// </summary>
    private string _latestMinText;
    private bool _latestMinError;
    private LatestEffectChoice[] _latestEffects;
    /// <summary>
    /// True while the jar preview shows sample drops, false while it stands for the live jar.
    /// </summary>
    private bool _jarSample;
    private OverlayColorField[] _leaderTextColors;
    private BoardLayoutOption[] _boardLayouts;
    private string _chatColorRole = "everyone";
    private string _chatHandleQuery = "";
    private string _chatLookupStatus;
    private ChatSpeechViewer _chatColorViewer;
    /// <summary>
    /// Source of the lookup in flight. It doubles as an identity token: a lookup that finds another
    /// value here after its await drops its result.
    /// </summary>
    private CancellationTokenSource _chatLookup;

    public IReadOnlyList<LocalizedOption> ChatColorRoles { get; } =
        LiveOverlayWidgetSettings.ChatColorRoles
            .Select(role => new LocalizedOption(role, "ovw_chat_color_" + role))
            .ToArray();

    /// <summary>
    /// Accepts only the known roles. Switching role refreshes the group color field, because its
    /// getter reads the color stored for the current role.
    /// </summary>
    public string ChatColorRole
    {
        get => _chatColorRole;
        set
        {
            if (LiveOverlayWidgetSettings.ChatColorRoles.Contains(value)
                && Set(ref _chatColorRole, value))
                ChatGroupColor.Refresh();
        }
    }
    public OverlayColorField ChatGroupColor { get; private set; }
    public OverlayColorField ChatPersonColor { get; private set; }
    public ICommand ResetChatRoleColorCommand { get; private set; }
    public ICommand FindChatColorViewerCommand { get; private set; }
    public ICommand RemoveChatViewerColorCommand { get; private set; }

    /// <summary>
    /// Always the chat-feed draft, whichever widget is selected.
    /// </summary>
    private LiveOverlayWidgetSettings ChatDraft => _drafts["chat-feed"];
    public IReadOnlyList<LiveChatNameColor> ChatViewerColors => ChatDraft.ChatViewerColors;
    /// <summary>
    /// Stores a key and translates it on read, so a language switch changes the shown status.
    /// </summary>
    public string ChatLookupStatus => _chatLookupStatus is null
        ? "" : Localization.T(_chatLookupStatus);
    public string ChatMatchedName => _chatColorViewer is null
        ? ""
        : (_chatColorViewer.DisplayName + "  @" + _chatColorViewer.Handle).Trim();
    public bool HasChatColorViewer => _chatColorViewer is not null;
    /// <summary>
    /// A new query clears the matched viewer and cancels any lookup in flight, so a color is never
    /// set on a viewer matched by an earlier query.
    /// </summary>
    public string ChatHandleQuery
    {
        get => _chatHandleQuery;
        set
        {
            if (Set(ref _chatHandleQuery, value ?? ""))
                ClearChatLookup();
        }
    }

    /// <summary>
    /// The lambdas read ChatDraft and the selected role when they run, not when they are built, so
    /// they follow whatever drafts LoadDrafts installs later.
    /// </summary>
    private void InitializeChatColors()
    {
        ChatGroupColor = new OverlayColorField(
            () => "ovw_chat_group_palette",
            () => ChatDraft.ChatRoleColors.GetValueOrDefault(_chatColorRole, ""),
            color =>
            {
                // Stores the color under the role currently chosen in ChatColorRole, then goes
                // through Changed so it reaches the debounced save.
                ChatDraft.ChatRoleColors[_chatColorRole] = color;
                Changed(nameof(ChatGroupColor));
            });
        // Shows an empty color when no viewer is matched or the matched viewer has no rule yet.
        ChatPersonColor = new OverlayColorField(
            () => "ovw_chat_person_palette",
            () => FindChatColorRule()?.Color ?? "",
            SetChatPersonColor);
        // Raises and schedules a save only when the role had a stored color to remove.
        ResetChatRoleColorCommand = new RelayCommand(_ =>
        {
            if (ChatDraft.ChatRoleColors.Remove(_chatColorRole))
            {
                ChatGroupColor.Refresh();
                Changed(nameof(ChatGroupColor));
            }
        });
        // Enabled only for a non-blank query. The returned task is discarded, because
        // FindChatColorViewerAsync catches its own lookup failures.
        FindChatColorViewerCommand = new RelayCommand(
            _ => _ = FindChatColorViewerAsync(),
            _ => !string.IsNullOrWhiteSpace(ChatHandleQuery));
        // The parameter is the rule from the bound viewer-color list. A rule that is no longer in
        // the list is ignored.
        RemoveChatViewerColorCommand = new RelayCommand(value =>
        {
            if (value is LiveChatNameColor rule && ChatDraft.ChatViewerColors.Remove(rule))
            {
                Changed(nameof(ChatViewerColors));
                ChatPersonColor.Refresh();
            }
        });
    }

    /// <summary>
    /// The first rule matching the viewer's handle wins, or the first with the same user id when
    /// the viewer has one. A rule stored under an older handle therefore still matches by user id
    /// after the viewer renames.
    /// </summary>
    private LiveChatNameColor FindChatColorRule()
    {
        var viewer = _chatColorViewer;
        return viewer is null ? null : ChatViewerColors.FirstOrDefault(rule =>
            rule.Handle == viewer.Handle
            || (viewer.UserId.Length > 0 && rule.UserId == viewer.UserId));
    }

    /// <summary>
    /// With no matched viewer this does nothing. An existing rule is replaced in place, keeping its
    /// stored user id when the viewer has none. Otherwise a new rule is appended while fewer than
    /// 64 exist. At 64 rules nothing is stored and only the limit status appears.
    /// </summary>
    private void SetChatPersonColor(string color)
    {
        var viewer = _chatColorViewer;
        if (viewer is null) return;
        var rules = ChatDraft.ChatViewerColors;
        var existing = FindChatColorRule();
        if (existing is not null)
            rules[rules.IndexOf(existing)] = new(
                viewer.Handle,
                viewer.UserId.Length > 0 ? viewer.UserId : existing.UserId,
                color);
        else if (rules.Count < 64)
            rules.Add(new(viewer.Handle, viewer.UserId, color));
        else
        {
            SetChatLookupStatus("ovw_chat_color_limit");
            return;
        }
        Changed(nameof(ChatViewerColors));
    }

    /// <summary>
    /// The handle is normalized first, then the engine's recent viewers are checked, and only then
    /// is the public profile lookup called. After the await, the recent viewers are checked again,
    /// because the viewer may have spoken during the wait. A lookup result counts only when it
    /// reports success for exactly the normalized handle.
    /// </summary>
    private async Task FindChatColorViewerAsync()
    {
        ClearChatLookup();
        if (!ChatSpeechIdentity.TryNormalizeHandle(ChatHandleQuery, out var handle))
        {
            SetChatLookupStatus("speech_lookup_invalid");
            return;
        }
        if (_rt.Engine.FindRecentViewer(handle) is { } local)
        {
            ShowChatViewer(local);
            return;
        }

        // Disposed when the method returns. ClearChatLookup may cancel it earlier, which surfaces
        // as a caught OperationCanceledException.
        using var request = new CancellationTokenSource();
        _chatLookup = request;
        SetChatLookupStatus("speech_lookup_searching");
        TikTokProfileLookupResult result = null;
        try
        {
            // Listed failures, cancellation included, leave result null. They then fall through to
            // the stale check and the generic failure status.
            result = await TikTokPublicProfileClient.Shared.LookupAsync(handle, request.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException
            or HttpRequestException or IOException or InvalidOperationException)
        {
        }
        // A clear or a newer lookup has replaced this request, so its outcome must not overwrite
        // the newer state.
        if (!ReferenceEquals(_chatLookup, request)) return;
        _chatLookup = null;
        if (_rt.Engine.FindRecentViewer(handle) is { } recent)
        {
            ShowChatViewer(recent);
            return;
        }
        if (result?.Status == TikTokProfileLookupStatus.Found
            && result.Viewer is { } viewer && viewer.Handle == handle)
        {
            ShowChatViewer(viewer);
            return;
        }
        // NotFound gets its own message; a null result or any other status shows the generic
        // failure.
        SetChatLookupStatus(result?.Status == TikTokProfileLookupStatus.NotFound
            ? "speech_lookup_missing" : "ovw_chat_lookup_failed");
    }

    /// <summary>
    /// Setting the viewer before refreshing the person color matters, because the field's getter
    /// looks up the rule for _chatColorViewer.
    /// </summary>
    private void ShowChatViewer(ChatSpeechViewer viewer)
    {
        _chatColorViewer = viewer;
        SetChatLookupStatus(null);
        Raise(nameof(HasChatColorViewer));
        Raise(nameof(ChatMatchedName));
        ChatPersonColor.Refresh();
    }

    /// <summary>
    /// The field is cleared before Cancel, so an awaiting lookup sees at its stale check that it
    /// was replaced and returns without touching the UI.
    /// </summary>
    private void ClearChatLookup()
    {
        var request = _chatLookup;
        _chatLookup = null;
        request?.Cancel();
        _chatColorViewer = null;
        SetChatLookupStatus(null);
        Raise(nameof(HasChatColorViewer));
        Raise(nameof(ChatMatchedName));
    }

    private void SetChatLookupStatus(string key)
    {
        _chatLookupStatus = key;
        Raise(nameof(ChatLookupStatus));
    }

    private void RefreshChatColors()
    {
        ChatGroupColor.Refresh();
        ChatPersonColor.Refresh();
    }

    public IReadOnlyList<int> ScreenOptions { get; } = [1, 2, 3, 4, 5];
    public ObservableCollection<OverlayCaptionRowVm> CaptionRows { get; } = new();
    public ObservableCollection<OverlayPreviewRank> PreviewRanks { get; } = new();
    public ObservableCollection<OverlayPreviewChat> PreviewChat { get; } = new();
    public ObservableCollection<OverlayPreviewSprite> PreviewSprites { get; } = new();
    public ObservableCollection<OverlayPreviewHeart> PreviewHearts { get; } = new();

    /// <summary>
    /// The three ids map onto two flags in the draft; JarGrouping converts in both directions.
    /// </summary>
    public IReadOnlyList<LocalizedOption> JarGroupingOptions { get; } =
        new[] { "separate", "small", "all" }
            .Select(id => new LocalizedOption(id, "jar_grouping_" + id))
            .ToArray();

    /// <summary>
    /// Color fields, commands and timers are set up before LoadDrafts. Only after LoadDrafts fill
    /// _drafts can the look, RebuildSelection and ResetSamples read Current. The CatalogueChanged
    /// subscription is removed in Dispose.
    /// </summary>
    public OverlayWorkspaceVm(StudioRuntime runtime, GiftPickerVm picker,
        ObservableCollection<OverlayVm> legacyOverlays, Action<string, bool> status,
        Action<string, string> copy)
    {
        _rt = runtime;
        _picker = picker;
        _status = status;
        _copy = copy;
        _picker.CatalogueChanged += RefreshCatalogueArtwork;
        LegacyOverlays = legacyOverlays;
        // Each tool id is also the key into _drafts and the id passed to LiveOverlayUrl, and the
        // list order is the order tools are shown.
        Tools =
        [
            new("jar", "Icon.Gift", "#FF9F43", this),
            new("likes-top", "Icon.Heart", "#FF729E", this),
            new("gifts-top", "Icon.Coins", "#E0A100", this),
            new("dual-ranks", "Icon.Heart", "#E18BBD", this),
            new("top-gifter", "Icon.UserPlus", "#9B5DE5", this),
            new("hearts", "Icon.Sparkle", "#E5484D", this),
            new("chat-feed", "Icon.Chat", "#2F5BEA", this),
            new("gift-board", "Icon.Grid", "#2BB673", this),
            new("latest-gift", "Icon.Bell", "#1FA9B8", this)
        ];
        FontOptions = LiveOverlaySchema.Fonts
            .Select(font => new LocalizedOption(font, "ovw_font_" + font))
            .ToArray();
        AnimationOptions = LiveOverlaySchema.CaptionAnimations
            .Select(mode => new LocalizedOption(mode, "ovw_anim_" + mode))
            .ToArray();
        // The five shared fields read and write Current when used, so the same objects serve
        // whichever widget is selected. RebuildSelection chooses which of them appear.
        _titleColor = new OverlayColorField(() => "ovw_color_title", () => Current.TitleColor,
            value => { Current.TitleColor = value; ColorChanged(); });
        // On the hearts widget the name color serves as the second heart color; AddHeart paints
        // every third heart with the look's name brush.
        _nameColor = new OverlayColorField(
            () => IsHearts ? "ovw_color_heart2" : "ovw_color_name",
            () => Current.NameColor,
            value => { Current.NameColor = value; ColorChanged(); });
        _accentColor = new OverlayColorField(() => "ovw_color_accent",
            () => Current.AccentColor,
            value => { Current.AccentColor = value; ColorChanged(); });
        _panelColor = new OverlayColorField(() => "ovw_color_panel", () => Current.PanelColor,
            value => { Current.PanelColor = value; ColorChanged(); });
        _strokeColor = new OverlayColorField(() => "ovw_color_stroke", () => Current.StrokeColor,
            value => { Current.StrokeColor = value; ColorChanged(); });

        CopyLinkCommand = new RelayCommand(_ => _copy(Url, "ovw_status_copied"));
        CopyLegacyCommand = new RelayCommand(p => { if (p is OverlayVm o) _copy(o.Url, "status_overlay_copied"); });
        ToggleLegacyCommand = new RelayCommand(_ => ShowLegacy = !ShowLegacy);
        PlaySampleCommand = new RelayCommand(_ => PlaySample());
        OpenBrowserPreviewCommand = new RelayCommand(_ => OpenBrowserPreview());
        ShowLiveJarCommand = new RelayCommand(_ => SetJarSample(false));
        TryJarGiftCommand = new RelayCommand(_ => TryJarGift());
        ClearJarSampleCommand = new RelayCommand(_ => ClearJarSample());
        ResetDataCommand = new RelayCommand(_ => ResetData());
        // The 48-row limit matches CanAddGift and the count shown in CaptionCountText. RowsChanged
        // asks WPF to requery this CanExecute.
        AddGiftCommand = new RelayCommand(_ => PickGift(null), _ => CaptionRows.Count < 48);
        ChangeGiftCommand = new RelayCommand(p => { if (p is OverlayCaptionRowVm row) PickGift(row); });
        RemoveGiftCommand = new RelayCommand(p => { if (p is OverlayCaptionRowVm row) RemoveRow(row); });
        InitializeChatColors();
        _saveDelay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        _saveDelay.Tick += (_, _) => Flush();
        // Background priority keeps caption rotation below input and rendering work. The interval
        // is assigned in SyncRotation.
        _rotation = new DispatcherTimer(DispatcherPriority.Background);
        _rotation.Tick += (_, _) => AdvanceCaption();
        LoadDrafts();
        _look = OverlayPreviewLook.Create(Current);
        RebuildSelection();
        ResetSamples();
    }

    public IReadOnlyList<OverlayToolVm> Tools { get; }
    public IReadOnlyList<LocalizedOption> FontOptions { get; }
    public IReadOnlyList<LocalizedOption> AnimationOptions { get; }

    // Built lazily and cached — bindings re-read these lists constantly,
    // which froze the window on every click when they were fresh arrays.
    public LatestEffectChoice[] LatestEffects => _latestEffects ??= LiveOverlaySchema
        .LatestAnimations.Select(id => new LatestEffectChoice(id, this)).ToArray();

    /// <summary>
    /// Character and effect art under Assets/&lt;group&gt;/&lt;id&gt;.png, decoded at 180 px wide
    /// and cached by path.
    /// </summary>
    internal ImageSource LatestPicture(string group, string id)
        => LoadImage(Path.Combine(AppContext.BaseDirectory, "Assets", group, id + ".png"),
            180);

    public ObservableCollection<OverlayVm> LegacyOverlays { get; }
    public ICommand CopyLinkCommand { get; }
    public ICommand CopyLegacyCommand { get; }
    public ICommand ToggleLegacyCommand { get; }
    public ICommand ShowLiveJarCommand { get; }
    public ICommand TryJarGiftCommand { get; }
    public ICommand ClearJarSampleCommand { get; }
    public ICommand PlaySampleCommand { get; }
    public ICommand OpenBrowserPreviewCommand { get; }
    public ICommand ResetDataCommand { get; }
    public ICommand AddGiftCommand { get; }
    public ICommand ChangeGiftCommand { get; }
    public ICommand RemoveGiftCommand { get; }

    private LiveOverlayWidgetSettings Current => _drafts[_selectedId];
    /// <summary>
    /// Throws if the selected id has no tool. SelectedId admits only ids that
    /// LiveOverlayWidgets.IsKnown accepts.
    /// </summary>
    private OverlayToolVm SelectedTool => Tools.First(tool => tool.Id == _selectedId);

    public string SelectedId
    {
        get => _selectedId;
        set
        {
            // An unknown or repeated id leaves everything untouched. Otherwise the order matters:
            // the lookup and min-coins edit state are cleared, themes and fields are rebuilt for
            // the new widget, and only then are samples reset and every binding raised.
            if (value is null || !LiveOverlayWidgets.IsKnown(value) || value == _selectedId) return;
            ClearChatLookup();
            _selectedId = value;
            _latestMinText = null;
            _latestMinError = false;
            RebuildSelection();
            ResetSamples();
            RaiseAll();
            RequestRowIcons();
            SyncRotation();
        }
    }

    public string SelectedTitle => SelectedTool.Title;
    public string SelectedDescription => SelectedTool.Description;
    public string Url => _rt.LiveOverlayUrl(_selectedId);
    public OverlayPreviewLook Look => _look;
    public IReadOnlyList<OverlayThemeChoice> ThemeChoices => _themeChoices;
    public IReadOnlyList<OverlayColorField> ColorFields => _colorFields;

    public bool ShowLegacy
    {
        get => _showLegacy;
        private set { if (Set(ref _showLegacy, value)) Raise(nameof(LegacyToggleIcon)); }
    }

    public string LegacyToggleIcon => _showLegacy ? "Icon.Up" : "Icon.Down";

    /// <summary>
    /// Jar mode starts on the live jar. Play sample and Try gift switch to the sample view, and
    /// Show live jar switches back.
    /// </summary>
    public bool ShowingLiveJar => IsJar && !_jarSample;
    public bool ShowingJarSample => IsJar && _jarSample;
    public string PreviewNoteText => Localization.T(
        ShowingLiveJar ? "ovw_showing_live_jar" : "ovw_preview_note");
    public string BrowserButtonText => Localization.T(
        ShowingLiveJar ? "ovw_open_live_jar" : "ovw_open_browser");

    private void SetJarSample(bool sample)
    {
        if (_jarSample == sample) return;
        _jarSample = sample;
        Raise(nameof(ShowingJarSample));
        Raise(nameof(ShowingLiveJar));
        Raise(nameof(PreviewNoteText));
        Raise(nameof(BrowserButtonText));
    }
    public bool IsJar => _selectedId == "jar";
    public bool IsRanks => _selectedId is "likes-top" or "gifts-top" or "dual-ranks";
    public bool IsLeader => _selectedId == "top-gifter";

    /// <summary>
    /// When both flags are set in loaded settings, "all" wins. Changing the grouping rebuilds the
    /// jar sample, because existing sprites were grouped under the old rule.
    /// </summary>
    public string JarGrouping
    {
        get => Current.GroupAllGifts ? "all"
            : Current.GroupSmallGifts ? "small" : "separate";
        set
        {
            if (value is not ("all" or "small" or "separate") || value == JarGrouping) return;
            Current.GroupAllGifts = value == "all";
            Current.GroupSmallGifts = value == "small";
            RebuildJarSample();
            Changed(nameof(JarGrouping));
            Raise(nameof(ShowJarSeparateCoins));
        }
    }

    internal IReadOnlyList<JarSizeTier> JarTiers => Current.JarSizeTiers;

    /// <summary>
    /// The change is refused when the jar is not selected, the tiers fail JarSizing.IsValid or the
    /// tiers equal the current ones element by element. The draft gets its own list copy.
    /// </summary>
    internal void SetJarTiers(IReadOnlyList<JarSizeTier> tiers)
    {
        if (!IsJar || !JarSizing.IsValid(tiers)
            || Current.JarSizeTiers.SequenceEqual(tiers)) return;
        Current.JarSizeTiers = tiers.ToList();
        if (ShowingJarSample) RebuildJarSample();
        else _samplePile = null; // live jar: the tiers apply from the next gift
        Changed(nameof(JarTiers));
    }
    public bool ShowJarSeparateCoins => IsJar && Current.GroupSmallGifts;

    public int JarSeparateFromCoins
    {
        get => Current.JarSeparateFromCoins;
        set
        {
            // Out-of-range values throw with a localized message, so the stored threshold stays
            // within 1 to 1,000,000.
            if (value is < 1 or > 1_000_000)
                throw new ArgumentOutOfRangeException(nameof(value),
                    Localization.T("jar_grouping_coin_range"));
            if (value == Current.JarSeparateFromCoins) return;
            Current.JarSeparateFromCoins = value;
            RebuildJarSample();
            Changed(nameof(JarSeparateFromCoins));
        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads as GroupAll or (GroupSmall and a non-null
    /// entry below the threshold). With a threshold of 100, a 99-coin gift is grouped and a
    /// 100-coin gift is not. A null sample entry is grouped only under GroupAll.
    /// </summary>
    private bool ShouldGroup(GiftEntry entry)
        => Current.GroupAllGifts || Current.GroupSmallGifts
                                 && entry is not null && entry.Coins < Current.JarSeparateFromCoins;

    public bool HasPortraitFrame => IsLeader;
    public string LeaderInitial => InitialOf(LeaderName);
    public bool HasLeaderPreviewPortrait => IsLeader && (LeaderPortrait || LeaderFrame);

    /// <summary>
    /// Two themes use a dedicated frame image with transparency from
    /// Assets/OverlayThemes/top-gifter. Three reuse the vip art from overlay-art, and every other
    /// theme shows no frame.
    /// </summary>
    public ImageSource LeaderFramePreview => IsLeader ? ThemeId switch
    {
        "lunar" or "lotus" => LoadImage(Path.Combine(AppContext.BaseDirectory, "Assets",
            "OverlayThemes", "top-gifter", ThemeId + "-frame-alpha.png"), 150),
        "phoenix" or "cherry" or "emerald" => LoadArt("vip-" + ThemeId + ".png"),
        _ => null
    } : null;

    public string LeaderGlintLabel => Localization.T(
        ThemeId is "lunar" or "lotus" ? "ovw_frame_motion"
        : ThemeId == "phoenix" ? "vip_phoenix_motion" : "vip_glint");

    /// <summary>
    /// Which leader text role the editors below act on. It is view state only and is not stored in
    /// the drafts.
    /// </summary>
    private string _leaderTextRole = "title";

    public IReadOnlyList<LocalizedOption> LeaderTextOptions { get; } =
        LiveOverlayLeaderTextStyle.Roles
            .Select(role => new LocalizedOption(role, "ovw_leader_text_" + role))
            .ToArray();

    public string LeaderTextRole
    {
        get => _leaderTextRole;
        set
        {
            if (!LiveOverlayLeaderTextStyle.Roles.Contains(value, StringComparer.Ordinal)
                || value == _leaderTextRole) return;
            _leaderTextRole = value;
            Raise(nameof(LeaderTextRole));
            RefreshLeaderText();
        }
    }

    private LiveOverlayLeaderTextStyle ActiveLeaderText => Current.GetLeaderText(_leaderTextRole);

    /// <summary>
    /// Built once. Their getters read ActiveLeaderText on every call, so they follow role changes
    /// after a Refresh. The setters replace the whole style record using with.
    /// </summary>
    public IReadOnlyList<OverlayColorField> LeaderTextColors => _leaderTextColors ??=
    [
        new(() => "ovw_leader_text_fill", () => ActiveLeaderText.Color,
            color => EditLeaderText(ActiveLeaderText with { Color = color })),
        new(() => "ovw_color_stroke", () => ActiveLeaderText.OutlineColor,
            color => EditLeaderText(ActiveLeaderText with { OutlineColor = color }))
    ];

    public string LeaderTextFont
    {
        get => ActiveLeaderText.Font;
        set
        {
            if (LiveOverlaySchema.Fonts.Contains(value, StringComparer.Ordinal)
                && value != ActiveLeaderText.Font)
                EditLeaderText(ActiveLeaderText with { Font = value });
        }
    }

    public double LeaderTextSize // whole percent: auto-generated controls bind as double
    {
        get => ActiveLeaderText.SizePercent;
        set
        {
            // Rounded, then held within 70 to 160: a slider value of 165.4 becomes 165, then 160.
            var percent = Math.Clamp((int)Math.Round(value), 70, 160);
            if (percent != ActiveLeaderText.SizePercent)
                EditLeaderText(ActiveLeaderText with { SizePercent = percent });
        }
    }

    public double LeaderTextOutline
    {
        get => ActiveLeaderText.OutlineWidth;
        set
        {
            var width = Math.Clamp((int)Math.Round(value), 0, 6);
            if (width != ActiveLeaderText.OutlineWidth)
                EditLeaderText(ActiveLeaderText with { OutlineWidth = width });
        }
    }

    public string LeaderTextSizeLabel => LeaderTextSize.ToString("0") + "%";
    public string LeaderTextOutlineLabel => LeaderTextOutline.ToString("0") + " px";

    /// <summary>
    /// The record replaces the role's entry. Changed is raised under LeaderTextRole's name so the
    /// look is rebuilt and a save is scheduled.
    /// </summary>
    private void EditLeaderText(LiveOverlayLeaderTextStyle settings)
    {
        Current.LeaderText[_leaderTextRole] = settings;
        RefreshLeaderText();
        Changed(nameof(LeaderTextRole));
    }

    private void RefreshLeaderText()
    {
        Raise(nameof(LeaderTextFont));
        Raise(nameof(LeaderTextSize));
        Raise(nameof(LeaderTextSizeLabel));
        Raise(nameof(LeaderTextOutline));
        Raise(nameof(LeaderTextOutlineLabel));
        if (_leaderTextColors is not null)
            foreach (var field in _leaderTextColors) field.Refresh();
    }

    public bool ChatPortraits
    {
        get => Current.ChatPortraits;
        set { if (Current.ChatPortraits != value) { Current.ChatPortraits = value; Changed(nameof(ChatPortraits)); } }
    }
    public bool LeaderPortrait
    {
        get => Current.LeaderPortrait;
        // Portrait and frame both feed HasLeaderPreviewPortrait, so either toggle raises it.
        set { if (Current.LeaderPortrait != value) { Current.LeaderPortrait = value; Changed(nameof(LeaderPortrait)); Raise(nameof(HasLeaderPreviewPortrait)); } }
    }
    public bool LeaderFrame
    {
        get => Current.LeaderFrame;
        set { if (Current.LeaderFrame != value) { Current.LeaderFrame = value; Changed(nameof(LeaderFrame)); Raise(nameof(HasLeaderPreviewPortrait)); } }
    }
    public bool LeaderBadge
    {
        get => Current.LeaderBadge;
        set { if (Current.LeaderBadge != value) { Current.LeaderBadge = value; Changed(nameof(LeaderBadge)); } }
    }
    public bool LeaderCoins
    {
        get => Current.LeaderCoins;
        set { if (Current.LeaderCoins != value) { Current.LeaderCoins = value; Changed(nameof(LeaderCoins)); } }
    }
    public bool LeaderGlint
    {
        get => Current.LeaderGlint;
        set { if (Current.LeaderGlint != value) { Current.LeaderGlint = value; Changed(nameof(LeaderGlint)); } }
    }
    public bool IsHearts => _selectedId == "hearts";
    public bool IsChat => _selectedId == "chat-feed";
    public bool IsBoard => _selectedId == "gift-board";
    public bool IsLatest => _selectedId == "latest-gift";
    public string ThemeSectionLabel => Localization.T(IsLatest ? "ovw_latest_layout" : "ovw_theme");
    public bool ShowPanelPreview => !IsJar && !IsHearts && !IsLatest;
    public bool IsLeaderboard => IsRanks || IsLeader;
    /// <summary>
    /// Panel chrome is shown only for panel widgets without their own styling: leaderboards, chat
    /// and the gift board are excluded.
    /// </summary>
    public bool ShowPanelChrome => ShowPanelPreview && !IsLeaderboard && !IsChat && !IsBoard;
    public bool ShowStrokeFields => IsLeaderboard || IsLatest;
    public bool ShowStrokeDetails => ShowStrokeFields && !IsLeader && StrokeEnabled;
    public bool ShowSharedTitleStyle => ShowTitleFields && !IsLeader;
    public bool ShowSharedNameStyle => ShowNameFields && !IsLeader;
    public bool ShowSharedOutline => IsRanks;

    /// <summary>
    /// Whether the stroke color field appears depends on ShowStrokeDetails, so toggling rebuilds
    /// the selection and re-raises ColorFields.
    /// </summary>
    public bool StrokeEnabled
    {
        get => Current.StrokeEnabled;
        set
        {
            if (Current.StrokeEnabled == value) return;
            Current.StrokeEnabled = value;
            RebuildSelection();
            Raise(nameof(ColorFields));
            Raise(nameof(ShowStrokeDetails));
            Changed(nameof(StrokeEnabled));
        }
    }

    public bool IsLikesIcon => _selectedId is "likes-top" or "dual-ranks";
    public bool IsCoinIcon => _selectedId is "gifts-top" or "top-gifter";
    public bool ShowTitleFields => !IsHearts;
    public bool ShowNameFields => !IsJar && !IsHearts;

    public string ThemeId
    {
        get => Current.Theme;
        set
        {
            // Only ids offered in the current theme choices are accepted. A theme change refreshes
            // the tiles, the jar art and cast, the jar sample and the leader frame preview.
            if (value == Current.Theme || !_themeChoices.Any(choice => choice.Id == value)) return;
            Current.Theme = value;
            foreach (var choice in _themeChoices) choice.Refresh();
            RaiseJarArt();
            if (IsJar) RebuildJarSample();
            Changed(nameof(ThemeId));
            Raise(nameof(HasPortraitFrame));
            Raise(nameof(LeaderFramePreview));
            Raise(nameof(LeaderGlintLabel));
            if (IsLeader) RefreshLeaderText();
        }
    }

    public string TitleText
    {
        get => Current.Title;
        set
        {
            var cleaned = value ?? "";
            // Longer input is cut to its first 40 characters, so a 45-character paste keeps 40.
            if (cleaned.Length > TitleMaxLength)
                cleaned = cleaned[..TitleMaxLength];
            if (cleaned == Current.Title) return;
            Current.Title = cleaned;
            Raise(nameof(PreviewTitle));
            Raise(nameof(HasPreviewTitle));
            Raise(nameof(ShowPlainTitle));
            Raise(nameof(ShowOutlinedTitle));
            Changed(nameof(TitleText));
        }
    }

    public int TitleMaxLength => 40;
    public int CaptionMaxLength => 40;

    public string TitleFont
    {
        get => Current.TitleFont;
        set { if (value is not null && value != Current.TitleFont) { Current.TitleFont = value; Changed(nameof(TitleFont)); } }
    }

    public string NameFont
    {
        get => Current.NameFont;
        set { if (value is not null && value != Current.NameFont) { Current.NameFont = value; Changed(nameof(NameFont)); } }
    }

    public double TitleSizePercent
    {
        get => Current.TitleSizePercent;
        set
        {
            var percent = Math.Clamp((int)Math.Round(value), 70, 160);
            if (percent == Current.TitleSizePercent) return;
            Current.TitleSizePercent = percent;
            Raise(nameof(TitleSizeText));
            Changed(nameof(TitleSizePercent));
        }
    }

    public double NameSizePercent
    {
        get => Current.NameSizePercent;
        set
        {
            var percent = Math.Clamp((int)Math.Round(value), 70, 160);
            if (percent == Current.NameSizePercent) return;
            Current.NameSizePercent = percent;
            Raise(nameof(NameSizeText));
            Changed(nameof(NameSizePercent));
        }
    }

    public string TitleSizeText => Current.TitleSizePercent + "%";
    public string NameSizeText => Current.NameSizePercent + "%";

    public bool ScoreBesideName
    {
        get => Current.ScoreBesideName;
        set
        {
            // Only rank widgets have this option. ScoreInColumn is its inverse for the paired
            // radio buttons.
            if (!IsRanks || value == Current.ScoreBesideName) return;
            Current.ScoreBesideName = value;
            Raise(nameof(ScoreInColumn));
            Changed(nameof(ScoreBesideName));
        }
    }

    public bool ScoreInColumn
    {
        get => !ScoreBesideName;
        // Unchecking the column choice does nothing; the other radio button sets ScoreBesideName
        // itself.
        set { if (value) ScoreBesideName = false; }
    }

    public double RankNameLength
    {
        get => Current.RankNameLength;
        set
        {
            // Held within 2 to 18 characters. Rank rows take this length when built, so the rank
            // preview is rebuilt.
            var length = Math.Clamp((int)Math.Round(value), 2, 18);
            if (length == Current.RankNameLength) return;
            Current.RankNameLength = length;
            Raise(nameof(RankNameLengthText));
            if (IsRanks) RebuildRanks();
            Changed(nameof(RankNameLength));
        }
    }

    public string RankNameLengthText => Localization.Instance.Number(Current.RankNameLength);

    public double StrokeWidth
    {
        // The stored width is shown clamped to 1 to 6 even if the stored value lies outside that
        // range.
        get => Math.Clamp(Current.StrokeWidth, 1, 6);
        set
        {
            var width = Math.Clamp((int)Math.Round(value), 1, 6);
            if (width == Current.StrokeWidth) return;
            Current.StrokeWidth = width;
            Raise(nameof(StrokeWidthText));
            Changed(nameof(StrokeWidth));
        }
    }

    public string StrokeWidthText => Math.Clamp(Current.StrokeWidth, 1, 6) + " px";

    public BoardLayoutOption[] LayoutOptions => _boardLayouts ??= new[] { "vertical", "horizontal", "single" }
        .Select(id => new BoardLayoutOption(id, this)).ToArray();
    internal ImageSource BoardLayoutPicture(string id) => LoadImage(Path.Combine(
            AppContext.BaseDirectory, "Assets", "BoardLayouts", id + ".png"), 128);

    public IReadOnlyList<int> SlotOptions { get; } = Enumerable.Range(1, 8).ToArray();

    public IReadOnlyList<LocalizedOption> EffectOptions { get; } =
        LiveOverlayWidgetSettings.BoardEffects
            .Select(effect => new LocalizedOption(effect, "board_fx_" + effect))
            .ToArray();

    /// <summary>
    /// "inherit" leads the list. New board rows start with it, which defers to the board-wide
    /// effect.
    /// </summary>
    public IReadOnlyList<LocalizedOption> RowEffectOptions { get; } =
        new[] { "inherit" }.Concat(LiveOverlayWidgetSettings.BoardEffects)
            .Select(effect => new LocalizedOption(effect, "board_fx_" + effect))
            .ToArray();

    private LiveOverlayWidgetSettings Board => _drafts["gift-board"];

    public string BoardLayout
    {
        // A null stored layout is treated as "vertical". A layout change also refreshes the
        // latest-gift effect choices.
        get => Board.BoardLayout ?? "vertical";
        set
        {
            if (value is not null && value != BoardLayout)
            {
                Board.BoardLayout = value;
                Changed(nameof(BoardLayout));
                Raise(nameof(IsSingleBoard));
                foreach (var o in LayoutOptions) o.Refresh();
                if (_latestEffects is not null)
                    foreach (var e in _latestEffects) e.Refresh();
            }
        }
    }

    public bool IsSingleBoard => BoardLayout == "single";

    public int BoardSlots
    {
        get => Board.BoardSlots;
        set { if (value is >= 1 and <= 8 && value != BoardSlots) { Board.BoardSlots = value; Changed(nameof(BoardSlots)); } }
    }

    public string BoardEffect
    {
        get => Board.BoardEffect;
        set { if (value is not null && value != BoardEffect) { Board.BoardEffect = value; Changed(nameof(BoardEffect)); } }
    }

    /// <summary>
    /// Drag reordering. Rows not in the list, or a drop on itself, are ignored. A move replays the
    /// caption and schedules a save through RowsChanged.
    /// </summary>
    public void MoveGift(OverlayCaptionRowVm source, OverlayCaptionRowVm target)
    {
        var from = CaptionRows.IndexOf(source);
        var to = CaptionRows.IndexOf(target);
        if (from < 0 || to < 0 || from == to) return;
        CaptionRows.Move(from, to);
        RowsChanged();
    }

    public double RotationSeconds
    {
        get => _drafts["gift-board"].CaptionRotationSeconds;
        set
        {
            var settings = _drafts["gift-board"];
            // Held within 2 to 60 seconds. SyncRotation restarts the timer so the new interval
            // applies at once.
            var seconds = Math.Clamp((int)Math.Round(value), 2, 60);
            if (seconds == settings.CaptionRotationSeconds) return;
            settings.CaptionRotationSeconds = seconds;
            Raise(nameof(RotationText));
            Changed(nameof(RotationSeconds));
            SyncRotation();
        }
    }

    public string RotationText => Localization.F("ovw_seconds",
        _drafts["gift-board"].CaptionRotationSeconds);

    public string CaptionAnimation
    {
        get => _drafts["gift-board"].CaptionAnimation;
        set
        {
            var settings = _drafts["gift-board"];
            if (value is null || value == settings.CaptionAnimation
                || !LiveOverlaySchema.CaptionAnimations.Contains(value, StringComparer.Ordinal))
                return;
            settings.CaptionAnimation = value;
            Changed(nameof(CaptionAnimation));
            // Replays the caption, so the new animation can be seen immediately.
            BumpCaption();
        }
    }

    private LiveOverlayWidgetSettings LatestDraft => _drafts["latest-gift"];

    public string LatestMinCoinsText
    {
        get => _latestMinText ?? LatestDraft.LatestMinCoins
            .ToString(CultureInfo.InvariantCulture);
        set
        {
            // Error state is raised only when validity changes. A valid new value goes to the
            // draft and the debounce directly, without Changed, so the preview look is not
            // rebuilt.
            _latestMinText = value ?? "";
            var valid = TryParseMinCoins(_latestMinText, out var coins);
            if (_latestMinError != !valid)
            {
                _latestMinError = !valid;
                Raise(nameof(LatestMinError));
                Raise(nameof(LatestMinHint));
            }
            if (!valid || coins == LatestDraft.LatestMinCoins) return;
            LatestDraft.LatestMinCoins = coins;
            Raise(nameof(LatestMinHint));
            _saveDelay.Stop();
            _saveDelay.Start();
        }
    }

    public bool LatestMinError => _latestMinError;
    public string LatestMinHint => _latestMinError
        ? Localization.F("ovw_latest_min_error",
            Localization.Instance.Number(0L), Localization.Instance.Number(1_000_000L))
        : Localization.F("ovw_latest_min_hint",
            Localization.Instance.Number(LatestDraft.LatestMinCoins));

    // Same grouping rule as the Gift settings box and the chat level.
    internal static bool TryParseMinCoins(string text, out int coins)
    {
        // Commas count only as thousands separators. "1,000" splits into "1" and "000" and gives
        // 1000. "1,00", ",100" and "1234,567" are malformed. NumberStyles.None rejects signs,
        // decimals and inner spaces, and an empty string fails to parse. Accepted values run from
        // 0 to 1,000,000.
        coins = 0;
        var groups = (text ?? "").Trim().Split(',');
        var malformed = groups.Length > 1
            && (groups[0].Length is < 1 or > 3
                || groups.Skip(1).Any(group => group.Length != 3));
        if (malformed || !long.TryParse(string.Concat(groups),
                NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            || value is < 0 or > 1_000_000)
            return false;
        coins = (int)value;
        return true;
    }

    public double LatestSeconds
    {
        get => LatestDraft.LatestSeconds;
        set
        {
            // Held within 2 to 15 seconds.
            var seconds = Math.Clamp((int)Math.Round(value), 2, 15);
            if (seconds == LatestDraft.LatestSeconds) return;
            LatestDraft.LatestSeconds = seconds;
            Raise(nameof(LatestSecondsText));
            Changed(nameof(LatestSeconds));
        }
    }

    public string LatestSecondsText => Localization.F("ovw_seconds", LatestDraft.LatestSeconds);

    public string LatestAnimation
    {
        get => LatestDraft.LatestAnimation;
        set
        {
            // Only ids from the schema's latest animations are accepted. A change refreshes the
            // effect tiles and the scene, and replays the sample when latest-gift is selected.
            if (value is null || value == LatestDraft.LatestAnimation
                || !LiveOverlaySchema.LatestAnimations.Contains(value, StringComparer.Ordinal))
                return;
            LatestDraft.LatestAnimation = value;
            if (_latestEffects is not null)
                foreach (var item in _latestEffects) item.Refresh();
            RaiseLatestScene();
            Changed(nameof(LatestAnimation));
            if (IsLatest) PlayLatest();
        }
    }

    public string PreviewTitle
    {
        get
        {
            // A blank title falls back to the tool's name only for rank, top-gifter and chat
            // widgets; other widgets then show no title.
            var title = LiveOverlayText.Clean(Current.Title, TitleMaxLength);
            if (title.Length > 0) return title;
            return IsRanks || IsLeader || IsChat ? SelectedTool.Title : "";
        }
    }
    public bool HasPreviewTitle => PreviewTitle.Length > 0;
    public bool ShowPlainTitle => HasPreviewTitle && !IsLeaderboard;
    public bool ShowOutlinedTitle => HasPreviewTitle && IsLeaderboard;
    public string LeaderName => SampleNames[0];
    public string LeaderScore => Localization.Instance.Number(_leaderScore);
    public int LeaderPulseTick => _leaderPulse;
    public string HeartBadge => _heartTotal > 0 ? "+" + Localization.Instance.Number(_heartTotal) : "";
    public bool HasHeartBadge => _heartTotal > 0;
    public int CaptionTick => _captionTick;
    public bool HasCaptionRows => CaptionRows.Count > 0;
    public bool CanAddGift => CaptionRows.Count < 48;
    public string CaptionCountText => CaptionRows.Count.ToString(CultureInfo.CurrentCulture)
        + " / " + 48.ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// The index is clamped, because rows can be removed between rotation ticks.
    /// </summary>
    private OverlayCaptionRowVm PreviewRow => CaptionRows.Count == 0
        ? null : CaptionRows[Math.Min(_captionIndex, CaptionRows.Count - 1)];
    public GiftItemVm PreviewGift => PreviewRow?.Gift;
    public string PreviewCaption
    {
        get
        {
            var row = PreviewRow;
            // With no rows a sample caption is shown; a row with a blank caption shows its gift's
            // display name.
            if (row is null) return Localization.T("ovw_sample_caption");
            var caption = LiveOverlayText.Clean(row.Caption, CaptionMaxLength);
            return caption.Length > 0 ? caption : row.DisplayName;
        }
    }

    public ImageSource JarArt => IsJar && _viewActive
        && JarFiles.TryGetValue(Current.Theme, out var file) ? LoadArt(file) : null;
    public bool HasJarArt => JarArt is not null;
    /// <summary>
    /// The forest jar uses the middle pose of the mole sheet; candy loads its mascot file, and only
    /// while the view is active.
    /// </summary>
    public ImageSource JarCast => IsJar && Current.Theme == "forest"
        ? LatestMoleFrames?[1]
        : IsJar && _viewActive && CastFiles.TryGetValue(Current.Theme, out var cast)
            ? LoadArt(cast.File) : null;
    public bool HasJarCast => JarCast is not null;
    /// <summary>
    /// Candy example: 0.81 × 320 = 259.2 px left, 0.09 × 400 = 36 px top and 0.16 × 320 = 51.2 px
    /// wide. Themes without a cast give 0.
    /// </summary>
    public double JarCastLeft => CastFiles.TryGetValue(Current.Theme, out var cast) ? cast.X * 320 : 0;
    public double JarCastTop => CastFiles.TryGetValue(Current.Theme, out var cast) ? cast.Y * 400 : 0;
    public double JarCastWidth => CastFiles.TryGetValue(Current.Theme, out var cast) ? cast.Width * 320 : 0;
    public int JarCastTick => _castTick;
    public OverlayLatestPlay LatestPlay => _latestPlay;
    public bool LatestIsMole => LatestDraft.LatestAnimation == "mole";
    public ImageSource[] LatestMoleFrames
    {
        get
        {
            // Frames are needed only for the mole latest-gift effect or the forest jar, and only
            // while the view is active.
            if (!_viewActive || (!(IsLatest && LatestIsMole)
                && !(IsJar && Current.Theme == "forest"))) return null;
            if (_moleFrames is not null) return _moleFrames;
            // pinned to the verified shared sheet: any other pixel size
            // means the file is not the frames this preview was cut for
            if (LoadArt(LatestMoleFile) is not BitmapSource sheet
                || sheet.PixelWidth != sheet.PixelHeight * 3) return null;
            // The cell side equals the sheet height. A 300 × 100 sheet yields three 100 px frames
            // at x = 0, 100 and 200, each frozen and shared by both previews.
            return _moleFrames = Enumerable.Range(0, 3).Select(index =>
            {
                var cell = sheet.PixelHeight;
                var frame = new CroppedBitmap(sheet,
                    new Int32Rect(index * cell, 0, cell, cell));
                frame.Freeze();
                return (ImageSource)frame;
            }).ToArray();
        }
    }

    /// <summary>
    /// Frame 2 is the pose used in the latest-gift scene; the jar cast uses frame 1.
    /// </summary>
    public ImageSource LatestMole => LatestMoleFrames?[2];
    /// <summary>
    /// The generic "animal" effect shows the corgi character; effects without a pet give null.
    /// </summary>
    private string LatestPet => LatestAnimation switch
    {
        "corgi" or "whale" or "lion" => LatestAnimation,
        "animal" => "corgi",
        _ => null
    };
    public ImageSource LatestPetPortrait => IsLatest && _viewActive && LatestPet is { } pet
        ? LatestPicture("LatestCharacters", pet) : null;
    /// <summary>
    /// Only the whale is inset. In the 150 px scene that is 10.5, 18, 10.5 and 3 px.
    /// </summary>
    public Thickness LatestPetMargin => LatestPet switch
    {
        "whale" => new Thickness(LatestSceneSize * 0.07, LatestSceneSize * 0.12,
            LatestSceneSize * 0.07, LatestSceneSize * 0.02),
        _ => new Thickness(0)
    };
    public double LatestSceneSize => LatestIsMole || LatestPet is not null
        ? LatestMoleScene : LatestPlainScene;
    /// <summary>
    /// Left, top and size of the gift are fractions of the scene size. For the mole that is 0.64 ×
    /// 150 = 96 px left, 21 px top and 37.5 px wide. The plain scene gives 16.8 px left and 78.4 px
    /// wide.
    /// </summary>
    public double LatestGiftLeft => LatestSceneSize * (LatestPet switch
    {
        "corgi" => 0.73, "whale" => 0.31, "lion" => 0.37, _ => LatestIsMole ? 0.64 : 0.15
    });
    public double LatestGiftTop => LatestSceneSize * (LatestPet switch
    {
        "corgi" => 0.49, "whale" => 0.05, "lion" => 0.49, _ => LatestIsMole ? 0.14 : 0.15
    });
    public double LatestGiftSize => LatestSceneSize * (LatestPet switch
    {
        "corgi" => 0.23, "whale" => 0.22, "lion" => 0.27, _ => LatestIsMole ? 0.25 : 0.7
    });
    public double LatestMoleWidthPx => LatestSceneSize * LatestMoleWidth;
    public double LatestGroundPx => LatestSceneSize * LatestGround;
    // the scene floor (0.16 x 150 = 24px): poses and the portrait lip stay above it
    public Thickness LatestClipMargin => new(0, 0, 0, LatestGroundPx);
    public double LatestMoundLeft => LatestSceneSize * 0.18;
    public double LatestMoundBottom => LatestSceneSize * 0.09;
    public double LatestMoundWidth => LatestSceneSize * 0.64;
    public double LatestMoundHeight => LatestSceneSize * 0.14;
    public double LatestSparkSize => LatestSceneSize * 0.09;
    public GiftItemVm LatestGift => _latestGift;
    public string LatestGiftName => _latestEntry is { } latest
        && LiveOverlayText.Clean(latest.Name, 40) is { Length: > 0 } name
        ? name : Localization.T("ovw_latest_gift_word");
    public string LatestSender => SampleNames[0];
    public string LatestInitials => InitialOf(LatestSender);
    public string LatestCountText => "×" + Localization.Instance.Number(LatestSampleCount);

    /// <summary>
    /// The per-gift coins come from the sample entry, falling back to 1 when it is missing or not
    /// positive. EventCoins combines them with the sample count.
    /// </summary>
    private long LatestTotalCoins
        => LiveOverlayStore.EventCoins(LatestSampleCount, _latestEntry?.Coins is > 0 and var c ? c : 1);

    public string LatestCoinsText => Localization.Instance.Number(LatestTotalCoins);
    public bool HasLatestCoins => LatestTotalCoins > 0;
    /// <summary>
    /// 1.5 × 0.78 gives initials 1.17 times the name size.
    /// </summary>
    public double LatestInitialsSize => Look.NameSize * 1.5 * 0.78;

    /// <summary>
    /// Takes the first text element, so an accented letter or a joined emoji stays whole, and
    /// upper-cases it in the UI culture. A blank name shows a heart.
    /// </summary>
    internal static string InitialOf(string name)
    {
        var value = (name ?? "").Trim();
        if (value.Length == 0) return "♥";
        return new StringInfo(value).SubstringByTextElements(0, 1)
            .ToUpper(Localization.Instance.Culture);
    }
    /// <summary>
    /// Theme tile art comes from a folder per widget id and is decoded once at 320 px through the
    /// shared cache.
    /// </summary>
    internal ImageSource ThemePicture(string theme) => LoadImage(Path.Combine(
        AppContext.BaseDirectory, "Assets", "OverlayThemes", _selectedId,
        theme + ".png"), 320); // one shared decode, not a per-tile PNG read

    /// <summary>
    /// Returns true when nothing changed since the last save or the save succeeded. The signature
    /// advances only on success, so a failed or refused save is retried at the next Flush. Build
    /// also writes the board rows back into the gift-board draft.
    /// </summary>
    public bool Flush()
    {
        _saveDelay.Stop();
        var settings = Build();
        var signature = JsonSerializer.Serialize(settings);
        if (signature == _savedSignature) return true;
        try
        {
            if (!_rt.SaveLiveOverlaySettings(_projectId, settings)) return false;
            _savedSignature = signature;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or Win32Exception)
        {
            _status(Localization.T("status_save_failed") + " " + ex.Message, true);
            return false;
        }
    }

    /// <summary>
    /// Stops the pending debounced save, so unsaved edits are replaced by the runtime's current
    /// document. Jar mode returns to the live view.
    /// </summary>
    public void Reload()
    {
        ClearChatLookup();
        _saveDelay.Stop();
        _jarSample = false;
        LoadDrafts();
        RefreshChatColors();
        RebuildSelection();
        ResetSamples();
        RaiseAll();
        RequestRowIcons();
        SyncRotation();
    }

    /// <summary>
    /// Activation loads the art, row icons, jar pile and latest sample that were skipped while
    /// inactive. Both directions re-sync the rotation timer, which runs only while active.
    /// </summary>
    public void SetViewActive(bool active)
    {
        if (_viewActive == active) return;
        _viewActive = active;
        if (active)
        {
            RaiseJarArt();
            RequestRowIcons();
            if (IsJar && _samplePile is null) RebuildJarSample();
            if (IsLatest) LoadLatest();
        }
        else
        {
            ClearChatLookup();
            // Durable save point: switching sections loses nothing beyond
            // the debounce window, and every close path passes through here.
            Flush();
        }
        SyncRotation();
    }

    /// <summary>
    /// Each piece of cached localized text is refreshed, then every binding is raised.
    /// </summary>
    public void RefreshLocalized()
    {
        RefreshChatColors();
        foreach (var tool in Tools) tool.Refresh();
        foreach (var theme in _themeChoices) theme.Refresh();
        foreach (var field in _colorFields) field.Refresh();
        foreach (var row in CaptionRows) row.RefreshLocalized();
        foreach (var option in LayoutOptions) option.Refresh();
        if (_latestEffects is not null) foreach (var e in _latestEffects) e.Refresh();
        RaiseAll();
    }

    /// <summary>
    /// Clearing the jar gift cache and the rows' requested flags forces fresh descriptions. The jar
    /// sample is rebuilt only while it is the visible, active sample.
    /// </summary>
    private void RefreshCatalogueArtwork()
    {
        _rt.RequestOverlayArtwork();
        _jarGifts.Clear(); // fresh artwork for any dropped gift still in the jar
        foreach (var row in CaptionRows) row.IconRequested = false;
        RequestRowIcons();
        if (_viewActive && IsLatest) LoadLatest();
        if (_viewActive && IsJar && ShowingJarSample) RebuildJarSample();
    }

    /// <summary>
    /// Runs Flush last, after the view is marked inactive and rotation is stopped. Flush also stops
    /// the debounce timer.
    /// </summary>
    public void Dispose()
    {
        ClearChatLookup();
        _picker.CatalogueChanged -= RefreshCatalogueArtwork;
        _rotation.Stop();
        _viewActive = false;
        Flush();
    }

    /// <summary>
    /// A project with no overlay settings starts from defaults. The signature is taken from the
    /// normalized document, so a Flush without edits can compare against it. Board rows are created
    /// from the stored caption items and their icons are requested later.
    /// </summary>
    private void LoadDrafts()
    {
        _latestMinText = null; _latestMinError = false;
        var document = (_rt.Document.LiveOverlays ?? new LiveOverlaySettings()).Normalized();
        _projectId = _rt.ActiveProjectId;
        _rt.RequestOverlayArtwork();
        _drafts = new Dictionary<string, LiveOverlayWidgetSettings>(document.Widgets, StringComparer.Ordinal);
        _savedSignature = JsonSerializer.Serialize(document);
        CaptionRows.Clear();
        foreach (var item in _drafts["gift-board"].CaptionItems)
            CaptionRows.Add(new OverlayCaptionRowVm(
                item.GiftId, item.Caption, RowChanged, item.Effect));
        _captionIndex = 0;
    }

    /// <summary>
    /// Board rows are written back into the gift-board draft before normalizing, so the saved
    /// document and the signature include row order, captions and effects.
    /// </summary>
    private LiveOverlaySettings Build()
    {
        _drafts["gift-board"].CaptionItems = CaptionRows.Select(row => new LiveOverlayCaptionItem
        {
            GiftId = row.GiftId,
            Caption = row.Caption,
            Effect = row.Effect
        }).ToList();
        return new LiveOverlaySettings { Widgets = new Dictionary<string, LiveOverlayWidgetSettings>(_drafts, StringComparer.Ordinal) }.Normalized();
    }

    /// <summary>
    /// Every style edit ends here: the property is raised, the preview look is rebuilt from the
    /// selected draft, and the debounce is restarted.
    /// </summary>
    private void Changed(string property)
    {
        Raise(property);
        _look = OverlayPreviewLook.Create(Current);
        Raise(nameof(Look));
        _saveDelay.Stop();
        _saveDelay.Start();
    }

    private void ColorChanged()
    {
        foreach (var theme in _themeChoices) theme.Refresh();
        Changed(nameof(ColorFields));
    }

    /// <summary>
    /// Most widgets move the schema's last theme to the front, so [a, b, c] becomes [c, a, b];
    /// dual-ranks, top-gifter and latest-gift keep schema order. Jar label keys rename pearl to
    /// glass and midnight to neon. The top gifter gets no shared color fields, because its text
    /// colors come from LeaderTextColors.
    /// </summary>
    private void RebuildSelection()
    {
        if (_latestEffects is not null)
            foreach (var item in _latestEffects) item.Refresh();
        if (_boardLayouts is not null)
            foreach (var option in _boardLayouts) option.Refresh();
        var themes = LiveOverlaySchema.ThemesFor(_selectedId);
        IEnumerable<string> ordered = _selectedId is "dual-ranks" or "top-gifter" or "latest-gift"
            ? themes : themes.TakeLast(1).Concat(themes.SkipLast(1));
        _themeChoices = ordered.Select(id =>
        {
            // Chat, for example, gets title, name, accent and panel; the jar gets title and accent
            // only.
            var jarId = IsJar && id is "pearl" ? "glass" : IsJar && id is "midnight" ? "neon" : id;
            var prefix = _selectedId == "dual-ranks" || !IsJar && LiveOverlaySchema.RankingThemes.Contains(id)
                ? "ovw_style_" + _selectedId : "ovw_theme";
            return new OverlayThemeChoice(id, prefix + "_" + jarId, this);
        }).ToArray();
        var fields = new List<OverlayColorField>();
        if (ShowTitleFields) fields.Add(_titleColor);
        if (!IsJar) fields.Add(_nameColor);
        fields.Add(_accentColor);
        if (ShowStrokeDetails) fields.Add(_strokeColor);
        if (!ShowStrokeFields && !IsJar) fields.Add(_panelColor);
        _colorFields = IsLeader ? [] : fields;
        foreach (var field in _colorFields) field.Refresh();
        if (IsLeader) RefreshLeaderText();
        foreach (var tool in Tools) tool.Refresh();
        _look = OverlayPreviewLook.Create(Current);
    }

    /// <summary>
    /// A null row opens multi-select for the remaining free slots, given the ids already present. A
    /// row swaps its gift, where an empty id means cancel and an id already used by another row is
    /// refused with a status.
    /// </summary>
    private void PickGift(OverlayCaptionRowVm row)
    {
        if (row == null)
        {
            if (!CanAddGift) return;
            var project = _projectId;
            _picker.OpenMany(CaptionRows.Select(r => r.GiftId),
                 48 - CaptionRows.Count, ids =>
            {
                if (project != _rt.ActiveProjectId) return; // a different project opened meanwhile
                foreach (var id in ids)
                    CaptionRows.Add(new OverlayCaptionRowVm(id, "", RowChanged, "inherit")
                        { Gift = _picker.Describe(id), IconRequested = true });
                RowsChanged();
            });
            return;
        }
        _picker.Open(row.GiftId, (id, _) =>
        {
            if (id.Length == 0)
                return;
            if (CaptionRows.Any(other => !ReferenceEquals(other, row)
                                         && other.GiftId == id))
            {
                _status(Localization.T("ovw_status_gift_duplicate"), true);
                return;
            }

            row.ChangeGift(id, _picker.Describe(id));
        }, false, false);
    }

    /// <summary>
    /// When the shown index falls past the new end, the rotation restarts from the first row.
    /// </summary>
    private void RemoveRow(OverlayCaptionRowVm row)
    {
        if (!CaptionRows.Remove(row)) return;
        if (_captionIndex >= CaptionRows.Count) _captionIndex = 0;
        RowsChanged();
    }

    /// <summary>
    /// Caption and effect edits don't change the style look, so they only refresh the caption
    /// preview and restart the debounce.
    /// </summary>
    private void RowChanged(OverlayCaptionRowVm row)
    {
        RaiseCaption();
        _saveDelay.Stop();
        _saveDelay.Start();
    }

    private void RowsChanged()
    {
        Raise(nameof(HasCaptionRows));
        Raise(nameof(CanAddGift));
        Raise(nameof(CaptionCountText));
        CommandManager.InvalidateRequerySuggested();
        BumpCaption();
        SyncRotation();
        _saveDelay.Stop();
        _saveDelay.Start();
    }

    /// <summary>
    /// Runs only while the board is visible. Each row is described once, until
    /// RefreshCatalogueArtwork clears the flags.
    /// </summary>
    private void RequestRowIcons()
    {
        if (!_viewActive || !IsBoard) return;
        foreach (var row in CaptionRows.Where(row => !row.IconRequested))
        {
            row.IconRequested = true;
            row.Gift = _picker.Describe(row.GiftId);
        }
        RaiseCaption();
    }

    private void RaiseCaption()
    {
        Raise(nameof(PreviewCaption));
        Raise(nameof(PreviewGift));
    }

    private void BumpCaption()
    {
        // Wraps at 100000 so the tick stays small while still changing on every bump.
        _captionTick = (_captionTick + 1) % 100000;
        RaiseCaption();
        Raise(nameof(CaptionTick));
    }

    private void AdvanceCaption()
    {
        // Fewer than two rows leaves nothing to rotate, so the timer stops itself.
        if (CaptionRows.Count < 2)
        {
            _rotation.Stop();
            return;
        }

        _captionIndex = (_captionIndex + 1) % CaptionRows.Count;
        BumpCaption();
    }

    private void SyncRotation()
    {
        _rotation.Stop();
        if (!_viewActive || !IsBoard || CaptionRows.Count < 2) return;
        _rotation.Interval = TimeSpan.FromSeconds(_drafts["gift-board"].CaptionRotationSeconds);
        _rotation.Start();
    }

    /// <summary>
    /// Runs only after confirmation. The runtime performs the reset for the active project, and on
    /// success for the board the caption rotation restarts from the first row.
    /// </summary>
    private void ResetData()
    {
        var title = SelectedTool.Title;
        var message = Localization.F(IsBoard ? "ovw_reset_message_board" : "ovw_reset_message", title);
        if (!StudioDialog.Confirm(Localization.T("ovw_reset_title"), message,
                Localization.T("ovw_reset"), DialogTone.Warning)) return;
        var ok = _rt.ResetLiveOverlayWidget(_projectId, _selectedId);
        _status(ok ? Localization.F("ovw_status_reset", title) : Localization.T("ovw_status_reset_failed"), !ok);
        if (ok && IsBoard)
        {
            _captionIndex = 0;
            BumpCaption();
            SyncRotation();
        }
    }

    /// <summary>
    /// Flushes first so the browser loads the current styles. Sample mode adds preview=1 and the
    /// escaped theme, for example ?preview=1&amp;theme=lunar. The using disposes the returned
    /// process handle.
    /// </summary>
    private void OpenBrowserPreview()
    {
        Flush();
        var url = ShowingLiveJar ? Url
            : Url + "?preview=1&theme=" + Uri.EscapeDataString(Current.Theme);
        try
        {
            using var _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            _status(Localization.T("ovw_status_preview_failed"), true);
        }
    }

    private void ResetSamples()
    {
        if (IsLatest && _viewActive) LoadLatest();
        _sampleTick = 0;
        _heartTotal = 0;
        _leaderScore = 12_800;
        _leaderPulse = 0;
        // Scores are (10 − index) × 1280: 12,800, 11,520 and so on down to 1,280. The first row
        // therefore matches the starting leader score.
        _sampleRanks = SampleNames
            .Select((name, index) => (index + 1, name, (10 - index) * 1280L)).ToList();
        RebuildRanks();
        PreviewChat.Clear();
        for (int i = 0; i < SampleChat.Length; i++)
            PreviewChat.Add(new OverlayPreviewChat(SampleNames[i], SampleChat[i]));
        PreviewHearts.Clear();
        RebuildJarSample();
    }

    /// <summary>
    /// Rebuilds from nothing: the hull comes from the current theme, and the 21 starting drops are
    /// placed without animation.
    /// </summary>
    private void RebuildJarSample()
    {
        PreviewSprites.Clear();
        _castTick = 0; Raise(nameof(JarCastTick));
        if (!IsJar || !_viewActive)
        {
            _samplePile = null;
            return;
        }

        _jarSamples = JarSampleGifts.Select(_rt.LiveGiftCatalogue?.Snapshot.Gifts);
        _samplePile = new JarPile(LiveOverlayJar.HullFor(Current.Theme));
        _sampleNumber = 0;
        for (int i = 0; i < SampleScales.Length; i++)
        {
            var (entry, scale) = SampleAt(i);
            var count = 1 + i % 2;
            for (int drop = 0; drop < count; drop++)
                AddSampleDrop(entry, scale, false);
        }
    }

    /// <summary>
    /// With catalogue gifts, drops cycle through the order given by JarSampleGifts.Sequence, and
    /// the scale comes from each gift's coins. With no gifts the entry is null and the scale is
    /// taken from SampleScales.
    /// </summary>
    private (GiftEntry Entry, int Scale) SampleAt(int index)
    {
        if (_jarSamples.Count == 0)
            return (null, SampleScales[index % SampleScales.Length]);
        var order = JarSampleGifts.Sequence(_jarSamples.Count);
        var entry = _jarSamples[order[index % order.Length]];
        return (entry, LiveOverlayStore.JarScale(entry.Coins));
    }

    /// <summary>
    /// A grouped gift whose id already has a sprite only grows that stack. Otherwise the pile tries
    /// to place it inside the hull. On failure the drop takes an outside slot, and any earlier drop
    /// in that slot moves into the held stacks along the bottom.
    /// </summary>
    private void AddSampleDrop(GiftEntry entry, int scale, bool animate)
    {
        var pile = _samplePile;
        if (pile is null) return;
        var number = _sampleNumber++;
        var hull = pile.Hull;
        var gift = entry is null ? null : JarGift(entry.Id);
        var label = entry is null ? "" : LiveOverlayText.Clean(entry.Name, 24);
        if (ShouldGroup(entry) && entry is not null)
        {
            var stack = PreviewSprites.FirstOrDefault(s => s.GroupId == entry.Id);
            if (stack is not null)
            {
                stack.AddToStack();
                return;
            }
        }

        // Size tiers apply only to real gifts; sample drops without an entry pass no diameter, so
        // the pile sizes them by scale.
        var diameter = entry is null ? (double?)null
            : JarSizing.Resolve(Current.JarSizeTiers, entry.Coins);
        var placement = pile.TryPlace(number, scale, diameter);
        if (placement is { } p)
        {
            // Pile X is centred, so 50 is added, plus 10 for the boat hull. For X = 0 and radius 5
            // on other hulls, Left = 45 × 3.2 = 144 px. Entry and gate values are offsets from the
            // resting spot for the drop animation.
            PreviewSprites.Add(new OverlayPreviewSprite
            {
                Number = number,
                GroupId = ShouldGroup(entry) ? entry?.Id : null,
                Left = (50 + (hull.Theme == "boat" ? 10 : 0) + p.X - p.Radius) * JarPixelsPerUnit,
                Top = (p.Y - p.Radius) * JarPixelsPerUnit,
                Size = p.Radius * 2 * JarPixelsPerUnit,
                Rotation = p.Rotation,
                Layer = (int)Math.Round(p.Y),
                Gift = gift,
                Label = label,
                EntryX = (p.X * hull.EntryRatio - p.X) * JarPixelsPerUnit,
                EntryY = (hull.EntryY - 11 - p.Y) * JarPixelsPerUnit,
                GateX = (p.X * hull.GateRatio - p.X) * JarPixelsPerUnit,
                GateY = (hull.GateY - p.Y) * JarPixelsPerUnit,
                IsNew = animate
            });
            return;
        }

        var overflow = LiveOverlayJar.OverflowPath(hull, number, scale, diameter);
        var slot = LiveOverlayJar.OutsideSlot(number);
        var previous = PreviewSprites.FirstOrDefault(sprite => sprite.IsOverflow
            && LiveOverlayJar.OutsideSlot(sprite.Number) == slot);
        if (previous is not null)
        {
            PreviewSprites.Remove(previous);
            // A displaced drop merges into an existing stack with the same gift and label before a
            // new stack is opened.
            var held = PreviewSprites.FirstOrDefault(item => item.IsStack
                && item.Gift == previous.Gift && item.Label == previous.Label);
            if (held is not null) held.AddToStack();
            else
            {
                // Stack slots alternate sides and move inward: slot 0 is −40, slot 1 is +40, slot
                // 2 is −29.6, and slot 7 is +8.8. Every eight stacks the row rises 4 units, up to
                // ten rows.
                var stacks = PreviewSprites.Count(item => item.IsStack);
                var slotIndex = stacks % 8;
                var spread = (slotIndex % 2 == 0 ? -1d : 1d) * (40 - 10.4 * (slotIndex / 2));
                PreviewSprites.Add(new OverlayPreviewSprite
                {
                    Number = previous.Number,
                    IsStack = true,
                    Size = 5.4 * 2 * JarPixelsPerUnit,
                    Left = (50 + spread - 5.4) * JarPixelsPerUnit,
                    Top = ((hull.Theme == "boat" ? 86 : 106) - Math.Min(10, stacks / 8) * 4 - 5.4)
                        * JarPixelsPerUnit,
                    Rotation = 0,
                    Layer = OverflowLayer + 1,
                    Gift = previous.Gift,
                    Label = previous.Label
                });
            }
        }

        // Sprites outside the jar are drawn with a radius of at most 5.2 units, whatever size the
        // overflow path reports.
        var radius = Math.Min(overflow.Radius, 5.2);
        PreviewSprites.Add(new OverlayPreviewSprite
        {
            Number = number,
            GroupId = ShouldGroup(entry) ? entry?.Id : null,
            Left = (50 + overflow.EndX - radius) * JarPixelsPerUnit,
            Top = (overflow.EndY - radius) * JarPixelsPerUnit,
            Size = radius * 2 * JarPixelsPerUnit,
            Rotation = LiveOverlayJar.Rotation(number),
            Layer = OverflowLayer,
            Gift = gift,
            Label = label,
            EntryX = (overflow.StartX - overflow.EndX) * JarPixelsPerUnit,
            EntryY = (overflow.StartY - 10 - overflow.EndY) * JarPixelsPerUnit,
            GateX = (overflow.LandX - overflow.EndX) * JarPixelsPerUnit,
            GateY = (overflow.LandY - overflow.EndY) * JarPixelsPerUnit,
            IsOverflow = true,
            LipX = (overflow.LipX - overflow.EndX) * JarPixelsPerUnit,
            LipY = (overflow.LipY - overflow.EndY) * JarPixelsPerUnit,
            IsNew = animate
        });
    }

    /// <summary>
    /// One description per gift id, so repeated drops of the same gift share an item.
    /// </summary>
    private GiftItemVm JarGift(string id)
    {
        if (_jarGifts.TryGetValue(id, out var existing)) return existing;
        var gift = _picker.Describe(id);
        _jarGifts[id] = gift;
        return gift;
    }

    private void RaiseJarArt()
    {
        Raise(nameof(JarArt));
        Raise(nameof(HasJarArt));
        Raise(nameof(JarCast));
        Raise(nameof(HasJarCast));
        Raise(nameof(JarCastLeft));
        Raise(nameof(JarCastTop));
        Raise(nameof(JarCastWidth));
    }

    /// <summary>
    /// The first sample gift from the live catalogue is the latest-gift example. With no catalogue
    /// gifts the entry and gift stay null and the name falls back to a generic word.
    /// </summary>
    private void LoadLatest()
    {
        _latestEntry = JarSampleGifts.Select(_rt.LiveGiftCatalogue?.Snapshot.Gifts)
            .FirstOrDefault();
        _latestGift = _latestEntry is null ? null : _picker.Describe(_latestEntry.Id);
        RaiseAll();
    }

    private void RaiseLatestScene() => RaiseAll();

    /// <summary>
    /// The serial increments before the new play is published, so each call yields a distinct
    /// value.
    /// </summary>
    private void PlayLatest()
    {
        if (!_viewActive) return;
        if (_latestEntry is null) LoadLatest();
        _latestPlay = new OverlayLatestPlay(++_latestSerial, LatestAnimation);
        Raise(nameof(LatestPlay));
    }

    /// <summary>
    /// Clears sprites, numbering and gift descriptions, and starts an empty pile with the current
    /// theme's hull.
    /// </summary>
    private void ClearJarSample()
    {
        PreviewSprites.Clear();
        _sampleNumber = 0;
        _jarGifts.Clear();
        _samplePile = new JarPile(LiveOverlayJar.HullFor(Current.Theme));
    }

    /// <summary>
    /// The callback re-checks that the jar is still selected, the view is active and the same
    /// project is open. The id must exist in the live catalogue. The drop is animated and bumps the
    /// cast tick.
    /// </summary>
    private void TryJarGift()
    {
        var project = _projectId;
        _picker.Open("", (id, _) =>
        {
            if (!IsJar || !_viewActive || project != _projectId) return;
            if (_rt.LiveGiftCatalogue?.Snapshot.Gifts
                    .FirstOrDefault(entry => entry.Id == id) is not { } entry) return;
            SetJarSample(true);
            if (_samplePile is null) ClearJarSample();
            AddSampleDrop(entry, LiveOverlayStore.JarScale(entry.Coins), true);
            _castTick = _castTick + 1;
            Raise(nameof(JarCastTick));
        }, false, false);
    }

    /// <summary>
    /// Raised on each Play sample, before the widget-specific sample runs.
    /// </summary>
    internal event Action SampleRequested;

    /// <summary>
    /// Each widget advances its own sample from _sampleTick.
    /// </summary>
    private void PlaySample()
    {
        if (IsJar) SetJarSample(true);
        SampleRequested?.Invoke();
        _sampleTick++;
        switch (_selectedId)
        {
            case "latest-gift":
                PlayLatest();
                return;
            case "jar":
                if (_samplePile is null) RebuildJarSample();
                var (entry, scale) = SampleAt(_sampleTick);
                AddSampleDrop(entry, scale, true);
                _castTick = _castTick % 100000 + 1;
                Raise(nameof(JarCastTick));
                return;
            case "likes-top" or "gifts-top" or "dual-ranks":
                // Counts from the bottom: with ten rows, tick 1 raises index 8 by 4,200, then the
                // list is re-sorted and the row is marked through its Rank token.
                var index = _sampleRanks.Count - 1 - _sampleTick % _sampleRanks.Count;
                var item = _sampleRanks[index];
                _sampleRanks[index] = (item.Rank, item.Name, item.Score + 4_200);
                _sampleRanks = [.. _sampleRanks.OrderByDescending(ranked => ranked.Score)];
                RebuildRanks(item.Rank);
                return;
            case "top-gifter":
                _leaderScore += 1_000;
                _leaderPulse = _leaderPulse % 100000 + 1;
                Raise(nameof(LeaderScore));
                Raise(nameof(LeaderPulseTick));
                return;
            case "hearts":
                for (int i = 0; i < 4; i++) AddHeart();
                _heartTotal += 4;
                Raise(nameof(HeartBadge));
                Raise(nameof(HasHeartBadge));
                return;
            case "chat-feed":
                // Names are offset by five, so new lines come from names other than the five
                // seeded ones first.
                var chatIndex = _sampleTick % SampleChat.Length;
                PreviewChat.Add(new OverlayPreviewChat(
                    SampleNames[(chatIndex + 5) % SampleNames.Length], SampleChat[chatIndex]));
                while (PreviewChat.Count > MaxPreviewChat) PreviewChat.RemoveAt(0);
                return;
            case "gift-board":
                if (CaptionRows.Count > 1)
                {
                    AdvanceCaption();
                    SyncRotation();
                }
                else BumpCaption();
                return;
        }
    }

    /// <summary>
    /// Rows are numbered by list position. Only the row whose token matches raisedToken is flagged,
    /// and 0 flags none.
    /// </summary>
    private void RebuildRanks(int raisedToken = 0)
    {
        PreviewRanks.Clear();
        for (int i = 0; i < _sampleRanks.Count; i++)
        {
            var item = _sampleRanks[i];
            PreviewRanks.Add(new OverlayPreviewRank(i + 1, item.Name,
                Localization.Instance.Number(item.Score),
                raisedToken != 0 && item.Rank == raisedToken, Current.RankNameLength));
        }
    }

    /// <summary>
    /// Seeds from the wrapping serial give repeatable variety. Four hash draws at different offsets
    /// supply values in the ranges 40 to 280, 20 to 38, −60 to 60 and 220 to 340.
    /// </summary>
    private void AddHeart()
    {
        if (PreviewHearts.Count >= MaxPreviewHearts) return;
        _heartSerial = (_heartSerial + 1) % 100000;
        var seed = _heartSerial;
        var brush = seed % 3 == 2 ? _look.NameBrush : _look.AccentBrush;
        PreviewHearts.Add(new OverlayPreviewHeart(40 + Hash(seed + 3) * 240,
            20 + Hash(seed + 13) * 18, (Hash(seed) - 0.5) * 120,
            220 + Hash(seed + 7) * 120, brush, heart => PreviewHearts.Remove(heart)));
    }

    /// <summary>
    /// Deterministic mix of an int into [0, 1). Unchecked lets the multiplications wrap,
    /// &gt;&gt;&gt; shifts in zeros, and dividing the uint by 2^32 keeps the result below 1.
    /// </summary>
    internal static double Hash(int value)
    {
        unchecked
        {
            var hash = (value + 1) * (int)2654435761;
            hash = (hash ^ (hash >>> 13)) * 1274126177;
            return (uint)(hash ^ (hash >>> 16)) / 4294967296.0;
        }
    }

    /// <summary>
    /// Overlay art shared with the browser overlays, decoded at 480 px wide.
    /// </summary>
    private ImageSource LoadArt(string file) => LoadImage(Path.Combine(
        AppContext.BaseDirectory, "Web", "overlay-art", file), 480);

    /// <summary>
    /// Returns the cached result for a path, including a cached null. OnLoad reads the file
    /// completely during EndInit, so the file is not held open. DecodePixelWidth scales at decode
    /// while keeping the aspect ratio. Freeze makes the bitmap immutable and usable from any
    /// thread. A listed decode failure stores null.
    /// </summary>
    private ImageSource LoadImage(string path, int width)
    {
        if (_imageCache.TryGetValue(path, out var cached)) return cached;
        ImageSource image = null;
        if (File.Exists(path))
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = width;
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                image = bitmap;
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or FormatException
                or InvalidOperationException or ArgumentException)
            {
            }
        }
        _imageCache[path] = image;
        return image;
    }
}
