/*
 * Keeps two screens of rows, main and alternate, with `_lines` pointing at whichever is active so
 * every edit goes through it, plus a Scrollback list fed from the main screen. Rows leave the top
 * of the main screen when it scrolls as a whole or shrinks in height; they are compacted into
 * Scrollback, which is trimmed from the front to MaxScrollback while Evicted counts the losses.
 * Put writes cells and defers wrapping through `_pendingWrap`, and cursor moves clear that flag.
 * Editing methods call Touch so Revision changes, but Put and cursor moves bump it only when they
 * cause a scroll, so a caller that writes text must call Touch itself.
 */
using System.Text;

namespace PoshTerm.Terminal;

/// <summary>Primary and alternate screens, scrollback, and a revision counter bumped on change.</summary>
public sealed class TerminalBuffer
{
    public int Cols { get; private set; }
    public int Rows { get; private set; }
    /// <summary>
    /// Zero-based column kept in 0..Cols-1; after writing into the last column it stays at Cols-1
    /// with `_pendingWrap` set rather than moving past the edge.
    /// </summary>
    public int CursorX;
    public int CursorY;
    public bool CursorVisible = true;
    public bool AutoWrap = true;
    /// <summary>
    /// ScrollTop and ScrollBottom are inclusive row bounds of the scroll region; the constructor
    /// and Resize reset them to the full screen.
    /// </summary>
    public int ScrollTop;
    public int ScrollBottom;
    /// <summary>
    /// When set, SetCursor treats its row as relative to ScrollTop, and both SetCursor and
    /// MoveCursor confine the row to the scroll region.
    /// </summary>
    public bool OriginMode;
    public bool Alternate { get; private set; }
    public readonly List<Line> Scrollback = new();
    /// <summary>
    /// Enforced only when TrimScrollback runs, which happens as a line is added, so lowering it
    /// trims nothing until the next addition.
    /// </summary>
    public int MaxScrollback;

    private List<Line> _lines;
    /// <summary>
    /// Both screen lists stay exactly Rows long, because every removal is paired with an insertion;
    /// `_lines` aliases one of them, so edits through it change that list.
    /// </summary>
    private List<Line> _mainLines;
    private List<Line> _altLines;
    private bool _pendingWrap;
    public long Revision { get; private set; }

    public TerminalBuffer(int cols, int rows, int maxScrollback = 10000)
    {
        Cols = Math.Max(1, cols);
        Rows = Math.Max(1, rows);
        MaxScrollback = maxScrollback;
        _mainLines = NewLines(Rows);
        _altLines = NewLines(Rows);
        _lines = _mainLines;
        ScrollBottom = Rows - 1;
    }

    private List<Line> NewLines(int n)
    {
        var list = new List<Line>(n);
        for (int i = 0; i < n; i++) list.Add(new Line(Cols));
        return list;
    }

    public Line LineAt(int y) => _lines[y];
    public void Touch() => Revision++;

    /// <summary>Number of lines held in scrollback.</summary>
    public int ScrollbackCount => Scrollback.Count;

    /// <summary>Lines dropped off the scrollback end since creation.</summary>
    public long Evicted { get; private set; }

    private void TrimScrollback()
    {
        // Example: with MaxScrollback 10000 and 10001 lines, drop is 1 and the oldest line at
        // index 0 goes.
        int drop = Scrollback.Count - MaxScrollback;
        if (drop <= 0) return;
        Scrollback.RemoveRange(0, drop);
        Evicted += drop;
    }

    /// <summary>
    /// Scrollback and screen form one sequence: with 3 scrollback lines, index 4 is screen row 1.
    /// Trimming removes from the front, so an index points at a newer line after eviction.
    /// </summary>
    public Line? ViewLine(int index)
    {
        if (index < 0) return null;
        if (index < Scrollback.Count) return Scrollback[index];
        int k = index - Scrollback.Count;
        return k < _lines.Count ? _lines[k] : null;
    }

