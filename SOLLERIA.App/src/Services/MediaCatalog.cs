/*
 * Keeps imported media in an "assets" folder under the given root, named by content hash, and
 * hands out "solleria-media:v1/" reference strings for it. ImportCore copies a local file to a
 * temporary file while hashing it, then moves it to its hash-based name; ResolveManaged checks
 * that a stored copy still exists and registers its path. Resolve accepts either a reference or a
 * raw path, and reuses earlier imports through a cache keyed by path, length and write time.
 * TryGet serves only ids registered by earlier resolves or imports on the same instance.
 * Downloaded sounds are checked against their expected byte count and SHA-256 before they are
 * moved into the store.
 */
namespace SOLLERIA.App.Services;

public sealed class MediaCatalog
{
    public const string ReferencePrefix = "solleria-media:v1/";
    private const long MaxBytes = 200L * 1024 * 1024;
    private const int MaxDisplayName = 80, MaxReferenceLength = 1024;
    private const int MaxRawCache = 256;
    private const string UnsupportedMessage = "Choose a supported local image, video or sound under 200 MB.";
    /// <summary>
    /// The display name is the sound's name plus its extension, passed through CleanDisplayName.
    /// </summary>
    private static string SoundReference(SOLLERIA.Core.OnlineSound sound) => FormatReference(new(sound.Sha256, sound.Extension, CleanDisplayName(sound.Name + sound.Extension, sound.Extension)));

