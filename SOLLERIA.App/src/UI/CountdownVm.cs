/*
 * Mirrors the saved countdown preferences into editable fields, validates them through
 * IDataErrorInfo and writes them back through a debounced save. Every edit ends in MarkChanged,
 * which restarts a 400 ms timer whose tick runs Flush; Flush builds preferences, compares their
 * JSON with the last saved signature and saves only when they differ. Timer commands call the
 * runtime countdown and then Refresh, which reads a snapshot to update the display, state texts
 * and command availability; a 200 ms clock repeats Refresh only while the view is active. Gift
 * rules are held as row view models that call MarkChanged themselves, and GameCommandOption
 * exposes one game capability's label and amount range.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Input;
using System.Windows.Threading;
using SOLLERIA.App.Services;
using SOLLERIA.Core;

namespace SOLLERIA.App.UI;

public sealed class CountdownVm : ObservableObject, IDataErrorInfo
{
    private readonly StudioRuntime _runtime;
    private readonly GiftPickerVm _picker;
    private readonly System.Action<string, bool> _status;
    private readonly System.Action<string> _copy;
    private readonly DispatcherTimer _clock;
    private readonly DispatcherTimer _saveDelay;
    private readonly CountdownColorEditor _digitEditor;
    private readonly CountdownColorEditor _plateEditor;
    private readonly CountdownColorEditor _frameEditor;
    private readonly CountdownColorEditor _strokeEditor;
    private readonly CountdownColorEditor _glowEditor;
    private string _hours;
    private string _minutes;
    private string _seconds;
    private string _adjustAmount;
    private string _coinThreshold;
    private string _coinSeconds;
    private string _display = "00:00:00";
    /// <summary>
    /// JSON of the preferences last loaded or saved; Flush compares against it to skip writes when
    /// nothing has changed.
    /// </summary>
    private string _savedSignature;
    private CountdownUnit _adjustUnit;
    private CountdownStyle _style;
    /// <summary>
    /// Last state read by Refresh; the command enable checks, StateText and PrimaryLabel all read
    /// it, and only Refresh changes it.
    /// </summary>
    private CountdownState _state;
    private bool _rulesEnabled;
    private bool _viewActive;
    private bool _disposed;

    public ObservableCollection<CountdownGiftRowVm> GiftRows { get; } = [];

    public CountdownVm(StudioRuntime runtime, GiftPickerVm picker,
        System.Action<string, bool> status, System.Action<string> copy)
    {
        _runtime = runtime;
        _picker = picker;
        _status = status;
        _copy = copy;
        // Build also ends with Normalized, so both sides of the signature comparison in Flush hold
        // normalized values.
        var saved = runtime.Document.Countdown.Normalized();
        _savedSignature = JsonSerializer.Serialize(saved);
        // Splits the total into fields, e.g. 3725 s gives 3725/3600 = 1 → "01", 3725/60 % 60 = 2 →
        // "02", 3725 % 60 = 5 → "05"; hours are not wrapped, so a value above 99 fails the 0–99
        // check.
        _hours = (saved.DurationSeconds / 3600).ToString("00", CultureInfo.InvariantCulture);
        _minutes = (saved.DurationSeconds / 60 % 60).ToString("00", CultureInfo.InvariantCulture);
        _seconds = (saved.DurationSeconds % 60).ToString("00", CultureInfo.InvariantCulture);
        _adjustAmount = saved.AdjustAmount.ToString(CultureInfo.InvariantCulture);
        _adjustUnit = saved.AdjustUnit;
        _style = saved.Style;
        _rulesEnabled = saved.GiftRulesEnabled;
        _coinThreshold = saved.CoinThreshold.ToString(CultureInfo.InvariantCulture);
        _coinSeconds = saved.CoinSeconds.ToString(CultureInfo.InvariantCulture);
        // Each row receives MarkChanged so its own edits schedule a save.
        foreach (var rule in saved.GiftRules)
            GiftRows.Add(new CountdownGiftRowVm(rule, MarkChanged));
        StyleOptions = new[]
        {
            new CountdownStyleOption(this, CountdownStyle.Cute, "countdown_style_cute"),
            new CountdownStyleOption(this, CountdownStyle.Cyan, "countdown_style_cyan"),
            new CountdownStyleOption(this, CountdownStyle.Clean, "countdown_style_clean"),
            new CountdownStyleOption(this, CountdownStyle.Bold, "countdown_style_bold")
        };
        _digitEditor = CreateColorEditor(CountdownColorChannel.Digit, saved.DigitColor);
        _plateEditor = CreateColorEditor(CountdownColorChannel.Plate, saved.PlateColor);
        _frameEditor = CreateColorEditor(CountdownColorChannel.Frame, saved.FrameColor);
        _strokeEditor = CreateColorEditor(CountdownColorChannel.Stroke, saved.StrokeColor);
        _glowEditor = CreateColorEditor(CountdownColorChannel.Glow, saved.GlowColor);
        ColorEditors = new[] { _digitEditor, _plateEditor, _frameEditor, _strokeEditor, _glowEditor };
        // One option per enum member, keyed "countdown_unit_" plus the member name.
        UnitOptions = Enum.GetValues<CountdownUnit>().Select(u => new LocalizedOption(u, "countdown_unit_" + u)).ToArray();
        DirectionOptions = new[]
        {
            new LocalizedOption(1, "countdown_direction_add"),
            new LocalizedOption(-1, "countdown_direction_subtract")
        };
        // Enabled while not running; the same command resumes when paused and starts otherwise.
        PrimaryCommand = new RelayCommand(_ => StartOrResume(), _ => _state != CountdownState.Running);
        PauseCommand = new RelayCommand(_ => { _runtime.Countdown.Pause(); Refresh(); },
            _ => _state == CountdownState.Running);
        ResetCommand = new RelayCommand(_ => ResetTimer());
        AddTimeCommand = new RelayCommand(_ => Adjust(1));
        SubtractTimeCommand = new RelayCommand(_ => Adjust(-1));
        CopyUrlCommand = new RelayCommand(_ => _copy(_runtime.CountdownOverlayUrl));
        // Adding is enabled only while fewer than 100 rows exist.
        AddGiftCommand = new RelayCommand(_ => PickGift(null), _ => GiftRows.Count < CountdownPreferences.MaxGiftRules);
        ChangeGiftCommand = new RelayCommand(p =>
        {
            if (p is CountdownGiftRowVm row) PickGift(row);
        });
        RemoveGiftCommand = new RelayCommand(p =>
        {
            // Remove returns false for a row not in the list, so no save is scheduled in that
            // case.
            if (p is CountdownGiftRowVm row && GiftRows.Remove(row)) MarkChanged();
        });
        // Because MarkChanged stops and restarts this timer, a burst of edits leads to one Flush
        // 400 ms after the last edit.
        _saveDelay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _saveDelay.Tick += (_, _) => Flush();
        // Created stopped; SetViewActive starts and stops it.
        _clock = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(200) };
        _clock.Tick += (_, _) => Refresh();
        // Fills Display and the state from the runtime before the view binds.
        Refresh();
    }

    // ---------------- 绑定属性 ----------------
    public IReadOnlyList<CountdownStyleOption> StyleOptions { get; }
    public IReadOnlyList<CountdownColorEditor> ColorEditors { get; }
    public string DigitColor => _digitEditor.Value;
    public string PlateColor => _plateEditor.Value;
    public string FrameColor => _frameEditor.Value;
    public string StrokeColor => _strokeEditor.Value;
    public string GlowColor => _glowEditor.Value;
    public IReadOnlyList<LocalizedOption> UnitOptions { get; }
    public IReadOnlyList<LocalizedOption> DirectionOptions { get; }
    public ICommand PrimaryCommand { get; }
    public ICommand PauseCommand { get; }
    public ICommand ResetCommand { get; }
    public ICommand AddTimeCommand { get; }
    public ICommand SubtractTimeCommand { get; }
    public ICommand CopyUrlCommand { get; }
    public ICommand AddGiftCommand { get; }
    public ICommand ChangeGiftCommand { get; }
    public ICommand RemoveGiftCommand { get; }

    public string Display
    {
        get => _display;
        private set => Set(ref _display, value);
    }

    public string StateText => Localization.T("countdown_state_" + _state.ToString().ToLowerInvariant());

    public string PrimaryLabel => Localization.T(_state == CountdownState.Paused ? "countdown_resume" : "countdown_start");

    public bool HasGiftRows => GiftRows.Count > 0;

    public CountdownStyle Style
    {
        get => _style;
        set
        {
            // Set returns false for an unchanged value, so nothing below runs and no save is
            // scheduled.
            if (!Set(ref _style, value)) return;
            foreach (var option in StyleOptions) option.Refresh();
            foreach (var editor in ColorEditors)
            {
                // Which colour channels are editable depends on the style, and the effect
                // channel's label also follows the style through ColorLabelKey.
                editor.IsAvailable = CountdownTheme.Supports(value, editor.Channel);
                editor.RefreshAppearance();
            }
            MarkChanged();
        }
    }

    public string Hours
    {
        get => _hours;
        set => SetDuration(ref _hours, value, nameof(Hours));
    }

    public string Minutes
    {
        get => _minutes;
        set => SetDuration(ref _minutes, value, nameof(Minutes));
    }

    public string Seconds
    {
        get => _seconds;
        set => SetDuration(ref _seconds, value, nameof(Seconds));
    }

    public string AdjustAmount
    {
        get => _adjustAmount;
        set { if (Set(ref _adjustAmount, value ?? "")) MarkChanged(); }
    }

    public CountdownUnit AdjustUnit
    {
        get => _adjustUnit;
        set { if (Set(ref _adjustUnit, value)) MarkChanged(); }
    }

    public bool RulesEnabled
    {
        get => _rulesEnabled;
        set { if (Set(ref _rulesEnabled, value)) MarkChanged(); }
    }

    public string CoinThreshold
    {
        get => _coinThreshold;
        set { if (Set(ref _coinThreshold, value ?? "")) MarkChanged(); }
    }

    public string CoinSeconds
    {
        get => _coinSeconds;
        set { if (Set(ref _coinSeconds, value ?? "")) MarkChanged(); }
    }

    /// <summary>
    /// Validation is reported per property through the indexer, so the object-level error is always
    /// empty.
    /// </summary>
    public string Error => "";

    /// <summary>
    /// Each duration field first range-checks itself; only if it is valid does it show the shared
    /// zero-duration error, and only when all three parse. E.g. "00","00","00" puts the duration
    /// error on all three; "00","00","xx" leaves Hours and Minutes clear and puts the range error
    /// on Seconds.
    /// </summary>
    public string this[string columnName] => columnName switch
    {
        nameof(Hours) => NumberInput.TryLong(Hours, 0, 99, out _) ? TryDuration(out var total) && total == 0
            ? Localization.T("countdown_err_duration")
            : "" : NumberInput.IntegerError(0, 99),
        nameof(Minutes) => NumberInput.TryLong(Minutes, 0, 59, out _) ? TryDuration(out var total) && total == 0
            ? Localization.T("countdown_err_duration")
            : "" : NumberInput.IntegerError(0, 59),
        nameof(Seconds) => NumberInput.TryLong(Seconds, 0, 59, out _) ? TryDuration(out var total) && total == 0
            ? Localization.T("countdown_err_duration")
            : "" : NumberInput.IntegerError(0, 59),
        nameof(AdjustAmount) => NumberInput.TryLong(AdjustAmount, 1, CountdownTimer.MaxSeconds, out _) ? "" : NumberInput.IntegerError(1, CountdownTimer.MaxSeconds),
        nameof(CoinThreshold) => NumberInput.TryLong(CoinThreshold, 1, CountdownPreferences.MaxCoinThreshold, out _) ? "" : NumberInput.IntegerError(1, CountdownPreferences.MaxCoinThreshold),
        nameof(CoinSeconds) => NumberInput.TryLong(CoinSeconds, 0, CountdownTimer.MaxSeconds, out _) ? "" : NumberInput.IntegerError(0, CountdownTimer.MaxSeconds),
        _ => ""
    };

    // ---------------- 核心 ----------------
    /// <summary>持久化所有设置。输入非法时返回 false 并保留已保存值。</summary>
    public bool Flush()
    {
        // Stopping first keeps a pending debounced tick from running a second save after an
        // explicit call.
        _saveDelay.Stop();
        var preferences = Build();
        // With invalid input nothing is written, and since the timer is stopped, no retry happens
        // until the next edit.
        if (preferences is null) return false;
        var signature = JsonSerializer.Serialize(preferences);
        // Unchanged settings count as success without touching storage.
        if (signature == _savedSignature) return true;
        try
        {
            _runtime.SaveCountdown(preferences);
            // The signature moves only after a successful save, so after a failure the next Flush
            // tries again.
            _savedSignature = signature;
            Refresh();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            _status(Localization.T("status_save_failed") + " " + ex.Message, true);
            return false;
        }
    }

    /// <summary>
    /// Raising the input properties makes bindings query the indexer again, so validation messages
    /// appear in the new language.
    /// </summary>
    public void RefreshLocalized()
    {
        foreach (var option in StyleOptions) option.Refresh();
        foreach (var editor in ColorEditors) editor.RefreshLocalized();
        foreach (var row in GiftRows) row.RefreshLocalized();
        Raise(nameof(StateText));
        Raise(nameof(PrimaryLabel));
        Raise(nameof(Hours));
        Raise(nameof(Minutes));
        Raise(nameof(Seconds));
        Raise(nameof(AdjustAmount));
        Raise(nameof(CoinThreshold));
        Raise(nameof(CoinSeconds));
    }

    public void SetViewActive(bool active)
    {
        // Repeated calls with the same value, and any call after Dispose, do nothing.
        if (_disposed || _viewActive == active) return;
        _viewActive = active;
        if (!active)
        {
            _clock.Stop();
            return;
        }
        // Refreshing before the clock starts avoids showing a stale display until the first tick.
        Refresh();
        _clock.Start();
    }

    public void Dispose()
    {
        // Set first so a later SetViewActive(true) cannot restart the clock.
        _disposed = true;
        _viewActive = false;
        _clock.Stop();
        // Saves pending edits at once instead of waiting for the debounce; invalid input is simply
        // not saved.
        Flush();
    }

    /// <summary>
    /// All three fields are raised because each one's error depends on the total of all three.
    /// </summary>
    private void SetDuration(ref string field, string value, string name)
    {
        if (!Set(ref field, value ?? "", name)) return;
        Raise(nameof(Hours));
        Raise(nameof(Minutes));
        Raise(nameof(Seconds));
        MarkChanged();
    }

    private bool TryDuration(out long total)
    {
        total = 0;
        if (!NumberInput.TryLong(Hours, 0, 99, out var h) || !NumberInput.TryLong(Minutes, 0, 59, out var m) ||
            !NumberInput.TryLong(Seconds, 0, 59, out var s)) return false;
        // E.g. 1 h, 2 min, 5 s gives 3600 + 120 + 5 = 3725; the maximum 99:59:59 gives 359 999,
        // which matches the upper bound used for the adjust amount and coin seconds.
        total = h * 3600 + m * 60 + s;
        return true;
    }

    private CountdownPreferences? Build()
    {
        // Any single invalid field, a zero duration or any invalid gift row blocks the whole save.
        if (!TryDuration(out var duration) || duration == 0 ||
            !NumberInput.TryLong(AdjustAmount, 1, CountdownTimer.MaxSeconds, out var amount) ||
            !NumberInput.TryLong(CoinThreshold, 1, CountdownPreferences.MaxCoinThreshold, out var threshold) ||
            !NumberInput.TryLong(CoinSeconds, 0, CountdownTimer.MaxSeconds, out var coinSeconds) ||
            GiftRows.Any(r => !r.IsValid)) return null;
        return new CountdownPreferences
        {
            DurationSeconds = duration,
            Style = _style,
            AdjustAmount = amount,
            AdjustUnit = _adjustUnit,
            GiftRulesEnabled = _rulesEnabled,
            CoinThreshold = threshold,
            CoinSeconds = coinSeconds,
            GiftRules = GiftRows.Select(r => r.ToModel()).ToList(),
            DigitColor = DigitColor,
            PlateColor = PlateColor,
            FrameColor = FrameColor,
            StrokeColor = StrokeColor,
            GlowColor = GlowColor
        }.Normalized();
    }

    /// <summary>
    /// The effect channel is labelled as a shadow for the Clean style and as a glow for the others.
    /// </summary>
    private string ColorLabelKey(CountdownColorChannel channel) => channel switch
    {
        CountdownColorChannel.Plate => "countdown_plate_color",
        CountdownColorChannel.Frame => "countdown_frame_color",
        CountdownColorChannel.Stroke => "countdown_stroke_color",
        CountdownColorChannel.Glow => _style == CountdownStyle.Clean ? "countdown_shadow_color" : "countdown_glow_color",
        _ => "countdown_digit_color"
    };

    /// <summary>
    /// Any one colour edit raises all five colours and refreshes the style option previews before
    /// scheduling a save.
    /// </summary>
    private void ColorsChanged()
    {
        Raise(nameof(DigitColor));
        Raise(nameof(PlateColor));
        Raise(nameof(FrameColor));
        Raise(nameof(StrokeColor));
        Raise(nameof(GlowColor));
        foreach (var option in StyleOptions) option.RefreshColors();
        MarkChanged();
    }

    private void MarkChanged()
    {
        // Rows are added and removed through paths that end here, so HasGiftRows is raised here.
        Raise(nameof(HasGiftRows));
        _saveDelay.Stop();
        _saveDelay.Start();
    }

    /// <summary>
    /// Display is updated on every call; the state-dependent texts and command re-query run only
    /// when the state actually changes.
    /// </summary>
    private void Refresh()
    {
        var snapshot = _runtime.Countdown.GetSnapshot();
        Display = snapshot.Display;
        if (_state == snapshot.State) return;
        _state = snapshot.State;
        Raise(nameof(StateText));
        Raise(nameof(PrimaryLabel));
        // Asks WPF to re-evaluate command availability, so the primary and pause buttons follow
        // the new state.
        CommandManager.InvalidateRequerySuggested();
    }

    private void StartOrResume()
    {
        // Resuming does not flush, so edits made while paused stay pending until the debounce
        // runs.
        if (_state == CountdownState.Paused)
        {
            _runtime.Countdown.Resume();
            Refresh();
            return;
        }
        // Starting flushes first, so invalid input prevents the start and current edits are saved
        // before Start is called.
        if (!Flush())
        {
            _status(Localization.T("countdown_status_invalid"), true);
            return;
        }
        // Start reports failure as false, which is shown as the duration error.
        if (!_runtime.Countdown.Start())
            _status(Localization.T("countdown_err_duration"), true);
        Refresh();
    }

    private void ResetTimer()
    {
        // Confirmation is asked only when a run is in progress or paused; an idle or finished
        // timer resets at once.
        if ((_state == CountdownState.Running || _state == CountdownState.Paused) &&
            !StudioDialog.Confirm(Localization.T("countdown_reset_title"),
                Localization.T("countdown_reset_message"), Localization.T("countdown_reset"),
                DialogTone.Warning))
            return;
        // The Flush result is ignored here, so a reset still happens with invalid input.
        Flush();
        _runtime.Countdown.Reset();
        Refresh();
    }

    private void Adjust(int sign)
    {
        if (!NumberInput.TryLong(AdjustAmount, 1, CountdownTimer.MaxSeconds, out var amount))
        {
            _status(Localization.T("countdown_status_invalid"), true);
            return;
        }
        // The amount is converted to seconds for the chosen unit and negated for subtraction; a
        // false result is shown as the expired status.
        if (!_runtime.Countdown.Adjust(sign * CountdownTimer.ToSeconds(amount, _adjustUnit)))
            _status(Localization.T("countdown_status_expired"), true);
        Refresh();
    }

    private void PickGift(CountdownGiftRowVm? row)
    {
        // Opens the picker on the row's current gift, or on an empty id when adding a new row.
        _picker.Open(row?.GiftId ?? "", (id, name) =>
        {
            // An empty id is rejected, so every rule names a specific gift.
            if (id.Length == 0)
            {
                _status(Localization.T("countdown_status_gift_any"), true);
                return;
            }
            // The row being changed is excluded, so picking its own gift again is not treated as a
            // duplicate.
            if (GiftRows.Any(r => !ReferenceEquals(r, row) && r.GiftId == id))
            {
                _status(Localization.T("countdown_status_gift_duplicate"), true);
                return;
            }
            if (row is not null)
                row.ChangeGift(id, name);
            else
            {
                GiftRows.Add(new CountdownGiftRowVm(
                    new CountdownGiftRule { GiftId = id, GiftName = name }, MarkChanged));
                // Schedules a save and raises HasGiftRows for the new row.
                MarkChanged();
            }
        }, false, false);
    }

    /// <summary>
    /// The label and preset are lambdas so they read _style at call time and follow later style
    /// changes.
    /// </summary>
    private CountdownColorEditor CreateColorEditor(CountdownColorChannel channel, string value)
        => new(channel, () => ColorLabelKey(channel), value,
            () => CountdownTheme.Preset(_style, channel), ColorsChanged)
        {
            IsAvailable = CountdownTheme.Supports(_style, channel)
        };
}

public sealed class GameCommandOption : ObservableObject
{
    public GameCommandOption(GameCapability capability)
    {
        Capability = capability;
        // Re-raises both texts on a language change so bound labels read the new translations.
        Localization.Instance.LanguageChanged += (_, _) =>
        {
            Raise(nameof(Label));
            Raise(nameof(RangeText));
        };
    }

    public GameCapability Capability { get; }
    public string Id => Capability.Id;
    public string Label => Localization.T(Capability.LabelKey);
    /// <summary>
    /// Equal minimum and maximum show the fixed-amount text; otherwise both bounds are formatted
    /// into the range text.
    /// </summary>
    public string RangeText => Capability.Minimum == Capability.Maximum
        ? Localization.T("game_amount_fixed")
        : Localization.F("game_amount_range", Capability.Minimum, Capability.Maximum);
}
