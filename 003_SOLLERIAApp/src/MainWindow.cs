/*
 * The studio's main window in its plainest form: a border around the stage grid, where pages and
 * add-ons such as the farm rules panel are placed, bound to the studio view model. It raises the
 * account menu's sign-out and admin requests for App, shows the signed-in account, and keeps the
 * folder that update downloads go to.
 */
using System.Windows;
using System.Windows.Controls;
using SOLLERIA.App.Services;
using SOLLERIA.App.UI;

namespace SOLLERIA.App;

public sealed class MainWindow : Window
{
    private readonly Grid _stage = new();
    private readonly TextBlock _account = new() { Margin = new Thickness(8) };

    public MainWindow(StudioViewModel viewModel)
    {
        DataContext = viewModel;
        Title = "SOLLERIA";
        Width = 1280;
        Height = 800;
        _stage.Children.Add(_account);
        Content = new Border { Child = _stage };
    }

    public event EventHandler? SignOutRequested;
    public event EventHandler? AdminRequested;
    public string? UpdateDirectory { get; private set; }

    public void InitializeUpdates(string directory) => UpdateDirectory = directory;

    internal void ShowAccount(StudioAccount account) => _account.Text = account.Name;

    public void RequestSignOut() => SignOutRequested?.Invoke(this, EventArgs.Empty);
    public void RequestAdmin() => AdminRequested?.Invoke(this, EventArgs.Empty);
}
