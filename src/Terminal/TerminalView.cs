/*
 * Turns a child console program's output bytes into a drawn character grid, and turns mouse and
 * keyboard input back into bytes for that program. Output chunks from any thread are queued and
 * then drained on the UI thread into the parser, which updates the buffer. Each composition frame
 * repaints only when something is invalidated or the buffer revision changes. Rendering,
 * selection, find and link hover all address rows by a view index, so scroll offset, evictions and
 * resizes must keep those anchors in step. Outgoing bytes, title, bell, progress, directory and
 * activity changes leave through events that the host subscribes to.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PoshTerm.Config;

namespace PoshTerm.Terminal;

// Render path: the buffer is snapshotted into Cell[] rows; draw as many rows as fit in the view with
// pixel-snapped cell borders and batched background rectangles; glyph runs per flag/color group.
public sealed class TerminalView : FrameworkElement
{
    // ---------- terminal ----------
    public TerminalBuffer Buffer { get; private set; }
    public VtParser Parser { get; private set; }
    /// <summary>
    /// Added to the look's font size the next time ApplyLook runs; changing it alone does not
    /// re-measure cells.
    /// </summary>
    public double FontSizeAdjust { get; set; } = 0;
    public int Cols => Buffer.Cols;
    public int Rows => Buffer.Rows;
    public double CellWidth => _cellW;
    public double CellHeight => _cellH;
    /// <summary>
    /// _viewOffset counts rows scrolled up from the live screen, from 0 to ScrollbackCount.
    /// </summary>
    public bool IsAtBottom => _viewOffset == 0;

    /// <summary>
    /// Raised by UpdateGrid with the new column and row counts, only when the grid shape actually
    /// changes.
    /// </summary>
    public event Action<int, int>? GridResized;
    /// <summary>
    /// Carries every byte sequence meant for the child: typed text, encoded keys, pastes, mouse and
    /// focus reports, and parser replies.
    /// </summary>
    public event Action<byte[]>? SendToChild;
    public event Action<string>? TitleChanged;
    public event Action? BellRang;
    public event Action<int, int>? ProgressChanged;
    public event Action<string>? CwdChanged;
    /// <summary>
    /// Raised once at the end of every Drain pass, even when that pass fed no chunk.
    /// </summary>
    public event Action? OutputActivity;

    // ---------- themes ----------
    Look _look = Look.Defaults();
    /// <summary>
    /// Used until the host calls ApplyLook with its own scheme.
    /// </summary>
    ColorScheme _scheme = BuiltInSchemes.All[0];
    Brush[] _palette = new Brush[256];
    /// <summary>
    /// Rebuilt by BuildPalette in step with _palette, so index i in both holds the same colour.
    /// </summary>
    Color[] _paletteColors = new Color[256]; // same brushes, resolved as Color for per-cell use
    /// <summary>
    /// Keyed by packed ARGB, so each distinct colour gets one frozen brush; cleared on every
    /// palette rebuild.
    /// </summary>
    readonly Dictionary<uint, Brush> _brushCache = new();
    /// <summary>
    /// Keyed by weight, bold and italic; cleared by ApplyLook because entries are tied to the
    /// current font family.
    /// </summary>
    readonly Dictionary<(int w, bool b, bool i), Typeface> _typefaces = new();
    FontFamily _family = new("Consolas");
    double _fontSize = 14;
    double _cellW = 8, _cellH = 16;
    /// <summary>
    /// _baseline is the offset that centres the text box vertically in a cell; _ftBaseline is the
    /// distance from the top of that box to the glyph baseline.
    /// </summary>
    double _baseline = 12, _ftBaseline = 12;
    double _padding = 8;
    bool _cursorOn = true;
    /// <summary>
    /// Each tick flips _cursorOn and asks for a repaint, so the cursor is shown for 530 ms and
    /// hidden for 530 ms.
    /// </summary>
    readonly DispatcherTimer _blink = new() { Interval = TimeSpan.FromMilliseconds(530) };

    // ---------- dirty tracking ----------
    long _lastRevision = -1;
    /// <summary>
    /// Together with _lastRevision, this decides in OnFrame whether a repaint is needed; starting
    /// true gives the first frame a paint.
    /// </summary>
    bool _dirty = true;

    // ---------- output pipeline ----------
    readonly ConcurrentQueue<byte[]> _incoming = new();
    /// <summary>
    /// 0 or 1, swapped with Interlocked so that at most one Drain is queued on the dispatcher at a
    /// time, whatever the number of producer threads.
    /// </summary>
    int _drainScheduled;

    /// <summary>
    /// Starts with an 80x24 grid and 10,000 scrollback rows; UpdateGrid and ApplyLook replace these
    /// once the element has a size and a look.
    /// </summary>
    public TerminalView()
    {
        Buffer = new TerminalBuffer(80, 24, 10_000);
        Parser = new VtParser(Buffer);
        WireParser();

        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);

        // Any output, focus gain or keystroke sets _cursorOn to true, so the cursor reappears
        // solid right after activity.
        _blink.Tick += (_, _) => { _cursorOn = !_cursorOn; Invalidate(); };
        // The frame hook is attached only while the element is loaded, so an unloaded view does no
        // per-frame work.
        Loaded += (_, _) =>
        {
            if (_look.CursorBlink == true) _blink.Start();
            CompositionTarget.Rendering += OnFrame;
        };
        Unloaded += (_, _) => { _blink.Stop(); CompositionTarget.Rendering -= OnFrame; };
        GotKeyboardFocus += (_, _) => { _cursorOn = true; if (Parser.FocusReporting) SendToChild?.Invoke("\x1b[I"u8.ToArray()); Invalidate(); };
        LostKeyboardFocus += (_, _) => { if (Parser.FocusReporting) SendToChild?.Invoke("\x1b[O"u8.ToArray()); Invalidate(); };

        // Runs the whole theme setup once, so palette, fonts and cell size are valid before the
        // first layout.
        ApplyLook(_look, _scheme);
    }

    /// <summary>
    /// Forwards parser events outward; parser replies are encoded as UTF-8, and clipboard failures
    /// are swallowed so a busy clipboard cannot break parsing.
    /// </summary>
    void WireParser()
    {
        Parser.TitleChanged += t => TitleChanged?.Invoke(t);
        Parser.Bell += () => BellRang?.Invoke();
        Parser.Reply += r => SendToChild?.Invoke(Encoding.UTF8.GetBytes(r));
        Parser.Progress += (s, p) => ProgressChanged?.Invoke(s, p);
        Parser.WorkingDirectory += d => CwdChanged?.Invoke(d);
        Parser.ClipboardSet += t => { try { Clipboard.SetText(t); } catch { } };
    }

    /// <summary>
    /// Can be called from a reader thread. The first length bytes are copied, so the queued chunk
    /// does not depend on what happens to data after the call. Only the caller that flips the flag
    /// from 0 to 1 posts Drain, at Send priority.
    /// </summary>
    public void EnqueueOutput(byte[] data, int length)
    {
        var copy = new byte[length];
        Array.Copy(data, copy, length);
        _incoming.Enqueue(copy);
        if (Interlocked.Exchange(ref _drainScheduled, 1) == 0)
            Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(Drain));
    }

    /// <summary>
    /// Feeds queued chunks to the parser on the UI thread, then keeps the scroll position,
    /// selection and find results pointing at the same content.
    /// </summary>
    void Drain()
    {
        // The budget is charged after each chunk is fed, so one pass can overshoot: with two 200
        // KB chunks, 56 KB remain after the first, so the second is fed too and the pass ends at
        // -144 KB.
        int budget = 256 * 1024;
        // Snapshots taken before parsing; the deltas below tell how much the scrollback grew and
        // how many old rows fell off its front.
        int sb0 = Buffer.ScrollbackCount;
        long ev0 = Buffer.Evicted;
        while (budget > 0 && _incoming.TryDequeue(out var chunk))
        {
            try { Parser.Feed(chunk); } catch (Exception ex) { App.LogError(ex); }
            budget -= chunk.Length;
        }
        long evicted = Buffer.Evicted - ev0;
        // The eviction delta is a long and is clamped so the int arithmetic below cannot overflow.
        int moved = (int)Math.Min(int.MaxValue, evicted);
        if (_viewOffset > 0)
        {
            // keep the same content in view as new lines arrive while scrolled up
            int grew = Buffer.ScrollbackCount - sb0 + moved;
            // With a full scrollback of 1000 rows, 5 new lines evict 5 rows: the count stays at
            // 1000 but grew is 5, so an offset of 10 becomes 15. That keeps view index 1000 - 15 +
            // y equal to the old 990 + y after the 5-row reindex.
            if (grew > 0) _viewOffset = Math.Min(_viewOffset + grew, Buffer.ScrollbackCount);
        }
        // Evictions renumber every view index, so selection and match anchors must move by the
        // same amount.
        if (moved > 0) ShiftViewRows(moved);
        // A smaller scrollback than before can only come from a clear or swap, so the old anchors
        // no longer refer to valid rows.
        if (Buffer.ScrollbackCount < sb0) // buffer replaced/cleared
        {
            _viewOffset = Math.Min(_viewOffset, Buffer.ScrollbackCount);
            ClearSelection();
            ClearFind();
        }
        // The flag is reset before the queue is checked again, so a chunk enqueued during this
        // pass either sees 0 and schedules Drain itself, or is caught here. Leftovers run at
        // Background priority, which lets input and rendering run between passes.
        Interlocked.Exchange(ref _drainScheduled, 0);
        if (!_incoming.IsEmpty && Interlocked.Exchange(ref _drainScheduled, 1) == 0)
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Drain));
        _cursorOn = true;
        OutputActivity?.Invoke();
        Invalidate();
    }

    // ---------- themes ----------
    public void ApplyLook(Look look, ColorScheme scheme)
    {
        _look = look;
        _scheme = scheme;
        _padding = look.Padding ?? 8;
        BuildPalette();

        _family = new FontFamily(string.IsNullOrWhiteSpace(look.FontFamily) ? "Consolas" : look.FontFamily);
        _fontSize = Math.Max(6, (look.FontSize ?? 14) + FontSizeAdjust);
        _typefaces.Clear();
        MeasureCell();

        Buffer.MaxScrollback = Math.Max(100, look.Scrollback ?? 10_000);

        // The timer starts here only if the element is already loaded; otherwise the Loaded
        // handler starts it. When blinking is off, the cursor is forced visible.
        if (look.CursorBlink == true && IsLoaded) _blink.Start(); else { _blink.Stop(); _cursorOn = true; }
        UpdateGrid();
        Invalidate();
    }

    /// <summary>
    /// A colour string that fails to parse shows up as magenta instead of throwing during render.
    /// </summary>
    static Color Hex(string s)
    {
        try { return (Color)ColorConverter.ConvertFromString(s); } catch { return System.Windows.Media.Colors.Magenta; }
    }

    Brush BrushFor(Color c)
    {
        // Packs A, R, G and B into one 32-bit key; for example opaque red gives 0xFFFF0000.
        uint key = (uint)(c.A << 24 | c.R << 16 | c.G << 8 | c.B);
        if (!_brushCache.TryGetValue(key, out var b)) { b = new SolidColorBrush(c); b.Freeze(); _brushCache[key] = b; }
        return b;
    }

    /// <summary>
    /// Fills 256 entries: 0-15 come from the scheme, 16-231 form a 6x6x6 colour cube, and 232-255
    /// form a 24-step gray ramp.
    /// </summary>
    void BuildPalette()
    {
        // Cube levels map 0..5 to 0, 95, 135, 175, 215 and 255.
        byte Lv(int v) => (byte)(v == 0 ? 0 : 55 + v * 40);
        _brushCache.Clear();
        var p16 = _scheme.Palette16();
        for (int i = 0; i < 16; i++) _paletteColors[i] = Hex(p16[i]);
        for (int i = 16; i < 232; i++)
        {
            // Splits the cube index into base-6 digits; index 196 gives k=180, so ri=5, gi=0,
            // bi=0, which is (255,0,0).
            int k = i - 16, ri = k / 36, gi = (k / 6) % 6, bi = k % 6;
            _paletteColors[i] = Color.FromRgb(Lv(ri), Lv(gi), Lv(bi));
        }
        for (int i = 232; i < 256; i++)
        {
            // Grays start at 8 and step by 10, so index 255 is (238,238,238).
            byte v = (byte)(8 + (i - 232) * 10);
            _paletteColors[i] = Color.FromRgb(v, v, v);
        }
        for (int i = 0; i < 256; i++) _palette[i] = BrushFor(_paletteColors[i]);
    }

    /// <summary>
    /// Bold always uses weight 700 and ignores the configured weight; otherwise the look's
    /// FontWeight applies. The typeface is built once per key and then reused.
    /// </summary>
    Typeface Face(bool bold, bool italic)
    {
        int w = bold ? 700 : ParseWeight(_look.FontWeight);
        var k = (w, bold, italic);
        if (!_typefaces.TryGetValue(k, out var tf))
        {
            tf = new Typeface(_family, italic ? FontStyles.Italic : FontStyles.Normal,
                               FontWeight.FromOpenTypeWeight(w), FontStretches.Normal);
            _typefaces[k] = tf;
        }
        return tf;
    }

    /// <summary>
    /// Accepts a few weight names or a number; "250" gives 250, "1200" is clamped to 999, and any
    /// other text falls back to 400.
    /// </summary>
    static int ParseWeight(string? s) => (s ?? "normal").ToLowerInvariant() switch
    {
        "normal" or "regular" => 400,
        "bold" => 700,
        "light" => 300,
        "semibold" => 600,
        "thin" => 100,
        var v when int.TryParse(v, out int n) => Math.Clamp(n, 1, 999),
        _ => 400,
    };

    /// <summary>
    /// Device pixels per DIP for this element, for example 1.25 at 120 DPI.
    /// </summary>
    double Dpi => VisualTreeHelper.GetDpi(this).PixelsPerDip;

    /// <summary>
    /// Averages the advance of ten M glyphs to get the column width, then snaps width and height to
    /// whole device pixels. For example, 7.7 DIP at 1.25 is 9.625 px, which rounds to 10 px and so
    /// 8.0 DIP. Line height uses a ceiling, so 16 DIP x 1.2 at 1.0 becomes 20, with _baseline = 2.
    /// </summary>
    void MeasureCell()
    {
        var ft = new FormattedText("MMMMMMMMMM", CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, Face(false, false), _fontSize, Brushes.White, Dpi);
        double w = ft.WidthIncludingTrailingWhitespace / 10.0 + (_look.LetterSpacing ?? 0);
        double dpi = Dpi;
        _cellW = Math.Max(1, Math.Round(w * dpi) / dpi);                        // snap to device pixels
        _cellH = Math.Max(1, Math.Ceiling(ft.Height * (_look.LineHeight ?? 1.0) * dpi) / dpi);
        _baseline = (_cellH - ft.Height) / 2;
        _ftBaseline = ft.Baseline;
    }

    /// <summary>
    /// Claims all available space; when a parent offers unlimited space, it falls back to 640x400.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 640 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? 400 : availableSize.Height);

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        UpdateGrid();
    }

    /// <summary>
    /// Pixel snapping depends on DPI, so the cell size and the grid are recomputed when the window
    /// moves to a monitor with a different scale.
    /// </summary>
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        MeasureCell();
        UpdateGrid();
        Invalidate();
    }

    /// <summary>
    /// Derives columns and rows from the space inside the padding; for example 800 wide with 8
    /// padding and 8-wide cells gives (800-16)/8 = 98 columns. At least 2 columns and 1 row are
    /// kept, and nothing happens when the shape is unchanged or the element has no size yet.
    /// </summary>
    public void UpdateGrid()
    {
        if (ActualWidth < 1 || ActualHeight < 1) return;
        int cols = Math.Max(2, (int)((ActualWidth - _padding * 2) / _cellW));
        int rows = Math.Max(1, (int)((ActualHeight - _padding * 2) / _cellH));
        if (cols == Buffer.Cols && rows == Buffer.Rows) return;
        Buffer.Resize(cols, rows, TermColor.Default);
        // A resize can shrink the scrollback, so the offset is clamped back into range.
        _viewOffset = Math.Min(_viewOffset, Buffer.ScrollbackCount);
        ClearSelection(); // anchored at old shape
        GridResized?.Invoke(cols, rows);
        Invalidate();
    }

    // ---------- rendering ----------
    int _viewOffset;

    /// <summary>
    /// Only sets a flag; the actual repaint waits for the next OnFrame, so many calls in one frame
    /// cause one render.
    /// </summary>
    public void Invalidate() => _dirty = true;

    /// <summary>
    /// Runs once per composition frame. The buffer revision is checked too, so changes made through
    /// the parser repaint even without an Invalidate call.
    /// </summary>
    void OnFrame(object? s, EventArgs e)
    {
        if (!_dirty && _lastRevision == Buffer.Revision) return;
        _dirty = false;
        _lastRevision = Buffer.Revision;
        InvalidateVisual();
    }

    public void ScrollLines(int n)
    {
        _viewOffset = Math.Clamp(_viewOffset + n, 0, Buffer.ScrollbackCount);
        Invalidate();
    }

    /// <summary>
    /// A page is one row less than the screen, so one line of context stays visible; a 1-row grid
    /// still scrolls by 1.
    /// </summary>
    public void ScrollPages(int n) => ScrollLines(n * Math.Max(1, Buffer.Rows - 1));

    /// <summary>
    /// The largest offset puts the oldest scrollback row at the top of the view.
    /// </summary>
    public void ScrollToTop() { _viewOffset = Buffer.ScrollbackCount; Invalidate(); }

    public void ScrollToBottom()
    {
        _viewOffset = 0;
        Invalidate();
    }

    /// <summary>
    /// View index 0 is the oldest scrollback row and live screen row y is at ScrollbackCount + y;
    /// with 500 scrollback rows and an offset of 10, screen row 0 shows index 490.
    /// </summary>
    int ViewIndexOf(int y) => Buffer.ScrollbackCount - _viewOffset + y;

    /// <summary>
    /// Kind Default uses the scheme default, kind Indexed uses the 256-entry palette, and any other
    /// kind is direct RGB.
    /// </summary>
    Color ResolveFg(TermColor c, CellFlags f) => c.Kind switch
    {
        TermColorKind.Default => Hex(_scheme.Foreground),
        TermColorKind.Indexed => _paletteColors[c.Index],
        _ => Color.FromRgb(c.R, c.G, c.B),
    };
    Color ResolveBg(TermColor c) => c.Kind switch
    {
        TermColorKind.Default => Hex(_scheme.Background),
        TermColorKind.Indexed => _paletteColors[c.Index],
        _ => Color.FromRgb(c.R, c.G, c.B),
    };

    /// <summary>
    /// Drawing order per row is backgrounds, find highlights, selection, text and link underline,
    /// so highlights tint the cell but text stays on top; the cursor is drawn last over everything.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        // A transparent fill over the whole area makes empty parts of the view receive mouse hits.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        if (Buffer.Cols < 1) return;

        // Scheme defaults and highlight brushes are resolved once per render instead of once per
        // cell.
        double dpi = Dpi;
        var fgDef = Hex(_scheme.Foreground);
        var bgDef = Hex(_scheme.Background);
        var selBrush = BrushFor(SelectionColor());
        var findBrush = BrushFor(Color.FromArgb(110, 255, 210, 60));
        var findCur = BrushFor(Color.FromArgb(190, 255, 150, 0));
        // Global reverse video is XORed with each cell's Inverse flag inside Colors.
        bool reverse = Parser.ReverseVideo;
        var run = new StringBuilder();

        for (int y = 0; y < Buffer.Rows; y++)
        {
            int vi = ViewIndexOf(y);
            var line = Buffer.ViewLine(vi);
            // A null row is skipped, leaving that band empty.
            if (line == null) continue;
            double top = _padding + y * _cellH;
            var cells = line.Cells;
            int n = Math.Min(cells.Length, Buffer.Cols);

            // background batches (pixel-snapped borders, 0.5px overlap to kill seams)
            int runStart = 0;
            // Neighbouring cells with the same resolved background share one rectangle; default
            // backgrounds resolve to null and are not drawn. The extra 0.5 px width overlaps the
            // next run so no seam shows between rectangles.
            while (runStart < n)
            {
                var c0 = cells[runStart];
                var (_, bg0, _) = Colors(c0, fgDef, bgDef, reverse);
                bool draw = bg0 != null;
                int runEnd = runStart + 1;
                while (runEnd < n)
                {
                    var (_, bgn, _) = Colors(cells[runEnd], fgDef, bgDef, reverse);
                    if (bgn != bg0) break;
                    runEnd++;
                }
                if (draw)
                    dc.DrawRectangle(BrushFor(bg0!.Value), null,
                        new Rect(_padding + runStart * _cellW, top, (runEnd - runStart) * _cellW + 0.5, _cellH));
                runStart = runEnd;
            }

            DrawMatchesForRow(dc, vi, top, findBrush, findCur);
            DrawSelectionForRow(dc, vi, top, Buffer.Cols, selBrush);

            // text runs: same colors/flags; wide glyphs drawn at natural width
            int i = 0;
            // Right halves of wide characters, blanks, cells with no text and invisible cells
            // start no run.
            while (i < n)
            {
                var c0 = cells[i];
                if ((c0.Flags & CellFlags.WideRight) != 0 || c0.Text is null || c0.Text == " " || (c0.Flags & CellFlags.Invisible) != 0)
                { i++; continue; }
                var (fg0, _, inv0) = Colors(c0, fgDef, bgDef, reverse);
                // The wide-character bits are masked out so they do not split otherwise identical
                // runs.
                var k0 = c0.Flags & ~(CellFlags.WideRight | CellFlags.WideLeft);
                // Printable ASCII cells are batched into one glyph run; any other cell is drawn
                // alone.
                bool ascii0 = c0.Text.Length == 1 && c0.Text[0] >= ' ' && c0.Text[0] < 127;

                int start = i;
                run.Clear();
                if (ascii0)
                {
                    while (i < n)
                    {
                        var c = cells[i];
                        bool ascii = c.Text != null && c.Text.Length == 1 && c.Text[0] >= ' ' && c.Text[0] < 127;
                        // The run stops at non-ASCII text, a wide right half, a style or colour
                        // change on a cell with text, or an invisible cell. Cells with null text
                        // do not stop it and are added as spaces, so "ab", null, "c" in one style
                        // draws as one run "ab c".
                        if (!ascii && (c.Text != null || (c.Flags & CellFlags.WideRight) != 0) || (c.Flags & ~(CellFlags.WideRight | CellFlags.WideLeft)) != k0 && c.Text != null || c.Text != null && Colors(c, fgDef, bgDef, reverse).Item1 != fg0 || (c.Flags & CellFlags.Invisible) != 0)
                            break;
                        run.Append(c.Text ?? " ");
                        i++;
                    }
                    // Trailing spaces are trimmed, so blank cells at the end of a run send no
                    // glyphs.
                    DrawText(dc, run.ToString().TrimEnd(), fg0, c0.Flags, _padding + start * _cellW, top, dpi);
                }
                else
                {
                    // Non-ASCII text such as a wide character is drawn at its natural width,
                    // starting at its own cell.
                    DrawText(dc, c0.Text, fg0, c0.Flags, _padding + i * _cellW, top, dpi);
                    i++;
                }

                // Overline is drawn only for ASCII runs, across every cell the run took in,
                // including null-text cells.
                if ((c0.Flags & CellFlags.Overline) != 0 && ascii0)
                    dc.DrawRectangle(BrushFor(fg0), null,
                        new Rect(_padding + start * _cellW, top, (i - start) * _cellW, 1));
            }
            DrawLinkUnderline(dc, vi, top);
        }

        DrawCursor(dc, fgDef);
    }

    (Color fg, Color? bg, bool inverse) Colors(Cell c, Color fgDef, Color bgDef, bool reverseAll)
    {
        // Returns a null background when the cell uses the default and is not inverted, which
        // tells OnRender to skip drawing it.
        bool inv = ((c.Flags & CellFlags.Inverse) != 0) ^ reverseAll;
        Color fg = c.Fg.Kind == TermColorKind.Default ? fgDef : ResolveFg(c.Fg, c.Flags);
        Color? bg = c.Bg.Kind == TermColorKind.Default ? null : ResolveBg(c.Bg);
        // Faint text keeps its colour with alpha 150.
        if ((c.Flags & CellFlags.Faint) != 0) fg = Color.FromArgb(150, fg.R, fg.G, fg.B);
        // When inverted, the default background stands in for a missing one, and both colours come
        // back fully opaque, so faint alpha does not survive inversion.
        if (inv)
        {
            var f = fg;
            var b = bg ?? bgDef;
            fg = Color.FromRgb(b.R, b.G, b.B);
            bg = Color.FromRgb(f.R, f.G, f.B);
        }
        return (fg, bg, inv);
    }

    // Build the GlyphRun directly with one cell width per glyph so text stays on the cell grid.
    bool TryGlyphRun(DrawingContext dc, string text, Color fg, CellFlags flags, double x, double top, double dpi)
    {
        // Builds the glyph run with every advance equal to _cellW, so each character starts
        // exactly on its cell border whatever the font's own widths. Returns false when the face
        // has no glyph typeface or lacks any character, so the caller can fall back.
        var tf = Face((flags & CellFlags.Bold) != 0, (flags & CellFlags.Italic) != 0);
        if (!tf.TryGetGlyphTypeface(out var gtf)) return false;
        var glyphs = new ushort[text.Length];
        var advances = new double[text.Length];
        for (int i = 0; i < text.Length; i++)
        {
            if (!gtf.CharacterToGlyphMap.TryGetValue(text[i], out var g)) return false;
            glyphs[i] = g;
            advances[i] = _cellW;
        }
        // The cell top plus the centring offset plus the font's own baseline gives the pen
        // position for glyphs.
        double baseY = top + _baseline + _ftBaseline;
        var brush = BrushFor(fg);
        var run = new GlyphRun(gtf, 0, false, _fontSize, (float)dpi,
                               glyphs, new Point(x, baseY), advances, null, null, null, null, null, null);
        dc.DrawGlyphRun(brush, run);

        double w = text.Length * _cellW;
        if ((flags & (CellFlags.Underline | CellFlags.DoubleUnderline)) != 0)
        {
            dc.DrawRectangle(brush, null, new Rect(x, baseY + 1.5, w, 1));
            if ((flags & CellFlags.DoubleUnderline) != 0) dc.DrawRectangle(brush, null, new Rect(x, baseY + 3.5, w, 1));
        }
        if ((flags & CellFlags.Strikethrough) != 0)
            dc.DrawRectangle(brush, null, new Rect(x, baseY - _fontSize * 0.3, w, 1));
        return true;
    }

    /// <summary>
    /// The cell-aligned glyph path is tried only for all-printable-ASCII text; anything else, or a
    /// failed glyph lookup, is drawn as FormattedText at natural width with WPF decorations.
    /// </summary>
    void DrawText(DrawingContext dc, string text, Color fg, CellFlags flags, double x, double top, double dpi)
    {
        if (text.Length == 0) return;
        if (text.All(c => c >= ' ' && c < 127) && TryGlyphRun(dc, text, fg, flags, x, top, dpi)) return;

        var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            Face((flags & CellFlags.Bold) != 0, (flags & CellFlags.Italic) != 0), _fontSize, BrushFor(fg), dpi);
        var decs = new TextDecorationCollection();
        if ((flags & (CellFlags.Underline | CellFlags.DoubleUnderline)) != 0)
            foreach (var d in TextDecorations.Underline) decs.Add(d);
        if ((flags & CellFlags.Strikethrough) != 0)
            foreach (var d in TextDecorations.Strikethrough) decs.Add(d);
        if (decs.Count > 0) ft.SetTextDecorations(decs);
        // FormattedText is placed by the top of its box, so only the centring offset is added, not
        // the baseline.
        dc.DrawText(ft, new Point(x, top + _baseline));
    }

    /// <summary>
    /// No cursor is drawn while scrolled into history or when the buffer hides it.
    /// </summary>
    void DrawCursor(DrawingContext dc, Color fgDefault)
    {
        if (!Buffer.CursorVisible || _viewOffset > 0) return;
        double cx = _padding + Buffer.CursorX * _cellW;
        double cy = _padding + Buffer.CursorY * _cellH;
        var cColor = _scheme.CursorColor is { } cc ? Hex(cc) : fgDefault;
        var brush = BrushFor(cColor);

        // Without keyboard focus, a 1 px hollow outline is shown and blinking is ignored, so the
        // unfocused cursor never disappears.
        if (!IsKeyboardFocused)
        {
            dc.DrawRectangle(null, new Pen(brush, 1), new Rect(cx + 0.5, cy + 0.5, _cellW - 1, _cellH - 1));
            return;
        }
        if (_look.CursorBlink == true && !_cursorOn) return;

        // Parser.CursorShape values 1-6 pick block, underline or bar in pairs; any other value
        // falls back to the look's CursorStyle and then to bar.
        string shape = Parser.CursorShape switch { 1 or 2 => "block", 3 or 4 => "underline", 5 or 6 => "bar", _ => _look.CursorStyle ?? "bar" };
        switch (shape)
        {
            case "block":
                dc.DrawRectangle(WithOpacity(brush, 0.8), null, new Rect(cx, cy, _cellW, _cellH));
                // The cursor position is clamped into the grid before indexing the screen row, so
                // the lookup stays in bounds. The character under a block cursor is redrawn in the
                // background colour so it stays readable.
                var cell = Buffer.LineAt(Math.Min(Buffer.CursorY, Buffer.Rows - 1)).Cells[Math.Min(Buffer.CursorX, Buffer.Cols - 1)];
                if (cell.Text is { Length: > 0 } t && t != " " && (cell.Flags & CellFlags.WideRight) == 0)
                    DrawText(dc, t, Hex(_scheme.Background), cell.Flags, cx, cy, Dpi);
                break;
            case "underline":
                dc.DrawRectangle(brush, null, new Rect(cx, cy + _cellH - 2, _cellW, 2));
                break;
            default: // bar
                dc.DrawRectangle(brush, null, new Rect(cx, cy, 2, _cellH));
                break;
        }
    }

    /// <summary>
    /// Rebuilds a solid brush at the given opacity through the cache, so 0.8 gives alpha 204; other
    /// brush types are returned unchanged.
    /// </summary>
    Brush WithOpacity(Brush b, double opacity)
    {
        if (b is SolidColorBrush s)
        {
            var c = s.Color;
            return BrushFor(Color.FromArgb((byte)(255 * opacity), c.R, c.G, c.B));
        }
        return b;
    }

    /// <summary>
    /// The scheme's selection colour gets alpha 170; without one, the foreground at alpha 80 is
    /// used instead.
    /// </summary>
    Color SelectionColor()
    {
        if (_scheme.SelectionBackground is { } s)
        {
            var c = Hex(s);
            return Color.FromArgb(170, c.R, c.G, c.B);
        }
        var fg = Hex(_scheme.Foreground);
        return Color.FromArgb(80, fg.R, fg.G, fg.B);
    }

    // ---------- selection ----------
    bool _selecting;
    (int, int) _selAnchor, _selActive; // (viewIndex, col)
    /// <summary>
    /// Anchor and active ends are (view index, column); the column is an exclusive end and may
    /// equal Cols.
    /// </summary>
    bool _hasSelection;
    /// <summary>
    /// Counts rapid clicks at nearly the same spot: 1 places a caret, 2 selects a word and 3
    /// selects a line.
    /// </summary>
    int _clickCount;
    DateTime _lastClick;
    Point _lastClickPos;
    // ---------- mouse reporting ----------
    int _reportingButton = -1; // while a report-mode drag is in flight
    /// <summary>
    /// Keeps wheel delta that is not yet a full 120-unit notch, so high-resolution wheels add up
    /// across events.
    /// </summary>
    int _wheelAccum;

    /// <summary>
    /// A selection whose two ends are equal counts as none.
    /// </summary>
    public bool HasSelection => _hasSelection && _selAnchor != _selActive;
    public void ClearSelection() { if (_hasSelection) { _hasSelection = false; Invalidate(); } }

    // view rows reindex when scrollback evicts rows; selection/find anchors must follow or they land on drifted content
    void ShiftViewRows(int n)
    {
        if (_hasSelection)
        {
            _selAnchor.Item1 -= n; _selActive.Item1 -= n;
            if (_selAnchor.Item1 < 0 && _selActive.Item1 < 0) _hasSelection = false;
            else
            {
                if (_selAnchor.Item1 < 0) _selAnchor = (0, 0);
                if (_selActive.Item1 < 0) _selActive = (0, 0);
            }
        }
        if (_matches.Count > 0)
        {
            // Matches are kept in ascending row order, so the ones that scrolled off form a
            // prefix; it is removed and the current index moves back by the same count, staying at
            // 0 or more.
            int drop = _matches.FindIndex(m => m.vi - n >= 0);
            if (drop < 0) drop = _matches.Count;
            _matches.RemoveRange(0, drop);
            for (int i = 0; i < _matches.Count; i++) { var m = _matches[i]; _matches[i] = (m.vi - n, m.c0, m.c1); }
            _matchIdx = _matches.Count == 0 ? -1 : Math.Max(0, _matchIdx - drop);
        }
        // The hovered link's row index is now stale, so it is simply cleared.
        _hoverLink = null;
    }

    public void SelectAll()
    {
        _selAnchor = (0, 0);
        // Ends at column Cols on the last live row, so the whole final row is included.
        _selActive = (Buffer.ScrollbackCount + Buffer.Rows - 1, Buffer.Cols);
        _hasSelection = true;
        Invalidate();
    }

    ((int, int) start, (int, int) end) SelectionOrdered()
    {
        // Orders the two ends by row and then by column, so a drag upward or leftward still yields
        // start before end.
        var (a, b) = _selAnchor;
        var (c, d) = _selActive;
        bool swap = a > c || (a == c && b > d);
        return swap ? ((c, d), (a, b)) : ((a, b), (c, d));
    }

    void DrawSelectionForRow(DrawingContext dc, int vi, double top, int n, Brush brush)
    {
        if (!HasSelection) return;
        var ((sy, sx), (ey, ex)) = SelectionOrdered();
        if (vi < sy || vi > ey) return;
        // The first row starts at the start column, the last row stops at the end column, and rows
        // in between cover the full width.
        int c0 = vi == sy ? sx : 0;
        int c1 = vi == ey ? ex : n;
        c1 = Math.Min(c1, n);
        if (c1 <= c0) return;
        dc.DrawRectangle(brush, null, new Rect(_padding + c0 * _cellW, top, (c1 - c0) * _cellW, _cellH));
    }

    /// <summary>
    /// Skips right halves so each wide character appears once, and writes empty cells as spaces.
    /// Trailing spaces are trimmed, except on soft-wrapped rows that are not the last, and a
    /// newline is added only after rows that did not wrap. So a long line wrapped over two rows
    /// copies back as one line.
    /// </summary>
    public string GetSelectedText()
    {
        if (!HasSelection) return "";
        var ((sy, sx), (ey, ex)) = SelectionOrdered();
        var sb = new StringBuilder();
        for (int vi = sy; vi <= ey; vi++)
        {
            var line = Buffer.ViewLine(vi);
            if (line is null) continue;
            int c0 = vi == sy ? sx : 0;
            int c1 = vi == ey ? Math.Min(ex, line.Cells.Length) : line.Cells.Length;
            var seg = new StringBuilder();
            for (int i = c0; i < c1 && i < line.Cells.Length; i++)
            {
                var cell = line.Cells[i];
                if ((cell.Flags & CellFlags.WideRight) != 0) continue;
                seg.Append(cell.Text ?? " ");
            }
            string txt = seg.ToString();
            if (!line.Wrapped || vi == ey) txt = txt.TrimEnd();
            sb.Append(txt);
            if (vi < ey && !line.Wrapped) sb.Append('\n');
        }
        return sb.ToString();
    }

    (int vi, int col, int row) HitTest(Point p)
    {
        // Points outside the view clamp to the nearest row, and the column may equal Cols so a
        // drag can reach the end of a row.
        int row = Math.Clamp((int)Math.Floor((p.Y - _padding) / _cellH), 0, Buffer.Rows - 1);
        int col = Math.Clamp((int)Math.Floor((p.X - _padding) / _cellW), 0, Buffer.Cols);
        return (ViewIndexOf(row), col, row);
    }

    /// <summary>
    /// Only the first character of a cell is tested; path and URL punctuation counts as part of a
    /// word, so a double-click takes in a whole path or address.
    /// </summary>
    static bool IsWordChar(string? t) => t is { Length: > 0 } && (char.IsLetterOrDigit(t[0]) || "_-./\\:~@%+=#?&".Contains(t[0]));

    /// <summary>
    /// Grows left and right from the clicked cell while cells are word characters; a non-word cell
    /// is selected on its own, as one column.
    /// </summary>
    void SelectWordAt(int row, int col)
    {
        var line = Buffer.ViewLine(row);
        if (line is null) return;
        // A click past the last cell is moved onto the last cell.
        col = Math.Min(col, line.Cells.Length - 1);
        if (!IsWordChar(line.Cells[col].Text)) { _selAnchor = (row, col); _selActive = (row, col + 1); _hasSelection = true; return; }
        int a = col, b = col;
        while (a > 0 && IsWordChar(line.Cells[a - 1].Text)) a--;
        while (b < line.Cells.Length - 1 && IsWordChar(line.Cells[b + 1].Text)) b++;
        _selAnchor = (row, a); _selActive = (row, b + 1); _hasSelection = true;
    }

    void SelectLineAt(int row)
    {
        _selAnchor = (row, 0); _selActive = (row, Buffer.Cols); _hasSelection = true;
    }

    /// <summary>
    /// Holding Shift bypasses the child's mouse mode, so the user can still select text.
    /// </summary>
    bool MouseReporting => Parser.MouseMode != MouseMode.None && (Keyboard.Modifiers & ModifierKeys.Shift) == 0;

    /// <summary>
    /// Button codes are 0, 1 and 2 for left, middle and right, 3 for motion with no button and
    /// 64/65 for the wheel; Shift, Alt and Ctrl add 4, 8 and 16, and motion adds 32. Ctrl+left at
    /// column 4, row 0 in SGR form sends ESC[&lt;16;5;1M, with m instead of M on release. The
    /// legacy form offsets each value by 32, caps coordinates at 255 and marks release with low
    /// bits 3.
    /// </summary>
    void ReportMouse(int button, int col, int row, bool release, bool motion = false)
    {
        int b = button;
        var mods = Keyboard.Modifiers;
        if ((mods & ModifierKeys.Shift) != 0) b |= 4;
        if ((mods & ModifierKeys.Alt) != 0) b |= 8;
        if ((mods & ModifierKeys.Control) != 0) b |= 16;
        if (motion) b |= 32;
        int x = Math.Clamp(col, 0, Buffer.Cols - 1) + 1, y = Math.Clamp(row, 0, Buffer.Rows - 1) + 1;
        string seq = Parser.MouseSgr ? $"\x1b[<{b};{x};{y}{(release ? 'm' : 'M')}"
                                     : (release ? "\x1b[M" + (char)(32 + ((b & ~3) | 3)) : "\x1b[M" + (char)(32 + b)) + (char)Math.Min(255, 32 + x) + (char)Math.Min(255, 32 + y);
        SendToChild?.Invoke(Encoding.UTF8.GetBytes(seq));
    }

    /// <summary>
    /// Focus is taken first so key input follows the click.
    /// </summary>
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        var p = e.GetPosition(this);
        var (vi, col, row) = HitTest(p);
        // Right clicks are never reported; they fall through and do nothing here. Capturing the
        // mouse lets the release be reported even outside the view.
        if (MouseReporting && e.ChangedButton != MouseButton.Right)
        {
            int b = e.ChangedButton == MouseButton.Left ? 0 : e.ChangedButton == MouseButton.Middle ? 1 : 2;
            ReportMouse(b, Math.Min(col, Buffer.Cols - 1), row, false);
            CaptureMouse(); _reportingButton = b;
            e.Handled = true; return;
        }
        if (e.ChangedButton == MouseButton.Left)
        {
            // Ctrl+click opens the link that UpdateHoverLink is currently showing, instead of
            // starting a selection.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && _hoverLink is { } h)
            {
                OpenLink(h.url);
                e.Handled = true;
                return;
            }
            var now = DateTime.UtcNow;
            // A click within 450 ms and 5 DIP of the last one continues the series; after a triple
            // click the count is held at 3, so further quick clicks keep selecting lines.
            _clickCount = (now - _lastClick).TotalMilliseconds < 450 && (p - _lastClickPos).Length < 5
                        ? _clickCount + 1 : 1;
            _lastClick = now; _lastClickPos = p;
            if (_clickCount == 2) SelectWordAt(vi, col);
            else if (_clickCount >= 3) { SelectLineAt(vi); _clickCount = 3; }
            else { _selAnchor = _selActive = (vi, col); _hasSelection = true; _selecting = true; }
            CaptureMouse();
            Invalidate();
            e.Handled = true;
        }
        else if (e.ChangedButton == MouseButton.Middle)
        {
            // Middle click only asks the host to paste; this view never reads the clipboard
            // itself.
            PasteRequested?.Invoke();
            e.Handled = true;
        }
    }

    public event Action? PasteRequested;
    public event Action? SelectionFinished;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var p = e.GetPosition(this);
        var (vi, col, row) = HitTest(p);
        // While a reported button is held, motion is sent only in Button mode or above.
        if (_reportingButton >= 0 && MouseReporting && Parser.MouseMode >= MouseMode.Button)
        { ReportMouse(_reportingButton, Math.Min(col, Buffer.Cols - 1), row, false, true); return; }
        // In Any mode, motion with no button held is reported with button code 3.
        if (MouseReporting && Parser.MouseMode == MouseMode.Any && _reportingButton < 0)
        { ReportMouse(3, Math.Min(col, Buffer.Cols - 1), row, false, true); return; }
        // Dragging above or below the view scrolls by one line per move event, so holding still
        // outside the edge does not keep scrolling.
        if (_selecting)
        {
            _selActive = (vi, col);
            if (p.Y < 0) ScrollLines(1);
            else if (p.Y > ActualHeight) ScrollLines(-1);
            Invalidate();
        }
        else
        {
            // link hover + pointer
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            // With no selection drag running, hover tracks links, but only while Ctrl is held.
            UpdateHoverLink(vi, col, ctrl);
        }
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        // A reported press always gets a matching release report, even if reporting was turned off
        // in between.
        if (_reportingButton >= 0)
        {
            var (vi, col, row) = HitTest(e.GetPosition(this));
            ReportMouse(_reportingButton, Math.Min(col, Buffer.Cols - 1), row, true);
            _reportingButton = -1; ReleaseMouseCapture(); return;
        }
        // Word and line selections leave _selecting false, so they finish at once; a plain click
        // without movement leaves equal ends and is cleared here.
        if (_selecting || e.ChangedButton == MouseButton.Left)
        {
            bool wasDrag = _selecting;
            _selecting = false;
            ReleaseMouseCapture();
            if (HasSelection) SelectionFinished?.Invoke();
            else if (wasDrag) _hasSelection = false;
            Invalidate();
        }
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        e.Handled = true;
        // Positive deltas scroll up; a 120-unit notch is 3 lines, and a leftover such as 60 waits
        // for the next event.
        _wheelAccum += e.Delta;
        int notches = _wheelAccum / 120;
        if (notches == 0) return;
        _wheelAccum -= notches * 120;
        if (MouseReporting)
        {
            var (vi, col, row) = HitTest(e.GetPosition(this));
            for (int i = 0; i < Math.Abs(notches); i++)
                ReportMouse(notches > 0 ? 64 : 65, col, row, false);
        }
        else if (Buffer.Alternate)
        {
            // Alt-screen app didn't ask for mouse: translate wheel to Up/Down (3 lines each)
            string seq = Parser.ApplicationCursorKeys ? (notches > 0 ? "\x1bOA" : "\x1bOB") : (notches > 0 ? "\x1b[A" : "\x1b[B");
            // Each notch sends three arrow-key presses, in SS3 form when application cursor keys
            // are on.
            for (int i = 0; i < Math.Abs(notches) * 3; i++) SendToChild?.Invoke(Encoding.ASCII.GetBytes(seq));
        }
        else ScrollLines(notches * 3);
    }

    // mouse leaving the window must drop the Ctrl-hover state and restore I-beam
    protected override void OnMouseLeave(MouseEventArgs e)
    {
        // Without this, a hand cursor and underline could stay behind after the pointer leaves.
        base.OnMouseLeave(e);
        if (_hoverLink is not null)
        {
            _hoverLink = null;
            Cursor = Cursors.IBeam;
            Invalidate();
        }
    }

    // ---------- links ----------
    (int vi, int c0, int c1, string url)? _hoverLink;
    /// <summary>
    /// Matches http, https and file URLs up to whitespace, angle brackets or quote characters.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex UrlRe =
        new(@"(https?://[^\s<>""'`]+|file:///[^\s<>""'`]+)", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Looks for a URL under the pointer only while Ctrl is held. Trailing punctuation such as a
    /// closing parenthesis or full stop is trimmed, and the string-index map turns text positions
    /// into cell columns. For a URL covering text 4..20 on a row without wide characters, the link
    /// spans columns 4 to 21, end exclusive.
    /// </summary>
    void UpdateHoverLink(int row, int col, bool ctrl)
    {
        (int vi, int c0, int c1, string url)? hit = null;
        if (ctrl)
        {
            var line = Buffer.ViewLine(row);
            if (line != null)
            {
                // reconstruct row text with cell-index mapping (wide chars occupy 2 cells)
                var (rowText, map) = RowText(line);
                foreach (System.Text.RegularExpressions.Match m in UrlRe.Matches(rowText))
                {
                    string url = m.Value.TrimEnd('.', ',', ';', ':', ')', ']', '}', '!', '?');
                    int c0 = map[m.Index], c1 = map[Math.Min(m.Index + url.Length - 1, map.Length - 1)] + 1;
                    if (col >= c0 && col < c1) { hit = (row, c0, c1, url); break; }
                }
            }
        }
        // Hover state, cursor and repaint change only when the URL or its start column differs, so
        // moving within one link costs nothing.
        if (hit?.url != _hoverLink?.url || hit?.c0 != _hoverLink?.c0)
        {
            _hoverLink = hit;
            Cursor = _hoverLink is null ? Cursors.IBeam : Cursors.Hand;
            Invalidate();
        }
    }

    void DrawLinkUnderline(DrawingContext dc, int vi, double top)
    {
        // Draws a 1 px line two pixels above the cell bottom, across the link's columns, only on
        // the row that holds it.
        if (_hoverLink is not { vi: var rv, c0: var c0, c1: var c1, url: _ }) return;
        if (rv != vi) return;
        // underline in the scheme's bright blue
        var brush = BrushFor(Hex(_scheme.BrightBlue));
        dc.DrawRectangle(brush, null, new Rect(_padding + c0 * _cellW, top + _cellH - 2, (c1 - c0) * _cellW, 1));
    }

    static void OpenLink(string url)
    {
        // Only absolute http, https and file URLs are opened; anything else is ignored.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || (u.Scheme != "http" && u.Scheme != "https" && u.Scheme != "file")) return;
        try
        {
            if (u.IsFile)
            {
                // file links are revealed in Explorer rather than opened with their associated program
                string path = u.LocalPath;
                // The path is passed to explorer inside quotes in the /select argument, so a path
                // that contains a quote is not opened.
                if (path.Contains('"')) return;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = false });
                return;
            }
            // Web links go to the shell's default handler; any failure to start a process is
            // swallowed.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
        }
        catch { }
    }

    (string text, int[] map) RowText(Line line)
    {
        // map[k] holds the cell column of the k-th character; a cell whose text has several
        // characters maps all of them to its own column, and right halves of wide characters add
        // nothing.
        var sb = new StringBuilder();
        var map = new List<int>();
        for (int i = 0; i < line.Cells.Length; i++)
        {
            var c = line.Cells[i];
            if ((c.Flags & CellFlags.WideRight) != 0) continue;
            var t = c.Text ?? " ";
            sb.Append(t);
            for (int k = 0; k < t.Length; k++) map.Add(i);
        }
        return (sb.ToString(), map.ToArray());
    }

    // ---------- find ----------
    readonly List<(int vi, int c0, int c1)> _matches = new();
    /// <summary>
    /// -1 means no current match; otherwise it indexes _matches, which is kept in ascending row
    /// order.
    /// </summary>
    int _matchIdx = -1;
    public int MatchCount => _matches.Count;
    public int CurrentMatch => _matchIdx;

    /// <summary>
    /// Rebuilds all matches over scrollback and screen, stopping at 5000. An invalid regex yields 0
    /// matches, and zero-length regex matches are skipped. Plain search moves past each hit, so
    /// "aa" in "aaaa" gives two matches.
    /// </summary>
    public int Find(string query, bool caseSensitive, bool regex)
    {
        _matches.Clear(); _matchIdx = -1;
        if (!string.IsNullOrEmpty(query))
        {
            System.Text.RegularExpressions.Regex? rx = null;
            try { rx = regex ? new System.Text.RegularExpressions.Regex(query, caseSensitive ? 0 : System.Text.RegularExpressions.RegexOptions.IgnoreCase) : null; }
            catch (ArgumentException) { Invalidate(); return 0; }

            int total = Buffer.ScrollbackCount + Buffer.Rows;
            for (int vi = 0; vi < total && _matches.Count < 5000; vi++)
            {
                var line = Buffer.ViewLine(vi);
                if (line is null) continue;
                var (text, map) = RowText(line);
                // An empty row cannot be searched, and it would also leave the map empty for
                // indexing.
                if (text.Length == 0) continue;
                if (rx is { })
                {
                    foreach (System.Text.RegularExpressions.Match m in rx.Matches(text))
                        if (m.Length > 0)
                            _matches.Add((vi, map[m.Index], map[Math.Min(m.Index + m.Length - 1, map.Length - 1)] + 1));
                }
                else
                {
                    var cmp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                    int idx = text.IndexOf(query, cmp);
                    while (idx >= 0)
                    {
                        _matches.Add((vi, map[idx], map[Math.Min(idx + query.Length - 1, map.Length - 1)] + 1));
                        idx = text.IndexOf(query, idx + query.Length, cmp);
                    }
                }
            }
            if (_matches.Count > 0)
            {
                // The current match starts at the last one at or above the bottom visible row, or
                // at the first if all lie below it.
                int bottomVi = ViewIndexOf(Buffer.Rows - 1);
                _matchIdx = _matches.FindLastIndex(m => m.vi <= bottomVi);
                if (_matchIdx < 0) _matchIdx = 0;
                RevealMatch();
            }
        }
        Invalidate();
        return _matches.Count;
    }

    public void FindStep(int dir)
    {
        if (_matches.Count == 0) return;
        // Wraps both ways: with 5 matches at index 0, a step of -1 gives (0-1+5)%5 = 4.
        _matchIdx = (_matchIdx + dir + _matches.Count) % _matches.Count;
        RevealMatch();
        Invalidate();
    }

    public void ClearFind() { _matches.Clear(); _matchIdx = -1; Invalidate(); }

    /// <summary>
    /// Scrolls only when the current match is off screen, and then centres it: with 1000 scrollback
    /// rows, a match at 400 and 24 rows, the offset becomes 612, so the top is 388 and the match
    /// sits on screen row 12.
    /// </summary>
    void RevealMatch()
    {
        if (_matchIdx < 0) return;
        int vi = _matches[_matchIdx].vi;
        int topVi = Buffer.ScrollbackCount - _viewOffset;
        if (vi >= topVi && vi < topVi + Buffer.Rows) return;
        _viewOffset = Math.Clamp(Buffer.ScrollbackCount - vi + Buffer.Rows / 2, 0, Buffer.ScrollbackCount);
    }

    void DrawMatchesForRow(DrawingContext dc, int vi, double top, Brush normal, Brush current)
    {
        if (_matches.Count == 0) return;
        for (int i = 0; i < _matches.Count; i++)
        {
            var (mvi, c0, c1) = _matches[i];
            if (mvi != vi) continue;
            dc.DrawRectangle(i == _matchIdx ? current : normal, null,
                new Rect(_padding + c0 * _cellW, top, (c1 - c0) * _cellW, _cellH));
        }
    }

    // ---------- input ----------
    public string? ShiftEnter { get; set; }

    /// <summary>
    /// The text is UTF-8 encoded and passed on as it is, with no newline translation.
    /// </summary>
    public void SendText(string text) => SendToChild?.Invoke(Encoding.UTF8.GetBytes(text));

    public void Paste(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // CRLF and lone LF both become CR, the byte Enter sends.
        text = text.Replace("\r\n", "\r").Replace('\n', '\r');
        // Any end-of-paste marker already inside the text is removed, so pasted content cannot
        // close the bracket early.
        if (Parser.BracketedPaste) text = "\x1b[200~" + text.Replace("\x1b[201~", "") + "\x1b[201~";
        SendText(text);
        // Pasting jumps back to the live screen, so the echoed text is visible.
        ScrollToBottom();
    }

    public void ClearBuffer()
    {
        // After erase mode 3, all view indexes are reset, so selection, find results and scroll
        // position are cleared too.
        Buffer.EraseInDisplay(3, TermColor.Default);
        _viewOffset = 0;
        ClearSelection();
        ClearFind();
        Invalidate();
    }

    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        base.OnTextInput(e);
        var t = e.Text;
        // Text made only of control characters is dropped here because OnKeyDown has already
        // encoded those keys.
        if (string.IsNullOrEmpty(t) || t.All(c => c < ' ')) { /* handled in KeyDown */ return; }
        if (_viewOffset > 0) ScrollToBottom();
        ClearSelection();
        _cursorOn = true;
        SendText(t);
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;

        // AltGr arrives as Ctrl+Alt; leaving it unhandled lets the composed character reach
        // OnTextInput.
        if ((mods & ModifierKeys.Control) != 0 && (mods & ModifierKeys.Alt) != 0) return; // AltGr
        if (key is >= Key.LeftShift and <= Key.RightAlt or >= Key.LWin and <= Key.RWin) return; // bare modifier

        string? seq = EncodeKey(key, mods);
        // Keys without a sequence are left unhandled, so their printable text arrives through
        // OnTextInput.
        if (seq is null) return;
        if (_viewOffset > 0) ScrollToBottom();
        ClearSelection();
        _cursorOn = true;
        SendText(seq);
        e.Handled = true;
    }

    // releasing Ctrl while the pointer stays still must drop the link hover — no mouse event fires for that.
    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        // Releasing Ctrl fires no mouse event, so the link hover is cleared here when the pointer
        // has not moved.
        if ((e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl) && _hoverLink is not null)
        {
            _hoverLink = null;
            Cursor = Cursors.IBeam;
            Invalidate();
        }
    }

    /// <summary>
    /// Uses the xterm modifier parameter 1 + Shift(1) + Alt(2) + Ctrl(4); Ctrl+Shift+Up gives 6 and
    /// so ESC[1;6A, and Shift+PageUp gives ESC[5;2~. Unmodified cursor keys use ESC O in
    /// application cursor mode.
    /// </summary>
    string? EncodeKey(Key key, ModifierKeys mods)
    {
        bool app = Parser.ApplicationCursorKeys;
        bool shift = (mods & ModifierKeys.Shift) != 0, ctrl = (mods & ModifierKeys.Control) != 0, alt = (mods & ModifierKeys.Alt) != 0;
        int m = 1 + (shift ? 1 : 0) + (alt ? 2 : 0) + (ctrl ? 4 : 0);

        string Csi(char final) => m <= 1 ? (app ? "\x1bO" + final : "\x1b[" + final) : "\x1b[1;" + m + final;
        string Tilde(int n) => m <= 1 ? "\x1b[" + n + "~" : "\x1b[" + n + ";" + m + "~";

        switch (key)
        {
            case Key.Up: return Csi('A');
            case Key.Down: return Csi('B');
            case Key.Right: return Csi('C');
            case Key.Left: return Csi('D');
            case Key.Home: return Csi('H');
            case Key.End: return Csi('F');
            case Key.PageUp: return Tilde(5);
            case Key.PageDown: return Tilde(6);
            case Key.Insert: return Tilde(2);
            case Key.Delete: return Tilde(3);
            // Unmodified F1-F4 use the ESC O form; with modifiers they use ESC[1;m.
            case Key.F1: return m <= 1 ? "\x1bOP" : "\x1b[1;" + m + "P";
            case Key.F2: return m <= 1 ? "\x1bOQ" : "\x1b[1;" + m + "Q";
            case Key.F3: return m <= 1 ? "\x1bOR" : "\x1b[1;" + m + "R";
            case Key.F4: return m <= 1 ? "\x1bOS" : "\x1b[1;" + m + "S";
            case Key.F5: return Tilde(15);
            case Key.F6: return Tilde(17);
            case Key.F7: return Tilde(18);
            case Key.F8: return Tilde(19);
            case Key.F9: return Tilde(20);
            case Key.F10: return Tilde(21);
            case Key.F11: return Tilde(23);
            case Key.F12: return Tilde(24);
            case Key.Enter:
                // Alt+Enter sends ESC CR, and Shift+Enter sends the host's ShiftEnter string if
                // one is set.
                if (alt) return "\x1b\r";
                if (shift && ShiftEnter is { } se) return se;
                return "\r";
            case Key.Tab: return shift ? "\x1b[Z" : "\t";
            // Ctrl+Backspace sends 0x17, the same byte as Ctrl+W.
            case Key.Back: return ctrl ? "\x17" : alt ? "\x1b\x7f" : "\x7f"; // Alt+BS = backward-kill-word (readline)
            case Key.Escape: return "\x1b";
            case Key.Space:
                if (ctrl) return "\0";
                if (alt) return "\x1b ";
                // Plain and Shift+Space return null, so the space arrives through OnTextInput.
                return null;
        }

        if (ctrl)
        {
            if (key is >= Key.A and <= Key.Z)
            {
                // Ctrl+letter maps A..Z to 1..26, so Ctrl+C is 0x03; with Alt as well, the byte
                // gets an ESC prefix.
                string cc = ((char)(key - Key.A + 1)).ToString();
                return alt ? "\x1b" + cc : cc;
            }
            // Ctrl with brackets, backslash, slash, 2 and 6 gives the remaining C0 control bytes;
            // other Ctrl combinations send nothing from here.
            return key switch
            {
                Key.OemOpenBrackets => "\x1b",
                Key.OemPipe or Key.OemBackslash => "\x1c",
                Key.OemCloseBrackets => "\x1d",
                Key.OemQuestion => "\x1f",
                Key.D2 => "\0",
                Key.D6 => "\x1e",
                _ => null,
            };
        }
        if (alt)
        {
            // Alt+letter sends ESC and the letter, upper case when Shift is held; Alt+digit sends
            // ESC and the digit.
            if (key is >= Key.A and <= Key.Z)
            {
                char c = (char)('a' + (key - Key.A));
                return "\x1b" + (shift ? char.ToUpperInvariant(c) : c);
            }
            if (key is >= Key.D0 and <= Key.D9)
                return "\x1b" + (char)('0' + (key - Key.D0));
        }
        return null;
    }
}
