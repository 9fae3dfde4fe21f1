/*
 * WPF code-behind for the engine counters and lists shown on the home and test pages; it only loads its markup.
 */
using System.Windows.Controls;

namespace SOLLERIA.App.UI;

public partial class EngineView : UserControl {
    public EngineView() {
        InitializeComponent();
    }
}
