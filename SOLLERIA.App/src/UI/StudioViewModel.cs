/*
 * Holds the studio view model's backup dialogs, its one-argument constructor and its field set.
 * BackupPassword builds a modal dialog with one password box, or two when creating. It returns the
 * typed text only when OK closes the dialog, else null. ShowRestoredLinks lets the operator pick a
 * restored project and rebuilds rows for that project's first platform connection, whose browser
 * and cookie inputs DiagnosticPanel.Wire hooks to a feedback line. Both methods block on the
 * dialog's Run call until it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using SOLLERIA.App.Services;
using SOLLERIA.App.Services.TikTok;
using SOLLERIA.Core;

namespace SOLLERIA.App.UI
{
    public sealed partial class StudioViewModel : ObservableObject, System.ComponentModel.IDataErrorInfo, IDisposable
    {
        private bool _backupBusy;
        private readonly StudioRuntime _rt;
        private readonly DispatcherTimer _timer;
        private HarnessWindow _harness;
        private StudioSnapshot _snapshot;
        private bool _loadingSettings;
        private ProjectVm _activeProject;
        private bool _syncingProjects;
        private Action _openFarmSettings;
        private ActionVm _selectedAction;
        private StepVm _selectedStep;
        private StepVm _keyRecordingStep;
        private RuleVm _selectedRule;
        private TriggerKind _lastRuleTrigger;
        private GiftItemVm _selectedRuleGift;
        private object _ruleFilter;
        private bool _statusIsError;
        private string _statusKey;
        private bool _isTesting;
        private bool _testWithDelay;
        private bool _suppressListPersist;
        private ActionVm _editingActionOriginal;
        private bool _isActionEditorOpen;
        private bool _isNewAction;
        private bool _mediaPickInProgress;
        private bool _mediaMigrationRunning;
        private bool _mediaMigrationAgain;
        private RuleVm _editingRuleOriginal;
        private bool _isEventEditorOpen;
        private bool _isNewRule;
        private readonly GiftCatalogue _gifts;
        private const string TestSenderId = "tester-001";
        private const string TestSenderName = "Studio Tester";
        private bool _lastReceiptIsError;
        private bool _testOnAir;
        private bool _isPaused;
        private GameSettingsVm _gameSettings;
        private bool _hostRunning;
        private bool _hotkeyRegistered;
        private ChannelConnection _connection;
        private ChannelStatus _channel;
        private bool _editingChannel;
        private bool _channelClosed;
        private bool _notified;
        private CancellationTokenSource _avatarLoad;
        private DispatcherTimer _channelToastTimer;
        private bool _libraryBusy;
        private const string VoicePage = "voice";
        private const int VoiceMaxUtf8Bytes = 1024;
        private const double VoiceMinVolume = 1.0;
        private const double VoiceMaxVolume = 100.0;
        private CancellationTokenSource _voiceCts;
        private string _voiceStatusKey;
        private bool _voiceStopping;
        private bool _voiceDisposed;
        private bool _speechAutoRead;
        private bool _speechDirty;
        private double _speechPitch;
        private DispatcherTimer _speechSaveTimer;
        private bool _speechOutputsListed;
        private bool _speechOutputListFailed;
        private bool _speechOutputRebuilding;
        private int _speechOutputRefreshId;
        private MediaPlayer _speechSwitchCue;
        private string _speechTermErrorKey;
        private const string SpeechLookupSearchingKey = "speech_lookup_searching";
        private const int SpeechAvatarMaxBytes = 524288;
        private bool _speechReadFollowers;
        private bool _speechReadSuperfans;
        private bool _speechReadModerators;
        private string _speechLookupKey;
        private bool _speechLookupIsError;
        private ChatSpeechViewer _speechPreviewViewer;
        private ImageSource _speechPreviewAvatar;
        private CancellationTokenSource _speechAvatarCts;
        private CancellationTokenSource _speechProfileCts;
        private bool _speechReadTeam;

        public ICommand PortableBackupCommand { get; }

        /// <summary>
        /// Chains to the three-argument constructor with a channel source whose room viewer uses
        /// Dispatcher.CurrentDispatcher, the dispatcher of whichever thread runs this constructor.
        /// The source also gets the store's directory path, and the last argument is null.
        /// </summary>
        public StudioViewModel(StudioRuntime runtime)
            : this(runtime, new TikTokChannelSource(new ChannelRoomViewer(System.Windows.Threading.Dispatcher.CurrentDispatcher), runtime.Store.DirectoryPath), null)
        {
        }

        /// <summary>
        /// One place that gets the operator's password, used by both directions.
        /// </summary>
        private static string? BackupPassword(bool create)
        {
            // The create flag picks the title and help keys; the real differences between the
            // modes are the repeat box and the length rule below.
            StudioDialogWindow dialog = new(
                Localization.T(create ? "backup_title" : "backup_restore"),
                Localization.T(create ? "backup_pass_help" : "backup_pass_open"),
                DialogTone.Info);
            PasswordBox password = dialog.AddPassword(Localization.T("backup_password"));
            // Only creating asks for a repeat; on restore `again` stays null, and both the
            // validator and the handler loop treat that as a single box.
            PasswordBox? again = create ? dialog.AddPassword(Localization.T("backup_repeat")) : null;
            // Built once, not per keystroke: each rebuild is a fresh lambda for the button's Func.
            Func<bool> valid = () =>
            {
                // Creating needs at least 8 characters and an identical repeat, while restoring
                // needs only a non-empty entry. For example, "abc1234" (7 characters) fails on
                // create but passes on restore.
                if (password.Password.Length >= (create ? 8 : 1)
                    && (again is null || again.Password == password.Password))
                {
                    return true;
                }

                // Every failed check also writes the error line, so the reason is shown each time
                // validation runs and fails.
                dialog.ShowError(Localization.T("backup_pass_invalid"));
                return false;
            };

            // The button is disabled until the criteria pass; the ShowError line still carries
            // the reason as text, so a screen reader gets it even without colour.
            foreach (PasswordBox box in again is null ? new[] { password } : new[] { password, again })
            {
                // Each keystroke in either box makes the dialog re-run its button checks, so the
                // OK state follows the typed text.
                box.PasswordChanged += (_, _) => dialog.RefreshButtons();
            }

            // Focus goes to the first box once the window has loaded, since controls cannot take
            // focus before that.
            dialog.Loaded += (_, _) => password.Focus();
            dialog.AddButton(Localization.T("common_cancel"), 0, "SecondaryButton", false, true);
            dialog.AddButton(Localization.T("common_ok"), 1, "PrimaryButton", true, false, valid);
            // Only a Run result of 1, the OK button's id, yields the password; the cancel id 0 or
            // any other close yields null. The value is read before the boxes are cleared.
            string? result = dialog.Run() == 1 ? password.Password : null;
            // Emptying both boxes after the value is taken means the dialog's controls no longer
            // hold the password once this returns.
            password.Clear();
            again?.Clear();
            return result;
        }

#if PLATFORM_LINKS // left out: needs per-project platform connections, see README
        private void ShowRestoredLinks(IReadOnlyList<GameProject> projects)
        {
            StudioDialogWindow dialog = new(Localization.T("backup_links_title"), Localization.T("backup_links_intro"), DialogTone.Info);
            // Index 0 preselects the first restored project. With an empty list nothing is
            // selected, Build returns at once, and the dialog shows only its intro and button.
            ComboBox choose = new()
            {
                ItemsSource = projects,
                DisplayMemberPath = "Name",
                SelectedIndex = 0,
                Margin = new Thickness(0, 4, 0, 8),
            };
            AutomationProperties.SetName(choose, Localization.T("backup_project"));
            StackPanel rows = new();
            TextBlock feedback = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            feedback.SetResourceReference(TextBlock.ForegroundProperty, "Brush.SubText");
            // Rows are rebuilt per project.
            choose.SelectionChanged += (_, _) => Build();
            dialog.AddField(choose);
            dialog.AddField(rows);
            dialog.AddField(feedback);
            // The first build runs before Run, so the preselected project's rows are present when
            // the dialog opens.
            Build();

            void Build()
            {
                if (choose.SelectedItem is not GameProject project)
                {
                    return;
                }

                // Rows from the previous selection are dropped first, and only a project's first
                // platform connection is used.
                rows.Children.Clear();
                PlatformConnection? connection = project.Platforms.FirstOrDefault();
                if (connection is null)
                {
                    TextBlock empty = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
                    empty.SetResourceReference(TextBlock.ForegroundProperty, BrandTones.DimName);
                    empty.Inlines.Add(Localization.T("backup_links_no_tiktok"));
                    Hyperlink link = new() { NavigateUri = new Uri("settings://accounts") };
                    link.Inlines.Add(Localization.T("backup_links_open_accounts"));
                    link.SetResourceReference(Hyperlink.ForegroundProperty, BrandTones.InteractiveName);
                    // This handler closes the dialog as accepted with no value and switches the
                    // page to account. It then opens the accounts window modally; its Owner is
                    // null when there is no current application.
                    link.Click += (_, _) =>
                    {
                        dialog.CloseAccepted(null);
                        SelectedPage = "account";
                        new StudioAccountsWindow(this) { Owner = Application.Current?.MainWindow }.ShowDialog();
                    };
                    empty.Inlines.Add(link);
                    rows.Children.Add(empty);
                    // Clearing the feedback keeps a status left from another project's rows from
                    // showing here.
                    feedback.Text = null;
                    return;
                }

                rows.Children.Add(new TextBlock
                {
                    Text = Localization.T("backup_links_tiktok", connection.Handle),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 6),
                });
                // The inputs wrap the connection's TikTok settings, and only their browser and
                // cookie panels go into the rows.
                AccessInputs inputs = new(connection.TikTok);
                rows.Children.Add(inputs.Browser.Panel);
                rows.Children.Add(inputs.Cookies.Panel);
                feedback.Text = null;

                // Back is the callback handed to DiagnosticPanel.Wire, taking a status text and
                // whether it is an error.
                void Back(string status, bool error)
                {
                    try
                    {
                        // TryPassword is copied from the project's PasswordProtected flag and the
                        // status is shown on the dispatcher thread, in the bad tone for errors and
                        // the dim tone for everything else. It runs directly when already there, is
                        // queued with BeginInvoke otherwise, and is skipped once shutdown has begun.
                        void Render()
                        {
                            connection.TikTok.TryPassword = project.PasswordProtected;
                            feedback.Text = status;
                            feedback.Foreground = Brush(error ? BrandTones.StatusBadName : BrandTones.DimName);
                        }
                        if (Dispatcher.CheckAccess()) Render();
                        else if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(Render);
                    }
                    catch (System.ObjectDisposedException) { return; }
                    // A disposed dispatcher returns here, leaving the feedback untouched.
                }

                // Wire gets the cookie path derived from the connection's TikTok settings and a
                // flag that is true only while the account page is selected.
                DiagnosticPanel.Wire(inputs, TikTokChannelSource.CookiePath(connection.TikTok), Back, SelectedPage == "account");
            }

            // One accept button with id 0; Run's result is not used, so the dialog ends the same
            // way however it is closed.
            dialog.AddButton(Localization.T("dialog_understood"), 0, "PrimaryButton", true, true);
            dialog.Run();
        }
#endif
    }
}
