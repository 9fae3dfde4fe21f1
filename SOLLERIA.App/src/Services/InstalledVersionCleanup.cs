/*
 * Deletes older installed version folders beside the running one, but only when the current-user
 * uninstall entry names a well-formed three-part version, that version's folder is the directory
 * the app is running from, and its icon is that folder's existing SOLLERIA.exe. Run checks these
 * facts and hands off to Prune, which removes each sibling folder whose name parses as a lower
 * version and that holds both SOLLERIA.exe and update.json. Every step refuses reparse points, so
 * a link cannot lead deletion outside the install tree. Any failure leaves files untouched.
 */
using System.IO;
using Microsoft.Win32;

namespace SOLLERIA.App.Services;

internal static class InstalledVersionCleanup
{
    internal static void Run(string applicationDirectory)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SOLLERIA");
            // Each missing, non-string or relative value ends the run silently, so a partial or
            // hand-edited entry never causes deletion.
            if (key?.GetValue("InstallLocation") is not string installLocation ||
                key.GetValue("DisplayVersion") is not string displayVersion ||
                key.GetValue("DisplayIcon") is not string icon ||
                !TryVersion(displayVersion, out var current) ||
                !Path.IsPathFullyQualified(installLocation) ||
                !Path.IsPathFullyQualified(icon))
            {
                return;
            }

            var versions = Path.GetFullPath(Path.Combine(installLocation, "versions"));
            var registeredApp = Path.GetFullPath(Path.Combine(versions, displayVersion));
            // GetFullPath keeps a trailing separator on the running directory, while registeredApp
            // comes from Combine without one, so the separator is trimmed before comparing.
            if (!string.Equals(
                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(applicationDirectory)),
                    registeredApp,
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(
                    Path.GetFullPath(icon),
                    Path.Combine(registeredApp, "SOLLERIA.exe"),
                    StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(icon) || !HasOrdinaryAncestors(versions) || !IsOrdinaryDirectory(registeredApp))
            {
                return;
            }

            // Failures listed in the catch below are swallowed, making cleanup best effort and
            // never fatal to startup.
            Prune(versions, current);
        }
        catch (Exception exception) when (
            exception is ArgumentException or IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
    }

    internal static void Prune(string root, Version current)
    {
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (!IsOrdinaryDirectory(root))
        {
            return;
        }

        foreach (var candidate in Directory.EnumerateDirectories(
                     root, "*", SearchOption.TopDirectoryOnly))
        {
            var fullPath = Path.GetFullPath(candidate);
            // A candidate whose full path no longer sits directly under root is skipped, and
            // version >= current keeps the running version and any newer one.
            if (!string.Equals(Path.GetDirectoryName(fullPath), root, StringComparison.OrdinalIgnoreCase) ||
                !TryVersion(Path.GetFileName(fullPath), out var version) ||
                version >= current ||
                !File.Exists(Path.Combine(fullPath, "SOLLERIA.exe")) ||
                !File.Exists(Path.Combine(fullPath, "update.json")))
            {
                continue;
            }

            try
            {
                // One reparse point anywhere inside the folder vetoes its deletion; an I/O or
                // access error only skips this folder and moves to the next.
                if (!ContainsOnlyOrdinaryPaths(fullPath)) continue;
                Directory.Delete(fullPath, recursive: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private static bool TryVersion(string name, out Version version)
    {
        version = null!;
        if (!Version.TryParse(name, out var parsed) ||
            parsed.Build < 0 || parsed.Revision >= 0 ||
            !string.Equals(name, parsed.ToString(3), StringComparison.Ordinal))
        {
            return false;
        }

        version = parsed;
        return true;
    }

    /// <summary>
    /// Walks from the path up to the drive root; a reparse point at any level rejects the whole
    /// path.
    /// </summary>
    private static bool HasOrdinaryAncestors(string path)
    {
        for (var current = new DirectoryInfo(path); current != null; current = current.Parent)
        {
            if (!IsOrdinaryDirectory(current.FullName)) return false;
        }
        return true;
    }

    private static bool IsOrdinaryDirectory(string path) =>
        Directory.Exists(path) &&
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;

    /// <summary>
    /// Recurses into each subdirectory, so the check covers the full tree that a recursive delete
    /// would reach.
    /// </summary>
    private static bool ContainsOnlyOrdinaryPaths(string directory)
    {
        if (!IsOrdinaryDirectory(directory)) return false;
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            var attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0 ||
                (attributes & FileAttributes.Directory) != 0 &&
                !ContainsOnlyOrdinaryPaths(entry))
            {
                return false;
            }
        }
        return true;
    }
}
