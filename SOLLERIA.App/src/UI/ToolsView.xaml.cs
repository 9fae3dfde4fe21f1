/*
 * WPF code-behind for the tools page; it only loads its markup.
 */
using System.Windows.Controls;

namespace SOLLERIA.App.UI;

/// <summary>
/// The tools page: countdown, soundboard, gift sounds and win counter tabs.
/// </summary>
public partial class ToolsView : UserControl {
    public ToolsView() {
        InitializeComponent();
    }
}
