/*
 * Keeps the studio window in step with the runtime held in _rt. It mirrors the runtime's project
 * catalogue into Projects, and after each project create, switch or delete it rebuilds actions,
 * rules, overlays and games from the runtime document. ConfirmPendingEdits guards project changes:
 * it flushes the auto-saving panels, then asks what to do with unsaved edits. Page changes go
 * through the Page setter, which normalises the page name, lets the game settings panel refuse to
 * leave, stops any key, sound or speech capture, and activates only the visible tool views. It
 * also builds and filters the game catalogue, tracks the side editor's selected action, step and
 * rule, and turns key presses into shortcut text while a capture runs. The _syncingProjects flag
 * keeps the ActiveProject setter from starting a switch while Projects is being rebuilt.
 */
using System;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Data;
using System.Media;
using Microsoft.Win32;
using SOLLERIA.App.Services;
using SOLLERIA.Core;

namespace SOLLERIA.App.UI;

public sealed partial class StudioViewModel : ObservableObject, IDataErrorInfo, IDisposable
{
    public GiftPickerVm GiftPicker { get; }
    /// <summary>
    /// Gives other types in the assembly the same runtime instance this view model reads from.
    /// </summary>
    internal StudioRuntime Studio => _rt;
    public SoundboardVm Soundboard { get; }
    public GiftSoundsVm GiftSounds { get; }
    public WinCounterVm Wins { get; }
    public RehearsalStackVm Rehearsal { get; }
    public CountdownVm CountdownTool { get; private set; }
    public OverlayWorkspaceVm OverlayWorkspace { get; }
    public ImageCreatorVm ImageCreator { get; }
    public ICommand CopyOverlayCommand { get; }
    public ICommand SaveOverlaysCommand { get; }
    public ICommand SimulateCommand { get; }
    public ICommand ChooseTestGiftCommand { get; }
    public ICommand TogglePauseCommand { get; }
    public ICommand ResetCommand { get; }
    public ICommand OpenHarnessCommand { get; }
    public ICommand OpenGameSettingsCommand { get; }
    public ICommand StopGameCommand { get; }
    public ICommand AddGameCommand { get; }
    public ICommand LaunchGameCommand { get; }
    public ICommand RemoveGameCommand { get; }
    public ICommand CopyApiKeyCommand { get; }
    public ICommand CopyEndpointCommand { get; }
    public ICommand CopyProjectIdCommand { get; }

    /// <summary>Cambia de página respetando los cambios sin guardar, igual que el menú.</summary>
    public ICommand NavigateCommand { get; }

    public ICommand NewProjectCommand { get; }
    public ICommand DuplicateProjectCommand { get; }
    public ICommand RenameProjectCommand { get; }
    public ICommand DeleteProjectCommand { get; }

    /// <summary>
    /// Bound to the project selector. The setter never stores the value itself: it asks
    /// TrySwitchProject to switch, and SyncProjects later sets _activeProject from the runtime's
    /// active id.
    /// </summary>
    public ProjectVm ActiveProject
    {
        get => _activeProject;
        set
        {
            // Ignores writes made while SyncProjects reshapes Projects, nulls from a cleared
            // selection, and re-selection of the current project.
            if (_syncingProjects || value == null || ReferenceEquals(value, _activeProject)) return;
            if (!TrySwitchProject(value.Id))
            {
                // Se cancela el cambio: se repone la selección visible sin tocar el proyecto real.
                Application.Current?.Dispatcher.InvokeAsync(() => Raise(nameof(ActiveProject)), DispatcherPriority.Background);
            }
        }
    }

    /// <summary>
    /// Falls back to an empty string rather than null when no project is mirrored.
    /// </summary>
    public string ActiveProjectName => _activeProject?.Name ?? "";
    public string ActiveProjectId => _rt.ActiveProjectId;

