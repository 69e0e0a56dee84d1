/*
 * Each test points XDG_CONFIG_HOME at its own new temporary folder, and the first test checks that
 * SettingsStore.FilePath lies inside it. The constructor sets the variable, and Dispose restores
 * it and deletes the folder. The tests cover saving and loading, telling the store's own writes
 * from hand edits, what a missing or unreadable file loads as, profile values laid over defaults,
 * and reading a colour scheme in Windows Terminal's JSON shape.
 */
using System.Text.Json;
using PoshTerm.Config;
using Xunit;

namespace PoshTerm.Tests;

/// <summary>settings.json through SettingsStore, in a temporary config folder.</summary>
public class ConfigTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("poshterm").FullName;
    /// <summary>
    /// Kept so Dispose can put back what was there; a null here removes the variable again.
    /// </summary>
    private readonly string? _old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public ConfigTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _old);
        // Recursive, because Save creates the config folder and file under it.
        Directory.Delete(_home, true);
    }

    [Fact]
    public void SavedSettingsLoadBackAndOwnSavesAreNotOutsideEdits()
    {
        Assert.StartsWith(_home, SettingsStore.FilePath);
        var s = new AppSettings { DefaultProfile = "cmd" };
        s.Defaults.FontSize = 16;
        s.Window.QuakeHotkey = "Ctrl+`";
        s.Keybindings["Ctrl+Shift+T"] = "unbound";
        s.Profiles.Add(new Profile { Id = "custom-1", Name = "Build", Command = "cmd.exe", Env = new() { ["A"] = "1" }, ColorScheme = "Posh Light" });
        SettingsStore.Save(s);
        Assert.False(SettingsStore.ChangedExternally());

        var (loaded, error) = SettingsStore.Load();
        Assert.Null(error);
        // Comparing the serialized forms checks every saved value at once, including nested
        // defaults, window, keybindings and profiles.
        Assert.Equal(JsonSerializer.Serialize(s, SettingsStore.Json), JsonSerializer.Serialize(loaded, SettingsStore.Json));
        // The written file uses camel-case names with a space after each colon.
        Assert.Contains("\"fontSize\": 16", File.ReadAllText(SettingsStore.FilePath));

        // The hand edit has a trailing comma and a // comment, and the Load below still reads it.
        File.WriteAllText(SettingsStore.FilePath, "{ \"defaultProfile\": \"pwsh\", // hand edit\n }");
        Assert.True(SettingsStore.ChangedExternally());
        Assert.Equal("pwsh", SettingsStore.Load().settings.DefaultProfile);
        // Loading takes in the edit, so the same file no longer counts as changed.
        Assert.False(SettingsStore.ChangedExternally());
    }

    [Fact]
    public void MissingFileGivesDefaultsAndBadFileGivesDefaultsWithAnError()
    {
        // No file exists yet, so Load gives defaults and no error, with the first built-in scheme.
        var (fresh, none) = SettingsStore.Load();
        Assert.Null(none);
        Assert.Equal(BuiltInSchemes.All[0].Name, fresh.Defaults.ColorScheme);

        // Needed here because no Save has created the folder.
        Directory.CreateDirectory(SettingsStore.Dir);
        // A string where a number belongs makes Load report an error and fall back to full
        // defaults, not a half-read file.
        File.WriteAllText(SettingsStore.FilePath, "{ \"window\": { \"opacity\": \"very\" } }");
        var (s, error) = SettingsStore.Load();
        Assert.NotNull(error);
        Assert.Equal(1.0, s.Window.Opacity);
        Assert.True(s.Window.ConfirmCloseMultiple);
    }

    [Fact]
    public void ProfileOverridesLieOverTheDefaults()
    {
        var defaults = Look.Defaults();
        // Only the values the profile sets replace the defaults; the rest come through unchanged.
        var look = new Profile { FontSize = 18, ColorScheme = "Posh Light" }.Over(defaults);
        Assert.Equal((18.0, "Posh Light"), (look.FontSize, look.ColorScheme));
        Assert.Equal((defaults.FontFamily, defaults.Scrollback, defaults.BackgroundOpacity), (look.FontFamily, look.Scrollback, look.BackgroundOpacity));
        Assert.Null(look.BackgroundImage);
    }

    [Fact]
    public void WindowsTerminalSchemeReadsWithTheAppsOptions()
    {
        const string wt = """
            { "name": "Night", "foreground": "#EEEEEE", "background": "#101010", "cursorColor": "#FFFFFF",
              "selectionBackground": "#333333", "black": "#000000", "red": "#FF0000", "green": "#00FF00", "yellow": "#FFFF00",
              "blue": "#0000FF", "purple": "#FF00FF", "cyan": "#00FFFF", "white": "#C0C0C0", "brightBlack": "#808080",
              "brightRed": "#FF8080", "brightGreen": "#80FF80", "brightYellow": "#FFFF80", "brightBlue": "#8080FF",
              "brightPurple": "#FF80FF", "brightCyan": "#80FFFF", "brightWhite": "#FFFFFF" }
            """;
        // Keys such as cursorColor and brightPurple bind with the same options the store uses.
        var sc = JsonSerializer.Deserialize<ColorScheme>(wt, SettingsStore.Json)!;
        Assert.Equal(("Night", "#101010", "#FFFFFF", "#333333"), (sc.Name, sc.Background, sc.CursorColor, sc.SelectionBackground));
        // Palette16 lists the eight normal colours and then the eight bright ones, with purple in
        // slot 5 and 13.
        Assert.Equal(["#000000", "#FF0000", "#00FF00", "#FFFF00", "#0000FF", "#FF00FF", "#00FFFF", "#C0C0C0",
            "#808080", "#FF8080", "#80FF80", "#FFFF80", "#8080FF", "#FF80FF", "#80FFFF", "#FFFFFF"], sc.Palette16());
    }
}
