/*
 * Turns a program's output into screen edits: Feed decodes UTF-8 bytes into code points, and
 * Process runs each one through a state machine. The state machine prints it, executes a control
 * character, or collects an escape, CSI or OSC sequence until its final byte dispatches it.
 * Printing and CSI commands act on the TerminalBuffer given to the constructor, using the pen
 * colours and flags that SGR sequences set. Input modes are exposed as properties, with
 * ModesChanged raised after they change. Titles, directories, progress, clipboard text, bells and
 * query answers leave through events. All parse state lives in fields, so a sequence split across
 * Feed calls resumes where it stopped.
 */
using System.Text;

namespace PoshTerm.Terminal;

/// <summary>Mouse reporting mode requested by the application (private DECSET 9/1000/1002/1003).</summary>
public enum MouseMode { None, Click, Button, Any }

/// <summary>
/// Incremental VT100/xterm parser driving a <see cref="TerminalBuffer"/>. Bytes go in via Feed.
/// </summary>
public sealed class VtParser
{
    /// <summary>
    /// Ground prints text; the Escape states follow ESC; the Csi states gather parameters;
    /// OscString collects text up to BEL or ESC \; DcsString discards its content; StString is
    /// entered on ESC inside a string and decides whether that ESC ends it.
    /// </summary>
    private enum State { Ground, Escape, EscapeIntermediate, CsiEntry, CsiParam, CsiIntermediate, OscString, DcsString, StString }

    private readonly TerminalBuffer _buf;
    private State _state = State.Ground;
    /// <summary>
    /// Finished CSI parameters in order; an empty parameter is stored as 0, so ESC[;5H gives [0,5].
    /// </summary>
    private readonly List<int> _params = new();
    /// <summary>
    /// Digits of the parameter being read, or -1 while none have been seen since the last
    /// separator.
    /// </summary>
    private int _curParam = -1;
    /// <summary>
    /// Indices of the parameters that follow a colon, which lets Sgr skip sub-parameters and
    /// ExtendedColor tell 38:2::r:g:b from 38;2;r;g;b.
    /// </summary>
    private readonly HashSet<int> _subParams = new();
    /// <summary>
    /// _csiPrefix holds a private marker seen right after CSI; _intermediate holds the last byte in
    /// 0x20–0x2F, and when it is nonzero CsiDispatch handles only DECSCUSR and DECSTR.
    /// </summary>
    private char _csiPrefix, _intermediate;
    private readonly StringBuilder _osc = new();
    /// <summary>
    /// Set when ESC arrives inside an OSC string, so a following backslash applies the OSC instead
    /// of ending a discarded DCS string.
    /// </summary>
    private bool _escInOsc;

    // pen
    private TermColor _fg = TermColor.Default;
    private TermColor _bg = TermColor.Default;
    private CellFlags _flags = CellFlags.None;
    /// <summary>
    /// One save slot shared by ESC 7, CSI s and DEC modes 1048/1049; each save overwrites the
    /// previous one.
    /// </summary>
    private (int X, int Y, TermColor Fg, TermColor Bg, CellFlags F, bool Origin)? _saved;

    private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
    /// <summary>
    /// The decoder keeps incomplete UTF-8 sequences between calls, and the 8192-char buffer leaves
    /// headroom over what a 4096-byte chunk can decode to.
    /// </summary>
    private readonly char[] _chars = new char[8192];
    /// <summary>Cursor shape requested via DECSCUSR (-1 = unset).</summary>
    public int CursorShape { get; private set; } = -1;
    /// <summary>High surrogate left over at the end of the previous chunk.</summary>
    private char _pendingHigh;
    /// <summary>
    /// True only right after a printed character, so CSI b repeats that character and nothing else.
    /// </summary>
    private bool _lastWasPrintable;

    public bool BracketedPaste { get; private set; }
    public bool ApplicationCursorKeys { get; private set; }
    public bool ApplicationKeypad { get; private set; }
    public bool FocusReporting { get; private set; }
    public MouseMode MouseMode { get; private set; }
    public bool MouseSgr { get; private set; }
    public bool InsertMode { get; private set; }
    public bool ReverseVideo { get; private set; }

