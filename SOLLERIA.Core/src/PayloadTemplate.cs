/*
 * Renders a JSON webhook template for one live event: RenderJson parses it into a node tree,
 * BuildValues computes every replacement string up front, and Transform walks the tree
 * recursively, editing it in place and swapping tokens inside string values before the tree is
 * written back as compact JSON.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SOLLERIA.Core;

/// <summary>
/// JSON-safe payload placeholder renderer. Only double-brace tokens are substituted
/// inside JSON string values. Input text is JSON-escaped exactly once when the
/// rendered node is serialized, so placeholders may appear in multiple places
/// without double escaping, and object field names are never rewritten.
/// </summary>
public static partial class PayloadTemplate
{
    public const int MaxTemplateLength = 64 * 1024;
    private const int MaxDepth = 32;

    /// <summary>
    /// A template with comments, trailing commas or nesting past 32 levels fails here and surfaces
    /// as an invalid-template error.
    /// </summary>
    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        MaxDepth = MaxDepth,
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
    };

    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = false,
        MaxDepth = MaxDepth + 1,
    };

    /// <summary>
    /// Names are matched exactly and case-sensitively, so "{{User}}" or "{{ user }}" stay literal.
    /// </summary>
    [GeneratedRegex(@"\{\{(user|userName|displayName|userId|avatarUrl|message|gift|giftId|count|coins)\}\}", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
    private static partial Regex PlaceholderRegex();

    public static string RenderJson(string json, LiveEvent evt)
    {
        ArgumentNullException.ThrowIfNull(json);
        ArgumentNullException.ThrowIfNull(evt);

        // Thrown outside the try block, so it is not rewrapped as an invalid template.
        if (json.Length > MaxTemplateLength)
            throw new ArgumentException("JSON template is too large.", nameof(json));

        var values = BuildValues(evt);

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(json, documentOptions: DocumentOptions);

            root = Transform(root, values);

            // A template that is just the literal null has a null root and renders as "null".
            return root is null ? "null" : root.ToJsonString(WriteOptions);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException)
        {
            throw new ArgumentException("JSON template is invalid.", nameof(json), ex);
        }
    }

    private static Dictionary<string, string> BuildValues(LiveEvent evt)
    {
        // The event-supplied avatar URL is sanitized before it becomes a render
        // variable. AvatarReference.SafeOrEmpty returns "" for anything unusable.
        long coins;
        try
        {
            // Example: a count of 3 at 5 coins each renders {{coins}} as "15".
            coins = checked(evt.Count * evt.CoinsPerGift);
        }
        catch (OverflowException)
        {
            // An overflowing product renders as 0 rather than failing the render.
            coins = 0L;
        }

        // Holds one key per regex alternative, so the lookup in Transform always succeeds; null
        // fields become empty strings and numbers use invariant formatting.
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["user"] = evt.UserName ?? "",
            ["userName"] = evt.UserName ?? "",
            ["displayName"] = evt.UserName ?? "",
            ["avatarUrl"] = AvatarReference.SafeOrEmpty(evt.AvatarUrl),
            ["userId"] = evt.UserId ?? "",
            ["message"] = evt.Message ?? "",
            ["gift"] = evt.GiftName ?? "",
            ["giftId"] = evt.GiftId ?? "",
            ["count"] = evt.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["coins"] = coins.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    private static JsonNode? Transform(JsonNode? node, Dictionary<string, string> values)
    {
        // Only substituted strings are rebuilt. Everything else is reused as-is.
        switch (node)
        {
            case null:
                return null;
            case JsonObject obj:
                // Keys are copied first so the object is not enumerated while its values are
                // replaced; the names themselves are never visited.
                foreach (var key in obj.Select(p => p.Key).ToList())
                {
                    var previous = obj[key];
                    var replaced = Transform(previous, values);
                    // Writes back only when a new node came back, so unchanged children stay where
                    // they were.
                    if (!ReferenceEquals(replaced, previous))
                        obj[key] = replaced;
                }
                return obj;
            case JsonArray arr:
                for (int i = 0; i < arr.Count; i++)
                {
                    var previous = arr[i];
                    var replaced = Transform(previous, values);
                    if (!ReferenceEquals(replaced, previous))
                        arr[i] = replaced;
                }
                return arr;
            case JsonValue value:
                // Non-strings pass through, so a substituted "{{count}}" is always the string "3",
                // never the number 3.
                if (value.GetValueKind() != JsonValueKind.String)
                    return value;

                var text = value.GetValue<string>();
                if (text.IndexOf("{{", StringComparison.Ordinal) < 0)
                    return value;

                // Example: gift "Rose" and count 3 turn "{{gift}} x{{count}} {{foo}}" into "Rose
                // x3 {{foo}}"; escaping happens only at serialization.
                var rendered = PlaceholderRegex().Replace(text, m => values[m.Groups[1].Value]);
                if (!string.Equals(rendered, text, StringComparison.Ordinal))
                    return JsonValue.Create(rendered);
                return value;
            default:
                return node;
        }
    }
}
