/*
 * Builds one gift catalogue from four layers: a community snapshot from the user cache or the
 * bundled asset, a Thai regional list fetched in pages, the current room's webcast gift list, and
 * gifts seen in live events. Each layer change is followed by MergeObserved, which rebuilds an
 * immutable snapshot with preferred IDs, variant families and a ranking that puts the last room
 * list first. Readers take that volatile snapshot without locking, while room and observation
 * state is guarded by _observedGate. Thai refreshes, thumbnail downloads and observation saves
 * each have their own semaphore. Every persisted file is written to a unique temp file and then
 * moved into place.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SOLLERIA.Core;
using SkiaSharp;

namespace SOLLERIA.App.Services;

/// <summary>Local, typed gift-definition proof for live rendering. Downloads and TikTok
/// room data may enrich this index but can never modify the immutable Core/Wire contract.</summary>
public sealed class GiftCatalogue
{
    /// <summary>
    /// Tag that a loaded snapshot must carry exactly to be accepted, and the Source of the empty
    /// default snapshot.
    /// </summary>
    public const string CommunitySource =
        "https://raw.githubusercontent.com/antiops/tiktok-trending-data/main/live-gift-details.json";
    internal const string ThailandSource =
        "https://www.streampact.net/api/gifts?platform=tiktok&region=TH&sort=value_asc&limit=48";
    /// <summary>
    /// Prefix of every canonical live image URL that ImageForResource builds and ValidObservation
    /// demands.
    /// </summary>
    private const string ImageOrigin = "https://p16-webcast.tiktokcdn.com/img/";
    /// <summary>
    /// Fixed entry that MergeObserved always places in the snapshot with this image; live events
    /// and stored sightings with its ID are ignored.
    /// </summary>
    private static readonly GiftEntry StandardHeartMe = new(
        "7934", "Heart Me", 1, "https://p16-webcast.tiktokcdn.com/img/maliva/webcast-va/d56945782445b0b8c8658ed44f894c7b~tplv-resize:258:258.webp", 1);
    /// <summary>
    /// Serializes cache eviction and the final move, so two downloads that finish together do not
    /// both trim or both commit the same file.
    /// </summary>
    private readonly object _thumbnailCommit = new();
    /// <summary>
    /// Allows one Thai refresh at a time, so two refreshes cannot merge into and write
    /// thailand.json over each other.
    /// </summary>
    private readonly SemaphoreSlim _refresh = new(1, 1);
    /// <summary>
    /// Caps concurrent thumbnail downloads and decodes at four.
    /// </summary>
    private readonly SemaphoreSlim _images = new(4, 4);
    private readonly string _root;
    /// <summary>
    /// Lazily built ID lookup tied by reference to one Gifts list. A race between threads only
    /// builds a duplicate index, because each index matches the list it was built from.
    /// </summary>
    private volatile GiftIndex? _index;
    private volatile GiftCatalogueSnapshot _snapshot = new(DateTimeOffset.MinValue, CommunitySource, false,
        Array.Empty<GiftEntry>());
    /// <summary>
    /// Community layer kept apart from _snapshot, so each merge starts again from the loaded data
    /// and not from an earlier merge result.
    /// </summary>
    private GiftCatalogueSnapshot _community;
    private readonly object _observedGate = new();
    /// <summary>
    /// Gifts seen live, keyed by ID, holding at most MaxObserved entries; guarded by _observedGate.
    /// </summary>
    private readonly Dictionary<string, GiftEntry> _observed = new(StringComparer.Ordinal);
    private const int MaxObserved = 1024;
    /// <summary>
    /// Bumped on each change to _observed; FlushObservedAsync writes only while it differs from
    /// _savedRevision, which records the revision last committed to disk.
    /// </summary>
    private long _revision;
    private long _savedRevision;
    private readonly SemaphoreSlim _saveObserved = new(1, 1);
    /// <summary>
    /// Every gift ever seen in a room list, kept across room changes so later lists can reuse an
    /// earlier image.
    /// </summary>
    private Dictionary<string, GiftEntry> _roomHistory = new(StringComparer.Ordinal);
    /// <summary>
    /// IDs of the most recent committed room list, loaded from disk at startup. SelectRoom leaves
    /// it in place, so that list keeps ranking first until a new one commits.
    /// </summary>
    private HashSet<string> _lastRoomIds = new(StringComparer.Ordinal);
    /// <summary>
    /// IDs of a room list committed for the current room; cleared on room change and drives
    /// RoomVerified and RoomGiftCount.
    /// </summary>
    private HashSet<string> _inRoom = new(StringComparer.Ordinal);
    /// <summary>
    /// Known IDs seen live in the current room; MergeObserved adds them to the preferred set.
    /// </summary>
    private readonly HashSet<string> _seenInRoom = new(StringComparer.Ordinal);
    private long _roomId;
    /// <summary>
    /// Bumped on every room change and every room refresh, so a refresh that finds a different
    /// version drops its result.
    /// </summary>
    private long _roomVersion;

    private ThailandList _thailand = new("TH", "", new List<GiftEntry>());

    public GiftCatalogueSnapshot Snapshot => _snapshot;

    private sealed record GiftIndex(IReadOnlyList<GiftEntry> Source, Dictionary<string, GiftEntry> ById);
    /// <summary>
    /// ActiveIds stays null until a complete regional fetch or a file that carries it supplies one;
    /// UpdateDue treats null as stale.
    /// </summary>
    private sealed record ThailandList(
        string Region, string FetchedAt, List<GiftEntry> Gifts, string[]? ActiveIds = null);
    private sealed record RoomFile(List<GiftEntry> Gifts, string[] LastIds);

    public GiftCatalogue(string dataRoot)
    {
        // All cache files, thumbnails included, live in this one folder; it is created here so the
        // later loads and writes can assume it exists.
        _root = Path.Combine(dataRoot, "gifts");
        Directory.CreateDirectory(_root);
        // The user cache is tried before the bundled asset, and the first file that passes every
        // check wins.
        string[] candidates =
        [
            Path.Combine(_root, "catalogue.json"),
            Path.Combine(AppContext.BaseDirectory, "Assets", "gifts-community.json"),
        ];
        foreach (var candidate in candidates)
        {
            try
            {
                // A missing file or one over 4 MiB is skipped before any read.
                if (!File.Exists(candidate) || new FileInfo(candidate).Length > 4 * 1024 * 1024)
                    continue;
                var loaded = JsonSerializer.Deserialize<GiftCatalogueSnapshot>(
                    File.ReadAllText(candidate), ProfileStore.JsonOptions);
                // Only a snapshot with the exact community tag and 1 to 10,000 gifts is accepted;
                // anything else falls through to the next candidate.
                if (loaded is { Source: CommunitySource } &&
                    loaded.Gifts.Count is > 0 and <= 10_000)
                {
                    _snapshot = loaded with
                    {
                        RoomVerified = false,
                        // A cache or bundle is data, not image authority: keep URLs exact HTTPS.
                        Gifts = loaded.Gifts.Select(g => g with
                        { ImageUrl = IsAllowedImage(g.ImageUrl) ? g.ImageUrl : "" }).ToArray(),
                    };
                    break;
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        }
        // If no candidate loaded, the community layer is the empty default snapshot.
        _community = _snapshot;
        // The Thai list and room history are loaded first so that the merges below see them.
        LoadThailand();
        LoadRoomHistory();
        LoadObserved();   // Unrelated to the room list and available before the first connection.
        // Runs even when LoadObserved returned early, so the snapshot is merged with the Thai and
        // room layers whether or not observations exist.
        MergeObserved();
    }

    /// <summary>
    /// An empty query returns a copy of all gifts. FormKC turns full-width text into plain ASCII,
    /// so a full-width "99" is searched as "99".
    /// </summary>
    public static IReadOnlyList<GiftEntry> Search(IEnumerable<GiftEntry> gifts, string? query)
    {
        var text = (query ?? "").Trim().Normalize(NormalizationForm.FormKC);
        if (text.Length == 0) return gifts.ToArray();
        // With a coin prefix, "coins: 99" yields coinText "99" and returns only gifts worth
        // exactly 99. NumberStyles.None rejects signs and inner spaces, so "coins: -5" returns
        // nothing.
        bool coinSearch = text.StartsWith("coins:", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("เหรียญ:", StringComparison.Ordinal);
        string coinText = coinSearch ? text[(text.IndexOf(':') + 1)..].Trim() : text;
        bool numeric = long.TryParse(coinText, NumberStyles.None, CultureInfo.InvariantCulture,
            out long coins);
        if (coinSearch)
            return numeric ? gifts.Where(g => g.Coins == coins).ToArray() : Array.Empty<GiftEntry>();
        // Without a prefix, "99" matches a name or ID containing it or a value of 99. OrderBy is
        // stable, so an exact ID moves to the front and all other matches keep their input order.
        return gifts.Where(g => g.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
            || g.Id.Contains(text, StringComparison.Ordinal)
            || numeric && g.Coins == coins)
            .OrderBy(g => g.Id == text ? 0 : 1) // Exact ID wins, then the full ordered displayed list.
            .ToArray();
    }

    /// <summary>
    /// Requires HTTPS on port 443, no user info, no fragment and this one exact host; a query
    /// string is still allowed.
    /// </summary>
    public static bool IsAllowedImage(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
            uri.Port == 443 && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0 &&
            uri.IdnHost.Equals("p16-webcast.tiktokcdn.com", StringComparison.OrdinalIgnoreCase);

    /// <summary>A bounded parser for the pinned upstream gift list. Images are exact HTTPS URLs.</summary>
    public static IReadOnlyList<GiftEntry> Parse(string json)
    {
        // The limit counts UTF-16 characters, not bytes; the depth cap bounds nesting before any
        // row is read.
        if (json.Length > 4 * 1024 * 1024) throw new ArgumentException("Catalogue too large.");
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 20 });
        return ParseRows(document.RootElement);
    }

    private static IReadOnlyList<GiftEntry> ParseRows(JsonElement rows)
    {
        // Throws unless the root is an array of at most 10,000 rows.
        if (rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() > 10_000)
            throw new ArgumentException("Invalid gift list.");
        var byId = new Dictionary<string, GiftEntry>();
        foreach (var row in rows.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty("id", out var idElement) ||
                (idElement.ValueKind != JsonValueKind.Number && idElement.ValueKind != JsonValueKind.String))
                continue;
            // A numeric ID keeps its raw JSON text, so 123 becomes "123", while 1.5 or 1e3 then
            // fail ValidId because they are not all digits.
            string id = idElement.ValueKind == JsonValueKind.String
                ? idElement.GetString()!
                : idElement.GetRawText();
            if (!ValidId(id) ||
                !row.TryGetProperty("name", out var nameElement) ||
                nameElement.ValueKind != JsonValueKind.String)
                continue;
            string name = nameElement.GetString() ?? "";
            // Rows with empty or overlong names or any control character are dropped, not rejected
            // as a whole.
            if (name.Length is < 1 or > 200 || name.Any(char.IsControl)) continue;
            if (!row.TryGetProperty("diamond_count", out var coinElement) ||
                !coinElement.TryGetInt64(out long coins) || coins is < 0 or > 1_000_000)
                continue;
            string image = "";
            // The image is the first string in url_list that IsAllowedImage accepts; otherwise it
            // stays empty.
            if (row.TryGetProperty("image", out var img) && img.TryGetProperty("url_list", out var urls)
                && urls.ValueKind == JsonValueKind.Array)
                image = urls.EnumerateArray().Where(u => u.ValueKind == JsonValueKind.String)
                    .Select(u => u.GetString() ?? "").FirstOrDefault(IsAllowedImage) ?? "";
            int kind = row.TryGetProperty("type", out var kindElement) &&
                       kindElement.TryGetInt32(out var parsedKind) ? parsedKind : 0;
            // TryAdd keeps the first row when an ID repeats.
            byId.TryAdd(id, new GiftEntry(id, name, coins, image, kind));
        }
        // A list in which every row was dropped counts as invalid, so callers never receive an
        // empty catalogue.
        if (byId.Count == 0) throw new ArgumentException("Catalogue contained no valid gifts.");
        // Sorted by coins, then by name in ordinal order.
        return byId.Values.OrderBy(g => g.Coins).ThenBy(g => g.Name, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Pages through the regional list 48 rows at a time, each body capped at 2 MiB.
    /// </summary>
    public Task<GiftCatalogueSnapshot> RefreshAsync(CancellationToken cancellationToken = default)
        => RefreshAsync((offset, ct) => DownloadAsync(
            new Uri($"https://www.streampact.net/api/gifts?platform=tiktok&region=TH&sort=value_asc&limit=48&offset={offset}"),
            2 * 1024 * 1024, false, ct), cancellationToken);

    /// <summary>
    /// The fetch delegate takes a page offset, which lets tests supply pages without the network.
    /// </summary>
    internal async Task<GiftCatalogueSnapshot> RefreshAsync(
        Func<int, CancellationToken, Task<byte[]>> fetch, CancellationToken cancellationToken)
    {
        await _refresh.WaitAsync(cancellationToken);
        try
        {
            // Every page is fetched and checked before any state changes, so one bad page leaves
            // the stored list untouched.
            var active = await FetchActiveThailandAsync(fetch, cancellationToken).ConfigureAwait(false);
            // Starts from the stored Thai rows, so gifts missing from the new fetch stay in Gifts
            // but drop out of ActiveIds.
            var byId = _thailand.Gifts.ToDictionary(g => g.Id, StringComparer.Ordinal);
            foreach (var gift in active)
            {
                var old = byId.GetValueOrDefault(gift.Id);
                // A fetched image off the allowed host, such as the regional icon fallback, is
                // replaced by the stored image of an existing ID; a new ID keeps the fetched one.
                string image = !IsAllowedImage(gift.ImageUrl) && old is not null ? old.ImageUrl : gift.ImageUrl;
                // Fetched rows always carry type 0, so a stored Type survives.
                byId[gift.Id] = gift with { ImageUrl = image, Type = old?.Type ?? gift.Type };
            }
            var next = new ThailandList("TH", DateTimeOffset.UtcNow.ToString("O"), byId.Values.ToList(),
                active.Select(g => g.Id).ToArray());
            byte[] body = JsonSerializer.SerializeToUtf8Bytes(next);
            // Size limits are checked on the serialized bytes before anything touches disk.
            if (next.Gifts.Count > 5000 || body.Length > 2 * 1024 * 1024) throw new ArgumentException("Thai catalogue storage limit reached.");
            string path = Path.Combine(_root, "thailand.json");
            // Publish a complete copy or keep the old one; never truncate the
            // live file in place. A cancelled/failed commit removes its temp.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllBytesAsync(temp, body, cancellationToken);
                // The move replaces the file in one step; if the write or move throws, the finally
                // removes the temp and the old file stays.
                File.Move(temp, path, overwrite: true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            // The list swap and the merge happen under the same lock that guards room and
            // observation state, so a merge never sees half of the new list.
            lock (_observedGate) { _thailand = next; MergeObserved(); return Snapshot; }
        }
        finally
        {
            _refresh.Release();
        }
    }

    /// <summary>Returns a validated, content-addressed local PNG for a known catalogue ID.</summary>
    public async Task<string?> GetThumbnailAsync(string giftId, CancellationToken cancellationToken = default)
    {
        // Only gifts in the current snapshot whose image IsGiftImage accepts can be fetched; this
        // also admits the regional icon hosts.
        var gift = FindGift(giftId);
        if (gift is null || !IsGiftImage(gift.Id, gift.ImageUrl)) return null;
        // The name is the SHA-256 of the URL, so gifts that share a URL share one file and a
        // changed URL gets a new file.
        string path = Path.Combine(_root, ArtworkKey(gift.ImageUrl) + ".png");
        // Checked first without the semaphore so that cached images cost no wait.
        if (File.Exists(path)) return path;
        await _images.WaitAsync(cancellationToken);
        try
        {
            // Checked again after waiting, because another caller may have finished the same file
            // meanwhile.
            if (File.Exists(path)) return path;
            var encoded = await DownloadAsync(new Uri(gift.ImageUrl), 2 * 1024 * 1024, true, cancellationToken);
            // Decoding runs on the thread pool; an invalid image throws and nothing is written.
            var thumbnail = await Task.Run(() => DecodeThumbnail(encoded, 256), cancellationToken);
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllBytesAsync(temp, thumbnail, cancellationToken);
                // One writer owns eviction and commit; a concurrent winner needs no replacement.
                lock (_thumbnailCommit)
                {
                    // If another writer committed first, its file is kept and this temp is removed
                    // by the finally.
                    if (File.Exists(path)) return path;
                    // Trimming before the move keeps at most 1024 PNGs: with 1025 present, excess
                    // is 2, two are deleted, and the new one makes 1024.
                    TrimThumbnailCache();
                    File.Move(temp, path);
                }
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            return path;
        }
        finally { _images.Release(); }
    }

    private void TrimThumbnailCache()
    {
        const int MaxRendered = 1023;
        var files = new DirectoryInfo(_root).GetFiles("*.png");
        int excess = files.Length - MaxRendered;
        if (excess <= 0) return;
        // Files for preferred gifts are computed from the current snapshot on each trim.
        var snapshot = Snapshot;
        var preferred = snapshot.Gifts
            .Where(g => snapshot.PreferredIds.Contains(g.Id))
            .Select(g => ArtworkKey(g.ImageUrl) + ".png")
            .ToHashSet(StringComparer.Ordinal);
        // Rendered artwork is only convenience. Preferred rooms recreate from their URL.
        foreach (var file in files.OrderBy(f => preferred.Contains(f.Name)).ThenBy(f => f.LastWriteTimeUtc))
        {
            // A file that cannot be deleted is skipped and the next one is tried.
            try { file.Delete(); }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
            if (--excess == 0) return;
        }
        // Reached only when too few deletions succeeded; the caller's finally then removes the
        // temp and the error reaches GetThumbnailAsync's caller.
        throw new IOException("Unable to free space in the gift thumbnail cache.");
    }

    /// <summary>
    /// Always 64 lowercase hex characters, so the key is a valid file name whatever the URL
    /// contains.
    /// </summary>
    private static string ArtworkKey(string url)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(url)));

    private GiftEntry? FindGift(string giftId)
    {
        if (string.IsNullOrEmpty(giftId)) return null;
        var source = Snapshot.Gifts;
        var index = _index;
        // The index is rebuilt only when the snapshot's Gifts list is a different object, which
        // each merge produces.
        if (index is null || !ReferenceEquals(index.Source, source))
        {
            var byId = new Dictionary<string, GiftEntry>(source.Count, StringComparer.Ordinal);
            foreach (var gift in source) byId.TryAdd(gift.Id, gift);
            _index = index = new GiftIndex(source, byId);
        }
        return index.ById.GetValueOrDefault(giftId);
    }

    public bool IsKnownGift(string giftId) => FindGift(giftId) is not null;
    public string? KnownGiftName(string giftId) => FindGift(giftId)?.Name;
    /// <summary>
    /// Returns 0 for an unknown ID.
    /// </summary>
    internal long KnownGiftCoins(string giftId) => FindGift(giftId)?.Coins ?? 0;

    /// <summary>Synchronous, side-effect-free rendered-cache check for UI selection.</summary>
    public string? TryGetCachedThumbnail(string giftId)
    {
        // Does no download and takes no semaphore; it only reports a file already on disk.
        var gift = FindGift(giftId);
        if (gift is null || !IsGiftImage(gift.Id, gift.ImageUrl)) return null;
        string path = Path.Combine(_root, ArtworkKey(gift.ImageUrl) + ".png");
        var file = new FileInfo(path);
        // A link in place of the PNG is reported as not cached.
        return file.Exists && file.LinkTarget is null ? file.FullName : null;
    }

    public static byte[] DecodeThumbnail(byte[] bytes, int maxEdge = 256)
    {
        // Input over 2 MiB is rejected before Skia sees it.
        if (bytes.Length > 2 * 1024 * 1024)
            throw new ArgumentException("Image too large.");
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data);
        // Each side must be 1 to 2048 pixels and the area at most 4,000,000, so 2000 by 2000
        // passes and 2048 by 2048 fails.
        if (codec is not { Info.Width: >= 1 and <= 2048, Info.Height: >= 1 and <= 2048 } ||
            (long)codec.Info.Width * codec.Info.Height > 4_000_000)
            throw new ArgumentException("Invalid gift image.");
        // Only PNG, JPEG, WebP and GIF are decoded.
        if (codec.EncodedFormat is not (SKEncodedImageFormat.Png or SKEncodedImageFormat.Jpeg or
            SKEncodedImageFormat.Webp or SKEncodedImageFormat.Gif))
            throw new ArgumentException("Unsupported gift image.");
        using var source = SKBitmap.Decode(codec) ?? throw new ArgumentException("Invalid gift pixels.");
        // Images are only shrunk: 512 by 256 with maxEdge 256 gives scale 0.5 and 256 by 128,
        // while 100 by 50 stays unchanged.
        double scale = Math.Min(1d, (double)maxEdge / Math.Max(source.Width, source.Height));
        // Keeps each side at least one pixel: 2048 by 1 at scale 0.125 gives 256 by 0, raised to
        // 256 by 1.
        var target = new SKImageInfo(Math.Max(1, (int)(source.Width * scale)), Math.Max(1, (int)(source.Height * scale)));
        using var resized = source.Resize(target, new SKSamplingOptions(SKFilterMode.Linear)) ?? throw new ArgumentException("Invalid thumbnail.");
        using var image = SKImage.FromBitmap(resized);
        // The output is always PNG, whatever the input format, matching the .png cache names.
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        return encoded.ToArray();
    }

    internal static async Task<byte[]> DownloadAsync(Uri uri, int max, bool image, CancellationToken token)
    {
        // A 12-second limit is linked to the caller's token, so either one cancels the request.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(12));
        // With redirects off, a 3xx response fails EnsureSuccessStatusCode. With the proxy off,
        // the connect callback sees the real target host.
        using var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false, UseProxy = false,
            // DNS/proxies can neither supply a literal endpoint nor bypass the trust boundary.
            // Attempt every resolved public address; all cancellations remain bounded/final.
            ConnectCallback = async (connection, ct) =>
            {
                var addresses = await Dns.GetHostAddressesAsync(connection.DnsEndPoint.Host, ct);
                // A host is refused if any one of its addresses fails
                // WebhookPolicy.IsPublicAddress, not only the address that would be used.
                if (addresses.Length == 0 || addresses.Any(ip => !WebhookPolicy.IsPublicAddress(ip)))
                    throw new InvalidOperationException("Image source is not public.");
                Exception? last = null;
                // Addresses are tried in resolver order; a failed socket is disposed and its error
                // kept for the final exception.
                foreach (var address in addresses)
                {
                    var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    try
                    {
                        await socket.ConnectAsync(new IPEndPoint(address, connection.DnsEndPoint.Port), ct);
                        // The stream owns the socket, so disposing the response closes the
                        // connection.
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch (Exception ex) when (ex is SocketException or OperationCanceledException)
                    {
                        socket.Dispose();
                        last = ex;
                    }
                }
                throw new IOException("Catalogue source unavailable.", last);
            },
        };
        // Each call builds its own handler and client and disposes both, so the connect rules
        // above never carry over to another request.
        using var client = new HttpClient(handler);
        // Only the headers are read first, so status, type and declared length are checked before
        // the body.
        using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        string type = response.Content.Headers.ContentType?.MediaType ?? "";
        // The media type is enforced only for images; catalogue downloads accept any type.
        if (image && !new[] { "image/png", "image/jpeg", "image/webp", "image/gif" }
                .Contains(type)) throw new ArgumentException("Invalid image content type.");
        // A declared length over the limit is refused before reading; a missing length falls
        // through to the counted read below.
        if (response.Content.Headers.ContentLength > max) throw new ArgumentException("Download too large.");
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            int read = await stream.ReadAsync(buffer, timeout.Token);
            if (read == 0) break;
            // Bytes are counted as they arrive, so a body without Content-Length or with a false
            // one still stops at max.
            if (output.Length + read > max) throw new ArgumentException("Download too large.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    internal static string? LiveImage(TikTok.Wire.Image? image)
    {
        if (image is null) return null;
        // At most eight candidate URLs are examined, and any over 4096 characters is skipped.
        foreach (string candidate in image.UrlList.Take(8))
        {
            if (candidate.Length > 4096 || !Uri.TryCreate(candidate, UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443 || uri.UserInfo.Length != 0)
                continue;
            // Any host under the three CDN suffixes is accepted here, but the URL built from it
            // always uses ImageOrigin.
            if (!uri.IdnHost.EndsWith(".tiktokcdn.com", StringComparison.OrdinalIgnoreCase) &&
                !uri.IdnHost.EndsWith(".tiktokcdn-us.com", StringComparison.OrdinalIgnoreCase) &&
                !uri.IdnHost.EndsWith(".tiktokcdn-eu.com", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!uri.AbsolutePath.StartsWith("/img/", StringComparison.Ordinal))
                continue;
            // Keep only the object resource. A URL can carry transform tenants the
            // same object cannot host; never fetch an arbitrary signed TikTok path.
            string resource = uri.AbsolutePath[5..].Split('~', 2)[0];
            if (ImageForResource(resource) is string safe) return safe;
        }
        // If no URL yields a usable resource, the event's Resource field is tried the same way.
        return ImageForResource(image.Resource);
    }

    private static string? ImageForResource(string? resource)
    {
        // A resource must contain a slash and be at most 400 characters.
        if (string.IsNullOrEmpty(resource) || resource.Length > 400 || !resource.Contains('/'))
            return null;
        // Each segment must be non-empty, must not start with '.', and may hold only ASCII
        // letters, digits, '-', '.' and '_', which rules out ".." segments.
        foreach (string part in resource.Split('/'))
            if (part.Length == 0 || part.StartsWith('.') ||
                part.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_'))
                return null;
        return ImageOrigin + resource + "~tplv-obj.webp";
    }

    /// <summary>
    /// The ID must be 1 to 18 digits and positive. A non-empty image must be exactly what
    /// ImageForResource rebuilds from its own resource, so only the canonical form survives.
    /// </summary>
    private static bool ValidObservation(GiftEntry? gift)
        => gift is not null && gift.Id is { Length: > 0 and <= 18 } &&
            gift.Name is { Length: > 0 and <= 200 } &&
            gift.ImageUrl is { Length: < 512 } &&
            gift.Coins is >= 0 and <= 1_000_000 &&
            long.TryParse(gift.Id, NumberStyles.None, CultureInfo.InvariantCulture, out long value) && value > 0 &&
            !gift.Name.Any(char.IsControl) &&
            (gift.ImageUrl.Length == 0 ||
             gift.ImageUrl.StartsWith(ImageOrigin, StringComparison.Ordinal) &&
             gift.ImageUrl.EndsWith("~tplv-obj.webp", StringComparison.Ordinal) &&
             ImageForResource(gift.ImageUrl[ImageOrigin.Length..].Split('~', 2)[0]) == gift.ImageUrl);

    internal void ObserveLiveGift(LiveEvent evt)
    {
        // Non-gift events, simulations and the fixed heart are ignored.
        if (evt.Kind != TriggerKind.Gift || evt.IsSimulation
            || evt.GiftId == StandardHeartMe.Id) return;
        var known = FindGift(evt.GiftId);
        // A known gift that is not yet preferred and appears in the current room joins
        // _seenInRoom, so the next merge makes it preferred.
        if (known is not null && !Snapshot.PreferredIds.Contains(evt.GiftId))
            lock (_observedGate)
                // Bound live room updates to the inspected room. Full discovery remains authoritative.
                if (_roomId > 0 && _seenInRoom.Count < MaxObserved && _seenInRoom.Add(evt.GiftId))
                    MergeObserved();
        // Observation started only to backfill an image absent from the loaded catalogue.
        if (known is not null && evt.ReceivedGiftImage.Length == 0) return;
        // A known gift whose event image matches the stored one, with no coin value or a matching
        // one, adds no sighting.
        if (known?.ImageUrl == evt.ReceivedGiftImage &&
            (evt.CoinsPerGift == 0 || known.Coins == evt.CoinsPerGift)) return;
        string name = LiveOverlayText.Clean(evt.GiftName, 128);
        // With neither name nor image there is nothing to record.
        if (name.Length == 0 && evt.ReceivedGiftImage.Length == 0) return;
        if (name.Length == 0) name = known?.Name ?? evt.GiftId;
        // Event coins win when positive; otherwise the known value is used, so an event with 0 for
        // a gift worth 5 records 5.
        long coins = evt.CoinsPerGift > 0 ? evt.CoinsPerGift : known?.Coins ?? 0;
        // Persisted history preserves the receiver's exact image, including events already seen.
        var sighting = new GiftEntry(evt.GiftId, name, coins, evt.ReceivedGiftImage, 0);
        // Drops, for example, an image URL that is not in canonical form.
        if (!ValidObservation(sighting)) return;
        lock (_observedGate)
        {
            // Records compare by value, so an identical repeat sighting changes nothing and leaves
            // the revision clean.
            if (_observed.TryGetValue(sighting.Id, out var prior) &&
                prior == sighting)
                return;
            // When full and the ID is new, one existing entry is removed: the first key the
            // dictionary yields.
            if (_observed.Count >= MaxObserved && !_observed.ContainsKey(sighting.Id))
                _observed.Remove(_observed.Keys.First());
            _observed[sighting.Id] = sighting;
            if (_roomId > 0 && _seenInRoom.Count < MaxObserved) _seenInRoom.Add(sighting.Id);
            // Marks the set dirty for the next FlushObservedAsync.
            _revision++;
            MergeObserved();
        }
    }

    /// <summary>
    /// Every caller holds _observedGate or runs in the constructor. Layers apply in order of
    /// weight: community, then Thai rows, then room history, then observations.
    /// </summary>
    private void MergeObserved()
    {
        var merged = new Dictionary<string, GiftEntry>(StringComparer.Ordinal);
        foreach (var gift in _community.Gifts) merged[gift.Id] = gift;
        // Community/cache entries cannot invent Thai inventory membership.
        var thaiIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var gift in _thailand.Gifts)
        {
            thaiIds.Add(gift.Id);
            // Keep an allowed community image when the Thai row lacks one.
            string image = gift.ImageUrl;
            // A Thai row whose image is not on the allowed host keeps the community image for the
            // same ID when that one is allowed.
            if (!IsAllowedImage(image) && merged.TryGetValue(gift.Id, out var prior)
                && IsAllowedImage(prior.ImageUrl)) image = prior.ImageUrl;
            merged[gift.Id] = gift with { ImageUrl = image };
        }
        // Room history adds unknown IDs and overrides rows that are in the last room list; a room
        // row without an image keeps the earlier image.
        foreach (var gift in _roomHistory.Values)
            if (!merged.TryGetValue(gift.Id, out var prior) || _lastRoomIds.Contains(gift.Id))
                merged[gift.Id] = gift with
                {
                    ImageUrl = gift.ImageUrl.Length != 0 || prior is null ? gift.ImageUrl : prior.ImageUrl,
                };
        // Taken before observations apply, so families use catalogue names and coins for known IDs
        // and observed data only for new IDs added below.
        var catalogued = new Dictionary<string, GiftEntry>(merged, StringComparer.Ordinal);
        var active = _thailand.ActiveIds?.ToHashSet(StringComparer.Ordinal);
        foreach (var observed in _observed.Values)
        {
            // The catalogue image is kept when the sighting has none, or when it is allowed and
            // matches the sighting's text before the first '~'; otherwise the observed image wins.
            string image = merged.TryGetValue(observed.Id, out var known) &&
                (observed.ImageUrl.Length == 0 ||
                 IsAllowedImage(known.ImageUrl) && known.ImageUrl.Split('~', 2)[0] ==
                 observed.ImageUrl.Split('~', 2)[0])
                ? known.ImageUrl : observed.ImageUrl;
            // For an ID in the last room list or the active Thai list, the catalogue row stays,
            // and only a missing or disallowed image is filled from the sighting.
            if (known is not null && (_lastRoomIds.Contains(observed.Id) || active?.Contains(observed.Id) == true))
                merged[observed.Id] = known with { ImageUrl = IsAllowedImage(known.ImageUrl) ? known.ImageUrl : image };
            else
            {
                // Otherwise the sighting replaces the row, keeping catalogue coins when the
                // sighting has 0.
                long coins = observed.Coins > 0 || known is null ? observed.Coins : known.Coins;
                merged[observed.Id] = observed with { ImageUrl = image, Coins = coins };
            }
        }
        foreach (var gift in merged.Values) catalogued.TryAdd(gift.Id, gift);
        var families = ClassifyGifts(catalogued.Values);
        // The preferred base is the last room list if there is one, else the active Thai IDs, else
        // every Thai ID.
        var preferredBase = _lastRoomIds.Count > 0 ? _lastRoomIds : (active ?? thaiIds);
        var preferred = new HashSet<string>(preferredBase, StringComparer.Ordinal);
        preferred.UnionWith(_seenInRoom.Where(merged.ContainsKey));
        // Variants count once: preferred IDs 1, 2 and 3, with 1 and 2 in one family, give a count
        // of 2.
        int pickerCount = preferred.Select(id => families.TryGetValue(id, out var f) ? f.Ids[0] : id)
            .Distinct(StringComparer.Ordinal).Count();
        var standard = merged.GetValueOrDefault(StandardHeartMe.Id) ?? StandardHeartMe;
        // The heart keeps any merged name and coins but always gets the fixed image.
        merged[StandardHeartMe.Id] = standard with { ImageUrl = StandardHeartMe.ImageUrl };
        // Built from the community snapshot, so its Source and other fields carry through
        // unchanged.
        _snapshot = _community with
        {
            RoomVerified = _inRoom.Count > 0,
            HasRoomList = _lastRoomIds.Count > 0,
            ActiveThaiIds = active ?? new HashSet<string>(),
            PreferredIds = preferred,
            PickerCount = pickerCount,
            Families = families,
            Gifts = merged.Values
                .OrderByDescending(g => _lastRoomIds.Contains(g.Id))
                .ThenByDescending(g => active?.Contains(g.Id) == true)
                .ThenByDescending(g => thaiIds.Contains(g.Id))
                .ThenBy(g => g.Coins).ThenBy(g => g.Name, StringComparer.Ordinal).ToArray(),
        };
    }

    /// <summary>Two non-free rows are variants only when name and diamond value are
    /// identical.</summary>
    private static Dictionary<string, GiftFamily> ClassifyGifts(IEnumerable<GiftEntry> gifts)
    {
        // Names are compared after collapsing whitespace and upper-casing, so "rose  gift" and
        // "Rose Gift" fall in one group when their coins match.
        var families = new Dictionary<string, GiftFamily>(StringComparer.Ordinal);
        foreach (var group in gifts.GroupBy(g => (Name: string.Join(" ",
                     g.Name.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant(),
                 Coins: g.Coins)))
        {
            // Groups with an empty or all-digit name or a value of zero or less are never
            // families.
            if (group.Key.Name.Length == 0 || group.Key.Name.All(char.IsDigit) || group.Key.Coins <= 0) continue;
            var ids = group.Select(g => g.Id).ToArray();
            if (ids.Length < 2) continue;
            var family = new GiftFamily(group.Key.Coins, ids);
            // All IDs in a group share one GiftFamily instance, with IDs in input order, so Ids[0]
            // is the first one met.
            foreach (var id in ids) families[id] = family;
        }
        return families;
    }

    internal bool MatchesGiftVariant(string selectedId, LiveEvent received)
    {
        // Matching relies on both IDs mapping to the same instance; an ID with no variants returns
        // false even when received.GiftId equals it.
        var families = Snapshot.Families;
        return families.TryGetValue(selectedId, out var selected) &&
            families.TryGetValue(received.GiftId, out var actual) &&
            ReferenceEquals(selected, actual) &&
            (received.CoinsPerGift == 0 || selected.Coins == received.CoinsPerGift);
    }

    private void LoadObserved()
    {
        var file = new FileInfo(Path.Combine(_root, "observed-gifts.json"));
        try
        {
            // A link, a missing file or one over 2 MiB is ignored.
            if (!file.Exists || file.LinkTarget is not null || file.Length > 2 * 1024 * 1024) return;
            var loaded = JsonSerializer.Deserialize<GiftEntry[]>(File.ReadAllText(file.FullName));
            // A file holding more entries than the cap is rejected whole; otherwise invalid rows
            // are dropped one by one.
            if (loaded is null || loaded.Length > MaxObserved) return;
            foreach (var gift in loaded.Where(ValidObservation))
                if (gift.Id != StandardHeartMe.Id) _observed[gift.Id] = gift;
            // Runs during construction without the lock and leaves _revision at 0, so loaded data
            // is not seen as dirty.
            MergeObserved();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
    }

    internal async Task FlushObservedAsync(CancellationToken token)
    {
        // One save at a time; a second caller waits for the first to finish.
        await _saveObserved.WaitAsync(token).ConfigureAwait(false);
        try
        {
            GiftEntry[] observed;
            long revision;
            lock (_observedGate)
            {
                // Nothing is written when the set is empty or the current revision is already
                // saved.
                if (_observed.Count == 0 || _revision == _savedRevision) return;
                // The entries are copied under the lock and serialized outside it, so live
                // observation is not blocked by JSON or disk work.
                observed = _observed.Values.ToArray();
                revision = _revision;
            }
            var body = JsonSerializer.SerializeToUtf8Bytes(observed);
            var path = Path.Combine(_root, "observed-gifts.json");
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllBytesAsync(temp, body, token).ConfigureAwait(false);
                lock (_observedGate)
                {
                    // Observation may have advanced while writing. Preserve the newest image facts,
                    // leave the new revision dirty, and let the final drain serialize it.
                    token.ThrowIfCancellationRequested();
                    // If observation advanced during the write, this older copy is dropped and the
                    // revision stays dirty for a later flush.
                    if (revision != _revision) return;
                    File.Move(temp, path, overwrite: true);
                    _savedRevision = revision;
                }
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        finally { _saveObserved.Release(); }
    }

    internal int RoomGiftCount { get { lock (_observedGate) return _inRoom.Count; } }
    internal void SelectRoom(long room)
    {
        lock (_observedGate)
        {
            // Selecting the current room again keeps its room state.
            if (room == _roomId) return;
            _roomId = room;
            // Cancels any in-flight read without holding the catalogue lock across I/O.
            _roomVersion++;
            // The merge is skipped when there is no room state to clear.
            if (_inRoom.Count == 0 && _seenInRoom.Count == 0) return;
            _inRoom.Clear(); _seenInRoom.Clear(); MergeObserved();
        }
    }

    /// <summary>Reconciles one public webcast endpoint; a non-empty list is authoritative.</summary>
    internal Task RefreshRoomAsync(long room, CancellationToken token)
        => RefreshRoomAsync(room, (id, ct) => DownloadAsync(new Uri(
            "https://webcast.tiktok.com/webcast/gift/list/?aid=1988&app_name=tiktok_web&device_platform=web&app_language=en&region=TH&room_id="
            + id.ToString(CultureInfo.InvariantCulture)), 16 * 1024 * 1024, false, ct), token);

    /// <summary>
    /// The fetch delegate takes the room ID, which lets tests supply the body without the network.
    /// </summary>
    internal async Task RefreshRoomAsync(long room, Func<long, CancellationToken, Task<byte[]>> fetch, CancellationToken token)
    {
        long version;
        // Claim the request identity before awaiting. A concurrent SelectRoom must
        // invalidate it even though this method waits below for network/disk I/O.
        lock (_observedGate)
        {
            // Requests for a room other than the selected one, or for room 0 or less, are ignored.
            if (room <= 0 || room != _roomId) return;
            version = ++_roomVersion;
        }
        // The fetch runs outside the lock, so the version check below catches room changes made
        // meanwhile.
        byte[] body = await fetch(room, token).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 48 });
        var root = doc.RootElement;
        // status_code may be absent, but if present it must be the integer 0; data.gifts must
        // exist.
        if (root.ValueKind != JsonValueKind.Object ||
            root.TryGetProperty("status_code", out var sc) && (!sc.TryGetInt32(out int status) || status != 0) ||
            !root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object ||
            !data.TryGetProperty("gifts", out var rows)) throw new ArgumentException("No TikTok gift list.");
        // ParseRows throws on an empty or invalid list, so a failed response never clears the
        // room.
        var fetched = ParseRows(rows);
        if (fetched.Count > 5000) throw new ArgumentException("Room gift list too large.");
        Dictionary<string, GiftEntry> history;
        lock (_observedGate)
        {
            if (version != _roomVersion) return;
            // Merging into a copy leaves the live history untouched until the commit.
            history = new(_roomHistory, StringComparer.Ordinal);
        }
        foreach (var gift in fetched)
        {
            var old = history.GetValueOrDefault(gift.Id);
            // A row without an image keeps the image from earlier history for that ID.
            history[gift.Id] = gift.ImageUrl.Length != 0 || old is null ? gift : gift with { ImageUrl = old.ImageUrl };
        }
        // IDs keep ParseRows order, sorted by coins and then name.
        string[] ids = fetched.Select(g => g.Id).ToArray();
        var payload = JsonSerializer.SerializeToUtf8Bytes(new RoomFile(history.Values.ToList(), ids));
        // Size limits are checked before writing, so an oversized history never replaces the file.
        if (history.Count > 10000 || payload.Length > 4 * 1024 * 1024)
            throw new ArgumentException("Room gift history too large.");
        // Preserve the last verified cache when fetch, validation, or commit fails.
        string path = Path.Combine(_root, "room-catalogue.json");
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temp, payload, token).ConfigureAwait(false);
            lock (_observedGate)
            {
                token.ThrowIfCancellationRequested();
                // A room change during the write abandons this result; the finally removes the
                // temp.
                if (version != _roomVersion) return;
                File.Move(temp, path, overwrite: true);
                // Atomic replacement succeeded: activate historical + current image evidence.
                _roomHistory = history;
                // Two sets are kept because SelectRoom clears _inRoom but leaves _lastRoomIds.
                _inRoom = ids.ToHashSet(StringComparer.Ordinal);
                _lastRoomIds = new HashSet<string>(_inRoom, StringComparer.Ordinal);
                MergeObserved();
            }
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private void LoadRoomHistory()
    {
        var file = new FileInfo(Path.Combine(_root, "room-catalogue.json"));
        // A link, a missing file or one over 4 MiB is ignored.
        if (!file.Exists || file.LinkTarget is not null || file.Length > 4 * 1024 * 1024) return;
        try
        {
            var loaded = JsonSerializer.Deserialize<RoomFile>(File.ReadAllBytes(file.FullName));
            // One invalid row rejects the whole file. LastIds must hold 1 to 5000 IDs, each
            // present among the gifts.
            if (loaded?.Gifts is not { Count: > 0 and <= 10_000 } gifts ||
                gifts.Any(g => g is null || !(g.Name is { Length: > 0 and <= 200 }) ||
                    !(g.Coins is >= 0 and <= 1_000_000) ||
                    !ValidId(g.Id) || g.ImageUrl is null || g.ImageUrl.Length != 0 && !IsAllowedImage(g.ImageUrl)) ||
                loaded.LastIds is not { Length: > 0 and <= 5000 } last) return;
            // Duplicate IDs make ToDictionary throw ArgumentException, which the catch below turns
            // into ignoring the file.
            var index = gifts.ToDictionary(g => g.Id, StringComparer.Ordinal);
            if (last.Any(id => id is null || !index.ContainsKey(id))) return;
            _roomHistory = index;
            // _inRoom stays empty, so RoomVerified is false at startup even when a saved list
            // ranks first.
            _lastRoomIds = last.ToHashSet(StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    /// <summary>
    /// Counts active IDs once a full fetch is known, otherwise every stored row.
    /// </summary>
    public int ThailandCount => _thailand.ActiveIds?.Length ?? _thailand.Gifts.Count;
    /// <summary>
    /// Due when no active list exists, FetchedAt does not parse, or the last fetch is at least one
    /// day old.
    /// </summary>
    internal bool UpdateDue => _thailand.ActiveIds is null ||
        !DateTimeOffset.TryParse(_thailand.FetchedAt, out var checkedAt) ||
        DateTimeOffset.UtcNow - checkedAt >= TimeSpan.FromDays(1);
    private static string RegionalIcon(string id)
        => "https://livefinity.pro/gift-catalog-v1/icons/" + id + ".png";
    /// <summary>
    /// Accepts 1 to 18 ASCII digits with a positive value: "0" fails and "007" passes. Eighteen
    /// digits always fit in a long.
    /// </summary>
    private static bool ValidId(string? id) => id is { Length: > 0 and <= 18 } &&
        id.All(char.IsAsciiDigit) && long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out long value) && value > 0;
    private static bool IsGiftImage(string? id, string? url)
    {
        // Besides the main CDN host, two exact forms on the regional icon host are accepted for a
        // valid ID: the generated icon URL, or a path matching the pattern below with no query or
        // fragment.
        if (IsAllowedImage(url)) return true;
        // Thailand's generated icon is immutable for the verified ID; only this exact octet shape is accepted.
        if (!ValidId(id)) return false;
        if (url == RegionalIcon(id!)) return true;
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
            uri.Port == 443 && uri.IdnHost == "livefinity.pro" && uri.UserInfo.Length == 0 &&
            uri.Query.Length == 0 && uri.Fragment.Length == 0 &&
            Regex.IsMatch(uri.AbsolutePath, @"\A/site-v[0-9]{1,3}/gift-icons/seed-[0-9]{1,18}\.(?:png|webp)\z",
                RegexOptions.CultureInvariant);
    }
    private void LoadThailand()
    {
        // The bundled list is read before the user's file, so the second pass can merge over the
        // first.
        foreach (var path in new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Assets", "gifts-th.json"),
            Path.Combine(_root, "thailand.json"),
        })
        {
            try
            {
                var file = new FileInfo(path);
                if (!file.Exists || file.LinkTarget is not null || file.Length > 2 * 1024 * 1024) continue;
                var loaded = JsonSerializer.Deserialize<ThailandList>(File.ReadAllText(path));
                if (loaded is not { Region: "TH", Gifts.Count: > 0 and <= 5000 }) continue;
                var seen = new HashSet<string>(StringComparer.Ordinal);
                // One invalid row, repeated ID or unaccepted image skips the whole file.
                if (!loaded.Gifts.All(g => g is not null && g.Name is { Length: > 0 and <= 200 } &&
                    g.Coins is >= 0 and <= 1_000_000 && ValidId(g.Id) && seen.Add(g.Id) && IsGiftImage(g.Id, g.ImageUrl)))
                    continue;
                // Starts from the rows already loaded: none on the first pass, the bundled rows on
                // the second.
                var byId = _thailand.Gifts.ToDictionary(g => g.Id, StringComparer.Ordinal);
                if (loaded.ActiveIds is not null)
                {
                    // A present ActiveIds must be non-empty, distinct, no longer than the gift
                    // list, and contain only IDs from it.
                    if (loaded.ActiveIds.Length == 0 || loaded.ActiveIds.Length > seen.Count ||
                        loaded.ActiveIds.Distinct(StringComparer.Ordinal).Count() != loaded.ActiveIds.Length ||
                        loaded.ActiveIds.Any(id => id is null || !seen.Contains(id))) continue;
                }

                // The app artifact is dated; disk may already contain a fresher verified update.
                bool artifactIsNewer = loaded.ActiveIds is not null &&
                    DateTimeOffset.TryParse(loaded.FetchedAt, out var loadedAt) &&
                    (!DateTimeOffset.TryParse(_thailand.FetchedAt, out var currentAt) || loadedAt >= currentAt);
                // A newer file overwrites matching rows and brings its own FetchedAt and
                // ActiveIds; an older one only adds IDs not yet present.
                foreach (var gift in loaded.Gifts)
                    if (artifactIsNewer || !byId.ContainsKey(gift.Id)) byId[gift.Id] = gift;
                _thailand = (artifactIsNewer ? loaded : _thailand) with { Gifts = byId.Values.ToList() };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        }
    }

    internal static async Task<List<GiftEntry>> FetchActiveThailandAsync(
        Func<int, CancellationToken, Task<byte[]>> fetch, CancellationToken token)
    {
        // The total is unknown until the first page reports it.
        int total = -1;
        var entries = new Dictionary<string, GiftEntry>(StringComparer.Ordinal);
        // With a total of 100, pages are fetched at offsets 0, 48 and 96.
        for (int offset = 0; total < 0 || offset < total; offset += 48)
        {
            using var doc = JsonDocument.Parse(await fetch(offset, token).ConfigureAwait(false),
                new JsonDocumentOptions { MaxDepth = 12 });
            var root = doc.RootElement;
            // Each page must echo platform and offset and report the same total of 1 to 5000, with
            // exactly min(48, total - offset) items, so the pages above hold 48, 48 and 4.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("platform", out var platform) || platform.GetString() != "tiktok" ||
                !root.TryGetProperty("offset", out var responseOffset) ||
                !responseOffset.TryGetInt32(out int returnedOffset) || returnedOffset != offset ||
                !root.TryGetProperty("total", out var reportedTotal) ||
                !reportedTotal.TryGetInt32(out int reported) || reported is < 1 or > 5000 ||
                total >= 0 && total != reported ||
                !root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array ||
                items.GetArrayLength() != Math.Min(48, reported - offset))
                throw new ArgumentException("Incomplete Thai gift catalogue.");
            total = reported;
            foreach (var row in items.EnumerateArray())
            {
                // A row missing a field, with a value outside 0 to 1,000,000, or not marked
                // unretired, fails the whole fetch.
                if (!row.TryGetProperty("id", out var idElement) ||
                    !row.TryGetProperty("name", out var nameElement) ||
                    !row.TryGetProperty("value", out var valueElement) ||
                    !valueElement.TryGetInt64(out long value) || value is < 0 or > 1_000_000 ||
                    !row.TryGetProperty("retired", out var retired) ||
                    retired.ValueKind != JsonValueKind.False)
                    throw new ArgumentException("Invalid Thai gift row.");
                string id = idElement.ValueKind == JsonValueKind.String ? idElement.GetString()!
                    : idElement.GetRawText();
                // The name is cleaned and cut to 200 characters; an empty result fails the fetch.
                if (!ValidId(id) ||
                    LiveOverlayText.Clean(nameElement.GetString(), 200) is not { Length: > 0 } name)
                    throw new ArgumentException("Invalid Thai gift identity.");
                // A missing, overlong or disallowed image falls back to the generated regional
                // icon for the ID.
                if (!row.TryGetProperty("image", out var imageElement) ||
                    imageElement.ValueKind != JsonValueKind.String ||
                    imageElement.GetString() is not { Length: > 0 and <= 2048 } image ||
                    !IsAllowedImage(image))
                    image = RegionalIcon(id);
                // An ID repeated on any page fails the whole fetch.
                if (!entries.TryAdd(id, new GiftEntry(id, name, value, image, 0)))
                    throw new ArgumentException("Repeated Thai gift ID.");
            }
        }
        return entries.Values.ToList();
    }
}
