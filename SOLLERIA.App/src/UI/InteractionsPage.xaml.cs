/*
 * WPF code-behind for the interactions page; it only loads its markup.
 */
using System.Windows.Controls;

namespace SOLLERIA.App.UI;

public partial class InteractionsPage : UserControl {
    public InteractionsPage() {
        InitializeComponent();
    }
}
