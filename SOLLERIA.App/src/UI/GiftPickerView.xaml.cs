/*
 * WPF code-behind for the shared gift picker; it only loads its markup.
 */
using System.Windows.Controls;

namespace SOLLERIA.App.UI;

public partial class GiftPickerView : UserControl {
    public GiftPickerView() {
        InitializeComponent();
    }
}
