/*
 * Decides whether a chat message is read aloud and produces the text to speak. PrepareChat checks
 * the sender first, by block list and then by audience, and hands the message to Prepare. Prepare
 * applies in turn a raw length cap, trimming, a character check, skip prefixes, banned-term
 * redaction, an audible-content check, a UTF-8 size cap and a per-voice length cap. Each rejection
 * returns a decision with empty text, and acceptance returns the redacted text. Redaction matches
 * terms case-insensitively on a canonical form (NFC, one Thai spelling folded, whitespace
 * collapsed) and repeats removal passes until nothing matches.
 */
using System.Globalization;
using System.Text;

namespace SOLLERIA.Core;

public static class ChatSpeechFilter
{
    static readonly ChatSpeechPreparation BlankResult =
        new(ChatSpeechDecision.Blank, string.Empty);
    /// <summary>
    /// Upper bound on removal rescans in TryRedact before it falls back to the final containment
    /// check.
    /// </summary>
    const int MaxRedactionPasses = 8;

    public static ChatSpeechDecision Evaluate(string? text, ChatSpeechSettings settings)
    {
        return Prepare(text, settings).Decision;
    }

    public static ChatSpeechPreparation Prepare(string? text, ChatSpeechSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var source = text ?? string.Empty;

        // Reject oversized events before an unbounded trim or scan.
        if (source.Length > 4096)
            return Skip(ChatSpeechDecision.TooLong);

        var value = source.Trim();
        // Whitespace-only input is reported as Blank, distinct from a message that redaction
        // emptied.
        if (value.Length == 0) return BlankResult;
        if (!IsSpeakable(value)) return Skip(ChatSpeechDecision.InvalidText);
        if (HasSkippedPrefix(value, settings))
            return Skip(ChatSpeechDecision.SkippedPrefix);
        if (!TryRedact(value, settings.BlockTerms, out var redacted))
            return Skip(ChatSpeechDecision.Blocked);
        if (!HasAudibleCharacter(redacted))
            return Skip(ChatSpeechDecision.RedactedEmpty);

        // The 1024 limit counts UTF-8 bytes of the redacted text, so multi-byte scripts reach it
        // with fewer characters.
        if (Encoding.UTF8.GetByteCount(redacted) > 1024)
            return Skip(ChatSpeechDecision.TooLong);
        // Only the voice id "translate" gets the 100-rune cap; a surrogate pair counts as one
        // rune.
        if (settings.VoiceId == "translate"
            && redacted.EnumerateRunes().Count() > 100)
            return Skip(ChatSpeechDecision.TooLongForVoice);
        return new ChatSpeechPreparation(ChatSpeechDecision.Accepted, redacted);
    }

    public static ChatSpeechPreparation PrepareChat(
        LiveEvent evt,
        ChatSpeechSettings settings)
    {
        ArgumentNullException.ThrowIfNull(evt);
        ArgumentNullException.ThrowIfNull(settings);
        // Sender checks run before the text is examined, so a blocked sender's message is never
        // redacted or measured.
        if (ChatSpeechIdentity.IsBlocked(evt, settings))
            return Skip(ChatSpeechDecision.SenderBlocked);
        if (!ChatSpeechIdentity.IsAudienceSelected(evt, settings))
            return Skip(ChatSpeechDecision.SenderNotSelected);
        return Prepare(evt.Message, settings);
    }

    static ChatSpeechPreparation Skip(ChatSpeechDecision decision)
        => new(decision, string.Empty);

    static bool HasSkippedPrefix(string value, ChatSpeechSettings settings)
    {
        // Only the first character after trimming is checked; Prepare has already ensured the text
        // is non-empty.
        return value[0] switch
        {
            '!' => settings.SkipBangPrefix,
            '/' => settings.SkipSlashPrefix,
            '*' => settings.SkipStarPrefix,
            _ => false,
        };
    }

