/*
 * Immutable records carry grants, viewer identities, overlay effects, preview file states and
 * media references, and AccountGrant converts itself into a GameEntitlement.
 */
using System.Text.Json.Serialization;
namespace SOLLERIA.App.Services;
internal record AccountGrant(string GameId, DateTimeOffset? ExpiresAt, string? Kind = null)
{
    /// <summary>
    /// A null ExpiresAt sets the second argument to true, so a grant with no expiry becomes a
    /// lifetime unlock.
    /// </summary>
    internal GameEntitlement ToEntitlement() => new(GameId, ExpiresAt is null, ExpiresAt, false, Kind);
}
public sealed record ViewerIdentity(string UserId, string DisplayName, string? AvatarUrl);
public sealed record OverlayEffect(string Id, string Kind, string Text, string MediaId, double Volume, int Screen, DateTimeOffset ExpiresAt, string? CompletionToken = null, double MediaScale = 100, double MediaX = 50, double MediaY = 50, bool Simulation = false, int AudioStartMs = 0, int AudioEndMs = 0);
public sealed record MediaPreviewFile(MediaPreviewState State, string Path = "");
public sealed record MediaReference(string Hash, string Extension, string DisplayName)
{
    /// <summary>
    /// Joins the two strings as they are, so Hash "ab12" with Extension ".mp3" gives "ab12.mp3".
    /// </summary>
    public string AssetId => Hash + Extension;
}
