/*
 * Records for an update release (version, installer, SHA-256, size) and a path paired with it.
 */
namespace SOLLERIA.App.Services;

internal sealed record StudioUpdateRelease(string Version, string Installer, string Sha256, long Size);
internal sealed record StudioUpdatePackage(string Path, StudioUpdateRelease Release);
