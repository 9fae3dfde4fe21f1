/*
 * Holds the soundboard's settings model and its helpers: pads with clip ranges, a packed integer
 * code for keyboard shortcuts, a cleaning pass over saved settings, waveform peaks for previews, a
 * speech-toggle key picker and the signed-in account record. Shortcut codes are made by
 * CaptureShortcut and read back by DecodeShortcut and ShortcutLabel. Normalize sends every stored
 * code through both, so only codes that capture would produce survive. SpeechToggleKeys reuses the
 * same encoding and widens it for keys the soundboard refuses.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Input;
using NAudio.Wave;

namespace SOLLERIA.App.Services;

public sealed record SoundPad(string Id, string Name, string File, int Shortcut = 0, int Volume = 100, int StartMs = 0, int EndMs = 0)
{
    /// <summary>
    /// From 3,600,000 ms on, an hour field is added; 65,400 ms gives 1:05.4.
    /// </summary>
    public static string TimeLabel(int ms)
    {
        var span = TimeSpan.FromMilliseconds(ms);
        return span.ToString(ms >= 3_600_000 ? @"h\:mm\:ss\.f" : @"m\:ss\.f");
    }
    /// <summary>
    /// An EndMs of zero or below means play to the end, and the start is pulled into 0..end-1. For
    /// duration 5000, StartMs 6000 and EndMs 0, the range is (4999, 5000).
    /// </summary>
    public (int Start, int End) RangeFor(int duration)
    {
        int end = EndMs > 0 ? Math.Min(EndMs, duration) : duration;
        return (Math.Clamp(StartMs, 0, Math.Max(0, end - 1)), end);
    }
}
public sealed class SoundboardSettings
{
    public const int MaxPads = 24;
    /// <summary>
    /// These two codes sit outside the 1–21 and 0x800–0xfff ranges, so DecodeShortcut can tell them
    /// apart from every other code.
    /// </summary>
    internal const int VolumeUpKey = 27 + 3;
    internal const int VolumeDownKey = 27 + 4;
    private static string? Symbol(Key key) => key switch { Key.OemMinus => "-", Key.OemPlus => "=", Key.OemComma => ",", Key.OemPeriod => ".", Key.OemSemicolon => ";", Key.OemQuestion => "/", Key.OemTilde => "`", Key.OemOpenBrackets => "[", Key.OemPipe => "\\", Key.OemCloseBrackets => "]", Key.OemQuotes => "'", _ => null };
    /// <summary>
    /// Returns 0 for anything not allowed: the Windows modifier, unnamed keys, combinations
    /// KeyCapture rejects, and Ctrl+Shift+F12, Alt+Tab and Alt+Space. Other keys pack as 0x800 |
    /// modifiers &lt;&lt; 8 | virtual key, so Ctrl+Shift+A gives 0x800 | 0x600 | 0x41 = 0xE41. With
    /// Windows excluded, the modifiers fit the three bits that DecodeShortcut masks with 7.
    /// </summary>
    public static int CaptureShortcut(Key key, ModifierKeys modifiers)
    {
        string? symbol; if ((modifiers & ModifierKeys.Windows) != 0 || (symbol = ((SOLLERIA.App.UI.KeyCapture.KeyName(key)) ?? Symbol(key))) is null) return 0;
        var text = SOLLERIA.App.UI.KeyCapture.ModifierText(modifiers);
        // When Symbol knows the key, the KeyCapture validity check is skipped, so punctuation keys
        // pass on Symbol alone.
        if (Symbol(key) is null && !SOLLERIA.App.UI.KeyCapture.IsValid(text.Length == 0 ? symbol! : text + "+" + symbol)) return 0;
        if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && key == Key.F12 ||
            modifiers.HasFlag(ModifierKeys.Alt) && key is Key.Tab or Key.Space) return 0;
        if (modifiers == (ModifierKeys.Control | ModifierKeys.Alt) && key is Key.Up or Key.Down) return key == Key.Up ? VolumeUpKey : VolumeDownKey;
        // Ctrl+Alt with a top-row digit maps to codes 1–9, and plain F1–F12 map to 10–21, so F3
        // gives 12.
        if (modifiers == (ModifierKeys.Control | ModifierKeys.Alt) && key is >= Key.D1 and <= Key.D9) return 1 + (key - Key.D1);
        if (modifiers == ModifierKeys.None && key is >= Key.F1 and <= Key.F12) return 10 + (key - Key.F1);
        return 0x800 | ((int)modifiers << 8) | KeyInterop.VirtualKeyFromKey(key);
    }
    /// <summary>
    /// Undoes CaptureShortcut range by range; any other code, including 0, decodes to no key.
    /// </summary>
    public static (ModifierKeys Modifiers, Key Key) DecodeShortcut(int code) => code switch { >= 1 and <= 9 => (ModifierKeys.Control | ModifierKeys.Alt, Key.D1 + (code - 1)), >= 10 and <= 21 => (ModifierKeys.None, Key.F1 + (code - 10)), >= 0x800 and <= 0xfff => ((ModifierKeys)((code >> 8) & 7), KeyInterop.KeyFromVirtualKey(code & 0xff)), VolumeUpKey => (ModifierKeys.Control | ModifierKeys.Alt, Key.Up), VolumeDownKey => (ModifierKeys.Control | ModifierKeys.Alt, Key.Down), _ => (ModifierKeys.None, Key.None) };
    /// <summary>
    /// Modifier separators are widened to " + ". A key with neither name nor symbol leaves an empty
    /// name, which SpeechToggleKeys.Label looks for.
    /// </summary>
    public static string ShortcutLabel(int code) { var (modifiers, key) = DecodeShortcut(code); var name = key switch { Key.Up => "↑", Key.Down => "↓", _ => SOLLERIA.App.UI.KeyCapture.KeyName(key) ?? Symbol(key) ?? "" }; var modifierText = SOLLERIA.App.UI.KeyCapture.ModifierText(modifiers).Replace("+", " + "); return modifierText.Length == 0 ? name : modifierText + " + " + name; }
    public int StopAllShortcut { get; set; }
    public int VolumeUpShortcut { get; set; } = VolumeUpKey;
    public int VolumeDownShortcut { get; set; } = VolumeDownKey;
    public bool StopPreviousOnPlay { get; set; }
    public bool ShortcutsEnabled { get; set; }
    public int Volume { get; set; } = 80;
    public List<SoundPad> Pads { get; set; } = [];
    public string? SelectedPadId { get; set; }
    /// <summary>
    /// Builds a fresh copy instead of editing this one. Shortcuts are claimed in order: volume up,
    /// volume down, stop all, then pads in list order. A code that is invalid or already taken
    /// becomes 0.
    /// </summary>
    public SoundboardSettings Normalize()
    {
        var ids = new HashSet<string>(StringComparer.Ordinal); var keys = new HashSet<int>();
        int Key(int raw) { var key = CaptureShortcut(DecodeShortcut(raw).Key, DecodeShortcut(raw).Modifiers); return key == 0 || !keys.Add(key) ? 0 : key; }
        var result = new SoundboardSettings { StopPreviousOnPlay = StopPreviousOnPlay, ShortcutsEnabled = ShortcutsEnabled, Volume = Math.Clamp(Volume, 0, 100), VolumeUpShortcut = Key(VolumeUpShortcut), VolumeDownShortcut = Key(VolumeDownShortcut), StopAllShortcut = Key(StopAllShortcut) };
        // Only the first 24 stored pads are looked at, so rejected ones still count toward the
        // limit.
        foreach (var p in (Pads ?? []).Take(MaxPads))
        {
            // A pad is dropped when it is null, when its Id is not a 32-digit GUID without
            // hyphens, when the Id repeats, or when its file is not an mp3 or wav media reference.
            // The Id is recorded before the file check, so a later pad that reuses a rejected
            // pad's Id is also dropped.
            if (p is null || !Guid.TryParseExact(p.Id, "N", out _) || !ids.Add(p.Id) || !MediaCatalog.TryParseReference(p.File, out var reference) || reference.Extension is not (".mp3" or ".wav")) continue;
            var name = new string((p.Name ?? "").Where(character => !char.IsControl(character)).Take(64).ToArray()).Trim();
            int shortcut = Key(p.Shortcut), start = Math.Max(0, p.StartMs);
            // An end at or before the start resets to 0, which RangeFor reads as play to the end;
            // StartMs -50 with EndMs 0 becomes 0 and 0.
            result.Pads.Add(p with { Name = name, Shortcut = shortcut, Volume = Math.Clamp(p.Volume, 0, 100), StartMs = start, EndMs = p.EndMs > start ? p.EndMs : 0 });
        }
        // The selection is cleared if its pad did not survive.
        result.SelectedPadId = result.Pads.FirstOrDefault(p => p.Id == SelectedPadId)?.Id;
        return result;
    }
}
internal sealed record SoundWaveform(int DurationMs, float[] Peaks)
{
    internal static WaveStream Open(string file) => string.Equals(Path.GetExtension(file), ".ogg", StringComparison.OrdinalIgnoreCase) ? new VorbisWaveReader(file) : new AudioFileReader(file);
    /// <summary>
    /// Splits the clip into 180 buckets and keeps the largest absolute sample in each, capped at 1.
    /// Samples are counted against the stream's byte length divided by four, and the index is
    /// capped at 179 so any overshoot lands in the last bucket. With 18,000 counted samples, sample
    /// 100 falls in bucket 1.
    /// </summary>
    public static SoundWaveform Read(string file, CancellationToken cancellation)
    {
        using var reader = Open(file);
        // Duration is kept at no less than 1 ms.
        var provider = reader.ToSampleProvider(); int duration = (int)Math.Clamp(reader.TotalTime.TotalMilliseconds, 1, int.MaxValue);
        long frames = Math.Max(1, reader.Length / 4); var peaks = new float[180]; var mono = new float[8192]; long position = 0;
        for (int read; (read = provider.Read(mono.AsSpan())) > 0;)
        {
            // Cancellation is checked once per 8192-sample block.
            cancellation.ThrowIfCancellationRequested();
            for (int i = 0; i < read; i++) { int bucket = (int)Math.Min(179, position * 180 / frames); peaks[bucket] = Math.Max(peaks[bucket], Math.Min(1f, Math.Abs(mono[i]))); position++; }
        }
        return new(duration, peaks);
    }
}

internal static class SpeechToggleKeys
{
    /// <summary>
    /// Tries the soundboard rules first. When they refuse, the key is accepted only if it is not a
    /// modifier or Windows key, only Alt, Ctrl or Shift are held, KeyCapture gives it no name, and
    /// Escape is not held with Ctrl or Alt.
    /// </summary>
    internal static int Capture(Key key, ModifierKeys modifiers)
    {
        var shortcut = SoundboardSettings.CaptureShortcut(key, modifiers);
        if (shortcut != 0) return shortcut;
        if (SOLLERIA.App.UI.KeyCapture.IsModifier(key) || key is Key.LWin or Key.RWin || ((int)modifiers & ~(int)(ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift)) != 0 ||
            SOLLERIA.App.UI.KeyCapture.KeyName(key) is not null || key == Key.Escape && (modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) != 0) return 0;
        var code = KeyInterop.VirtualKeyFromKey(key);
        // The virtual key must fit in one byte and map back to the same Key, so the code, in the
        // soundboard's 0x800 layout, decodes exactly.
        return code is > 0 and <= 0xff && KeyInterop.KeyFromVirtualKey(code) == key ? 0x800 | ((int)modifiers << 8) | code : 0;
    }
    internal static string Label(int code)
    {
        var label = SoundboardSettings.ShortcutLabel(code);
        // An empty label, or one ending in a dangling " + ", means the key had no name, so the
        // enum name is used instead, with Escape shown as Esc.
        if (label.Length > 0 && !label.EndsWith(" + ", StringComparison.Ordinal)) return label;
        var (modifiers, key) = SoundboardSettings.DecodeShortcut(code);
        var modifierText = SOLLERIA.App.UI.KeyCapture.ModifierText(modifiers).Replace("+", " + ");
        var name = key == Key.Escape ? "Esc" : key.ToString();
        return modifierText.Length == 0 ? name : modifierText + " + " + name;
    }
}

internal record StudioAccount(
    string Subject, string Email, string Name, string Role, AccountGrant[] Games)
{
    public string[] ProWidgets { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Only the exact lowercase roles owner and admin can manage.
    /// </summary>
    public bool CanManage => Role is "owner" or "admin";
    internal DateTimeOffset? ServerTime { get; init; }
}
