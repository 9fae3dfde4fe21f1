/*
 * Hosts the win counter page and a custom element that draws the sample scoreboard. Buttons carry
 * a key number in their Tag and hand it to the view model to record or clear a mapping. WinFace
 * follows its view model through a weak listener, measures the display text, draws it as outlined
 * geometry and animates when the score moves.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SOLLERIA.App.Services;
using Wpf = global::System.Windows;

namespace SOLLERIA.App.UI;

/// <summary>The Win Counter page: sample and key mapping.</summary>
public partial class WinCounterView : UserControl
{
    public WinCounterView() { InitializeComponent(); }

    private WinCounterVm Vm => (WinCounterVm)DataContext;

    private void Record(object sender, RoutedEventArgs e)
    {
        // Tag must be an integer string or int.Parse throws; pressing the key already recording
        // sends 0 instead, e.g. Tag "2" while Recording is 2 calls Record(0).
        var key = int.Parse((string)((Button)sender).Tag);
        Vm.Record(Vm.Recording == key ? 0 : key);
    }

    private void Clear(object sender, RoutedEventArgs e)
        => Vm.SetKey(int.Parse((string)((Button)sender).Tag), 0);

    private void Sample(object sender, RoutedEventArgs e) => Face.Play(up: true);
}

/// <summary>
/// The sample game's number scoreboard, drawn in the chosen font with its outline and ink.
/// </summary>
public sealed class WinFace : FrameworkElement
{
    public WinFace()
    {
        // The listener moves with the data context; the weak manager keeps an old view model from
        // holding this element alive, and the empty name listens to every property.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is WinCounterVm old)
                PropertyChangedEventManager.RemoveHandler(old, Changed, "");
            if (e.NewValue is WinCounterVm fresh)
            {
                PropertyChangedEventManager.AddHandler(fresh, Changed, "");
                // Seeding from the current score keeps the first Score change from being compared
                // with 0.
                _previous = int.Parse(fresh.Score);
            }
            InvalidateMeasure();
        };
        RenderTransformOrigin = new Point(0.5, 0.5);
    }

    private void Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Score" && DataContext is WinCounterVm vm)
        {
            var score = int.Parse(vm.Score);
            if (score != _previous) Play(score > _previous);
            _previous = score;
        }
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// Plays the chosen motion on a score change: a slide, a pop or a flip.
    /// </summary>
    public void Play(bool up)
    {
        RenderTransform = Transform.Identity;
        if (DataContext is not WinCounterVm { Motion: not "off" } vm) return;
        var ease = new BackEase { Amplitude = 0.5, EasingMode = EasingMode.EaseOut };
        DoubleAnimation Tween(double from, double to) =>
            new(from, to, TimeSpan.FromMilliseconds(380)) { EasingFunction = ease };

        if (vm.Motion == "slide")
        {
            var lift = new TranslateTransform();
            RenderTransform = lift;
            // A rise enters from 10 units below and a drop from 10 above, both settling at 0 over
            // 380 ms.
            lift.BeginAnimation(TranslateTransform.YProperty, Tween(up ? 10 : -10, 0));
        }
        else
        {
            var size = new ScaleTransform();
            RenderTransform = size;
            // Pop starts both axes at 0.65; any other motion besides slide starts at zero height
            // only, growing vertically.
            size.BeginAnimation(ScaleTransform.ScaleYProperty, Tween(vm.Motion == "pop" ? 0.65 : 0, 1));
            if (vm.Motion == "pop")
                size.BeginAnimation(ScaleTransform.ScaleXProperty, Tween(0.65, 1));
        }
    }
    private int _previous;
    private FormattedText? _text;

    protected override Size MeasureOverride(Size available)
    {
        if (DataContext is not WinCounterVm vm) return default;
        _text = new FormattedText(vm.Display, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(vm.DisplayFont, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
            vm.Font == "pixel" ? 28 : 40, Brushes.White,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // The 22 and 18 of padding match the (11, 9) draw offset in OnRender, leaving room around
        // the glyphs for the outline.
        return new Size(_text.Width + 22, _text.Height + 18);
    }

    protected override void OnRender(DrawingContext dc)
    {
        Brush BrushOf(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        if (DataContext is not WinCounterVm vm || _text is null) return;
        var geometry = _text.BuildGeometry(new Point(11, 9));
        if (vm.Outline > 0)
            dc.DrawGeometry(null, new Pen(BrushOf(vm.Stroke), vm.Outline * 0.64) { LineJoin = PenLineJoin.Round }, geometry);
        dc.DrawGeometry(BrushOf(vm.Ink), null, geometry);
    }
}
