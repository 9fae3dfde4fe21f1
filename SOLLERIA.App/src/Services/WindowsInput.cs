/*
 * Presses key combinations such as "Ctrl+Shift+F5" on the desktop for keypress steps. ParseKeys
 * reads the names KeyCapture writes (case does not matter) into virtual-key codes and throws
 * ArgumentException for anything else. PressAsync brings the target process's window forward when
 * one is named, holds the keys down for the step's time and releases them in reverse order;
 * ReleaseAll lets go of every key a press still holds, for pause, reset and exit.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SOLLERIA.App.Services;

internal static class WindowsInput
{
    private const uint Extended = 1, KeyUp = 2;
    private static readonly ConcurrentDictionary<byte, byte> Held = new();
    private static readonly Dictionary<string, byte> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Ctrl"] = 0x11, ["Alt"] = 0x12, ["Shift"] = 0x10, ["Space"] = 0x20, ["Enter"] = 0x0D,
        ["Tab"] = 0x09, ["Left"] = 0x25, ["Up"] = 0x26, ["Right"] = 0x27, ["Down"] = 0x28,
        ["Home"] = 0x24, ["End"] = 0x23, ["PageUp"] = 0x21, ["PageDown"] = 0x22, ["Insert"] = 0x2D,
        ["Delete"] = 0x2E, ["Backspace"] = 0x08, ["Multiply"] = 0x6A, ["Add"] = 0x6B,
        ["Subtract"] = 0x6D, ["Decimal"] = 0x6E, ["Divide"] = 0x6F,
    };

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte key, byte scan, uint flags, nuint extra);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    /// <summary>Keys can be sent only on Windows.</summary>
    public static bool IsAvailable => OperatingSystem.IsWindows();

    public static IReadOnlyList<byte> ParseKeys(string text)
    {
        var keys = new List<byte>();
        foreach (var part in text.Split('+', StringSplitOptions.TrimEntries))
        {
            if (Named.TryGetValue(part, out var named)) keys.Add(named);
            else if (part.Length == 1 && char.IsAsciiLetterOrDigit(part[0])) keys.Add((byte)char.ToUpperInvariant(part[0]));
            else if (part.Length is 2 or 3 && part[0] is 'F' or 'f' && int.TryParse(part[1..], out var f) && f is >= 1 and <= 24)
                keys.Add((byte)(0x70 + f - 1));
            else if (part.StartsWith("Numpad", StringComparison.OrdinalIgnoreCase) && part.Length == 7 && char.IsAsciiDigit(part[6]))
                keys.Add((byte)(0x60 + part[6] - '0'));
            else throw new ArgumentException("Unknown key: " + part, nameof(text));
        }
        if (keys.Count == 0 || keys.Distinct().Count() != keys.Count) throw new ArgumentException("No keys given.", nameof(text));
        return keys;
    }

    public static async Task PressAsync(string text, int holdMilliseconds, string targetProcess, CancellationToken token)
    {
        var keys = ParseKeys(text);
        if (!string.IsNullOrWhiteSpace(targetProcess))
        {
            var window = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(targetProcess))
                .Select(process => process.MainWindowHandle).FirstOrDefault(handle => handle != 0);
            if (window == 0) throw new InvalidOperationException("The target program is not running.");
            SetForegroundWindow(window);
        }
        try
        {
            foreach (var key in keys) { Held[key] = key; keybd_event(key, 0, Flags(key), 0); }
            await Task.Delay(holdMilliseconds, token);
        }
        finally
        {
            foreach (var key in keys.Reverse()) Release(key);
        }
    }

    public static void ReleaseAll()
    {
        foreach (var key in Held.Keys) Release(key);
    }

    private static void Release(byte key)
    {
        if (Held.TryRemove(key, out _)) keybd_event(key, 0, Flags(key) | KeyUp, 0);
    }

    /// <summary>
    /// The navigation keys and Divide are extended keys; without the flag Windows reads them as
    /// their number pad twins, so Up would type 8 while Num Lock is on.
    /// </summary>
    private static uint Flags(byte key) => key is (>= 0x21 and <= 0x28) or 0x2D or 0x2E or 0x6F ? Extended : 0;
}
