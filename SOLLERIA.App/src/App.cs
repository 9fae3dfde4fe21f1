/*
 * Runs the studio's startup, sign-out and exit. Startup takes a single-instance lock, picks the
 * profile directory from an optional --data-dir argument, restores the account or asks the user to
 * sign in, builds the runtime, and offers to resume a checkpointed live session before it shows
 * the main window. A bundled speech relay is started lazily and published through RelaySpeech.
 * _relayGate serialises its restarts against the final shutdown. For signed-in users a dispatcher
 * timer re-fetches the account and withdraws paid access when the server disagrees or stays
 * unreachable. Sign-out tears the runtime down and re-enters OpenStudioAsync, and exit can hand
 * off to a queued update installer.
 */
using System.Windows;
using SOLLERIA.App.Services;
using SOLLERIA.App.UI;

namespace SOLLERIA.App;

public partial class App : Application
{
    /// <summary>
    /// Passed to SingleStudioInstance.TryAcquire; when that returns null, this process shuts down
    /// before it reads any profile.
    /// </summary>
    private const string InstanceName = "Local\\SOLLERIA.Desktop.2cda64a5";

    /// <summary>
    /// Guards _speechRelay, _startingRelay, _nextRelayAttempt, _relayClosed and the writes to
    /// RelaySpeech.BundledEndpoint, which are reached from the dispatcher and from pool threads.
    /// </summary>
    private readonly object _relayGate = new();
    private SingleStudioInstance? _instance;
    /// <summary>
    /// Installer path queued by CloseForUpdate; it is kept only when the window really closed, and
    /// OnExit launches it.
    /// </summary>
    private string? _installerAfterExit;
    private StudioRuntime? _runtime;
    private StudioViewModel? _viewModel;
    private StudioAccounts? _accounts;
    private LocalSpeechRelay? _speechRelay;
    /// <summary>
    /// The unfinished start, which concurrent callers join, so that only one relay start runs at a
    /// time.
    /// </summary>
    private Task<RelaySpeechEndpoint>? _startingRelay;
    /// <summary>
    /// Environment.TickCount64 deadline before which no new start is tried.
    /// </summary>
    private long _nextRelayAttempt;
    /// <summary>
    /// Set once in OnExit; after that resolution yields null, and a start that finishes late
    /// disposes its own relay.
    /// </summary>
    private bool _relayClosed;
    private string? _profileRoot;
    private System.Windows.Threading.DispatcherTimer? _accessRefresh;
    /// <summary>
    /// Cancelled when refresh stops, so an in-flight fetch ends and any result that arrives late is
    /// ignored.
    /// </summary>
    private CancellationTokenSource? _accessRefreshLifetime;

    /// <summary>
    /// Returns the running relay's endpoint, joins a pending start, or begins a new one; it yields
    /// null once closed or during back-off. Example: a failed start at tick 10 000 sets the
    /// deadline to 13 000, so a call at 12 000 gets null and a call at 13 000 retries.
    /// </summary>
    private Task<RelaySpeechEndpoint?> ResolveLocalAsync()
    {
        lock (_relayGate)
        {
            if (_relayClosed) return Task.FromResult<RelaySpeechEndpoint?>(null);
            if (_speechRelay?.IsRunning == true) return Task.FromResult<RelaySpeechEndpoint?>(_speechRelay.Endpoint);
            if (_startingRelay is { IsCompleted: false }) return _startingRelay;
            if (Environment.TickCount64 < _nextRelayAttempt) return Task.FromResult<RelaySpeechEndpoint?>(null);
            // The back-off counts from the start of the attempt, so a relay that dies right after
            // launch still waits 3 s.
            _nextRelayAttempt = Environment.TickCount64 + 3000;
            // Drops a relay that is no longer running and clears the published endpoint, so
            // consumers don't use a dead address while the restart runs.
            _speechRelay?.Dispose();
            _speechRelay = null;
            RelaySpeech.BundledEndpoint = null;
            return _startingRelay = RestartLocalAsync();
        }
    }

