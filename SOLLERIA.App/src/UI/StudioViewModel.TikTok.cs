/*
 * Runs the voice preview and the chat-speech settings on the settings page. Each setting lives in
 * a field. RefreshSpeechDraft folds all of them into `_speechDraft`, and validation, preview
 * playback and saving all read that draft. Every edit goes through MarkSpeechChanged, which marks
 * the page dirty and restarts a debounce timer; when the timer ticks, CommitChatSpeech writes one
 * cloned configuration. Playback shares its cancellation source with CancelVoicePreview, and
 * output devices are listed off the UI thread, where a counter discards results that a newer
 * refresh has superseded. InitializeVoicePreview must run first to build the commands and hook
 * events, and DisposeVoicePreview unhooks them, flushes pending edits and stops playback.
 */
using SOLLERIA.App.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using SOLLERIA.Core;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace SOLLERIA.App.UI;

public sealed partial class StudioViewModel
{
    /// <summary>
    /// Returns the localization key of the first problem, or null when the sample may play. The
    /// checks run in a fixed order: an unparsable term list, then the filter decision on the draft,
    /// then the speed-versus-device rule.
    /// </summary>
    private string VoiceValidationKey
    {
        get
        {
            if (!_speechTermsValid) return "voice_err_terms";
            // Evaluate reads the unsaved draft, so edits count before they are saved. Any decision
            // not listed here maps to null, meaning no error.
            var error = ChatSpeechFilter.Evaluate(_voiceText, _speechDraft) switch
            {
                ChatSpeechDecision.Blank => "voice_err_blank",
                ChatSpeechDecision.TooLong => "voice_err_too_long",
                ChatSpeechDecision.TooLongForVoice => "voice_err_translate_long",
                ChatSpeechDecision.InvalidText => "voice_err_invalid",
                ChatSpeechDecision.Blocked => "voice_err_blocked",
                ChatSpeechDecision.SkippedPrefix => "voice_err_prefix",
                ChatSpeechDecision.RedactedEmpty => "voice_err_redacted_empty",
                _ => null
            };
            if (error != null) return error;
            var playback = new RelaySpeechTuning(_speechDraft.VoiceId, _speechDraft.Speed, _speechDraft.Pitch);
            // Only a chosen device triggers this rule, because the empty id is the Windows default
            // option that RebuildSpeechOutputOptions puts first. A tuning whose PlaybackRatio is
            // exactly 1.0 passes on any device.
            return playback.PlaybackRatio != 1.0 && _speechDraft.OutputDeviceId.Length > 0
                ? "voice_err_output_speed"
                : null;
        }
    }

    private void InitializeVoicePreview()
    {
        _voiceGreeting = _voiceText = Localization.T("voice_default_text");
        RebuildSpeechOutputOptions();
        InitializeSpeechModeration();
        // These CanExecute predicates are re-evaluated after
        // CommandManager.InvalidateRequerySuggested, which SetVoiceStatus and RaiseVoiceInput
        // call.
        AddSpeechTermCommand = new RelayCommand(_ => AddSpeechTerm(), _ => !string.IsNullOrWhiteSpace(SpeechTermInput));
        RemoveSpeechTermCommand = new RelayCommand(term => { if (term is string value) RemoveSpeechTerm(value); });
        PlayVoiceCommand = new RelayCommand(_ => _ = PlayVoiceAsync(),
            _ => VoiceAvailable && !IsVoiceBusy && VoiceValidationKey == null);
        StopVoiceCommand = new RelayCommand(_ => CancelVoicePreview(), _ => IsVoiceBusy && !_voiceStopping);
        PropertyChanged += OnVoicePagePropertyChanged;
        Localization.Instance.LanguageChanged += OnVoiceLanguageChanged;
    }

