/*
 * Edits a working copy of the workspace's jar tiers, where a tier covers coins from its MinCoins
 * up to one below the next tier's MinCoins, and the last tier is open-ended. The list picks a
 * tier, the two text boxes move its boundaries, and the slider sets its gift size. Each accepted
 * edit replaces that tier's record and passes the whole list to SetJarTiers, and closing asks the
 * workspace to flush. The _refreshing flag mutes the control handlers while code itself rewrites
 * the controls.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using SOLLERIA.Core;

namespace SOLLERIA.App.UI;

public partial class JarSizeWindow : Window
{
    private readonly OverlayWorkspaceVm _workspace;
    private readonly List<JarSizeTier> _tiers;
    private int _index;
    /// <summary>
    /// Starts true so that events fired during setup are ignored, such as the slider coercing its
    /// value when Minimum becomes 4.
    /// </summary>
    private bool _refreshing = true;

    public JarSizeWindow(OverlayWorkspaceVm workspace)
    {
        _workspace = workspace;
        _tiers = workspace.JarTiers.ToList();
        InitializeComponent();
        SizeSlider.Minimum = JarSizing.MinSize;
        SizeSlider.Maximum = JarSizing.MaxSize;
        Jar.Source = workspace.JarArt;
        var gift = new BitmapImage();
        gift.BeginInit();
        gift.UriSource = new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "jar-size-rose.png"));
        gift.CacheOption = BitmapCacheOption.OnLoad;
        gift.EndInit();
        gift.Freeze();
        Gift.Source = gift;
        RefreshList(0);
    }

    private static string Number(int value) => value.ToString(System.Globalization.CultureInfo.CurrentCulture);
    private static string Label(int index) => Localization.F("jar_sizes_level", Number(index + 1));

    private void RefreshList(int selected)
    {
        _refreshing = true;
        // Setting ItemsSource fires SelectionChanged, which SelectLevel ignores while _refreshing
        // is set, so ShowLevel runs only once. Tiers starting at 1, 100 and 500 read 1–99, 100–499
        // and 500+.
        Levels.ItemsSource = _tiers.Select((tier, index) => new
        {
            Label = Label(index),
            Range = Localization.F("gifts_coins", index + 1 < _tiers.Count ? $"{Number(tier.MinCoins)}–{Number(_tiers[index + 1].MinCoins - 1)}" : $"{Number(tier.MinCoins)}+")
        }).ToArray();
        Levels.SelectedIndex = selected;
        Levels.ScrollIntoView(Levels.SelectedItem);
        _refreshing = false;
        ShowLevel(selected);
    }

    private void ShowLevel(int index)
    {
        _refreshing = true;
        _index = index;
        var tier = _tiers[index];
        var last = index + 1 == _tiers.Count;
        TierTitle.Text = Label(index);
        Start.IsReadOnly = index == 0;
        Start.Text = Number(tier.MinCoins);
        End.IsReadOnly = last;
        End.Text = last ? "∞" : Number(_tiers[index + 1].MinCoins - 1);
        RangeError.Visibility = Visibility.Collapsed;
        SizeSlider.Value = tier.Size;
        ShowSize(tier.Size);
        AddTier.IsEnabled = _tiers.Count < JarSizing.MaxTiers && _tiers[^1].MinCoins < 1_000_000;
        RemoveTier.IsEnabled = _tiers.Count > 1;
        _refreshing = false;
    }

    private void ShowSize(int size)
    {
        // Gift shares the jar's 100-unit box, so a size of 12 draws it at 12% of the jar's width.
        Gift.Width = Gift.Height = size;
        Percent.Text = Number(size) + "%";
    }

    private void SelectLevel(object sender, SelectionChangedEventArgs e)
    {
        if (!_refreshing && Levels.SelectedIndex >= 0)
            ShowLevel(Levels.SelectedIndex);
    }

    private void ChangeSize(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (_refreshing)
            return;
        var size = (int)Math.Round(e.NewValue);
        ShowSize(size);
        _tiers[_index] = _tiers[_index] with { Size = size };
        _workspace.SetJarTiers(_tiers);
    }

    private void RangeKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        ApplyBoundary((TextBox)sender);
        e.Handled = true;
    }

    private void CommitRange(object sender, KeyboardFocusChangedEventArgs e) => ApplyBoundary((TextBox)sender);

    /// <summary>
    /// Start edits this tier's MinCoins, while End edits the next tier's MinCoins, shown one lower,
    /// which previous subtracts and then adds back. With tiers at 1, 100 and 500 and the middle one
    /// selected, Start accepts 2 to 499 and End accepts 100 to 999,999, storing 501 for a typed
    /// 500. These bounds keep every tier at least one coin wide.
    /// </summary>
    private void ApplyBoundary(TextBox input)
    {
        if (_refreshing || input.IsReadOnly) return;
        var start = ReferenceEquals(input, Start);
        var index = start ? _index : _index + 1;
        var previous = start ? 0 : 1;
        var minimum = _tiers[index - 1].MinCoins + 1 - previous;
        var maximum = (index + 1 < _tiers.Count ? _tiers[index + 1].MinCoins - 1 : 1_000_000) - previous;
        if (!int.TryParse(input.Text, out var value) || value < minimum || value > maximum)
        {
            input.Text = Number(_tiers[index].MinCoins - previous);
            RangeError.Text = Localization.F("jar_sizes_error", Number(minimum), Number(maximum));
            RangeError.Visibility = Visibility.Visible;
            return;
        }
        // Skips saving when nothing changed, as when Enter is followed by focus loss.
        if (_tiers[index].MinCoins == value + previous)
            return;
        _tiers[index] = _tiers[index] with { MinCoins = value + previous };
        _workspace.SetJarTiers(_tiers);
        RefreshList(_index);
    }

    private void AddLevel(object sender, System.Windows.RoutedEventArgs e)
    {
        var last = _tiers[^1];
        if (_tiers.Count >= JarSizing.MaxTiers || last.MinCoins >= 1_000_000)
            return;
        // The new tier starts one coin above the old last tier and is one size step larger, capped
        // at the slider maximum of 24.
        _tiers.Add(new JarSizeTier(last.MinCoins + 1, Math.Min(JarSizing.MaxSize, last.Size + 1)));
        _workspace.SetJarTiers(_tiers);
        RefreshList(_tiers.Count - 1);
        Start.Focus();
        Start.SelectAll();
    }

    private void RemoveLevel(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_tiers.Count <= 1)
            return;
        _tiers.RemoveAt(_index);
        // The new first tier is reset to start at 1, matching the read-only Start box.
        if (_index == 0)
            _tiers[0] = _tiers[0] with { MinCoins = 1 };
        _workspace.SetJarTiers(_tiers);
        RefreshList(Math.Min(_index, _tiers.Count - 1));
    }

    private void Finish(object sender, System.Windows.RoutedEventArgs e) => Close();

    protected override void OnClosing(CancelEventArgs e)
    {
        // Applies a boundary still being typed before flushing. If the flush fails, the close is
        // cancelled.
        if (Keyboard.FocusedElement is TextBox input && (ReferenceEquals(input, Start) || ReferenceEquals(input, End)))
            ApplyBoundary(input);
        if (!_workspace.Flush())
            e.Cancel = true;
        base.OnClosing(e);
    }
}
