/*
 * Backs the studio window's appearance, connection, live-channel, speech-shortcut and
 * text-to-speech panes as one partial view model. Saved settings are copied into editable draft
 * properties under a `_loadingSettings` guard, so setters skip their side effects during the copy.
 * The drafts are validated through the IDataErrorInfo indexer and rebuilt into a StudioSettings
 * document by BuildSettings when the checked fields pass. Channel status from a ChannelConnection
 * is marshalled onto the `_channelUi` dispatcher, where ApplyChannel updates the avatar, gift
 * room, toast and live notification. Speech setters clamp and round their input before marking the
 * speech draft changed, and Dispose unhooks events and closes the connection and helper panes.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;
using SOLLERIA.App.Services;
using SOLLERIA.App.Services.TikTok;
using SOLLERIA.Core;
using System;
using System.Threading;

namespace SOLLERIA.App.UI;

public sealed partial class StudioViewModel : ObservableObject, IDataErrorInfo, IDisposable
{
    public string SelectedTheme
    {
        get => _theme;
        set
        {
            // Null or unchanged values stop here. During LoadSettings only the IsDarkTheme
            // notification goes out; the theme is applied and persisted only for later edits, so
            // loading does not save back what was just read.
            if (value is null || !Set(ref _theme, value)) return;
            Raise(nameof(IsDarkTheme));
            if (_loadingSettings) return;

            Theme.Apply(value);
            PersistAppearance(settings => settings.Theme = value);
        }
    }

    public bool IsDarkTheme
    {
        // Any value other than "dark" reads as light, and setting false writes "light" through
        // SelectedTheme, so the toggle takes the same apply-and-persist path.
        get => _theme == "dark";
        set => SelectedTheme = value ? "dark" : "light";
    }

    // -- Settings -------------------------------------------------------------
    public string ObsUrl { get => _obsUrl; set => Set(ref _obsUrl, value); }
    public string ObsPassword { get => _obsPassword; set => Set(ref _obsPassword, value); }
    public string RconHost { get => _rconHost; set => Set(ref _rconHost, value); }
    public string RconPort { get => _rconPort; set => Set(ref _rconPort, value); }
    public string RconPassword { get => _rconPassword; set => Set(ref _rconPassword, value); }
    public string Port { get => _port; set => Set(ref _port, value); }

    public bool HostRunning
    {
        get => _hostRunning;
        // HostStatusText depends on this flag, so it is re-raised only when Set reports a change.
        private set { if (Set(ref _hostRunning, value)) Raise(nameof(HostStatusText)); }
    }

    /// <summary>
    /// This text, ApiEndpoint and PortText read `_rt.Host.Port` rather than the editable Port
    /// draft, so they can differ from an unsaved port edit.
    /// </summary>
    public string HostStatusText => Localization.F(
        HostRunning ? "settings_host_running" : "settings_host_stopped", _rt.Host.Port);

    public string ApiEndpoint
    {
        get => $"http://127.0.0.1:{_rt.Host.Port}/api/events";
    }

    public string PortText => _rt.Host.Port.ToString(CultureInfo.InvariantCulture);

    public string HotkeyStatus { get => _hotkeyStatus; private set => Set(ref _hotkeyStatus, value); }

    public void SetHotkeyRegistered(bool registered)
    {
        // The flag is kept so OnLanguageChanged can call this again and re-translate HotkeyStatus
        // in the new language.
        _hotkeyRegistered = registered;
        HotkeyStatus = Localization.T(registered ? "settings_hotkey_ok" : "settings_hotkey_failed");
    }

    /// <summary>Pull every draft field down from the saved document.</summary>
    private void LoadSettings(StudioSettings s)
    {
        // Raised before any setter runs so SelectedTheme neither applies nor persists; the finally
        // clears it even if a setter throws.
        _loadingSettings = true;
        try
        {
            // Unsupported language codes fall back to "th", and any theme other than "dark"
            // becomes "light".
            SelectedLanguage = Localization.SupportedCodes.Contains(s.Language) ? s.Language : "th";
            SelectedTheme = s.Theme is "dark" ? "dark" : "light";
            ObsUrl = s.ObsUrl;
            ObsPassword = s.ObsPassword;
            RconHost = s.RconHost;
            RconPassword = s.RconPassword;
            // Ports become invariant-culture text so the validation indexer can parse them with
            // NumberInput.TryInt.
            RconPort = s.RconPort.ToString(CultureInfo.InvariantCulture);
            Port = s.Port.ToString(CultureInfo.InvariantCulture);
            LoadChatSpeech(s.ChatSpeech);
        }
        finally { _loadingSettings = false; }
    }

    private StudioSettings? BuildSettings(List<string> errors)
    {
        // The list may already hold errors from other sections, so only entries added here decide
        // failure. Example: it holds 2 entries, Port is "0", the count becomes 3, which differs
        // from 2, and null is returned.
        var before = errors.Count;
        string[] fields = ["RconPort", "Port", "ObsUrl", "RconHost"];
        foreach (var field in fields)
        {
            var error = this[field];
            if (error.Length > 0) errors.Add(Localization.T("nav_settings") + " · " + Localization.T("field_" + field) + " — " + error);
        }
        if (errors.Count != before) return null;
        // The indexer has already checked both fields against the same 1–65535 range, so the parse
        // results are not tested again.
        NumberInput.TryInt(RconPort, 1, 65535, out var rcon);
        NumberInput.TryInt(Port, 1, 65535, out var port);

        // LikeGoal and ChatSpeech come from the saved configuration rather than from drafts on
        // this pane; ChatSpeech is taken through Copy().
        return new StudioSettings
        {
            Language = SelectedLanguage,
            Theme = SelectedTheme,
            Port = port,
            LikeGoal = _rt.Document.Configuration.Settings.LikeGoal,
            ObsUrl = ObsUrl.Trim(),
            ObsPassword = ObsPassword,
            RconHost = RconHost.Trim(),
            RconPort = rcon,
            RconPassword = RconPassword,
            ChatSpeech = _rt.Document.Configuration.Settings.ChatSpeech.Copy()
        };
    }

    private void PersistAppearance(Action<StudioSettings> change)
    {
        try
        {
            // The whole configuration is cloned and only the one setting is changed on the clone,
            // so the current document is not edited in place before `_rt.Save`.
            var configuration = CloneConfiguration(_rt.Document.Configuration);
            change(configuration.Settings);
            _rt.Save(configuration);
        }
        catch (Exception error) when (error is ArgumentException or System.IO.IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // Only the listed exception types become a status message; any other exception
            // propagates to the caller.
            ShowStatus(Localization.T("status_save_failed") + " " + error.Message, true);
        }
    }

    /// <summary>
    /// Errors are reported per field through the indexer only, never for the object as a whole.
    /// </summary>
    public string Error => string.Empty;

    /// <summary>
    /// Each case returns a message only when its check fails; valid values and unlisted names yield
    /// "". Example: Port "70000" is outside 1–65535 and gets IntegerError(1, 65535). SimCoins alone
    /// accepts 0.
    /// </summary>
    public string this[string columnName] => columnName switch
    {
        nameof(RconPort) when !NumberInput.TryInt(RconPort, 1, 65535, out _) => NumberInput.IntegerError(1, 65535),
        nameof(Port) when !NumberInput.TryInt(Port, 1, 65535, out _) => NumberInput.IntegerError(1, 65535),
        nameof(ObsUrl) when !IsWebSocketUrl(ObsUrl) => Localization.T("err_obs_url"),
        nameof(RconHost) when string.IsNullOrWhiteSpace(RconHost) || RconHost.Length > 255 => Localization.T("err_host"),
        nameof(SimCount) when !NumberInput.TryLong(SimCount, 1, EventEngine.MaxDeltaCount, out _) => NumberInput.IntegerError(1, EventEngine.MaxDeltaCount),
        nameof(SimCoins) when !NumberInput.TryLong(SimCoins, 0, EventEngine.MaxCoinsPerGift, out _) => NumberInput.IntegerError(0, EventEngine.MaxCoinsPerGift),
        nameof(SimLikes) when !NumberInput.TryLong(SimLikes, 1, EventEngine.MaxDeltaCount, out _) => NumberInput.IntegerError(1, EventEngine.MaxDeltaCount),
        _ => string.Empty
    };

    private static bool IsWebSocketUrl(string value) =>
        string.IsNullOrWhiteSpace(value) || value.Length <= 2048 &&
        Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) &&
        (uri.Scheme == "ws" || uri.Scheme == "wss");

    // -- Language refresh -----------------------------------------------------

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Every localized label and child item is refreshed so bindings re-read their text in the
        // new language.
        RefreshChannelLabels();
        RefreshSpeechShortcut();
        foreach (var action in Actions) action.RefreshLocalized();
        foreach (var rule in Rules) rule.RefreshLocalized();
        foreach (var overlay in Overlays) overlay.RefreshLocalized();
        Raise(nameof(PauseLabel));
        Raise(nameof(EngineStateText));
        Raise(nameof(HostStatusText));
        Raise(nameof(TestDestinationHint));
        // Raising the validated field names makes WPF query the IDataErrorInfo indexer again, so
        // error messages shown there switch language too.
        Raise(nameof(RconPort));
        Raise(nameof(Port));
        Raise(nameof(ObsUrl));
        Raise(nameof(RconHost));
        Raise(nameof(SimCount));
        Raise(nameof(SimCoins));
        Raise(nameof(SimLikes));
        Raise(nameof(TestGiftLabel));
        GiftPicker.RefreshLocalized();
        GiftSounds.RefreshLocalized();
        CountdownTool.RefreshLocalized();
        OverlayWorkspace.RefreshLocalized();
        ImageCreator.RefreshLocalized();
        SelectedRuleGift?.RefreshLocalized();
        foreach (var game in CatalogueGames) game.RefreshLocalized();
        foreach (var link in ScreenLinks) link.RefreshLocalized();
        Raise(nameof(GamesEmptyText));
        SelectedAction?.RefreshLocalized();
        SelectedRule?.RefreshLocalized();
        Raise(nameof(ActionEditorTitle));
        Raise(nameof(EventEditorTitle));
        Raise(nameof(EditorSelectionText));
        Raise(nameof(EditorMissingActionText));
        // Re-running with the stored flag re-translates HotkeyStatus without registering anything
        // again.
        SetHotkeyRegistered(_hotkeyRegistered);
        _gameSettings?.RefreshLocalized();
        RaiseGameState();
        // Status text is stored by key, so it can be translated again here.
        if (_statusKey is not null) StatusText = Localization.T(_statusKey);
        _supporterSignature = "";
        Poll();
    }

    public void Dispose()
    {
        // Key recording and the timer stop first, then the channel connection is closed before the
        // helper panes and event handlers are released.
        StopKeyRecording();
        _timer.Stop();
        CloseLiveChannel();
        Soundboard.Dispose();
        GiftSounds.Dispose();
        Wins.Dispose();
        CountdownTool.Dispose();
        OverlayWorkspace.Dispose();
        ImageCreator.Dispose();
        DisposeVoicePreview();
        GiftPicker.Dispose();
        Localization.Instance.LanguageChanged -= OnLanguageChanged;
        _rt.Gameplay.Changed -= OnGameplayChanged;
        CloseGameSettingsPage();
        CloseHarness();
    }

    /// <summary>
    /// With no saved handle the editor is always shown, whatever `_editingChannel` says.
    /// </summary>
    public bool EditingChannel => _editingChannel || _channelHandle.Length == 0;
    public string ChannelDisplay => _channel?.Room?.DisplayName ?? "@" + _channelHandle;
    public string ChannelHandleLabel => "@" + _channelHandle;
    public bool ChannelIsLive => _channel?.State == ChannelState.Live;
    public ImageSource? ChannelAvatar { get; private set; }
    /// <summary>
    /// GetNextTextElement takes a whole text element, so a name that starts with an emoji or a
    /// combined character is not cut in half.
    /// </summary>
    public string ChannelInitial => _channel?.Room is { DisplayName.Length: > 0 } room
        ? StringInfo.GetNextTextElement(room.DisplayName)
        : "@";

    /// <summary>
    /// Connecting with a Room already known reads as the feed step; a null channel counts as
    /// Connecting.
    /// </summary>
    public string ChannelCaption => Localization.T(
        _channel is { State: ChannelState.Connecting, Room: not null } ? "channel_feed" :
        StateKey(_channel?.State ?? ChannelState.Connecting));

    public string ChannelSettingsStatus =>
        _channelHandle.Length == 0 ? Localization.T("settings_provider_disconnected") : ChannelCaption;

    /// <summary>
    /// An empty key means no toast; ShowChannelToast("") is how one is hidden.
    /// </summary>
    public bool HasChannelToast => _toastKey.Length > 0;
    public string ChannelToastText => HasChannelToast ? Localization.T(_toastKey) : "";

    /// <summary>
    /// States not listed fall through to "channel_connecting".
    /// </summary>
    private static string StateKey(ChannelState state) => state switch
    {
        ChannelState.Live => "channel_live",
        ChannelState.Offline => "channel_offline",
        ChannelState.NotFound => "channel_missing",
        ChannelState.Busy => "channel_busy",
        ChannelState.RoomDataUnavailable => "channel_room_data",
        ChannelState.FeedUnavailable => "channel_feed",
        ChannelState.GuestSessionUnavailable => "channel_guest_session",
        ChannelState.WebViewMissing => "channel_webview_missing",
        ChannelState.Restricted => "channel_restricted",
        ChannelState.Unavailable => "channel_unavailable",
        _ => "channel_connecting"
    };

    private void InitializeLiveChannel(
        IChannelSource source,
        Func<string, CancellationToken, Task<ImageSource?>>? avatarLoader)
    {
        // A null loader keeps the one already set.
        if (avatarLoader is not null) _loadChannelAvatar = avatarLoader;
        _connection = new ChannelConnection(
            source,
            (evt, token) =>
            {
                // Gift events are first passed to the live gift catalogue, if there is one, and
                // then every event goes to the engine.
                if (evt.Kind == TriggerKind.Gift) _rt.LiveGiftCatalogue?.ObserveLiveGift(evt);
                return _rt.Engine.ProcessAsync(evt, token);
            });
        _connection.Changed += QueueChannel;
        // A stored handle that does not normalize leaves `_channelHandle` unchanged and nothing
        // selected.
        if (ChatSpeechIdentity.TryNormalizeHandle(_rt.Document.LiveChannelHandle, out var handle))
        {
            _channelHandle = handle;
            _connection.Select(handle);
        }
    }

    internal string EditChannel()
    {
        _editingChannel = true;
        Raise(nameof(EditingChannel));
        // Returns the text to prefill the editor, "@handle" or "" when no handle is set.
        return _channelHandle.Length > 0 ? "@" + _channelHandle : "";
    }

    internal void CancelChannelEdit()
    {
        _editingChannel = false;
        Raise(nameof(EditingChannel));
    }

    internal bool SubmitChannel(string text)
    {
        // Input that does not normalize shows a toast and leaves the editor open by returning
        // false.
        if (!ChatSpeechIdentity.TryNormalizeHandle(text, out var handle))
        {
            ShowChannelToast("channel_invalid");
            return false;
        }
        if (handle != _channelHandle)
        {
            // The new handle is saved before any state changes, so a failed save keeps the old
            // channel, avatar and connection.
            try { _rt.SaveLiveChannel(handle); }
            catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException
                or System.ComponentModel.Win32Exception or System.Security.Cryptography.CryptographicException)
            {
                ShowChannelToast("channel_save_error");
                return false;
            }
            _channelHandle = handle;
            // Room, gift room, avatar load, notification flag and toast are cleared so nothing
            // from the previous channel carries over to the new selection.
            _channel = null;
            GiftPicker.SetLiveRoom(0);
            _avatarLoad?.Cancel();
            ChannelAvatar = null;
            _notified = false;
            ShowChannelToast("");
            _connection.Select(handle);
        }
        else if (_channel?.State != ChannelState.Live) _connection.Select(handle);
        _editingChannel = false;
        RefreshChannelLabels();
        return true;
    }

    private void QueueChannel(ChannelStatus status) =>
        _channelUi.BeginInvoke(() => ApplyChannelStatusCore(status));

#if CHANNEL_REQUEST_STATUS // left out: a repeat of ApplyChannelStatusCore, see README
    private async void ApplyChannel(ChannelStatus status)
    {
        _channel = status;
        // The previous flag is captured before `_notified` is cleared on every status; the live
        // branch logs a notification only when it was false.
        var wasNotified = _notified;
        _notified = false;
        var handle = status.Request.Handle;

        // Compares room id and avatar URL with what was last loaded. Example: loaded room 42,
        // status room 42 with the same URL gives false and the avatar stays. A null Room gives a
        // null id, which never equals the loaded one.
        var roomChanged = status.Room?.RoomId != _loadedAvatarRoom ||
                          status.Room?.AvatarUrl != _loadedAvatarUrl;
        // The shown avatar is dropped when there is no room, or when the room changed and has not
        // already failed to load.
        if (status.Room is null || (roomChanged && !_avatarFailedRooms.Contains(status.Room.RoomId)))
        {
            _avatarLoad?.Cancel();
            _avatarLoad = null;
            ChannelAvatar = null;
        }

        if (status.State == ChannelState.Live && status.Room is not null)
        {
            ShowChannelToast("");
            GiftPicker.SetLiveRoom(status.Room.RoomId);
            if (roomChanged && !_avatarFailedRooms.Contains(status.Room.RoomId)) _ = LoadAvatarAsync(status.Room);
            RefreshChannelLabels();
            _notified = true;
            if (!wasNotified)
            {
                // Rooms without a start time use the current time as the event time.
                var startedAtUtc = status.Room.StartedAtUtc ?? DateTime.UtcNow;
                await _rt.LogNotificationAsync(new SOLLERIA.Core.LiveEvent
                {
                    Kind = TriggerKind.Custom,
                    Username = status.Room.Username,
                    RoomId = status.Room.RoomId,
                    SourceType = SOLLERIA.Core.LiveEvent.StreamerClockSource,
                    ReceivedAtUtc = DateTime.UtcNow,
                    EventAtUtc = startedAtUtc
                });
            }
            // Returning here skips the non-live handling below, which would reset the gift room
            // and show a state toast.
            return;
        }

        GiftPicker.SetLiveRoom(0);
        // An offline room that still has an avatar URL or start time keeps the loaded-avatar
        // markers and shows the last-avatar toast; any other state forgets them, so the next live
        // room reloads its avatar.
        if (status.State == ChannelState.Offline && status.Room is not null &&
            (status.Room.AvatarUrl is not null || status.Room.StartedAtUtc is not null))
            ShowChannelToast("channel_last_avatar");
        else
        {
            _loadedAvatarRoom = 0;
            _loadedAvatarUrl = null;
            // With no handle, no toast is shown for the state.
            ShowChannelToast(_channelHandle.Length == 0 ? "" : StateKey(status.State));
        }
        RefreshChannelLabels();
    }
#endif

    private void ShowChannelToast(string key)
    {
        // The timer is stopped on every call, so each new toast gets the full 4 seconds and an
        // empty key cancels a pending hide.
        _channelToastTimer?.Stop();
        _toastKey = key;
        Raise(nameof(ChannelToastText));
        Raise(nameof(HasChannelToast));
        if (key.Length == 0) return;
        if (_channelToastTimer is null)
        {
            // The timer is created on first use on the `_channelUi` dispatcher, and its tick hides
            // the toast.
            _channelToastTimer = new DispatcherTimer(DispatcherPriority.Background, _channelUi)
            {
                Interval = TimeSpan.FromSeconds(4)
            };
            _channelToastTimer.Tick += (_, _) => ShowChannelToast("");
        }
        _channelToastTimer.Start();
    }

    private void RefreshChannelLabels()
    {
        Raise(nameof(EditingChannel));
        Raise(nameof(ChannelSettingsStatus));
        Raise(nameof(ChannelCaption));
        Raise(nameof(ChannelDisplay));
        Raise(nameof(ChannelInitial));
        Raise(nameof(ChannelIsLive));
        Raise(nameof(ChannelHandleLabel));
        Raise(nameof(ChannelAvatar));
        Raise(nameof(ChannelToastText));
    }

    private void CloseLiveChannel()
    {
        _channelClosed = true;
        _channelToastTimer?.Stop();
        _avatarLoad?.Cancel();
        // Unsubscribing before disposal keeps statuses raised during shutdown from reaching
        // QueueChannel; the dispose is then waited on synchronously.
        _connection.Changed -= QueueChannel;
        _connection.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }


    #region Media library

    public ICommand OpenMediaLibraryCommand { get; }

    /// <summary>
    /// GamePad and Background uses share one text. Action uses show Index + 1, so index 0 reads as
    /// 1.
    /// </summary>
    private static string WhereUsed(MediaUse use) => use.Kind switch
    {
        MediaUseKind.GamePad or MediaUseKind.Background =>
            Localization.F("lib_pad", use.ProjectName, use.Label),
        MediaUseKind.Art =>
            Localization.F("lib_art", use.ProjectName, use.Label),
        _ => Localization.F("lib_action", use.ProjectName, use.Label, use.Index + 1, use.Screen)
    };

#if SECTION_NAVIGATION // left out: needs a section navigation the studio does not have, see README
    private async Task OpenMediaLibraryAsync()
    {
        // If discarding unsaved settings is declined, navigation stops here.
        if (!await _rt.ConfirmDiscardSettingsAsync()) return;
        // The onboarding screen is captured before Onboarding is cleared, so its Leave runs after
        // the section has switched to "media".
        var onboardingScreen = Onboarding;
        ClearNavigationSelections();
        Onboarding = false;
        Section = "media";
        onboardingScreen?.Leave();
    }
#endif
    #endregion


    #region Speech shortcut setup

    internal int SpeechShortcut => _rt.Document.SpeechToggleShortcut;

    /// <summary>
    /// A shortcut code of 0 means none is set.
    /// </summary>
    public bool HasSpeechShortcut => SpeechShortcut != 0;
    public bool RecordingSpeechShortcut { get; private set; }

    /// <summary>
    /// While recording, the press prompt replaces the label, even if a key is already stored.
    /// </summary>
    public string SpeechShortcutLabel => RecordingSpeechShortcut
        ? Localization.T("speech_key_press")
        : HasSpeechShortcut
            ? SpeechToggleKeys.Label(SpeechShortcut)
            : Localization.T("snd_record");

    public string SpeechShortcutNote =>
        _speechShortcutNoteKey.Length == 0 ? "" : Localization.T(_speechShortcutNoteKey);

    public bool HasSpeechShortcutNote => _speechShortcutNoteKey.Length > 0;
    internal event Action? SpeechShortcutChanged;

    internal void SetSpeechShortcutRecording(bool active)
    {
        // Repeated calls with the same state do nothing, so listeners are not notified twice.
        if (RecordingSpeechShortcut == active) return;
        RecordingSpeechShortcut = active;
        SetSpeechShortcutNote("");
        RefreshSpeechShortcut();
        SpeechShortcutChanged?.Invoke();
    }

    internal void SetSpeechShortcutNote(string key)
    {
        _speechShortcutNoteKey = key;
        Raise(nameof(SpeechShortcutNote));
        Raise(nameof(HasSpeechShortcutNote));
    }

    internal bool StoreSpeechShortcut(int code)
    {
        try
        {
            // If the save fails, recording stays active and the note shows the failure, so the
            // user can try again.
            _rt.SaveSpeechToggleShortcut(code);
        }
        catch (Exception error) when (error is System.IO.IOException or
            UnauthorizedAccessException or System.ComponentModel.Win32Exception or
            System.Security.Cryptography.CryptographicException)
        {
            SetSpeechShortcutNote("status_save_failed");
            return false;
        }

        // Only a successful save ends recording and notifies SpeechShortcutChanged listeners.
        RecordingSpeechShortcut = false;
        SetSpeechShortcutNote("");
        RefreshSpeechShortcut();
        SpeechShortcutChanged?.Invoke();
        return true;
    }

    private void RefreshSpeechShortcut()
    {
        Raise(nameof(HasSpeechShortcut));
        Raise(nameof(SpeechShortcutLabel));
        Raise(nameof(RecordingSpeechShortcut));
        Raise(nameof(SpeechShortcutNote));
    }

    #endregion

    #region Text to speech

    public ICommand PlayVoiceCommand { get; private set; } = null!;
    public ICommand StopVoiceCommand { get; private set; } = null!;

    public bool VoiceAvailable => RelaySpeech.IsConfigured;
    public string VoiceLabel => Localization.T(VoiceAvailable ? "voice_name" : "voice_unavailable");
    public bool IsVoiceBusy => _voiceCts is not null;
    public bool HasVoiceStatus => _voiceStatusKey is not null;
    public string VoiceStatusKind => _voiceStatusKind;
    public string VoiceStatusText => _voiceStatusKey is null ? "" : Localization.T(_voiceStatusKey);
    /// <summary>
    /// Whole-number format, so volume 85 shows "85%".
    /// </summary>
    public string VoiceVolumeText => $"{_voiceVolume:0}%";

    public string VoiceByteCountText
    {
        get
        {
            // Counts UTF-8 bytes of the filtered text when the filter accepts it, else of the
            // trimmed input; "café" counts 5 bytes, because "é" takes two.
            var prepared = ChatSpeechFilter.Prepare(_voiceText, _speechDraft);
            var bytes = System.Text.Encoding.UTF8.GetByteCount(
                prepared.IsAccepted ? prepared.Text : _voiceText.Trim());
            return Localization.F("voice_bytes", bytes, VoiceMaxUtf8Bytes);
        }
    }

    public string VoiceValidationText =>
        VoiceValidationKey is null ? "" : Localization.T(VoiceValidationKey);

    /// <summary>
    /// 1.25 shows as "1.25x"; pitch +3 shows "+3", -2 shows "-2" and 0 shows "0".
    /// </summary>
    public string SpeechSpeedText => FormattableString.Invariant($"{_speechSpeed:0.00}x");
    public string SpeechPitchText => FormattableString.Invariant($"{_speechPitch:+0;-0;0}");
    /// <summary>
    /// The "translate" voice disables pitch and shows its note instead.
    /// </summary>
    public bool CanAdjustSpeechPitch => _speechVoiceId != "translate";
    public bool ShowSpeechTranslateNote => _speechVoiceId == "translate";
    public string SpeechTermsError => _speechTermsValid ? "" : Localization.T("voice_err_terms");

    public IReadOnlyList<SpeechOutputOption> SpeechOutputOptions => _speechOutputOptions;
    public bool HasSpeechOutputNote => SpeechOutputNoteKey is not null;
    public string SpeechOutputNoteText => SpeechOutputNoteKey is null ? "" : Localization.T(SpeechOutputNoteKey);
    /// <summary>
    /// A listing failure takes priority. Otherwise the missing hint appears only after listing, for
    /// a non-empty device id that no listed device has; an empty id never shows a note.
    /// </summary>
    private string? SpeechOutputNoteKey => _speechOutputListFailed ? "speech_output_list_failed"
        : _speechOutputsListed && _speechOutputDeviceId.Length > 0 &&
          _speechOutputDevices.All(device => device.Id != _speechOutputDeviceId)
          ? "speech_output_missing_hint"
          : null;

    public string SpeechOutputDeviceId
    {
        get => _speechOutputDeviceId;
        set
        {
            // Changes are ignored while the option list is rebuilt and for ids that fail
            // IsValidOutputDeviceId.
            if (_speechOutputRebuilding || !ChatSpeechSettings.IsValidOutputDeviceId(value) || !Set(ref _speechOutputDeviceId, value)) return;
            RaiseSpeechOutputNote();
            MarkSpeechChanged();
        }
    }

    public string VoiceText
    {
        get => _voiceText;
        set
        {
            // Null becomes "", and editing clears a stale status unless a playback is running.
            if (!Set(ref _voiceText, value ?? "")) return;
            RaiseVoiceInput();
            if (!IsVoiceBusy) SetVoiceStatus(null);
        }
    }

    public double VoiceVolume
    {
        get => _voiceVolume;
        set
        {
            // Clamped to 1..VoiceMaxVolume and rounded to a whole number, so 0.4 becomes 1.
            if (!Set(ref _voiceVolume, Math.Round(Math.Clamp(value, VoiceMinVolume, VoiceMaxVolume)))) return;
            Raise(nameof(VoiceVolumeText));
            MarkSpeechChanged();
        }
    }

    public bool SpeechAutoRead
    {
        get => _speechAutoRead;
        set
        {
            if (!Set(ref _speechAutoRead, value)) return;
            MarkSpeechChanged();
            // The toggle is committed at once; the cue plays only if the saved setting now matches
            // and voice has not been disposed, so a commit that did not take stays silent.
            CommitChatSpeech();
            if (!_voiceDisposed && _rt.Document.Configuration.Settings.ChatSpeech.AutoRead == value)
            {
                var cue = Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds",
                    value ? "speech-on.wav" : "speech-off.wav");
                if (File.Exists(cue))
                {
                    _speechSwitchCue ??= new MediaPlayer { Volume = 0.7 };
                    // One player is reused; Close before Open restarts the cue if it is still
                    // playing.
                    _speechSwitchCue.Close();
                    _speechSwitchCue.Open(new Uri(cue));
                    _speechSwitchCue.Play();
                }
            }
        }
    }

    public string SpeechVoiceId
    {
        get => _speechVoiceId;
        set
        {
            // Unknown voice ids are ignored and leave the current voice in place.
            if (!ChatSpeechSettings.IsKnownVoice(value) || !Set(ref _speechVoiceId, value)) return;
            Raise(nameof(CanAdjustSpeechPitch));
            Raise(nameof(ShowSpeechTranslateNote));
            MarkSpeechChanged();
        }
    }

    public int SpeechInterval
    {
        get => _speechInterval;
        // Clamped to 0..10, so 15 becomes 10.
        set { if (Set(ref _speechInterval, Math.Clamp(value, 0, ChatSpeechSettings.MaxIntervalSeconds))) MarkSpeechChanged(); }
    }

    public double SpeechSpeed
    {
        get => _speechSpeed;
        set
        {
            // Clamped to 0.5..1.5 and rounded to two places, so 1.234 becomes 1.23.
            if (!Set(ref _speechSpeed, Math.Round(Math.Clamp(value, 0.5, 1.5), 2))) return;
            Raise(nameof(SpeechSpeedText));
            MarkSpeechChanged();
        }
    }

    public double SpeechPitch
    {
        get => _speechPitch;
        set
        {
            // Clamped to -6..6 and rounded to whole steps with Math.Round's default to-even rule:
            // 2.6 becomes 3, 2.5 becomes 2.
            if (!Set(ref _speechPitch, Math.Round(Math.Clamp(value, -6, 6)))) return;
            Raise(nameof(SpeechPitchText));
            MarkSpeechChanged();
        }
    }

    public string SpeechRedactionText
    {
        get => _speechRedactionText;
        set { if (Set(ref _speechRedactionText, value ?? "")) MarkSpeechChanged(); }
    }

    public string SpeechTermInput
    {
        get => _speechTermInput;
        // Editing the input clears its error and asks WPF to re-check command CanExecute.
        set { if (Set(ref _speechTermInput, value)) { SetSpeechTermError(null); CommandManager.InvalidateRequerySuggested(); } }
    }

    /// <summary>
    /// The list comes from the speech draft, so it changes once SpeechRedactionText is applied to
    /// that draft.
    /// </summary>
    public IReadOnlyList<string> SpeechTerms => _speechDraft.BlockTerms;
    public string SpeechTermInputError => _speechTermErrorKey is null ? "" : Localization.T(_speechTermErrorKey);
    public ICommand AddSpeechTermCommand { get; private set; } = null!;
    public ICommand RemoveSpeechTermCommand { get; private set; } = null!;

    private void SetSpeechTermError(string? key)
    {
        if (_speechTermErrorKey == key) return;
        _speechTermErrorKey = key;
        Raise(nameof(SpeechTermInputError));
    }

    private void AddSpeechTerm()
    {
        var term = SpeechTermInput.Trim();
        if (term.Length == 0) return;
        // Control characters are rejected before parsing.
        if (term.Any(char.IsControl)) { SetSpeechTermError("voice_err_terms"); return; }
        // The new term is parsed together with the existing ones; if the combined text does not
        // parse, nothing changes.
        if (!ChatSpeechTerms.TryParse(string.Join(Environment.NewLine, SpeechTerms.Append(term)), out var terms))
        {
            SetSpeechTermError("voice_err_terms");
            return;
        }
        // If parsing yields no more entries than before, the term added nothing and is reported as
        // a duplicate. Example: terms ["spam"] plus "spam" parse to 1 entry.
        if (terms.Count == SpeechTerms.Count) { SetSpeechTermError("speech_term_duplicate"); return; }
        // Writing through SpeechRedactionText marks the speech draft changed; the input is cleared
        // only after that.
        SpeechRedactionText = string.Join(Environment.NewLine, terms);
        SpeechTermInput = "";
    }

    private void RemoveSpeechTerm(string term) =>
        SpeechRedactionText = string.Join(Environment.NewLine,
            SpeechTerms.Where(value => value != term));
    #endregion
}
