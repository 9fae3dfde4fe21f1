/*
 * Numbers the kinds of step an action can perform, from webhooks, keypresses and media playback to
 * chat messages and game point changes.
 */
namespace SOLLERIA.Core;

public enum ActionKind
{
    Webhook = 0,
    Keypress = 1,
    Alert = 2,
    Animation = 3,
    Image = 4,
    Audio = 5,
    Video = 6,
    TextToSpeech = 7,
    ObsScene = 8,
    ObsSource = 9,
    ChatMessage = 10,
    // Game integrations
    MinecraftCommand = 11,
    AddPoints = 12,
    RemovePoints = 13,
    GameCommand = 14,
}
