/*
 * Attached behaviour that, once enabled on a ComboBox, scrolls its open popup list back to the top
 * after opening and replaces default wheel scrolling with an evenly stepped offset. Opening queues
 * two dispatcher resets that share one generation number. A per-ComboBox counter is bumped by
 * closing, by a mouse press, key press or wheel event while open, and by re-setting the property,
 * so a reset that runs after any of these finds a newer number and does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SOLLERIA.App.UI;

/// <summary>
/// Every DropDownOpened event makes WPF scroll the open ComboBox popup
/// toward the selected item. When the item is deep in the list the popup's
/// inner ScrollViewer visibly jumps downward. Reset only the nested popup
/// viewer after that programmatic scroll and let the next wheel notch scroll
/// normally from the top.
/// </summary>
public static class ActionKindPopupBehavior
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool),
            typeof(ActionKindPopupBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject element) =>
        (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject element, bool value) =>
        element.SetValue(IsEnabledProperty, value);

    /// <summary>
    /// Counter that invalidates queued resets; mouse and key input while the
    /// popup is open, and closing the popup, cancel any pending reset.
    /// </summary>
    private static readonly DependencyProperty ResetGenerationProperty =
        DependencyProperty.RegisterAttached("ResetGeneration", typeof(int),
            typeof(ActionKindPopupBehavior), new PropertyMetadata(0));

    private static void OnIsEnabledChanged(DependencyObject element,
        DependencyPropertyChangedEventArgs e)
    {
        if (element is not ComboBox comboBox)
            return;

        // Handlers are removed before any are added, so setting true twice never attaches them
        // twice, and setting false leaves none.
        comboBox.DropDownOpened -= OnDropDownOpened;
        comboBox.DropDownClosed -= OnDropDownClosed;
        comboBox.PreviewMouseWheel -= OnPreviewMouseWheel;
        comboBox.PreviewMouseDown -= OnPreviewUserInput;
        comboBox.PreviewKeyDown -= OnPreviewUserInput;
        CancelPendingReset(comboBox);

        if (e.NewValue is not true)
            return;

        comboBox.DropDownOpened += OnDropDownOpened;
        comboBox.DropDownClosed += OnDropDownClosed;
        comboBox.PreviewMouseWheel += OnPreviewMouseWheel;
        comboBox.PreviewMouseDown += OnPreviewUserInput;
        comboBox.PreviewKeyDown += OnPreviewUserInput;
    }

    private static void OnDropDownOpened(object? sender, EventArgs e)
    {
        if (sender is not ComboBox comboBox)
            return;

        int generation = CancelPendingReset(comboBox);
        // Loaded runs after the selection scroll and just before rendering;
        // ContextIdle repeats the reset once the popup has settled.
        comboBox.Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
            () => ResetToTop(comboBox, generation));
        comboBox.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle,
            () => ResetToTop(comboBox, generation));
    }

    private static void OnDropDownClosed(object? sender, EventArgs e)
    {
        if (sender is ComboBox comboBox)
            CancelPendingReset(comboBox);
    }

    /// <summary>
    /// Shared by PreviewMouseDown and PreviewKeyDown, whose argument types both derive from
    /// InputEventArgs; a press while the popup is closed leaves the counter alone.
    /// </summary>
    private static void OnPreviewUserInput(object? sender, InputEventArgs e)
    {
        if (sender is ComboBox comboBox && comboBox.IsDropDownOpen)
            CancelPendingReset(comboBox);
    }

    private static void OnPreviewMouseWheel(object? sender, MouseWheelEventArgs e)
    {
        // Wheel events already handled elsewhere, or arriving with the popup closed, keep their
        // default behaviour.
        if (e.Handled || sender is not ComboBox comboBox || !comboBox.IsDropDownOpen)
            return;

        // Marking the event handled keeps the default wheel scroll from also moving the list.
        e.Handled = true;
        CancelPendingReset(comboBox);

        ScrollViewer? scrollViewer = FindPopupScrollViewer(comboBox);
        if (scrollViewer is null)
            return;

        double target = ComputeWheelOffset(scrollViewer.VerticalOffset,
            scrollViewer.ScrollableHeight, e.Delta, scrollViewer.CanContentScroll);
        scrollViewer.ScrollToVerticalOffset(target);
        // Forcing layout now makes VerticalOffset reflect the new target, so a quick next notch
        // steps from it rather than from the old offset.
        scrollViewer.UpdateLayout();
    }

    private static void ResetToTop(ComboBox comboBox, int generation)
    {
        // A reset runs only if the popup is still open and no input, close or new opening has
        // bumped the counter since it was queued.
        if (!comboBox.IsDropDownOpen ||
            (int)comboBox.GetValue(ResetGenerationProperty) != generation)
        {
            return;
        }

        FindPopupScrollViewer(comboBox)?.ScrollToTop();
    }

    private static int CancelPendingReset(ComboBox comboBox)
    {
        // Only equality is checked, so the counter just needs to change; the returned value is
        // what a newly queued reset must match.
        int generation = (int)comboBox.GetValue(ResetGenerationProperty) + 1;
        comboBox.SetValue(ResetGenerationProperty, generation);
        return generation;
    }

    /// <summary>
    /// Template.FindName resolves PART_Popup inside the ComboBox template
    /// without scanning Application.Current.Windows.
    /// </summary>
    private static ScrollViewer? FindPopupScrollViewer(ComboBox comboBox)
    {
        // Applying the template first lets FindName see PART_Popup even before the ComboBox has
        // built its visual tree.
        comboBox.ApplyTemplate();
        // Null when there is no template, no PART_Popup, or the popup's child is not a UIElement;
        // callers then skip scrolling.
        if (comboBox.Template?.FindName("PART_Popup", comboBox) is not Popup popup ||
            popup.Child is not UIElement popupRoot)
        {
            return null;
        }

        return FindScrollViewer(popupRoot);
    }

    /// <summary>
    /// Depth-first in child order, returning the node itself if it is a ScrollViewer, else the
    /// first one found below it.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject node)
    {
        if (node is ScrollViewer scrollViewer)
            return scrollViewer;

        int count = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < count; i++)
        {
            var result = FindScrollViewer(VisualTreeHelper.GetChild(node, i));
            if (result is not null)
                return result;
        }
        return null;
    }

    // A standard mouse notch normally maps to three 16px line scrolls (48px).
    private const double WheelNotch = 120.0;
    private const double PixelsPerNotch = 48.0;

    /// <summary>
    /// Pixel and item ScrollViewers use different wheel units. In item units
    /// every wheel event moves at least one item, rounding whole notches
    /// away from zero; in pixel units the offset scales with the delta.
    /// Pure for tests.
    /// </summary>
    public static double ComputeWheelOffset(double current, double scrollableHeight,
        int delta, bool logicalUnits)
    {
        // For example, delta 120 is one notch: one item in logical units, 48 pixels otherwise;
        // delta 30 is a quarter notch, which rounds to 0 and is raised to one item, or gives 12
        // pixels.
        double notches = delta / WheelNotch;
        double amount = logicalUnits
            ? Math.Sign(delta) *
              Math.Max(1.0, Math.Round(Math.Abs(notches), MidpointRounding.AwayFromZero))
            : notches * PixelsPerNotch;
        // A positive delta (wheel up) lowers the offset. With current 10, scrollable height 200
        // and delta 120 in pixels, 10 - 48 clamps to 0; a negative scrollable height counts as 0.
        return Math.Clamp(current - amount, 0.0, Math.Max(0.0, scrollableHeight));
    }
}
