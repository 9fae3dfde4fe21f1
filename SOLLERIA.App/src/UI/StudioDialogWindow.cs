/*
 * Builds a borderless, theme-driven modal prompt in code. The constructor assembles a header (icon
 * chip, title, close button), an optional message and bullet list, and a hidden inline error line.
 * Callers then add fields and buttons and call Run. Each button passes its integer result to Run
 * once its optional accept check succeeds. Escape, the close button or a failed show leaves the
 * result at 0. The footer panel puts the buttons right-aligned in one row, or stacks them at full
 * width when the row does not fit. Fields and buttons must be added before the window loads,
 * because the Loaded handler picks initial focus from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SOLLERIA.App.UI
{
    // Shell-matched modal dialog used by in-app prompts. Destructive actions
    // get a distinct trash-style danger treatment.
    internal sealed class StudioDialogWindow : Window
    {
        /// <summary>
        /// Holds the message, the detail list and every control added through AddInput, AddField,
        /// AddOption and AddPassword, in call order.
        /// </summary>
        private readonly StackPanel _body = new();
        /// <summary>
        /// Receives the action buttons in the order AddButton is called; the footer panel lays them
        /// out.
        /// </summary>
        private readonly DialogFooterPanel _buttons = new();
        /// <summary>
        /// Stays collapsed until ShowError; typing in any box made by AddInput collapses it again.
        /// </summary>
        private readonly TextBlock _error;
        /// <summary>
        /// Button focused on load when there is no text input: the last button added as default,
        /// otherwise the first button added.
        /// </summary>
        private Button? _focusTarget;
        /// <summary>
        /// Only the latest AddInput box is kept; it gets initial focus and ShowError refocuses it.
        /// </summary>
        private TextBox? _input;
        /// <summary>
        /// Only a button click whose accept check passes sets this; Run resets it to 0 first, so
        /// every other way of closing yields 0.
        /// </summary>
        private int _result;

        public StudioDialogWindow(string title, string message, DialogTone tone,
            IEnumerable<string>? details = null, string? iconKey = null)
        {
            // The window title gets a fixed prefix, while the heading and the automation name use
            // the bare title.
            Title = "SOLLERIA — " + title;
            WindowStyle = WindowStyle.None;
            // WPF requires WindowStyle.None when AllowsTransparency is true; together they let the
            // rounded card and its shadow draw over the desktop.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            SizeToContent = SizeToContent.Height;
            UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            // Resource references, unlike one-time lookups, keep font and brushes following theme
            // resource changes while the dialog is open.
            SetResourceReference(FontFamilyProperty, "UiFont");
            SetResourceReference(ForegroundProperty, "Brush.Text");
            AutomationProperties.SetName(this, title);

            var workArea = SystemParameters.WorkArea;
            // Width is clamped between 320 and 560: a 1920-wide work area gives min(560, 1880) =
            // 560, a 300-wide one gives max(320, 260) = 320.
            Width = Math.Min(560, Math.Max(320, workArea.Width - 40));
            // A 1040-high work area caps the height at 1000; it never goes below 240.
            MaxHeight = Math.Max(240, workArea.Height - 40);

            // Danger and Error share brushes and differ only in glyph; any other tone falls back
            // to the info look.
            var (icon, iconBrush, chipBrush) = tone switch
            {
                DialogTone.Danger => ("Icon.Trash", "Brush.Danger", "Brush.DangerSoft"),
                DialogTone.Error => ("Icon.Error", "Brush.Danger", "Brush.DangerSoft"),
                DialogTone.Warning => ("Icon.Warning", "Brush.Warning", "Brush.WarningSoft"),
                _ => ("Icon.Info", "Brush.PrimaryText", "Brush.PrimarySoft")
            };

            var chip = new Border
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(13),
                VerticalAlignment = VerticalAlignment.Top
            };
            chip.SetResourceReference(Border.BackgroundProperty, chipBrush);
            var iconGlyph = new ContentControl
            {
                Width = 22,
                Height = 22,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            iconGlyph.SetResourceReference(StyleProperty, "Icon");
            // A caller's iconKey replaces only the glyph; the chip and glyph colours still come
            // from the tone.
            iconGlyph.SetResourceReference(ContentProperty, iconKey ?? icon);
            iconGlyph.SetResourceReference(ForegroundProperty, iconBrush);
            chip.Child = iconGlyph;

            var heading = new TextBlock
            {
                Text = title,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.None,
                Margin = new Thickness(14, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            heading.SetResourceReference(StyleProperty, "H2");
            // A local value outranks a style setter, so the heading is 19 whatever size H2
            // defines.
            heading.FontSize = 19;

            // A transparent rather than null background makes empty header space hit-testable, so
            // clicks between chip and title still start a drag.
            var header = new DockPanel
            {
                Margin = new Thickness(0, 0, 0, 14),
                Background = Brushes.Transparent
            };
            // The dialog is borderless, so its title bar is the drag grip.
            header.MouseLeftButtonDown += (_, e) =>
            {
                if (e.ButtonState != MouseButtonState.Pressed) return;
                // DragMove throws InvalidOperationException unless the left button is down; the
                // state check and the catch keep a stray event from crashing the dialog.
                try { DragMove(); } catch (InvalidOperationException) { }
            };
            DockPanel.SetDock(chip, Dock.Left);
            header.Children.Add(chip);
            var closeGlyph = new ContentControl
            {
                Width = 15,
                Height = 15
            };
            closeGlyph.SetResourceReference(StyleProperty, "Icon");
            closeGlyph.SetResourceReference(ContentProperty, "Icon.Close");
            var close = new Button
            {
                Content = closeGlyph,
                Width = 34,
                Height = 34,
                MinWidth = 34,
                MinHeight = 34,
                Padding = new Thickness(7),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                ToolTip = Localization.T("window_close")
            };
            close.SetResourceReference(StyleProperty, "IconButton");
            AutomationProperties.SetName(close, Localization.T("window_close"));
            AutomationProperties.SetAutomationId(close, "DismissDialog");
            // Close sets no DialogResult, so Run returns 0 for this button.
            close.Click += (_, _) => Close();
            DockPanel.SetDock(close, Dock.Right);
            header.Children.Add(close);
            // DockPanel fills the remaining space with its last child, so the heading must be
            // added after the chip and the close button to sit between them.
            header.Children.Add(heading);

            // A null, empty or whitespace-only message adds no text block.
            if (!string.IsNullOrWhiteSpace(message))
            {
                var text = new TextBlock
                {
                    Text = message,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 14,
                    LineHeight = 21
                };
                text.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Text");
                _body.Children.Add(text);
            }

            // Blank entries are dropped; null details, or only blank ones, produce no list box at
            // all.
            var items = details?.Where(d => !string.IsNullOrWhiteSpace(d)).ToList();
            if (items is { Count: > 0 })
            {
                var list = new StackPanel();
                foreach (var item in items)
                {
                    var row = new TextBlock
                    {
                        Text = "•  " + item,
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 13,
                        Margin = new Thickness(0, 2, 0, 2)
                    };
                    row.SetResourceReference(TextBlock.ForegroundProperty, "Brush.SubText");
                    list.Children.Add(row);
                }
                var box = new Border
                {
                    Padding = new Thickness(14, 10, 14, 10),
                    CornerRadius = new CornerRadius(12),
                    Margin = new Thickness(0, 12, 0, 0),
                    Child = list
                };
                box.SetResourceReference(Border.BackgroundProperty, "Brush.Subtle");
                _body.Children.Add(box);
            }

            // The error line sits after _body in the scrolling content, so it always appears below
            // every added field.
            _error = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed
            };
            _error.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Danger");

            // The content and the action row scroll independently, so both
            // stay reachable even in very small work areas.
            var contentScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = false,
                Content = new StackPanel
                {
                    Children = { header, _body, _error }
                }
            };
            // The action area may take just over half the usable height: MaxHeight 1000 gives
            // (1000 − 84) × 0.55 = 503.8, while MaxHeight 240 gives 85.8, raised to the floor of
            // 96.
            var actionsMaxHeight = Math.Max(96, (MaxHeight - 84) * 0.55);
            var actionsScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = false,
                MaxHeight = actionsMaxHeight,
                Margin = new Thickness(0, 22, 0, 0),
                Content = _buttons
            };
            var dialogLayout = new Grid();
            // The star row takes whatever height the Auto button row leaves, so once the window
            // reaches MaxHeight it is the content that scrolls.
            dialogLayout.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star)
            });
            dialogLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(contentScroll, 0);
            Grid.SetRow(actionsScroll, 1);
            dialogLayout.Children.Add(contentScroll);
            dialogLayout.Children.Add(actionsScroll);

            // The outer margin leaves transparent space inside the window where the blurred shadow
            // is drawn.
            var card = new Border
            {
                CornerRadius = new CornerRadius(20),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(26, 24, 26, 22),
                Margin = new Thickness(18),
                Child = dialogLayout,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 26,
                    ShadowDepth = 4,
                    Direction = 270,
                    Opacity = 0.22,
                    Color = Color.FromRgb(16, 22, 38)
                }
            };
            card.SetResourceReference(Border.BackgroundProperty, "Brush.Card");
            card.SetResourceReference(Border.BorderBrushProperty, "Brush.CardBorder");
            Content = card;
            // A text input wins over buttons, and its initial text is selected so typing replaces
            // it.
            Loaded += (_, _) =>
            {
                if (_input is not null)
                {
                    _input.Focus();
                    _input.SelectAll();
                    Keyboard.Focus(_input);
                }
                else if (_focusTarget is not null)
                {
                    _focusTarget.Focus();
                    Keyboard.Focus(_focusTarget);
                }
            };
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Overriding the tunnelling preview event means Escape is caught at the window before
            // any focused text box or button sees it.
            if (e.Key == Key.Escape)
            {
                // Escape always dismisses the dialog without a result.
                e.Handled = true;
                Close();
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Each call replaces _input, but every box keeps its own handler that hides the error; a
        /// maxLength of 0 means no limit in a WPF TextBox.
        /// </summary>
        public TextBox AddInput(string label, string initial, int maxLength)
        {
            var caption = new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 6), FontWeight = FontWeights.SemiBold };
            caption.SetResourceReference(StyleProperty, "Caption");
            _input = new TextBox { Text = initial, MaxLength = maxLength };
            AutomationProperties.SetName(_input, label);
            _input.TextChanged += (_, _) => _error.Visibility = Visibility.Collapsed;
            _body.Children.Add(caption);
            _body.Children.Add(_input);
            return _input;
        }

        /// <summary>Adds any control (radio groups, combo boxes, secure fields) into the dialog body.</summary>
        internal void AddField(UIElement element)
        {
            // No caption, focus or error-hiding wiring is added here; the caller supplies the
            // whole element.
            _body.Children.Add(element);
        }

        public CheckBox AddOption(string label)
        {
            // The caller keeps the returned box and reads IsChecked after Run returns.
            var option = new CheckBox { Content = label, Margin = new Thickness(0, 8, 0, 4) };
            _body.Children.Add(option);
            return option;
        }

        public PasswordBox AddPassword(string label)
        {
            var caption = new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 4) };
            caption.SetResourceReference(StyleProperty, "Caption");
            // Passwords are capped at 128 characters. Unlike AddInput, typing here does not hide a
            // shown error.
            var box = new PasswordBox { Padding = new Thickness(9, 6, 9, 6), MaxLength = 128 };
            box.SetResourceReference(Control.BackgroundProperty, "Brush.Card");
            box.SetResourceReference(Control.ForegroundProperty, "Brush.Text");
            box.SetResourceReference(Control.BorderBrushProperty, "Brush.InputBorder");
            AutomationProperties.SetName(box, label);
            _body.Children.Add(caption);
            _body.Children.Add(box);
            return box;
        }

        /// <summary>Shows a validation error inline (e.g. rename collision) instead of closing the dialog.</summary>
        public void ShowError(string message)
        {
            // Intended for an accept callback that then returns false; the click handler then
            // leaves the dialog open, so the message stays visible.
            _error.Text = message;
            _error.Visibility = Visibility.Visible;
            _input?.Focus();
            // The error line lives below the body, which can be scrolled out
            // of view in a tall dialog. Bring it into view so a rejected
            // submit is immediately legible.
            _error.UpdateLayout();
            // The layout pass just above gives the newly visible line real bounds; without it
            // BringIntoView would work from the collapsed layout.
            _error.BringIntoView();
        }

        public Button AddButton(string text, int result, string styleKey, bool isDefault = false, bool isCancel = false,
            Func<bool>? accept = null)
        {
            // Labels sit in a wrapping TextBlock so long text can break over lines when the footer
            // stacks the buttons at full width.
            var button = new Button { Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center }, MinWidth = 104 };
            button.IsDefault = isDefault;
            button.IsCancel = isCancel;
            button.SetResourceReference(StyleProperty, styleKey);
            // Danger buttons get a danger-coloured border on top of their style.
            if (styleKey == "DangerButton")
            {
                button.SetResourceReference(Control.BorderBrushProperty, "Brush.Danger");
            }
            else if (isDefault && styleKey == "SecondaryButton")
            {
                // A default action with the secondary style gets a heavier
                // primary border and a touch more padding to stand out.
                button.BorderThickness = new Thickness(2);
                button.Padding = new Thickness(17, 9, 17, 9);
                button.SetResourceReference(Control.BorderBrushProperty, "Brush.Primary");
            }
            AutomationProperties.SetName(button, text);
            // Optional validation: the dialog remains open until the request
            // is accepted.
            button.Click += (_, _) =>
            {
                // The accept check runs on every click; returning false keeps the dialog open and
                // leaves _result untouched.
                if (accept is not null && !accept())
                    return;
                _result = result;
                // Setting DialogResult on a modal window closes it, which ends ShowDialog in Run.
                DialogResult = true;
            };
            button.Tag = accept;
            _buttons.Children.Add(button);
            // Adding Cancel, then OK as default, focuses OK; adding Cancel, then Save with no
            // default, focuses Cancel.
            _focusTarget = isDefault ? button : _focusTarget ?? button;
            return button;
        }

        /// <summary>Enables each button whose accept check passes now.</summary>
        public void RefreshButtons()
        {
            foreach (var button in _buttons.Children.OfType<Button>())
                if (button.Tag is Func<bool> accept) button.IsEnabled = accept();
        }

        /// <summary>Closes the dialog as accepted with the given code, 0 when none.</summary>
        public void CloseAccepted(int? result)
        {
            _result = result ?? 0;
            DialogResult = true;
        }

        /// <param name="preferredOwner">
        /// Caller-specified owner so a dialog anchors to the actual visible
        /// window rather than whichever frame happens to come first in the
        /// shared window list.
        /// </param>
        public int Run(Window? preferredOwner = null)
        {
            // A preferred owner is used only while it is loaded and visible; otherwise
            // StudioDialog.FindOwner decides, and a null answer centres the dialog on screen.
            var owner = preferredOwner is { IsLoaded: true, IsVisible: true }
                ? preferredOwner
                : StudioDialog.FindOwner(this);
            if (owner is not null)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            _result = 0;
            // ShowDialog throws InvalidOperationException, for example on a window already shown
            // or closed; that case reports 0 instead of propagating.
            try { ShowDialog(); }
            catch (InvalidOperationException) { return 0; }
            return _result;
        }
    }

    /// <summary>
    /// Arranges buttons right-aligned in one row with 10-unit gaps, or stacks them at full width
    /// with 8-unit gaps when that row is wider than the space offered; measure chooses the mode and
    /// arrange follows it.
    /// </summary>
    internal sealed class DialogFooterPanel : Panel
    {
        private const double RowGap = 10;
        private const double StackGap = 8;
        /// <summary>
        /// Written during measure and read during arrange, relying on WPF measuring before it
        /// arranges.
        /// </summary>
        private bool _stacked;

        protected override Size MeasureOverride(Size availableSize)
        {
            // Measuring with infinite space gives each button its natural single-line width,
            // independent of the space offered.
            var childSize = new Size(double.PositiveInfinity, double.PositiveInfinity);
            double rowWidth = 0, taller = 0;
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(childSize);
                // Widths are rounded up here and in arrange alike, so both passes compute the same
                // row total.
                rowWidth += Math.Ceiling(child.DesiredSize.Width);
                taller = Math.Max(taller, child.DesiredSize.Height);
            }
            rowWidth += RowGap * Math.Max(0, InternalChildren.Count - 1);

            // Buttons 104, 104 and 120 wide need 328 + 2 × 10 = 348; offered 300, they stack.
            // Unconstrained width never stacks.
            _stacked = !double.IsInfinity(availableSize.Width) && rowWidth > availableSize.Width;
            if (!_stacked) return new Size(rowWidth, taller);

            double stackHeight = 0;
            // Buttons are measured again at the real width so wrapping labels report their
            // wrapped, taller heights.
            var stackChildSize = new Size(availableSize.Width, double.PositiveInfinity);
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(stackChildSize);
                stackHeight += child.DesiredSize.Height;
            }
            stackHeight += StackGap * Math.Max(0, InternalChildren.Count - 1);
            // A stacked footer claims the whole available width.
            return new Size(availableSize.Width, stackHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (_stacked)
            {
                double y = 0;
                foreach (UIElement child in InternalChildren)
                {
                    // Each stacked button spans the full width at its measured height.
                    child.Arrange(new Rect(0, y, finalSize.Width, child.DesiredSize.Height));
                    y += child.DesiredSize.Height + StackGap;
                }
                return finalSize;
            }

            double totalWidth = RowGap * Math.Max(0, InternalChildren.Count - 1);
            foreach (UIElement child in InternalChildren) totalWidth += Math.Ceiling(child.DesiredSize.Width);

            // Leftover width goes on the left, aligning the row right: 500 wide with a 348 total
            // starts at x = 152. If the row is wider than the space, it starts at 0.
            double x = Math.Max(0, finalSize.Width - totalWidth);
            foreach (UIElement child in InternalChildren)
            {
                var width = Math.Ceiling(child.DesiredSize.Width);
                // Each button is arranged with the full row height, so buttons of different
                // heights get the same slot.
                child.Arrange(new Rect(x, 0, width, finalSize.Height));
                x += width + RowGap;
            }
            return finalSize;
        }
    }
}
