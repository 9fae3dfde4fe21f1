/*
 * Exports and imports password-protected ZIP backups of projects and their media assets. Capture
 * takes a snapshot under the gameplay lock and strips passwords, executable paths and the profile
 * keys. Export rewrites every media reference to an asset id through Collect, then writes an
 * AES-256 archive with the manifest and each hash-checked asset. Import is split up: Prepare
 * validates the archive and extracts its media to a temporary stage, InstallMedia moves staged
 * assets into the store, and RestoreProjects appends the projects and saves. Disposing the
 * PreparedBackup deletes the stage.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ICSharpCode.SharpZipLib.Zip;
using SOLLERIA.Core;

namespace SOLLERIA.App.Services;

public sealed class PreparedBackup : IDisposable
{
    internal string Stage { get; init; } = "";
    public required PortableManifest Manifest { get; init; }
    public required int AssetCount { get; init; }

    public void Dispose()
    {
        // Deletes the staged media extracted by Prepare, with all its contents.
        if (Directory.Exists(Stage)) Directory.Delete(Stage, true);
    }
}
public static class PortableBackup
{
    private const int MaxProjects = 256;
    private const int MaxFiles = 8192;
    /// <summary>
    /// 32 MiB manifest, 200 MiB per asset and 32 GiB in total.
    /// </summary>
    private const int ManifestLimit = 32 * 1024 * 1024;
    private const long MediaLimit = 200L * 1024 * 1024, TotalLimit = 32L * 1024 * 1024 * 1024;
    private const string ManifestName = "studio.json";

    public static PortableManifest Capture(StudioRuntime runtime, bool all)
    {
        PortableManifest result = new();
        runtime.Gameplay.WithLock(() =>
        {
            GameProjects.Capture(runtime.Document);
            result.Projects = GameProjects.Copy(
                runtime.Projects.Where(p => all || p.Id == runtime.ActiveProjectId).ToList());
            if (all) result.Countdown = runtime.Document.Countdown.Normalized();
        });
        // Runs after the lock is released, on the projects placed in the snapshot.
        foreach (var project in result.Projects) StripMachineConnections(project);
        var json = JsonSerializer.Serialize(result, ProfileStore.JsonOptions);
        // Each key's text is removed wherever it appears in the JSON, ignoring case, and the
        // result is parsed back into a new manifest.
        foreach (var key in new[] { runtime.Document.ReadKey, runtime.Document.WriteKey })
            if (!string.IsNullOrEmpty(key)) json = json.Replace(key, "", StringComparison.OrdinalIgnoreCase);
        return JsonSerializer.Deserialize<PortableManifest>(json, ProfileStore.JsonOptions)!;
    }

    private static void StripMachineConnections(GameProject p)
    {
        p.Configuration.Settings.ObsPassword = "";
        p.Configuration.Settings.RconPassword = "";
        foreach (var game in p.Games) game.Executable = "";
    }

    /// <summary>
    /// Validates a manifest and rewrites every media field in place through normalize, returning
    /// the distinct asset ids it refers to. Blank fields become empty strings, and any value that
    /// does not parse as a catalog reference throws. It requires version 1, between 1 and 256
    /// projects, and non-null collections on each project. It stops at 8192 distinct assets.
    /// </summary>
    private static HashSet<string> Collect(PortableManifest document, Func<string, string> normalize)
    {
        if (document.Version != 1 || document.Projects is not { Count: > 0 and <= MaxProjects }) throw new InvalidDataException();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        string Use(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            var portable = normalize(raw);
            if (!MediaCatalog.TryParseReference(portable, out var media)) throw new InvalidDataException();
            ids.Add(media.AssetId);
            if (ids.Count > MaxFiles) throw new InvalidDataException();
            return portable;
        }
        foreach (var project in document.Projects)
        {
            if (project is not { Configuration.Actions: { } actions, Configuration.Settings: { } settings, Soundboard.Pads: { } pads, Games: { } games, GameConfigurations: { } configurations, LiveOverlays: { } overlays, Overlays: { } screens, Rehearsal: { } rehearsal })
                throw new InvalidDataException();
            project.Name = GameProjects.ValidName(project.Name);
            foreach (var action in actions.SelectMany(a => a.Steps)) action.MediaPath = Use(action.MediaPath);
            if (project.GiftSounds?.Rules is { } rules)
                for (var i = 0; i < rules.Count; i++) if (rules[i] is { } rule) rules[i] = rule with { Media = Use(rule.Media) };
            for (var i = 0; i < pads.Count; i++) pads[i] = pads[i] with { File = Use(pads[i].File) };
            if (project.ImageDraft is { } draft)
                foreach (var layer in draft.Layers) layer.Media = Use(layer.Media);
            StripMachineConnections(project);
        }
        return ids;
    }
    private static void CopyChecked(Stream input, Stream output, long limit, string? expectedHash = null)
    {
        // Hashing is done only when an expected digest is given.
        using var hash = expectedHash is null ? null : IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[80 * 1024];
        long total = 0;
        int count;
        while ((count = input.Read(buffer)) > 0)
        {
            // The running total is checked before writing, so an oversized stream throws without
            // writing its extra chunk.
            if ((total += count) > limit) throw new InvalidDataException();
            hash?.AppendData(buffer, 0, count);
            output.Write(buffer, 0, count);
        }
        // The digest is compared as hex text, ignoring case.
        if (hash is not null && !Convert.ToHexString(hash.GetHashAndReset()).Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException();
    }
    public static void Export(StudioRuntime runtime, PortableManifest snapshot, string file, string password)
    {
        if (password.Length < 8) throw new ArgumentException("password");
        // Turns plain file paths into catalog references by importing the previewed file, so the
        // snapshot written below contains only references.
        var ids = Collect(snapshot, raw =>
        {
            if (MediaCatalog.TryParseReference(raw, out _)) return raw;
            var preview = runtime.Media.InspectPreview(raw);
            if (preview.State != MediaPreviewState.Ready || preview.Path is null)
                throw new FileNotFoundException();
            return runtime.Media.ImportReference(preview.Path);
        });
        var manifest = JsonSerializer.SerializeToUtf8Bytes(snapshot, ProfileStore.JsonOptions);
        if (manifest.Length > ManifestLimit) throw new InvalidDataException();
        // The temporary file sits beside the target so the final move stays on the same volume.
        var temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file))!, ".mz-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (ZipOutputStream zip = new(new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { Password = password })
            {
                zip.SetLevel(1);
                zip.PutNextEntry(new(ManifestName) { AESKeySize = 256 });
                zip.Write(manifest);
                zip.CloseEntry();
                long total = manifest.Length;
                // Assets are written in ordinal order, with links, missing files and size-limit
                // overruns rejected before they are read.
                foreach (var name in ids.Order(StringComparer.Ordinal))
                {
                    var info = new FileInfo(Path.Combine(runtime.Store.DirectoryPath, "assets", name));
                    if (!info.Exists || info.LinkTarget is not null || info.Length > MediaLimit || (total += info.Length) > TotalLimit) throw new IOException();
                    using var input = info.OpenRead();
                    zip.PutNextEntry(new("media/" + name) { AESKeySize = 256 });
                    // The first 64 characters of an asset name serve as its expected SHA-256 hex
                    // digest.
                    CopyChecked(input, zip, MediaLimit, name[..64]);
                    zip.CloseEntry();
                }
                zip.Finish();
            }
            // Replaces any existing target only after the archive is complete; the finally block
            // removes a leftover partial file.
            File.Move(temp, file, true);
        }
        finally
        {
            File.Delete(temp);
        }
    }
    public static PreparedBackup Prepare(string file, string password)
    {
        var stage = Directory.CreateTempSubdirectory("mz-import-").FullName;
        try
        {
            // Rejects an oversized archive before it is opened.
            if (new FileInfo(file).Length > TotalLimit + ManifestLimit) throw new InvalidDataException();
            using ZipFile zip = new(file) { Password = password };
            // One manifest plus up to MaxFiles assets.
            if (zip.Count is < 1 or > MaxFiles + 1) throw new InvalidDataException();
            Dictionary<string, ZipEntry> entries = new(StringComparer.Ordinal);
            long total = 0;
            foreach (ZipEntry entry in zip)
            {
                // Each entry must be a file with 256-bit AES and a known size within the asset
                // limit, and names must be unique.
                if (!entry.IsFile || entry.AESKeySize != 256 || entry.Size is < 0 or > MediaLimit)
                    throw new InvalidDataException();
                if ((total += entry.Size) > TotalLimit || !entries.TryAdd(entry.Name, entry))
                    throw new InvalidDataException();
            }
            if (!entries.Remove(ManifestName, out var manifestEntry) || manifestEntry.Size > ManifestLimit)
                throw new InvalidDataException();
            using MemoryStream bytes = new();
            using (var stream = zip.GetInputStream(manifestEntry))
                CopyChecked(stream, bytes, manifestEntry.Size);
            bytes.Position = 0;
            var parsed = JsonSerializer.Deserialize<PortableManifest>(bytes, ProfileStore.JsonOptions) ?? throw new InvalidDataException();
            // The identity normalizer means every media field must already be a catalog reference.
            var required = Collect(parsed, value => value);
            // With each required asset looked up below, an equal count means the archive holds no
            // extra entries.
            if (entries.Count != required.Count) throw new InvalidDataException();
            foreach (var name in required)
            {
                if (!entries.TryGetValue("media/" + name, out var entry)) throw new InvalidDataException();
                using var input = zip.GetInputStream(entry);
                using FileStream output = new(Path.Combine(stage, name), FileMode.CreateNew);
                CopyChecked(input, output, entry.Size, name[..64]);
            }
            // Ownership of the stage passes to the returned object; on any failure the catch
            // deletes it.
            return new PreparedBackup { Manifest = parsed, Stage = stage, AssetCount = required.Count };
        }
        catch
        {
            Directory.Delete(stage, true);
            throw;
        }
    }

    public static void InstallMedia(StudioRuntime runtime, PreparedBackup staged)
    {
        foreach (var file in Directory.EnumerateFiles(staged.Stage))
        {
            var expected = Path.GetFileName(file);
            var installed = new FileInfo(Path.Combine(runtime.Store.DirectoryPath, "assets", expected));
            if (installed.Exists)
            {
                // An existing asset must be a regular file whose content matches the digest in its
                // name; otherwise the staged file is imported.
                if (installed.LinkTarget is not null) throw new InvalidDataException();
                using var input = installed.OpenRead();
                CopyChecked(input, Stream.Null, MediaLimit, expected[..64]);
            }
            else runtime.Media.ImportReference(file);
        }
    }

    /// <summary>
    /// Appends imported projects under the gameplay lock, each with a new id and a name unique
    /// among existing and imported projects, ignoring case.
    /// </summary>
    public static IReadOnlyList<GameProject> RestoreProjects(StudioRuntime runtime, PreparedBackup prepared, bool bringTimer)
    {
        var data = prepared.Manifest;
        List<GameProject> imported = [];
        runtime.Gameplay.WithLock(() =>
        {
            var old = runtime.Document.Projects;
            var oldCountdown = runtime.Document.Countdown;
            // Builds a new list so the old one stays intact for rollback.
            var list = new List<GameProject>(old);
            var names = list.Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var source in data.Projects)
            {
                var clone = GameProjects.Copy(source);
                clone.Id = Guid.NewGuid().ToString("N");
                var baseName = clone.Name;
                for (var n = 2; !names.Add(clone.Name); n++)
                    clone.Name = baseName[..Math.Min(baseName.Length, 72)] + " (" + n + ")";
                list.Add(clone);
                imported.Add(clone);
            }
            runtime.Document.Projects = list;
            if (bringTimer && data.Countdown is not null) runtime.Document.Countdown = data.Countdown.Normalized();
            try { runtime.Store.Save(runtime.Document); }
            catch { runtime.Document.Projects = old; runtime.Document.Countdown = oldCountdown; throw; }
            // The countdown is applied to the runtime only after the save succeeds.
            if (bringTimer && data.Countdown is not null) runtime.Countdown.Configure(runtime.Document.Countdown);
        });
        return imported;
    }
}
