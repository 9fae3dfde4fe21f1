/*
 * Edits a colour as hex text, previewed in a swatch beside the box, with a row of preset discs
 * that set it in one click. Every path goes through the Hex property, which binds two-way by
 * default and whose change callback syncs the box and swatch. Typed text is committed on Enter or
 * focus loss: parseable input is rewritten through ImageColors.ToHex, and anything else is
 * discarded by showing the current Hex again.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SOLLERIA.App.UI;

public sealed class ImageColorField : UserControl
{
	public static readonly DependencyProperty HexProperty =
		DependencyProperty.Register(nameof(Hex), typeof(string), typeof(ImageColorField),
			new FrameworkPropertyMetadata("#FFFFFF", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				(d, _) => ((ImageColorField)d).ShowValue()));

	private static readonly string[] Quick = ["#FFFFFF", "#161B2E", "#2E5BFF", "#FF4D8D", "#FFC93C", "#22C55E", "#8B5CF6"];
	private readonly TextBox _box;
	private readonly Border _swatch;

	public ImageColorField()
	{
		// MaxLength 9 leaves room for a hash and eight hex digits.
		_box = new TextBox { Width = 108, MaxLength = 9, FontSize = 12.5, Padding = new Thickness(6, 0, 4, 0), VerticalContentAlignment = VerticalAlignment.Center };
		_swatch = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 6, 0) };
		_swatch.SetResourceReference(Border.BorderBrushProperty, "Brush.InputBorder");
		_box.SetResourceReference(Control.FontFamilyProperty, "MonoFont");
		_box.LostKeyboardFocus += (_, _) => Commit();
		_box.KeyDown += (_, e) =>
		{
			if (e.Key == Key.Enter) { Commit(); e.Handled = true; }
		};
		var row = new WrapPanel { Orientation = Orientation.Horizontal };
		row.Children.Add(_swatch);
		row.Children.Add(_box);
		var presets = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
		foreach (var hex in Quick) presets.Children.Add(CreateQuickButton(hex));
		row.Children.Add(presets);
		Content = row;
		ShowValue();
	}
	public string Hex
	{
		get => (string)GetValue(HexProperty);
		set => SetValue(HexProperty, value);
	}

	private Button CreateQuickButton(string hex)
	{
		ImageColors.TryParse(hex, out var color);
		// A ControlTemplate rather than Background so WPF neither animates the
		// hover fill nor writes through to the brush's own frozen state.
		var disc = new FrameworkElementFactory(typeof(Border));
		disc.SetValue(WidthProperty, 15.0);
		disc.SetValue(HeightProperty, 15.0);
		disc.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
		disc.SetValue(Border.BackgroundProperty, new SolidColorBrush(color));
		disc.SetValue(Border.BorderThicknessProperty, new Thickness(1));
		disc.SetResourceReference(Border.BorderBrushProperty, "Brush.InputBorder");

		var button = new Button
		{
			Template = new ControlTemplate(typeof(Button)) { VisualTree = disc },
			Margin = new Thickness(0, 0, 3, 0),
			Cursor = Cursors.Hand,
			ToolTip = hex,
		};
		// The disc has no text, so a screen reader announces an anonymous
		// button without this.
		AutomationProperties.SetName(button, hex);
		button.Click += (_, _) => Hex = hex;
		return button;
	}

	private void Commit()
	{
		if (ImageColors.TryParse(_box.Text, out var color)) Hex = ImageColors.ToHex(color);
		// Runs even when Hex is unchanged, since the change callback then does not fire and the
		// box would otherwise keep rejected or unnormalized text.
		ShowValue();
	}

	private void ShowValue()
	{
		var value = Hex ?? "";
		// Comparing first avoids rewriting the box and resetting its caret when the text already
		// matches.
		if (_box.Text != value) _box.Text = value;
		// Text that does not parse shows a transparent swatch.
		_swatch.Background = ImageColors.TryParse(value, out var color) ? new SolidColorBrush(color) : Brushes.Transparent;
	}
}
