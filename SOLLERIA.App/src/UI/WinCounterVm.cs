/*
 * Binds the win counter panel to the active project's settings, which StudioRuntime loads and
 * stores. Most edits pass through Save or Persist: the runtime applies the change, and the panel
 * reloads from the runtime when it reports false or throws a file, access or crypto error. Changes
 * made elsewhere arrive through WinsChanged, are moved onto the UI dispatcher, and raise only the
 * properties whose values differ. Reload sets _reloading while it raises every property, so
 * setters that check the flag ignore values that bindings write back. A gift draft (_selection,
 * Amount, Negative) is edited on its own and then stored as a rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using SOLLERIA.App.Services;

namespace SOLLERIA.App.UI;

public sealed class WinCounterVm : ObservableObject, IDisposable
{
    private readonly StudioRuntime _runtime;
    /// <summary>
    /// Captured at construction, so the view model must be built on the UI thread it notifies.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
    private readonly Action<string, bool> _status;
    /// <summary>
    /// Replaced by the Reload call at the end of the constructor.
    /// </summary>
    private WinCounterSettings _settings = new(0, 10, 1, "crown", "mali");
    /// <summary>
    /// True only during RaiseAll in Reload.
    /// </summary>
    private bool _reloading;
    /// <summary>
    /// Project id read at the last Reload; edits and picker callbacks are tied to it.
    /// </summary>
    private string _project = "";
    private WinGift? _selection;
    private string _amount = "1";
    private bool _negative;

    public IReadOnlyList<LocalizedOption> Motions { get; } =
    [
        new("slide", "win_slide"),
        new("pop", "win_pop"),
        new("flip", "win_flip"),
        new("off", "win_off")
    ];

    public IReadOnlyList<LocalizedOption> Fonts { get; } =
    [
        new("mali", "win_mali"),
        new("kanit", "win_kanit"),
        new("system", "win_system"),
        new("pixel", "win_pixel"),
        new("cherry", "win_cherry")
    ];

    public WinCounterVm(StudioRuntime runtime, Action<string, bool> status, Action<string> copy, GiftPickerVm? picker = null)
    {
        _runtime = runtime;
        _status = status;
        // Add and Subtract call the runtime's AdjustWins with the current Step instead of
        // rewriting the settings through Save.
        Add = new RelayCommand(_ => Persist(() => _runtime.AdjustWins(_project, _settings.Step)));
        Subtract = new RelayCommand(_ => Persist(() => _runtime.AdjustWins(_project, -_settings.Step)));
        Reset = new RelayCommand(_ => Save(s => s with { Score = 0 }));
        Copy = new RelayCommand(_ => copy(Link));
        ChangeTheme = new RelayCommand(value => { if (value is string s) Theme = s; });
        PickGift = new RelayCommand(_ =>
        {
            // Kept so that a pick arriving after Reload has switched projects is ignored.
            var project = _project;
            picker?.Open("", (id, name) =>
            {
                if (project != _project) return;
                var entry = Rules.FirstOrDefault(g => g.Id == id);
                // An existing rule for the gift is reused so its delta can be edited; otherwise a
                // new draft with delta 1 is made, named by its id when the name is blank.
                _selection = entry ?? new WinGift(id, string.IsNullOrWhiteSpace(name) ? id : name, 1);
                Amount = Math.Abs(_selection.Delta).ToString();
                Negative = _selection.Delta < 0;
                Raise(nameof(GiftTitle));
            }, false, false);
        });
        EditGift = new RelayCommand(value =>
        {
            if (value is not WinGift g) return;
            _selection = g;
            Amount = Math.Abs(g.Delta).ToString();
            Negative = g.Delta < 0;
            Raise(nameof(GiftTitle));
        });
        StoreGift = new RelayCommand(_ =>
        {
            var selected = _selection;
            if (selected == null) { _status(Localization.T("sound_pick_gift"), true); return; }
            // The amount must be 1 to 999999, and the sign comes only from Negative, so typing
            // "-5" is rejected.
            if (!int.TryParse(Amount, out var amount) || amount < 1 || amount > WinCounterSettings.Limit)
            {
                _status(Localization.T("win_limit"), true);
                return;
            }
            // Storing replaces any rule with the same id. The limit counts only the other rules:
            // with 256 rules, editing one of them passes (255 others), but adding a new gift
            // fails.
            var rest = Rules.Where(g => g.Id != selected.Id).ToArray();
            if (rest.Length >= 256) { _status(Localization.T("win_full"), true); return; }
            var updated = selected with { Delta = Negative ? -amount : amount };
            Save(s => s with
            {
                Gifts = [.. rest, updated]
            });
            // The draft is cleared only if Rules, as it stands once Save returns, holds the
            // updated rule.
            if (Rules.Contains(updated)) ClearDraft();
        });
        DeleteGift = new RelayCommand(value =>
        {
            if (value is not WinGift gift) return;
            Save(s => s with { Gifts = Rules.Where(g => g.Id != gift.Id).ToArray() });
            if (_selection?.Id == gift.Id) ClearDraft();
        });
        // A null colour and an Outline of -1 make the getters fall back to the theme defaults.
        DefaultColors = new RelayCommand(_ => Save(s => s with
        {
            Ink = null,
            Stroke = null,
            Outline = -1
        }));
        // Subscribed before the first Reload; Dispose removes the handler.
        _runtime.WinsChanged += OnWinsChanged;
        Reload();
    }

    public string Amount { get => _amount; set => Set(ref _amount, value, nameof(Amount)); }
    public bool Negative { get => _negative; set => Set(ref _negative, value, nameof(Negative)); }
    /// <summary>
    /// A null gift list reads as empty.
    /// </summary>
    public WinGift[] Rules => _settings.Gifts ?? Array.Empty<WinGift>();

    private void OnWinsChanged(string project)
    {
        // Events from another thread are queued onto the UI dispatcher.
        if (_dispatcher.CheckAccess()) ApplyOverlayChange(project);
        else _dispatcher.InvokeAsync(() => ApplyOverlayChange(project));
    }

    private void ApplyOverlayChange(string project)
    {
        // Skips events for other projects, including ones queued before a project switch.
        if (project != _project || project != _runtime.ActiveProjectId) return;
        var old = _settings;
        _settings = _runtime.LoadWins();
        if (old.Motion != Motion) Raise(nameof(Motion));
        // Theme is compared too, because the Ink and Outline defaults depend on it; Theme already
        // reads the new settings here.
        if (old.Ink != _settings.Ink || old.Stroke != _settings.Stroke || old.Outline != _settings.Outline || old.Theme != Theme)
        {
            Raise(nameof(Ink));
            Raise(nameof(Stroke));
            Raise(nameof(Outline));
        }
        // Compared element by element, so only a change to the list's contents raises Rules.
        if (!(old.Gifts ?? []).SequenceEqual(Rules)) Raise(nameof(Rules));
        if (old.Score != _settings.Score) Raise(nameof(Score));
        if (old.Goal != _settings.Goal) Raise(nameof(Goal));
        if (old.Step != _settings.Step) Raise(nameof(Step));
        if (old.Theme != _settings.Theme) Raise(nameof(Theme));
        if (old.Font != _settings.Font) { Raise(nameof(Font)); Raise(nameof(DisplayFont)); }
        if (old.Score != _settings.Score || old.Goal != _settings.Goal) Raise(nameof(Display));
    }

    private void ClearDraft()
    {
        _selection = null;
        Amount = "1";
        Negative = false;
        Raise(nameof(GiftTitle));
    }

    public string GiftTitle => _selection?.Name ?? Localization.T("sound_pick_gift");

    public ICommand PickGift { get; }
    public ICommand StoreGift { get; }
    public ICommand EditGift { get; }
    public ICommand DeleteGift { get; }
    public ICommand DefaultColors { get; }

    private void Save(Func<WinCounterSettings, WinCounterSettings> edit)
    {
        Persist(() => _runtime.UpdateWins(_project, edit));
    }

    /// <summary>
    /// A false result means the runtime did not apply the change, and Reload resyncs the panel.
    /// Only the three listed exception types are caught.
    /// </summary>
    private void Persist(Func<bool> apply)
    {
        try
        {
            if (!apply()) Reload();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            _status(Localization.T("status_save_failed"), true);
            Reload();
        }
    }

    public string Motion { get => _settings.Motion; set { if (!_reloading && value != null && value != Motion) Save(s => s with { Motion = value }); } }
    /// <summary>
    /// With no stored Ink, theme "candy" gives "#712443" and any theme not named here gives
    /// "#FFF3BA".
    /// </summary>
    public string Ink { get => _settings.Ink ?? (Theme == "candy" ? "#712443" : Theme == "arcade" ? "#EFFFFF" : Theme == "sugar" ? "#FFF1E7" : "#FFF3BA"); set { if (!_reloading && value != Ink) Save(s => s with { Ink = value }); } }
    /// <summary>
    /// Under "crown" with Outline -1, the effective outline is 0, so setting a stroke also stores
    /// an Outline of 3.
    /// </summary>
    public string Stroke { get => _settings.Stroke ?? "#572846"; set { if (!_reloading && value != Stroke) Save(s => s with { Stroke = value, Outline = Outline == 0 ? 3 : Outline }); } }
    /// <summary>
    /// A negative stored value means the theme default: 4 for "sugar", 0 otherwise.
    /// </summary>
    public int Outline { get => _settings.Outline >= 0 ? _settings.Outline : (Theme == "sugar" ? 4 : 0); set { if (!_reloading && value != Outline) Save(s => s with { Outline = value }); } }
    public int PlusKey => _settings.PlusKey;
    public int MinusKey => _settings.MinusKey;
    /// <summary>0 idle / 1 recording the plus key / -1 recording the minus key.</summary>
    public int Recording { get; private set; }
    public string PlusLabel => KeyLabel(1, PlusKey);
    public string MinusLabel => KeyLabel(-1, MinusKey);

    /// <summary>
    /// The key being recorded shows a press prompt; code 0 means no key has been set.
    /// </summary>
    private string KeyLabel(int direction, int code)
    {
        return Recording == direction ? Localization.T("speech_key_press") :
            code == 0 ? Localization.T("win_key") : SpeechToggleKeys.Label(code);
    }

    public event Action? KeysChanged;

    /// <summary>
    /// Both labels are raised because either one can leave the recording state.
    /// </summary>
    public void Record(int direction)
    {
        Recording = direction;
        Raise(nameof(PlusLabel));
        Raise(nameof(MinusLabel));
        KeysChanged?.Invoke();
    }

    public void SetKey(int direction, int code)
    {
        // Any direction other than 1 writes MinusKey.
        Save(s => direction == 1 ? s with { PlusKey = code } : s with { MinusKey = code });
        Record(0);
    }

    public void KeyError() => _status(Localization.T("speech_key_taken"), true);

    public ICommand Add { get; }
    public ICommand Subtract { get; }
    public ICommand Reset { get; }
    public ICommand Copy { get; }
    public ICommand ChangeTheme { get; }
    public string Link => _runtime.WinsUrl;
    public string Display => $"{_settings.Score} / {_settings.Goal} WIN";

    /// <summary>
    /// "pixel" and "cherry" load font families from Assets/Fonts under the app base directory; an
    /// unknown value falls back to Segoe UI.
    /// </summary>
    public FontFamily DisplayFont => _settings.Font switch
    {
        "mali" => ImageFonts.Resolve("bundled:Mali").Render,
        "kanit" => ImageFonts.Resolve("bundled:Kanit").Render,
        "pixel" or "cherry" => new FontFamily(new Uri(AppContext.BaseDirectory),
            "./Assets/Fonts/#" + (Font == "pixel" ? "Press Start 2P" : "Cherry Bomb One")),
        _ => new FontFamily("Segoe UI")
    };

    /// <summary>
    /// Score accepts -999999 to 999999; Goal and Step accept 1 to 999999.
    /// </summary>
    public string Score { get => _settings.Score.ToString(); set => Number(value, _settings.Score, -WinCounterSettings.Limit, (s, x) => s with { Score = x }); }
    public string Goal { get => _settings.Goal.ToString(); set => Number(value, _settings.Goal, 1, (s, x) => s with { Goal = x }); }
    public string Step { get => _settings.Step.ToString(); set => Number(value, _settings.Step, 1, (s, x) => s with { Step = x }); }
    /// <summary>
    /// Only the four listed theme names are accepted, and only when the value changes.
    /// </summary>
    public string Theme { get => _settings.Theme; set { if (value is "crown" or "candy" or "arcade" or "sugar" && value != Theme) Save(s => s with { Theme = value }); } }
    public string Font { get => _settings.Font; set { if (!_reloading && value is "mali" or "kanit" or "system" or "pixel" or "cherry" && value != Font) Save(s => s with { Font = value }); } }
    /// <summary>
    /// Out-of-range or unparsable text shows the limit message, and Reload puts the stored value
    /// back into the bound box.
    /// </summary>
    private void Number(string text, int current, int min, Func<WinCounterSettings, int, WinCounterSettings> edit)
    {
        if (_reloading) return;
        if (int.TryParse(text, out var value) && value >= min && value <= WinCounterSettings.Limit)
        {
            if (value != current) Save(s => edit(s, value));
        }
        else
        {
            _status(Localization.T("win_limit"), true);
            Reload();
        }
    }

    public void Reload()
    {
        // Drops any gift draft, then rereads the active project and its settings.
        ClearDraft();
        _project = _runtime.ActiveProjectId;
        _settings = _runtime.LoadWins();
        _reloading = true;
        // The finally block clears the flag even if a handler throws.
        try { RaiseAll(); } finally { _reloading = false; }
        // Also cancels any key recording that was in progress.
        Record(0);
    }

    public void Dispose()
    {
        _runtime.WinsChanged -= OnWinsChanged;
    }
}
