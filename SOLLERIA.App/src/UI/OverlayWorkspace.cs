/*
 * Holds the small view models behind the overlay workspace's picker tiles, colour fields, gift
 * caption rows and live-preview items. The picker tiles (tools, board layouts, latest-gift effects
 * and themes) keep no selection of their own. IsSelected reads and writes one property on
 * OverlayWorkspaceVm, and each label is looked up through Localization.T by a key built from the
 * id. Nothing here listens to the owner, so each Refresh must be called after the owner's value or
 * the language changes, or bindings go stale. The preview types (ranks, chat lines, sprites and
 * hearts) are mostly fixed data for the renderer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Win32;
using SOLLERIA.Core;
using NAudio.Wave;
using System.Windows.Media.Effects;

namespace SOLLERIA.App.UI
{
    public sealed class OverlayToolVm : ObservableObject
    {
        private readonly OverlayWorkspaceVm _owner;

        /// <summary>
        /// Accent is the parsed colour. Soft is the same RGB at alpha 43 of 255, about 17 %.
        /// </summary>
        public OverlayToolVm(string id, string icon, string accentHex, OverlayWorkspaceVm owner)
        { _owner = owner; Id = id; Icon = icon; Accent = OverlayPreviewLook.Solid(OverlayPreviewLook.Parse(accentHex)); Soft = OverlayPreviewLook.Solid(Color.FromArgb(43, OverlayPreviewLook.Parse(accentHex).R, OverlayPreviewLook.Parse(accentHex).G, OverlayPreviewLook.Parse(accentHex).B)); }
        public string Id { get; }
        public string Icon { get; }
        public Brush Accent { get; }
        public Brush Soft { get; }
        public string Title => Localization.T("ovw_tool_" + Id);
        public string Description => Localization.T("ovw_tool_" + Id + "_desc");
        /// <summary>
        /// The setter ignores false. With radio-style binding, the tile being unchecked then cannot
        /// wipe the selection the newly checked tile just wrote. The other tiles follow the same
        /// rule.
        /// </summary>
        public bool IsSelected { get => _owner.SelectedId == Id; set { if (value) _owner.SelectedId = Id; } }
        public void Refresh() { Raise(nameof(IsSelected)); Raise(nameof(Title)); Raise(nameof(Description)); }
    }

    /// <summary>One layout option as a picture-backed radio tile.</summary>
    public sealed class BoardLayoutOption : ObservableObject
    {
        private readonly string _id;
        private readonly OverlayWorkspaceVm _owner;
        /// <summary>
        /// The picture is fetched once here, and Refresh re-raises only the label and the
        /// selection.
        /// </summary>
        public BoardLayoutOption(string id, OverlayWorkspaceVm owner) { _id = id; _owner = owner; Picture = _owner.BoardLayoutPicture(_id); }
        public string Label => Localization.T("board_" + _id);
        public ImageSource Picture { get; }
        public bool IsSelected { get => _owner.BoardLayout == _id; set { if (value) _owner.BoardLayout = _id; } }
        public void Refresh() { Raise(nameof(Label)); Raise(nameof(IsSelected)); }
    }

    /// <summary>One latest-gift animation as a picture radio tile.</summary>
    public sealed class LatestEffectChoice : ObservableObject
    {
        private readonly string _id;
        private readonly OverlayWorkspaceVm _owner;
        public LatestEffectChoice(string id, OverlayWorkspaceVm owner) { _id = id; _owner = owner; Picture = _owner.LatestPicture("LatestEffects", _id); }
        public string Label => Localization.T("ovw_latest_anim_" + _id);
        public ImageSource Picture { get; }
        public bool IsSelected { get => _owner.LatestAnimation == _id; set { if (value) _owner.LatestAnimation = _id; } }
        public void Refresh() { Raise(nameof(Label)); Raise(nameof(IsSelected)); }
    }

    /// <summary>One leaderboard theme as a captioned picture choice.</summary>
    public sealed class OverlayThemeChoice : ObservableObject
    {
        private readonly string _labelKey;
        private readonly OverlayWorkspaceVm _owner;
        public OverlayThemeChoice(string id, string labelKey, OverlayWorkspaceVm owner) { _labelKey = labelKey; _owner = owner; Id = id; Picture = _owner.ThemePicture(id); }
        public string Id { get; }
        public string Label => Localization.T(_labelKey);
        public ImageSource Picture { get; }
        public bool IsSelected { get => _owner.ThemeId == Id; set { if (value) _owner.ThemeId = Id; } }
        public void Refresh() { Raise(nameof(Label)); Raise(nameof(IsSelected)); }
    }

    public sealed class OverlaySwatchVm : ObservableObject
    {
        private readonly OverlayColorField _owner;
        /// <summary>
        /// PickCommand writes straight to the field, which then refreshes every swatch. IsSelected
        /// is an exact, case-sensitive string match, so "#abcdef" would not light a "#ABCDEF" tile.
        /// </summary>
        public OverlaySwatchVm(string hex, OverlayColorField owner)
        {
            _owner = owner; Hex = hex; Brush = OverlayPreviewLook.Solid(OverlayPreviewLook.Parse(hex));
            PickCommand = new RelayCommand(_ => _owner.Value = hex);
        }
        public string Hex { get; }
        public Brush Brush { get; }
        public ICommand PickCommand { get; }
        public bool IsSelected => _owner.Value == Hex;
        public void Refresh() => Raise(nameof(IsSelected));
    }

    public sealed class OverlayColorField : ObservableObject
    {
        private readonly Func<string> _labelKey;
        private readonly Func<string> _read;
        private readonly Action<string> _write;
        /// <summary>
        /// Stores no colour itself: the field only calls the read and write delegates. The label
        /// key is also a delegate, evaluated each time Label is read.
        /// </summary>
        public OverlayColorField(Func<string> labelKey, Func<string> read, Action<string> write)
        {
            _labelKey = labelKey; _read = read; _write = write;
            Swatches = LiveOverlaySchema.Colors.Select(hex => new OverlaySwatchVm(hex, this)).ToArray();
        }
        public IReadOnlyList<OverlaySwatchVm> Swatches { get; }
        public string Label => Localization.T(_labelKey());
        public string Value
        {
            get => _read();
            // Writes only on a real change. It then refreshes the label, the value and every
            // swatch, so both the old tile and the new one update.
            set { if (value != _read()) { _write(value); Refresh(); } }
        }
        public void Refresh()
        {
            Raise(nameof(Label)); Raise(nameof(Value));
            foreach (var swatch in Swatches) swatch.Refresh();
        }
    }

    public sealed class OverlayCaptionRowVm : ObservableObject
    {
        private readonly Action<OverlayCaptionRowVm> _changed;
        private string _caption;
        public string? Effect
        {
            get => _effect;
            // A null from a binding is dropped and keeps the current effect, although the
            // constructor can still store null. The owner is notified only when Set reports a
            // change.
            set { if (value is not null && Set(ref _effect, value)) _changed(this); }
        }
        private string? _effect = "inherit";
        private GiftItemVm? _gift;
        public OverlayCaptionRowVm(string giftId, string caption, Action<OverlayCaptionRowVm> changed, string? effect = "inherit") { GiftId = giftId; _caption = caption; _changed = changed; _effect = effect; }
        public string GiftId { get; private set; }
        public bool IconRequested { get; set; }
        public GiftItemVm? Gift { get => _gift; set { if (Set(ref _gift, value)) { Raise(nameof(DisplayName)); Raise(nameof(CoinsText)); } } }
        /// <summary>
        /// Falls back to "#" plus the id when the gift is missing or has an empty name, for example
        /// "#5655".
        /// </summary>
        public string DisplayName => _gift?.Name is { Length: > 0 } name ? name : "#" + GiftId;
        public string CoinsText => _gift?.CoinsText ?? "";
        /// <summary>
        /// Null becomes "" and text is cut to its first 40 UTF-16 chars, so a 45-char caption keeps
        /// 40. The owner hears of it only if the stored text actually changes.
        /// </summary>
        public string Caption { get => _caption; set { var bounded = value ?? ""; if (bounded.Length > 40) bounded = bounded[..40]; if (Set(ref _caption, bounded)) _changed(this); } }
        /// <summary>
        /// Bypasses the Gift setter and raises every dependent property itself. It also marks
        /// IconRequested and always notifies the owner, even when the id is unchanged.
        /// </summary>
        public void ChangeGift(string id, GiftItemVm? gift)
        {
            GiftId = id; IconRequested = true; _gift = gift;
            Raise(nameof(GiftId)); Raise(nameof(Gift)); Raise(nameof(DisplayName)); Raise(nameof(CoinsText));
            _changed(this);
        }
        public void RefreshLocalized()
        {
            _gift?.RefreshLocalized();
            Raise(nameof(CoinsText));
        }
    }

    public sealed class OverlayPreviewRank
    {
        public OverlayPreviewRank(int no, string name, string score, bool pulse, int nameLimit)
        {
            No = no; Name = name; CompactName = Abbreviate(name, nameLimit); Score = score; PulsePending = pulse;
        }
        public int No { get; }
        public string Name { get; }
        public string CompactName { get; }
        public string Score { get; }
        public string Initial => OverlayWorkspaceVm.InitialOf(Name);
        public bool IsFirst => No == 1;
        public bool PulsePending { get; set; }

        private static string Abbreviate(string name, int nameLimit)
        {
            // Short strings return at once. Longer ones are counted in text elements, so a base
            // letter with its combining marks, or a surrogate pair, counts as one.
            if (name.Length <= nameLimit) return name;
            int[] starts = StringInfo.ParseCombiningCharacters(name);
            if (starts.Length <= nameLimit) return name;
            // Keeps nameLimit − 1 elements plus the ellipsis. For "Alexandra" with limit 5 the
            // starts are 0..8 and starts[4] = 4, giving "Alex…". nameLimit must be at least 1.
            return name[..starts[nameLimit - 1]].TrimEnd() + "…";
        }
    }

    public sealed record OverlayPreviewChat(string Sender, string Text)
    {
        public string Initial => OverlayWorkspaceVm.InitialOf(Sender);
        /// <summary>
        /// A hash over the sender's runes (h × 31 + code point, wrapping) mod 4 gives a tone from 0
        /// to 3 that stays the same for each sender. "A" alone gives 65 % 4 = 1.
        /// </summary>
        public int Tone => (int)(Sender.EnumerateRunes().Aggregate(0u, (hash, rune) => unchecked(hash * 31 + (uint)rune.Value)) % 4);
    }

    public sealed record OverlayLatestPlay(int Serial, string Mode);

    /// <summary>
    /// Position, size and rotation are fixed at creation; the class is observable only so the stack
    /// badge can update.
    /// </summary>
    public sealed class OverlayPreviewSprite : ObservableObject
    {
        public required long Number { get; init; }
        public string Label { get; init; } = "";
        public required double Left { get; init; }
        public required double Top { get; init; }
        public required double Size { get; init; }
        public required double Rotation { get; init; }
        public required int Layer { get; init; }
        public GiftItemVm? Gift { get; init; }
        public string? GroupId { get; init; }
        /// <summary>
        /// Labelled sprites get a wider, taller fallback box. A size of 50 gives 50 × 38 with a
        /// label and 35 × 23 without.
        /// </summary>
        public double FallbackHeight => Size * (Label.Length > 0 ? 0.76 : 0.46);
        public double FallbackWidth => Size * (Label.Length > 0 ? 1 : 0.7);
        /// <summary>
        /// The label never drops below 6, so a size-20 sprite gets 6 rather than 4.8.
        /// </summary>
        public double LabelSize => Math.Max(6, Size * .24);
        public double EntryX { get; init; }
        public double EntryY { get; init; }
        public double GateX { get; init; }
        public double GateY { get; init; }
        public bool IsOverflow { get; init; }
        public bool IsStack { get; init; }
        /// <summary>The arrival badge for a stack: "×N" while it holds more
        /// than one, nothing otherwise. Every arrival bumps <see cref="_count"/>
        /// and raises this.</summary>
        public string StackLabel => _count <= 1 ? "" : $"×{_count:N0}";
        /// <summary>Counts one more arrival in the stack's badge.</summary>
        public void AddToStack() { _count++; Raise(nameof(StackLabel)); }
        public double LipX { get; init; }
        public double LipY { get; init; }
        public bool IsNew { get; set; }
        /// <summary>
        /// Starts at 1 for the sprite itself, so the badge first shows at the second arrival. N0
        /// groups digits by the current culture, giving for example "×1,234".
        /// </summary>
        private int _count = 1;
    }

    public sealed class OverlayPreviewHeart
    {
        private readonly Action<OverlayPreviewHeart> _finished;

        /// <summary>
        /// Holds one floating heart's fixed motion values. Finish passes the heart back to the
        /// callback given at construction.
        /// </summary>
        public OverlayPreviewHeart(double left, double size, double drift, double rise, Brush brush, Action<OverlayPreviewHeart> finished)
        {
            _finished = finished; Left = left; Size = size; Drift = drift; Rise = rise; Brush = brush;
        }
        public double Left { get; }
        public double Size { get; }
        public double Drift { get; }
        public double Rise { get; }
        public Brush Brush { get; }

        public void Finish() => _finished(this);
    }
}
