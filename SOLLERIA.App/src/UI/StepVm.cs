/*
 * Provides an editable form model for one action step, which is loaded from a saved ActionStep and
 * written back to one. The constructor normalises the saved values into text fields and clamped
 * numbers. Kind decides which editor sections are visible and which fields are validated. Property
 * setters raise change notices for the summary and visibility flags that depend on them.
 * Validation goes through the IDataErrorInfo indexer, and ToModel uses the same indexer to collect
 * errors before building a new ActionStep. A managed media reference is kept apart from the
 * display name shown in MediaPath.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using SOLLERIA.App.Services;
using SOLLERIA.Core;

namespace SOLLERIA.App.UI;

/// <summary>Editable view-model for one action step, with validation for every numeric field.</summary>
public sealed class StepVm : ObservableObject, IDataErrorInfo
{
    private ActionKind _kind;
    /// <summary>
    /// Numeric inputs are held as raw text so that invalid entries stay visible and can be flagged
    /// by the indexer instead of being rejected.
    /// </summary>
    private string _text, _url, _method, _body, _keys, _holdText, _target, _mediaPath, _durationText, _scene, _source, _minecraft, _amountText;
    private DestinationScope _scope;
    private double _volume;
    private int _screen;
    /// <summary>
    /// Game id and command are never edited here; they are copied from the saved step into ToModel
    /// and CloneAsNew unchanged.
    /// </summary>
    private readonly string _gameId, _gameCommand;

    public StepVm(ActionStep s)
    {
        // A blank saved Id gets a new GUID in "N" format (32 hex digits, no hyphens), so every
        // view-model has an identity.
        Id = string.IsNullOrWhiteSpace(s.Id) ? Guid.NewGuid().ToString("N") : s.Id;
        _kind = s.Kind; _text = s.Text ?? ""; _url = s.Url ?? "";
        // A blank method becomes POST, and any other value is upper-cased, so "get" is shown as
        // "GET".
        _method = string.IsNullOrWhiteSpace(s.HttpMethod) ? "POST" : s.HttpMethod.ToUpperInvariant();
        _body = s.BodyJson ?? "{}"; _scope = s.Scope; _keys = s.Keys ?? "";
        _holdText = s.HoldMilliseconds.ToString(CultureInfo.InvariantCulture);
        _target = s.TargetProcess ?? ""; _mediaPath = s.MediaPath ?? "";
        // A NaN or infinite saved volume falls back to 0.8 before clamping, and 1.7 becomes 1.
        _volume = Math.Clamp(double.IsFinite(s.Volume) ? s.Volume : 0.8, 0, 1);
        if (MediaCatalog.TryParseReference(_mediaPath, out MediaReference media))
        {
            // For a managed media reference, the raw reference is stored and only its display name
            // is put in the editable path text.
            _mediaReference = _mediaPath; _mediaDisplayName = media.DisplayName; _mediaPath = media.DisplayName;
        }
        _audioStartMs = Math.Max(0, s.AudioStartMs);
        // An end point is kept only if it is after the start, so start 2000 with end 1500 loads as
        // no end (0).
        _audioEndMs = s.AudioEndMs > _audioStartMs ? s.AudioEndMs : 0;
        // A video with no media path starts in natural-duration mode even if the saved flag is
        // off.
        _useNaturalVideoDuration = s.Kind == ActionKind.Video && (s.UseNaturalVideoDuration || _mediaPath.Length == 0);
        _naturalVideoDuration = s.UseNaturalVideoDuration && s.DurationSeconds > 0 ? s.DurationSeconds : null;
        // In natural mode the manual text still gets a usable value: a saved 0 shows 5, and a
        // saved 400 shows 300.
        _durationText = NumberInput.Format(s.UseNaturalVideoDuration
            ? Math.Clamp(s.DurationSeconds > 0 ? s.DurationSeconds : 5, 0.2, 300)
            : s.DurationSeconds);
        _screen = Math.Clamp(s.Screen, 1, 5); _scene = s.SceneName ?? ""; _source = s.SourceName ?? "";
        _minecraft = s.MinecraftCommand ?? ""; _amountText = s.Amount.ToString(CultureInfo.InvariantCulture);
        _gameId = s.GameId ?? ""; _gameCommand = s.GameCommand ?? "";
        // The kind at load time decides whether a legacy kind is offered in KindChoices.
        _originalKind = s.Kind;
        _mediaScale = MediaPlacement.NormalizeScale(s.MediaScalePercent);
        _mediaX = MediaPlacement.NormalizePosition(s.MediaPositionX);
        _mediaY = MediaPlacement.NormalizePosition(s.MediaPositionY);
    }

    public string Id { get; }
    private int _index;
    public int Index { get => _index; set => Set(ref _index, value); }

    private bool _targetCleared, _isRecordingKeys;
    private string _mediaReference, _mediaDisplayName;
    private double _mediaScale = MediaPlacement.DefaultScalePercent, _mediaX = MediaPlacement.DefaultPosition, _mediaY = MediaPlacement.DefaultPosition;
    /// <summary>
    /// Sentinel value for the "custom" entry in the preset lists; the preset setters ignore
    /// negative values.
    /// </summary>
    private const double CustomPreset = -1;

    public ActionKind Kind
    {
        get => _kind;
        set
        {
            // Nothing below runs unless Set reports a real change.
            if (!Set(ref _kind, value)) return;
            // Switching to Keypress marks the target process as cleared, so ToModel saves it
            // empty.
            if (value == ActionKind.Keypress) _targetCleared = true;
            // Media picked for the old kind is dropped if the catalog does not accept it for the
            // new kind; ShowMedia already reads the new kind here.
            if (ShowMedia && MediaPath.Length > 0 && !MediaCatalog.IsActionMedia(value, StoredMediaPath)) SetStoredMedia("");
            if (value == ActionKind.Video) UseNaturalVideoDuration = true;
            RaiseAll();
        }
    }
    public string Text { get => _text; set { if (Set(ref _text, value)) Raise(nameof(Detail)); } }
    public string Url { get => _url; set { if (Set(ref _url, value)) Raise(nameof(Detail)); } }
    public string HttpMethod { get => _method; set => Set(ref _method, value); }
    public string BodyJson { get => _body; set => Set(ref _body, value); }
    public DestinationScope Scope { get => _scope; set => Set(ref _scope, value); }
    /// <summary>
    /// The target is marked cleared on every assignment, even when the value is unchanged, so a
    /// keypress step whose Keys was set saves an empty target process.
    /// </summary>
    public string Keys { get => _keys; set { _targetCleared = true; if (Set(ref _keys, value)) Raise(nameof(Detail)); } }
    public string HoldText { get => _holdText; set => Set(ref _holdText, value); }
    public string TargetProcess { get => _target; set => Set(ref _target, value); }
    public bool IsRecordingKeys
    {
        get => _isRecordingKeys;
        set
        {
            if (!Set(ref _isRecordingKeys, value)) return;
            // Starting or stopping a recording discards any modifier text shown by an earlier
            // capture.
            _recordingModifiers = "";
            Raise(nameof(KeyCaptureHint));
            Raise(nameof(RecordButtonLabel));
        }
    }
    private string _recordingModifiers = "", _keyCaptureError = "";
    public string KeyCaptureError { get => _keyCaptureError; set { if (Set(ref _keyCaptureError, value ?? "")) Raise(nameof(HasKeyCaptureError)); } }
    public bool HasKeyCaptureError => _keyCaptureError.Length > 0;
    public string KeyCaptureHint => _recordingModifiers.Length == 0
        ? Localization.T("keys_record_waiting")
        : Localization.T("keys_record_waiting") + "  " + _recordingModifiers + "+…";
    public string RecordButtonLabel => Localization.T(_isRecordingKeys ? "keys_record_cancel" : "keys_record_button");
    /// <summary>
    /// A null modifier string becomes empty, which returns the hint to its plain waiting text.
    /// </summary>
    public void ShowRecordingModifiers(string modifiers) { _recordingModifiers = modifiers ?? ""; Raise(nameof(KeyCaptureHint)); }
    public string MediaPath
    {
        get => _mediaPath;
        set
        {
            if (Set(ref _mediaPath, value))
            {
                Raise(nameof(Detail)); Raise(nameof(StoredMediaPath)); Raise(nameof(HasManagedMedia));
                Raise(nameof(ShowAudioClip)); Raise(nameof(ShowVolume));
            }
        }
    }
    /// <summary>
    /// The managed reference is used only while the visible text still equals its display name;
    /// once the user edits the text, the typed path is stored instead.
    /// </summary>
    public string StoredMediaPath => _mediaReference is not null && _mediaPath == _mediaDisplayName ? _mediaReference : _mediaPath;
    public bool HasManagedMedia => MediaCatalog.IsReferenceLike(StoredMediaPath);
    public void SetStoredMedia(string stored)
    {
        // Choosing different media resets the audio clip range, because trim points from the old
        // file do not apply.
        if (stored != StoredMediaPath) { AudioStartMs = 0; AudioEndMs = 0; }
        if (MediaCatalog.TryParseReference(stored, out MediaReference media))
        {
            _mediaReference = stored; _mediaDisplayName = media.DisplayName; MediaPath = media.DisplayName;
        }
        else
        {
            _mediaReference = null; _mediaDisplayName = null; MediaPath = stored;
        }
        // ShowAudioClip and ShowVolume depend on StoredMediaPath, which can change with the
        // managed reference even when the MediaPath text stays the same.
        Raise(nameof(StoredMediaPath)); Raise(nameof(HasManagedMedia)); Raise(nameof(ShowAudioClip)); Raise(nameof(ShowVolume));
    }

    /// <summary>
    /// An exact match with a listed value returns that value, and anything else maps to the custom
    /// entry, so scale 60 shows as Custom.
    /// </summary>
    private static double PresetOf(double value, IReadOnlyList<LocalizedOption> options) =>
        options.Select(o => (double)o.Value).Any(v => v == value) ? value : CustomPreset;
    public double MediaScale
    {
        get => _mediaScale;
        // The value is normalised first and then rounded, so 74.6 is stored as 75 and the size
        // preset then shows Large.
        set { if (Set(ref _mediaScale, Math.Round(MediaPlacement.NormalizeScale(value)))) { Raise(nameof(MediaSizePreset)); Raise(nameof(MediaScaleText)); } }
    }
    public double MediaPositionX
    {
        get => _mediaX;
        set { if (Set(ref _mediaX, Math.Round(MediaPlacement.NormalizePosition(value)))) { Raise(nameof(MediaHorizontalPreset)); Raise(nameof(MediaPositionXText)); } }
    }
    public double MediaPositionY
    {
        get => _mediaY;
        set { if (Set(ref _mediaY, Math.Round(MediaPlacement.NormalizePosition(value)))) { Raise(nameof(MediaVerticalPreset)); Raise(nameof(MediaPositionYText)); } }
    }
    /// <summary>
    /// Picking Custom (-1) leaves the current scale as it is; any other preset value is routed
    /// through MediaScale for normalising.
    /// </summary>
    public double MediaSizePreset { get => PresetOf(_mediaScale, MediaSizeOptions); set { if (value >= 0) MediaScale = value; } }
    public double MediaHorizontalPreset { get => PresetOf(_mediaX, MediaHorizontalOptions); set { if (value >= 0) MediaPositionX = value; } }
    public double MediaVerticalPreset { get => PresetOf(_mediaY, MediaVerticalOptions); set { if (value >= 0) MediaPositionY = value; } }
    public string MediaScaleText => NumberInput.Format(Math.Round(_mediaScale)) + "%";
    public string MediaPositionXText => NumberInput.Format(Math.Round(_mediaX)) + "%";
    public string MediaPositionYText => NumberInput.Format(Math.Round(_mediaY)) + "%";
    public bool ShowMediaPlacement => Kind is ActionKind.Image or ActionKind.Video;
    public bool ShowImageDurationHint => Kind == ActionKind.Image;
    public bool ShowVideoDuration => Kind == ActionKind.Video;
    /// <summary>
    /// The &amp;&amp; binds before ||, so this is true for untrimmed audio, or for video without
    /// natural duration.
    /// </summary>
    public bool ShowPlayableDurationHint => Kind == ActionKind.Audio && !HasAudioTrim || (ShowVideoDuration && !UseNaturalVideoDuration);
    /// <summary>
    /// A manual duration is hidden when audio is trimmed or when video uses its natural length; the
    /// indexer skips DurationText in both cases.
    /// </summary>
    public bool ShowManualDuration => !HasAudioTrim && (!ShowVideoDuration || !UseNaturalVideoDuration);
    public bool ShowNaturalDuration => ShowVideoDuration && UseNaturalVideoDuration;
    private bool _useNaturalVideoDuration;
    private double? _naturalVideoDuration;
    internal bool HasNaturalVideoDuration => _naturalVideoDuration.HasValue;
    public bool UseNaturalVideoDuration
    {
        get => _useNaturalVideoDuration;
        set
        {
            if (!Set(ref _useNaturalVideoDuration, value))
                return;
            Raise(nameof(ShowManualDuration));
            Raise(nameof(ShowNaturalDuration));
            Raise(nameof(ShowPlayableDurationHint));
            Raise(nameof(DurationText));
            Raise(nameof(DurationSummary));
        }
    }
    public string NaturalVideoDurationText =>
        _naturalVideoDuration is { } seconds
            ? Localization.F("media_duration_seconds", NumberInput.Format(Math.Round(seconds, 2)))
            : Localization.T("media_duration_until_end");
    public string DurationSummary => ShowNaturalDuration ? NaturalVideoDurationText : DurationText;
    /// <summary>
    /// Only stores and announces the measured length; it does not switch natural mode on or off.
    /// </summary>
    internal void SetNaturalVideoDuration(double? seconds)
    {
        _naturalVideoDuration = seconds;
        Raise(nameof(NaturalVideoDurationText));
        Raise(nameof(DurationSummary));
    }
    public double Volume { get => _volume; set { if (Set(ref _volume, Math.Clamp(value, 0, 1))) Raise(nameof(VolumeText)); } }
    /// <summary>
    /// Volume 0.8 shows as "80%".
    /// </summary>
    public string VolumeText => ((int)Math.Round(_volume * 100)).ToString(CultureInfo.InvariantCulture) + "%";
    public string DurationText { get => _durationText; set { if (Set(ref _durationText, value)) Raise(nameof(DurationSummary)); } }
    /// <summary>
    /// Out-of-range screen numbers are clamped, not rejected: 0 becomes 1 and 9 becomes 5.
    /// </summary>
    public int Screen { get => _screen; set => Set(ref _screen, Math.Clamp(value, 1, 5)); }
    public string SceneName { get => _scene; set { if (Set(ref _scene, value)) Raise(nameof(Detail)); } }
    public string SourceName { get => _source; set { if (Set(ref _source, value)) Raise(nameof(Detail)); } }
    public string MinecraftCommand { get => _minecraft; set { if (Set(ref _minecraft, value)) Raise(nameof(Detail)); } }
    public string AmountText { get => _amountText; set { if (Set(ref _amountText, value)) Raise(nameof(Detail)); } }

    public bool ShowWebhook => Kind == ActionKind.Webhook;
    public bool ShowKeypress => Kind == ActionKind.Keypress;
    public bool ShowText => Kind is ActionKind.Alert or ActionKind.Animation or ActionKind.TextToSpeech or ActionKind.ChatMessage;
    public bool ShowMedia => Kind is ActionKind.Image or ActionKind.Audio or ActionKind.Video;
    public bool ShowDisplay => Kind is ActionKind.Alert or ActionKind.Animation or ActionKind.Image or ActionKind.Audio or ActionKind.Video;
    private int _audioStartMs, _audioEndMs;
    public int AudioStartMs
    {
        get => _audioStartMs;
        // A change to either trim bound can switch the manual duration field and the playable hint
        // on or off.
        set { if (Set(ref _audioStartMs, value)) RefreshAudioDuration(); }
    }
    public int AudioEndMs
    {
        get => _audioEndMs;
        set { if (Set(ref _audioEndMs, value)) RefreshAudioDuration(); }
    }
    private bool HasAudioTrim => Kind == ActionKind.Audio && (AudioStartMs > 0 || AudioEndMs > 0);
    private void RefreshAudioDuration()
    {
        Raise(nameof(ShowManualDuration));
        Raise(nameof(ShowPlayableDurationHint));
    }
    public bool ShowAudioClip => Kind == ActionKind.Audio && StoredMediaPath.Length > 0;
    /// <summary>
    /// Audio with a file shows the clip editor instead of the volume control.
    /// </summary>
    public bool ShowVolume => Kind is ActionKind.Video or ActionKind.TextToSpeech || (Kind == ActionKind.Audio && !ShowAudioClip);
    public bool ShowScene => Kind is ActionKind.ObsScene or ActionKind.ObsSource;
    public bool ShowSource => Kind == ActionKind.ObsSource;
    public bool ShowMinecraft => Kind == ActionKind.MinecraftCommand;
    public bool ShowAmount => Kind is ActionKind.AddPoints or ActionKind.RemovePoints;
    public bool ShowChatNote => Kind == ActionKind.ChatMessage;
    public bool ShowTtsNote => Kind == ActionKind.TextToSpeech;
    public bool ShowObsNote => Kind is ActionKind.ObsScene or ActionKind.ObsSource;
    public bool ShowPointsNote => Kind is ActionKind.AddPoints or ActionKind.RemovePoints;
    public bool ShowRconNote => Kind == ActionKind.MinecraftCommand;

    /// <summary>Kinds that only occur in saved tiles and legacy actions.</summary>
    public static bool IsLegacyKindValue(ActionKind kind) =>
        kind is ActionKind.ObsScene or ActionKind.ObsSource or ActionKind.ChatMessage
            or ActionKind.AddPoints or ActionKind.RemovePoints;
    /// <summary>
    /// Shared cache, so each legacy kind gets one option object that every step reuses.
    /// </summary>
    private static Dictionary<ActionKind, LocalizedOption> LegacyKindOptions { get; } = new();

    /// <summary>
    /// Built once and then cached for all instances; it lists every enum kind except Game and the
    /// legacy kinds.
    /// </summary>
    public static IReadOnlyList<LocalizedOption> GenericKindOptions
        => _genericKinds ??= Enum.GetValues<ActionKind>()
            .Where(k => k != ActionKind.GameCommand && !IsLegacyKindValue(k))
            .Select(k => new LocalizedOption(k, "kind_" + k)).ToArray();
    private static IReadOnlyList<LocalizedOption>? _genericKinds;
    private IReadOnlyList<LocalizedOption>? _kindChoices;
    private readonly ActionKind _originalKind;
    /// <summary>Standard kinds plus the current legacy kind, which stays selectable only while this step uses it.</summary>
    public IReadOnlyList<LocalizedOption> KindChoices =>
        _kindChoices ??= IsLegacyKindValue(_originalKind)
            ? GenericKindOptions.Append(LegacyOption(_originalKind)).ToArray()
            : GenericKindOptions;
    /// <summary>
    /// Creates and caches the option on first request for a kind; later calls return the same
    /// object.
    /// </summary>
    private static LocalizedOption LegacyOption(ActionKind kind) =>
        LegacyKindOptions.TryGetValue(kind, out LocalizedOption? option)
            ? option : LegacyKindOptions[kind] = new LocalizedOption(kind, "legacy_kind_" + kind);
    public bool IsLegacyKind => IsLegacyKindValue(Kind);
    /// <summary>
    /// Legacy kinds use a separate translation key prefix, matching their option labels.
    /// </summary>
    public string KindLabel => Localization.T((IsLegacyKindValue(Kind) ? "legacy_kind_" : "kind_") + Kind);
    public static IReadOnlyList<LocalizedOption> MediaSizeOptions { get; } = new[]
    {
        new LocalizedOption(100d, "media_size_full"),
        new LocalizedOption(75d, "media_size_large"),
        new LocalizedOption(50d, "media_size_medium"),
        new LocalizedOption(25d, "media_size_small"),
        new LocalizedOption(CustomPreset, "media_custom")
    };
    public static IReadOnlyList<LocalizedOption> MediaHorizontalOptions { get; } = new[]
    {
        new LocalizedOption(0d, "media_left"),
        new LocalizedOption(50d, "media_center"),
        new LocalizedOption(100d, "media_right"),
        new LocalizedOption(CustomPreset, "media_custom")
    };
    public static IReadOnlyList<LocalizedOption> MediaVerticalOptions { get; } = new[]
    {
        new LocalizedOption(0d, "media_top"),
        new LocalizedOption(50d, "media_middle"),
        new LocalizedOption(100d, "media_bottom"),
        new LocalizedOption(CustomPreset, "media_custom")
    };
    public string Icon => KindIcon(Kind);
    public static string KindIcon(ActionKind kind) => kind switch
    {
        ActionKind.Webhook => "Icon.Webhook",
        ActionKind.Keypress => "Icon.Keyboard",
        ActionKind.Alert => "Icon.Bell",
        ActionKind.Animation => "Icon.Sparkle",
        ActionKind.Image => "Icon.Image",
        ActionKind.Audio => "Icon.Sound",
        ActionKind.Video => "Icon.Video",
        ActionKind.TextToSpeech => "Icon.Speech",
        ActionKind.ObsScene or ActionKind.ObsSource => "Icon.Obs",
        ActionKind.ChatMessage => "Icon.Chat",
        ActionKind.MinecraftCommand => "Icon.Cube",
        ActionKind.AddPoints => "Icon.PointsAdd",
        ActionKind.RemovePoints => "Icon.PointsRemove",
        ActionKind.GameCommand => "Icon.Library",
        _ => "Icon.Actions",
    };
    public bool IsInternalGame => Kind == ActionKind.GameCommand;
    public bool IsGenericKind => !IsInternalGame;

    /// <summary>
    /// One-line summary for the step list, taken from whichever field matters for the kind; media
    /// steps show the file name, or the text when no path is set.
    /// </summary>
    public string Detail => Kind switch
    {
        ActionKind.Webhook => Url,
        ActionKind.Keypress => Keys,
        ActionKind.Image or ActionKind.Audio or ActionKind.Video => string.IsNullOrEmpty(MediaPath) ? Text : Path.GetFileName(MediaPath),
        ActionKind.ObsScene => SceneName,
        ActionKind.ObsSource => SceneName + " / " + SourceName,
        ActionKind.MinecraftCommand => MinecraftCommand,
        ActionKind.AddPoints => "+" + AmountText,
        ActionKind.RemovePoints => "−" + AmountText,
        ActionKind.GameCommand => _gameCommand,
        _ => Text,
    };

    /// <summary>Re-reads every translated string for a change of language.</summary>
    public void RefreshLocalized()
    {
        Raise(nameof(KindLabel));
        Raise(nameof(KeyCaptureHint));
        Raise(nameof(RecordButtonLabel));
        Raise(nameof(Keys));
        Raise(nameof(NaturalVideoDurationText));
        Raise(nameof(DurationSummary));
    }

    /// <summary>
    /// Only per-field messages are reported; there is no object-level error.
    /// </summary>
    public string Error => string.Empty;
    /// <summary>
    /// A field is checked only while its section is visible for the current kind, so hidden fields
    /// never block saving.
    /// </summary>
    public string this[string columnName] => columnName switch
    {
        nameof(Keys) when ShowKeypress && !KeyCapture.IsValid(Keys) => Localization.T("err_keys"),
        nameof(HoldText) when ShowKeypress && !NumberInput.TryInt(HoldText, 10, 2000, out _) => NumberInput.IntegerError(10, 2000),
        nameof(DurationText) when ShowDisplay && ShowManualDuration && !NumberInput.TryDouble(DurationText, 0.2, 300, out _) => NumberInput.RangeError(0.2, 300),
        nameof(AmountText) when ShowAmount && !NumberInput.TryInt(AmountText, 0, 1_000_000, out _) => NumberInput.IntegerError(0, 1_000_000),
        nameof(BodyJson) when ShowWebhook && !IsJson(BodyJson) => Localization.T("err_json"),
        _ => string.Empty,
    };

    private static bool IsJson(string text)
    {
        // Blank text counts as "{}", and the parsed document is disposed straight away because
        // only parse success matters.
        try { using var _ = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text); return true; }
        catch (JsonException) { return false; }
    }

    /// <summary>Writes the step back, collecting one error per invalid numeric field instead of throwing.</summary>
    public ActionStep? ToModel(List<string> errors, string owner)
    {
        // Prefix for each message, naming the owner and the step number taken from Index.
        string where = owner + " · " + Localization.F("actions_step_n", Index) + ": ";
        // The count is recorded first, so errors already in the shared list from other steps do
        // not make this step fail.
        int errorCount = errors.Count;
        foreach (string field in new[] { nameof(Keys), nameof(HoldText), nameof(DurationText), nameof(AmountText), nameof(BodyJson) })
        {
            // Uses the same indexer as the form, so the save check always matches what the editor
            // shows.
            string error = this[field];
            if (error.Length > 0) errors.Add(where + Localization.T("field_" + field) + " — " + error);
        }
        // Any new error means no model is built; the caller receives null and the collected
        // messages.
        if (errors.Count != errorCount)
            return null;
        // The results of these parses are not checked, because each value is used only where its
        // field was visible, and in those cases validation has passed; otherwise fixed defaults
        // (100 ms, 5 s, amount 1) are written.
        NumberInput.TryInt(HoldText, 10, 2000, out int hold);
        NumberInput.TryDouble(DurationText, 0.2, 300, out double duration);
        NumberInput.TryInt(AmountText, 0, 1_000_000, out int amount);
        return new ActionStep
        {
            Id = Id, Kind = Kind, Text = Text, Url = Url.Trim(), HttpMethod = HttpMethod,
            BodyJson = string.IsNullOrWhiteSpace(BodyJson) ? "{}" : BodyJson, Scope = Scope,
            Keys = Keys.Trim(), HoldMilliseconds = ShowKeypress ? hold : 100,
            TargetProcess = ShowKeypress && _targetCleared ? "" : TargetProcess.Trim(),
            GameId = _gameId, GameCommand = _gameCommand,
            MediaPath = StoredMediaPath, Volume = Volume,
            AudioStartMs = Kind == ActionKind.Audio ? Math.Max(0, AudioStartMs) : 0,
            AudioEndMs = Kind == ActionKind.Audio && AudioEndMs > AudioStartMs ? AudioEndMs : 0,
            DurationSeconds = ShowNaturalDuration ? _naturalVideoDuration.GetValueOrDefault() : ShowDisplay ? duration : 5,
            UseNaturalVideoDuration = ShowNaturalDuration,
            MediaScalePercent = _mediaScale, MediaPositionX = _mediaX, MediaPositionY = _mediaY,
            Screen = Screen, SceneName = SceneName, SourceName = SourceName,
            MinecraftCommand = MinecraftCommand, Amount = ShowAmount ? amount : 1
        };
    }

    /// <summary>
    /// Builds a copy with a fresh Id, because the seed step has none. The constructor receives only
    /// kind, game data, media and placement, and the initializer then sets every editable field.
    /// </summary>
    public StepVm CloneAsNew()
    {
        var step = new StepVm(new ActionStep
        {
            Kind = Kind, GameId = _gameId, GameCommand = _gameCommand, MediaPath = StoredMediaPath,
            MediaScalePercent = _mediaScale, MediaPositionX = _mediaX, MediaPositionY = _mediaY
        })
        {
            // AudioStartMs is assigned before AudioEndMs, and UseNaturalVideoDuration is assigned
            // last, which overrides the constructor's default for videos.
            Text = Text, Url = Url, HttpMethod = HttpMethod, BodyJson = BodyJson, Scope = Scope, Keys = Keys,
            HoldText = HoldText, TargetProcess = TargetProcess, Volume = Volume, DurationText = DurationText,
            Screen = Screen, SceneName = SceneName, SourceName = SourceName, MinecraftCommand = MinecraftCommand,
            AmountText = AmountText, AudioStartMs = AudioStartMs, AudioEndMs = AudioEndMs,
            UseNaturalVideoDuration = UseNaturalVideoDuration
        };
        // The measured natural length is not part of the seed step, so it is copied separately.
        step.SetNaturalVideoDuration(_naturalVideoDuration);
        return step;
    }
}