    /// <summary>
    /// Starts outside the lock and publishes under it; a null relay (start failed) publishes a null
    /// endpoint.
    /// </summary>
    private async Task<RelaySpeechEndpoint?> RestartLocalAsync()
    {
        var relay = await LocalSpeechRelay.TryStartAsync(AppContext.BaseDirectory).ConfigureAwait(false);
        lock (_relayGate)
        {
            // OnExit has already closed and cleared the relay state, so publishing here would
            // leave a relay that nothing disposes.
            if (_relayClosed)
            {
                relay?.Dispose();
                return null;
            }
            _speechRelay = relay;
            var endpoint = relay?.Endpoint;
            RelaySpeech.BundledEndpoint = endpoint;
            return endpoint;
        }
    }

    /// <summary>
    /// Runs as async void, so every exception is caught and routed to StartupFailed. The defaults
    /// set first are replaced by the profile's settings once the runtime loads.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Theme.Apply("light");
        Localization.Instance.SetLanguage("en");
        try
        {
            _instance = SingleStudioInstance.TryAcquire(InstanceName, QueueActivation);
            // OnExit also returns early when _instance is null, so a duplicate process disposes
            // nothing.
            if (_instance is null)
            {
                Shutdown();
                return;
            }
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            ComboBoxWheelGuard.Register();

            string? dataDirectory = null;
            // The only accepted form is exactly "--data-dir <fully qualified path>". Extra
            // arguments or a relative path such as "data" throw and end in StartupFailed.
            if (e.Args.Length != 0)
            {
                if (e.Args.Length != 2 || e.Args[0] != "--data-dir" || !Path.IsPathFullyQualified(e.Args[1]))
                    throw new ArgumentException("Use --data-dir with one absolute local directory.");
                dataDirectory = Path.GetFullPath(e.Args[1]);
            }
            // With no argument, profiles live in LocalApplicationData\SOLLERIA.
            _profileRoot = dataDirectory ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLLERIA");
            _accounts = StudioAccounts.FromBuild(_profileRoot);
            await OpenStudioAsync();
        }
        catch (Exception ex)
        {
            StartupFailed(ex);
        }
    }

    /// <summary>
    /// Callback for activation requests, marshalled onto the dispatcher. The newest visible login
    /// or dialog window wins over MainWindow, so a modal stays in front, and a minimised target is
    /// restored first.
    /// </summary>
    private void QueueActivation()
    {
        if (Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
        {
            var target = Windows.OfType<Window>().LastOrDefault(candidate =>
                candidate.IsVisible && candidate is AccountLoginWindow or StudioDialogWindow) ?? MainWindow;
            if (target?.IsVisible != true) return;
            if (target.WindowState == WindowState.Minimized) target.WindowState = WindowState.Normal;
            target.Activate();
        }));
    }

    /// <summary>
    /// Used at startup and again after each sign-out. When _accounts is null, the runtime gets no
    /// game library and no sign-out, admin or access refresh is wired.
    /// </summary>
    private async Task OpenStudioAsync()
    {
        StudioAccount? account = null;
        var root = _profileRoot!;
        if (_accounts is not null)
        {
            Exception? restoreFailure = null;
            // Restore failures of these kinds only switch the login window into its failure mode;
            // other exceptions reach StartupFailed.
            try { account = await _accounts.RestoreAsync(); }
            catch (Exception ex) when (ex is IOException or HttpRequestException or OperationCanceledException
                or UnauthorizedAccessException or System.Text.Json.JsonException) { restoreFailure = ex; }
            if (account is null)
            {
                // The login language comes from the stored profile if it loads, otherwise from the
                // OS UI language; "zh" is mapped to "zh-Hans".
                var loginLanguage = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                if (File.Exists(Path.Combine(root, "studio.dpapi")))
                {
                    try { loginLanguage = new ProfileStore(root).Load().Configuration.Settings.Language; }
                    catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception
                        or System.Text.Json.JsonException) { }
                }
                Localization.Instance.SetLanguage(loginLanguage == "zh" ? "zh-Hans" : loginLanguage);
                var login = new AccountLoginWindow(_accounts, restoreFailure is not null);
                if (login.ShowDialog() != true || login.Account is null)
                {
                    Shutdown();
                    return;
                }
                account = login.Account;
            }
            // The runtime uses a per-account subdirectory. _profileRoot stays the shared root for
            // update downloads and FarmLauncher.
            root = StudioAccounts.AccountProfile(root, account);
        }
        // The library's entitlements come from the account's grants and are evaluated against the
        // server's time rather than the local clock.
        _runtime = new StudioRuntime(
            root,
            gameLibrary: account is null ? null : new GameLibrary(
                [new GameCatalogueEntry("mz-harness", "library_harness_title", "library_harness_desc", true, false, false),
                 new GameCatalogueEntry("farm-208", "farm_title", "farm_desc", false, true, false)],
                account.Games.Select(grant => grant.ToEntitlement()), serverTime: account.ServerTime));
        if (account is not null) _runtime.GameLibrary.SyncAccount(account);
        _runtime.SoundAccount = _accounts;
        // The profile's theme and language are applied before the recovery dialog so that it is
        // shown in them.
        var settings = _runtime.Document.Configuration.Settings;
        Theme.Apply(settings.Theme);
        Localization.Instance.SetLanguage(settings.Language);

        var recovery = _runtime.OpenRecovery();
        if (recovery is not null)
        {
            SOLLERIA.Core.LiveSessionCheckpoint? pending = null;
            // Reading the checkpoint runs on the pool thread. The listed failures show a warning
            // and leave pending null, so startup goes on without restoring.
            try { pending = await Task.Run(recovery.Pending); }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException
                                        or System.ComponentModel.Win32Exception
                                        or System.Security.Cryptography.CryptographicException)
            {
                StudioDialog.Inform(
                    Localization.T("live_restore_title"),
                    Localization.T("live_restore_unavailable"),
                    DialogTone.Warning);
            }
            if (pending is not null)
            {
                // The summary shows the active project's name, the save time in local short "g"
                // format, likes and coins. First throws if no project matches ActiveProjectId,
                // which ends in StartupFailed.
                var recover = new StudioDialogWindow(
                    Localization.T("live_restore_title"),
                    string.Format(Localization.T("live_restore_summary"),
                        _runtime.Projects.First(p => p.Id == _runtime.ActiveProjectId).Name,
                        pending.SavedAt.ToLocalTime().ToString("g"),
                        pending.Likes,
                        pending.Coins),
                    DialogTone.Info) { ShowInTaskbar = true };
                recover.AddButton(Localization.T("live_restore_new"), DialogButtonRole.Destructive, "SecondaryButton");
                recover.AddButton(Localization.T("live_restore_continue"), DialogButtonRole.Primary, "PrimaryButton", true);
                // Cancel ends the app, Destructive discards the checkpoint, and Primary continues
                // it; WarmRestoredJar runs only when Continue succeeds.
                int choice = recover.Run();
                if (choice == DialogButtonRole.Cancel) { Shutdown(); return; }
                else if (choice == DialogButtonRole.Destructive) { recovery.Discard(); }
                else if (!recovery.Continue(pending))
                {
                    StudioDialog.Inform(
                        Localization.T("live_restore_title"),
                        Localization.T("live_restore_unavailable"),
                        DialogTone.Warning);
                }
                else
                {
                    recovery.WarmRestoredJar(pending);
                }
            }
        }
        await _runtime.StartAsync();
        // Observation begins only when the host actually started.
        if (_runtime.Host.Running) recovery?.Observe();
        // Settings are read again after StartAsync and reapplied, so whatever the document holds
        // at this point wins.
        settings = _runtime.Document.Configuration.Settings;
        Localization.Instance.SetLanguage(settings.Language);
        Theme.Apply(settings.Theme);
        RelaySpeech.SharedAccountEndpoint = _accounts is { } sharedAccounts ? sharedAccounts.GetSharedSpeechEndpoint : null;
        var appDirectory = AppContext.BaseDirectory;
        // A deployment that routes speech through its own relay doesn't need the bundled one.
        if (!RelaySpeech.HasConfiguredRelay &&
            File.Exists(Path.Combine(appDirectory, "speech", "SOLLERIA.SpeechServer.exe")))
        {
            // Installing the resolver lets later callers restart the relay on demand. Awaiting the
            // first attempt means the main window opens with the endpoint either published or
            // given up; the result itself is unused.
            RelaySpeech.ResolveLocal = ResolveLocalAsync;
            await ResolveLocalAsync();
        }
        _viewModel = new StudioViewModel(_runtime);
        var window = new MainWindow(_viewModel);
        // Downloads go under the shared root, not the per-account profile.
        window.InitializeUpdates(Path.Combine(_profileRoot!, "update-downloads"));
        if (account is not null)
        {
            window.ShowAccount(account);
            FarmLauncher.Attach(_runtime, _viewModel, window, _accounts.DownloadFarmAsync, _profileRoot);
            window.SignOutRequested += (_, _) => SignOut(window);
            window.AdminRequested += (_, _) =>
            {
                // A failure to open the admin page shows a retry hint instead of reaching the
                // unhandled-exception handler.
                try { _accounts.OpenAdmin(); }
                catch (System.ComponentModel.Win32Exception)
                {
                    StudioDialog.Inform(Localization.T("account_admin"), Localization.T("account_retry_hint"), DialogTone.Warning);
                }
            };
        }
        MainWindow = window;
        // From here on, closing the main window ends the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
        // Fire-and-forget; startup doesn't wait for cleanup.
        _ = Task.Run(() => InstalledVersionCleanup.Run(AppContext.BaseDirectory));
        if (account is not null) StartAccessRefresh(_accounts, _runtime, _viewModel, account.Subject);
    }

    /// <summary>
    /// Every 20 s the account is fetched again. A missing account or a different subject withdraws
    /// paid access, and a match re-syncs it. Fetch errors withdraw access only after 60 s without a
    /// successful fetch: with success at t=0, failures at 20 s and 40 s keep access, and one at 60
    /// s or later withdraws it.
    /// </summary>
    private void StartAccessRefresh(StudioAccounts accounts, StudioRuntime runtime,
                                    StudioViewModel viewModel, string subject)
    {
        var lifetime = new CancellationTokenSource();
        _accessRefreshLifetime = lifetime;
        var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(20),
        };
        _accessRefresh = timer;
        // How long paid access survives an offline server, measured on the monotonic clock so
        // wall-clock adjustments neither extend it nor withdraw it early.
        var lastVerified = System.Diagnostics.Stopwatch.GetTimestamp();
        timer.Tick += async (_, _) =>
        {
            // Stopping during the tick keeps fetches from overlapping. An early return after
            // cancellation leaves the timer stopped.
            timer.Stop();
            try
            {
                var refreshed = await accounts.FetchAsync(lifetime.Token);
                if (lifetime.IsCancellationRequested) return;
                // Any completed fetch counts as verified, including one that withdrew access.
                lastVerified = System.Diagnostics.Stopwatch.GetTimestamp();
                if (refreshed is null || refreshed.Subject != subject)
                {
                    runtime.GameLibrary.RevokePaidAccess();
                }
                else runtime.GameLibrary.SyncAccount(refreshed);
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                or IOException or System.Text.Json.JsonException)
            {
                if (lifetime.IsCancellationRequested) return;
                if (System.Diagnostics.Stopwatch.GetElapsedTime(lastVerified) >= TimeSpan.FromSeconds(60))
                    runtime.GameLibrary.RevokePaidAccess();
            }
            // Runs after both a success and a tolerated failure, so a game whose access has just
            // lapsed is stopped.
            if (runtime.Gameplay.IsRunning && !runtime.GameLibrary.Access(runtime.Gameplay.ActiveGameId).CanPlay)
                runtime.Gameplay.Stop();
            if (runtime.GameLibrary.Games.Any(g => !g.IsFree)) viewModel.RefreshCatalogue();
            timer.Start();
        };
        timer.Start();
    }

    /// <summary>
    /// Safe to repeat; both sign-out and exit call it.
    /// </summary>
    private void StopAccessRefresh()
    {
        _accessRefresh?.Stop();
        _accessRefresh = null;
        _accessRefreshLifetime?.Cancel();
        _accessRefreshLifetime?.Dispose();
        _accessRefreshLifetime = null;
    }

    /// <summary>
    /// Explicit shutdown mode keeps the app alive while the main window closes. Closed is observed
    /// during the Close call, so if it didn't fire the close was vetoed and the mode is restored.
    /// The nested finally blocks make sure that the account sign-out runs even if disposal throws.
    /// </summary>
    private async void SignOut(MainWindow window)
    {
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        bool closed = false;
        EventHandler onClosed = (_, _) => closed = true;
        window.Closed += onClosed;
        window.Close();
        window.Closed -= onClosed;
        if (!closed)
        {
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            return;
        }
        StopAccessRefresh();
        _runtime?.GameLibrary.RevokePaidAccess();
        try
        {
            var runtime = _runtime;
            try { _viewModel?.Dispose(); }
            finally
            {
                _viewModel = null;
                _runtime = null;
                try
                {
                    try { runtime?.EndLiveOnSignOut(); }
                    finally
                    {
                        // The runtime is disposed after its live session ends; any failure still
                        // falls through to the account sign-out.
                        if (runtime is not null) await runtime.DisposeAsync();
                    }
                }
                finally
                {
                    await _accounts!.SignOutAsync();
                }
            }
            // The reopen may show the login window again, and cancelling it shuts the app down.
            await OpenStudioAsync();
        }
        catch (Exception ex) { StartupFailed(ex); }
    }

    /// <summary>
    /// Returns whether the window closed; the installer stays queued only in that case, including
    /// when Close throws.
    /// </summary>
    internal bool CloseForUpdate(MainWindow window, string installer)
    {
        bool closed = false;
        EventHandler onClosed = (_, _) => closed = true;
        window.Closed += onClosed;
        // Set before Close so dispatcher shutdown can observe it during the normal close
        // path; a vetoed save/cancel must never redirect a later ordinary exit.
        _installerAfterExit = installer;
        try { window.Close(); }
        finally
        {
            window.Closed -= onClosed;
            if (!closed) _installerAfterExit = null;
        }
        return closed;
    }

    /// <summary>
    /// Explicit mode keeps the app from ending as windows close while the error dialog is shown; it
    /// then exits with code 1.
    /// </summary>
    private void StartupFailed(Exception ex)
    {
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        StudioDialog.Inform(Localization.T("status_startup_failed"), Localization.T("dialog_startup_hint"),
            DialogTone.Error, [ex.Message]);
        Shutdown(1);
    }

    /// <summary>
    /// Held simulated input is released first. Marking the exception handled keeps the app running,
    /// and a dialog that can't be shown is skipped.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        try { WindowsInput.ReleaseAll(); } catch { }
        e.Handled = true;
        try
        {
            StudioDialog.Inform(Localization.T("dialog_error_title"),
                Localization.T("status_unexpected_error"), DialogTone.Error, [e.Exception.Message]);
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// A duplicate process returns at once. Otherwise refresh stops, the view model and accounts
    /// are disposed, the relay is closed under the lock so that a late start disposes its own, and
    /// runtime disposal gets at most 3 s.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            if (_instance is null) return;
            StopAccessRefresh();
            _viewModel?.Dispose();
            _accounts?.Dispose();
            RelaySpeech.SharedAccountEndpoint = null;
            lock (_relayGate)
            {
                _relayClosed = true;
                RelaySpeech.ResolveLocal = null;
                RelaySpeech.BundledEndpoint = null;
                _speechRelay?.Dispose();
            }
            try { WindowsInput.ReleaseAll(); } catch { }
            var runtime = _runtime;
            _runtime = null;
            if (runtime is not null) try
            {
                // Wait returns false on timeout and exit goes on; faults from disposal are
                // swallowed.
                Task.Run(async () => await runtime.DisposeAsync()).Wait(TimeSpan.FromSeconds(3));
            }
            catch (AggregateException) { }
        }
        finally
        {
            // The lock is released before the installer starts, so a studio process started after
            // this point can acquire it.
            _instance?.Dispose();
            var pendingInstaller = _installerAfterExit;
            if (pendingInstaller is not null)
            {
                try
                {
                    // The installer is started through the shell with the update flag, and the
                    // returned Process handle is disposed immediately.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pendingInstaller, "/SOLLERIA_UPDATE") { UseShellExecute = true })?.Dispose();
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    System.Windows.MessageBox.Show(Localization.T("update_launch_failed"), "SOLLERIA",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            base.OnExit(e);
        }
    }
}
