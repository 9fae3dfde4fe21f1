/*
 * Finds a viewer's current profile picture through the public profile lookup, for when the
 * picture sent with a gift can't be loaded. A profile is used only when it belongs to the same
 * user id, if one is known.
 */
namespace SOLLERIA.App.Services.TikTok;

internal static class TikTokPublicPortrait
{
    public static async Task<string?> FindAsync(string handle, string userId, CancellationToken token)
    {
        var result = await TikTokPublicProfileClient.Shared.LookupAsync(handle, token).ConfigureAwait(false);
        return result is { Status: TikTokProfileLookupStatus.Found, Viewer: { } viewer }
            && (userId.Length == 0 || viewer.UserId == userId) && viewer.AvatarUrl.Length > 0
            ? viewer.AvatarUrl : null;
    }
}