    /// <summary>Alinea los proyectos abiertos con el catálogo real: añade, renombra, quita y reordena.</summary>
    private void SyncProjects()
    {
        // Stays set for the whole rebuild, so selection changes pushed by the bound list while
        // items are removed, inserted or moved do not start a switch. The finally block clears it
        // even if the rebuild throws.
        _syncingProjects = true;
        try
        {
            // Existing ProjectVm instances are reused by Id, so the bound list keeps its items and
            // only the name is refreshed. ToDictionary throws if two entries in Projects share an
            // Id.
            var existing = Projects.ToDictionary(p => p.Id);
            var fresh = _rt.Projects.Select(p =>
            {
                if (existing.TryGetValue(p.Id, out var existent))
                {
                    existent.Name = p.Name;
                    return existent;
                }
                return new ProjectVm(p.Id, p.Name);
            }).ToList();

            // Walks backwards so RemoveAt does not shift indices still to be visited. Contains
            // compares the reused instances, so only projects gone from the runtime are dropped.
            for (int i = Projects.Count - 1; i >= 0; i--)
                if (!fresh.Contains(Projects[i]))
                    Projects.RemoveAt(i);

            // Places each item at its runtime position in order. For runtime order A, B, C and
            // list C, A: step 0 moves A from 1 to 0, step 1 inserts B at 1, and step 2 finds C
            // already at 2. After step i, the first i+1 slots match fresh.
            for (int i = 0; i < fresh.Count; i++)
            {
                int current = Projects.IndexOf(fresh[i]);
                if (current < 0)
                    Projects.Insert(i, fresh[i]);
                else if (current != i)
                    Projects.Move(current, i);
            }

            // Falls back to the first project when the runtime's active id is not listed, and to
            // null only when the list is empty.
            _activeProject = Projects.FirstOrDefault(p => p.Id == _rt.ActiveProjectId) ?? Projects.FirstOrDefault();
        }
        finally
        {
            _syncingProjects = false;
        }
        // Raised after the flag is cleared, so the selector rereads the property outside the
        // guarded section.
        Raise(nameof(ActiveProject));
        Raise(nameof(ActiveProjectName));
        Raise(nameof(ActiveProjectId));
        // Las URLs llevan el identificador del proyecto abierto.
        foreach (var overlay in Overlays) overlay.RefreshUrl();
        // Runs on every sync, renames included, so any earlier action-test feedback disappears.
        ActionTestFeedback = "";
        // Screen links are rebuilt from the runtime so they point at the current project's actions
        // overlay.
        foreach (var link in ScreenLinks) link.Url = _rt.OverlayUrl("actions", link.Screen);
        // Makes every command re-evaluate CanExecute against the new project state.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Acción irreversible o que pierde trabajo: antes de seguir se pregunta qué hacer
    /// con los cambios sin guardar.
    /// </summary>
    public bool ConfirmPendingEdits(string messageKey)
    {
        // Returns true only when it is fine to go on. While a backup or library job runs, it
        // refuses outright without a dialog and shows a status message.
        if (_backupBusy || _libraryBusy)
        {
            ShowStatusKey("backup_working");
            return false;
        }
        // Los paneles con guardado automático se vacían primero para no descartar un
        // elemento o una palabra que seguía en el debounce.
        if (!Soundboard.Flush()) return false;
        // A false from any flush stops the whole move, and none of the later checks run.
        if (!ImageCreator.FlushDraft()) return false;
        // Ajustes de juego (fuera de StudioRuntime): también pueden negarse a salir.
        if (_gameSettings is GameSettingsVm settings && !settings.ConfirmLeave()) return false;
        // If the overlay workspace fails to flush, the user may still choose to discard, and
        // declining cancels. A successful flush shows no dialog here.
        if (!OverlayWorkspace.Flush() && !StudioDialog.Confirm(
                Localization.T("dialog_unsaved_title"), Localization.T("ovw_save_failed_leave"),
                Localization.T("dialog_discard"), DialogTone.Danger))
            return false;
        // These states are read after the flushes, so they reflect what the panels just wrote.
        bool editorOpen = IsEditorOpen;
        bool unsaved = HasUnsavedChanges();
        bool overlayEdits = HasUnsavedOverlayChanges();
        // With nothing pending, it proceeds without asking.
        if (!editorOpen && !unsaved && !overlayEdits) return true;

        var choice = StudioDialog.AskUnsaved(
            Localization.T("dialog_unsaved_title"), Localization.T(messageKey));
        // Cancel returns before anything is closed or written.
        if (choice == UnsavedChoice.Cancel) return false;
        if (choice == UnsavedChoice.Discard)
        {
            // Sin guardar nada: limpia el estado en curso.
            CloseEditors();
            return true;
        }
        // El panel lateral no escribe al disco hasta confirmarlo.
        if (editorOpen && !CommitOpenEditor()) return false;
        // Saves run in the order editor, lists, overlays. The first failure returns false, and the
        // later saves do not run.
        if (unsaved && !SaveAll()) return false;
        if (overlayEdits && !SaveOverlays()) return false;
        return true;
    }

    /// <summary>Preferencias de overlays que divergen de las guardadas en el documento.</summary>
    public bool HasUnsavedOverlayChanges()
    {
        // An overlay kind missing from the document counts as unsaved. Colours compare ignoring
        // case, so "#FFAA00" and "#ffaa00" match, while Enabled must be equal.
        foreach (var overlay in Overlays)
        {
            if (!_rt.Document.Overlays.TryGetValue(overlay.Kind, out var saved)) return true;
            if (saved.Enabled != overlay.Enabled ||
                !string.Equals(saved.Foreground, overlay.Foreground, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(saved.Background, overlay.Background, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(saved.Accent, overlay.Accent, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Cambia de proyecto conservando los cambios del actual.
    /// </summary>
    private bool TrySwitchProject(string id)
    {
        // Choosing the already active id succeeds without any prompt.
        if (id == _rt.ActiveProjectId) return true;
        // A cancel here returns false, and the ActiveProject setter then restores the visible
        // selection.
        if (!ConfirmPendingEdits("confirm_switch_unsaved")) return false;
        // Only the listed exception types are caught and shown in the status bar. The view is not
        // reloaded, so it keeps showing the previous project.
        try { _rt.SwitchProject(id); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            ShowStatus(Localization.T("status_project_failed") + " " + ex.Message, error: true);
            return false;
        }
        // Reloading happens only after the runtime has switched, so every list is rebuilt from the
        // new document.
        ReloadFromRuntime();
        ShowStatus(Localization.F("status_project_switched", ActiveProjectName), error: false);
        return true;
    }

    private void CreateProject(bool duplicate)
    {
        // New and duplicate both settle pending edits first, because the runtime then switches to
        // the created project.
        if (!ConfirmPendingEdits(duplicate ? "confirm_duplicate_unsaved" : "confirm_create_unsaved")) return;
        // A duplicate suggests a name built from the current one; a new project uses a localized
        // default.
        string suggested = duplicate ? Localization.F("copy_of", ActiveProjectName) : Localization.T("project_new_name");
        var name = TextPromptWindow.Ask(Localization.T(duplicate ? "project_duplicate_title" : "project_new_title"),
            Localization.T("project_name_label"), suggested);
        // A null answer means the prompt was dismissed, and nothing is created.
        if (name == null) return;
        try
        {
            // The project is created and then made active, so the reload below reads its document.
            var created = _rt.CreateProject(name, duplicate);
            _rt.SwitchProject(created.Id);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            ShowStatus(Localization.T("status_project_failed") + " " + ex.Message, error: true);
            // If creation succeeded but the switch threw, the catalogue may already list the new
            // project. The selector is therefore resynced without reloading the view.
            SyncProjects();
            return;
        }
        ReloadFromRuntime();
        ShowStatus(Localization.F("status_project_created", ActiveProjectName), error: false);
    }

    private void RenameProject()
    {
        var project = ActiveProject;
        if (project == null) return;
        var name = TextPromptWindow.Ask(Localization.T("project_rename_title"),
            Localization.T("project_name_label"), project.Name);
        // Nothing happens if the prompt is dismissed or the trimmed name equals the current one.
        // The untrimmed name is what is passed to the runtime.
        if (name == null || name.Trim() == project.Name) return;
        try { _rt.RenameProject(project.Id, name); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            ShowStatus(Localization.T("status_project_failed") + " " + ex.Message, error: true);
            return;
        }
        // Only the project list is resynced. A rename leaves actions, rules and overlays in place,
        // so there is no full reload and no pending-edit prompt.
        SyncProjects();
        ShowStatus(Localization.F("status_project_renamed", ActiveProjectName), error: false);
    }

    private void DeleteProject()
    {
        // Always acts on the active project.
        var project = ActiveProject;
        if (project == null) return;
        // El último no se borra: la app tiene que poder seguir arrancando.
        if (Projects.Count <= 1) { ShowStatusKey("status_project_keep_one", error: true); return; }
        // The delete confirmation is the only dialog here. The reload afterwards rebuilds
        // everything from whichever project the runtime reports as active.
        if (!StudioDialog.Confirm(Localization.T("dialog_delete_project_title"),
                Localization.F("confirm_delete_project", project.Name),
                Localization.T("dialog_delete_project_button"), DialogTone.Danger)) return;
        try { _rt.DeleteProject(project.Id); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            ShowStatus(Localization.T("status_project_failed") + " " + ex.Message, error: true);
            return;
        }
        ReloadFromRuntime();
        // The name comes from the ProjectVm captured before deletion, because ActiveProjectName
        // now reflects another project.
        ShowStatus(Localization.F("status_project_deleted", project.Name), error: false);
    }

    /// <summary>Rehace el estado visible desde el runtime; es el cambio de proyecto en directo.</summary>
    private void ReloadFromRuntime()
    {
        // Captured once; the lists below are filled from this project's configuration.
        var configuration = _rt.Document.Configuration;

        // Editors, game settings and the harness close before the lists are replaced, so none of
        // them keep the previous project's view models.
        CloseEditors();
        CloseGameSettingsPage();
        CloseHarness();
        // Hay que soltar los suscritos antes de vaciar, o cada recarga suma uno más.
        foreach (var a in Actions) a.PropertyChanged -= OnActionPropertyChanged;
        foreach (var r in Rules) r.PropertyChanged -= OnRulePropertyChanged;
        // Selections are cleared before Clear, so the side editor lets go of its action and rule.
        SelectedAction = null;
        SelectedRule = null;

        Actions.Clear();
        foreach (var a in configuration.Actions) Actions.Add(new ActionVm(a));
        // Actions are filled before rules because each RuleVm gets LookupActionName, which
        // searches Actions for display names.
        Rules.Clear();
        foreach (var r in configuration.Rules) Rules.Add(new RuleVm(r, LookupActionName));
        Overlays.Clear();
        // The six overlay kinds are fixed here. A kind missing from the document gets a new
        // default OverlayPreference written into it, so later lookups find an entry.
        foreach (var kind in new[] { "likes", "coins", "latest", "supporters", "chat", "actions" })
        {
            if (!_rt.Document.Overlays.TryGetValue(kind, out var preference))
                _rt.Document.Overlays[kind] = preference = new OverlayPreference();
            Overlays.Add(new OverlayVm(kind, preference, (k, id) => _rt.OverlayUrl(k, id)));
        }
        Games.Clear();
        foreach (var game in _rt.Document.Games) Games.Add(new GameVm(game));

        // Loads the connection settings, then raises each bound connection property so the fields
        // show the new project's values.
        LoadSettings(configuration.Settings);
        Raise(nameof(ObsUrl));
        Raise(nameof(ObsPassword));
        Raise(nameof(RconHost));
        Raise(nameof(RconPort));
        Raise(nameof(RconPassword));
        Raise(nameof(Port));

        // Los filtros de lista pertenecían al proyecto anterior.
        ActionSearch = "";
        RuleSearch = "";
        RuleFilter = "all";
        // The poll signatures are emptied so they hold nothing from the previous project.
        _activitySignature = "";
        _supporterSignature = "";
        _chatSignature = "";
        LastReceiptText = "";
        // Runs after the lists are rebuilt. It also refreshes the overlay URLs, which carry the
        // new project id.
        SyncProjects();
        // Each tool panel reloads its own state once the project list is aligned.
        Soundboard.Reload();
        GiftSounds.Reload();
        Wins.Reload();
        OverlayWorkspace.Reload();
        Rehearsal.Reload();
        ImageCreator.ProjectChanged();
        // The image editor reopens its draft only if it is the visible page.
        if (Page == "images") ImageCreator.OpenDraft();
        // A reload leaves test mode off air.
        TestOnAir = false;
        LastReceiptText = "";
        // Subscribers are notified before the first Poll of the new project.
        ProjectReloaded?.Invoke(this, EventArgs.Empty);
        Poll();
    }

    /// <summary>Señal para que la vista asiente su estado a partir del proyecto recién cargado.</summary>
    public event EventHandler ProjectReloaded;

    public string Page
    {
        get => _page;
        set
        {
            // Page names are normalised first: "actions" and "events" open "interactions",
            // "library" opens "mygames", null opens "home", and anything else passes through.
            // Setting "events" while on "interactions" therefore returns early.
            var target = value switch
            {
                "actions" or "events" => "interactions",
                "library" => "mygames",
                null => "home",
                _ => value
            };
            if (target == _page) return;

            // El panel de juegos tiene cambios con su propio ciclo: se confirma antes de salir.
            if (_gameSettings is { } gameSettings && target != "mygames")
            {
                if (!gameSettings.ConfirmLeave())
                {
                    // La pestaña no llega a cambiar, así que revierte la selección visible.
                    Application.Current?.Dispatcher.InvokeAsync(() => Raise(nameof(Page)), DispatcherPriority.Background);
                    return;
                }
                // Once leaving is confirmed the settings page closes, so the next navigation does
                // not ask again.
                CloseGameSettingsPage();
            }
            // Any open picker and any running key, sound or speech-shortcut capture is stopped
            // before the page changes, so nothing keeps listening on a hidden page.
            if (GiftPicker.IsOpen) GiftPicker.Close();
            StopKeyRecording();
            Soundboard.StopRecording();
            SetSpeechShortcutRecording(false);
            // Read before Set overwrites _page.
            bool wasTest = _page == "test";
            Set(ref _page, target);
            if (target == "test")
            {
                // Nunca se sale al aire sólo por entrar en Pruebas.
                TestOnAir = false;
                Rehearsal.Reload();
            }
            // Polls on entering or leaving the test page, so its state updates right away.
            if (wasTest || target == "test") Poll();
            // Must follow Set, because SyncCountdownView reads _page.
            SyncCountdownView();
            // Biblioteca es el panel "Mis juegos".
            if (target is "games" or "mygames" or "home") RefreshCatalogue();
            if (target == "images")
            {
                ImageCreator.EnsureFonts();
                ImageCreator.OpenDraft();
            }
        }
    }

    /// <summary>La ventana baja a la bandeja: las vistas ocultas no se animan.</summary>
    public void SetWindowShown(bool shown)
    {
        // Repeated calls with the same value do nothing.
        if (_windowShown == shown) return;
        _windowShown = shown;
        SyncCountdownView();
    }

    private void SyncCountdownView()
    {
        // A view is active only while the window is shown and its page is current. Minimising to
        // the tray while on "tools" turns the countdown view off, and showing the window again
        // turns it back on.
        CountdownTool.SetViewActive(_windowShown && _page == "tools");
        OverlayWorkspace.SetViewActive(_windowShown && _page == "overlays");
    }

    // --- Catálogo de juegos (/games) ---

    /// <summary>Juego destacado: el de demostración si está, si no el primero disponible.</summary>
    public GameCardVm FeaturedGame
        => CatalogueGames.FirstOrDefault(g => g.Id == "mz-harness") ?? CatalogueGames.FirstOrDefault();

    public string GamesFilter
    {
        get => _gamesFilter;
        // Null is stored as "all", and the filter reapplies only when the value actually changes.
        set { if (Set(ref _gamesFilter, value ?? "all")) ApplyGamesFilter(); }
    }

    public bool HasFilteredGames => FilteredGames.Count > 0;
    public bool HasMyGames => MyGames.Count > 0;

    /// <summary>
    /// Any filter other than "popular" or "new" uses the "all" empty text.
    /// </summary>
    public string GamesEmptyText => Localization.T(GamesFilter switch
    {
        "popular" => "games_empty_popular",
        "new" => "games_empty_new",
        _ => "games_empty_all",
    });

    private void BuildCatalogue()
    {
        // Only released games are listed.
        CatalogueGames.Clear();
        foreach (var entry in _rt.GameLibrary.Games.Where(g => g.IsReleased))
        {
            // A game is live when the gameplay service returns its capabilities. An
            // ArgumentException marks it not live but keeps the card; other exceptions propagate
            // out of the build.
            bool live = true;
            // Un juego sin ensamblado cargado se ve, pero no arranca.
            try { _rt.Gameplay.GetCapabilities(entry.Id); }
            catch (ArgumentException) { live = false; }
            // The farm card also counts as live once the view has registered its settings opener,
            // even without capabilities.
            CatalogueGames.Add(new GameCardVm(entry, _rt.GameLibrary, live || (entry.Id == "farm-208" && _openFarmSettings != null))
            {
                IsRunning = _rt.Gameplay.ActiveGameId == entry.Id,
            });
        }
        // The refresh then fills MyGames and the filtered list from the new cards.
        RefreshCatalogue();
    }

    /// <summary>Al volver a la página: refleja si un juego anduvo solo mientras tanto.</summary>
    internal void RefreshCatalogue()
    {
        foreach (var card in CatalogueGames)
        {
            // Access is reread for every card, the farm game included; only its running flag is
            // skipped.
            card.RefreshAccess();
            // Granja lleva su propio estado de ejecución.
            if (card.Id == "farm-208") continue;
            card.IsRunning = _rt.Gameplay.ActiveGameId == card.Id;
        }
        // MyGames is rebuilt from scratch in catalogue order.
        MyGames.Clear();
        foreach (var card in CatalogueGames.Where(c => c.InMyGames)) MyGames.Add(card);
        Raise(nameof(HasMyGames));
        Raise(nameof(FeaturedGame));
        ApplyGamesFilter();
    }

    private void ApplyGamesFilter()
    {
        FilteredGames.Clear();
        // Filters all catalogue cards, not MyGames. "new" and "popular" select by card flag, and
        // any other value keeps every card.
        foreach (var card in CatalogueGames.Where(c => GamesFilter switch
                 {
                     "new" => c.IsNew,
                     "popular" => c.IsPopular,
                     _ => true,
                 }))
            FilteredGames.Add(card);
        Raise(nameof(HasFilteredGames));
        Raise(nameof(GamesEmptyText));
    }

    /// <summary>La vista registra cómo abrir el panel editable de Granja (acordeón).</summary>
    internal void RegisterFarmSettings(Action open)
    {
        // A rebuild is needed because the farm card's live flag depends on _openFarmSettings.
        _openFarmSettings = open;
        BuildCatalogue();
    }

    /// <summary>La vista registra cómo arranca un juego de verdad; sin ella queda en vista previa.</summary>
    internal Action<GameCardVm> PreviewLauncher { get; set; }

    private void StartCatalogGame(GameCardVm card)
    {
        if (card == null) return;
        // A card that cannot be played shows its access detail as an error.
        if (!card.CanPlay)
        {
            ShowStatus(card.AccessDetail, error: true);
            return;
        }
        // The demo harness opens inside the studio rather than through a launcher.
        if (card.Id == "mz-harness")
        {
            OpenHarness();
            return;
        }
        // The farm game needs a registered launcher and a passing library access check at launch
        // time. Any other game, or a missing launcher, ends in the no-launcher error.
        if (card.Id == "farm-208" && PreviewLauncher != null && _rt.GameLibrary.Access(card.Id).CanPlay)
        {
            PreviewLauncher(card);
            return;
        }
        ShowStatusKey("games_no_launcher", error: true);
    }

    /// <summary>Acción en edición.</summary>
    public ActionVm SelectedAction
    {
        get => _selectedAction;
        private set
        {
            // Only a real change resets the step: to the new action's first step, or to null when
            // the action has no steps or is cleared.
            if (Set(ref _selectedAction, value))
            {
                Raise(nameof(HasSelectedAction));
                SelectedStep = value?.Steps.FirstOrDefault();
            }
        }
    }

    public bool HasSelectedAction => SelectedAction != null;

    /// <summary>Paso elegido dentro de la acción del editor.</summary>
    public StepVm SelectedStep
    {
        get => _selectedStep;
        set
        {
            // Cambiar de paso corta la captura de teclas en curso.
            if (!ReferenceEquals(_selectedStep, value)) StopKeyRecording();
            // The handler is removed from the old step before the swap.
            if (_selectedStep != null) _selectedStep.PropertyChanged -= OnSelectedStepPropertyChanged;
            bool changed = Set(ref _selectedStep, value);
            if (changed) Raise(nameof(HasSelectedStep));
            if (_selectedStep != null)
            {
                // Removing before adding keeps a single subscription even when the same step is
                // set again.
                _selectedStep.PropertyChanged -= OnSelectedStepPropertyChanged;
                _selectedStep.PropertyChanged += OnSelectedStepPropertyChanged;
                // The duration is read only on an actual change, and only for steps that show a
                // natural duration but lack one. The task is not awaited.
                if (changed && _selectedStep.ShowNaturalDuration && !_selectedStep.HasNaturalVideoDuration)
                    _ = RefreshVideoDurationAsync(_selectedStep);
            }
        }
    }

    public bool HasSelectedStep => SelectedStep != null;

    /// <summary>Sigue al paso elegido: corta la captura si deja de ser de teclas y relee la duración del vídeo.</summary>
    private void OnSelectedStepPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (sender is not StepVm step) return;
        // A recording step whose settings no longer accept key presses ends the capture.
        if (ReferenceEquals(step, _keyRecordingStep) && !step.ShowKeypress) StopKeyRecording();
        if (e.PropertyName == nameof(StepVm.UseNaturalVideoDuration) && step.ShowNaturalDuration)
            _ = RefreshVideoDurationAsync(step);
    }

    private async Task RefreshVideoDurationAsync(StepVm step)
    {
        // The path is captured before the await so the result can be checked against the step's
        // path afterwards.
        string source = step.StoredMediaPath;
        MediaPreviewFile preview = _rt.Media.InspectPreview(source);
        // Files that are not ready for preview are skipped.
        if (preview.State != MediaPreviewState.Ready) return;
        // The read runs on the thread pool, and the continuation resumes on the calling context
        // before updating the step.
        double? natural = await Task.Run(() => VideoDuration.Read(preview.Path));
        // Si mientras se lee cambió de paso o de archivo el dato ya no corresponde.
        if (ReferenceEquals(SelectedStep, step) && step.Kind == ActionKind.Video
            && step.StoredMediaPath == source)
            step.SetNaturalVideoDuration(natural);
    }

    public StepVm KeyRecordingStep => _keyRecordingStep;
    public bool IsRecordingKeys => _keyRecordingStep != null;

    private void ToggleKeyRecording(StepVm step)
    {
        if (step == null) return;
        // Toggling the step that is already capturing stops it. Any other capture is stopped
        // first, so at most one step records at a time.
        if (ReferenceEquals(step, _keyRecordingStep)) { StopKeyRecording(); return; }
        StopKeyRecording();
        // A capture starts only while the action editor is open and the step takes key presses.
        if (!IsActionEditorOpen || !step.ShowKeypress) return;
        _keyRecordingStep = step;
        // Sólo se limpia el mensaje de la captura nueva al empezar otra, nunca al parar.
        step.KeyCaptureError = "";
        step.IsRecordingKeys = true;
        Raise(nameof(KeyRecordingStep));
        Raise(nameof(IsRecordingKeys));
    }

    public void StopKeyRecording()
    {
        var step = _keyRecordingStep;
        // Does nothing when no capture is running.
        if (step == null) return;
        _keyRecordingStep = null;
        step.IsRecordingKeys = false;
        Raise(nameof(KeyRecordingStep));
        Raise(nameof(IsRecordingKeys));
    }

    /// <summary>La ventana reenvía aquí cualquier tecla mientras hay una captura en curso.</summary>
    public bool HandleRecordingKey(KeyEventArgs e)
    {
        var step = _keyRecordingStep;
        // Returns false when no capture is running, so the window handles the key normally. During
        // a capture every key returns true, telling the window the key was taken.
        if (step == null) return false;
        // Mantener pulsada una tecla manda muchos WM_KEYDOWN: repetirlos borraría o duplicaría.
        if (e.IsRepeat) return true;
        var outcome = KeyCapture.Interpret(e);
        switch (outcome.Outcome)
        {
            // Cancelar deja el atajo como estaba.
            case KeyCaptureOutcome.Cancel:
                step.KeyCaptureError = "";
                StopKeyRecording();
                break;
            // Sólo modificadores: se muestran sin escribir el campo.
            case KeyCaptureOutcome.ModifierOnly:
                step.ShowRecordingModifiers(outcome.Text);
                break;
            // A complete combination writes Keys, ends the capture and reports unsaved edits.
            case KeyCaptureOutcome.Combination:
                step.KeyCaptureError = "";
                step.Keys = outcome.Text;
                StopKeyRecording();
                ShowStatusKey("status_unsaved");
                break;
            // Any other outcome keeps the capture running and shows an error: a generic message
            // when no text came back, otherwise one naming the rejected combination. The modifier
            // display is cleared.
            default:
                step.KeyCaptureError = outcome.Text.Length == 0
                    ? Localization.T("keys_record_unsupported")
                    : Localization.F("keys_record_unsupported_combo", outcome.Text);
                step.ShowRecordingModifiers("");
                break;
        }
        return true;
    }

    /// <summary>Evento seleccionado, editado con el mismo panel lateral que las acciones.</summary>
    public RuleVm SelectedRule
    {
        get => _selectedRule;
        private set
        {
            // Setting the same instance does nothing, so reselecting does not close the picker.
            if (ReferenceEquals(_selectedRule, value)) return;
            if (_selectedRule != null) _selectedRule.PropertyChanged -= OnSelectedRulePropertyChanged;
            _selectedRule = value;
            if (value != null)
            {
                value.PropertyChanged += OnSelectedRulePropertyChanged;
                // The trigger is remembered so the change handler can tell a trigger change from
                // other edits.
                _lastRuleTrigger = value.Trigger;
            }
            // Any open gift picker closes when the selection changes.
            if (GiftPicker.IsOpen) GiftPicker.Close();
            Raise(nameof(SelectedRule));
            Raise(nameof(HasSelectedRule));
            RefreshSelectedRuleGift();
        }
    }

    public bool HasSelectedRule => SelectedRule != null;

    private void OnSelectedRulePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        var rule = SelectedRule;
        if (rule == null) return;
        // A null or empty property name means every property changed, so the gift is refreshed
        // then as well.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(RuleVm.GiftId))
            RefreshSelectedRuleGift();
        // Everything below runs only when the trigger itself changed.
        if (rule.Trigger == _lastRuleTrigger) return;
        // El catálogo de acciones depende del disparador seleccionado.
        _lastRuleTrigger = rule.Trigger;
        CommandManager.InvalidateRequerySuggested();
        if (!rule.ShowGift && GiftPicker.IsOpen) GiftPicker.Close();
        if (rule.NeedsGiftChoice)
        {
            // The picker opens later, at background priority, and only if the same rule is still
            // selected and still needs a gift.
            Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                if (ReferenceEquals(SelectedRule, rule) && rule.NeedsGiftChoice) OpenRuleGiftPicker();
            });
        }
    }

    public GiftItemVm SelectedRuleGift
    {
        get => _selectedRuleGift;
        private set
        {
            if (Set(ref _selectedRuleGift, value))
                Raise(nameof(HasSelectedRuleGiftImage));
        }
    }

    public bool HasSelectedRuleGiftImage => _selectedRuleGift?.HasThumbnail == true;

    private void RefreshSelectedRuleGift()
    {
        // The old gift's handler is removed before replacing it, so only the current gift raises
        // HasSelectedRuleGiftImage.
        if (_selectedRuleGift != null) _selectedRuleGift.PropertyChanged -= OnSelectedRuleGiftChanged;
        var rule = SelectedRule;
        // A gift is described only for rules that show one; other rules get null.
        SelectedRuleGift = rule is { ShowGift: true } ? GiftPicker.Describe(rule.GiftId) : null;
        if (_selectedRuleGift != null) _selectedRuleGift.PropertyChanged += OnSelectedRuleGiftChanged;
        // Raised even when the gift item is unchanged, because its thumbnail may differ.
        Raise(nameof(HasSelectedRuleGiftImage));
    }

    private void OnSelectedRuleGiftChanged(object sender, PropertyChangedEventArgs e)
        => Raise(nameof(HasSelectedRuleGiftImage));

    private void OpenRuleGiftPicker()
    {
        var rule = SelectedRule;
        if (rule is not { ShowGift: true }) return;
        GiftPicker.Open(rule.GiftId, (id, name) =>
        {
            // El panel puede haberse cerrado mientras se consultaba el catálogo.
            if (!ReferenceEquals(SelectedRule, rule)) return;
            // allowNone lets the user choose no gift, in which case id is empty.
            rule.GiftId = id;
            rule.GiftName = name;
            rule.IsGiftChoiceConfirmed = true;
            // Only a real gift also becomes the test gift; choosing none leaves the test gift as
            // it was.
            if (id.Length > 0) SetTestGift(id, name);
            RefreshSelectedRuleGift();
        }, allowAnyGift: true);
    }

    // --- Filtros de la barra lateral ---

    public string ActionSearch
    {
        get => _actionSearch;
        set
        {
            if (!Set(ref _actionSearch, value)) return;
            // Refreshing the default view reruns its filter against the new text.
            CollectionViewSource.GetDefaultView(Actions).Refresh();
        }
    }

    public string RuleSearch
    {
        get => _ruleSearch;
        set
        {
            if (!Set(ref _ruleSearch, value)) return;
            CollectionViewSource.GetDefaultView(Rules).Refresh();
        }
    }

    /// <summary>El grupo del título se comporta como una pestaña: siempre hay uno marcado.</summary>
    public object RuleFilter
    {
        get => _ruleFilter;
        set
        {
            // Null falls back to "all", so one group stays selected.
            if (!Set(ref _ruleFilter, value ?? "all")) return;
            CollectionViewSource.GetDefaultView(Rules).Refresh();
        }
    }

    // string.Contains("") es true: al vaciar el buscador todo sigue apareciendo.
    private static bool Matches(string text, string query)
        => string.IsNullOrWhiteSpace(query) || (text ?? "")
            .Contains(query.Trim(), StringComparison.CurrentCultureIgnoreCase);

    public string StatusText
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public bool StatusIsError
    {
        get => _statusIsError;
        private set => Set(ref _statusIsError, value);
    }

    /// <summary>
    /// Free text clears _statusKey, while ShowStatusKey stores the key alongside its localized
    /// text.
    /// </summary>
    internal void ShowStatus(string text, bool error)
    { _statusKey = null; StatusText = text; StatusIsError = error; }

    private void ShowStatusKey(string key, bool error = false)
    { StatusText = Localization.T(key); StatusIsError = error; _statusKey = key; }

    public bool IsTesting
    {
        get => _isTesting;
        private set
        {
            // Commands are requeried only on a real change.
            if (!Set(ref _isTesting, value)) return;
            // "no simular si se está ejecutando": los botones se deshabilitan al comenzar un test.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool TestWithDelay
    {
        get => _testWithDelay;
        set => Set(ref _testWithDelay, value);
    }

    /// <summary>
    /// Returns null for an id with no matching action.
    /// </summary>
    private string LookupActionName(string id)
        => Actions.FirstOrDefault(a => a.Id == id)?.DisplayName;

    /// <summary>Un renombrado desde el panel lateral debe verse también en las reglas.</summary>
    private void OnActionPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "Name" or "DisplayName") RefreshRuleActionNames();
        // Toggling Enabled in a list saves at once, unless _suppressListPersist is set.
        if (e.PropertyName == "Enabled" && !_suppressListPersist) PersistLists();
    }

    private void OnRulePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Enabled" && !_suppressListPersist) PersistLists();
    }

    private void RefreshRuleActionNames()
    {
        foreach (var rule in Rules) rule.RefreshActionName();
    }

    private void RefreshActionUsage()
    {
        // The usage count is the number of rules that use the action; an action used by three
        // rules shows 3. Every rule is scanned for each action.
        foreach (var action in Actions)
            action.UsageCount = Rules.Count(r => r.UsesAction(action.Id));
        Raise(nameof(HasLegacyObsSteps));
    }
}
