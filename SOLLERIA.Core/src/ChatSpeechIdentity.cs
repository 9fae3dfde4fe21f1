/*
 * Normalizes and checks viewer identity data for chat speech: handles, display names, avatar
 * links, and the blocked-viewer list kept in the speech settings. The normalized handle is the
 * shared key: lowercase, with no '@' and no surrounding spaces. Blocking, block-list validation
 * and the viewer index all compare it ordinally. IsBlocked and IsAudienceSelected decide for each
 * chat event whether its sender may be read aloud. TryBlock adds entries to the stored block list,
 * AreValid checks that list, and both cap it at 128 entries.
 */
using System.Globalization;
using System.Text;

namespace SOLLERIA.Core;

public static class ChatSpeechIdentity
{
    /// <summary>
    /// Upper limit on a handle after trimming and removing the '@'; input longer than 80 characters
    /// is rejected even before that.
    /// </summary>
    public const int MaxHandleLength = 64;
    const int MaxDisplayNameLength = 128;

    public static bool TryNormalizeHandle(string value, out string handle)
    {
        handle = string.Empty;
        // The 80-character check runs on the untrimmed input, so padded values over 80 are
        // rejected before any trimming or scanning.
        if (value is null || value.Length > 80) return false;

        var raw = value.Trim();
        // Only one leading '@' is removed; "@@name" keeps an '@' and then fails the character
        // check.
        if (raw.StartsWith('@'))
            raw = raw[1..];
        if (raw.Length > MaxHandleLength || raw.Length == 0)
            return false;
        foreach (var character in raw)
        {
            var allowed = char.IsAsciiLetterOrDigit(character) || character is '.' or '_';
            if (!allowed) return false;
        }

        // Example: " @Some.User_1 " becomes "some.user_1"; lowercasing here lets later ordinal
        // comparisons ignore case.
        handle = raw.ToLowerInvariant();
        return true;
    }

    public static string SafeAvatarOrEmpty(string? value)
    {
        var reference = AvatarReference.SafeOrEmpty(value);
        // Whatever AvatarReference.SafeOrEmpty returns must still parse as an absolute URI,
        // otherwise empty is returned.
        if (reference.Length == 0
            || !Uri.TryCreate(reference, UriKind.Absolute, out var uri)) return string.Empty;
        // IdnHost gives the ASCII form of the host, and the trailing dot is trimmed so a host
        // written with a final dot still matches the suffix list.
        var host = uri.IdnHost.TrimEnd('.');
        // Each suffix starts with a dot, so only subdomains match; the bare domain itself returns
        // empty.
        if (!host.EndsWith(".tiktokcdn.com", StringComparison.OrdinalIgnoreCase)
            && !host.EndsWith(".tiktokcdn-eu.com", StringComparison.OrdinalIgnoreCase)
            && !host.EndsWith(".tiktokcdn-us.com", StringComparison.OrdinalIgnoreCase))
            return string.Empty;
        return reference;
    }