    private async Task PlayVoiceAsync()
    {
        // This repeats the command's guards, because state can change between the last requery and
        // the click.
        if (_voiceDisposed || IsVoiceBusy || !VoiceAvailable || VoiceValidationKey != null) return;
        var prepared = ChatSpeechFilter.Prepare(_voiceText, _speechDraft);
        if (!prepared.IsAccepted) return;
        var text = prepared.Text;
        // This converts the slider value into the fraction the speech call takes; LoadChatSpeech
        // does the reverse multiplication.
        var volume = _voiceVolume / VoiceMaxVolume;
        var playback = new RelaySpeechTuning(_speechDraft.VoiceId, _speechDraft.Speed, _speechDraft.Pitch);
        // The source is kept in a local so that the catch filter and the final Dispose use this
        // run's source even after `_voiceCts` is cleared.
        var cts = new CancellationTokenSource();
        try
        {
            // Publishing the source lets CancelVoicePreview reach it. Resetting `_voiceStopping`
            // re-enables the Stop command.
            _voiceCts = cts;
            _voiceStopping = false;
            SetVoiceStatus("voice_status_playing", "info");
            string key;
            string kind;
            try
            {
                var result = await RelaySpeech.SpeakAsync(
                    text,
                    volume,
                    playback,
                    _speechDraft.OutputDeviceId,
                    cts.Token);
                key = result switch
                {
                    SpeechPlayback.GoogleTranslate => "voice_status_translate_fallback",
                    SpeechPlayback.Windows => "voice_status_windows",
                    _ => "voice_status_completed"
                };
                kind = "success";
            }
            catch (ThaiWindowsVoiceMissingException)
            {
                key = "voice_status_no_thai_windows";
                kind = "error";
            }
            catch (RelaySpeechSetupException)
            {
                key = "voice_status_setup";
                kind = "error";
            }
            catch (RelaySpeechOutputUnavailableException)
            {
                key = "speech_output_missing_hint";
                kind = "error";
                // The device disappeared, so the list is refreshed and the combo can tag the saved
                // device as missing.
                _ = RefreshSpeechOutputsAsync();
            }
            catch (RelaySpeechOutputSpeedException)
            {
                key = "voice_err_output_speed";
                kind = "error";
            }
            catch (Exception) when (cts.IsCancellationRequested)
            {
                key = "voice_status_stopped";
                kind = "info";
            }
            catch (Exception)
            {
                key = "voice_status_failed";
                kind = "error";
            }
            finally
            {
                // Both fields are cleared before the final SetVoiceStatus, which raises
                // IsVoiceBusy and requeries the Play and Stop commands.
                _voiceCts = null;
                _voiceStopping = false;
            }
            // After disposal the page is gone, so no status is set.
            if (!_voiceDisposed) SetVoiceStatus(key, kind);
        }
        finally { cts.Dispose(); }
    }

    /// <summary>
    /// Does nothing when no sample is playing or a stop is already pending. The final "stopped"
    /// status comes from PlayVoiceAsync once it sees the cancellation.
    /// </summary>
    private void CancelVoicePreview()
    {
        var source = _voiceCts;
        if (source == null || _voiceStopping) return;
        _voiceStopping = true;
        if (!_voiceDisposed) SetVoiceStatus("voice_status_stopping", "info");
        source.Cancel();
    }

    private void LoadChatSpeech(ChatSpeechSettings saved)
    {
        // Never let a background refresh rewrite the page while the host is
        // editing it.
        if (_speechDirty) return;
        _speechAutoRead = saved.AutoRead;
        _speechVoiceId = saved.VoiceId;
        _speechInterval = saved.IntervalSeconds;
        _speechSpeed = saved.Speed;
        _speechPitch = saved.Pitch;
        // The saved fraction is scaled back to the slider range and clamped to at least 1, so a
        // saved volume of 0 loads as 1.
        _voiceVolume = Math.Round(Math.Clamp(saved.Volume * VoiceMaxVolume, VoiceMinVolume, VoiceMaxVolume));
        _speechOutputDeviceId = saved.OutputDeviceId;
        // Block terms are shown one per line, and RefreshSpeechDraft parses this text back into a
        // list.
        _speechRedactionText = string.Join(Environment.NewLine, saved.BlockTerms);
        LoadSpeechModeration(saved);
        // The draft is rebuilt only after every field is set. The options need
        // `_speechOutputDeviceId` to decide whether to add a saved device entry.
        RefreshSpeechDraft();
        RebuildSpeechOutputOptions();
        foreach (var property in new[]
        {
            nameof(SpeechAutoRead), nameof(SpeechInterval), nameof(SpeechVoiceId),
            nameof(SpeechSpeed), nameof(SpeechSpeedText), nameof(SpeechPitch),
            nameof(SpeechPitchText), nameof(VoiceVolume), nameof(VoiceVolumeText),
            nameof(SpeechRedactionText), nameof(CanAdjustSpeechPitch), nameof(ShowSpeechTranslateNote)
        }) Raise(property);
    }

