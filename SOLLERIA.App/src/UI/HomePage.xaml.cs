/*
 * WPF code-behind for the home page; it only loads its markup.
 */
using System.Windows.Controls;

namespace SOLLERIA.App.UI;

public partial class HomePage : UserControl {
    public HomePage() {
        InitializeComponent();
    }
}
