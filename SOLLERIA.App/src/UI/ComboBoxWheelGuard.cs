/*
 * Keeps the mouse wheel from changing a closed combo box's selection while the user scrolls a
 * page: the wheel over a closed combo box is handed to its parent instead, so the page scrolls.
 * An open drop-down still scrolls its own list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SOLLERIA.App.UI;

public static class ComboBoxWheelGuard
{
    public static void Register() => EventManager.RegisterClassHandler(typeof(ComboBox),
        UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(OnWheel));

    private static void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ComboBox { IsDropDownOpen: false } combo || e.Handled) return;
        e.Handled = true;
        if (VisualTreeHelper.GetParent(combo) is UIElement parent)
            parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            { RoutedEvent = UIElement.MouseWheelEvent, Source = combo });
    }
}
