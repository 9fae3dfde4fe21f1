/*
 * WPF code-behind for the my games page; it only loads its markup.
 */
using System.Windows.Controls;

namespace SOLLERIA.App.UI;

public partial class MyGamesPage : UserControl {
    public MyGamesPage() {
        InitializeComponent();
    }
}
