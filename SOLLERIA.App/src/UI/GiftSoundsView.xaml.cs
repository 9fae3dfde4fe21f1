/*
 * WPF code-behind for the Gift Sounds tab; it only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace SOLLERIA.App.UI;

/// <summary>
/// The Gift Sounds tab.
/// </summary>
public partial class GiftSoundsView : UserControl {
    public GiftSoundsView() {
        InitializeComponent();
    }
}
