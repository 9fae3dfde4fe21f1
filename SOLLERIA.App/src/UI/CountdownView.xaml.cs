/*
 * WPF code-behind for the Countdown tab; it only loads its markup.
 */
using System.Windows.Controls;

namespace SOLLERIA.App.UI;

/// <summary>
/// The Countdown tab.
/// </summary>
public partial class CountdownView : UserControl {
    public CountdownView() {
        InitializeComponent();
    }
}
