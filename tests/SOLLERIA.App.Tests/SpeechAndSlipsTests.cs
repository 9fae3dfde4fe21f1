using SOLLERIA.App.Services;

namespace SOLLERIA.App.Tests;

public class SpeechAndSlipsTests
{
    // The replacement dialog offers each extension that every impacted use accepts.
    private static string[] Offered(params MediaUseKind[] kinds) =>
        new[] { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".mp4", ".webm", ".mp3", ".wav", ".ogg" }
            .Where(e => kinds.All(k => new MediaUse("p", "P", k, "a", "s", 0, "", 0, "x" + e).Accepts(e))).ToArray();

    [Fact]
    public void An_action_steps_media_is_offered_for_replacement_and_sound_pads_get_no_video()
    {
        Assert.Equal([".mp3", ".wav", ".ogg"], Offered(MediaUseKind.ActionAudio));
        Assert.Equal([".mp4", ".webm"], Offered(MediaUseKind.ActionVideo));
        Assert.Equal([".png", ".jpg", ".jpeg", ".gif", ".webp"], Offered(MediaUseKind.ActionImage, MediaUseKind.Art));
        Assert.Equal([".mp3", ".wav"], Offered(MediaUseKind.SoundPad, MediaUseKind.ActionAudio));
    }
}
