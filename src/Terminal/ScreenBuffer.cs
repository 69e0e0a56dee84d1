/*
 * Stores terminal screen content: TermColor packs a default, 256-palette or 24-bit color into four
 * bytes, Cell pairs the cell's text with colors and flags, and Line holds one row of cells plus a
 * flag saying it soft-wrapped into the next. Line.Resize changes the row width, filling new
 * columns with a background, and Compact trims trailing blank cells.
 */
namespace PoshTerm.Terminal;

/// <summary>256 palette + truecolor + default.</summary>
public readonly struct TermColor : IEquatable<TermColor>
{
    public readonly byte Kind; // a TermColorKind value
    public readonly byte R, G, B;
    private TermColor(byte kind, byte r, byte g, byte b) { Kind = kind; R = r; G = g; B = b; }
    public static readonly TermColor Default = new(TermColorKind.Default, 0, 0, 0);
    /// <summary>
    /// The index is clamped to 0–255 and kept in R with G and B zero, which is why Index reads R.
    /// </summary>
    public static TermColor Palette(int i) => new(TermColorKind.Indexed, (byte)Math.Clamp(i, 0, 255), 0, 0);
    public static TermColor Rgb(byte r, byte g, byte b) => new(TermColorKind.Rgb, r, g, b);
    public bool IsDefault => Kind == TermColorKind.Default;
    public int Index => R;
    public bool Equals(TermColor o) => Kind == o.Kind && R == o.R && G == o.G && B == o.B;
    public override bool Equals(object? o) => o is TermColor c && Equals(c);
    /// <summary>
    /// Each of the four bytes gets its own bit range, so values that are Equal always hash alike.
    /// </summary>
    public override int GetHashCode() => Kind << 24 | R << 16 | G << 8 | B;
}

/// <summary>One cell. Flags stored as flags enum.</summary>
public struct Cell
{
    public string? Text;       // null ⇒ unwritten
    public TermColor Fg, Bg;
    public CellFlags Flags;
    /// <summary>
    /// A cleared cell with a non-default background is not blank, so Compact keeps it.
    /// </summary>
    public readonly bool IsBlank => Text == null && Flags == CellFlags.None && Bg.IsDefault && Fg.IsDefault;
    public void Clear(TermColor bg) { Text = null; Fg = TermColor.Default; Bg = bg; Flags = CellFlags.None; }
}

/// <summary>A logical line of cells with wrap flag (soft wrap preserved).</summary>
public sealed class Line
{
    public Cell[] Cells;
    public bool Wrapped;
    public Line(int cols) { Cells = new Cell[cols]; }
    public void Resize(int cols, TermColor bg)
    {
        if (cols == Cells.Length) return;
        var n = new Cell[cols];
        // Copies the overlapping prefix: shrinking drops cells on the right, and growing clears
        // the new cells with bg.
        Array.Copy(Cells, n, Math.Min(cols, Cells.Length));
        for (int i = Cells.Length; i < cols; i++) n[i].Clear(bg);
        Cells = n;
    }
    public Line Compact()
    {
        int end = Cells.Length;
        while (end > 1 && Cells[end - 1].IsBlank) end--;
        if (end < Cells.Length) Array.Resize(ref Cells, end);
        return this;
    }
}
