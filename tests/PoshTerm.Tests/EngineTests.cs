/*
 * The tests feed shell-style UTF-8 bytes through VtParser into a small TerminalBuffer. They then
 * read back row text, cells, cursor, scrollback, modes, replies and events.
 */
using System.Text;
using PoshTerm.Terminal;
using Xunit;

namespace PoshTerm.Tests;

/// <summary>Shell output fed through VtParser into TerminalBuffer, as TerminalView joins them.</summary>
public class EngineTests
{
    /// <summary>
    /// 20 columns by 5 rows; the wrap, clamp and scroll expectations below depend on these sizes.
    /// </summary>
    private readonly TerminalBuffer _b = new(20, 5, 100);
    private readonly VtParser _p;

    public EngineTests() => _p = new VtParser(_b);

    /// <summary>
    /// Bytes, not text, so the parser does its own UTF-8 decoding.
    /// </summary>
    private void Feed(string s) => _p.Feed(Encoding.UTF8.GetBytes(s));
    /// <summary>
    /// Trailing unstyled blank cells are left out, so a short row reads as just its text.
    /// </summary>
    private string Row(int y) => _b.LineText(_b.LineAt(y));

    [Fact]
    public void TextWrapsSoftlyAtTheRightEdge()
    {
        // Trace: the 25 x's fill row 1 with 20 and mark it Wrapped, the other 5 go on row 2, and
        // the cursor ends at column 5.
        Feed("hello\r\n" + new string('x', 25));
        Assert.Equal("hello", Row(0));
        Assert.Equal(new string('x', 20), Row(1));
        Assert.True(_b.LineAt(1).Wrapped);
        Assert.Equal("xxxxx", Row(2));
        Assert.Equal((5, 2), (_b.CursorX, _b.CursorY));
    }

    [Fact]
    public void UtfSequenceSplitAcrossChunksDecodes()
    {
        var bytes = Encoding.UTF8.GetBytes("é€");
        // é is 2 bytes and € is 3: the first chunk is half of é, the second ends é and starts €,
        // so the parser must carry partial sequences between calls.
        _p.Feed(bytes.AsSpan(0, 1));
        _p.Feed(bytes.AsSpan(1, 3));
        _p.Feed(bytes.AsSpan(4));
        Assert.Equal("é€", Row(0));
    }

    [Fact]
    public void SgrSetsColoursAndAttributes()
    {
        // Trace: 1;4;31 gives bold, underline and palette 1; 38;2 and 48;5 set RGB foreground and
        // indexed background in one sequence; the colon form has an empty colour-space field;
        // 22;24;39;49;97 clears each attribute and sets palette 15; a bare m resets; 4:0 removes
        // only the underline.
        Feed("\x1b[1;4;31mA\x1b[38;2;10;20;30;48;5;200mB\x1b[38:2::1:2:3mC\x1b[22;24;39;49;97mD\x1b[mE\x1b[4:3mF\x1b[1;4:0mG");
        var c = _b.LineAt(0).Cells;
        Assert.Equal(CellFlags.Bold | CellFlags.Underline, c[0].Flags);
        Assert.Equal(TermColor.Palette(1), c[0].Fg);
        Assert.Equal(TermColor.Rgb(10, 20, 30), c[1].Fg);
        Assert.Equal(TermColor.Palette(200), c[1].Bg);
        Assert.Equal(TermColor.Rgb(1, 2, 3), c[2].Fg);
        Assert.Equal(CellFlags.None, c[3].Flags);
        Assert.Equal(TermColor.Palette(15), c[3].Fg);
        Assert.True(c[3].Bg.IsDefault);
        Assert.True(c[4].Fg.IsDefault);
        // A colon sub-parameter picks the underline style and is not read as a code of its own.
        Assert.Equal(CellFlags.Underline, c[5].Flags);
        Assert.Equal(CellFlags.Bold, c[6].Flags);
    }

    [Fact]
    public void CursorMovesAndReportsItsPosition()
    {
        var replies = new List<string>();
        _p.Reply += replies.Add;
        // Trace: 3;5H puts X at row 2, index 4; 2A and 3D move to row 0, column 2; 99;99H clamps
        // to row 4, column 19; after Z the cursor stays on column 19, so the 1-based report is
        // 5;20.
        Feed("\x1b[3;5HX\x1b[2A\x1b[3DY\x1b[99;99HZ\x1b[6n");
        Assert.Equal("    X", Row(2));
        Assert.Equal("  Y", Row(0));
        Assert.Equal("Z", _b.LineAt(4).Cells[19].Text);
        Assert.Equal(["\x1b[5;20R"], replies);
    }

    [Fact]
    public void EraseClearsLineAndDisplayParts()
    {
        // Trace: K on row 1 from column 2 leaves "gh"; 1K on row 0 clears columns 0 to 3
        // inclusive; J from row 2 erases to the end of the screen with a red pen.
        Feed("abcdef\r\nghijkl\r\nmnop\x1b[2;3H\x1b[K\x1b[1;4H\x1b[1K\x1b[3;1H\x1b[41m\x1b[J");
        Assert.Equal("    ef", Row(0));
        Assert.Equal("gh", Row(1));
        // The erased row keeps the pen's background, so its text runs to the edge.
        Assert.Equal(new string(' ', 20), Row(2));
        // With the pen reset, erased cells are plain blanks and read as an empty row.
        Feed("\x1b[m\x1b[2J");
        Assert.Equal("", Row(0));
    }

