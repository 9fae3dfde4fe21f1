/*
 * Turns the editor's actions, rules and settings into a saved configuration, and saves overlay
 * colours and local game shortcuts through the shared runtime `_rt`. It sends simulated viewer
 * events either to the live engine or to the practice engine and shows a receipt for each. `Poll`
 * copies the chosen engine's snapshot into counters, activity, supporters, chat lines and overlay
 * previews. Which engine it reads depends on `Page` and `TestOnAir`, so every path that changes
 * engine state or that choice calls `Poll` afterwards. It also runs the harness game window and
 * the single game settings page, whose lifetimes are tied to `_rt.Gameplay`.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Input;
using SOLLERIA.App.Services;
using SOLLERIA.Core;
using Microsoft.Win32;

namespace SOLLERIA.App.UI;

public sealed partial class StudioViewModel : ObservableObject, IDataErrorInfo, IDisposable
{
    /// <summary>
    /// Each action and rule converts itself and adds any problems to `errors`; entries that return
    /// null are left out. The result is null whenever `errors` is non-empty, and that includes
    /// entries the caller put in before the call, so pass an empty list to judge only the editor.
    /// </summary>
    public StudioConfiguration BuildConfiguration(List<string> errors)
    {
        var c = new StudioConfiguration();
        foreach (var a in Actions) { var m = a.ToModel(errors); if (m != null) c.Actions.Add(m); }
        foreach (var r in Rules) { var m = r.ToModel(errors); if (m != null) c.Rules.Add(m); }
        var s = BuildSettings(errors);
        if (s != null) c.Settings = s;
        return errors.Count == 0 ? c : null;
    }

    public bool SaveAll()
    {
        var errors = new List<string>();
        var config = BuildConfiguration(errors);
        if (config == null) { ShowErrors(errors); return false; }
        // Media migration starts only after `_rt.Save` returns without throwing; the listed
        // exception types become a status message, and any other type propagates to the caller.
        try { _rt.Save(config); ShowStatusKey("status_saved"); MigrateSavedMediaAsync(); return true; }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException
            or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        { ShowStatus(Localization.T("status_save_failed") + " " + ex.Message, true); return false; }
    }

    /// <summary>
    /// A fresh empty list is passed, so any validation error counts as unsaved. Otherwise the
    /// editor and the stored configuration are compared as JSON text with the same options, so only
    /// members that serialize can register as a change.
    /// </summary>
    public bool HasUnsavedChanges()
    {
        var editor = BuildConfiguration([]);
        if (editor == null) return true;
        return JsonSerializer.Serialize(editor, ProfileStore.JsonOptions) !=
            JsonSerializer.Serialize(_rt.Document.Configuration, ProfileStore.JsonOptions);
    }

    /// <summary>
    /// Deep copy by JSON round trip; members the serializer skips come back with their default
    /// values.
    /// </summary>
    static StudioConfiguration CloneConfiguration(StudioConfiguration source)
        => JsonSerializer.Deserialize<StudioConfiguration>(JsonSerializer.Serialize(source, ProfileStore.JsonOptions), ProfileStore.JsonOptions);

    /// <summary>
    /// All three colours of every overlay are checked before anything is written, so one bad colour
    /// leaves the document untouched. Valid preferences then replace the entry for each `Kind`. If
    /// the file write then fails, the in-memory document already holds the new values.
    /// </summary>
    bool SaveOverlays()
    {
        var bad = Overlays.FirstOrDefault(o => !OverlayVm.IsColor(o.Foreground) || !OverlayVm.IsColor(o.Background) || !OverlayVm.IsColor(o.Accent));
        if (bad != null) { ShowStatus(bad.Title + " — " + Localization.T("err_color"), true); return false; }
        foreach (var o in Overlays)
            _rt.Document.Overlays[o.Kind] = new OverlayPreference
            { Enabled = o.Enabled, Foreground = o.Foreground, Background = o.Background, Accent = o.Accent };
        try { _rt.SaveDocument(); ShowStatusKey("status_overlays_saved"); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        { ShowStatus(Localization.T("status_save_failed") + " " + ex.Message, true); return false; }
    }

    void Copy(string text, string statusKey)
    {
        try { System.Windows.Clipboard.SetText(text); ShowStatusKey(statusKey); }
        // Another application may hold the clipboard; that is not a failure of the app
        catch (ExternalException) { ShowStatusKey("status_clipboard_failed", true); }
    }

    // --- Testing ---

    public string SimGiftId { get { return _simGiftId; } set { Set(ref _simGiftId, value ?? ""); } }

    /// <summary>
    /// The combined label depends on the name and the coins, so it is raised only when the value
    /// actually changes.
    /// </summary>
    public string SimGift { get { return _simGift; } set { if (Set(ref _simGift, value)) Raise(nameof(TestGiftLabel)); } }
    public string TestGiftLabel => Localization.F("test_gift_selection", SimGift, SimCoins);
    void ChooseTestGift() => GiftPicker.Open(SimGiftId, SetTestGift);

    /// <summary>
    /// Callback from the gift picker. An empty name falls back to the id, so picking id "rose" with
    /// name "" shows "rose". Coins are written with the invariant culture.
    /// </summary>
    void SetTestGift(string id, string name)
    {
        SimGiftId = id;
        SimGift = name.Length > 0 ? name : id;
        SimCoins = GiftPicker.CoinsOf(id).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public string SimCount { get { return _simCount; } set { Set(ref _simCount, value); } }

    public string SimCoins { get { return _simCoins; } set { if (Set(ref _simCoins, value)) Raise(nameof(TestGiftLabel)); } }

    public string SimLikes { get { return _simLikes; } set { Set(ref _simLikes, value); } }

    public string SimMessage { get { return _simMessage; } set { Set(ref _simMessage, value); } }

    public string LastReceiptText { get => _lastReceipt; private set => Set(ref _lastReceipt, value); }

    /// <summary>A rejected test is a warning, not a fact, so the receipt area says which it is.</summary>
    public bool LastReceiptIsError { get => _lastReceiptIsError; private set => Set(ref _lastReceiptIsError, value); }
    /// <summary>
    /// A null source removes the receiver, and any other value maps the id to it. `PracticeReceipt`
    /// searches these values for "screen-" plus a step's screen number.
    /// </summary>
    internal void SetRehearsalReceiver(string id, string source)
    {
        if (source == null) _rehearsalReceivers.Remove(id);
        else _rehearsalReceivers[id] = source;
    }

    /// <summary>
    /// Builds one "event → action → target" line for each step of each admitted action. Media steps
    /// whose preview is not Ready report a fix; media, text and alert steps report whether a
    /// receiver is registered for their screen. Wait and overlay steps add nothing, and any other
    /// kind is reported as skipped. Identical lines collapse, so two Sound steps on screen 1 give
    /// one line. The result is either "" or starts with a newline, so it can be appended straight
    /// after the receipt text.
    /// </summary>
    string PracticeReceipt(LiveEvent evt, EventReceipt receipt)
    {
        var title = evt.Kind switch { TriggerKind.Gift => evt.GiftName, TriggerKind.Chat => evt.Message, _ => Localization.T("trigger_" + evt.Kind) };
        if (string.IsNullOrWhiteSpace(title)) title = Localization.T("reh_title");
        var lines = new List<string>();
        foreach (var id in receipt.AdmittedActionIds)
        {
            // Actions are looked up in the saved configuration, not in the editor rows, and ids
            // without a match there are skipped.
            var action = _rt.Document.Configuration.Actions.FirstOrDefault(a => a.Id == id);
            if (action == null) continue;
            foreach (var step in action.Steps)
            {
                string target;
                bool media = step.Kind is ActionKind.Image or ActionKind.Audio or ActionKind.Video;
                if (media && _rt.Media.InspectPreview(step.MediaPath).State != MediaPreviewState.Ready)
                    target = Localization.T("reh_fix_media");
                else if (media || step.Kind is ActionKind.Animation or ActionKind.Alert)
                    target = Localization.F(_rehearsalReceivers.ContainsValue("screen-" + step.Screen)
                        ? "reh_to_screen" : "reh_add_screen", step.Screen);
                else if (step.Kind is ActionKind.AddPoints or ActionKind.RemovePoints) continue;
                else target = Localization.T("reh_external_skipped");
                var line = title + " → " + action.Name + " → " + target;
                if (!lines.Contains(line)) lines.Add(line);
            }
        }
        return lines.Count == 0 ? "" : Environment.NewLine + string.Join(Environment.NewLine, lines);
    }

    public bool TestOnAir
    {
        get { return _testOnAir; }
        set
        {
            // On a change, the old receipt is cleared and `Poll` runs, because `ViewingPractice`
            // follows this flag and the counters must switch engines.
            if (!Set(ref _testOnAir, value)) return;
            LastReceiptText = ""; Raise(nameof(TestDestinationHint));
            Poll();
        }
    }

    public string TestDestinationHint => Localization.T(TestOnAir ? "test_output_live_hint" : "test_output_practice_hint");
    /// <summary>
    /// Only the test page in practice mode reads the practice engine; every other page shows the
    /// live engine.
    /// </summary>
    bool ViewingPractice => Page == "test" && !TestOnAir;

    async Task SimulateAsync(string kind)
    {
        // Each simulated event gets a fresh id and the test sender, and is marked as a simulation.
        var e = new LiveEvent { Id = Guid.NewGuid().ToString("N"), UserName = TestSenderName, UserId = TestSenderId, IsSimulation = true };
        switch (kind)
        {
            case "gift":
                // A gift needs a count from 1 to 100000 and coins from 0 to 1000000, and likes
                // need 1 to 100000. Input outside these ranges, or input that does not parse,
                // shows an error and sends nothing.
                if (!NumberInput.TryLong(SimCount, 1, EventEngine.MaxDeltaCount, out var count)
                    || !NumberInput.TryLong(SimCoins, 0, EventEngine.MaxCoinsPerGift, out var coins))
                { ShowStatus(Localization.T("err_sim_numbers"), true); return; }
                e.Kind = TriggerKind.Gift; e.GiftName = SimGift.Trim(); e.GiftId = SimGiftId.Trim();
                e.Count = count; e.CoinsPerGift = coins; break;
            case "like":
                if (!NumberInput.TryLong(SimLikes, 1, EventEngine.MaxDeltaCount, out var likes))
                { ShowStatus(Localization.T("err_sim_numbers"), true); return; }
                e.Kind = TriggerKind.Like; e.Count = likes; break;
            case "follow": e.Kind = TriggerKind.Follow; break;
            case "share": e.Kind = TriggerKind.Share; break;
            case "subscription": e.Kind = TriggerKind.Subscription; break;
            case "chat": e.Kind = TriggerKind.Chat; e.Message = SimMessage; break;
            // An unknown kind returns silently without sending an event.
            default: return;
        }
        await InjectAsync(e);
    }

    async Task InjectAsync(LiveEvent e)
    {
        try
        {
            // The mode is captured once, so the receipt is handled by the same path that processed
            // the event even if `TestOnAir` changes during the await.
            bool onAir = TestOnAir;
            EventReceipt receipt = await (onAir ? _rt.Engine.ProcessAsync(e) : _rt.SendRehearsalEventAsync(e));
            ShowReceipt(receipt);
            // The step-by-step practice lines are appended only for accepted events in practice
            // mode.
            if (!onAir && receipt.Accepted)
            {
                // The saved rehearsal stack's visible rows are the screens the practice effects reach.
                _rehearsalReceivers.Clear();
                foreach (var layer in _rt.LoadRehearsal().Layers.Where(l => l.Visible)) SetRehearsalReceiver(layer.Id, layer.Source);
                LastReceiptText += PracticeReceipt(e, receipt);
            }
        }
        catch (Exception ex)
        {
            // Every failure ends here: the receipt area mirrors the status text and is flagged as
            // an error, and `Poll` still runs.
            ShowStatus(Localization.T("status_test_failed") + " " + ex.Message, true);
            LastReceiptText = StatusText; LastReceiptIsError = true;
        }
        Poll();
    }

    /// <summary>
    /// In practice view, only the practice engine toggles, and pausing it also clears its pending
    /// playback. Otherwise the live engine is paused or resumed through `_rt`, which also reports a
    /// status.
    /// </summary>
    void TogglePause()
    {
        if (ViewingPractice)
        {
            var practice = _rt.Practice.Engine;
            if (practice.GetSnapshot().Paused) practice.Resume();
            else { practice.Pause(); _rt.Practice.Playback.Clear(); }
            Poll();
            return;
        }
        if (_rt.Engine.GetSnapshot().Paused) { _rt.Resume(); ShowStatusKey("status_resumed"); }
        else { _rt.Pause(); ShowStatusKey("status_paused"); }
        Poll();
    }

    /// <summary>
    /// Stops everything regardless of the page: the live engine, the rehearsal, held input, the
    /// voice preview and the soundboard.
    /// </summary>
    public void EmergencyStop()
    {
        _rt.Pause(); _rt.StopRehearsal(); WindowsInput.ReleaseAll(); CancelVoicePreview(); Soundboard.StopAll();
        ShowStatusKey("status_emergency", true);
        Poll();
    }

    void ResetSession()
    {
        // The confirmation text and the engine that is reset both follow `ViewingPractice`.
        if (!StudioDialog.Confirm(Localization.T("dialog_reset_title"), Localization.T(ViewingPractice ? "test_reset_practice" : "confirm_reset"),
            Localization.T("dialog_reset_button"), DialogTone.Warning)) return;
        if (ViewingPractice) _rt.Practice.Reset();
        else _rt.Reset();
        ShowStatusKey("status_reset"); Poll();
    }

    // --- Live counters ---

    public string LikesText { get => _likesText; private set => Set(ref _likesText, value); }
    public string CoinsText { get => _coinsText; private set => Set(ref _coinsText, value); }
    public string GiftsText { get => _giftsText; private set => Set(ref _giftsText, value); }
    public string FollowsText { get => _followsText; private set => Set(ref _followsText, value); }
    public string QueueText { get => _queueText; private set => Set(ref _queueText, value); }
    public string BlocksText { get => _blocksText; private set => Set(ref _blocksText, value); }
    public string JumpsText { get => _jumpsText; private set => Set(ref _jumpsText, value); }
    public string LatestGift { get => _latestGift; private set => Set(ref _latestGift, value); }
    public string LatestUser { get => _latestUser; private set => Set(ref _latestUser, value); }
    public string SelectedLanguage
    {
        get => _language;
        set
        {
            // Null is ignored. While settings are loading, the value is stored and raised but not
            // applied or persisted.
            if (value == null || !Set(ref _language, value) || _loadingSettings) return;
            Localization.Instance.SetLanguage(value);
            PersistAppearance(s => s.Language = value);
        }
    }

    /// <summary>
    /// The pause label and state text derive from this flag, so they are raised only when it
    /// changes.
    /// </summary>
    public bool IsPaused { get => _isPaused; private set { if (Set(ref _isPaused, value)) { Raise(nameof(PauseLabel)); Raise(nameof(EngineStateText)); } } }
    public string PauseLabel => Localization.T(IsPaused ? "test_resume" : "test_pause");
    public string EngineStateText => Localization.T(IsPaused ? "test_state_paused" : "test_state_running");

    void Poll()
    {
        // The snapshot is kept in `_snapshot`. Blocks and jumps are read from `_rt` itself, so the
        // practice view shows 0 for them.
        var s = (ViewingPractice ? _rt.Practice.Engine : _rt.Engine).GetSnapshot();
        _snapshot = s;
        var culture = Localization.Instance;
        LikesText = culture.Number(s.Likes); CoinsText = culture.Number(s.Coins);
        GiftsText = culture.Number(s.Gifts); FollowsText = culture.Number(s.Follows);
        QueueText = culture.Number(s.QueueDepth);
        BlocksText = culture.Number(ViewingPractice ? 0 : _rt.Blocks);
        JumpsText = culture.Number(ViewingPractice ? 0 : _rt.Jumps);
        LatestGift = s.LatestGift ?? ""; LatestUser = s.LatestUser ?? "";
        IsPaused = s.Paused;
        HostRunning = _rt.Host.Running;
        var activity = s.Activity ?? [];
        var newest = activity.Count == 0 ? null : activity.MaxBy(a => a.Time);
        // The activity list is rebuilt only when the row count or the newest row's time or message
        // changes, so it is not cleared on every poll.
        var activitySig = $"{activity.Count}|{newest?.Time.UtcTicks}|{newest?.Message}";
        if (activitySig != _activitySignature)
        {
            _activitySignature = activitySig;
            Activity.Clear();
            // Newest first, at most 200 rows.
            foreach (var row in activity.OrderByDescending(a => a.Time).Take(200))
            {
                var level = row.Level ?? "";
                // The time is shown as local HH:mm:ss. A level containing "err" or "fail" in any
                // case marks an error, so "FAILED" counts, and one containing "warn" marks a
                // warning, so "Warning" counts.
                Activity.Add(new ActivityItem(row.Time.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                    level, row.Message,
                    level.Contains("err", StringComparison.OrdinalIgnoreCase) || level.Contains("fail", StringComparison.OrdinalIgnoreCase),
                    level.Contains("warn", StringComparison.OrdinalIgnoreCase)));
            }
        }
        var supporters = s.Supporters ?? [];
        // The culture code is part of the signature, so a language change rebuilds the list with
        // numbers in the new format.
        var supporterSig = string.Join(";", supporters.Select(p => p.UserId + ":" + p.Coins + ":" + p.Points)) + "|" + culture.Code;
        if (supporterSig != _supporterSignature)
        {
            _supporterSignature = supporterSig;
            Supporters.Clear();
            // The top 50 by coins, ties broken by points; a blank user name falls back to the user
            // id.
            foreach (var p in supporters.OrderByDescending(p => p.Coins).ThenByDescending(p => p.Points).Take(50))
                Supporters.Add(new SupporterItem(string.IsNullOrWhiteSpace(p.UserName) ? p.UserId : p.UserName, culture.Number(p.Coins), culture.Number(p.Points)));
        }

        // The preview belongs to the currently selected page, not to whichever engine also did work.
        var outbox = ViewingPractice ? [] : _rt.ChatOutbox.ToArray();
        // Practice view uses an empty outbox, which clears the lines. The outbox is added in
        // reverse, so its last entry becomes the first chat line and the chat overlay preview.
        var chatSig = string.Join("\n", outbox);
        if (chatSig != _chatSignature)
        {
            _chatSignature = chatSig;
            ChatLines.Clear();
            foreach (var line in outbox.Reverse()) ChatLines.Add(line);
        }

        // A latest-value overlay shows a quiet placeholder until something
        // has actually happened, rather than an empty box that looks broken.
        foreach (var o in Overlays)
            o.PreviewValue = o.Kind switch
            {
                "likes"      => LikesText,
                "coins"      => CoinsText,
                "latest"     => string.IsNullOrEmpty(LatestGift) ? "—" : LatestGift,
                "supporters" => Supporters.FirstOrDefault()?.Name ?? "—",
                "points"     => Supporters.FirstOrDefault()?.Points ?? "0",
                "chat"       => ChatLines.FirstOrDefault() ?? "—",
                _            => culture.Number(_rt.ActiveEffects().Count),
            };
    }

    /// <summary>
    /// An open harness window is restored and brought to the front instead of opening a second one.
    /// Otherwise the harness game is started if it is not already active; a failed start shows a
    /// status and opens no window.
    /// </summary>
    public void OpenHarness()
    {
        if (_harness != null && _harness.IsLoaded)
        {
            if (_harness.WindowState == System.Windows.WindowState.Minimized) _harness.WindowState = System.Windows.WindowState.Normal;
            _harness.Activate(); return;
        }
        if (_rt.Gameplay.ActiveGameId != "mz-harness")
        {
            try { _rt.Gameplay.Start("mz-harness"); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
                or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            { ShowStatus(Localization.T("status_game_start_failed") + " " + ex.Message, true); return; }
        }
        // With no owner, the window does not minimize or close together with the main window.
        var harness = new HarnessWindow(_rt) { Owner = null };
        _harness = harness;
        harness.Closed += (_, _) =>
        {
            // The field is cleared only if it still points at this window, so a newer harness
            // opened since is kept. The game is stopped only if the harness is still the active
            // game.
            if (ReferenceEquals(_harness, harness)) _harness = null;
            if (_rt.Gameplay.ActiveGameId == "mz-harness") _rt.Gameplay.Stop();
        };
        harness.Show();
        ShowStatus(Localization.F("status_game_started", Localization.T("library_harness_title")), false);
        RaiseGameState();
    }

    public void CloseHarness() => _harness?.Close();

    void StopGame()
    {
        // Gameplay is stopped before the window closes, so the window's Closed handler finds the
        // harness no longer active and does not stop again.
        _rt.Gameplay.Stop();
        CloseHarness();
        ShowStatusKey("status_game_stopped");
        RaiseGameState();
    }

    void OnGameplayChanged()
    {
        // Posted to the UI dispatcher because it touches a window and bound properties; without a
        // current application nothing runs.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (!_rt.Gameplay.IsRunning && _harness != null) CloseHarness();
            RaiseGameState();
        });
    }

    public bool IsHarnessRunning => _rt.Gameplay.ActiveGameId == "mz-harness";
    public string HarnessStateText => Localization.T(IsHarnessRunning ? "game_state_running" : "game_state_stopped");
    public string HarnessStartLabel => Localization.T(IsHarnessRunning ? "game_open" : "library_start_game");
    /// <summary>
    /// Besides the harness properties, each catalogue entry's running flag is refreshed, and WPF
    /// commands re-query whether they can execute.
    /// </summary>
    void RaiseGameState()
    {
        Raise(nameof(IsHarnessRunning)); Raise(nameof(HarnessStateText)); Raise(nameof(HarnessStartLabel));
        foreach (var game in CatalogueGames)
            game.IsRunning = _rt.Gameplay.ActiveGameId == game.Id;
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// True when any editor action has a scene switch or filter toggle step.
    /// </summary>
    public bool HasLegacyObsSteps => Actions.Any(a => a.Steps.Any(
        s => s.Kind is ActionKind.ObsScene or ActionKind.ObsSource));

    /// <summary>The settings of one game. Returning to the game list discards it.</summary>
    public GameSettingsVm GameSettings { get => _gameSettings; private set { if (Set(ref _gameSettings, value)) Raise(nameof(IsGameSettingsOpen)); } }
    public bool IsGameSettingsOpen => _gameSettings != null;

    void OpenGameSettings(string gameId)
    {
        // `Page` is read back after the assignment; if it did not become "mygames", the settings
        // page is not opened.
        Page = "mygames";
        if (Page != "mygames") return;
        // The same game is left open untouched. If the open page refuses to be left, the new one
        // is not opened.
        if (_gameSettings is { GameId: var openId } && openId == gameId) return;
        if (_gameSettings is { } previous && !previous.ConfirmLeave()) return;
        CloseGameSettingsPage();
        // This game opens through the `_openFarmSettings` hook, when one is set and the library
        // allows play, instead of a settings page.
        if (gameId == "farm-208" && _openFarmSettings != null && _rt.GameLibrary.Access(gameId).CanPlay)
        { _openFarmSettings(); return; }
        try
        {
            GameSettings = new GameSettingsVm(gameId, _rt, GiftPicker, ShowStatus, OpenHarness, StopGame, LeaveGameSettings,
                () => TestContext());
            GameSettings.Load();
        }
        catch (ArgumentException ex) { ShowStatus(Localization.T("status_game_start_failed") + " " + ex.Message, true); }
    }

    /// <summary>
    /// Leaving through the exit button needs the page's confirmation, and the catalogue is
    /// refreshed afterwards.
    /// </summary>
    void LeaveGameSettings()
    {
        if (_gameSettings is not { } settings || !settings.ConfirmLeave()) return;
        CloseGameSettingsPage();
        RefreshCatalogue();
    }

    /// <summary>Close the page on its own, without the confirmation that belongs to the exit button.</summary>
    void CloseGameSettingsPage()
    {
        if (_gameSettings is not { } settings) return;
        // The property is cleared before disposal, so bindings let go of the page before it is
        // disposed.
        GameSettings = null;
        settings.Dispose();
    }

    void AddGame()
    {
        var dialog = new OpenFileDialog
        {
            Title = Localization.T("dialog_choose_exe"),
            Filter = Localization.T("dialog_exe_filter") + "|*.exe",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog() != true) return;
        // The shortcut is named after the file name without its extension.
        var game = new LocalGame { Name = Path.GetFileNameWithoutExtension(dialog.FileName), Executable = dialog.FileName };
        _rt.Document.Games.Add(game);
        try
        {
            _rt.SaveDocument();
            Games.Add(new GameVm(game));
            ShowStatusKey("status_game_added");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        { _rt.Document.Games.Remove(game); ShowStatus(Localization.T("status_save_failed") + " " + ex.Message, true); }
    }

    void LaunchGame(GameVm game)
    {
        if (game == null) return;
        if (!File.Exists(game.Executable)) { ShowStatusKey("status_game_missing", true); return; }
        try
        {
            // The executable runs directly with its own folder as working directory. The process
            // handle is disposed at once, so the game is not tracked afterwards.
            var psi = new ProcessStartInfo(game.Executable) { UseShellExecute = false };
            psi.WorkingDirectory = Path.GetDirectoryName(game.Executable) ?? "";
            Process.Start(psi)?.Dispose();
            ShowStatus(Localization.F("status_game_launched", game.Name), false);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        { ShowStatus(Localization.T("status_game_failed") + " " + ex.Message, true); }
    }

    void RemoveGame(GameVm game)
    {
        if (game == null) return;
        // Removal needs a confirmation shown in the danger tone.
        if (!StudioDialog.Confirm(Localization.T("dialog_remove_shortcut_title"),
            Localization.F("dialog_remove_shortcut_message", game.Name),
            Localization.T("dialog_remove_shortcut_button"), DialogTone.Danger)) return;
        _rt.Document.Games.Remove(game.Model);
        Games.Remove(game);
        try { _rt.SaveDocument(); ShowStatusKey("status_saved"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        { ShowStatus(Localization.T("status_save_failed") + " " + ex.Message, true); }
    }
}