    public void SetCursor(int x, int y)
    {
        int top = OriginMode ? ScrollTop : 0;
        int bot = OriginMode ? ScrollBottom : Rows - 1;
        // Example: with OriginMode, ScrollTop 5 and ScrollBottom 10, y 2 gives row 7, while y 9
        // gives 14 and is clamped to 10. The column is never offset.
        CursorY = Math.Clamp(y + (OriginMode ? ScrollTop : 0), top, bot);
        CursorX = Math.Clamp(x, 0, Cols - 1);
        _pendingWrap = false;
    }

    public void MoveCursor(int dx, int dy)
    {
        CursorX = Math.Clamp(CursorX + dx, 0, Cols - 1);
        int top = OriginMode ? ScrollTop : 0;
        int bot = OriginMode ? ScrollBottom : Rows - 1;
        CursorY = Math.Clamp(CursorY + dy, top, bot);
        _pendingWrap = false;
    }

    public void CarriageReturn() { CursorX = 0; _pendingWrap = false; }

    public void LineFeed()
    {
        _pendingWrap = false;
        // Only the region's bottom row scrolls; a cursor below the region moves down without
        // scrolling and stops at the last row.
        if (CursorY == ScrollBottom) ScrollUp(1);
        else if (CursorY < Rows - 1) CursorY++;
    }

    public void ReverseLineFeed()
    {
        // Mirrors LineFeed, but leaves `_pendingWrap` as it is.
        if (CursorY == ScrollTop) ScrollDown(1);
        else if (CursorY > 0) CursorY--;
    }

    /// <summary>Writes one grapheme cluster at the cursor, wide-aware, with deferred wrap.</summary>
    public void Put(string grapheme, int width, TermColor fg, TermColor bg, CellFlags flags)
    {
        // The previous glyph filled the last column; the line is marked Wrapped to record a soft
        // break. With AutoWrap off the flag stays set and the new glyph overwrites the last
        // column.
        if (_pendingWrap && AutoWrap)
        {
            _lines[CursorY].Wrapped = true;
            CarriageReturn();
            LineFeed();
        }
        // Example: Cols 80, CursorX 79, width 2. If AutoWrap is off, the glyph lands at column 79
        // as WideLeft with no right half, since the check below fails.
        if (width == 2 && CursorX == Cols - 1)
        {
            // No room for the wide glyph at the right edge - blank it and wrap.
            _lines[CursorY].Cells[CursorX].Clear(bg);
            if (AutoWrap) { _lines[CursorY].Wrapped = true; CarriageReturn(); LineFeed(); }
        }

        var line = _lines[CursorY];
        ref var c = ref line.Cells[CursorX];
        c.Text = grapheme;
        c.Fg = fg; c.Bg = bg;
        c.Flags = flags | (width == 2 ? CellFlags.WideLeft : CellFlags.None);
        if (width == 2 && CursorX + 1 < Cols)
        {
            ref var r = ref line.Cells[CursorX + 1];
            r.Text = null;
            r.Fg = fg; r.Bg = bg;
            r.Flags = flags | CellFlags.WideRight;
        }
        // A width of 0 counts as one column. Example: Cols 80, CursorX 78, width 2 gives 80 >= 80,
        // so the cursor parks at 79 with a wrap pending.
        int advance = Math.Max(1, width);
        if (CursorX + advance >= Cols)
        {
            CursorX = Cols - 1;
            _pendingWrap = true;
        }
        else CursorX += advance;
    }

    public void ScrollUp(int n)
    {
        // Capped at the region height. Lines go to scrollback only when the region spans the whole
        // main screen; otherwise the top line is discarded.
        n = Math.Min(n, ScrollBottom - ScrollTop + 1);
        bool fullRegion = ScrollTop == 0 && ScrollBottom == Rows - 1;
        for (int i = 0; i < n; i++)
        {
            var dropped = _lines[ScrollTop];
            if (fullRegion && !Alternate)
            {
                Scrollback.Add(dropped.Compact());
                TrimScrollback();
                _lines.RemoveAt(ScrollTop);
                _lines.Insert(ScrollBottom, new Line(Cols));
            }
            else
            {
                _lines.RemoveAt(ScrollTop);
                _lines.Insert(ScrollBottom, new Line(Cols));
            }
        }
        Touch();
    }