    public static string SafeDisplayName(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var builder = new StringBuilder(Math.Min(value.Length, MaxDisplayNameLength));
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            // Valid surrogate pairs are copied as a unit and are never split by the 128-unit cap.
            if (char.IsHighSurrogate(character)
                && index + 1 < value.Length
                && char.IsLowSurrogate(value[index + 1]))
            {
                if (builder.Length + 2 > MaxDisplayNameLength) break;
                builder.Append(character).Append(value[++index]);
                continue;
            }
            var category = char.GetUnicodeCategory(character);
            // Lone surrogates and Control or Format category characters are dropped one by one
            // rather than rejecting the whole name.
            if (char.IsSurrogate(character)
                || category == UnicodeCategory.Control
                || category == UnicodeCategory.Format)
                continue;
            if (builder.Length + 1 > MaxDisplayNameLength) break;
            builder.Append(character);
        }
        // Trimming happens after the cap, so the result can be shorter than 128 units even when
        // the input was cut.
        return builder.ToString().Trim();
    }

    public static bool IsBlocked(LiveEvent evt, ChatSpeechSettings settings)
    {
        ArgumentNullException.ThrowIfNull(evt);
        ArgumentNullException.ThrowIfNull(settings);
        var userId = evt.UserId ?? string.Empty;
        var handle = TryNormalizeHandle(evt.Handle, out var normalized) ? normalized : string.Empty;
        foreach (var blocked in settings.BlockedViewers)
        {
            // When both the event and the entry carry a user id, the id alone decides for that
            // entry; a matching handle with a different id does not block.
            if (userId.Length > 0 && blocked.UserId.Length > 0)
            {
                if (!string.Equals(userId, blocked.UserId, StringComparison.Ordinal))
                    continue;
                return true;
            }
            // Otherwise the normalized event handle is compared with the stored handle, which
            // AreValid requires to be in normalized form already.
            if (handle.Length > 0 && string.Equals(handle, blocked.Handle, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    public static bool IsAudienceSelected(LiveEvent evt, ChatSpeechSettings settings)
    {
        ArgumentNullException.ThrowIfNull(evt);
        ArgumentNullException.ThrowIfNull(settings);
        // && binds tighter than ||, so each flag pairs with its own condition. MinimumTeamLevel is
        // floored at 1, so a fan-club level of 0 never qualifies through ReadTeam.
        return settings.ReadEveryone
            || settings.ReadTeam && evt.FanClubLevel >= Math.Max(1, settings.MinimumTeamLevel)
            || settings.ReadFollowers && evt.IsFollower
            || settings.ReadSuperfans && evt.IsSuperfan
            || settings.ReadModerators && (evt.IsModerator || evt.IsAdmin);
    }

    public static ChatSpeechBlockResult TryBlock(
        ChatSpeechSettings settings,
        ChatSpeechViewer viewer)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(viewer);
        // Returns Invalid for a bad handle or a user id that is null, longer than 128 characters
        // or has control characters; an empty id is allowed.
        if (!TryNormalizeHandle(viewer.Handle, out var normalized) || !IsValidUserId(viewer.UserId))
            return ChatSpeechBlockResult.Invalid;
        // A duplicate is an entry with the same normalized handle or, when the viewer has an id,
        // the same id.
        if (settings.BlockedViewers.Any(blocked =>
                blocked.Handle == normalized
                || viewer.UserId.Length > 0 && blocked.UserId == viewer.UserId))
            return ChatSpeechBlockResult.AlreadyBlocked;
        // The list is capped at 128 entries, the same count limit AreValid enforces.
        if (settings.BlockedViewers.Count >= MaxDisplayNameLength)
            return ChatSpeechBlockResult.ListFull;
        // Mutates settings.BlockedViewers in place, storing the normalized handle and a sanitized
        // display name.
        settings.BlockedViewers.Add(new ChatSpeechBlockedViewer
        {
            UserId = viewer.UserId,
            Handle = normalized,
            DisplayName = SafeDisplayName(viewer.DisplayName),
        });
        return ChatSpeechBlockResult.Added;
    }

    /// <summary>
    /// Rejects the whole list if it has more than 128 entries, a null entry, a handle not already
    /// normalized, a repeated handle or non-empty id, or an overlong or control-containing display
    /// name.
    /// </summary>
    internal static bool AreValid(List<ChatSpeechBlockedViewer> viewers)
    {
        if (viewers.Count > MaxDisplayNameLength) return false;
        var handles = new HashSet<string>(StringComparer.Ordinal);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var viewer in viewers)
        {
            if (viewer is null
                || !TryNormalizeHandle(viewer.Handle, out var handle)
                || handle != viewer.Handle
                || !handles.Add(handle)
                || !IsValidUserId(viewer.UserId)
                || viewer.UserId.Length > 0 && !ids.Add(viewer.UserId)
                || viewer.DisplayName.Length > MaxDisplayNameLength
                || viewer.DisplayName.Any(char.IsControl))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Empty ids pass; the callers treat an empty id as absent and fall back to handles.
    /// </summary>
    private static bool IsValidUserId(string? id)
    {
        return id is not null
            && id.Length <= EventEngine.MaxIdLength
            && !id.Any(char.IsControl);
    }
}
