/*
 * Wraps one SoundPad record for display, deriving the pad's name, shortcut badge text and clip
 * range label from it and keeping a play flag that is not part of the record. The record is
 * replaced whole through Update, which re-signals every property, while RefreshClipLabel
 * re-signals only the clip label when the start and end points move.
 */
using SOLLERIA.App.Services;


namespace SOLLERIA.App.UI;

/// <summary>One pad as the UI sees it: the setting record plus its play state,
/// which is the only bit that changes without a save behind it.</summary>
public sealed class SoundPadVm : ObservableObject
{
    /// <summary>
    /// Replaced on Update rather than changed in place; every derived property reads through it.
    /// </summary>
    private SoundPad _value;
    private bool _playing;

    public SoundPadVm(SoundPad value)
    {
        _value = value;
    }

    public SoundPad Value => _value;
    public string Name => _value.Name;

    /// <summary>The binding, as shown in the pad's corner badge.</summary>
    public string Keycap => _value.Shortcut != 0 ? SoundboardSettings.ShortcutLabel(_value.Shortcut) : "";

    /// <summary>What will actually play for this pad: the whole file, or a clip
    /// of it.</summary>
    public string ClipLabel =>
        _value.EndMs > 0
            ? Localization.F("snd_clip_range", SoundPad.TimeLabel(_value.StartMs),
                SoundPad.TimeLabel(_value.EndMs), ((_value.EndMs - _value.StartMs) / 1000.0).ToString("0.##"))
            : _value.StartMs > 0
                ? Localization.F("snd_from_time", SoundPad.TimeLabel(_value.StartMs))
                : "";

    /// <summary>Re-signal ClipLabel after the pad's start/end points move, which
    /// the binding can't know to watch.</summary>
    public void RefreshClipLabel() => Raise(nameof(ClipLabel));

    /// <summary>Whether the pad has more than its file's default start and end.</summary>
    public bool HasClip => _value.StartMs != 0 || _value.EndMs != 0;
    /// <summary>
    /// A zero shortcut means unbound, the same test Keycap uses to show an empty badge.
    /// </summary>
    public bool HasShortcut => _value.Shortcut != 0;

    /// <summary>Swap in a fresh copy of the pad for the same slot, after an edit
    /// or a reload. Everything on screen reads through this, so refresh is enough.</summary>
    public void Update(SoundPad next)
    {
        _value = next;
        // Every derived property reads the new record, so any of them may have changed.
        RaiseAll();
    }

    public bool Playing { get => _playing; set => Set(ref _playing, value); }
}