    [Fact]
    public void ScrollRegionScrollsOnlyItsRows()
    {
        // Rows 2 to 4 form the region: the line feed after c scrolls only them, so a is dropped,
        // and row 5 is outside the region.
        Feed("top\x1b[2;4r\x1b[2;1Ha\r\nb\r\nc\r\nd\x1b[5;1Hbottom");
        Assert.Equal(["top", "b", "c", "d", "bottom"], Enumerable.Range(0, 5).Select(Row));
        // Rows scrolled out of a region below the top row are discarded rather than kept.
        Assert.Empty(_b.Scrollback);
        // ESC M on the region's top row inserts a blank there and pushes d out of the region's
        // bottom.
        Feed("\x1b[2;1H\x1bM");
        Assert.Equal(["top", "", "b", "c", "bottom"], Enumerable.Range(0, 5).Select(Row));
    }

    [Fact]
    public void AlternateScreenKeepsTheMainScreenAndCursor()
    {
        // Leaving the alternate screen brings back the main text, the cursor after "main" and the
        // pen from before the red colour.
        Feed("main\x1b[?1049h\x1b[31mfull screen app\x1b[?1049lX");
        Assert.False(_b.Alternate);
        Assert.Equal("mainX", Row(0));
        Assert.True(_b.LineAt(0).Cells[4].Fg.IsDefault);
    }

    [Fact]
    public void WideCharactersTakeTwoCellsAndWrapWhole()
    {
        // Trace: 中 takes columns 0 and 1, a column 2, the x's columns 3 to 18; only one column is
        // left, so 字 moves whole to row 1.
        Feed("中a" + new string('x', 16) + "字");
        var c = _b.LineAt(0).Cells;
        Assert.Equal(CellFlags.WideLeft, c[0].Flags);
        Assert.Equal(CellFlags.WideRight, c[1].Flags);
        Assert.Equal("中a", Row(0)[..2]);
        Assert.Equal("字", Row(1));
        // A combining mark joins the previous cell's text instead of taking a cell.
        Feed("\u0301");
        Assert.Equal("字\u0301", _b.LineAt(1).Cells[0].Text);
    }

    [Fact]
    public void OscAndBellRaiseTheirEvents()
    {
        var seen = new List<string>();
        _p.TitleChanged += t => seen.Add("title " + t);
        _p.WorkingDirectory += d => seen.Add("cwd " + d);
        _p.Progress += (s, pct) => seen.Add($"progress {s} {pct}");
        _p.ClipboardSet += t => seen.Add("clip " + t);
        _p.Bell += () => seen.Add("bell");
        // BEL and ESC \ both end an OSC; 9;9 takes a quoted path without its quotes; an OSC 52
        // query or bad base64 raises nothing; the last OSC, cut off by ESC, sets no title.
        Feed("\x1b]0;build\x07\x1b]7;file:///tmp/work\x1b\\\x1b]9;4;1;50\x07\x1b]9;9;\"C:\\src\"\x07"
             + "\x1b]52;c;aGk=\x07\x1b]52;c;?\x07\x1b]52;c;***\x07\x07\x1b]0;x\x1b[2Jdone");
        Assert.Equal(["title build", "cwd /tmp/work", "progress 1 50", "cwd C:\\src", "clip hi", "bell"], seen);
        Assert.Equal("done", Row(0).Trim());
    }

    [Fact]
    public void OutputPastTheScreenGoesToScrollbackUpToItsLimit()
    {
        // Trace: 10 lines on 5 rows push out 5; the cap keeps line3 to line5 and evicts 2; the
        // screen starts at line6.
        _b.MaxScrollback = 3;
        Feed(string.Join("\r\n", Enumerable.Range(1, 10).Select(i => "line" + i)));
        Assert.Equal(3, _b.ScrollbackCount);
        Assert.Equal(2, _b.Evicted);
        Assert.Equal("line3", _b.LineText(_b.ViewLine(0)!));
        Assert.Equal("line6", Row(0));
        Feed("\x1b[3J");
        Assert.Equal(0, _b.ScrollbackCount);
    }

    [Fact]
    public void ResizeMovesRowsThroughScrollbackAndKeepsTheCursorOnItsText()
    {
        Feed("a\r\nb\r\nc\r\nd\r\ne");
        // Shrinking to 3 rows sends the top two rows to scrollback so the cursor's row "e" stays
        // on screen; growing back pulls them back out.
        _b.Resize(10, 3, TermColor.Default);
        Assert.Equal(["a", "b"], _b.Scrollback.Select(l => _b.LineText(l)));
        Assert.Equal(("e", 2), (Row(2), _b.CursorY));
        _b.Resize(30, 5, TermColor.Default);
        Assert.Empty(_b.Scrollback);
        Assert.Equal(("a", "e", 4), (Row(0), Row(4), _b.CursorY));
        Assert.Equal(30, _b.LineAt(0).Cells.Length);
    }

    [Fact]
    public void ModesFollowDecSetAndFullResetClearsThem()
    {
        // ?1, 1002, 2004 and 1004 set the modes checked below; 4h is insert mode, so "_" at column
        // 0 pushes "ab" right; 5 SP q sets cursor shape 5.
        Feed("\x1b[?1;1002;1006;2004;1004hab\x1b[4h\x1b[1G_\x1b[5 q");
        Assert.Equal((true, MouseMode.Button, true, true), (_p.ApplicationCursorKeys, _p.MouseMode, _p.BracketedPaste, _p.FocusReporting));
        Assert.Equal("_ab", Row(0));
        Assert.Equal(5, _p.CursorShape);
        // The bytes PaneView.Restart feeds.
        _p.Feed("\u001bc"u8);
        Assert.Equal((false, MouseMode.None, false), (_p.ApplicationCursorKeys, _p.MouseMode, _p.BracketedPaste));
        // Full reset also clears the screen and homes the cursor.
        Assert.Equal(("", 0, 0), (Row(0), _b.CursorX, _b.CursorY));
    }
}
