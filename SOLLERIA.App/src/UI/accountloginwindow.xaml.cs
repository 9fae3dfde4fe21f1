/*
 * Runs a sign-in dialog. The button handler first tries to restore a saved session, falls back to
 * browser sign-in when that gives no account, and closes the window with DialogResult true on
 * success. One cancellation source ties the async flow to the window's lifetime: closing the
 * window cancels it, and each UI update after an await checks that token so nothing touches a
 * closed window.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using SOLLERIA.App.Services;

namespace SOLLERIA.App.UI;

/// <summary>
/// Single Google sign-in step shared by every entry point (start menu, save,
/// submit). The Google button runs the sign-in flow; the window closes with
/// the signed-in profile, or stays open with a sign-in-failed message so the
/// button can be used again.
/// </summary>
public partial class AccountLoginWindow : Window
{
    private readonly StudioAccounts _accounts;
    /// <summary>
    /// Cancelled and disposed in OnClosed; its token is how StartSignIn learns the window is gone.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    /// <summary>Signed-in profile; non-null only after a DialogResult of true.</summary>
    internal StudioAccount Account { get; private set; } = null!;

    /// <param name="retrySaved">True when resuming a save/submit that was
    /// waiting on an account — the copy explains the retry.</param>
    internal AccountLoginWindow(StudioAccounts accounts, bool retrySaved)
    {
        _accounts = accounts;
        InitializeComponent();
        if (retrySaved)
            Status.Text = Localization.T("account_retry_hint");
    }

    /// <summary>Google button: restore a saved session silently, else open
    /// the browser sign-in page. Nothing is shown if the window was closed
    /// while the flow was still running.</summary>
    private async void StartSignIn(object sender, RoutedEventArgs e)
    {
        var ct = _stop.Token;
        GoogleButton.IsEnabled = false;
        try
        {
            // Without a saved session, Account is still null at the next check, so the browser
            // path runs.
            if (_accounts.HasSavedSession)
                Account = await _accounts.RestoreAsync(ct);
            if (Account == null)
            {
                Status.Text = Localization.T("account_browser_hint");
                Account = await _accounts.SignInAsync(ct);
            }
            // Setting DialogResult closes the window, and closing cancels the token, so the
            // finally block leaves the button disabled.
            if (!ct.IsCancellationRequested)
                DialogResult = true;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException
                                        or InvalidOperationException or System.ComponentModel.Win32Exception
                                        or UnauthorizedAccessException or JsonException)
        {
            // Network / browser / login failure -> keep the window open, allow retry.
            if (!ct.IsCancellationRequested)
                Status.Text = Localization.T("account_retry_hint");
        }
        finally
        {
            // After a listed failure with the window still open, the button comes back so the user
            // can try again.
            if (!ct.IsCancellationRequested)
                GoogleButton.IsEnabled = true;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _stop.Cancel();
        _stop.Dispose();
        base.OnClosed(e);
    }
}
