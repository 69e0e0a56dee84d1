/*
 * Cell attributes set by SGR and the two halves of a wide character, and the names of the
 * colour kinds that TermColor packs into its Kind byte.
 */
namespace PoshTerm.Terminal;

[Flags]
public enum CellFlags : ushort
{
    None = 0,
    Bold = 1 << 0,
    Faint = 1 << 1,
    Italic = 1 << 2,
    Underline = 1 << 3,
    Blink = 1 << 4,
    Inverse = 1 << 5,
    Invisible = 1 << 6,
    Strikethrough = 1 << 7,
    DoubleUnderline = 1 << 8,
    Overline = 1 << 9,
    WideLeft = 1 << 10,
    WideRight = 1 << 11,
}

/// <summary>The values of TermColor.Kind.</summary>
public static class TermColorKind
{
    public const byte Default = 0, Indexed = 1, Rgb = 2;
}
