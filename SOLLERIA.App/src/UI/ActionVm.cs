/*
 * Wraps one ActionDefinition for editing. The constructor copies its values into text fields and
 * live StepVm objects, the page edits them through bound properties, and ToModel builds a new
 * ActionDefinition only when every field and step validates. Steps are watched in two ways,
 * through collection changes and through each step's PropertyChanged. That keeps numbering and the
 * card's icon, summary, count and screen line current as steps are added, removed, moved or
 * edited. UsageCount is set from outside and only drives the used/unused text.
 */
using System.Collections.Specialized;
using System.Globalization;
using SOLLERIA.Core;

namespace SOLLERIA.App.UI;

/// <summary>
/// One saved, reusable action on the Actions page. Numbers
/// are edited as text and validated on save so typos offer localized corrections.
/// Steps are live VMs, so summaries & validation keep up with in-place edits.
/// </summary>
public sealed class ActionVm : ObservableObject, System.ComponentModel.IDataErrorInfo
{
    private string _name;
    private bool _enabled;
    private bool _repeat;
    private bool _skip;
    /// <summary>
    /// Cooldowns and cost are held as the raw typed text and parsed only in the indexer and in
    /// ToModel, so an invalid entry stays visible for correction instead of being lost.
    /// </summary>
    private string _globalText;
    private string _userText;
    private string _pointsText;
    private int _usageCount;

    public ActionVm(ActionDefinition a)
    {
        // A blank or whitespace Id gets a fresh GUID in "N" form (32 hex digits, no hyphens), so
        // every VM has a key even when its definition had none.
        Id = string.IsNullOrWhiteSpace(a.Id) ? System.Guid.NewGuid().ToString("N") : a.Id;
        _name = a.Name ?? "";
        _enabled = a.Enabled;
        _repeat = a.RepeatWithCombo;
        _skip = a.SkipOnNext;
        // NumberInput.Format turns the stored seconds back into editable text; the points cost is
        // written with invariant culture.
        _globalText = NumberInput.Format(a.GlobalCooldownSeconds);
        _userText = NumberInput.Format(a.UserCooldownSeconds);
        _pointsText = a.PointsCost.ToString(CultureInfo.InvariantCulture);
        // Fixed at construction: a cost of 0 hides the field, and later edits to PointsCostText do
        // not change it.
        ShowPointsCost = a.PointsCost != 0;
        // A null step list yields an empty collection. The initial steps exist before the
        // CollectionChanged handler is attached, so Renumber below is what wires their
        // PropertyChanged.
        Steps = new System.Collections.ObjectModel.ObservableCollection<StepVm>(
            (a.Steps ?? new System.Collections.Generic.List<ActionStep>()).Select(s => new StepVm(s)));
        Steps.CollectionChanged += OnStepsChanged;
        Renumber();
    }

    public string Id { get; private set; }
    public System.Collections.ObjectModel.ObservableCollection<StepVm> Steps { get; }

    public string Name
    {
        get => _name;
        // Name edits also re-raise DisplayName, whose untitled fallback depends on whether Name is
        // blank.
        set { if (Set(ref _name, value)) Raise(nameof(DisplayName)); }
    }

