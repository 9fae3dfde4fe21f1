/*
 * Lets the signed-in user pick one sound from the account's online library: it lists the sounds
 * in a small modal window and imports the chosen one into the media store, so the caller gets a
 * stored media reference. Without a signed-in account, or when the window is closed, nothing is
 * picked.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using SOLLERIA.App.Services;
using SOLLERIA.Core;

namespace SOLLERIA.App.UI;

internal static class OnlineSoundPicker
{
    /// <summary>Name and stored reference of the picked sound, or null.</summary>
    public static async Task<(string Name, string Url)?> ChooseAsync(StudioRuntime runtime, CancellationToken token)
    {
        if (runtime.SoundAccount is not { } account) return null;
        var sounds = await account.ListSoundsAsync(token);
        var list = new ListBox { DisplayMemberPath = nameof(OnlineSound.Name), ItemsSource = sounds, Height = 320 };
        var choose = new Button { Content = Localization.T("common_ok"), IsDefault = true, Margin = new Thickness(0, 8, 0, 0) };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(list);
        panel.Children.Add(choose);
        var window = new Window
        {
            Title = Localization.T("sound_online"), Content = panel, Width = 420, SizeToContent = SizeToContent.Height,
            Owner = Application.Current?.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        choose.Click += (_, _) => window.DialogResult = list.SelectedItem is not null;
        if (window.ShowDialog() != true || list.SelectedItem is not OnlineSound sound) return null;
        return (sound.Name, await account.ImportSoundAsync(sound, runtime.Media, token));
    }

    /// <summary>Failures that leave the studio usable and are shown as a status.</summary>
    public static bool Recoverable(Exception error) => error is HttpRequestException or IOException
        or InvalidDataException or JsonException or UnauthorizedAccessException or InvalidOperationException
        or TaskCanceledException;
}
