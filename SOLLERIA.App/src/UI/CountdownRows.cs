/*
 * The row view models of the countdown page: one colour field per colour channel, one row per gift
 * rule and one tile per style. Each reports its own edits back through the callback CountdownVm
 * hands in, so CountdownVm schedules the save.
 */
using System.Globalization;
using SOLLERIA.Core;

namespace SOLLERIA.App.UI;

/// <summary>One colour channel's hex value; the preset button puts back the style's colour.</summary>
public sealed class CountdownColorEditor : ObservableObject
{
    private readonly Func<string> _labelKey;
    private readonly Func<string?> _preset;
    private readonly Action _changed;
    private string _value;
    private bool _isAvailable;

    public CountdownColorEditor(CountdownColorChannel channel, Func<string> labelKey, string value,
        Func<string?> preset, Action changed)
    {
        Channel = channel;
        _labelKey = labelKey;
        _value = value;
        _preset = preset;
        _changed = changed;
        ResetCommand = new RelayCommand(_ => { if (_preset() is { } color) Value = color; });
    }

    public CountdownColorChannel Channel { get; }
    public string Label => Localization.T(_labelKey());
    public RelayCommand ResetCommand { get; }
    public bool IsAvailable { get => _isAvailable; set => Set(ref _isAvailable, value); }

    public string Value
    {
        get => _value;
        set { if (Set(ref _value, value ?? "")) _changed(); }
    }

    /// <summary>The label follows the style, so it is raised after a style change.</summary>
    public void RefreshAppearance() => Raise(nameof(Label));
    public void RefreshLocalized() => Raise(nameof(Label));
}

/// <summary>One gift rule: the gift and the time it adds or takes away.</summary>
public sealed class CountdownGiftRowVm : ObservableObject
{
    private readonly Action _changed;
    private string _amount;
    private CountdownUnit _unit;

    public CountdownGiftRowVm(CountdownGiftRule rule, Action changed)
    {
        GiftId = rule.GiftId;
        GiftName = rule.GiftName;
        _amount = rule.Amount.ToString(CultureInfo.InvariantCulture);
        _unit = rule.Unit;
        _changed = changed;
    }

    public string GiftId { get; private set; }
    public string GiftName { get; private set; }

    public string Amount
    {
        get => _amount;
        set { if (Set(ref _amount, value ?? "")) { Raise(nameof(AmountError)); _changed(); } }
    }

    public CountdownUnit Unit
    {
        get => _unit;
        set { if (Set(ref _unit, value)) _changed(); }
    }

    /// <summary>A rule adds or takes away between 1 and 359,999 units.</summary>
    public bool IsValid => NumberInput.TryLong(Amount, -CountdownTimer.MaxSeconds, CountdownTimer.MaxSeconds, out var amount) && amount != 0;
    public string AmountError => IsValid ? "" : NumberInput.IntegerError(-CountdownTimer.MaxSeconds, CountdownTimer.MaxSeconds);

    public void ChangeGift(string id, string name)
    {
        GiftId = id;
        GiftName = name;
        Raise(nameof(GiftId));
        Raise(nameof(GiftName));
        _changed();
    }

    public CountdownGiftRule ToModel() => new()
    {
        GiftId = GiftId,
        GiftName = GiftName,
        Amount = NumberInput.TryLong(Amount, -CountdownTimer.MaxSeconds, CountdownTimer.MaxSeconds, out var amount) ? amount : 0,
        Unit = Unit,
    };

    public void RefreshLocalized() => Raise(nameof(AmountError));
}

/// <summary>A style tile; choosing it sets the owner's style, and it previews the owner's colours.</summary>
public sealed class CountdownStyleOption : ObservableObject
{
    private readonly CountdownVm _owner;
    private readonly string _labelKey;

    public CountdownStyleOption(CountdownVm owner, CountdownStyle style, string labelKey)
    {
        _owner = owner;
        Style = style;
        _labelKey = labelKey;
    }

    public CountdownStyle Style { get; }
    public string Label => Localization.T(_labelKey);

    public bool IsSelected
    {
        get => _owner.Style == Style;
        set { if (value) _owner.Style = Style; }
    }

    /// <summary>The selected tile shows the edited colours; the others show their presets.</summary>
    public string DigitColor => Color(CountdownColorChannel.Digit, _owner.DigitColor);
    public string PlateColor => Color(CountdownColorChannel.Plate, _owner.PlateColor);

    private string Color(CountdownColorChannel channel, string edited) =>
        IsSelected ? edited : CountdownTheme.Preset(Style, channel) ?? edited;

    public void Refresh()
    {
        Raise(nameof(Label));
        Raise(nameof(IsSelected));
        RefreshColors();
    }

    public void RefreshColors()
    {
        Raise(nameof(DigitColor));
        Raise(nameof(PlateColor));
    }
}