    static bool TryRedact(
        string value,
        List<string> terms,
        out string result)
    {
        // The common case (no terms configured) must not allocate a canonical
        // copy of the message.
        result = value;
        if (terms.Count == 0) return true;

        // Invalid or empty terms are dropped, duplicates are removed ignoring case, and terms are
        // sorted longest first, so the longest matching term at a position is removed; the ordinal
        // tie-break keeps the order fixed.
        var needles = terms
            .Where(term => term is not null && IsSpeakable(term))
            .Select(Canonicalize)
            .Where(term => term.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(term => term.Length)
            .ThenBy(term => term, StringComparer.Ordinal)
            .ToArray();
        if (needles.Length == 0) return true;
        // Overlapping terms can create a new boundary after one removal. Bound the
        // rescans and fail closed to silence if contiguous evasions remain.
        var current = Canonicalize(value);
        var mutated = false;
        for (var pass = 0; pass < MaxRedactionPasses; pass++)
        {
            if (!TryRemoveMatches(current, needles, out var next))
            {
                // If no pass removed anything, the untouched input is returned, so
                // canonicalization alone never changes the spoken text.
                result = mutated ? current : value;
                return true;
            }
            mutated = true;
            // Example with term "ab": "aabb" becomes "ab" after the first pass and empty after the
            // second; the third pass finds nothing, and the empty result is later reported as
            // RedactedEmpty.
            current = CollapseWhitespace(next);
        }

        // Recheck after the bounded rescans. Fail closed to silence if
        // overlapping contiguous terms remain instead of emitting them.
        if (needles.Any(
                needle => current.Contains(needle, StringComparison.OrdinalIgnoreCase)))
        {
            result = string.Empty;
            return false;
        }

        result = current;
        return true;
    }

    /// <summary>
    /// Scans left to right, trying the needles in their sorted order at each index; returns false
    /// with the original text when nothing matched.
    /// </summary>
    static bool TryRemoveMatches(string text, string[] needles, out string result)
    {
        StringBuilder? output = null;
        var index = 0;
        while (index < text.Length)
        {
            var matched = 0;
            foreach (var needle in needles)
            {
                if (text.Length - index < needle.Length) continue;
                if (string.Compare(
                        text,
                        index,
                        needle,
                        0,
                        needle.Length,
                        StringComparison.OrdinalIgnoreCase) == 0)
                {
                    matched = needle.Length;
                    break;
                }
            }

            if (matched > 0)
            {
                // The builder is created only at the first match and is seeded with the text
                // before it.
                output ??= new StringBuilder(text, 0, index, text.Length);
                index += matched;
                continue;
            }

            output?.Append(text[index]);
            index += 1;
        }

        result = output?.ToString() ?? text;
        return output is not null;
    }

    static string Canonicalize(string text)
    {
        string normalized;
        try
        {
            // NFC lets precomposed and decomposed accented forms match each other.
            normalized = text.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            // Defensive fallback for invalid .NET string forms.
            normalized = text;
        }
        // Replaces this two-character sequence with the single composed character, so terms and
        // messages spelled either way compare equal.
        var thaiComposed = normalized.Replace(
            "ํา",
            "ำ",
            StringComparison.Ordinal);
        return CollapseWhitespace(thaiComposed);
    }

    /// <summary>
    /// Runs of whitespace become one space, and leading and trailing whitespace is dropped because
    /// a space is only emitted before a later non-space; example: "  a \t b " gives "a b".
    /// </summary>
    static string CollapseWhitespace(string text)
    {
        var builder = new StringBuilder(text.Length);
        var pendingSpace = false;
        foreach (var character in text)
        {
            if (char.IsWhiteSpace(character))
            {
                pendingSpace = builder.Length > 0;
                continue;
            }
            if (pendingSpace) builder.Append(' ');
            pendingSpace = false;
            builder.Append(character);
        }
        return builder.ToString();
    }

    static bool HasAudibleCharacter(string text)
    {
        foreach (var character in text)
        {
            if (char.IsWhiteSpace(character)) continue;
            // Format characters such as ZWJ/ZWNJ cannot produce spoken output
            // by themselves.
            if (CharUnicodeInfo.GetUnicodeCategory(character)
                == UnicodeCategory.Format)
                continue;
            return true;
        }
        return false;
    }

    static bool IsSpeakable(string value)
    {
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            // Tab, newline and carriage return are allowed; any other control character makes the
            // text unspeakable.
            if (char.IsControl(character)
                && character is not ('\t' or '\n' or '\r'))
                return false;
            // A valid surrogate pair is skipped as a unit; an unpaired surrogate fails.
            if (char.IsHighSurrogate(character)
                && index + 1 < value.Length
                && char.IsLowSurrogate(value[index + 1]))
            {
                index++;
            }
            else if (char.IsSurrogate(character))
            {
                return false;
            }
        }
        return true;
    }
}
