/*
 * Sanitizes an avatar link taken from an event before it is stored, shown or put into a payload:
 * only an absolute https address without credentials, whitespace or control characters and at
 * most 2048 characters long is kept; anything else becomes empty.
 */
namespace SOLLERIA.Core;

public static class AvatarReference
{
    public const int MaxLength = 2048;

    public static string SafeOrEmpty(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > MaxLength
            || value.Any(character => char.IsControl(character) || char.IsWhiteSpace(character))
            || !Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0)
            return string.Empty;
        return value;
    }
}
