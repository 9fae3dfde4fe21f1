/*
 * The small sets of named outcomes and kinds that the services hand to each other and to the
 * view models: how an overlay playback ended, what a media file is used for, whether a preview
 * file is there, and what a player may do with a game.
 */
namespace SOLLERIA.App.Services;

/// <summary>What an overlay page reported back when it finished a playback.</summary>
public enum PlaybackCompletionResult { Completed, NotFound, Unauthorized }

/// <summary>Where in the studio a media file is used.</summary>
public enum MediaUseKind
{
    ActionAudio, ActionImage, ActionVideo, Alert, Art, Background, BannerImage, ChatAvatar,
    GamePad, GiftImage, GiftSound, Logo, SoundPad,
}

/// <summary>Whether the file behind a media preview can be shown.</summary>
public enum MediaPreviewState { Missing, Ready }

/// <summary>The access decision for one game.</summary>
public enum GameAccessKind
{
    Expired, Free, Locked, Owned, Pass, Rental, Revoked, Trial, Unavailable, Unreleased,
}
