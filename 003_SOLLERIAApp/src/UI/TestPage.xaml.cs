/*
 * WPF code-behind for the test page; it only loads its markup.
 */
using System.Windows.Controls;

namespace SOLLERIA.App.UI;

public partial class TestPage : UserControl {
    public TestPage() {
        InitializeComponent();
    }
}
