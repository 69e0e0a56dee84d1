/*
 * Key chords and the default key table. A chord is a key plus modifiers; it is spelled like
 * "Ctrl+Shift+T" or "Ctrl+=", and TryParse reads back what ToString writes, in any letter case.
 * DefaultKeys.Resolve lays the user's keybindings over the default table.
 */
using System.Windows.Input;

namespace PoshTerm.Config;

public readonly record struct Chord(ModifierKeys Mods, Key Key)
{
    /// <summary>Keys whose spelling is their character rather than their enum name.</summary>
    private static readonly Dictionary<Key, string> Names = new()
    {
        [Key.OemPlus] = "=", [Key.OemMinus] = "-", [Key.OemOpenBrackets] = "[", [Key.OemCloseBrackets] = "]",
        [Key.OemComma] = ",", [Key.OemPeriod] = ".", [Key.OemTilde] = "`", [Key.OemQuestion] = "/",
        [Key.OemSemicolon] = ";", [Key.OemQuotes] = "'", [Key.OemPipe] = "\\", [Key.Return] = "Enter",
        [Key.Prior] = "PageUp", [Key.Next] = "PageDown",
    };

    public static Chord From(KeyEventArgs e) => new(Keyboard.Modifiers, e.Key == Key.System ? e.SystemKey : e.Key);

    public override string ToString()
    {
        var s = "";
        if (Mods.HasFlag(ModifierKeys.Control)) s += "Ctrl+";
        if (Mods.HasFlag(ModifierKeys.Alt)) s += "Alt+";
        if (Mods.HasFlag(ModifierKeys.Shift)) s += "Shift+";
        if (Mods.HasFlag(ModifierKeys.Windows)) s += "Win+";
        return s + (Names.TryGetValue(Key, out var n) ? n : Key is >= Key.D0 and <= Key.D9 ? ((char)('0' + (Key - Key.D0))).ToString() : Key.ToString());
    }

    public static bool TryParse(string? spelling, out Chord chord)
    {
        chord = default;
        if (string.IsNullOrWhiteSpace(spelling)) return false;
        var parts = spelling.Trim().Split('+');
        var keyName = parts[^1].Trim();
        var mods = ModifierKeys.None;
        foreach (var m in parts[..^1])
        {
            switch (m.Trim().ToLowerInvariant())
            {
                case "ctrl" or "control": mods |= ModifierKeys.Control; break;
                case "alt": mods |= ModifierKeys.Alt; break;
                case "shift": mods |= ModifierKeys.Shift; break;
                case "win": mods |= ModifierKeys.Windows; break;
                default: return false;
            }
        }
        Key key;
        var named = Names.FirstOrDefault(kv => kv.Value.Equals(keyName, StringComparison.OrdinalIgnoreCase));
        if (named.Value is not null) key = named.Key;
        else if (keyName.Length == 1 && char.IsAsciiDigit(keyName[0])) key = Key.D0 + (keyName[0] - '0');
        else if (!Enum.TryParse(keyName, true, out key) || int.TryParse(keyName, out _)) return false;
        chord = new Chord(mods, key);
        return true;
    }
}

public static class DefaultKeys
{
    private static readonly (string chord, string action)[] Table =
    [
        ("Ctrl+Shift+T", "newTab"), ("Ctrl+Shift+D", "duplicateTab"), ("Ctrl+Shift+W", "closePane"),
        ("Ctrl+Tab", "nextTab"), ("Ctrl+Shift+Tab", "prevTab"),
        ("Alt+Shift+=", "splitRight"), ("Alt+Shift+-", "splitDown"), ("Alt+Shift+D", "splitAuto"),
        ("Ctrl+Shift+Z", "togglePaneZoom"),
        ("Alt+Left", "focusLeft"), ("Alt+Right", "focusRight"), ("Alt+Up", "focusUp"), ("Alt+Down", "focusDown"),
        ("Alt+Shift+Left", "resizeLeft"), ("Alt+Shift+Right", "resizeRight"), ("Alt+Shift+Up", "resizeUp"), ("Alt+Shift+Down", "resizeDown"),
        ("Ctrl+C", "copy"), ("Ctrl+Shift+C", "copy"), ("Ctrl+V", "paste"), ("Ctrl+Shift+V", "paste"), ("Ctrl+Shift+A", "selectAll"),
        ("Ctrl+Shift+F", "find"), ("Ctrl+=", "zoomIn"), ("Ctrl+-", "zoomOut"), ("Ctrl+0", "zoomReset"),
        ("Ctrl+Shift+]", "increaseOpacity"), ("Ctrl+Shift+[", "decreaseOpacity"), ("Ctrl+Shift+B", "toggleBackgroundImage"),
        ("F11", "toggleFullscreen"), ("Ctrl+,", "openSettings"), ("Ctrl+Shift+,", "openSettingsFile"),
        ("Ctrl+Shift+P", "commandPalette"), ("Ctrl+Shift+N", "newWindow"), ("Ctrl+Shift+K", "clearBuffer"),
        ("Ctrl+Shift+Home", "scrollToTop"), ("Ctrl+Shift+End", "scrollToBottom"),
        ("Shift+PageUp", "scrollPageUp"), ("Shift+PageDown", "scrollPageDown"),
        ("Ctrl+Shift+Up", "scrollUp"), ("Ctrl+Shift+Down", "scrollDown"), ("Ctrl+Shift+R", "renameTab"),
        .. Enumerable.Range(1, 9).Select(i => ($"Ctrl+Alt+{i}", $"goToTab:{i}")),
        .. Enumerable.Range(1, 9).Select(i => ($"Ctrl+Shift+{i}", $"newTabProfile:{i}")),
    ];

    /// <summary>The default table with the user's entries laid over it; "unbound" removes a chord.</summary>
    public static Dictionary<Chord, string> Resolve(Dictionary<string, string> keybindings)
    {
        var map = new Dictionary<Chord, string>();
        foreach (var (spelling, action) in Table.Concat(keybindings.Select(kv => (kv.Key, kv.Value))))
        {
            if (!Chord.TryParse(spelling, out var c)) continue;
            if (action == "unbound") map.Remove(c); else map[c] = action;
        }
        return map;
    }
}