    /// <summary>
    /// Builds a new draft from the current fields on every call. When the term text does not parse,
    /// `_speechTermsValid` turns false; validation then blocks the preview, and CommitChatSpeech
    /// keeps the saved terms.
    /// </summary>
    private void RefreshSpeechDraft()
    {
        _speechTermsValid = ChatSpeechTerms.TryParse(_speechRedactionText, out var blocked);
        _speechDraft = new ChatSpeechSettings
        {
            AutoRead = _speechAutoRead,
            VoiceId = _speechVoiceId,
            IntervalSeconds = _speechInterval,
            Speed = _speechSpeed,
            Pitch = _speechPitch,
            Volume = _voiceVolume / VoiceMaxVolume,
            OutputDeviceId = _speechOutputDeviceId,
            BlockTerms = blocked
        };
        // Moderation fields go on the same draft, so Prepare and Evaluate apply prefix, audience
        // and block rules too.
        ApplySpeechModeration(_speechDraft);
        Raise(nameof(SpeechTerms));
        Raise(nameof(SpeechTermsError));
        RaiseVoiceInput();
    }

    private void MarkSpeechChanged()
    {
        _speechDirty = true;
        RefreshSpeechDraft();
        if (_voiceDisposed) return;
        // Every speech edit clears the status of the last spoken sample.
        if (!IsVoiceBusy) SetVoiceStatus(null, "");
        // The timer is created once, on the first edit.
        if (_speechSaveTimer == null)
        {
            _speechSaveTimer = new DispatcherTimer { Interval = SpeechSaveDelay };
            _speechSaveTimer.Tick += OnSpeechSaveTick;
        }
        // Stopping and restarting resets the countdown, so a save happens only after a pause of
        // SpeechSaveDelay following the last edit.
        _speechSaveTimer.Stop();
        _speechSaveTimer.Start();
    }

    private void OnSpeechSaveTick(object sender, EventArgs e)
    {
        CommitChatSpeech();
    }

    /// <summary>Persist the chat speech block as one single write.</summary>
    private void CommitChatSpeech()
    {
        // Explicit commits, such as leaving the page or blocking a viewer, stop the timer so the
        // same edits are not saved twice.
        _speechSaveTimer?.Stop();
        if (!_speechDirty) return;
        // The flag is cleared before the write. A failed save is reported but not retried until
        // the next edit, and LoadChatSpeech accepts refreshes again.
        _speechDirty = false;

        // AllowTerms is not edited on this page, so it is taken from the stored configuration.
        // BlockTerms falls back to the stored list when the text did not parse.
        var draft = _speechDraft.Copy();
        var current = _rt.Document.Configuration.Settings.ChatSpeech;
        draft.AllowTerms = current.AllowTerms.ToList();
        if (!_speechTermsValid) draft.BlockTerms = current.BlockTerms.ToList();
        try
        {
            // The edit is made on a clone and passed to Save rather than assigned onto the live
            // configuration object.
            var configuration = CloneConfiguration(_rt.Document.Configuration);
            configuration.Settings.ChatSpeech = draft;
            _rt.Save(configuration);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            ShowStatus(Localization.T("status_save_failed") + " " + exception.Message, true);
        }
    }

    internal async Task RefreshSpeechOutputsAsync()
    {
        // The counter lets only the newest refresh apply its result. For example, refresh 1
        // starts, refresh 2 starts and sets the counter to 2, and when refresh 1 finishes, 1 ≠ 2,
        // so its list is dropped.
        var refreshId = ++_speechOutputRefreshId;
        SpeechOutputInventory? outputs = null;
        try
        {
            // Blocking COM work stays off the WPF thread, time-boxed so a wedged
            // audio endpoint cannot pin this refresh forever.
            SpeechOutputInventory? listed = null;
            await RelaySpeech.CheckDeviceAsync(
                () => listed = RelaySpeechOutput.ListDevices(),
                TimeSpan.FromSeconds(3));
            outputs = listed;
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or NotSupportedException or UnauthorizedAccessException
            or System.Runtime.InteropServices.COMException)
        { outputs = null; }
        // The result is dropped after disposal or when a newer refresh has started.
        if (_voiceDisposed || refreshId != _speechOutputRefreshId) return;

        // Rebuild the combo only when the actual choices changed.
        if (outputs != null && _speechOutputsListed
            && outputs.DefaultName == _speechOutputDefaultName
            && outputs.Devices.SequenceEqual(_speechOutputDevices)) return;
        // A failed listing empties the devices and the default name. The combo then shows the
        // Windows default plus any saved device, tagged "saved" rather than "missing" because
        // `_speechOutputsListed` is false.
        _speechOutputListFailed = outputs == null;
        _speechOutputsListed = outputs != null;
        _speechOutputDevices = outputs?.Devices ?? Array.Empty<SpeechOutputDevice>();
        _speechOutputDefaultName = outputs?.DefaultName ?? "";
        RebuildSpeechOutputOptions();
    }

