/*
 * Draws one terminal pane as layered visuals: a translucent scheme-colored rectangle, an optional
 * image rectangle, the terminal view, a bell flash and an active outline. ApplyAppearance resolves
 * the look and color scheme and rebuilds these brushes. The session starts only once the pane is
 * loaded and laid out: TryStart calls StartSession, which launches a ConPty and streams its output
 * into the terminal. Exit notifications are marshalled to the UI thread, where OnExit either
 * raises ExitedAndClose or prints a banner. After that, Enter in the input triggers Restart.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using PoshTerm.Config;
using PoshTerm.Core;
using PoshTerm.Pty;

namespace PoshTerm.UI;

/// <summary>A renderable terminal pane: background stack (color → image → terminal) + the session.</summary>
public sealed class PaneView : Grid
{
    public Terminal.TerminalView Term { get; }
    public Profile Profile { get; private set; } = null!;
    public string Cwd { get; private set; } = null!;
    public string Title { get; private set; } = null!;

    private readonly Rectangle _bgColor = new();
    private readonly Rectangle _bgImage = new();
    private readonly Rectangle _flash = new() { IsHitTestVisible = false, Fill = Brushes.White, Opacity = 0 };
    private readonly Border _activeOutline = new() { BorderThickness = new Thickness(2), IsHitTestVisible = false, Visibility = Visibility.Collapsed };

    private ConPty? _pty;
    private Look _look = null!;
    private string? _imageLoaded;
    private BitmapImage? _bitmap;
    private bool _exited;
    private string? _typeIn;
    private bool _started;
    private double _zoom;     // per-pane font size delta
    private readonly string? _initialCwd;
    private readonly bool _preview;

    public bool BackgroundImageHidden { get; set; }

    public event Action<PaneView>? Focused;
    public event Action<PaneView>? TitleChanged;
    public event Action<PaneView>? ExitedAndClose;
    public event Action<PaneView, int, int>? ProgressChanged;
    public event Action<PaneView>? BellRang;

    /// <summary>
    /// A preview pane shows the look only and never starts a shell; cwd, when given, is where the
    /// session starts instead of the profile's folder.
    /// </summary>
    public PaneView(Profile profile, string? cwd, bool preview)
    {
        Profile = profile;
        Cwd = cwd!;
        _initialCwd = cwd;
        _preview = preview;
        Term = new Terminal.TerminalView();
        Children.Add(_bgColor);
        Children.Add(_bgImage);
        Children.Add(Term);
        Children.Add(_flash);
        Children.Add(_activeOutline);

        Term.GridResized += OnTermResized;
        Term.SendToChild += OnTermInput;
        Term.TitleChanged += OnTitle;
        Term.BellRang += OnBell;
        Term.ProgressChanged += OnProgress;
        Term.CwdChanged += OnCwd;
        Term.OutputActivity += OnFirstOutput;
        Term.SelectionFinished += OnSelectionMade;
        Term.PasteRequested += PasteClipboard;
        Term.MouseRightButtonUp += OnRightClick;
        Term.GotKeyboardFocus += OnKeyboardFocus;
        PreviewMouseDown += OnMouseDown;
        Loaded += OnLoaded;
        SizeChanged += OnSizeChanged;
    }

    public void ApplyAppearance(AppSettings settings, Profile profile)
    {
        Profile = profile;
        _look = profile.Over(settings.Defaults);
        // Scheme lookup ignores case and checks user schemes first, then built-ins, and falls back
        // to the first built-in scheme.
        var scheme = settings.Schemes.FirstOrDefault(s => s.Name.Equals(_look.ColorScheme, StringComparison.OrdinalIgnoreCase))
                     ?? BuiltInSchemes.All.FirstOrDefault(s => s.Name.Equals(_look.ColorScheme, StringComparison.OrdinalIgnoreCase))
                     ?? BuiltInSchemes.All[0];
        // The zoom delta is set before ApplyLook so that reapplying settings keeps the pane's font
        // zoom.
        Term.FontSizeAdjust = _zoom;
        Term.ApplyLook(_look, scheme);
        // Only Cmd profiles send ESC plus CR for Shift+Enter; other shells get null.
        Term.ShiftEnter = Shells.KindOf(profile) == ShellKind.Cmd ? "\x1b\r" : null;

        // background = panel color at opacity; image underneath, both per-pane
        var c = App.ParseColor(scheme.Background, Colors.Black);
        // If the opacity is unset it defaults to 0.88, giving alpha round(224.4)=224; values
        // outside 0–1 are clamped first, so 1.5 gives 255.
        byte alpha = (byte)Math.Round(Math.Clamp(_look.BackgroundOpacity ?? 0.88, 0, 1) * 255);
        _bgColor.Fill = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
        var ac = App.ParseColor(scheme.BrightBlue, Colors.SteelBlue);
        _activeOutline.BorderBrush = new SolidColorBrush(Color.FromArgb(150, ac.R, ac.G, ac.B));
        ApplyImage();
    }

    private void ApplyImage()
    {
        // The bitmap is reloaded only when the effective path changes; an empty path means no
        // image, including when BackgroundImageHidden is set.
        string path = (BackgroundImageHidden ? "" : _look.BackgroundImage) ?? "";
        if (path != _imageLoaded)
        {
            _imageLoaded = path;
            _bitmap = null;
            if (path.Length > 0)
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole image during EndInit so no file handle is held;
                    // freezing makes the bitmap immutable.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    // Absolute URIs are used as given; anything else is expanded by Shells.Expand
                    // and resolved against the current directory.
                    bmp.UriSource = Uri.TryCreate(path, UriKind.Absolute, out var uri) ? uri : new Uri(System.IO.Path.GetFullPath(Shells.Expand(path)));
                    bmp.EndInit();
                    if (bmp.CanFreeze) bmp.Freeze();
                    _bitmap = bmp;
                }
                catch { _bitmap = null; }
            }
        }
        if (_bitmap is null) { _bgImage.Fill = null; _bgImage.Effect = null; return; }

        var brush = new ImageBrush(_bitmap) { Opacity = Math.Clamp(_look.BackgroundImageOpacity ?? 0.25, 0, 1) };
        // Any unrecognised stretch value falls through to UniformToFill.
        switch ((_look.BackgroundImageStretch ?? "uniformToFill").ToLowerInvariant())
        {
            case "uniform": brush.Stretch = Stretch.Uniform; break;
            case "fill": brush.Stretch = Stretch.Fill; break;
            case "none": brush.Stretch = Stretch.None; break;
            case "tile":
                brush.TileMode = TileMode.Tile;
                brush.ViewportUnits = BrushMappingMode.Absolute;
                // The tile size is the bitmap's size in device-independent units, e.g. 192 pixels
                // at 192 DPI gives a 96-unit tile.
                brush.Viewport = new Rect(0, 0, _bitmap.PixelWidth * 96.0 / _bitmap.DpiX, _bitmap.PixelHeight * 96.0 / _bitmap.DpiY);
                brush.Stretch = Stretch.Fill;
                break;
            default: brush.Stretch = Stretch.UniformToFill; break; // uniformToFill
        }
        string align = (_look.BackgroundImageAlignment ?? "center").ToLowerInvariant();
        // Matching is by substring, so "topLeft" gives Left and Top; "left" is tested before
        // "right".
        brush.AlignmentX = align.Contains("left") ? AlignmentX.Left : align.Contains("right") ? AlignmentX.Right : AlignmentX.Center;
        brush.AlignmentY = align.Contains("top") ? AlignmentY.Top : align.Contains("bottom") ? AlignmentY.Bottom : AlignmentY.Center;
        _bgImage.Fill = brush;
        double blur = _look.BackgroundImageBlur ?? 0;
        // A blur of zero or less removes the effect.
        _bgImage.Effect = blur > 0 ? new BlurEffect { Radius = blur, KernelType = KernelType.Gaussian, RenderingBias = RenderingBias.Performance } : null;
    }

    /// <summary>Active-pane outline, shown only with 2+ panes.</summary>
    public void SetActive(bool active, bool multiple)
        => _activeOutline.Visibility = active && multiple ? Visibility.Visible : Visibility.Collapsed;

    public void Zoom(double delta, bool reset = false)
    {
        // The zoom delta stays within −8 to +40 points, e.g. 38 plus 4 gives 40; reset ignores
        // delta.
        _zoom = reset ? 0 : Math.Clamp(_zoom + delta, -8, 40);
        Term.FontSizeAdjust = _zoom;
        // The scheme is looked up again from App.Settings rather than from the settings last
        // passed to ApplyAppearance.
        Term.ApplyLook(_look, LookScheme());
    }
    private ColorScheme LookScheme() =>
        App.Settings.Schemes.FirstOrDefault(x => x.Name.Equals(_look.ColorScheme, StringComparison.OrdinalIgnoreCase))
     ?? BuiltInSchemes.All.FirstOrDefault(x => x.Name.Equals(_look.ColorScheme, StringComparison.OrdinalIgnoreCase))
     ?? BuiltInSchemes.All[0];

    /// <summary>
    /// Uses 14 when the look has no font size, e.g. with a zoom of 2 the result is 16.
    /// </summary>
    public double CurrentFontSize => (_look.FontSize ?? 14) + _zoom;

    // ---- session lifecycle ----

    private void TryStart()
    {
        // Both Loaded and SizeChanged call this, and _started lets it run once; waiting for 20
        // pixels means Cols and Rows reflect a real layout.
        if (_preview || _started || Term.ActualWidth < 20 || Term.ActualHeight < 20) return;
        _started = true;
        // The grid is recomputed first so the size passed to ConPty matches the terminal.
        Term.UpdateGrid();
        StartSession();
    }

    private void StartSession()
    {
        _exited = false;
        try
        {
            var launch = Shells.BuildLaunch(Profile, _initialCwd ?? Cwd);
            _typeIn = launch.TypeIn;
            _pty = ConPty.Start(launch.CommandLine, launch.WorkingDirectory, launch.Env, (short)Term.Cols, (short)Term.Rows);
            // The local pty is captured so OnExit can tell whether the exit belongs to the current
            // session.
            var pty = _pty;
            pty.OutputReceived += (buf, n) =>
            {
                Term.EnqueueOutput(buf, n);
                // When POSHTERM_PTY_LOG is set, raw output is appended to that file; the file is
                // opened for each chunk and write errors are ignored.
                if (PtyLog is not null) { try { using var fs = new FileStream(PtyLog, FileMode.Append, FileAccess.Write, FileShare.ReadWrite); fs.Write(buf, 0, n); } catch { } }
            };
            pty.Exited += code => Dispatcher.BeginInvoke(() => OnExit(pty, code));
        }
        catch (Exception e)
        {
            // Marking the pane as exited lets Enter retry through OnTermInput and Restart.
            _exited = true;
            byte[] msg = Encoding.UTF8.GetBytes($"\x1b[31mCould not start \"{Profile.Name}\": {e.Message}\x1b[0m\r\n\x1b[90mFix the profile in Settings (Ctrl+,). Press Enter to retry.\x1b[0m\r\n");
            Term.EnqueueOutput(msg, msg.Length);
        }
    }

    private void OnFirstOutput()
    {
        // The typed-in text is sent only once, 450 ms after the first output; clearing _typeIn
        // stops later output from sending it again.
        if (_typeIn is null) return;
        string t = _typeIn; _typeIn = null;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        timer.Tick += (_, _) => { timer.Stop(); _pty?.Write(t); };
        timer.Start();
    }

    private void OnExit(ConPty pty, int code)
    {
        // Ignores the exit of a session that Restart or Close has already replaced.
        if (!ReferenceEquals(pty, _pty)) return;
        _pty?.Dispose(); _pty = null;
        string policy = _look.CloseOnExit ?? "graceful";
        // "always" closes on any code, and "graceful" closes only on code 0; otherwise, e.g. code
        // 1 under "graceful", the pane stays open with a banner.
        if (policy == "always" || (policy == "graceful" && code == 0)) { ExitedAndClose?.Invoke(this); return; }
        _exited = true;
        byte[] banner = Encoding.UTF8.GetBytes($"\r\n\x1b[90m[process exited with code {code} — press Enter to restart, Ctrl+Shift+W to close]\x1b[0m\r\n");
        Term.EnqueueOutput(banner, banner.Length);
    }

    public void Restart()
    {
        // Disposing first makes the old session's later Exited notification fail the reference
        // check in OnExit.
        _pty?.Dispose(); _pty = null;
        Term.Parser.Feed("\u001bc"u8); // reset
        StartSession();
    }

    public void Close()
    {
        // The field is cleared before disposing, so a queued OnExit sees a mismatch and does
        // nothing.
        var pty = _pty; _pty = null;
        pty?.Dispose();
    }

    public void CopySelection()
    {
        string t = Term.GetSelectedText();
        // An empty selection leaves the clipboard untouched, and clipboard failures are ignored.
        if (t.Length > 0) try { Clipboard.SetText(t); } catch { }
    }
    public void PasteClipboard()
    {
        try { if (Clipboard.ContainsText()) Term.Paste(Clipboard.GetText()); } catch { }
    }

    private void OnRightClick(object sender, MouseButtonEventArgs e)
    {
        // RightClickPaste is nullable, and only an explicit true replaces the context menu.
        if (_look.RightClickPaste == true)
        {
            // if there's a selection, the secondary click copies it; otherwise it pastes.
            if (Term.HasSelection) { CopySelection(); Term.ClearSelection(); } else PasteClipboard();
            e.Handled = true;
            return;
        }
        ShowContextMenu();
        e.Handled = true;
    }

    private void ShowContextMenu()
    {
        var menu = MainWindow.TextMenu();
        menu.Items.Add(Item("Copy", CopySelection));
        menu.Items.Add(Item("Paste", PasteClipboard));
        menu.Items.Add(new Separator());
        // Pane commands go through the main window by name and do nothing when MainWindow.Current
        // is null.
        menu.Items.Add(Item("Split right", () => MainWindow.Current?.Run("splitRight")));
        menu.Items.Add(Item("Split down", () => MainWindow.Current?.Run("splitDown")));
        menu.Items.Add(Item("Close pane", () => MainWindow.Current?.Run("closePane")));
        menu.IsOpen = true;
    }

    private static MenuItem Item(string header, Action click)
    {
        var mi = new MenuItem { Header = header };
        mi.Click += (_, _) => click();
        return mi;
    }

    /// <summary>
    /// Read once, when the type is first used, and shared by all panes.
    /// </summary>
    private static readonly string? PtyLog = Environment.GetEnvironmentVariable("POSHTERM_PTY_LOG");

    private void OnBell()
    {
        // Defaults to "visual", and "all" plays the sound and the flash; "none" also skips
        // BellRang, while an unknown style only raises BellRang.
        string style = _look.BellStyle ?? "visual";
        if (style == "none") return;
        if (style == "audible" || style == "all") System.Media.SystemSounds.Beep.Play();
        if (style == "visual" || style == "all")
            _flash.BeginAnimation(OpacityProperty, new DoubleAnimation(0.12, 0, TimeSpan.FromMilliseconds(220)));
        BellRang?.Invoke(this);
    }

    private void OnTermResized(int cols, int rows) => _pty?.Resize((short)cols, (short)rows);

    private void OnTermInput(byte[] bytes)
    {
        if (_exited)
        {
            // While exited, input containing a carriage return anywhere restarts the session; all
            // other input is dropped.
            if (bytes.Contains((byte)13)) Restart();
            return;
        }
        _pty?.Write(bytes);
    }

    private void OnTitle(string title)
    {
        Title = title;
        TitleChanged?.Invoke(this);
    }

    private void OnCwd(string dir) => Cwd = dir;

    private void OnProgress(int state, int percent) => ProgressChanged?.Invoke(this, state, percent);

    private void OnKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => Focused?.Invoke(this);

    private void OnMouseDown(object sender, MouseButtonEventArgs e) => Focused?.Invoke(this);

    private void OnSelectionMade()
    {
        // Only an explicit true copies on selection.
        if (_look.CopyOnSelect == true) CopySelection();
    }

    private void OnLoaded(object sender, RoutedEventArgs e) => TryStart();

    private void OnSizeChanged(object sender, SizeChangedEventArgs e) => TryStart();
}
