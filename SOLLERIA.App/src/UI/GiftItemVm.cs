/*
 * Wraps a gift entry for library rows and sender cards, turning its id, name and coins into
 * display text. The thumbnail and selection flag raise change notifications when set. The id label
 * depends on whether the item is a version picker, a group of variant ids or a single id.
 */
using System.Windows.Media;
using SOLLERIA.App.Services;

namespace SOLLERIA.App.UI;

/// <summary>A gift in the library or on a sender card.</summary>
public sealed class GiftItemVm : ObservableObject
{
    public GiftItemVm(GiftEntry entry, string[]? variantIds = null, string[]? choices = null,
        bool listedInThailand = false)
    {
        _variantIds = variantIds;
        _listedInThailand = listedInThailand;
        Entry = entry;
        Choices = choices;
    }

    public GiftEntry Entry { get; }
    public string Id => Entry.Id;

    /// <summary>
    /// Card mode only: the ids shown together as a picker.
    /// </summary>
    internal string[]? Choices { get; }

    /// <summary>
    /// What the row shows instead of an id: a prompt to pick a version when there are choices,
    /// and for a group of ids, "N ids".
    /// </summary>
    public string IdLabel => Choices != null ? Localization.T("gift_choose_version")
        : _variantIds is not { Length: > 1 }
            ? _listedInThailand ? Localization.F("gift_thai_listed_id", Id) : "#" + Id
            : Localization.F("gift_id_group", _variantIds.Length);

    /// <summary>
    /// A null array or a single variant falls back to the entry's own id; two or more ids are all
    /// listed, e.g. ["12","34"] gives "Name · 12, 34".
    /// </summary>
    public string IdDetails => _variantIds is not { Length: > 1 }
        ? $"{Name} · #{Id}"
        : $"{Name} · {string.Join(", ", _variantIds)}";

    private readonly string[]? _variantIds;
    private readonly bool _listedInThailand;

    public string Name => Entry.Name;
    public long Coins => Entry.Coins;
    public string CoinsText => Localization.F("gifts_coins", Localization.Instance.Number(Entry.Coins));

    private ImageSource? _thumbnail;
    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        // HasThumbnail is computed from the same field, so it is raised only when Set reports an
        // actual change.
        set { if (Set(ref _thumbnail, value)) Raise(nameof(HasThumbnail)); }
    }
    public bool HasThumbnail => _thumbnail is not null;

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    /// <summary>
    /// Only the texts built from localized formats need raising; the name and id are not re-read.
    /// </summary>
    public void RefreshLocalized() { Raise(nameof(CoinsText)); Raise(nameof(IdLabel)); }
}
