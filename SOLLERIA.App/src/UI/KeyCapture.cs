/*
 * Turns WPF key events into shortcut text such as "Ctrl+Shift+F5". Interpret first unwraps the
 * real key. It then sorts the press into a cancel, a lone modifier still being held, an
 * unsupported key, or a full combination that WindowsInput.ParseKeys must also accept. Modifiers
 * are always written as Ctrl, Alt, Shift in that order. HarnessName uses the same key names, but
 * it names lone modifiers and Escape directly and skips validation.
 */
using System.Globalization;
using System.Windows.Input;
using SOLLERIA.App.Services;

namespace SOLLERIA.App.UI;

public enum KeyCaptureOutcome
{
    Combination,
    Cancel,
    ModifierOnly,
    Unsupported
}
public readonly record struct KeyCaptureResult(KeyCaptureOutcome Outcome, string Text);

public static class KeyCapture
{
    /// <summary>
    /// Alt-held keys arrive as Key.System, and IME or dead-key input hides the key the same way. In
    /// each case the real key is in the matching property.
    /// </summary>
    public static Key ActualKey(KeyEventArgs e) => e.Key switch
    {
        Key.System => e.SystemKey,
        Key.ImeProcessed => e.ImeProcessedKey,
        Key.DeadCharProcessed => e.DeadCharProcessedKey,
        _ => e.Key
    };

    public static bool IsModifier(Key key) => key is Key.LeftCtrl or Key.RightCtrl
        or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift;

    public static string ModifierText(ModifierKeys modifiers)
    {
        var parts = new List<string>(3);
        if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        return string.Join("+", parts);
    }

    public static string? KeyName(Key key)
    {
        // Relies on letters, digits, function keys and numpad digits being consecutive in the Key
        // enum, so Key.F5 minus Key.F1 plus one gives "F5". Keys with no name return null.
        if (key is >= Key.A and <= Key.Z) return ((char)('A' + (key - Key.A))).ToString();
        if (key is >= Key.D0 and <= Key.D9) return ((char)('0' + (key - Key.D0))).ToString();
        if (key is >= Key.F1 and <= Key.F24) return "F" + (key - Key.F1 + 1).ToString(CultureInfo.InvariantCulture);
        if (key is >= Key.NumPad0 and <= Key.NumPad9) return "Numpad" + (key - Key.NumPad0).ToString(CultureInfo.InvariantCulture);
        return key switch
        {
            Key.Space => "Space",
            Key.Return => "Enter",
            Key.Tab => "Tab",
            Key.Up => "Up",
            Key.Down => "Down",
            Key.Left => "Left",
            Key.Right => "Right",
            Key.Home => "Home",
            Key.End => "End",
            Key.PageUp => "PageUp",
            Key.PageDown => "PageDown",
            Key.Insert => "Insert",
            Key.Delete => "Delete",
            Key.Back => "Backspace",
            Key.Add => "Add",
            Key.Subtract => "Subtract",
            Key.Multiply => "Multiply",
            Key.Divide => "Divide",
            Key.Decimal => "Decimal",
            _ => null
        };
    }

    public static KeyCaptureResult Interpret(KeyEventArgs e)
    {
        var key = ActualKey(e);
        var modifiers = Keyboard.Modifiers;
        // Escape alone or with Shift cancels. With Ctrl or Alt it falls through, gets no name and
        // is reported as unsupported.
        if (key == Key.Escape && (modifiers & ~ModifierKeys.Shift) == ModifierKeys.None)
            return new KeyCaptureResult(KeyCaptureOutcome.Cancel, "");
        // A lone modifier press reports the modifiers held so far, such as "Ctrl+Shift", so they
        // can be shown before the main key arrives.
        if (IsModifier(key))
            return new KeyCaptureResult(KeyCaptureOutcome.ModifierOnly, ModifierText(modifiers));
        if (key is Key.LWin or Key.RWin || modifiers.HasFlag(ModifierKeys.Windows))
            return new KeyCaptureResult(KeyCaptureOutcome.Unsupported, "");
        var name = KeyName(key);
        if (name == null)
            return new KeyCaptureResult(KeyCaptureOutcome.Unsupported, "");
        var prefix = ModifierText(modifiers);
        var accelerator = prefix.Length == 0 ? name : prefix + "+" + name;
        return IsValid(accelerator)
            ? new KeyCaptureResult(KeyCaptureOutcome.Combination, accelerator)
            : new KeyCaptureResult(KeyCaptureOutcome.Unsupported, accelerator);
    }

    public static bool IsValid(string? text)
    {
        // ParseKeys signals unreadable text by throwing ArgumentException, and only that exception
        // becomes false.
        if (string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            WindowsInput.ParseKeys(text);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public static string? HarnessName(KeyEventArgs e)
    {
        var key = ActualKey(e);
        // A modifier press reports only its own name, whatever else is held.
        if (IsModifier(key)) return key is Key.LeftCtrl or Key.RightCtrl ? "Ctrl" : key is Key.LeftAlt or Key.RightAlt ? "Alt" : "Shift";
        if (key == Key.Escape) return "Esc";
        var name = KeyName(key);
        if (name == null) return null;
        var modifiers = ModifierText(Keyboard.Modifiers);
        return modifiers.Length == 0 ? name : modifiers + "+" + name;
    }
}
