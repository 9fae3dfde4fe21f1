/*
 * WPF code-behind for the voice and settings page. It starts and stops recording the speech toggle
 * key (the window's key handler stores the chord) and drives the channel editor through the view
 * model's EditChannel, SubmitChannel and CancelChannelEdit.
 */
using System.Windows;
using System.Windows.Controls;

namespace SOLLERIA.App.UI;

public partial class VoicePage : UserControl {
    public VoicePage() {
        InitializeComponent();
    }

    private StudioViewModel? Vm => DataContext as StudioViewModel;

    private void OnRecordSpeechShortcut(object sender, RoutedEventArgs e) {
        if (Vm is { } vm) vm.SetSpeechShortcutRecording(!vm.RecordingSpeechShortcut);
    }

    private void OnClearSpeechShortcut(object sender, RoutedEventArgs e) => Vm?.StoreSpeechShortcut(0);

    private void OnEditChannel(object sender, RoutedEventArgs e) {
        if (Vm is not { } vm) return;
        ChannelBox.Text = vm.EditChannel();
        ChannelBox.Focus();
    }

    private void OnSubmitChannel(object sender, RoutedEventArgs e) {
        if (Vm?.SubmitChannel(ChannelBox.Text) == true) ChannelBox.Clear();
    }

    private void OnCancelChannel(object sender, RoutedEventArgs e) => Vm?.CancelChannelEdit();
}