    /// <summary>
    /// Order: the default entry with the empty id, each listed device, then a saved device that is
    /// not listed. Labels are lambdas so RefreshLocalized can re-evaluate them after a language
    /// change.
    /// </summary>
    private void RebuildSpeechOutputOptions()
    {
        var options = new List<SpeechOutputOption>
        {
            new("", () => _speechOutputDefaultName.Length > 0
                ? Localization.F("speech_output_windows_named", _speechOutputDefaultName)
                : Localization.T("speech_output_windows"))
        };
        foreach (var device in _speechOutputDevices)
        {
            // The name is copied per iteration so each label lambda captures its own device's
            // name.
            var name = device.Name;
            options.Add(new SpeechOutputOption(device.Id, () => name));
        }
        // A saved but unplugged device stays selectable, tagged as missing.
        if (_speechOutputDeviceId.Length > 0 && _speechOutputDevices.All(device =>
            device.Id != _speechOutputDeviceId))
            options.Add(new SpeechOutputOption(_speechOutputDeviceId,
                () => Localization.T(_speechOutputsListed ? "speech_output_missing" : "speech_output_saved")));

        // The new ItemsSource must carry the current selection in the same
        // update, otherwise the ComboBox can resolve it against an older,
        // element identical list and notify the stale instance.
        _speechOutputRebuilding = true;
        try
        {
            _speechOutputOptions = options;
            Raise(nameof(SpeechOutputOptions));
            Raise(nameof(SpeechOutputDeviceId));
        }
        finally { _speechOutputRebuilding = false; }
        RaiseSpeechOutputNote();
    }

    private void RaiseSpeechOutputNote()
    {
        Raise(nameof(HasSpeechOutputNote));
        Raise(nameof(SpeechOutputNoteText));
    }

    /// <summary>
    /// A null key hides the status. The requery refreshes Play and Stop availability.
    /// </summary>
    private void SetVoiceStatus(string? key, string kind = "")
    {
        _voiceStatusKey = key;
        _voiceStatusKind = kind;
        Raise(nameof(HasVoiceStatus));
        Raise(nameof(VoiceStatusKind));
        Raise(nameof(VoiceStatusText));
        Raise(nameof(IsVoiceBusy));
        CommandManager.InvalidateRequerySuggested();
    }

    private void RaiseVoiceInput()
    {
        Raise(nameof(VoiceByteCountText));
        Raise(nameof(VoiceValidationText));
        Raise(nameof(VoicePreparedText));
        CommandManager.InvalidateRequerySuggested();
    }

    private void OnVoicePagePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only page switches matter. Entering the voice page refreshes devices; leaving it stops
        // playback, drops any viewer preview and saves.
        if (e.PropertyName != nameof(Page)) return;
        if (Page == VoicePage)
        {
            _ = RefreshSpeechOutputsAsync();
            return;
        }
        CancelVoicePreview();
        ClearSpeechPreview();
        // Leaving the page is a natural commit point.
        CommitChatSpeech();
    }

    private void OnVoiceLanguageChanged(object sender, EventArgs e)
    {
        var fresh = Localization.T("voice_default_text");
        // The sample text is swapped only while the host has not edited it. For example, if the
        // text still equals the old greeting, it becomes the new language's greeting; otherwise it
        // is kept.
        if (_voiceText == _voiceGreeting) { _voiceText = fresh; Raise(nameof(VoiceText)); }
        _voiceGreeting = fresh;
        foreach (var option in SpeechVoiceOptions) option.RefreshLocalized();
        foreach (var option in _speechOutputOptions) option.RefreshLocalized();
        RaiseSpeechOutputNote();
        Raise(nameof(VoiceLabel));
        Raise(nameof(VoiceStatusText));
        Raise(nameof(SpeechTermsError));
        Raise(nameof(SpeechLookupStatusText));
        Raise(nameof(SpeechTermInputError));
        RaiseVoiceInput();
    }

    private void DisposeVoicePreview()
    {
        // Events are unhooked first, so no page or language change can run handlers during
        // teardown.
        PropertyChanged -= OnVoicePagePropertyChanged;
        Localization.Instance.LanguageChanged -= OnVoiceLanguageChanged;
        // The last pending speech changes must survive shutdown too.
        CommitChatSpeech();
        // The tick handler is removed after the commit, which has already stopped the timer, so no
        // later tick can save.
        if (_speechSaveTimer != null) _speechSaveTimer.Tick -= OnSpeechSaveTick;
        // The flag is set before cancelling, so CancelVoicePreview and the ending PlayVoiceAsync
        // skip their status updates.
        _voiceDisposed = true;
        // Closing the Studio window must not leave the preview panel open or
        // the TTS stream audible.
        _speechSwitchCue?.Close();
        CancelVoicePreview();
        ClearSpeechPreview();
    }
}
