/*
 * A value paired with a localization key, whose display label follows the current language.
 */
using SOLLERIA.App.Services;

namespace SOLLERIA.App.UI;

public sealed class LocalizedOption : ObservableObject
{
    public LocalizedOption(object value, string key)
    {
        Value = value;
        Key = key;
        // Raising Label on a language change makes bound controls re-read the translated text.
        Localization.Instance.LanguageChanged += (_, _) => Raise(nameof(Label));
    }

    public object Value { get; }

    public string Key { get; }

    public string Label => Localization.T(Key);
}
