/*
 * Lists the outcomes when a chat line is checked for being spoken aloud, and the results of adding
 * a sender to a block list.
 */
namespace SOLLERIA.Core;

public enum ChatSpeechDecision
{
    Accepted,
    Blank,
    TooLong,
    TooLongForVoice,
    InvalidText,
    Blocked,
    SkippedPrefix,
    /// <summary>The chat line reduced to nothing once mentions were stripped.</summary>
    RedactedEmpty,
    /// <summary>The chat line came from a sender the streamer did not allow.</summary>
    SenderNotSelected,
    SenderBlocked,
}

public enum ChatSpeechBlockResult { Added, AlreadyBlocked, ListFull, Invalid }
