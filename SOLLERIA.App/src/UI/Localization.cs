/*
 * The UI's language: the chosen code, its culture for numbers and dates, and the text behind each
 * key. Texts come from the embedded Strings.json table ({ "key": { "en": "...", "th": "..." } });
 * a key the table lacks in the chosen language falls back to English, and then to the key itself
 * written as words, so a missing text never hides a control. LanguageChanged tells bindings to
 * read their texts again.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using SOLLERIA.App.UI;

namespace SOLLERIA.App;

public sealed class Localization
{
    public static Localization Instance { get; } = new();
    public static IReadOnlyList<string> SupportedCodes { get; } = ["th", "en", "zh-Hans"];
    private static readonly Dictionary<string, Dictionary<string, string>> Table = Load();

    public IReadOnlyList<LanguageOption> Languages { get; } =
        [new("th", "ไทย"), new("en", "English"), new("zh-Hans", "简体中文")];
    public string Code { get; private set; } = "th";
    public CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("th");
    public event EventHandler? LanguageChanged;

    /// <summary>Unsupported codes are ignored; an unchanged code raises nothing.</summary>
    public void SetLanguage(string code)
    {
        if (!SupportedCodes.Contains(code) || code == Code) return;
        Code = code;
        Culture = CultureInfo.GetCultureInfo(code);
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    public string Number(long value) => value.ToString("N0", Culture);

    public static string T(string key) =>
        key.Length == 0 ? "" : Table.TryGetValue(key, out var texts)
        && (texts.TryGetValue(Instance.Code, out var text) || texts.TryGetValue("en", out text))
            ? text
            : char.ToUpperInvariant(key[0]) + key[1..].Replace('_', ' ');

    /// <summary>Formats the key's text with the arguments; without a text the arguments follow the key.</summary>
    public static string F(string key, params object?[] args) =>
        Table.ContainsKey(key)
            ? string.Format(Instance.Culture, T(key), args)
            : T(key) + " " + string.Join(" ", args.Select(arg => Convert.ToString(arg, Instance.Culture)));

    private static Dictionary<string, Dictionary<string, string>> Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Strings.json");
        return stream is null ? [] : JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream) ?? [];
    }
}
