/*
 * The settings that settings.json holds. AppSettings is the whole file; Look is the per-profile
 * look, where null means "not set here"; Profile is one shell entry whose own Look fields override
 * the defaults through Over. ColorScheme uses the field names of the Windows Terminal scheme
 * format, so schemes can be copied from its settings.json unchanged.
 */
namespace PoshTerm.Config;

public sealed class AppSettings
{
    public string? DefaultProfile { get; set; }
    public Look Defaults { get; set; } = Look.Defaults();
    /// <summary>Ids of detected shells that the user hid.</summary>
    public List<string> HiddenProfiles { get; set; } = [];
    /// <summary>Chord spelling → action name; "unbound" clears a default binding.</summary>
    public Dictionary<string, string> Keybindings { get; set; } = [];
    /// <summary>Custom profiles, and override entries for detected ones (matched by Id).</summary>
    public List<Profile> Profiles { get; set; } = [];
    public List<ColorScheme> Schemes { get; set; } = [];
    public WindowSettings Window { get; set; } = new();
}

public sealed class WindowSettings
{
    /// <summary>"acrylic", "mica", "tabbed" or "none".</summary>
    public string Material { get; set; } = "acrylic";
    public double Opacity { get; set; } = 1.0;
    /// <summary>Spelled like a key chord, e.g. "Ctrl+`"; empty turns it off.</summary>
    public string? QuakeHotkey { get; set; }
    public bool StartMaximized { get; set; }
    public bool ConfirmCloseMultiple { get; set; } = true;
}

public class Look
{
    public string? ColorScheme { get; set; }
    public string? FontFamily { get; set; }
    public double? FontSize { get; set; }
    public string? FontWeight { get; set; }
    public double? LineHeight { get; set; }
    public double? LetterSpacing { get; set; }
    public string? CursorStyle { get; set; }
    public bool? CursorBlink { get; set; }
    public double? Padding { get; set; }
    public int? Scrollback { get; set; }
    public bool? CopyOnSelect { get; set; }
    public bool? RightClickPaste { get; set; }
    /// <summary>"graceful", "always" or "never".</summary>
    public string? CloseOnExit { get; set; }
    /// <summary>"visual", "audible", "all" or "none".</summary>
    public string? BellStyle { get; set; }
    public string? BackgroundImage { get; set; }
    public string? BackgroundImageStretch { get; set; }
    public string? BackgroundImageAlignment { get; set; }
    public double? BackgroundImageOpacity { get; set; }
    public double? BackgroundImageBlur { get; set; }
    public double? BackgroundOpacity { get; set; }

    public static Look Defaults() => new()
    {
        ColorScheme = BuiltInSchemes.All[0].Name, FontFamily = "Cascadia Mono, Consolas", FontSize = 14,
        FontWeight = "normal", LineHeight = 1.0, LetterSpacing = 0, CursorStyle = "bar", CursorBlink = true,
        Padding = 8, Scrollback = 10_000, CopyOnSelect = false, RightClickPaste = false, CloseOnExit = "graceful",
        BellStyle = "visual", BackgroundImageStretch = "uniformToFill", BackgroundImageAlignment = "center",
        BackgroundImageOpacity = 0.25, BackgroundImageBlur = 0, BackgroundOpacity = 0.88,
    };
}

public sealed class Profile : Look
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"posh" for the built-in shell, else a program path or name.</summary>
    public string Command { get; set; } = "";
    public string? Args { get; set; }
    public string? Cwd { get; set; }
    public Dictionary<string, string>? Env { get; set; }
    public string? Icon { get; set; }
    /// <summary>"built-in", "detected" or "custom".</summary>
    public string? Source { get; set; }
    public string? StartupCommands { get; set; }
    public string? StartupScript { get; set; }

    /// <summary>The profile's own look fields laid over the given defaults.</summary>
    public Look Over(Look defaults)
    {
        var look = new Look();
        foreach (var p in typeof(Look).GetProperties())
            p.SetValue(look, p.GetValue(this) ?? p.GetValue(defaults));
        return look;
    }
}

public sealed class ColorScheme
{
    public string Name { get; set; } = "";
    public string Foreground { get; set; } = "#CCCCCC";
    public string Background { get; set; } = "#0C0C0C";
    public string? CursorColor { get; set; }
    public string? SelectionBackground { get; set; }
    public string Black { get; set; } = "#0C0C0C";
    public string Red { get; set; } = "#C50F1F";
    public string Green { get; set; } = "#13A10E";
    public string Yellow { get; set; } = "#C19C00";
    public string Blue { get; set; } = "#0037DA";
    public string Purple { get; set; } = "#881798";
    public string Cyan { get; set; } = "#3A96DD";
    public string White { get; set; } = "#CCCCCC";
    public string BrightBlack { get; set; } = "#767676";
    public string BrightRed { get; set; } = "#E74856";
    public string BrightGreen { get; set; } = "#16C60C";
    public string BrightYellow { get; set; } = "#F9F1A5";
    public string BrightBlue { get; set; } = "#3B78FF";
    public string BrightPurple { get; set; } = "#B4009E";
    public string BrightCyan { get; set; } = "#61D6D6";
    public string BrightWhite { get; set; } = "#F2F2F2";

    /// <summary>The ANSI colours 0–15 in order.</summary>
    public string[] Palette16() =>
    [
        Black, Red, Green, Yellow, Blue, Purple, Cyan, White,
        BrightBlack, BrightRed, BrightGreen, BrightYellow, BrightBlue, BrightPurple, BrightCyan, BrightWhite,
    ];
}
