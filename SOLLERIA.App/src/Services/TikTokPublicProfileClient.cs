/*
 * Looks a creator's handle up through the platform's public user lookup, the one the channel
 * source falls back to for rooms, and turns the user it names into a ChatSpeechViewer. The
 * platform's "no such user" status gives NotFound; any other status, or a user without an id,
 * gives Failed, and so do refused requests and unreadable bodies; network errors are thrown to
 * the caller, which reports them as a failed lookup.
 */
using System.Net.Http;
using System.Text.Json;
using SOLLERIA.App.Services.TikTok;
using SOLLERIA.Core;

namespace SOLLERIA.App.Services;

public enum TikTokProfileLookupStatus { Found, NotFound, Failed }

public sealed record TikTokProfileLookupResult(TikTokProfileLookupStatus Status, ChatSpeechViewer? Viewer = null);

public sealed class TikTokPublicProfileClient
{
    public static TikTokPublicProfileClient Shared { get; } = new();
    private readonly HttpClient _client = new() { Timeout = TimeSpan.FromSeconds(10) };

    public async Task<TikTokProfileLookupResult> LookupAsync(string handle, CancellationToken token)
    {
        var address = new Uri("https://www.tiktok.com/api-live/user/room/?aid=1988&app_name=tiktok_web" +
            "&device_platform=web_pc&user_is_login=false&sourceType=54&uniqueId=" + Uri.EscapeDataString(handle));
        // The room fetch reports HTTP refusals as channel failures; the lookup's callers expect a
        // result, so a missing user reads as NotFound and any other refusal or bad body as Failed.
        try { return Parse(await TikTokChannelSource.FetchRoomAsync(_client, address, token)); }
        catch (ChannelFailure failure) when (failure.State == ChannelState.NotFound) { return new(TikTokProfileLookupStatus.NotFound); }
        catch (Exception error) when (error is ChannelFailure or JsonException) { return new(TikTokProfileLookupStatus.Failed); }
    }

    internal static TikTokProfileLookupResult Parse(byte[] bytes)
    {
        using var document = JsonDocument.Parse(bytes);
        var root = document.RootElement;
        var status = root.TryGetProperty("statusCode", out var code) && code.TryGetInt64(out var value) ? value : -1;
        if (status == 19881007) return new(TikTokProfileLookupStatus.NotFound);
        if (status != 0 || !root.TryGetProperty("data", out var data) || !data.TryGetProperty("user", out var user))
            return new(TikTokProfileLookupStatus.Failed);
        string text(string name) => user.TryGetProperty(name, out var field) && field.ValueKind == JsonValueKind.String
            ? field.GetString() ?? "" : "";
        if (text("id").Length == 0 || !ChatSpeechIdentity.TryNormalizeHandle(text("uniqueId"), out var normalized))
            return new(TikTokProfileLookupStatus.Failed);
        var viewer = new ChatSpeechViewer(text("id"), normalized,
            ChatSpeechIdentity.SafeDisplayName(text("nickname")), ChatSpeechIdentity.SafeAvatarOrEmpty(text("avatarThumb")));
        return new(TikTokProfileLookupStatus.Found, viewer);
    }
}
