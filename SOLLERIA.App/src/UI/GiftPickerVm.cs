/*
 * Filters the in-memory gift catalogue into at most 72 cards, folds a gift with several versions
 * into one card that opens a version list, and hands the chosen id to the callback given to Open,
 * or collects several ids for the callback given to OpenMany. Each rebuild of the cards cancels
 * the running thumbnail load and starts a new one for cards that lack an image, and decoded images
 * are cached per id together with the image URL they came from. Catalogue and room refreshes run
 * in the background and rebuild the cards while the picker is open. Close drops both callbacks, so
 * picks reach a caller only between an Open or OpenMany and the next Close.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using SOLLERIA.App.Services;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfImageSource = System.Windows.Media.ImageSource;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace SOLLERIA.App.UI;

/// <summary>
/// The in-studio gift browser. It searches the gift catalogue in memory,
/// fetches thumbnails only for the shown results, and returns a chosen gift
/// id to the caller.
/// </summary>
public sealed class GiftPickerVm : ObservableObject {
    /// <summary>
    /// Caps the displayed cards only; the match count shown beside them keeps counting past it.
    /// </summary>
    private const int ResultLimit = 72;
    private readonly GiftCatalogue? _gifts;
    /// <summary>
    /// Keyed by gift id; an entry is reused only while its URL equals the catalogue's current
    /// ImageUrl, so a changed image URL forces a fresh load.
    /// </summary>
    private readonly Dictionary<string, (string Url, WpfImageSource Image)> _thumbCache =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Receives user-facing messages; this class calls it with true for the batch-limit and
    /// refresh-failure messages.
    /// </summary>
    private readonly System.Action<string, bool> _status;
    private CancellationTokenSource? _thumbCts;

    private Action<string, string>? _onPick;
    /// <summary>
    /// Ids toggled on in batch mode; _existing holds ids already on the board, which cannot be
    /// toggled, and _remainingSlots caps how many ids _batch may hold.
    /// </summary>
    private readonly List<string> _batch = [];
    private HashSet<string> _existing = new(StringComparer.Ordinal);
    private int _remainingSlots;
    private Action<IReadOnlyList<string>>? _onBatch;
    private bool _isOpen;
    private bool _isRefreshing;
    private bool _refreshFailed;
    private int _matchCount;
    private bool _groupActionGifts;
    /// <summary>
    /// When set, the cards show only these version ids and ChoosingVersion is true.
    /// </summary>
    private string[]? _choices;
    internal event Action? CatalogueChanged;
    /// <summary>
    /// Throttles RefreshIfDue to one automatic attempt per hour.
    /// </summary>
    private DateTimeOffset _lastAutoAttempt;
    private long _room;
    /// <summary>
    /// Non-null while a room load runs; IsRefreshing reports true during that time as well.
    /// </summary>
    private CancellationTokenSource? _roomRequest;
    private bool _roomFailed;
    private string _search = "";
    private string _selectedId = "";
    private string _title = "";

    public bool IsBatch => _onBatch != null;
    public string AddSelectedText => Localization.F("board_add_selected", _batch.Count);
    public ICommand AddSelectedCommand { get; }
    public bool ChoosingVersion => _choices != null;
    public ICommand BackToResultsCommand { get; }

    public GiftPickerVm(GiftCatalogue? gifts, bool loadFailed, System.Action<string, bool> status) {
        _gifts = gifts;
        _refreshFailed = loadFailed;
        _status = status;
        // The callback and the selection are copied first because Close nulls _onBatch and clears
        // _batch.
        AddSelectedCommand = new RelayCommand(_ => {
            var complete = _onBatch;
            var selected = _batch.ToArray();
            Close();
            complete?.Invoke(selected);
        }, _ => IsBatch && _batch.Count > 0);
        BackToResultsCommand = new RelayCommand(_ => {
            _choices = null;
            Raise(nameof(ChoosingVersion));
            Raise(nameof(Title));
            RefreshResults();
        });
        // A card without Choices completes the pick; a card with Choices switches to a version
        // list of just those ids, keeping the card's name for the title.
        PickCommand = new RelayCommand(p => {
            if (p is not GiftItemVm item) {
                return;
            }
            if (item.Choices == null) {
                Complete(item.Id, item.Name);
                return;
            }
            _choiceName = item.Name;
            _choices = item.Choices;
            Raise(nameof(ChoosingVersion));
            Raise(nameof(Title));
            RefreshResults();
        }, p => p is GiftItemVm);
        AnyGiftCommand = new RelayCommand(_ => Complete("", ""), _ => AllowAnyGift);
        UseTypedIdCommand = new RelayCommand(_ => Complete(Search.Trim(), ""),
            _ => CanUseTypedId);
        CancelCommand = new RelayCommand(_ => Close());
        // With a live room this reloads the room's list, otherwise the whole catalogue;
        // IsRefreshing covers both, so neither can start while the other runs.
        RefreshCommand = new RelayCommand(p => _ = _room > 0
            ? LoadRoomAsync(_room)
            : RefreshAsync(),
            _ => _gifts != null && IsRefreshing is false);
    }

    public ObservableCollection<GiftItemVm> Results { get; } = [];
    public ICommand PickCommand { get; }
    public ICommand AnyGiftCommand { get; }
    public ICommand UseTypedIdCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand RefreshCommand { get; }

    public bool IsOpen {
        get => _isOpen;
        private set => Set(ref _isOpen, value);
    }

    public bool AllowAnyGift {
        get => _allowAnyGift;
        private set => Set(ref _allowAnyGift, value);
    }
    private bool _allowAnyGift = true;

    /// <summary>
    /// While a version is being chosen the title is built from the chosen card's name, and the
    /// stored _title is ignored until the version list is left.
    /// </summary>
    public string Title {
        get => ChoosingVersion
            ? Localization.T("gift_choose_version") + " · " + _choiceName
            : _title;
        private set => Set(ref _title, value);
    }
    public string SelectedId => _selectedId;
    public bool HasSelection => _selectedId.Length > 0;

    public string Search {
        get => _search;
        set {
            // Only a changed value takes effect; typing leaves any version list and rebuilds the
            // cards.
            if (Set(ref _search, value ?? "")) {
                _choices = null;
                Raise(nameof(ChoosingVersion));
                Raise(nameof(Title));
                RefreshResults();
                Raise(nameof(CanUseTypedId));
                Raise(nameof(UseTypedIdText));
            }
        }
    }
    public bool IsEmpty => Results.Count == 0;
    public string ShownText => Localization.F("gifts_showing", Results.Count, _matchCount);
    public bool CanUseTypedId {
        get {
            var id = Search.Trim();
            // Accepts 1 to 20 ASCII digits after trimming, so " 5655 " becomes "5655" and "56a" is
            // refused.
            if (id.Length is 0 or > 20 || !id.All(c => c is >= '0' and <= '9')) {
                return false;
            }
            // Offered only when no card is shown and the catalogue has no gift with that id, so
            // known gifts are picked through their cards.
            return Results.Count is 0 && _gifts?.Snapshot.Gifts.Any(g => g.Id == id) is not true;
        }
    }
    public string UseTypedIdText => Localization.F("picker_use_typed_id", Search.Trim());
    public bool IsRefreshing {
        // The setter tracks only the catalogue refresh; a room load counts through _roomRequest.
        get => _isRefreshing || _roomRequest != null;
        private set {
            if (Set(ref _isRefreshing, value)) {
                Raise(nameof(StatusText));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
    private string _choiceName = "";
    public bool StatusIsError => _roomFailed || _refreshFailed;

    /// <summary>
    /// Order of precedence: refreshing text; otherwise a base line (empty, bundled when FetchedAt
    /// is MinValue, or fetched with its local time); a positive PickerCount replaces it with a
    /// room-verified, saved-room or fallback count; a room failure or refresh failure is then put
    /// in front.
    /// </summary>
    public string StatusText {
        get {
            if (IsRefreshing) {
                return Localization.T("gifts_refreshing");
            }
            var snapshot = _gifts?.Snapshot;
            var baseline = snapshot?.Gifts.Count ?? 0;
            var status = baseline == 0
                ? Localization.T("gifts_status_empty")
                : snapshot!.FetchedAt == DateTimeOffset.MinValue
                    ? Localization.F("gifts_status_bundled", Localization.Instance.Number(baseline))
                    : Localization.F("gifts_status_fetched",
                        Localization.Instance.Number(baseline),
                        snapshot.FetchedAt.ToLocalTime().ToString("g", Localization.Instance.Culture));
            if (snapshot?.PickerCount > 0) {
                status = Localization.F(
                    snapshot.RoomVerified ? "gift_room_count"
                        : snapshot.HasRoomList ? "gift_saved_count" : "gifts_thailand_count",
                    Localization.Instance.Number(snapshot.PickerCount));
            }
            if (_roomFailed) {
                return Localization.T("gift_room_unavailable") + " · " + status;
            }
            return _refreshFailed
                ? Localization.T("gifts_refresh_failed") + " " + status
                : status;
        }
    }

    /// <summary>
    /// Resets version mode and batch mode, and clears the search through the field so the Search
    /// setter's rebuild is skipped; the single rebuild runs before IsOpen becomes true, and
    /// thumbnails are started afterwards.
    /// </summary>
    public void Open(string currentId, System.Action<string, string> onPick,
        bool allowAnyGift = true, bool groupActionGifts = false) {
        _choices = null;
        Raise(nameof(ChoosingVersion));
        Raise(nameof(Title));
        _groupActionGifts = groupActionGifts;
        _onBatch = null;
        Raise(nameof(IsBatch));
        _onPick = onPick;
        AllowAnyGift = allowAnyGift;
        _selectedId = (currentId ?? "").Trim();
        Title = Localization.T(_selectedId.Length > 0
            ? "picker_title_change"
            : "picker_title_choose");
        Raise(nameof(SelectedId));
        Raise(nameof(HasSelection));
        _search = "";
        Raise(nameof(Search));
        Raise(nameof(CanUseTypedId));
        RefreshResults();
        IsOpen = true;
        StartThumbnails();
        RefreshIfDue();
    }

    /// <summary>Multi-select board bulk-add: grid selections are committed only when confirmed.</summary>
    public void OpenMany(IEnumerable<string> existing, int remaining, Action<IReadOnlyList<string>> onBatch) {
        // Reuses Open with a no-op pick callback and "any gift" off, then switches to batch mode;
        // the second rebuild is needed so cards for existing and batched ids show as selected now
        // that IsBatch is true.
        Open("", (_, _) => { }, allowAnyGift: false);
        _onBatch = onBatch;
        _remainingSlots = remaining;
        _existing = existing.ToHashSet(StringComparer.Ordinal);
        _batch.Clear();
        Title = Localization.T("board_pick_many");
        Raise(nameof(IsBatch));
        Raise(nameof(AddSelectedText));
        RefreshResults();
    }

    public void Close() {
        CancelThumbnails();
        _onPick = null;
        _onBatch = null;
        _existing.Clear();
        _batch.Clear();
        Raise(nameof(IsBatch));
        IsOpen = false;
    }

    /// <summary>
    /// In batch mode this toggles the id instead of finishing: empty and existing ids are ignored,
    /// removal always works, and adding is refused at the limit. For example, with 2 remaining
    /// slots and 2 ids batched, a third id reports the limit while picking a batched id removes it.
    /// </summary>
    private void Complete(string id, string name) {
        if (IsBatch) {
            if (id.Length == 0 || _existing.Contains(id)) {
                return;
            }
            if (!_batch.Remove(id)) {
                if (_batch.Count >= _remainingSlots) {
                    _status(Localization.F("board_pick_limit", _remainingSlots), true);
                    return;
                }
                _batch.Add(id);
            }
            // Only the matching visible card is updated; cards built later get their state from
            // _batch in RefreshResults.
            var match = Results.FirstOrDefault(g => g.Id == id);
            if (match != null) {
                match.IsSelected = _batch.Contains(id);
            }
            Raise(nameof(AddSelectedText));
            CommandManager.InvalidateRequerySuggested();
            return;
        }
        // The callback is copied first because Close nulls _onPick.
        var callback = _onPick;
        Close();
        callback?.Invoke(id, name);
    }

    // ---- Token board: describe an assigned gift ---------------------------

    /// <summary>Name, image and live price of an assigned gift, from the
    /// catalogue we already hold. Null when the id is unknown to it.</summary>
    public GiftItemVm? Describe(string id) {
        id = (id ?? "").Trim();
        if (id.Length == 0 || _gifts == null) {
            return null;
        }
        var entry = _gifts.Snapshot.Gifts.FirstOrDefault(g => g.Id == id);
        if (entry == null) {
            return null;
        }
        // A fresh card outside Results, marked selected; it is not covered by the thumbnail
        // cancellation.
        var item = new GiftItemVm(entry, null, null, false) { IsSelected = true };
        // The picker's thumbnail is usually already in memory; reusing it
        // spares the round trip.
        if (_thumbCache.TryGetValue(id, out var hit) && hit.Url == entry.ImageUrl) {
            item.Thumbnail = hit.Image;
        } else {
            _ = LoadOneAsync(item);
        }
        return item;
    }

    /// <summary>The gift's current coin price, 0 when unknown or free.</summary>
    public long CoinsOf(string id)
        => _gifts?.Snapshot.Gifts.FirstOrDefault(g => g.Id == id.Trim())?.Coins ?? 0;

    /// <summary>Local thumbnail path of a gift, or null.</summary>
    public Task<string?> GetLocalImagePathAsync(string id, CancellationToken token = default)
        => SafeThumbnailPathAsync((id ?? "").Trim(), token);

    // ---- filtering --------------------------------------------------------

    private void RefreshResults() {
        // Any thumbnail load for the previous cards is cancelled so its results are not applied to
        // the new set.
        CancelThumbnails();
        var snapshot = _gifts?.Snapshot;
        var all = snapshot?.Gifts ?? Array.Empty<GiftEntry>();
        var query = Search.Trim();
        // When the snapshot lists preferred ids, the search runs only over those plus the typed id
        // and the current selection, so both can still be found.
        var preferred = snapshot?.PreferredIds.Count > 0
            ? all.Where(g => snapshot.PreferredIds.Contains(g.Id)
                || g.Id == query
                || g.Id == _selectedId)
            : all;
        // In version mode the search text and the preferred filter are bypassed and every
        // catalogue entry whose id is in the version list is shown.
        var matches = _choices != null
            ? all.Where(g => _choices.Contains(g.Id, StringComparer.Ordinal)).ToArray()
            : GiftCatalogue.Search(preferred, Search);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var displayed = new List<GiftItemVm>(ResultLimit);
        // Descending on booleans puts an exact typed id first and the current selection next.
        foreach (var entry in matches.OrderByDescending(g => g.Id == query)
            .ThenByDescending(g => g.Id == _selectedId)) {
            // The null-forgiving access holds because without a catalogue there are no entries and
            // the loop body never runs.
            var family = snapshot!.Families.GetValueOrDefault(entry.Id);
            var giftIds = family?.Ids;
            if (!_groupActionGifts && giftIds != null && snapshot.PreferredIds.Count > 0) {
                // A compatible older version must not make a global choice
                // unavailable; keep only the same version plus the version
                // this room/player is actually using.
                giftIds = giftIds.Where(id => snapshot.PreferredIds.Contains(id)
                    || id == _selectedId || id == query).ToArray();
                if (giftIds.Length < 2) {
                    giftIds = null;
                }
            }
            // A family card opens a version list unless the exact id was typed, a version list is
            // already showing, or families are grouped.
            var needsChoice = _choices == null && entry.Id != query && giftIds != null
                && !_groupActionGifts;
            // The preview id is the key for removing duplicates: if family ids [A, B] both match,
            // B yields preview A again and is skipped, so each family shows once.
            var previewId = needsChoice ? giftIds![0]
                : _groupActionGifts && family != null ? family.Ids[0] : entry.Id;
            // Ids are added to seen before the limit check, so seen keeps counting distinct cards
            // past 72.
            if (!seen.Add(previewId) || displayed.Count >= ResultLimit) {
                continue;
            }
            var item = new GiftItemVm(entry,
                _groupActionGifts ? family?.Ids : null,
                needsChoice ? giftIds : null,
                ChoosingVersion && snapshot.ActiveThaiIds.Contains(entry.Id)) {
                IsSelected = IsBatch ? _batch.Contains(entry.Id) || _existing.Contains(entry.Id)
                    : entry.Id == _selectedId
            };
            displayed.Add(item);
        }
        // With 150 distinct matches, 72 cards are shown and the count reads 150.
        _matchCount = seen.Count;
        // Cached thumbnails whose URL still matches are set before each card is added, so they
        // appear without a reload.
        Results.Clear();
        foreach (var item in displayed) {
            var entry = item.Entry;
            if (_thumbCache.TryGetValue(entry.Id, out var cached) && cached.Url == entry.ImageUrl) {
                item.Thumbnail = cached.Image;
            }
            Results.Add(item);
        }
        Raise(nameof(ShownText));
        Raise(nameof(IsEmpty));
        Raise(nameof(StatusText));
        Raise(nameof(StatusIsError));
        Raise(nameof(CanUseTypedId));
        CommandManager.InvalidateRequerySuggested();
        // Thumbnails are not loaded for a closed picker.
        if (IsOpen) {
            StartThumbnails();
        }
    }

    // ---- thumbnails -------------------------------------------------------

    private void CancelThumbnails() {
        _thumbCts?.Cancel();
        _thumbCts?.Dispose();
        _thumbCts = null;
    }

    private void StartThumbnails() {
        if (_gifts == null) {
            return;
        }
        CancelThumbnails();
        // Only cards still without a thumbnail are fetched.
        var pending = Results.Where(g => g.HasThumbnail is false).ToList();
        if (pending.Count == 0) {
            return;
        }
        _thumbCts = new CancellationTokenSource();
        _ = LoadThumbnailsAsync(pending, _thumbCts.Token);
    }

    private async Task LoadThumbnailsAsync(IReadOnlyList<GiftItemVm> items, CancellationToken token) {
        // Four paths are fetched in parallel per chunk; the token is checked before and after each
        // chunk so a rebuild stops further work and no stale paths are applied.
        foreach (var batch in items.Chunk(4)) {
            if (token.IsCancellationRequested) {
                return;
            }
            var paths = await Task.WhenAll(batch.Select(item => SafeThumbnailPathAsync(item.Id, token)));
            if (token.IsCancellationRequested) {
                return;
            }
            for (var i = 0; i < batch.Length; i++) {
                Apply(batch[i], paths[i]);
            }
        }
    }

    /// <summary>
    /// Not cancellable, since the card it serves is not part of Results.
    /// </summary>
    private async Task LoadOneAsync(GiftItemVm item) {
        var path = await SafeThumbnailPathAsync(item.Id, CancellationToken.None);
        Apply(item, path);
    }

    /// <summary>
    /// Returns null instead of throwing for the listed failures, which also covers cancellation.
    /// </summary>
    private async Task<string?> SafeThumbnailPathAsync(string id, CancellationToken token) {
        if (_gifts == null) {
            return null;
        }
        try {
            return await _gifts.GetThumbnailAsync(id, token);
        } catch (Exception e) when (
            e is OperationCanceledException or HttpRequestException
            or IOException or ArgumentException or InvalidOperationException
            or UnauthorizedAccessException or System.Net.Sockets.SocketException
        ) {
            // Image failures are expected when offline and must not
            // interrupt the picker.
            return null;
        }
    }

    private void Apply(GiftItemVm item, string? path) {
        // A path is applied only if it is still the catalogue's cached path for the id and the
        // catalogue's current image URL still matches the card's, which guards against changes
        // made while the fetch ran.
        if (path == null
            || _gifts?.TryGetCachedThumbnail(item.Id) != path
            || _gifts.Snapshot.Gifts.FirstOrDefault(g => g.Id == item.Id)?.ImageUrl
                != item.Entry.ImageUrl) {
            return;
        }
        // Another card with the same id may already have decoded this image; reusing it avoids a
        // second decode.
        if (_thumbCache.TryGetValue(item.Id, out var cached) && cached.Url == item.Entry.ImageUrl) {
            item.Thumbnail = cached.Image;
            return;
        }
        var image = LoadLocalPng(path);
        if (image == null) {
            return;
        }
        _thumbCache[item.Id] = (item.Entry.ImageUrl, image);
        item.Thumbnail = image;
    }

    private static WpfImageSource? LoadLocalPng(string path) {
        if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path) || !File.Exists(path)) {
            return null;
        }
        try {
            // OnLoad reads the whole file during EndInit so the file is not held open, the decode
            // width of 96 keeps memory small, and Freeze makes the image read-only and usable from
            // other threads.
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = 96;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        } catch (Exception e) when (
            e is IOException or NotSupportedException or UriFormatException
            or InvalidOperationException or ArgumentException
        ) {
            return null;
        }
    }

    internal void SetLiveRoom(long room) {
        // A repeated room id does nothing; otherwise any running room load is cancelled and the
        // failure flag is reset before the catalogue switches rooms.
        if (_room == room || _gifts == null) {
            return;
        }
        _roomRequest?.Cancel();
        _roomRequest = null;
        _room = room;
        _roomFailed = false;
        _gifts.SelectRoom(room);
        CatalogueChanged?.Invoke();
        RoomStatusChanged();
        // Room 0 only clears the room selection, with nothing to load.
        if (room > 0) {
            _ = LoadRoomAsync(room);
        }
    }

    private async Task LoadRoomAsync(long room) {
        if (_gifts == null) {
            return;
        }
        // Each load owns its token source; a cancelled load leaves both failure flags unchanged.
        using var request = new CancellationTokenSource();
        _roomRequest = request;
        RoomStatusChanged();
        try {
            await _gifts.RefreshRoomAsync(room, request.Token);
            if (!request.IsCancellationRequested) {
                _roomFailed = false;
                // A successful room load also clears an earlier catalogue-refresh failure.
                _refreshFailed = false;
                CatalogueChanged?.Invoke();
            }
        } catch (Exception e) when (
            e is OperationCanceledException or HttpRequestException
            or IOException or ArgumentException or System.Text.Json.JsonException
            or InvalidOperationException or UnauthorizedAccessException
            or System.Net.Sockets.SocketException
        ) {
            if (!request.IsCancellationRequested) {
                _roomFailed = true;
            }
        } finally {
            // Only the load that is still current clears _roomRequest, so an older load finishing
            // late cannot clear a newer one.
            if (ReferenceEquals(_roomRequest, request)) {
                _roomRequest = null;
                RoomStatusChanged();
            }
        }
    }

    /// <summary>
    /// Rebuilds the cards while open so a room change also updates which gifts are listed.
    /// </summary>
    private void RoomStatusChanged() {
        Raise(nameof(IsRefreshing));
        Raise(nameof(StatusText));
        Raise(nameof(StatusIsError));
        CommandManager.InvalidateRequerySuggested();
        if (IsOpen) {
            RefreshResults();
        }
    }

    // ---- catalogue refresh ------------------------------------------------

    internal void RefreshIfDue() {
        var now = DateTimeOffset.UtcNow;
        // Runs only when the catalogue reports an update is due, nothing is refreshing, and an
        // hour has passed since the last automatic attempt.
        if (_gifts?.UpdateDue != true || IsRefreshing || now - _lastAutoAttempt < TimeSpan.FromHours(1)) {
            return;
        }
        // The time is recorded before the result is known, so a failed attempt also waits an hour.
        _lastAutoAttempt = now;
        _ = RefreshAsync();
    }

    private async Task RefreshAsync() {
        if (_gifts == null || IsRefreshing) {
            return;
        }
        // The setter raises the status text and refreshes command states, which disables
        // RefreshCommand until the finally block.
        IsRefreshing = true;
        try {
            await _gifts.RefreshAsync();
            _refreshFailed = false;
            CatalogueChanged?.Invoke();
        } catch (Exception e) when (
            e is OperationCanceledException or HttpRequestException
            or IOException or ArgumentException or System.Text.Json.JsonException
            or InvalidOperationException or UnauthorizedAccessException
            or System.Net.Sockets.SocketException
        ) {
            _refreshFailed = true;
        } finally {
            IsRefreshing = false;
        }
        // Rebuild even on failure: the card grid may already be filtered from
        // a previous catalogue, and the UI must not merely expose a fresh data
        // collection while leaving the displayed card set stale.
        if (IsOpen) {
            RefreshResults();
        }
        // The failure message goes out only while the picker is visible; otherwise the status text
        // alone records it.
        if (_refreshFailed && IsOpen) {
            _status(Localization.T("gifts_refresh_failed"), true);
        }
    }

    /// <summary>Repaint the visible texts after a language change without
    /// rebuilding the grid (thumbnails are kept).</summary>
    public void RefreshLocalized() {
        foreach (var item in Results) {
            item.RefreshLocalized();
        }
        // Batch mode keeps its own title and has no typed-id text to refresh.
        Raise(nameof(AddSelectedText));
        if (IsBatch) {
            Title = Localization.T("board_pick_many");
            Raise(nameof(ShownText));
            Raise(nameof(StatusText));
            return;
        }
        Title = Localization.T(_selectedId.Length > 0
            ? "picker_title_change"
            : "picker_title_choose");
        Raise(nameof(ShownText));
        Raise(nameof(StatusText));
        Raise(nameof(UseTypedIdText));
    }

    /// <summary>
    /// Closes the picker, then selects room 0, which cancels a running room load unless no room was
    /// set.
    /// </summary>
    public void Dispose() {
        Close();
        SetLiveRoom(0);
    }
}