    /// <summary>Shown in card/detail headers; falls back to "(untitled)" like events.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Localization.T("actions_untitled") : Name;
    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }
    public bool RepeatWithCombo { get => _repeat; set => Set(ref _repeat, value); }
    public bool SkipOnNext { get => _skip; set => Set(ref _skip, value); }
    public string GlobalCooldownText { get => _globalText; set => Set(ref _globalText, value); }
    public string UserCooldownText { get => _userText; set => Set(ref _userText, value); }
    public string PointsCostText { get => _pointsText; set => Set(ref _pointsText, value); }

    /// <summary>The cost field is shown when the action already has a cost.</summary>
    public bool ShowPointsCost { get; private set; }

    /// <summary>True when any step is of a legacy kind.</summary>
    public bool HasLegacySteps => Steps.Any(s => s.IsLegacyKind);

    /// <summary>First step's glyph — a quick visual tag on the index card.</summary>
    public string Icon => Steps.Count > 0 ? StepVm.KindIcon(Steps[0].Kind) : "Icon.Actions";

    /// <summary>Card summary: first step's kind (with modifier) and how many more.</summary>
    public string Summary => Steps.Count switch
    {
        0 => Localization.T("actions_no_steps"),
        1 => Steps[0].KindLabel,
        _ => Steps[0].KindLabel + "  +" + (Steps.Count - 1).ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>Step count badge shown on the index card ("3 steps").</summary>
    public string StepsCountText => Localization.F("actions_steps_count", Steps.Count);

    /// <summary>The card's screen/duration display line, e.g. 1 · 10s — or "—"
    /// when the action has no display step.
    /// </summary>
    public string ScreenDurationText
    {
        get
        {
            // Only the first step with ShowDisplay counts; if the second and third steps both show
            // a display, the second one's screen and duration are used.
            var d = Steps.FirstOrDefault(s => s.ShowDisplay);
            // Natural durations use the fixed "screen · duration" layout; other durations go
            // through the localized format.
            return d == null ? "—"
                : d.ShowNaturalDuration ? $"{d.Screen} · {d.DurationSummary}"
                : Localization.F("actions_screen_duration", d.Screen, d.DurationSummary);
        }
    }

    /// <summary>How many enabled event rules currently point at this action.</summary>
    public int UsageCount
    {
        get => _usageCount;
        // UsageText and IsUsed are computed from _usageCount, so they are re-raised only when Set
        // reports an actual change.
        set { if (Set(ref _usageCount, value)) { Raise(nameof(UsageText)); Raise(nameof(IsUsed)); } }
    }

    public bool IsUsed => _usageCount > 0;
    public string UsageText => _usageCount != 0
        ? Localization.F("actions_used_by", _usageCount) : Localization.T("actions_unused");

    private void OnStepsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Incoming steps are subscribed and removed steps unsubscribed. For a Move the same item
        // is in both lists and ends up unsubscribed, and Renumber then reattaches it.
        if (e.NewItems != null) foreach (StepVm s in e.NewItems) s.PropertyChanged += OnStepPropertyChanged;
        if (e.OldItems != null) foreach (StepVm s in e.OldItems) s.PropertyChanged -= OnStepPropertyChanged;
        // Indices and card properties are recomputed after every kind of change, since a move or
        // removal can change which step is first.
        Renumber();
        RefreshSummary();
    }

    private void OnStepPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties changed, so it is treated like a
        // change to one of the three properties the card summaries read.
        if (e.PropertyName is null or "" or nameof(StepVm.Kind) or nameof(StepVm.Screen)
            or nameof(StepVm.DurationSummary))
            RefreshSummary();
    }

    private void Renumber()
    {
        // Indices are 1-based: three steps get 1, 2 and 3. Detaching before attaching keeps one
        // subscription per step however often this runs.
        for (int i = 0; i < Steps.Count; i++)
        {
            Steps[i].Index = i + 1;
            Steps[i].PropertyChanged -= OnStepPropertyChanged;
            Steps[i].PropertyChanged += OnStepPropertyChanged;
        }
    }

    public void RefreshSummary()
    {
        // Re-raises every card property derived from the steps. It is called after structural
        // changes and relevant step edits, and it is public so callers can force a refresh.
        Raise(nameof(Summary)); Raise(nameof(Icon)); Raise(nameof(StepsCountText));
        Raise(nameof(ScreenDurationText));
    }

    /// <summary>Language flip: labels & summaries recompute from their keys.</summary>
    public void RefreshLocalized()
    {
        // Steps refresh first so their labels are in the new language before the summaries are
        // re-read. The three text fields are re-raised so bindings re-query the indexer and show
        // range messages in the new language.
        foreach (var s in Steps) s.RefreshLocalized();
        RefreshSummary();
        Raise(nameof(DisplayName));
        Raise(nameof(UsageText));
        Raise(nameof(GlobalCooldownText)); Raise(nameof(UserCooldownText)); Raise(nameof(PointsCostText));
    }

    #region Validation

    /// <summary>
    /// Empty: only per-field errors are reported.
    /// </summary>
    public string Error => string.Empty;

    /// <summary>
    /// Cooldowns must parse to a number from 0 to 86400 and the cost to an integer from 0 to
    /// 1,000,000,000. Name fails only above 200 characters, so an empty name is allowed and shows
    /// as untitled.
    /// </summary>
    public string this[string columnName] => columnName switch
    {
        nameof(GlobalCooldownText) =>
            NumberInput.TryDouble(GlobalCooldownText, 0, 86400, out _) ? "" : NumberInput.RangeError(0, 86400),
        nameof(UserCooldownText) =>
            NumberInput.TryDouble(UserCooldownText, 0, 86400, out _) ? "" : NumberInput.RangeError(0, 86400),
        nameof(PointsCostText) =>
            NumberInput.TryInt(PointsCostText, 0, 1_000_000_000, out _) ? "" : NumberInput.IntegerError(0, 1_000_000_000),
        nameof(Name) => Name.Length > 200 ? Localization.F("err_too_long", 200) : "",
        _ => "",
    };

    public ActionDefinition? ToModel(System.Collections.Generic.List<string> errors)
    {
        // Only errors added during this call decide the result, so one shared list can collect
        // messages from many actions and a failure elsewhere does not block this one.
        int before = errors.Count;
        // Each failing field adds a line such as "<display name> · <field label> — <message>",
        // with the label looked up under "field_" plus the property name.
        foreach (string p in new[] { nameof(Name), nameof(GlobalCooldownText), nameof(UserCooldownText), nameof(PointsCostText) })
        {
            string msg = this[p];
            if (msg.Length > 0) errors.Add(DisplayName + " · " + Localization.T("field_" + p) + " — " + msg);
        }
        if (Steps.Count > 50)
            errors.Add(DisplayName + " · " + Localization.F("err_too_many_steps", 50));

        var steps = new System.Collections.Generic.List<ActionStep>();
        // Every step is validated even after a field error, so one save reports all problems at
        // once; steps file their messages under this action's display name.
        foreach (StepVm s in Steps)
        {
            ActionStep? m = s.ToModel(errors, DisplayName);
            if (m != null) steps.Add(m);
        }
        // Any new error returns null. Otherwise the parses below cannot fail because the same
        // ranges were just checked, so their success results are ignored.
        if (errors.Count != before) return null;
        NumberInput.TryDouble(GlobalCooldownText, 0, 86400, out double g);
        NumberInput.TryDouble(UserCooldownText, 0, 86400, out double u);
        NumberInput.TryInt(PointsCostText, 0, 1_000_000_000, out int pts);
        // Name is trimmed only in the saved model; the VM keeps the untrimmed text.
        return new ActionDefinition
        {
            Id = Id, Name = Name.Trim(), Enabled = Enabled,
            Steps = steps, GlobalCooldownSeconds = g, UserCooldownSeconds = u,
            RepeatWithCombo = RepeatWithCombo, SkipOnNext = SkipOnNext,
            PointsCost = pts,
        };
    }
    #endregion

    /// <summary>A fresh copy of this action under a new id and the given name.</summary>
    public ActionVm CloneAsNew(string name)
    {
        // Values are copied as raw text, so an invalid cooldown or cost carries over and is
        // reported when the copy is saved. ShowPointsCost is copied because the empty definition
        // would otherwise hide the cost field.
        var copy = new ActionVm(new ActionDefinition())
        {
            Name = name, Enabled = Enabled, RepeatWithCombo = RepeatWithCombo, SkipOnNext = SkipOnNext,
            GlobalCooldownText = GlobalCooldownText, UserCooldownText = UserCooldownText,
            PointsCostText = PointsCostText, ShowPointsCost = ShowPointsCost,
        };
        // Steps added here go through OnStepsChanged, so the copy's steps are numbered and wired
        // like the original's.
        foreach (StepVm s in Steps) copy.Steps.Add(s.CloneAsNew());
        return copy;
    }
}
