/*
 * Colour schemes that ship with the app. The first entry is the fallback for an unknown scheme
 * name and the default of a fresh settings file.
 */
namespace PoshTerm.Config;

public static class BuiltInSchemes
{
    public static readonly IReadOnlyList<ColorScheme> All =
    [
        new() { Name = "Posh Dark", Foreground = "#D4D8E0", Background = "#16181F", CursorColor = "#6CA8F7", SelectionBackground = "#3A4A66" },
        new()
        {
            Name = "Posh Light", Foreground = "#2B2F36", Background = "#F7F7F4", CursorColor = "#2B6CD4", SelectionBackground = "#C5D7F2",
            Black = "#2B2F36", White = "#BFC3C9", Yellow = "#9A7400", BrightBlack = "#6E747D", BrightYellow = "#B08800", BrightWhite = "#FFFFFF",
        },
    ];
}
