using SOLLERIA.App.Services;

namespace SOLLERIA.App.Tests;

public class SpeechAndSlipsTests
{
    private static string[] Offered(params MediaUseKind[] kinds) =>
        ProjectMedia.Offered(kinds.Select(k => new MediaUse("p", "P", k, "a", "s", 0, "", 0, "x.png"))).ToArray();

    [Fact]
    public void An_action_steps_media_is_offered_for_replacement_and_sound_pads_get_no_video()
    {
        Assert.Equal([".mp3", ".wav", ".ogg"], Offered(MediaUseKind.ActionAudio));
        Assert.Equal([".mp4", ".webm"], Offered(MediaUseKind.ActionVideo));
        Assert.Equal([".png", ".jpg", ".jpeg", ".gif", ".webp"], Offered(MediaUseKind.ActionImage, MediaUseKind.Art));
        Assert.Equal([".mp3", ".wav"], Offered(MediaUseKind.SoundPad, MediaUseKind.ActionAudio));
    }
}