    public void ScrollDown(int n)
    {
        n = Math.Min(n, ScrollBottom - ScrollTop + 1);
        for (int i = 0; i < n; i++)
        {
            // The region's bottom row is discarded and a blank row enters at ScrollTop.
            _lines.RemoveAt(ScrollBottom);
            _lines.Insert(ScrollTop, new Line(Cols));
        }
        Touch();
    }

    public void EraseInLine(int mode, TermColor bg)
    {
        var cells = _lines[CursorY].Cells;
        // Mode 0 clears from the cursor to the end, 1 from the start to the cursor, 2 the whole
        // line; any other value clears only the cursor cell.
        int from = mode == 1 ? 0 : CursorX;
        int to = mode == 0 ? Cols - 1 : CursorX;
        if (mode == 2) { from = 0; to = Cols - 1; }
        for (int x = from; x <= to && x < Cols; x++) cells[x].Clear(bg);
        // The soft-wrap mark is dropped only when the erase covers column 0 through the end: mode
        // 2, or mode 0 with the cursor at column 0.
        if (mode == 2 || (mode == 0 && from == 0)) _lines[CursorY].Wrapped = false;
        Touch();
    }

    public void EraseInDisplay(int mode, TermColor bg)
    {
        // Mode 3 also empties scrollback without changing Evicted; any other unknown mode only
        // bumps Revision.
        if (mode == 0) { EraseInLine(0, bg); for (int y = CursorY + 1; y < Rows; y++) ClearLine(y, bg); }
        else if (mode == 1) { EraseInLine(1, bg); for (int y = 0; y < CursorY; y++) ClearLine(y, bg); }
        else if (mode == 2 || mode == 3)
        {
            for (int y = 0; y < Rows; y++) ClearLine(y, bg);
            if (mode == 3) Scrollback.Clear();
        }
        Touch();
    }

    private void ClearLine(int y, TermColor bg)
    {
        var l = _lines[y];
        l.Wrapped = false;
        for (int x = 0; x < Cols; x++) l.Cells[x].Clear(bg);
    }

    public void InsertLines(int n, TermColor bg)
    {
        // A cursor outside the scroll region makes this a no-op. Rows from the cursor down shift
        // toward ScrollBottom, and rows pushed past it are lost.
        if (CursorY < ScrollTop || CursorY > ScrollBottom) return;
        n = Math.Min(n, ScrollBottom - CursorY + 1);
        for (int i = 0; i < n; i++)
        {
            _lines.RemoveAt(ScrollBottom);
            _lines.Insert(CursorY, new Line(Cols));
        }
        Touch();
    }

    public void DeleteLines(int n, TermColor bg)
    {
        if (CursorY < ScrollTop || CursorY > ScrollBottom) return;
        n = Math.Min(n, ScrollBottom - CursorY + 1);
        for (int i = 0; i < n; i++)
        {
            // Rows below the cursor shift up within the region, and blanks fill in at
            // ScrollBottom.
            _lines.RemoveAt(CursorY);
            _lines.Insert(ScrollBottom, new Line(Cols));
        }
        Touch();
    }

    public void InsertChars(int n, TermColor bg)
    {
        var cells = _lines[CursorY].Cells;
        n = Math.Min(n, Cols - CursorX);
        // Copies right to left so no source cell is overwritten before it moves. Example: Cols 10,
        // CursorX 2, n 3: cells 2..6 move to 5..9, old 7..9 are lost, and 2..4 are cleared.
        for (int x = Cols - 1; x >= CursorX + n; x--) cells[x] = cells[x - n];
        for (int x = CursorX; x < CursorX + n; x++) cells[x].Clear(bg);
        Touch();
    }

    public void DeleteChars(int n, TermColor bg)
    {
        var cells = _lines[CursorY].Cells;
        n = Math.Min(n, Cols - CursorX);
        // Copies left to right for the same reason, then clears the n vacated cells at the right
        // edge.
        for (int x = CursorX; x < Cols - n; x++) cells[x] = cells[x + n];
        for (int x = Cols - n; x < Cols; x++) cells[x].Clear(bg);
        Touch();
    }