    /// <summary>
    /// Returns null rather than throwing when the record is invalid, the file is absent or a link,
    /// or its length differs. The length check comes first, so a file of the wrong size is never
    /// hashed. Otherwise the whole file is hashed and compared case-insensitively with the expected
    /// digest.
    /// </summary>
    internal async Task<string?> GetCachedSoundAsync(SOLLERIA.Core.OnlineSound sound, CancellationToken cancellation)
    {
        if (!sound.IsValid) return null;
        var path = Path.Combine(_root, sound.Id);
        var info = new FileInfo(path);
        if (!info.Exists || info.Length != sound.Bytes || info.LinkTarget is not null) return null;
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81_920, FileOptions.Asynchronous);
        return Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(input, cancellation)).Equals(sound.Sha256, StringComparison.OrdinalIgnoreCase) ? SoundReference(sound) : null;
    }

    /// <summary>
    /// Streams into a uniquely named temporary file and moves it over sound.Id only after both
    /// length and digest match. The finally block removes the temporary file whether the download
    /// succeeded, failed or was cancelled.
    /// </summary>
    internal async Task<string> SaveDownloadedSoundAsync(SOLLERIA.Core.OnlineSound sound, Stream source, CancellationToken cancellation)
    {
        if (!sound.IsValid) throw new InvalidDataException("Invalid sound record.");
        Directory.CreateDirectory(_root);
        var path = Path.Combine(_root, sound.Id);
        var temporary = Path.Combine(_root, ".sound-download-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920, FileOptions.Asynchronous))
            {
                var buffer = new byte[81_920];
                int total = 0;
                while (true)
                {
                    var read = await source.ReadAsync(buffer, cancellation);
                    if (read == 0) break;
                    total += read;
                    // Stops as soon as the download passes its declared size, so an oversized
                    // stream is never read to its end.
                    if (total > sound.Bytes) throw new InvalidDataException("Audio size exceeds its manifest.");
                    sha.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
                }
                if (total != sound.Bytes || !Convert.ToHexString(sha.GetHashAndReset()).Equals(sound.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Audio digest or length mismatch.");
            }
            // Cancellation is checked once more here, so a cancelled download never replaces the
            // stored file.
            cancellation.ThrowIfCancellationRequested();
            File.Move(temporary, path, true);
            return SoundReference(sound);
        }
        finally { File.Delete(temporary); }
    }

    /// <summary>
    /// Builds a semicolon-joined pattern list, such as "*.mp3;*.wav;*.ogg" for Audio. Kinds without
    /// a media type give an empty string.
    /// </summary>
    internal static string ActionMediaMask(SOLLERIA.Core.ActionKind kind) => string.Join(';', Types.Where(entry => MatchesActionType(kind, entry.Value)).Select(entry => "*" + entry.Key));
    internal static bool IsActionMedia(SOLLERIA.Core.ActionKind kind, string name)
    {
        // Accepts either a reference string or a plain file name. Types matches extensions
        // case-insensitively.
        var extension = TryParseReference(name, out var reference) ? reference!.Extension : Path.GetExtension(name);
        return Types.TryGetValue(extension, out var type) && MatchesActionType(kind, type);
    }
    private static bool MatchesActionType(SOLLERIA.Core.ActionKind kind, string type) => kind switch
    {
        SOLLERIA.Core.ActionKind.Image => type.StartsWith("image/", StringComparison.Ordinal),
        SOLLERIA.Core.ActionKind.Audio => type.StartsWith("audio/", StringComparison.Ordinal),
        SOLLERIA.Core.ActionKind.Video => type.StartsWith("video/", StringComparison.Ordinal),
        _ => false
    };

    /// <summary>
    /// The default opener uses CreateNew, so a clash on the temporary file name fails instead of
    /// truncating an existing file.
    /// </summary>
    public MediaCatalog(string root) : this(root, path => new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920)) { }

    private readonly string _root;
    /// <summary>
    /// Maps hashes and asset ids to files on disk. ImportCore and ResolveManaged fill it, and
    /// TryGet reads it.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _paths = new();
    /// <summary>
    /// Keyed by full raw path, with the length and write time seen when that path was imported.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, RawEntry> _rawCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps raw paths that no longer exist to references recorded by RememberMigration.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, MediaReference> _migrated = new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<string, FileStream> _openStagingFile;

    internal MediaCatalog(string root, Func<string, FileStream> openStagingFile)
    {
        _root = Path.Combine(root, "assets");
        Directory.CreateDirectory(_root);
        _openStagingFile = openStagingFile;
    }

    /// <summary>
    /// Only an IOException whose HResult equals one of the two listed codes counts.
    /// </summary>
    internal static bool IsDiskFull(Exception exception) => exception is IOException && exception.HResult is unchecked((int)0x80070070) or unchecked((int)0x80070027);

    public string Import(string filename) => ImportCore(filename, CancellationToken.None).Hash;
    public string ImportReference(string filename, CancellationToken cancellationToken = default)
    {
        // An existing reference is returned unchanged, but only after it parses and its stored
        // copy is found.
        if (IsReferenceLike(filename)) { ResolveManaged(ParseOrThrow(filename)); return filename; }
        return FormatReference(ImportCore(filename, cancellationToken));
    }

    public string Resolve(string stored, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (IsReferenceLike(stored)) return ResolveManaged(ParseOrThrow(stored));
        if (string.IsNullOrWhiteSpace(stored)) throw new ArgumentException(UnsupportedMessage);
        var full = Path.GetFullPath(stored);
        var raw = new FileInfo(full);
        if (!raw.Exists)
            return _migrated.TryGetValue(full, out var migrated)
                ? ResolveManaged(migrated)
                : throw new ArgumentException("The original media file is missing and has no imported copy. Choose the file again.");
        // The cached import is reused only when the file's length and write time are unchanged and
        // the path is not a link. If its stored copy has gone, the entry is dropped and the file
        // is imported again.
        if (_rawCache.TryGetValue(full, out var cached) && cached.Length == raw.Length && cached.WriteTimeUtc == raw.LastWriteTimeUtc && raw.LinkTarget is null)
        {
            try { return ResolveManaged(cached.Reference); }
            catch (ArgumentException) { _rawCache.TryRemove(full, out _); }
        }
        // Length and time come from the same snapshot that was checked above, so a file changed
        // during the copy will not match on the next call.
        var length = raw.Length;
        var write = raw.LastWriteTimeUtc;
        var imported = ImportCore(full, cancellationToken);
        // When the cache is full it is emptied all at once, not trimmed entry by entry.
        if (_rawCache.Count >= MaxRawCache) _rawCache.Clear();
        _rawCache[full] = new(length, write, imported);
        return imported.AssetId;
    }

    public void RememberMigration(string rawPath, string reference)
    {
        // Relative paths and malformed references are ignored without an error.
        if (Path.IsPathFullyQualified(rawPath) && TryParseReference(reference, out var parsed)) _migrated[Path.GetFullPath(rawPath)] = parsed!;
    }

    public bool TryGet(string id, out string filename, out string contentType)
    {
        filename = "";
        contentType = "";
        // Only ids already registered on this instance are served. The file is rechecked on every
        // call, because it may have been deleted or replaced since then.
        if (!IsAssetId(id) || !_paths.TryGetValue(id, out var path)) return false;
        var info = new FileInfo(path);
        if (!info.Exists || info.LinkTarget is not null || info.Length > MaxBytes) return false;
        filename = path;
        contentType = Types[Path.GetExtension(path)];
        return true;
    }

    internal IEnumerable<string> StoredVideoCopies()
    {
        foreach (var file in Directory.EnumerateFiles(_root, "*", SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileName(file);
            var extension = Path.GetExtension(name);
            // The extension test is case-sensitive, so a file ending in ".MP4" is skipped. Each
            // reference gets the generic display name "video" plus its extension.
            if ((extension is ".mp4" or ".webm") && IsAssetId(name))
                yield return FormatReference(new(name[..64], extension, "video" + extension));
        }
    }

    /// <summary>
    /// The file a stored value shows: a managed copy for a reference, else the path itself.
    /// </summary>
    public MediaPreviewFile InspectPreview(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return new(MediaPreviewState.Missing);
        if (TryParseReference(stored, out var reference)) return PreviewOf(Path.Combine(_root, reference!.AssetId));
        try { return IsReferenceLike(stored) ? new(MediaPreviewState.Missing) : PreviewOf(Path.GetFullPath(stored)); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or IOException)
        { return new(MediaPreviewState.Missing); }
    }

    /// <summary>
    /// Deletes a retired video copy; false when it could not be deleted and should be tried again.
    /// </summary>
    internal bool ReclaimVideoCopy(string stored)
    {
        if (!TryParseReference(stored, out var reference)) return false;
        try
        {
            File.Delete(Path.Combine(_root, reference!.AssetId));
            _paths.TryRemove(reference.AssetId, out _);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
    }

    private static MediaPreviewFile PreviewOf(string path)
    {
        var info = new FileInfo(path);
        // Returns a Ready state with the full path, or a Missing state with an empty path.
        return info.Exists && info.LinkTarget is null && info.Length <= MaxBytes && Types.ContainsKey(info.Extension) ? new(MediaPreviewState.Ready, info.FullName) : new(MediaPreviewState.Missing, "");
    }
    public static bool IsReferenceLike(string? value) => value is not null && value.StartsWith("solleria-media:", StringComparison.OrdinalIgnoreCase);
    public static bool TryParseReference(string? value, out MediaReference? reference)
    {
        reference = null;
        // The expected form is the prefix, 64 lowercase hex digits, a lowercase supported
        // extension, a slash and the escaped display name, e.g. "solleria-media:v1/" + hash +
        // ".png/cat.png".
        if (value is null || value.Length > MaxReferenceLength || !value.StartsWith(ReferencePrefix, StringComparison.Ordinal)) return false;
        var body = value[ReferencePrefix.Length..];
        var slash = body.IndexOf('/');
        // The slash must sit at index 66 or later, which leaves at least two characters of
        // extension after the 64-digit hash.
        if (slash <= 65) return false;
        var id = body[..64];
        var extension = body[64..slash];
        var encodedName = body[(slash + 1)..];
        if (!id.All(IsLowerHex) || extension != extension.ToLowerInvariant() || !Types.ContainsKey(extension)) return false;
        string name;
        try { name = Uri.UnescapeDataString(encodedName); }
        catch (Exception exception) when (exception is ArgumentException || exception is FormatException) { return false; }
        // Only the canonical form is accepted: the name must already be cleaned, and escaping it
        // again must give back exactly the encoded text. Two spellings therefore never refer to
        // the same file.
        if (name.Length == 0 || CleanDisplayName(name, extension) != name || Uri.EscapeDataString(name) != encodedName) return false;
        reference = new(id, extension, name);
        return true;
    }
    private static MediaReference ParseOrThrow(string value) => TryParseReference(value, out var reference) ? reference! : throw new ArgumentException("The saved media reference is invalid. Choose the file again.");
    private static string FormatReference(MediaReference reference) => ReferencePrefix + reference.AssetId + "/" + Uri.EscapeDataString(reference.DisplayName);
    private static bool IsLowerHex(char c) => c is >= '0' and <= '9' or >= 'a' and <= 'f';
    private static bool IsAssetId(string id)
    {
        // Accepts 64 lowercase hex digits, optionally followed by a lowercase supported extension.
        if (id.Length < 64 || !id[..64].All(IsLowerHex)) return false;
        if (id.Length == 64) return true;
        var extension = id[64..];
        return extension == extension.ToLowerInvariant() && Types.ContainsKey(extension);
    }

    private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".webp"] = "image/webp", [".gif"] = "image/gif",
        [".mp4"] = "video/mp4", [".webm"] = "video/webm", [".mp3"] = "audio/mpeg", [".wav"] = "audio/wav", [".ogg"] = "audio/ogg"
    };

    /// <summary>
    /// Keeps only the last path segment. Well-formed surrogate pairs are kept, while lone
    /// surrogates, slashes, control characters and format characters become '_'. An empty result
    /// falls back to "media" plus the given extension.
    /// </summary>
    private static string CleanDisplayName(string value, string extension)
    {
        var raw = Path.GetFileName(value);
        var cleaned = new System.Text.StringBuilder(raw.Length);
        for (var index = 0; index < raw.Length; index++)
        {
            var character = raw[index];
            if (char.IsHighSurrogate(character) && index + 1 < raw.Length && char.IsLowSurrogate(raw[index + 1]))
            {
                cleaned.Append(character).Append(raw[++index]);
                continue;
            }
            var category = char.GetUnicodeCategory(character);
            var unsafeCharacter = char.IsSurrogate(character) || character == '/' || character == '\\' || category == System.Globalization.UnicodeCategory.Control || category == System.Globalization.UnicodeCategory.Format;
            cleaned.Append(unsafeCharacter ? '_' : character);
        }
        var name = cleaned.ToString().Trim();
        if (name.Length == 0) return "media" + extension;
        if (name.Length <= MaxDisplayName) return name;
        // When shortening, the name's own extension is kept. A 100-character "….png" keeps a
        // 76-character stem plus ".png". The limit moves back one place so that a surrogate pair
        // is not split.
        var suffix = Path.GetExtension(name);
        if (suffix.Length >= MaxDisplayName) suffix = "";
        var maximumStem = MaxDisplayName - suffix.Length;
        if (char.IsHighSurrogate(name[maximumStem - 1])) maximumStem--;
        return name[..maximumStem].TrimEnd() + suffix;
    }

    private string ResolveManaged(MediaReference reference)
    {
        var path = Path.Combine(_root, reference.AssetId);
        var info = new FileInfo(path);
        // A missing file, a link or an oversized file is reported as an ArgumentException, which
        // Resolve uses to drop stale cache entries.
        if (!info.Exists || info.LinkTarget is not null || info.Length > MaxBytes) throw new ArgumentException("The imported media file is missing from SOLLERIA storage. Choose the file again.");
        _paths[reference.AssetId] = path;
        return reference.AssetId;
    }

    private MediaReference ImportCore(string filename, CancellationToken cancellationToken)
    {
        var info = new FileInfo(filename);
        var extension = info.Extension.ToLowerInvariant();
        // The extension is lowercased here, so the stored name and the reference always use
        // lowercase extensions.
        if (!info.Exists || info.LinkTarget is not null || !Types.ContainsKey(extension) || info.Length > MaxBytes) throw new ArgumentException(UnsupportedMessage);
        var temp = Path.Combine(_root, ".import-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            string hash;
            long length = 0;
            using (var input = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 81_920, FileOptions.SequentialScan))
            using (var output = _openStagingFile(temp))
            using (var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256))
            {
                var buffer = new byte[81_920];
                int read;
                // The size limit is checked again while copying, because the file may grow after
                // the check above.
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    length += read;
                    if (length > MaxBytes) throw new ArgumentException(UnsupportedMessage);
                    sha.AppendData(buffer, 0, read);
                    output.Write(buffer, 0, read);
                }
                // Flush(true) writes the data through to disk before the file is moved into place.
                output.Flush(true);
                hash = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
            }
            var path = Path.Combine(_root, hash + extension);
            // If identical content of the same length is already stored, the new copy is not moved
            // in and is deleted in the finally block.
            if (!IsIntact(path, length))
            {
                // When the move fails with an I/O or access error, the import still succeeds if an
                // intact file of the right length has since appeared at the target.
                try { File.Move(temp, path, true); }
                catch (Exception exception) when ((exception is IOException or UnauthorizedAccessException) && IsIntact(path, length)) { }
            }
            var reference = new MediaReference(hash, extension, CleanDisplayName(info.Name, extension));
            // The path is registered under both the bare hash and the asset id, so TryGet finds it
            // by either.
            _paths[hash] = path;
            _paths[reference.AssetId] = path;
            return reference;
        }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { } }
    }

    /// <summary>
    /// Only existence, not being a link, and length are checked; the content is not hashed again.
    /// </summary>
    private static bool IsIntact(string path, long length)
    {
        var info = new FileInfo(path);
        return info.Exists && info.LinkTarget is null && info.Length == length;
    }

    private sealed record RawEntry(long Length, DateTime WriteTimeUtc, MediaReference Reference);
}