    public event Action<string>? TitleChanged;
    public event Action? Bell;
    public event Action<string>? Reply;           // bytes the terminal wants to send back (DSR, DA)
    public event Action<int, int>? Progress;      // OSC 9;4 state, percent
    public event Action<string>? WorkingDirectory;
    public event Action<string>? ClipboardSet;
    public event Action? ModesChanged;

    public TermColor CurrentBg => _bg;

    public VtParser(TerminalBuffer buffer) { _buf = buffer; }

    /// <summary>Feed raw output bytes.</summary>
    public void Feed(ReadOnlySpan<byte> bytes)
    {
        while (!bytes.IsEmpty)
        {
            // Bytes are decoded 4096 at a time with flush false, so a multi-byte character cut at
            // a chunk or call boundary is completed on the next pass.
            int n = Math.Min(bytes.Length, 4096);
            int chars = _decoder.GetChars(bytes[..n], _chars, false);
            Feed(_chars.AsSpan(0, chars));
            bytes = bytes[n..];
        }
    }

    public void Feed(ReadOnlySpan<char> text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsHighSurrogate(c))
            {
                // A pair inside the same span becomes one code point; a high surrogate at the end
                // waits in _pendingHigh for the next span.
                if (i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) { Process(char.ConvertToUtf32(c, text[i + 1])); i++; }
                else _pendingHigh = c;
                continue;
            }
            if (_pendingHigh != 0 && char.IsLowSurrogate(c)) { Process(char.ConvertToUtf32(_pendingHigh, c)); _pendingHigh = '\0'; continue; }
            // Any other character clears a waiting high surrogate, so an unpaired one is dropped
            // rather than processed.
            _pendingHigh = '\0';
            Process(c);
        }
        // Touch runs once per span, after all of its characters.
        _buf.Touch();
    }

    private void Process(int cp)
    {
        // control characters (except those embedded in sequences) handled specially
        if (cp < 0x20 || cp == 0x7F)
        {
            // raw control chars can appear inside OSC as terminator handling; handle them
            if (_state == State.OscString)
            {
                // Inside OSC, BEL ends and applies the string, ESC may begin the ESC \ terminator,
                // and CAN or SUB abandon it without applying anything.
                if (cp == 7) { EndOsc(); return; }
                if (cp == 0x1B) { _escInOsc = true; _state = State.StString; return; }
                if (cp == 0x18 || cp == 0x1A) { _state = State.Ground; return; }
                return; // ignore other control chars inside OSC
            }
            // DCS-type strings are never applied; ESC or BEL only leaves them.
            if (_state == State.DcsString || _state == State.StString)
            {
                if (cp == 0x1B) { _state = State.Escape; return; }
                if (cp == 7) { EndString(); return; }
                return;
            }
            if (cp == 0x1B) { _state = State.Escape; _intermediate = '\0'; return; }
            if (cp == 0x18 || cp == 0x1A) { _state = State.Ground; return; } // CAN/SUB abort
            // Other C0 controls run immediately without changing _state, so a CR or LF in the
            // middle of a CSI sequence takes effect and the sequence still completes.
            Execute(cp);
            return;
        }

        switch (_state)
        {
            case State.Ground: Print(cp); break;
            case State.Escape: EscDispatch((char)cp); break;
            // Swallows the final byte of ESC # and of character-set designations such as ESC ( B,
            // with no effect on the screen.
            case State.EscapeIntermediate: _state = State.Ground; break;
            case State.CsiEntry:
            case State.CsiParam: CsiByte((char)cp); break;
            case State.CsiIntermediate:
                // Only a byte in 0x40–0x7E dispatches, through CsiByte so the parameter before the
                // intermediate is kept (ESC[5 q gives [5]); any further intermediate replaces the
                // stored one.
                if (cp >= 0x40 && cp <= 0x7E) CsiByte((char)cp);
                else _intermediate = (char)cp;
                break;
            case State.OscString:
                _osc.Append(char.ConvertFromUtf32(cp));
                // Caps OSC text at 1,048,576 UTF-16 chars; a longer string is dropped and parsing
                // returns to Ground.
                if (_osc.Length > 1_048_576) { _osc.Clear(); _state = State.Ground; }
                break;
            case State.DcsString:
                break;
            case State.StString:
                // ESC \ terminates the string; any other byte after the ESC abandons it and starts
                // a new escape sequence, so ESC ] 0;x ESC [ 2 J clears the screen without setting
                // a title.
                if (cp == '\\') { if (_escInOsc) EndOsc(); else EndString(); }
                else { _state = State.Escape; EscDispatch((char)cp); }
                _escInOsc = false;
                break;
        }
    }

    private void Execute(int cp)
    {
        switch (cp)
        {
            case 0x07: Bell?.Invoke(); break;
            case 0x08: _buf.MoveCursor(-1, 0); break;
            case 0x09: Tab(1); break;
            case 0x0A: case 0x0B: case 0x0C: _buf.LineFeed(); break;
            case 0x0D: _buf.CarriageReturn(); break;
        }
    }

    /// <summary>
    /// Moves to the next column that is a multiple of 8, n times, never past the last column: with
    /// 80 columns, column 3 goes to 8, and 78 goes to 79.
    /// </summary>
    private void Tab(int n)
    {
        for (int i = 0; i < n; i++)
        {
            int x = _buf.CursorX + 1;
            while (x < _buf.Cols - 1 && (x % 8) != 0) x++;
            _buf.CursorX = Math.Min(x, _buf.Cols - 1);
        }
        _buf.ResetWrapPending();
    }

    private void Print(int cp)
    {
        int width = CharWidth.Of(cp);
        // Width-0 code points go onto the previous cell and do not advance the cursor.
        if (width == 0) { AppendToPrevious(char.ConvertFromUtf32(cp)); return; }
        // In insert mode the row is opened by the glyph's width first, so a wide glyph shifts
        // existing cells right by 2.
        if (InsertMode) _buf.InsertChars(width, _bg);
        _buf.Put(Glyph(cp), width, _fg, _bg, _flags);
        _lastWasPrintable = true;
    }

    // ASCII strings are pervasive in program output; reuse cached one-char strings instead of
    // allocating a new string per cell (BMP only — astral cp falls through to ConvertFromUtf32)
    private static readonly string[] GlyphCache = new string[0x3000];
    /// <summary>
    /// The cache is static, shared by every parser, and filled lazily for code points below 0x3000.
    /// </summary>
    private static string Glyph(int cp)
    {
        if (cp >= GlyphCache.Length) return char.ConvertFromUtf32(cp);
        return GlyphCache[cp] ?? (GlyphCache[cp] = char.ConvertFromUtf32(cp));
    }

    private void AppendToPrevious(string s)
    {
        // attach combining mark to the cell under/left of the cursor
        int x = _buf.CursorX, y = _buf.CursorY;
        var line = _buf.LineAt(y);
        // At column 0 over an empty cell the mark is dropped.
        if (x > 0 || (line.Cells[x].Text != null))
        {
            // The mark normally goes on the cell left of the cursor; it goes on the cursor's own
            // cell when that cell already holds text and x > 0, and on cell 0 when x is 0.
            int target = line.Cells[x].Text == null || x == 0 ? Math.Max(0, x - 1) : x;
            // An empty right half of a wide glyph redirects to its left half: with a wide glyph in
            // columns 4–5 and the cursor at 6, the mark lands on column 4.
            if (line.Cells[target].Text == null && target > 0 && (line.Cells[target].Flags & CellFlags.WideRight) != 0) target--;
            // A mark with no filled cell to attach to is dropped.
            if (line.Cells[target].Text != null) line.Cells[target].Text += s;
        }
    }

    private void EscDispatch(char c)
    {
        // A final byte not listed below returns to Ground and is ignored.
        _state = State.Ground;
        switch (c)
        {
            // CSI starts with all parameter, prefix and intermediate state cleared.
            case '[': _state = State.CsiEntry; _params.Clear(); _curParam = -1; _csiPrefix = '\0'; _intermediate = '\0'; _subParams.Clear(); break;
            case ']': _state = State.OscString; _osc.Clear(); _escInOsc = false; break;
            // DCS, SOS, PM and APC all enter DcsString, whose content is ignored until its
            // terminator.
            case 'P': case 'X': case '^': case '_': _state = State.DcsString; break;
            case 'D': _buf.LineFeed(); break;
            case 'E': _buf.CarriageReturn(); _buf.LineFeed(); break;
            case 'M': _buf.ReverseLineFeed(); break;
            case '7': SaveCursor(); break;
            case '8': RestoreCursor(); break;
            case '=': ApplicationKeypad = true; ModesChanged?.Invoke(); break;
            case '>': ApplicationKeypad = false; ModesChanged?.Invoke(); break;
            case 'c': FullReset(); break;
            case '#': _state = State.EscapeIntermediate; break; // DEC line sizes also take a final byte
            case '(': case ')': case '*': case '+': case ' ': case '%': _state = State.EscapeIntermediate; break;
        }
    }

    private void EndOsc()
    {
        _state = State.Ground; _escInOsc = false;
        HandleOsc(_osc.ToString());
        _osc.Clear();
    }

    private void EndString()
    {
        _state = State.Ground; _escInOsc = false;
    }

    private void HandleOsc(string s)
    {
        // The code is the text before the first ';' and data is the rest, so "0;build" gives "0"
        // and "build"; text without ';' is all code with empty data.
        int semi = s.IndexOf(';');
        string num = semi < 0 ? s : s[..semi];
        string data = semi < 0 ? "" : s[(semi + 1)..];
        switch (num)
        {
            case "0": case "2": TitleChanged?.Invoke(data); break;
            case "7":
                // OSC 7 is used only when data parses as an absolute file URI, and its LocalPath
                // is reported.
                if (Uri.TryCreate(data, UriKind.Absolute, out var u) && u.IsFile) WorkingDirectory?.Invoke(u.LocalPath);
                break;
            case "9":                                  // OSC 9;9 ; cwd  |  OSC 9;4;state;pct progress
                // OSC 9;9 reports the rest with surrounding double quotes trimmed; OSC 9;4 reports
                // state and percent, each 0 when missing or not a number, so "4;1;50" raises
                // Progress(1, 50).
                if (data.StartsWith("9;")) WorkingDirectory?.Invoke(data[2..].Trim('"'));
                else if (data.StartsWith("4;"))
                {
                    var parts = data[2..].Split(';');
                    int state = int.TryParse(parts[0], out var st) ? st : 0;
                    int pct = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 0;
                    Progress?.Invoke(state, pct);
                }
                break;
            case "52":                                 // OSC 52 ; clip ; base64  (set only; skip queries)
                {
                    // Data is "selection;base64"; the selection is skipped, a "?" query gets no
                    // answer, and text that is not valid Base64 is dropped.
                    int i = data.IndexOf(';');
                    if (i >= 0)
                    {
                        string b64 = data[(i + 1)..];
                        if (b64 != "?") { try { ClipboardSet?.Invoke(Encoding.UTF8.GetString(Convert.FromBase64String(b64))); } catch (FormatException) { } }
                    }
                }
                break;
        }
    }

    private void CsiByte(char c)
    {
        // Digits build the current parameter, clamped at 0xFFFF, so ESC[99999A moves up by at most
        // 65535.
        if (c >= '0' && c <= '9') { _state = State.CsiParam; _curParam = (_curParam < 0 ? 0 : _curParam) * 10 + (c - '0'); if (_curParam > 0xFFFF) _curParam = 0xFFFF; return; }
        // Both separators close the current parameter, and an empty one is stored as 0.
        if (c == ';' || c == ':') { _state = State.CsiParam; _params.Add(_curParam < 0 ? 0 : _curParam); if (c == ':') _subParams.Add(_params.Count); _curParam = -1; return; }
        // A private marker counts only as the first byte after CSI; later ones are skipped.
        if (c == '?' || c == '>' || c == '=' || c == '<') { if (_state == State.CsiEntry) _csiPrefix = c; return; }
        if (c >= 0x20 && c <= 0x2F) { _state = State.CsiIntermediate; _intermediate = c; return; }
        // The last parameter is added only if something was seen, so ESC[m leaves the list empty
        // while ESC[5;12H gives [5,12].
        if (c >= 0x40 && c <= 0x7E) { if (_curParam >= 0 || _params.Count > 0) _params.Add(_curParam < 0 ? 0 : _curParam); CsiDispatch(c); _state = State.Ground; return; }
        // Any other byte, such as a non-ASCII character, abandons the sequence.
        _state = State.Ground; // CAN/garbage
    }

    /// <summary>
    /// P treats a missing or 0 parameter as the default (1 unless given); P0 keeps 0 and gives 0
    /// when missing.
    /// </summary>
    private int P(int i, int def = 1) => (i < _params.Count && _params[i] > 0) ? _params[i] : def;
    private int P0(int i) => i < _params.Count ? _params[i] : 0;

    private void CsiDispatch(char c)
    {
        // CursorShape takes the parameter as is, 0 when absent.
        if (_intermediate == ' ' && c == 'q') { CursorShape = P0(0); ModesChanged?.Invoke(); return; } // DECSCUSR
        if (_intermediate == '!' && c == 'p') { SoftReset(); return; } // DECSTR
        // Other sequences that carry an intermediate byte are ignored.
        if (_intermediate != '\0') return;
        if (_csiPrefix == '?') { PrivateMode(c); return; }
        // Among '>' sequences only CSI > c is answered; other prefixes are dropped.
        if (_csiPrefix == '>') { if (c == 'c') Reply?.Invoke("\x1b[>0;10;1c"); return; }
        if (_csiPrefix != '\0') return;

        switch (c)
        {
            case 'A': _buf.MoveCursor(0, -P(0)); break;
            case 'B': case 'e': _buf.MoveCursor(0, P(0)); break;
            case 'C': case 'a': _buf.MoveCursor(P(0), 0); break;
            case 'D': _buf.MoveCursor(-P(0), 0); break;
            case 'E': _buf.MoveCursor(0, P(0)); _buf.CarriageReturn(); break;
            case 'F': _buf.MoveCursor(0, -P(0)); _buf.CarriageReturn(); break;
            // CHA sets the column; in origin mode the row is passed back less ScrollTop, the same
            // adjustment the position report uses, so the row stays put.
            case 'G': case '`': _buf.SetCursor(P(0) - 1, _buf.CursorY - (_buf.OriginMode ? _buf.ScrollTop : 0)); break;
            // Parameters are row;column, one-based: ESC[5;12H calls SetCursor(11, 4).
            case 'H': case 'f': _buf.SetCursor(P(1) - 1, P(0) - 1); break;
            case 'd': _buf.SetCursor(_buf.CursorX, P(0) - 1); break;
            case 'I': Tab(P(0)); break;
            case 'J': _buf.EraseInDisplay(P0(0), _bg); break;
            case 'K': _buf.EraseInLine(P0(0), _bg); break;
            case 'L': _buf.InsertLines(P(0), _bg); break;
            case 'M': _buf.DeleteLines(P(0), _bg); break;
            case '@': _buf.InsertChars(P(0), _bg); break;
            case 'P': _buf.DeleteChars(P(0), _bg); break;
            case 'X': _buf.EraseChars(P(0), _bg); break;
            case 'S': _buf.ScrollUp(P(0)); break;
            case 'T': _buf.ScrollDown(P(0)); break;
            case 'b':
                // REP repeats the text of the cell left of the cursor P(0) times at width 1 with
                // the current pen, using a space if that cell is empty.
                if (_lastWasPrintable) { var lastCell = _buf.LineAt(_buf.CursorY).Cells[Math.Max(0, _buf.CursorX - 1)]; for (int i = 0; i < P(0); i++) _buf.Put(lastCell.Text ?? " ", 1, _fg, _bg, _flags); }
                break;
            case 'r':                                 // DECSTBM
                // DECSTBM: ESC[2;20r on 24 rows sets top 1 and bottom 19; an omitted or 0 bottom
                // means the last row, a region under two rows or past the screen is ignored, and
                // an accepted one homes the cursor.
                int top = P(0) - 1, bot = (_params.Count > 1 && _params[1] > 0 ? _params[1] : _buf.Rows) - 1;
                if (top < bot && bot < _buf.Rows) { _buf.ScrollTop = top; _buf.ScrollBottom = bot; _buf.SetCursor(0, 0); }
                break;
            case 's': SaveCursor(); break;
            case 'u': RestoreCursor(); break;
            case 'm': Sgr(); break;
            case 'h': SetAnsiMode(true); break;
            case 'l': SetAnsiMode(false); break;
            case 'n':
                // DSR 5 answers OK; DSR 6 reports the cursor one-based, with the row counted from
                // ScrollTop in origin mode, so x 9, y 4 without origin mode replies ESC[5;10R.
                if (P0(0) == 5) Reply?.Invoke("\x1b[0n");
                else if (P0(0) == 6) Reply?.Invoke($"\x1b[{_buf.CursorY - (_buf.OriginMode ? _buf.ScrollTop : 0) + 1};{_buf.CursorX + 1}R");
                break;
            // Primary DA is answered only for a missing or 0 parameter; CSI 18 t reports the text
            // area as rows and columns.
            case 'c': if (P0(0) == 0) Reply?.Invoke("\x1b[?62;22c"); break;
            case 't': if (P0(0) == 18) Reply?.Invoke($"\x1b[8;{_buf.Rows};{_buf.Cols}t"); break;
        }
        // Any CSI other than REP ends the repeat chain, so REP works only right after printing or
        // another REP.
        _lastWasPrintable = c == 'b' && _lastWasPrintable;
    }

    private void SetAnsiMode(bool on)
    {
        // Only mode 4 (insert) is known; with no parameters the default 0 changes nothing.
        foreach (int p in _params.DefaultIfEmpty(0))
            if (p == 4) InsertMode = on;
    }

    private void PrivateMode(char c)
    {
        // Only set (h) and reset (l) are handled, and each parameter is applied in order.
        if (c != 'h' && c != 'l') return;
        bool on = c == 'h';
        foreach (int p in _params)
        {
            switch (p)
            {
                case 1: ApplicationCursorKeys = on; break;
                case 5: ReverseVideo = on; break;
                case 6: _buf.OriginMode = on; _buf.SetCursor(0, 0); break;
                case 7: _buf.AutoWrap = on; break;
                case 25: _buf.CursorVisible = on; break;
                case 47: case 1047: _buf.SwitchAlternate(on, _bg); break;
                case 1048: if (on) SaveCursor(); else RestoreCursor(); break;
                case 1049:
                    // 1049 saves cursor and pen, switches to the alternate screen, clears it and
                    // homes; leaving switches back before restoring, so the saved position applies
                    // to the main screen.
                    if (on) { SaveCursor(); _buf.SwitchAlternate(true, _bg); _buf.EraseInDisplay(2, _bg); _buf.SetCursor(0, 0); }
                    else { _buf.SwitchAlternate(false, _bg); RestoreCursor(); }
                    break;
                // The mouse modes share one property: setting one replaces the others, and
                // resetting any of them sets None.
                case 9: case 1000: MouseMode = on ? MouseMode.Click : MouseMode.None; break;
                case 1002: MouseMode = on ? MouseMode.Button : MouseMode.None; break;
                case 1003: MouseMode = on ? MouseMode.Any : MouseMode.None; break;
                case 1004: FocusReporting = on; break;
                case 1006: MouseSgr = on; break;
                case 2004: BracketedPaste = on; break;
                case 12: break; // cursor blink, ignore
            }
        }
        // ModesChanged and Touch fire once per sequence, even when no listed mode matched.
        ModesChanged?.Invoke();
        _buf.Touch();
    }

    private void SaveCursor() => _saved = (_buf.CursorX, _buf.CursorY, _fg, _bg, _flags, _buf.OriginMode);
    private void RestoreCursor()
    {
        // Nothing happens if no save exists; the saved position is clamped to the current size,
        // and the slot is kept so it can be restored again.
        if (_saved is { } s) { _buf.OriginMode = s.Origin; _buf.CursorX = Math.Min(s.X, _buf.Cols - 1); _buf.CursorY = Math.Min(s.Y, _buf.Rows - 1); _fg = s.Fg; _bg = s.Bg; _flags = s.F; _buf.ResetWrapPending(); }
    }

    private void SoftReset()
    {
        // Restores pen, origin mode, autowrap, cursor visibility, the full-screen scroll region,
        // insert mode and cursor keys; screen contents, keypad and mouse modes are kept.
        _fg = TermColor.Default; _bg = TermColor.Default; _flags = CellFlags.None;
        _buf.OriginMode = false; _buf.AutoWrap = true; _buf.CursorVisible = true;
        _buf.ScrollTop = 0; _buf.ScrollBottom = _buf.Rows - 1; InsertMode = false; ApplicationCursorKeys = false;
    }

    private void FullReset()
    {
        // Adds leaving the alternate screen, clearing with the default background, homing, and
        // clearing the keypad, mouse, focus and paste modes.
        SoftReset();
        _buf.SwitchAlternate(false, TermColor.Default);
        _buf.EraseInDisplay(2, TermColor.Default);
        _buf.SetCursor(0, 0);
        BracketedPaste = false; MouseMode = MouseMode.None; MouseSgr = false; ApplicationKeypad = false; FocusReporting = false;
        ModesChanged?.Invoke();
    }

    private void Sgr()
    {
        // ESC[m with no parameters resets the pen like SGR 0; otherwise parameters apply in order,
        // so ESC[1;31m sets bold and then red.
        if (_params.Count == 0) { ResetPen(); return; }
        for (int i = 0; i < _params.Count; i++)
        {
            // A sub-parameter belongs to the code before it, so ESC[4:3m never reads 3 as italic.
            if (_subParams.Contains(i)) continue;
            int p = _params[i];
            switch (p)
            {
                case 0: ResetPen(); break;
                case 1: _flags |= CellFlags.Bold; break;
                case 2: _flags |= CellFlags.Faint; break;
                case 3: _flags |= CellFlags.Italic; break;
                // 4:0 ends the underline and 4:2 doubles it; other styles, such as 4:3 (curly),
                // draw a single line.
                case 4 when _subParams.Contains(i + 1): _flags &= ~(CellFlags.Underline | CellFlags.DoubleUnderline); _flags |= _params[i + 1] switch { 0 => CellFlags.None, 2 => CellFlags.DoubleUnderline, _ => CellFlags.Underline }; break;
                case 4: _flags |= CellFlags.Underline; break;
                case 5: case 6: _flags |= CellFlags.Blink; break;
                case 7: _flags |= CellFlags.Inverse; break;
                case 8: _flags |= CellFlags.Invisible; break;
                case 9: _flags |= CellFlags.Strikethrough; break;
                case 21: _flags |= CellFlags.DoubleUnderline; break;
                case 22: _flags &= ~(CellFlags.Bold | CellFlags.Faint); break;
                case 23: _flags &= ~CellFlags.Italic; break;
                case 24: _flags &= ~(CellFlags.Underline | CellFlags.DoubleUnderline); break;
                case 25: _flags &= ~CellFlags.Blink; break;
                case 27: _flags &= ~CellFlags.Inverse; break;
                case 28: _flags &= ~CellFlags.Invisible; break;
                case 29: _flags &= ~CellFlags.Strikethrough; break;
                case 53: _flags |= CellFlags.Overline; break;
                case 55: _flags &= ~CellFlags.Overline; break;
                // 30–37 and 40–47 give palette indices 0–7; 90–97 and 100–107 give 8–15.
                case >= 30 and <= 37: _fg = TermColor.Palette(p - 30); break;
                // Extended colours consume their own arguments; the returned index is the last one
                // used, and the loop's increment steps past it.
                case 38: i = ExtendedColor(i, true); break;
                case 39: _fg = TermColor.Default; break;
                case >= 40 and <= 47: _bg = TermColor.Palette(p - 40); break;
                case 48: i = ExtendedColor(i, false); break;
                case 49: _bg = TermColor.Default; break;
                case >= 90 and <= 97: _fg = TermColor.Palette(p - 90 + 8); break;
                case >= 100 and <= 107: _bg = TermColor.Palette(p - 100 + 8); break;
            }
        }
    }

    private int ExtendedColor(int i, bool fg)
    {
        // With no mode value after 38 or 48, nothing changes.
        if (i + 1 >= _params.Count) return i;
        int mode = _params[i + 1];
        // 38;5;n selects palette entry n and consumes two arguments.
        if (mode == 5 && i + 2 < _params.Count)
        {
            var col = TermColor.Palette(_params[i + 2]);
            if (fg) _fg = col; else _bg = col;
            return i + 2;
        }
        if (mode == 2 && i + 4 < _params.Count)
        {
            int idx = i + 2;
            // 38;2;255;128;0 gives [38,2,255,128,0] with RGB from index 2; 38:2::255:128:0 gives
            // [38,2,0,255,128,0], and since four colon-joined values follow, the empty colour-space
            // id is skipped.
            if (_params.Count - idx >= 4 && _subParams.Contains(idx + 3)) idx++; // optional colorspace id when colon-separated
            // Values are cast to byte, keeping only their low 8 bits.
            var col = TermColor.Rgb((byte)_params[idx], (byte)_params[idx + 1], (byte)_params[idx + 2]);
            if (fg) _fg = col; else _bg = col;
            return idx + 2;
        }
        // An unknown mode, or one with too few arguments, skips only the mode value.
        return i + 1;
    }

    private void ResetPen() { _fg = TermColor.Default; _bg = TermColor.Default; _flags = CellFlags.None; }
}