    public void EraseChars(int n, TermColor bg)
    {
        var cells = _lines[CursorY].Cells;
        // Clears in place without shifting, stopping at the right edge.
        for (int x = CursorX; x < Math.Min(Cols, CursorX + n); x++) cells[x].Clear(bg);
        Touch();
    }

    public void SwitchAlternate(bool on, TermColor bg)
    {
        // The alternate screen is wiped on each entry, while the main screen is left as it was, so
        // leaving restores it. The cursor is not saved.
        if (on == Alternate) return;
        Alternate = on;
        _lines = on ? _altLines : _mainLines;
        if (on) foreach (var l in _altLines) { l.Wrapped = false; for (int x = 0; x < l.Cells.Length; x++) l.Cells[x].Clear(bg); }
        Touch();
    }

    public void Resize(int cols, int rows, TermColor bg)
    {
        cols = Math.Max(1, cols); rows = Math.Max(1, rows);
        if (cols == Cols && rows == Rows) return;

        // Scrollback lines are only narrowed here; AdjustHeight resizes any line it pulls back
        // onto the screen.
        if (cols != Cols)
        {
            foreach (var l in _mainLines) l.Resize(cols, bg);
            foreach (var l in _altLines) l.Resize(cols, bg);
            foreach (var l in Scrollback)
                if (l.Cells.Length > cols) l.Resize(cols, bg);
        }
        // Set before AdjustHeight, because the new and restored lines there take their width from
        // Cols.
        Cols = cols;

        // Heights: shrink from the top into scrollback; grow pulling from scrollback.
        AdjustHeight(_mainLines, rows, bg, useScrollback: !Alternate, moveCursor: !Alternate);
        // The alternate screen never exchanges lines with scrollback.
        AdjustHeight(_altLines, rows, bg, useScrollback: false, moveCursor: Alternate);
        Rows = rows;
        ScrollTop = 0; ScrollBottom = rows - 1;
        CursorX = Math.Clamp(CursorX, 0, cols - 1);
        // Clamped after AdjustHeight has shifted the cursor to follow its content.
        CursorY = Math.Clamp(CursorY, 0, rows - 1);
        _pendingWrap = false;
        Touch();
    }

    private void AdjustHeight(List<Line> lines, int rows, TermColor bg, bool useScrollback, bool moveCursor)
    {
        // Example: shrinking the main screen from 24 to 20 rows sends its top 4 rows to scrollback
        // and moves the cursor up 4, not past row 0.
        while (lines.Count > rows)
        {
            if (useScrollback) { Scrollback.Add(lines[0].Compact()); TrimScrollback(); }
            lines.RemoveAt(0);
            if (moveCursor && CursorY > 0) CursorY--;
        }
        while (lines.Count < rows)
        {
            // Growing restores the newest scrollback lines above the screen and moves the cursor
            // down to stay on the same content; without scrollback, blanks go at the bottom.
            if (useScrollback && Scrollback.Count > 0)
            {
                var l = Scrollback[^1]; l.Resize(Cols, bg);
                lines.Insert(0, l);
                Scrollback.RemoveAt(Scrollback.Count - 1);
                if (moveCursor) CursorY++;
            }
            else lines.Add(new Line(Cols));
        }
    }

    /// <summary>Plain text of a line (for copy). Trims trailing blanks.</summary>
    public string LineText(Line line)
    {
        var sb = new StringBuilder();
        // The rightmost cell with text or a non-default background sets the end, so coloured
        // blanks survive while plain trailing blanks are trimmed.
        int last = -1;
        for (int x = 0; x < line.Cells.Length; x++)
            if (!string.IsNullOrEmpty(line.Cells[x].Text) || line.Cells[x].Bg.Kind != TermColorKind.Default) last = x;
        for (int x = 0; x <= last; x++)
        {
            // The right half of a wide glyph is skipped because its text lives in the left cell;
            // other null cells become spaces.
            if ((line.Cells[x].Flags & CellFlags.WideRight) != 0) continue;
            sb.Append(line.Cells[x].Text ?? " ");
        }
        return sb.ToString();
    }

    public void ResetWrapPending() => _pendingWrap = false;
}
