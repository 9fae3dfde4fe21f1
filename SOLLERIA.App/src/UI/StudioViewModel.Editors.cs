/*
 * Handles the studio's editing workflow: modal action and event editors work on draft copies, and
 * a commit swaps the draft into the Actions or Rules list and persists it once. If the save fails,
 * the list change is rolled back. During a commit `_suppressListPersist` turns off the list
 * auto-save. While a media import awaits, `_mediaPickInProgress` blocks commits and further picks.
 * After every successful save, a coalescing pass rewrites step media references that the runtime
 * moved. Test runs fire actions on the engine with a simulated event, and draft tests briefly add
 * a temporary action to the engine's configuration and then rebuild it from the saved document.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SOLLERIA.App.Services;
using SOLLERIA.Core;
using TriggerKind = SOLLERIA.Core.TriggerKind;

namespace SOLLERIA.App.UI;

public sealed partial class StudioViewModel : ObservableObject, IDataErrorInfo, IDisposable
{
    /// <summary>
    /// Default for a new action: one chat step with the literal text {{user}}, a duration of 3
    /// seconds, no target process, and combo repetition turned on.
    /// </summary>
    private static ActionDefinition NewGenericAction()
    {
        return new ActionDefinition
        {
            Name = Localization.T("actions_new_name"),
            RepeatWithCombo = true,
            Steps = new List<ActionStep>
            {
                new()
                {
                    Kind = ActionKind.ChatMessage,
                    Text = "{{user}}",
                    DurationSeconds = 3,
                    TargetProcess = ""
                }
            }
        };
    }

    // Persists the whole configuration.
    private bool PersistLists(IReadOnlyList<string>? retiredVideos = null)
    {
        // Every action and rule view model is converted into a model, and all errors are
        // collected. Invalid items come back null and `OfType` drops them, but any error at all
        // stops the save, so a partial list is never written. The new lists replace the lists on a
        // clone of the document configuration, not on the document's own object.
        var errors = new List<string>();
        var config = CloneConfiguration(_rt.Document.Configuration);
        config.Actions = Actions.Select(a => a.ToModel(errors)).OfType<ActionDefinition>().ToList();
        config.Rules = Rules.Select(r => r.ToModel(errors)).OfType<EventRule>().ToList();
        if (errors.Count > 0)
        {
            ShowErrors(errors);
            return false;
        }

        try
        {
            _rt.Save(config, retiredVideos);
            // The media migration runs fire-and-forget and is not awaited. It reports its own
            // failures through the status line.
            ShowStatusKey("status_saved", false);
            _ = MigrateSavedMediaAsync();
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException
                                       or UnauthorizedAccessException or Win32Exception)
        {
            // Only the listed exception types become a status message; any other exception
            // propagates to the caller.
            ShowStatus(Localization.T("status_save_failed") + " " + ex.Message, true);
            return false;
        }
    }

    // ===== Reusable modal editors =====

    public bool IsActionEditorOpen
    {
        get => _isActionEditorOpen;
        private set
        {
            // `Set` returns true only when the value actually changes. `IsEditorOpen` is derived
            // from this flag, so it must be raised here, and the command requery makes
            // `CanExecute` states pick up the new editor state.
            if (Set(ref _isActionEditorOpen, value))
            {
                Raise(nameof(IsEditorOpen));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string? ActionTestFeedback
    {
        get => _actionTestFeedback;
        private set => Set(ref _actionTestFeedback, value);
    }

    private void ShowActionTestReceipt(EventReceipt receipt)
    {
        ShowReceipt(receipt);
        // Reports "sent" only for an accepted, non-duplicate receipt. Otherwise it repeats the
        // status text that `ShowReceipt` has just set.
        ActionTestFeedback = receipt.Accepted && !receipt.Duplicate
            ? Localization.T("actions_test_sent")
            : StatusText;
    }

    public string ActionEditorTitle
        => Localization.T(_isNewAction ? "actions_editor_new" : "actions_editor_edit");

    public bool IsEditorOpen => IsActionEditorOpen || IsEventEditorOpen;

    private void OpenActionEditor(ActionVm? original)
    {
        // Only one editor can be open at a time, whether it is the action editor or the event
        // editor.
        if (IsEditorOpen)
            return;
        ActionDefinition? model;
        if (original == null)
        {
            model = NewGenericAction();
        }
        else
        {
            var errors = new List<string>();
            // If the view model fails validation, the editor falls back to the stored action with
            // the same Id. Errors are shown only when neither source yields a model.
            model = original.ToModel(errors) ??
                    _rt.Document.Configuration.Actions.FirstOrDefault(a => a.Id == original.Id);
            if (model == null)
            {
                ShowErrors(errors);
                return;
            }
        }

        ActionTestFeedback = "";
        _editingActionOriginal = original;
        _isNewAction = original == null;
        // The title depends on `_isNewAction`, so it is raised only after that flag has been set.
        Raise(nameof(ActionEditorTitle));
        // The editor edits a new `ActionVm` built from the model, so the list item stays untouched
        // until a commit replaces it.
        SelectedAction = new ActionVm(model);
        IsActionEditorOpen = true;
    }

    private void CloseActionEditor()
    {
        // Key recording is stopped before the draft is dropped, so recording cannot continue into
        // a closed editor.
        StopKeyRecording();
        SelectedAction = null;
        ActionTestFeedback = "";
        _editingActionOriginal = null;
        IsActionEditorOpen = false;
    }

    private bool CommitActionEditor()
    {
        var draft = SelectedAction;
        if (draft == null || _mediaPickInProgress)
            return false; // A dialog is still held open; its pick owns the draft until it closes.
        var errors = new List<string>();
        // Validation is the same single owner used by every persisted write.
        if (draft.ToModel(errors) == null)
        {
            ShowErrors(errors);
            return false;
        }

        // Mutate the list without the live auto-save, then persist exactly once.
        var original = _editingActionOriginal;
        // If the original is no longer in the list, `IndexOf` returns -1 and the draft is added as
        // a new action.
        var originalIndex = original == null ? -1 : Actions.IndexOf(original);
        _suppressListPersist = true;
        try
        {
            // With the flag set, this swap or add does not trigger an auto-save; the `finally`
            // clears the flag even if the list change throws.
            if (originalIndex >= 0) Actions[originalIndex] = draft;
            else Actions.Add(draft);
        }
        finally { _suppressListPersist = false; }
        // Video files replaced by this save are handed to the save, so they are only retired
        // once the configuration has been written.
        var retiredVideos = original?.Steps
            .Where(old => old.Kind == ActionKind.Video
                          && MediaCatalog.TryParseReference(old.StoredMediaPath, out _)
                          && draft.Steps.Any(next => next.Id == old.Id
                                                     && next.Kind == ActionKind.Video
                                                     && next.StoredMediaPath != old.StoredMediaPath
                                                     && MediaCatalog.TryParseReference(next.StoredMediaPath, out _)))
            .Select(step => step.StoredMediaPath)
            .ToArray();
        // `retiredVideos` is null for a new action. For an edit, it holds an old video path only
        // when the step with the same Id is still a video and now points at a different valid
        // catalog reference. Removed steps, and steps changed to another kind, are not included.
        if (!PersistLists(retiredVideos))
        {
            // Rolls back the swap with auto-save suppressed: the original view model goes back to
            // its index, or the added draft is removed, so the list matches the saved
            // configuration again.
            _suppressListPersist = true;
            try
            {
                if (originalIndex >= 0) Actions[originalIndex] = original!;
                else Actions.Remove(draft);
            }
            finally { _suppressListPersist = false; }
            return false;
        }

        // Only a newly added action clears the action search text.
        if (originalIndex < 0) ActionSearch = "";
        CloseActionEditor();
        return true;
    }

    private void DuplicateAction(ActionVm? source)
    {
        if (source == null) return;
        var copy = source.CloneAsNew(Localization.F("copy_of", source.DisplayName));
        // The copy goes directly after its source. If the source is missing, `IndexOf` gives -1
        // and the copy is inserted at position 0.
        Actions.Insert(Actions.IndexOf(source) + 1, copy);
        if (!PersistLists())
            Actions.Remove(copy);
    }

    private void RemoveAction(ActionVm? action)
    {
        if (action == null) return;
        // Deletion is blocked while any rule references the action. The dialog lists at most 8
        // rule names; with 11 users, for example, it shows 8 names plus a line for the remaining
        // 3.
        var usedBy = Rules.Where(r => r.UsesAction(action.Id)).ToList();
        if (usedBy.Count > 0)
        {
            var details = usedBy.Take(8).Select(r => r.DisplayName).ToList();
            if (usedBy.Count > 8) details.Add(Localization.F("dialog_and_more", usedBy.Count - 8));
            StudioDialog.Inform(Localization.T("dialog_action_in_use_title"),
                Localization.F("actions_delete_blocked", action.DisplayName, usedBy.Count),
                DialogTone.Warning, details);
            return;
        }

        if (!StudioDialog.Confirm(Localization.T("dialog_delete_action_title"),
                Localization.F("dialog_delete_action_message", action.DisplayName),
                Localization.T("dialog_delete_action_button"), DialogTone.Danger))
            return;
        // The index is kept so that a failed save puts the action back where it was. The clamp
        // keeps that index valid for the current count.
        var index = Actions.IndexOf(action);
        Actions.Remove(action);
        if (!PersistLists())
            Actions.Insert(Math.Clamp(index, 0, Actions.Count), action);
    }

    private void AddStep()
    {
        if (SelectedAction == null) return;
        var step = new StepVm(new ActionStep
        {
            Kind = ActionKind.ChatMessage,
            Text = "{{user}}",
            DurationSeconds = 3,
            TargetProcess = ""
        });
        // A new step goes after the selected step, or at the end when nothing is selected. With 3
        // steps and index 1 selected, it lands at index 2. A selected step that is not in the list
        // gives -1 + 1 = 0, so the step goes to the front.
        var index = SelectedStep == null ? SelectedAction.Steps.Count : SelectedAction.Steps.IndexOf(SelectedStep) + 1;
        SelectedAction.Steps.Insert(Math.Clamp(index, 0, SelectedAction.Steps.Count), step);
        SelectedStep = step;
        // Step edits change only the draft, so the status says the work is unsaved rather than
        // saving it.
        ShowStatusKey("status_unsaved", false);
    }

    private void RemoveStep(StepVm? step)
    {
        if (SelectedAction == null || step == null) return;
        var index = SelectedAction.Steps.IndexOf(step);
        if (index < 0) return;
        SelectedAction.Steps.RemoveAt(index);
        // Selection moves to the step that now occupies the removed index, or to the new last
        // step. Removing index 2 of 3 leaves 2 steps, and the index is clamped to 1.
        SelectedStep = SelectedAction.Steps.Count == 0
            ? null
            : SelectedAction.Steps[Math.Clamp(index, 0, SelectedAction.Steps.Count - 1)];
        ShowStatusKey("status_unsaved", false);
    }

    private bool CanMove(StepVm? step, int delta)
    {
        if (SelectedAction == null || step == null) return false;
        var index = SelectedAction.Steps.IndexOf(step);
        // A move is allowed only when both the current and the target positions lie within the
        // step list. For example, a delta of -1 at index 0 is refused.
        return index >= 0 && index + delta >= 0 && index + delta < SelectedAction.Steps.Count;
    }

    private void MoveStep(StepVm? step, int delta)
    {
        if (!CanMove(step, delta)) return;
        var index = SelectedAction!.Steps.IndexOf(step!);
        // `ObservableCollection.Move` shifts the step in place, keeping the same view model
        // instance, so it can stay selected.
        SelectedAction.Steps.Move(index, index + delta);
        SelectedStep = step;
        ShowStatusKey("status_unsaved", false);
    }

    private async Task BrowseMediaAsync()
    {
        var step = SelectedStep;
        if (step == null || _mediaPickInProgress || !step.ShowMedia)
            return; // Kind, not a file extension, decides media — stale editor state changes nothing.

        // The copy is asynchronous, so the kind is pinned now.
        var kind = step.Kind;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Localization.T("dialog_choose_media"),
            Filter = Localization.T("kind_" + kind) + "|" + MediaCatalog.ActionMediaMask(kind),
            CheckFileExists = true
        };
        if (dialog.ShowDialog() != true)
            return;
        var previous = step.StoredMediaPath;
        var path = dialog.FileName;
        // Set only after the dialog has returned a file. While it stays set, `CommitActionEditor`
        // refuses and another browse returns early; the requery updates command availability.
        _mediaPickInProgress = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            // The chosen path is checked against the kind again, because the dialog can return a
            // file name outside the filter.
            if (!MediaCatalog.IsActionMedia(kind, path))
            {
                ShowStatusKey("media_import_wrong_kind", true); // Anything else never reaches the disk.
                return;
            }

            var reference = await _rt.ImportMediaAsync(path);

            // Reading the video duration touches the file, so it stays off the dispatcher.
            var preview = _rt.Media.InspectPreview(reference);
            double? naturalVideo = null;
            if (kind == ActionKind.Video && preview.State == MediaPreviewState.Ready)
                naturalVideo = await Task.Run(() => VideoDuration.Read(preview.Path));

            if (SelectedAction?.Steps.Contains(step) != true) return; // The editor moved on and the copy (harmless) remains unreferenced.
            if (step.Kind != kind || step.StoredMediaPath != previous)
                return; // Never overwrite a newer explicit field pick.
            step.SetStoredMedia(reference);
            if (kind == ActionKind.Video)
                step.SetNaturalVideoDuration(naturalVideo);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException
                                       or NotSupportedException)
        {
            ShowStatusKey(MediaCatalog.IsDiskFull(ex)
                ? "media_disk_full"
                : "media_import_failed", true);
        }
        finally
        {
            // The `finally` clears the pick flag on every exit path, including the wrong-kind and
            // stale-editor returns.
            _mediaPickInProgress = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private async Task MigrateSavedMediaAsync()
    {
        // Loaded steps follow the moved media references, or they keep pointing at the old path.
        if (_mediaMigrationRunning)
        {
            _mediaMigrationAgain = true; // coalesce: one follow-up pass, never one import per keystroke
            return;
        }
        _mediaMigrationRunning = true;
        try
        {
            do
            {
                _mediaMigrationAgain = false;
                // The project id is captured before the await, so the replacements are applied to
                // the project that was active when this pass began.
                var projectId = _rt.ActiveProjectId;
                var replaced = await _rt.ImportSavedMediaAsync();
                if (replaced.Count > 0 && _rt.ApplyMediaReferences(projectId, replaced))
                {
                    // The open editor's draft is not yet in `Actions`, so it is appended in order
                    // to follow moved media too. Only media steps whose stored path is a key in
                    // `replaced` are updated.
                    var loadedActions = (SelectedAction == null || Actions.Contains(SelectedAction)
                        ? Actions
                        : Actions.Append(SelectedAction));
                    foreach (var step in loadedActions.SelectMany(a => a.Steps))
                        if (step.ShowMedia && replaced.TryGetValue(step.StoredMediaPath, out var moved))
                            step.SetStoredMedia(moved);
                }
            } while (_mediaMigrationAgain);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException
                                       or UnauthorizedAccessException or Win32Exception)
        {
            ShowStatus(Localization.T("status_save_failed") + " " + ex.Message, true);
        }
        finally
        {
            // The running flag is cleared even after a failure, so the next save can start a new
            // pass.
            _mediaMigrationRunning = false;
        }
    }

    // ===== Test actions live =====

    private LiveEvent TestContext(RuleVm? rule = null)
    {
        // Each test event gets a fresh Id and is marked as a simulation from the test sender. The
        // default message is "test".
        var context = new LiveEvent
        {
            Id = Guid.NewGuid().ToString("N"),
            Kind = TriggerKind.Custom,
            UserId = TestSenderId,
            UserName = TestSenderName,
            Message = "test",
            IsSimulation = true
        };
        if (rule != null)
        {
            // With a rule, the event takes the rule's trigger. Gift rules add the trimmed gift Id
            // and name plus the coins the picker reports; command rules send the command text as
            // the message.
            context.Kind = rule.Trigger;
            if (rule.ShowGift)
            {
                context.GiftId = rule.GiftId.Trim();
                context.GiftName = rule.GiftName.Trim();
                context.CoinsPerGift = GiftPicker.CoinsOf(context.GiftId);
            }
            else if (rule.ShowCommand)
            {
                context.Message = rule.CommandText;
            }
        }
        return context;
    }

    private async Task DelayIfRequestedAsync()
    {
        if (!TestWithDelay) return;
        // Shows the countdown 3, 2, 1, one status per second, so the run starts about three
        // seconds later.
        for (var countdown = 3; countdown > 0; countdown--)
        {
            ShowStatus(Localization.F("status_test_countdown", countdown), false);
            await Task.Delay(1000);
        }
    }

    private async Task TestStepAsync()
    {
        if (SelectedStep == null || SelectedAction == null)
            return;
        var errors = new List<string>();
        // A step is validated under the action's display name and then wrapped in a single-step
        // temporary action, so it goes through the same path as a draft test.
        var step = SelectedStep.ToModel(errors, SelectedAction.DisplayName);
        if (step == null)
        {
            ShowErrors(errors);
            ActionTestFeedback = StatusText;
            return;
        }

        // Fresh id so a real execution can never be mistaken for a duplicate.
        step.Id = Guid.NewGuid().ToString("N");
        await RunTemporaryActionAsync(new ActionDefinition
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = "step-test",
            Steps = new List<ActionStep> { step }
        });
    }

    private async Task RunTemporaryActionAsync(ActionDefinition temp)
    {
        ActionTestFeedback = Localization.T("actions_test_sending");
        IsTesting = true;
        try
        {
            await DelayIfRequestedAsync();
            // The engine is given the saved configuration plus the temporary action, because
            // `TriggerActionAsync` looks the action up by Id. The countdown runs before this
            // reconfiguration.
            var effective = CloneConfiguration(_rt.Document.Configuration);
            effective.Actions.Add(temp);
            _rt.Engine.Configure(_rt.Gameplay.BuildConfiguration(effective));
            try
            {
                var receipt = await _rt.Engine.TriggerActionAsync(temp.Id, TestContext());
                ShowActionTestReceipt(receipt);
            }
            finally
            {
                // Runs even if triggering throws, so the temporary action does not stay configured
                // in the engine.
                RestoreEffectiveConfiguration();
            }
        }
        catch (Exception ex)
        {
            ShowStatus(Localization.T("status_test_failed") + " " + ex.Message, true);
            ActionTestFeedback = StatusText;
        }
        finally
        {
            IsTesting = false;
        }
    }

    private void RestoreEffectiveConfiguration()
    {
        // Rebuilds the engine from the saved document. If building throws one of the listed types,
        // a plain clone of the configuration is used instead.
        try { _rt.Engine.Configure(_rt.Gameplay.BuildConfiguration(_rt.Document.Configuration)); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        { _rt.Engine.Configure(CloneConfiguration(_rt.Document.Configuration)); }
    }

    private async Task TestDraftActionAsync()
    {
        var draft = SelectedAction;
        if (draft == null)
            return;
        var errors = new List<string>();
        var model = draft.ToModel(errors);
        if (model == null)
        {
            ShowErrors(errors);
            ActionTestFeedback = StatusText;
            return;
        }

        // The test copy gets new action and step Ids, is enabled, and has cooldowns and points
        // cost set to zero. The draft itself keeps its values.
        model.Id = Guid.NewGuid().ToString("N");
        model.Enabled = true;
        model.GlobalCooldownSeconds = 0;
        model.UserCooldownSeconds = 0;
        model.PointsCost = 0;
        foreach (var step in model.Steps)
            step.Id = Guid.NewGuid().ToString("N");
        await RunTemporaryActionAsync(model);
    }

    private async Task TestActionAsync(ActionVm? action)
    {
        if (action == null)
            return;
        ActionTestFeedback = Localization.T("actions_test_sending");
        IsTesting = true;
        try
        {
            await DelayIfRequestedAsync();
            // Triggers by the action's Id against whatever configuration the engine currently
            // holds, so unsaved draft edits are not part of this test.
            var receipt = await _rt.Engine.TriggerActionAsync(action.Id, TestContext());
            ShowActionTestReceipt(receipt);
        }
        catch (Exception ex)
        {
            ShowStatus(Localization.T("status_test_failed") + " " + ex.Message, true);
            ActionTestFeedback = StatusText;
        }
        finally
        {
            IsTesting = false;
        }
    }

    private void ShowReceipt(EventReceipt receipt)
    {
        // Duplicate is checked first, so a duplicate receipt reports as a duplicate even when it
        // is also accepted.
        if (receipt.Duplicate)
            ShowStatusKey("receipt_duplicate", true);
        else if (receipt.Accepted)
            ShowStatus(Localization.F("receipt_accepted", receipt.ActionsQueued), false);
        else
            ShowStatus(Localization.F("receipt_rejected", receipt.Reason), true);
        // The receipt text and its error state are copied from the status line that the branch
        // above has just set.
        LastReceiptText = StatusText;
        LastReceiptIsError = StatusIsError;
    }

    // ===== Tab: Events =====

    public bool IsEventEditorOpen
    {
        get => _isEventEditorOpen;
        private set
        {
            if (Set(ref _isEventEditorOpen, value))
            {
                Raise(nameof(IsEditorOpen));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string EventEditorTitle
        => Localization.T(_isNewRule ? "events_editor_new" : "events_editor_edit");

    // ===== Editor: ordered multi-action =====

    public string EditorSelectionText
    {
        get
        {
            // Ids that no longer resolve to a name are left out. The remaining names appear in
            // firing order, with the cap of 20 passed into the count text.
            var names = _editorActionOrder.Select(LookupActionName).OfType<string>().ToList();
            if (names.Count == 0)
                return Localization.T("events_no_action");
            return Localization.F("events_selected_count", names.Count, RuleVm.MaxActions)
                   + "  " + string.Join(" → ", names);
        }
    }

    public int EditorMissingActionCount
        => _editorActionOrder.Count(id => Actions.All(a => a.Id != id));

    public string EditorMissingActionText
        => Localization.F("events_missing_refs", EditorMissingActionCount);

    public bool HasNoActions => Actions.Count == 0;

    private void OpenEventEditor(RuleVm? original)
    {
        if (IsEditorOpen)
            return;
        // An existing rule is edited as a cloned draft. A new rule starts as a gift rule with a
        // threshold of 100.
        var draft = original?.CloneDraft() ?? new RuleVm(new EventRule
        {
            Name = Localization.T("events_new_name"),
            Trigger = TriggerKind.Gift,
            Threshold = 100
        }, LookupActionName);
        _editingRuleOriginal = original;
        _isNewRule = original == null;
        _editorActionOrder.Clear();
        // The ordered selection is copied from the draft's effective action ids; all later toggles
        // work on this list and not on the draft.
        _editorActionOrder.AddRange(draft.EffectiveActionIds);
        ActionChoices.Clear();
        foreach (var action in Actions)
            ActionChoices.Add(new ActionChoiceVm(
                action, _editorActionOrder.Contains(action.Id), OnChoiceToggled));
        RenumberChoices();
        Raise(nameof(EventEditorTitle));
        Raise(nameof(HasNoActions));
        SelectedRule = draft;
        IsEventEditorOpen = true;
    }

    private bool OnChoiceToggled(ActionChoiceVm choice, bool selected)
    {
        if (selected)
        {
            // Returning false refuses the toggle once 20 actions are selected.
            if (_editorActionOrder.Count >= RuleVm.MaxActions)
            {
                ShowStatus(Localization.F("events_err_too_many_actions", RuleVm.MaxActions), true);
                return false;
            }
            // A re-selected Id keeps its existing position and is not added a second time.
            if (!_editorActionOrder.Contains(choice.Id))
                _editorActionOrder.Add(choice.Id);
        }
        else
        {
            _editorActionOrder.Remove(choice.Id);
        }

        // The checkbox holds focus, so defer the order badges by one dispatcher pass.
        Application.Current?.Dispatcher.InvokeAsync(RenumberChoices, System.Windows.Threading.DispatcherPriority.Background);
        return true;
    }

    private void RenumberChoices()
    {
        foreach (var choice in ActionChoices)
        {
            var position = _editorActionOrder.IndexOf(choice.Id);
            // Positions are 1-based, and 0 means unselected. With the order [B, A], choice A shows
            // 2 and B shows 1.
            choice.Order = position < 0 ? 0 : position + 1;
        }

        Raise(nameof(EditorSelectionText));
        Raise(nameof(EditorMissingActionCount));
        Raise(nameof(EditorMissingActionText));
        CommandManager.InvalidateRequerySuggested();
    }

    private void RemoveMissingActionRefs()
    {
        // Drops only dangling ids and keeps the order of the valid ones.
        _editorActionOrder.RemoveAll(id => Actions.All(a => a.Id != id));
        RenumberChoices();
    }

    private void CloseEventEditor()
    {
        // The shared picker targets this rule's buttons — it cannot outlive the editor.
        if (GiftPicker.IsOpen)
            GiftPicker.Close();
        // `SelectedRule` is cleared before `IsEventEditorOpen` changes, so the closed editor no
        // longer holds a rule.
        SelectedRule = null;
        _editingRuleOriginal = null;
        _editorActionOrder.Clear();
        ActionChoices.Clear();
        IsEventEditorOpen = false;
    }

    private bool CommitEventEditor()
    {
        var draft = SelectedRule;
        if (draft == null)
            return false;
        var errors = new List<string>();
        // All three pre-checks are collected and reported together: a required gift choice, at
        // least one id that resolves to an existing action, and no more than 20 ids.
        if (draft.NeedsGiftChoice)
            errors.Add(draft.DisplayName + " · " + Localization.T("picker_required"));
        if (!_editorActionOrder.Any(id => Actions.Any(a => a.Id == id)))
            errors.Add(draft.DisplayName + " · " + Localization.T("events_err_need_action"));
        if (_editorActionOrder.Count > RuleVm.MaxActions)
            errors.Add(draft.DisplayName + " · " + Localization.F("events_err_too_many_actions", RuleVm.MaxActions));
        if (errors.Count > 0)
        {
            ShowErrors(errors);
            return false;
        }

        // The editor's order is written into the draft before full validation, so `ToModel` sees
        // the final action list.
        draft.SetActionIds(_editorActionOrder);
        // Validate the full model before committing it.
        if (draft.ToModel(errors) == null)
        {
            ShowErrors(errors);
            return false;
        }

        var original = _editingRuleOriginal;
        var originalIndex = original == null ? -1 : Rules.IndexOf(original);
        // Same swap-then-persist pattern as the action editor: auto-save is suppressed during the
        // swap, and a failed save is rolled back.
        _suppressListPersist = true;
        try
        {
            if (originalIndex >= 0) Rules[originalIndex] = draft;
            else Rules.Add(draft);
        }
        finally { _suppressListPersist = false; }
        if (!PersistLists())
        {
            _suppressListPersist = true;
            try
            {
                if (originalIndex >= 0) Rules[originalIndex] = original!;
                else Rules.Remove(draft);
            }
            finally { _suppressListPersist = false; }
            return false;
        }

        // For a new rule, the search is cleared and the filter reset to "all".
        if (originalIndex < 0)
        {
            RuleSearch = "";
            RuleFilter = "all";
        }
        CloseEventEditor();
        return true;
    }

    // Commits whichever editor is open.
    private bool CommitOpenEditor()
    {
        if (IsActionEditorOpen)
            return CommitActionEditor();
        // Returns true when no editor is open, so having nothing to commit counts as success.
        return !IsEventEditorOpen || CommitEventEditor();
    }

    private void CloseEditors()
    {
        if (IsActionEditorOpen)
            CloseActionEditor();
        if (IsEventEditorOpen)
            CloseEventEditor();
    }

    private void DuplicateRule(RuleVm? source)
    {
        if (source == null) return;
        var copy = source.CloneAsNew(Localization.F("copy_of", source.DisplayName));
        // Same insertion and rollback as duplicating an action: the copy goes after its source, or
        // at index 0 if the source is missing.
        Rules.Insert(Rules.IndexOf(source) + 1, copy);
        if (!PersistLists())
            Rules.Remove(copy);
    }

    private void RemoveRule(RuleVm? rule)
    {
        if (rule == null) return;
        // Unlike actions, rules are not checked for references before deletion; the only guard is
        // the confirmation.
        if (!StudioDialog.Confirm(Localization.T("dialog_delete_event_title"),
                Localization.F("events_confirm_remove", rule.DisplayName),
                Localization.T("dialog_delete_event_button"), DialogTone.Danger))
            return;
        var index = Rules.IndexOf(rule);
        Rules.Remove(rule);
        if (!PersistLists())
            Rules.Insert(Math.Clamp(index, 0, Rules.Count), rule);
    }

    // ===== Test live events =====

    private Task TestRuleAsync(RuleVm? rule)
    {
        if (rule == null)
            return Task.CompletedTask;
        // The saved configuration — independent of any open, unsaved editor.
        return RunRuleActionsAsync(rule, rule.EffectiveActionIds);
    }

    private Task TestDraftRuleAsync()
    {
        if (SelectedRule == null)
            return Task.CompletedTask;
        // In firing order, so the user hears exactly what will happen when they save.
        return RunRuleActionsAsync(SelectedRule, _editorActionOrder.ToList());
    }

    private async Task RunRuleActionsAsync(RuleVm rule, IReadOnlyList<string> actionIds)
    {
        // Ids are de-duplicated with ordinal comparison and capped at 20, keeping the first
        // occurrence of each.
        var ids = actionIds.Distinct(StringComparer.Ordinal).Take(RuleVm.MaxActions).ToList();
        if (ids.Count == 0)
        {
            ShowStatusKey("events_err_need_action", true);
            return;
        }

        IsTesting = true;
        try
        {
            await DelayIfRequestedAsync();
            var queued = 0;
            string? reason = null;
            // Actions are triggered one after another in order, each with its own fresh simulated
            // event built from the rule.
            foreach (var id in ids)
            {
                var receipt = await _rt.Engine.TriggerActionAsync(id, TestContext(rule));
                if (receipt.Accepted)
                    queued += receipt.ActionsQueued;
                else
                    reason ??= receipt.Reason;
            }
            // The receipts are merged: accepted if anything was queued, the queued counts summed,
            // the first rejection reason kept, and "ok" otherwise. For example, two accepts
            // queuing 1 each plus one reject give an accepted receipt with 2 queued.
            ShowReceipt(new EventReceipt(queued > 0, false, queued, reason ?? "ok"));
        }
        catch (Exception ex)
        {
            ShowStatus(Localization.T("status_test_failed") + " " + ex.Message, true);
        }
        finally
        {
            IsTesting = false;
        }
    }

    private void ShowErrors(List<string> errors)
    {
        var header = Localization.F("status_validation_failed", errors.Count);
        // The header carries the total error count, but only the first three messages are shown.
        // With 5 errors, the count is 5 and three errors are listed.
        ShowStatus(header + " " + string.Join("  •  ", errors.Take(3)), true);
    }
}
