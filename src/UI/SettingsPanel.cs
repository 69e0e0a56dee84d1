/*
 * Builds the settings overlay: a navigation rail on the left and a scrollable page body on the
 * right, inside a card sized to the main window. Render rebuilds the current page from scratch
 * whenever the page, the selected profile or a key recording changes. Each control reads its value
 * from App.Settings and writes edits straight back into that object, then calls
 * App.SettingsChanged. Edits that change the look also re-apply the settings to a live preview
 * pane. One static _open instance lets RecordingKeys report a pending chord capture. The card's
 * PreviewKeyDown sends key presses to OnKey, which writes the captured chord into the keybinding
 * map.
 */
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PoshTerm.Config;
using PoshTerm.Core;
using Key = System.Windows.Input.Key;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace PoshTerm.UI;

/// <summary>
/// One instance lives for as long as the overlay is open. Its fields keep the page, profile and
/// recording state across rebuilds of the page body.
/// </summary>
public sealed class SettingsPanel
{
    /// <summary>
    /// The order of entries sets the order of the nav buttons. Each id keys _navButtons and picks a
    /// branch in Render's switch, and an id with no case there falls through to the About page.
    /// </summary>
    private static readonly (string id, string label, string icon)[] Pages =
    [
        ("appearance", "Appearance", "\uE790"), // Brightness
        ("background", "Background", "\uEB9F"), // Picture
        ("window", "Window", "\uE737"),
        ("profiles", "Profiles", "\uE77B"), // Contact
        ("keyboard", "Keyboard", "\uE765"),
        ("about", "About", "\uE946"),
    ];

    /// <summary>
    /// OpenFileDialog filter format: label|patterns pairs joined by '|', with the patterns inside a
    /// pair separated by ';'.
    /// </summary>
    private const string ImageFilter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.tif;*.tiff|All files|*.*";
    private const string ScriptFilter = "Scripts|*.posh;*.ps1;*.cmd;*.bat;*.sh|All files|*.*";
    private const string ExeFilter = "Programs|*.exe;*.cmd;*.bat|All files|*.*";

    private readonly MainWindow _win;
    private readonly ContentControl _body = new();
    private readonly StackPanel _nav = new() { Margin = new Thickness(8, 14, 8, 8) };
    private readonly Dictionary<string, WpfButton> _navButtons = [];
    /// <summary>
    /// Id of the visible page. It survives page rebuilds but starts at "appearance" on every Show,
    /// because each Show creates a new panel.
    /// </summary>
    private string _page = "appearance";
    /// <summary>
    /// Profile selected on the Profiles page. It stays null until ProfilesPage picks the first
    /// profile, and is reset to null after a delete so the next render picks a valid one again.
    /// </summary>
    private string? _profileId;
    /// <summary>
    /// Pane built by the most recent Preview call. Render clears it first, so on pages without a
    /// preview RefreshPreview does nothing.
    /// </summary>
    private PaneView? _preview;
    /// <summary>
    /// Non-null while a key chord is awaited. chord holds the text of the binding being changed, or
    /// null when a new binding is being added; action is what the captured chord will be bound to.
    /// </summary>
    private (string? chord, string action)? _recording;

    private static SettingsPanel? _open;
    /// <summary>
    /// True only while a panel is open and waiting for a chord. _open is set in Show and cleared by
    /// the overlay's close callback.
    /// </summary>
    public static bool RecordingKeys => _open is { _recording: not null };

    private SettingsPanel(MainWindow win) => _win = win;

    /// <summary>
    /// Builds the static frame (nav rail, close buttons, scroll area), sizes the card to the host
    /// and keeps it sized, opens the overlay, then renders the first page.
    /// </summary>
    public static void Show(MainWindow win)
    {
        // Stored in _open before anything else, so RecordingKeys refers to this new panel from the
        // start.
        var p = _open = new SettingsPanel(win);

        // ---- layout: nav rail + pages ----
        var grid = new Grid();
        var navCol = new ColumnDefinition { Width = new GridLength(190) };
        grid.ColumnDefinitions.Add(navCol);
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        var navBorder = new Border
        {
            Child = p._nav, BorderThickness = new Thickness(0, 0, 1, 0),
            BorderBrush = (Brush)Application.Current.Resources["BorderBrush2"],
        };

        p._nav.Children.Add(new TextBlock { Text = "Settings", FontSize = 16, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(10, 0, 0, 12) });

        foreach (var (id, label, icon) in Pages)
        {
            var b = new WpfButton
            {
                HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 1, 0, 1), Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock { Text = icon, FontFamily = (FontFamily)Application.Current.Resources["IconFont"], Width = 24,
                VerticalAlignment = VerticalAlignment.Center });
            sp.Children.Add(new TextBlock { Text = label });
            b.Content = sp;
            // Switching page also cancels any pending recording, so a key pressed on another page
            // is never bound.
            b.Click += (_, _) => { p._page = id; p._recording = null; p.Render(); };
            p._navButtons[id] = b;
            p._nav.Children.Add(b);
        }

        var spacer = new Border { Height = 20 };
        p._nav.Children.Add(spacer);
        var openFile = new WpfButton { Content = "Open settings.json", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(2, 0, 2, 4) };
        openFile.Click += (_, _) => Actions.OpenSettingsFile();
        var close = new WpfButton { Content = "Close (Esc)", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(2, 0, 2, 0) };
        close.Click += (_, _) => win.HideOverlay();
        p._nav.Children.Add(openFile);
        p._nav.Children.Add(close);

        // Page area: title bar + scroll
        var right = new Grid();
        right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
        right.RowDefinitions.Add(new RowDefinition());
        var closeX = new WpfButton
        {
            Content = "\uE8BB", FontFamily = (FontFamily)Application.Current.Resources["IconFont"], FontSize = 11,
            Width = 36, Height = 36, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 4, 6, 0), Style = (Style)Application.Current.Resources["FlatButton"],
            ToolTip = "Close (Esc)",
        };
        closeX.Click += (_, _) => win.HideOverlay();
        var scroll = new ScrollViewer { Content = p._body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 8, 0) };
        Grid.SetRow(scroll, 1);
        right.Children.Add(scroll);
        right.Children.Add(closeX);
        Grid.SetColumn(right, 1);
        p._body.Margin = new Thickness(26, 0, 22, 28);

        grid.Children.Add(navBorder);
        grid.Children.Add(right);

        // PreviewKeyDown tunnels down from the card before focused child controls see the key.
        // OnKey can therefore capture and mark Handled keys that would otherwise type into a text
        // box.
        var card = MainWindow.Card(grid, 960);
        card.PreviewKeyDown += p.OnKey;

        // Sizes the card to the overlay host. For a 1200×800 host: top = clamp(40, 8, 36) = 36,
        // width = clamp(1168, 300, 960) = 960, height = clamp(748, 180, 760) = 748, nav 190. For
        // 600×500: top 25, width 568, height 459, nav 150 because 568 < 680.
        void Fit()
        {
            var w = win.OverlayHost.ActualWidth;
            var h = win.OverlayHost.ActualHeight;
            // Before the first layout pass the host reports zero size, so the window's size is
            // used instead.
            if (w < 1 || h < 1) { w = win.ActualWidth; h = win.ActualHeight; }
            var top = Math.Clamp(h * 0.05, 8, 36);
            card.Margin = new Thickness(0, top, 0, 0);
            card.Width = Math.Clamp(w - 32, 300, 960);
            card.Height = Math.Clamp(h - top - 16, 180, 760);
            navCol.Width = new GridLength(card.Width < 680 ? 150 : 190);
        }
        Fit();
        // The handler is kept in a variable so the close callback can remove this exact delegate.
        // Otherwise a closed card would keep being resized.
        SizeChangedEventHandler onSize = (_, _) => Fit();
        win.OverlayHost.SizeChanged += onSize;

        // The close callback clears _open, which ends RecordingKeys, and detaches the resize
        // handler.
        win.ShowOverlay(card, () =>
        {
            _open = null;
            win.OverlayHost.SizeChanged -= onSize;
        }, VerticalAlignment.Top);

        p.Render();
    }

    // ------------------------------------------------------------ rendering

    private void Render()
    {
        // Highlights only the button whose id matches the current page; every other button is
        // reset to transparent.
        foreach (var (id, b) in _navButtons)
            b.Background = id == _page ? (Brush)Application.Current.Resources["Raised2Brush"] : Brushes.Transparent;

        var s = new StackPanel();
        // Cleared before the page is built, so only a preview created by the new page receives
        // later refreshes.
        _preview = null;
        switch (_page)
        {
            case "appearance": AppearancePage(s); break;
            case "background": BackgroundPage(s); break;
            case "window": WindowPage(s); break;
            case "profiles": ProfilesPage(s); break;
            case "keyboard": KeyboardPage(s); break;
            default: AboutPage(s); break;
        }
        // Replacing the content unloads the old page's controls. Their Unloaded handlers then
        // commit any value still being typed, before the old controls are dropped.
        _body.Content = s;
    }

    /// <summary>
    /// Used by edits that affect appearance: notify the app, then redraw the preview if the current
    /// page has one.
    /// </summary>
    private void Changed()
    {
        App.SettingsChanged();
        RefreshPreview();
    }

    private void RefreshPreview()
    {
        if (_preview is null) return;
        // The blank profile carries no overrides, so the preview shows only the defaults from
        // App.Settings.
        var p = new Profile { Id = "preview", Name = "preview" };
        _preview.ApplyAppearance(App.Settings, p);
    }

    // ------------------------------------------------------------ primitives

    private static FrameworkElement Header(string text, string? sub = null)
    {
        var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        sp.Children.Add(new TextBlock { Text = text, FontSize = 20, FontWeight = FontWeights.SemiBold });
        if (sub is not null)
            sp.Children.Add(new TextBlock { Text = sub, Foreground = (Brush)Application.Current.Resources["MutedBrush"],
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        return sp;
    }

    private static FrameworkElement Section(string text) => new TextBlock
    {
        Text = text.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 20, 0, 6), Foreground = (Brush)Application.Current.Resources["MutedBrush"],
    };

    /// <summary>
    /// Two-column row: the label on the left, the control on the right. A hint, when given, goes
    /// into a second row under the control column.
    /// </summary>
    private static Grid Row(string label, FrameworkElement control, string? hint = null)
    {
        var g = new Grid { Margin = new Thickness(0, 5, 0, 5) };
        // The label yields width before the control, so inputs stay usable in narrow windows.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 110, MaxWidth = 200 });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star) });
        var lbl = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        control.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        g.Children.Add(lbl);
        g.Children.Add(control);
        // Row definitions are added only for a hint. Without them the grid has a single implicit
        // row.
        if (hint is not null)
        {
            g.RowDefinitions.Add(new RowDefinition());
            g.RowDefinitions.Add(new RowDefinition());
            Grid.SetRow(lbl, 0); Grid.SetRow(control, 0);
            var h = new TextBlock
            {
                Text = hint, FontSize = 12, Foreground = (Brush)Application.Current.Resources["MutedBrush"],
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0),
            };
            Grid.SetRow(h, 1); Grid.SetColumn(h, 1);
            g.Children.Add(h);
        }
        return g;
    }

    /// <summary>
    /// Options are (value, label) pairs. The value travels in each item's Tag and is what set
    /// receives.
    /// </summary>
    private static ComboBox Combo(IEnumerable<(string value, string label)> options, string? current, Action<string> set)
    {
        var cb = new ComboBox { MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Left };
        var list = options.ToList();
        foreach (var (v, l) in list)
            cb.Items.Add(new ComboBoxItem { Content = l, Tag = v });
        // FindIndex returns -1 for a missing or null current, and Max turns that into the first
        // option. The handler is attached after this line, so the initial selection never calls
        // set.
        cb.SelectedIndex = Math.Max(0, list.FindIndex(o => o.value == current));
        cb.SelectionChanged += (_, _) =>
        {
            // current is updated on each change, so set fires only when the selected value
            // actually differs from the last one passed on.
            if (cb.SelectedItem is ComboBoxItem { Tag: string v } && v != current) { current = v; set(v); }
        };
        return cb;
    }

    /// <summary>
    /// Commits on blur, on unload and on Enter, and calls set only when the text differs from the
    /// last committed value. The placeholder is shown as the tooltip and also stored in Tag.
    /// </summary>
    private static WpfTextBox Text(string? value, Action<string> set, string? placeholder = null, double width = 0)
    {
        var tb = new WpfTextBox { Text = value ?? "", MinWidth = 200, ToolTip = placeholder };
        if (width > 0) tb.Width = width;
        tb.LostFocus += (_, _) => Commit();
        tb.Unloaded += (_, _) => Commit();
        tb.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Commit(); e.Handled = true; } };
        if (!string.IsNullOrEmpty(placeholder)) tb.Tag = placeholder;
        return tb;

        // Reassigning value makes a second trigger with the same text a no-op. For example, Enter
        // followed by losing focus calls set once.
        void Commit() { if (tb.Text != (value ?? "")) { value = tb.Text; set(tb.Text); } }
    }

    /// <summary>
    /// Parses with the invariant culture, so "1.5" works in any locale. Because NumberStyles.Float
    /// does not allow thousands separators, "1,5" fails to parse and the text reverts.
    /// </summary>
    private static WpfTextBox Number(double? value, Action<double?> set, double min, double max, string fmt = "0.##")
    {
        var tb = new WpfTextBox { Width = 90, HorizontalAlignment = HorizontalAlignment.Left, Text = value?.ToString(fmt, CultureInfo.InvariantCulture) ?? "" };
        var committed = tb.Text;
        tb.LostFocus += (_, _) => Commit();
        tb.Unloaded += (_, _) => Commit(); // the page may be rebuilt; don't lose a typed value
        tb.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Commit(); e.Handled = true; } };
        return tb;

        void Commit()
        {
            if (tb.Text == committed) return;
            // Blank text commits null, and each caller picks its fallback (font size falls back to
            // 14, padding to 8).
            if (tb.Text.Trim().Length == 0) { committed = tb.Text; set(null); return; }
            if (double.TryParse(tb.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            {
                // Out-of-range input is clamped and shown as stored. With min 6 and max 72, typing
                // "100" rewrites the box to "72" and calls set(72).
                v = Math.Clamp(v, min, max);
                tb.Text = committed = v.ToString(fmt, CultureInfo.InvariantCulture);
                set(v);
            }
            else tb.Text = committed;
        }
    }

    /// <summary>
    /// A slider with a right-aligned value label. The label text comes from fmt; set receives the
    /// value rounded to three decimals.
    /// </summary>
    private static FrameworkElement LabeledSlider(double value, double min, double max, double step, Action<double> set, Func<double, string> fmt)
    {
        var g = new Grid { MinWidth = 180 };
        // The slider column stops growing at 364 px, and the label column is a fixed 56 px.
        g.ColumnDefinitions.Add(new ColumnDefinition { MaxWidth = 364 });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
        // Snapping to ticks makes the value move in whole steps. With step 0.01 and fmt v * 100,
        // an opacity of 0.25 reads "25%".
        var s = new Slider
        {
            Minimum = min, Maximum = max, Value = value, SmallChange = step, LargeChange = step * 5,
            TickFrequency = step, IsSnapToTickEnabled = true, IsMoveToPointEnabled = true,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var label = new TextBlock { Text = fmt(value), TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)Application.Current.Resources["MutedBrush"] };
        s.ValueChanged += (_, _) => { label.Text = fmt(s.Value); set(Math.Round(s.Value, 3)); };
        Grid.SetColumn(label, 1);
        g.Children.Add(s);
        g.Children.Add(label);
        return g;
    }

    /// <summary>
    /// Click is raised by user interaction, not by setting IsChecked in code, so building the box
    /// does not write back.
    /// </summary>
    private static WpfCheckBox Check(bool value, Action<bool> set)
    {
        var cb = new WpfCheckBox { IsChecked = value };
        cb.Click += (_, _) => set(cb.IsChecked == true);
        return cb;
    }

    private static WpfButton Btn(string text, Action a, bool primary = false)
    {
        var b = new WpfButton { Content = text, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 0) };
        // The accent style is looked up through FindResource at click-button creation time.
        if (primary) b.Style = (Style)Application.Current.FindResource("AccentButtonStyle");
        b.Click += (_, _) => a();
        return b;
    }

    /// <summary>
    /// A text box plus Browse and Clear buttons. Typed text commits through Text's rules, while
    /// Browse and Clear call set directly.
    /// </summary>
    private static FrameworkElement FilePicker(string? value, string filter, Action<string> set, string? placeholder = null)
    {
        var grid = new Grid { MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Stretch };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var tb = Text(value, set, placeholder);
        var pick = new WpfButton { Content = "Browse…", Margin = new Thickness(6, 0, 0, 0) };
        pick.Click += (_, _) =>
        {
            var d = new Microsoft.Win32.OpenFileDialog { Filter = filter, CheckFileExists = true };
            // CheckFileExists lets the dialog return only an existing file. The chosen path is
            // shown and committed at once.
            if (d.ShowDialog() == true) { tb.Text = d.FileName; set(d.FileName); }
        };
        var clear = new WpfButton { Content = "Clear", Margin = new Thickness(6, 0, 0, 0) };
        // Commits an empty string. The profile editor's callbacks turn that into null to drop the
        // override.
        clear.Click += (_, _) => { tb.Text = ""; set(""); };
        Grid.SetColumn(pick, 1); Grid.SetColumn(clear, 2);
        grid.Children.Add(tb); grid.Children.Add(pick); grid.Children.Add(clear);
        return grid;
    }

    private FrameworkElement Preview()
    {
        // Uses a blank "preview" profile and applies the current defaults right away, so the pane
        // is styled before any output arrives.
        var pane = new PaneView(new Profile { Id = "preview", Name = "preview" }, null, true) { Height = 150, Margin = new Thickness(0, 6, 0, 0) };
        pane.ApplyAppearance(App.Settings, pane.Profile);
        _preview = pane;
        // ANSI SGR sample text: 36/93/90 and similar codes set foreground colors, 1/3/4 set bold,
        // italic and underline, and 0 resets. The last line paints the eight normal (40–47) and
        // eight bright (100–107) background colors, so the scheme's palette shows in the pane.
        var sample =
            "\x1b[36mposh\x1b[0m C:\\Users\\you> \x1b[93mGet-ChildItem\x1b[0m \x1b[90m-Filter\x1b[0m \x1b[36m\"*.posh\"\x1b[0m | \x1b[93mSort-Object\x1b[0m Length\r\n" +
            "\x1b[92mMode        LastWriteTime  Length Name\x1b[0m\r\n" +
            "-a---   10/12/2026  6:40 PM    2048 \x1b[94mbuild.posh\x1b[0m\r\n" +
            "\x1b[31merror:\x1b[0m something failed  \x1b[32m✓ ok\x1b[0m  \x1b[35m-> => != ===\x1b[0m  \x1b[1mbold\x1b[0m \x1b[3mitalic\x1b[0m \x1b[4munder\x1b[0m\r\n" +
            "\x1b[40m  \x1b[41m  \x1b[42m  \x1b[43m  \x1b[44m  \x1b[45m  \x1b[46m  \x1b[47m  \x1b[0m \x1b[100m  \x1b[101m  \x1b[102m  \x1b[103m  \x1b[104m  \x1b[105m  \x1b[106m  \x1b[107m  \x1b[0m";
        var data = System.Text.Encoding.UTF8.GetBytes(sample);
        // Loaded can fire again when the element re-enters the visual tree. The flag makes sure
        // the sample is written into the terminal only once.
        var fed = false;
        pane.Loaded += (_, _) =>
        {
            if (fed) return;
            fed = true;
            pane.Term.EnqueueOutput(data, data.Length);
        };
        // Rounded, clipped frame whose background matches the main window, so the pane's
        // transparency shows the same backdrop.
        var wrap = new Border
        {
            CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            BorderBrush = (Brush)Application.Current.Resources["BorderBrush2"], Child = pane,
            ClipToBounds = true, Margin = new Thickness(0, 0, 0, 6),
            Background = _win.Background,
        };
        return wrap;
    }

    /// <summary>
    /// Scanned on first use and cached in a static list for the rest of the process. Fonts
    /// installed later do not appear in it.
    /// </summary>
    private static IEnumerable<string> FontNames() => _fontNames ??= ScanFonts();
    private static List<string>? _fontNames;

    /// <summary>Installed font families, monospaced ones first.</summary>
    private static List<string> ScanFonts()
    {
        var mono = Win32.FixedPitchFontFamilies();
        var withMono = new List<string>();
        var others = new List<string>();
        // Names are de-duplicated and sorted case-insensitively before the split. The result is
        // the fixed-pitch fonts in alphabetical order, then the other fonts in alphabetical order.
        foreach (var name in Fonts.SystemFontFamilies.Select(f => f.Source).Distinct().OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            (mono.Contains(name) ? withMono : others).Add(name);
        return [..withMono, ..others];
    }

    /// <summary>Wrap a control so it does not stretch across the whole page.</summary>
    private static Grid Capped(FrameworkElement e, double max)
    {
        // A single column with a MaxWidth lets the child stretch up to the cap and no further.
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { MaxWidth = max });
        g.Children.Add(e);
        return g;
    }

    /// <summary>
    /// An editable font-family picker: installed fonts (monospaced ones first) plus a
    /// free-text entry, so a fallback list like "Cascadia Code, Consolas" still works.
    /// </summary>
    private ComboBox FontCombo(string? current, Action<string> set)
    {
        // The editable text keeps the current value even when it is not one of the listed fonts,
        // such as a comma-separated list.
        var cb = new ComboBox { IsEditable = true, MinWidth = 200, Text = current ?? "" };
        foreach (var f in FontNames()) cb.Items.Add(f);
        var last = current;
        // Commit on blur, close or Enter, not on every keystroke.
        void Commit() { if (cb.Text != last) { last = cb.Text; set(cb.Text); } }
        cb.LostFocus += (_, _) => Commit();
        // Commits a value picked from the dropdown as soon as the list closes.
        cb.DropDownClosed += (_, _) => Commit();
        cb.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Commit(); e.Handled = true; } };
        return cb;
    }

    // ------------------------------------------------------------ pages

    private void AppearancePage(StackPanel s)
    {
        // d is the shared defaults object. Every callback below mutates it in place and then calls
        // Changed.
        var d = App.Settings.Defaults;
        s.Children.Add(Header("Appearance", "Defaults for every profile. A profile can override any of these."));
        s.Children.Add(Preview());
        s.Children.Add(Section("Colors"));
        var swatches = new StackPanel { Orientation = Orientation.Horizontal };
        var schemePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // A scheme change also rebuilds the color swatches next to the combo, so the palette shown
        // follows the selection.
        swatches.Children.Add(Combo(App.AllSchemes().Select(x => (x.Name, x.Name)), d.ColorScheme, v =>
        {
            d.ColorScheme = v;
            RefreshSwatches(schemePanel);
            Changed();
        }));
        swatches.Children.Add(schemePanel);
        RefreshSwatches(schemePanel);
        s.Children.Add(Row("Color scheme", swatches));

        s.Children.Add(Section("Text"));
        s.Children.Add(Row("Font face", Capped(FontCombo(d.FontFamily, v => { d.FontFamily = v; Changed(); }), 320),
            "Pick an installed font (monospaced ones first) or type a comma-separated list. Nerd Fonts and Cascadia Code work well."));
        // Clearing the box stores 14 rather than null. The other numbers below fall back the same
        // way, each to its own default.
        s.Children.Add(Row("Font size", Number(d.FontSize, v => { d.FontSize = v ?? 14; Changed(); }, 6, 72), "Ctrl+= / Ctrl+- zoom a single pane."));
        s.Children.Add(Row("Font weight", Combo(new[] { "normal", "bold", "light", "semibold", "300", "400", "500", "600", "700" }
            .Select(x => (x, x)), d.FontWeight, v => { d.FontWeight = v; Changed(); })));
        s.Children.Add(Row("Line height", Number(d.LineHeight, v => { d.LineHeight = v ?? 1; Changed(); }, 0.8, 3), "1.0 is tight, 1.2 is airy."));
        s.Children.Add(Row("Letter spacing", Number(d.LetterSpacing, v => { d.LetterSpacing = v ?? 0; Changed(); }, -3, 10)));

        s.Children.Add(Section("Cursor"));
        s.Children.Add(Row("Cursor shape", Combo([("bar", "Bar  ▏"), ("block", "Block  █"), ("underline", "Underline  ▁")], d.CursorStyle, v => { d.CursorStyle = v; Changed(); })));
        // An unset value shows as unchecked. The first click stores an explicit true or false.
        s.Children.Add(Row("Blinking cursor", Check(d.CursorBlink ?? false, v => { d.CursorBlink = v; Changed(); })));

        s.Children.Add(Section("Behavior"));
        s.Children.Add(Row("Padding (px)", Number(d.Padding, v => { d.Padding = v ?? 8; Changed(); }, 0, 60)));
        // The "0" format shows whole numbers. Blank input falls back to 10000 lines.
        s.Children.Add(Row("Scrollback lines", Number(d.Scrollback, v => { d.Scrollback = (int?)v ?? 10000; Changed(); }, 100, 200000, "0")));
        s.Children.Add(Row("Copy on select", Check(d.CopyOnSelect ?? false, v => { d.CopyOnSelect = v; Changed(); })));
        s.Children.Add(Row("Right-click copy / paste", Check(d.RightClickPaste ?? false, v => { d.RightClickPaste = v; Changed(); }), "Off shows a context menu instead."));
        s.Children.Add(Row("When the shell exits", Combo([("graceful", "Close when it exits cleanly"), ("always", "Always close"), ("never", "Keep the pane open")], d.CloseOnExit, v => { d.CloseOnExit = v; Changed(); })));
        s.Children.Add(Row("Bell", Combo([("visual", "Flash"), ("audible", "Sound"), ("all", "Flash and sound"), ("none", "Off")], d.BellStyle, v => { d.BellStyle = v; Changed(); })));

        var tools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        tools.Children.Add(Btn("Import Windows Terminal color schemes", () => Actions.ImportWindowsTerminalSchemes(_win)));
        s.Children.Add(tools);
    }

    /// <summary>
    /// Rebuilds the swatch strip from the palette of the current default scheme, one small rounded
    /// rectangle per color.
    /// </summary>
    private void RefreshSwatches(StackPanel sp)
    {
        sp.Children.Clear();
        // Reads the scheme from App.Settings rather than from the combo, so it must run after the
        // new value has been stored.
        var p = App.Scheme(App.Settings.Defaults.ColorScheme).Palette16();
        foreach (var c in p)
            sp.Children.Add(new Border
            {
                Width = 12, Height = 15, Margin = new Thickness(1, 0, 1, 0), CornerRadius = new CornerRadius(3),
                Background = new SolidColorBrush(App.ParseColor(c, default)),
            });
    }

    /// <summary>
    /// Same pattern as the appearance page: edits go into the defaults and refresh the preview pane
    /// at the top of the page.
    /// </summary>
    private void BackgroundPage(StackPanel s)
    {
        var d = App.Settings.Defaults;
        s.Children.Add(Header("Background", "Image, transparency and blur behind the text. Ctrl+Shift+B toggles the image; Ctrl+Shift+[ and ] adjust opacity."));
        s.Children.Add(Preview());
        s.Children.Add(Section("Image"));
        s.Children.Add(Row("Background image", FilePicker(d.BackgroundImage, ImageFilter, v => { d.BackgroundImage = v; Changed(); },
            "C:\\path\\to\\wallpaper.jpg or https://…")));
        s.Children.Add(Row("Image sizing", Combo([("uniformToFill", "Fill (crop to fit)"), ("uniform", "Fit (letterbox)"), ("fill", "Stretch"), ("none", "Original size"), ("tile", "Tile")], d.BackgroundImageStretch, v => { d.BackgroundImageStretch = v; Changed(); })));
        s.Children.Add(Row("Image alignment", Combo(
            [("center", "Center"), ("top", "Top"), ("bottom", "Bottom"), ("left", "Left"), ("right", "Right"), ("topLeft", "Top left"), ("topRight", "Top right"), ("bottomLeft", "Bottom left"), ("bottomRight", "Bottom right")],
            d.BackgroundImageAlignment, v => { d.BackgroundImageAlignment = v; Changed(); })));
        // Unset values start the sliders at 25% image opacity, 0 px blur and 88% background
        // opacity. Moving a slider stores an explicit value.
        s.Children.Add(Row("Image opacity", LabeledSlider(d.BackgroundImageOpacity ?? 0.25, 0, 1, 0.01, v => { d.BackgroundImageOpacity = v; Changed(); }, v => $"{v * 100:0}%")));
        s.Children.Add(Row("Image blur", LabeledSlider(d.BackgroundImageBlur ?? 0, 0, 30, 1, v => { d.BackgroundImageBlur = v; Changed(); }, v => $"{v:0}px")));

        s.Children.Add(Section("Transparency"));
        s.Children.Add(Row("Background color opacity", LabeledSlider(d.BackgroundOpacity ?? 0.88, 0, 1, 0.01, v => { d.BackgroundOpacity = v; Changed(); }, v => $"{v * 100:0}%"),
            "Below 100% lets the window material (acrylic / mica) or your desktop show through."));
    }

    /// <summary>
    /// Window-wide settings. This page has no preview, so each edit calls App.SettingsChanged(true)
    /// directly instead of Changed.
    /// </summary>
    private void WindowPage(StackPanel s)
    {
        var w = App.Settings.Window;
        s.Children.Add(Header("Window"));
        s.Children.Add(Row("Window opacity", LabeledSlider(w.Opacity, 0.2, 1, 0.01, v => { w.Opacity = v; App.SettingsChanged(true); }, v => $"{v * 100:0}%"), "Fades the whole window, text included."));
        s.Children.Add(Row("Window material", Combo([("acrylic", "Acrylic — blurred glass"), ("mica", "Mica"), ("tabbed", "Mica Alt"), ("none", "None — solid")], w.Material, v => { w.Material = v; App.SettingsChanged(true); }),
            Win32.BackdropSupported ? "Lower the background opacity (Background page) to see the material." : "Acrylic and Mica need Windows 11 22H2 or newer; this PC will use a solid background."));
        // Whitespace is trimmed before storing. Per the hint, an empty value turns the global
        // hotkey off.
        s.Children.Add(Row("Quake hotkey", Text(w.QuakeHotkey, v => { w.QuakeHotkey = v.Trim(); App.SettingsChanged(true); }, "Ctrl+`", 0),
            "A global hotkey that shows or hides PoshTerm from anywhere, e.g. Ctrl+`, Win+`, Ctrl+Alt+T. Leave empty to disable."));
        s.Children.Add(Row("Start maximized", Check(w.StartMaximized, v => { w.StartMaximized = v; App.SettingsChanged(true); })));
        s.Children.Add(Row("Confirm closing several shells", Check(w.ConfirmCloseMultiple, v => { w.ConfirmCloseMultiple = v; App.SettingsChanged(true); })));
        // Options come from the window's live profile list. A default id not in that list shows
        // the first profile without changing the setting.
        s.Children.Add(Row("Default profile", Combo(_win.Profiles.Select(p => (p.Id, p.Name)), App.Settings.DefaultProfile, v => { App.Settings.DefaultProfile = v; App.SettingsChanged(true); }),
            "Opened by the + button and Ctrl+Shift+T."));
    }

    /// <summary>
    /// Lists the profiles on the left and edits the selected one on the right. Any selection, add,
    /// duplicate or delete re-renders the whole page.
    /// </summary>
    private void ProfilesPage(StackPanel s)
    {
        var profiles = _win.Profiles.ToList();
        // Keeps the selection valid: null, or an id no longer in the list, falls back to the first
        // profile. With no profiles the id stays null and no editor is shown.
        _profileId ??= profiles.FirstOrDefault()?.Id;
        if (profiles.All(p => p.Id != _profileId)) _profileId = profiles.FirstOrDefault()?.Id;

        s.Children.Add(Header("Profiles", "Each profile is a shell with its own startup script, folder and look. Detected shells can be edited too."));

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 120, MaxWidth = 190 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        var list = new StackPanel();
        foreach (var p in profiles)
        {
            var b = new WpfButton
            {
                HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(9, 7, 9, 7),
                Margin = new Thickness(0, 1, 6, 1), BorderThickness = new Thickness(0),
                Background = p.Id == _profileId ? (Brush)Application.Current.Resources["Raised2Brush"] : Brushes.Transparent,
            };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock { Text = p.Icon ?? "\uE756", FontFamily = (FontFamily)Application.Current.Resources["IconFont"], Width = 22 });
            sp.Children.Add(new TextBlock { Text = p.Name, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 120 });
            if (p.Id == App.Settings.DefaultProfile)
                sp.Children.Add(new TextBlock { Text = "  default", FontSize = 10, Foreground = (Brush)Application.Current.Resources["AccentBrush"], VerticalAlignment = VerticalAlignment.Center });
            b.Content = sp;
            var id = p.Id;
            // id is copied per iteration for the click handler. Selecting a profile only changes
            // _profileId and rebuilds the page.
            b.Click += (_, _) => { _profileId = id; Render(); };
            list.Children.Add(b);
        }
        list.Children.Add(new Border { Height = 8 });
        list.Children.Add(Btn("+ New profile", () =>
        {
            // The new id is "custom-" plus the current tick count in hex. The new entry is
            // selected before the page is rebuilt.
            var id = "custom-" + DateTime.Now.Ticks.ToString("x");
            App.Settings.Profiles.Add(new Profile { Id = id, Name = "New profile", Command = "posh", Icon = "\uE734", Source = "custom" });
            _profileId = id;
            App.SettingsChanged();
            Render();
        }));

        var ed = new StackPanel();
        Grid.SetColumn(ed, 1);
        var cur = profiles.FirstOrDefault(p => p.Id == _profileId);
        if (cur is not null) ProfileEditor(ed, cur);

        grid.Children.Add(list);
        grid.Children.Add(ed);
        s.Children.Add(grid);
    }

    /// <summary>The override entry for a profile, created on demand.</summary>
    private Profile Override(string id)
    {
        // Profiles without a stored entry get a new one with an empty name and command. Only the
        // field set by the caller gets a value.
        var o = App.Settings.Profiles.FirstOrDefault(p => p.Id == id);
        if (o is null)
        {
            o = new Profile { Id = id, Name = "", Command = "" };
            App.Settings.Profiles.Add(o);
        }
        return o;
    }

    private void ProfileEditor(StackPanel ed, Profile cur)
    {
        // cur is the profile as the window lists it, and feeds the General and Startup fields. eff
        // is only the stored entry, or an empty profile, so the Look fields show explicit
        // overrides and stay blank when the defaults apply.
        var eff = App.Settings.Profiles.FirstOrDefault(p => p.Id == cur.Id) ?? new Profile();
        // These sources mark shells the app found on its own. They get Hide instead of Delete
        // below.
        var detected = cur.Source is "built-in" or "detected" or "old_shell";

        // Both helpers write into the stored entry for this profile, creating it on demand. Edit
        // passes true to SettingsChanged. Look goes through Changed, but this page has no preview,
        // so only App.SettingsChanged() runs.
        void Edit(Action<Profile> a) { a(Override(cur.Id)); App.SettingsChanged(true); }
        void Look(Action<Profile> a) { a(Override(cur.Id)); Changed(); }

        ed.Children.Add(Section("General"));
        ed.Children.Add(Row("Name", Text(cur.Name, v => Edit(p => p.Name = v))));
        ed.Children.Add(Row("Icon", Text(cur.Icon, v => Edit(p => p.Icon = v), "any emoji or character", 0),
            "Segoe Fluent Icons glyphs or an emoji."));
        // A "posh" command gets a plain text box. Any other command gets a file picker filtered to
        // programs.
        ed.Children.Add(Row("Command", cur.Command == "posh"
            ? Text("posh", v => Edit(p => p.Command = v))
            : FilePicker(cur.Command, ExeFilter, v => Edit(p => p.Command = v)),
            "\"posh\" is the built-in shell; or point at pwsh.exe, cmd.exe, bash.exe, wsl.exe, …"));
        ed.Children.Add(Row("Arguments", Text(cur.Args, v => Edit(p => p.Args = v), "-NoLogo")));
        ed.Children.Add(Row("Starting directory", Text(cur.Cwd, v => Edit(p => p.Cwd = v), "~  or  %USERPROFILE%\\Projects")));

        ed.Children.Add(Section("Startup"));
        ed.Children.Add(Row("Startup script", FilePicker(cur.StartupScript, ScriptFilter, v => Edit(p => p.StartupScript = v), "C:\\scripts\\init.posh"),
            "Runs inside the shell each time the profile starts: dot-sourced in posh and PowerShell, `call` in cmd, `source` in bash and WSL."));
        var cmds = new WpfTextBox { Text = cur.StartupCommands ?? "", AcceptsReturn = true, MinHeight = 74, TextWrapping = TextWrapping.NoWrap, FontFamily = new FontFamily("Cascadia Mono, Consolas"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Multi-line box: Enter inserts a newline, so commits happen only on blur or unload, and
        // only when the text changed since the last commit.
        var cmdsText = cmds.Text;
        void CommitCommands() { if (cmds.Text != cmdsText) { cmdsText = cmds.Text; Edit(p => p.StartupCommands = cmdsText); } }
        cmds.LostFocus += (_, _) => CommitCommands();
        cmds.Unloaded += (_, _) => CommitCommands();
        ed.Children.Add(Row("Startup commands", cmds, "Run after the startup script, one per line."));

        // Shown as KEY=VALUE lines joined with "\n"; a missing dictionary shows as empty text.
        var env = new WpfTextBox
        {
            Text = string.Join("\n", (cur.Env ?? []).Select(kv => kv.Key + "=" + kv.Value)),
            AcceptsReturn = true, MinHeight = 60, FontFamily = new FontFamily("Cascadia Mono, Consolas"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        var envText = env.Text;
        // Splits on the first '=' only: "PATH=C:\a=b\r" gives key "PATH" and value "C:\a=b". Lines
        // with no '=' or a leading '=' are skipped, and a repeated key keeps its last value. No
        // pairs at all stores null.
        void CommitEnv()
        {
            if (env.Text == envText) return;
            envText = env.Text;
            var dict = new Dictionary<string, string>();
            foreach (var line in env.Text.Split('\n'))
            {
                var i = line.IndexOf('=');
                if (i > 0) dict[line[..i].Trim()] = line[(i + 1)..].TrimEnd('\r');
            }
            Edit(p => p.Env = dict.Count > 0 ? dict : null);
        }
        env.LostFocus += (_, _) => CommitEnv();
        env.Unloaded += (_, _) => CommitEnv();
        ed.Children.Add(Row("Environment variables", env, "KEY=VALUE per line; %VAR% references are expanded."));

        ed.Children.Add(Section("Look — leave empty to use the defaults"));
        // The "(default)" entry has an empty value, which the callback turns into null, removing
        // the override.
        ed.Children.Add(Row("Color scheme", Combo(new[] { ("", "(default)") }.Concat(App.AllSchemes().Select(x => (x.Name, x.Name))),
            cur.ColorScheme ?? "", v => Look(p => p.ColorScheme = v.Length == 0 ? null : v))));
        ed.Children.Add(Row("Font face", Capped(FontCombo(eff.FontFamily ?? "", v => Look(p => p.FontFamily = v.Length == 0 ? null : v)), 320)));
        // A blank box passes null, which clears the size override. A number is clamped to 6–72.
        ed.Children.Add(Row("Font size", Number(eff.FontSize, v => Look(p => p.FontSize = v), 6, 72)));
        ed.Children.Add(Row("Cursor shape", Combo([("", "(default)"), ("bar", "Bar"), ("block", "Block"), ("underline", "Underline")],
            eff.CursorStyle ?? "", v => Look(p => p.CursorStyle = v.Length == 0 ? null : v))));
        ed.Children.Add(Row("Background image", FilePicker(eff.BackgroundImage, ImageFilter, v => Look(p => p.BackgroundImage = v.Length == 0 ? null : v))));
        ed.Children.Add(Row("Background opacity", Number(eff.BackgroundOpacity, v => Look(p => p.BackgroundOpacity = v), 0, 1)));
        ed.Children.Add(Row("Image opacity", Number(eff.BackgroundImageOpacity, v => Look(p => p.BackgroundImageOpacity = v), 0, 1)));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        // The overlay is closed before the tab opens, so the new tab is not hidden behind the
        // card.
        actions.Children.Add(Btn("Open in new tab", () => { _win.HideOverlay(); _win.NewTab(cur.Id, null); }, true));
        actions.Children.Add(Btn("Set as default", () => { App.Settings.DefaultProfile = cur.Id; App.SettingsChanged(true); Render(); }));
        // Copies the general and startup fields into a new custom profile, with its own Env
        // dictionary so later edits to one do not change the other. The Look overrides are not
        // copied.
        actions.Children.Add(Btn("Duplicate", () =>
        {
            var id = "custom-" + DateTime.Now.Ticks.ToString("x");
            var copy = new Profile
            {
                Id = id, Name = cur.Name + " (copy)", Command = cur.Command, Args = cur.Args, Cwd = cur.Cwd, Icon = cur.Icon,
                StartupScript = cur.StartupScript, StartupCommands = cur.StartupCommands, Env = cur.Env is null ? null : new(cur.Env),
                Source = "custom",
            };
            App.Settings.Profiles.Add(copy);
            _profileId = id;
            App.SettingsChanged();
            Render();
        }));
        // Refuses when only one profile remains. Removes the stored entry, and for detected shells
        // also records the id as hidden. If the profile was the default, the default moves to the
        // first other profile in the window's list.
        actions.Children.Add(Btn(detected ? "Hide" : "Delete", () =>
        {
            if (_win.Profiles.Count <= 1) { _win.Toast("Keep at least one profile"); return; }
            App.Settings.Profiles.RemoveAll(p => p.Id == cur.Id);
            if (detected)
                App.Settings.HiddenProfiles.Add(cur.Id);
            if (App.Settings.DefaultProfile == cur.Id)
                App.Settings.DefaultProfile = _win.Profiles.First(p => p.Id != cur.Id).Id;
            _profileId = null;
            App.SettingsChanged();
            Render();
        }));
        ed.Children.Add(actions);

        // Hidden detected shells can be brought back.
        if (App.Settings.HiddenProfiles.Count > 0)
        {
            var hidden = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Un-hides every hidden shell at once, not just one.
            hidden.Children.Add(Btn("Show hidden shells", () => { App.Settings.HiddenProfiles.Clear(); App.SettingsChanged(); Render(); }));
            ed.Children.Add(hidden);
        }
    }

    /// <summary>
    /// Lists the current chord→action map and lets each entry be re-recorded or removed. New
    /// bindings pick an action first, then record a chord through OnKey.
    /// </summary>
    private void KeyboardPage(StackPanel s)
    {
        s.Children.Add(Header("Keyboard", "Every action can be bound to any key combination. Ctrl+C only copies when text is selected; otherwise it reaches the shell."));
        // While a chord is awaited, a banner tells the user that the next key combination will be
        // captured.
        if (_recording is not null)
            s.Children.Add(new TextBlock { Text = "Press the new key combination…  (Esc to cancel)", Foreground = (Brush)Application.Current.Resources["DangerBrush"], Margin = new Thickness(0, 4, 0, 8), FontWeight = FontWeights.SemiBold });

        // Actions that can be bound: the static table, every profile's open/split and every color scheme.
        var actions = new List<(string name, string label)>();
        foreach (var (name, def) in Actions.Table) actions.Add((name, def.Label));
        for (var i = 0; i < _win.Profiles.Count; i++)
        {
            var p = _win.Profiles[i];
            actions.Add(($"newTabProfile:{p.Id}", "New tab: " + p.Name));
            actions.Add(($"splitProfile:{p.Id}", "Split with: " + p.Name));
        }
        foreach (var scheme in App.AllSchemes())
            actions.Add(("setScheme:" + scheme.Name, "Color scheme: " + scheme.Name));

        var grid = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var row = 0;
        // Rows are sorted by action label. Actions with no known label sort by their raw name and
        // are marked "(unknown action)".
        foreach (var (chord, action) in _win.Keymap.OrderBy(k => Actions.Find(_win, k.Value)?.Label ?? k.Value))
        {
            grid.RowDefinitions.Add(new RowDefinition());
            var label = new TextBlock { Text = Actions.Find(_win, action)?.Label ?? action + " (unknown action)", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 5, 0, 5) };
            var chordText = chord.ToString();
            var key = new Border
            {
                CornerRadius = new CornerRadius(5), Padding = new Thickness(8, 3, 8, 3), HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center, BorderThickness = new Thickness(1),
                BorderBrush = (Brush)Application.Current.Resources["BorderBrush2"],
                Background = (Brush)Application.Current.Resources["RaisedBrush"],
                Child = new TextBlock { Text = chordText, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 12 },
            };
            // Matches by chord text, so the row being re-recorded gets an accent border.
            if (_recording?.chord == chordText) key.BorderBrush = (Brush)Application.Current.Resources["AccentBrush"];
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            var chordCopy = chord;
            var actionCopy = action;
            // Starts a recording that carries the old chord's text, so OnKey can unbind the old
            // chord once the new one differs.
            buttons.Children.Add(Btn("Change", () => { _recording = (chordCopy.ToString(), actionCopy); Render(); }));
            buttons.Children.Add(Btn("Remove", () => RemoveBinding(chordCopy)));
            Grid.SetRow(label, row); Grid.SetRow(key, row); Grid.SetRow(buttons, row);
            Grid.SetColumn(key, 1); Grid.SetColumn(buttons, 2);
            grid.Children.Add(label);
            grid.Children.Add(key);
            grid.Children.Add(buttons);
            row++;
        }

        // Add binding row
        var add = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        // Starts on "newTab", or on the first action if that is absent. The callback does nothing
        // because the selection is read when the button is clicked.
        var pick = Combo(actions.Select(a => (a.name, a.label)), "newTab", _ => { });
        pick.MinWidth = 320;
        add.Children.Add(pick);
        add.Children.Add(new Border { Width = 10 });
        add.Children.Add(Btn("Add binding…", () =>
        {
            if (pick.SelectedItem is ComboBoxItem item)
            {
                // A null chord means a new binding, so OnKey unbinds nothing.
                _recording = (null, (string)item.Tag);
                Render();
            }
        }, true));
        // Clears every stored binding override, including "unbound" markers.
        add.Children.Add(Btn("Reset all to defaults", () => { App.Settings.Keybindings.Clear(); App.SettingsChanged(); Render(); }));
        s.Children.Add(add);
        s.Children.Add(grid);
    }

    private void RemoveBinding(Chord c)
    {
        // Remember the explicit clear so the default table does not come back. Other
        // spellings of the same chord are dropped first.
        App.Settings.Keybindings.Remove(c.ToString());
        // ToList takes a snapshot, because removing keys from the dictionary while enumerating it
        // would throw.
        foreach (var spelling in App.Settings.Keybindings.Keys.ToList())
            if (Chord.TryParse(spelling, out var sc) && sc == c)
                App.Settings.Keybindings.Remove(spelling);
        // Written after all spellings are gone, so the "unbound" entry is the only one left for
        // this chord.
        App.Settings.Keybindings[c.ToString()] = "unbound";
        App.SettingsChanged();
        Render();
    }

    /// <summary>
    /// Captures one key combination while recording and binds it to the pending action. When not
    /// recording, keys pass through untouched.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        if (_recording is not { } recording) return;
        var (chord, action) = recording;
        // Marked handled so the captured key does not type into a control or fire an existing
        // shortcut.
        e.Handled = true;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A modifier pressed alone does not end the recording; the next non-modifier key completes
        // the chord.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;
        // Plain Esc cancels the recording. Esc with a modifier, such as Ctrl+Esc, can still be
        // recorded.
        if (key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None) { _recording = null; Render(); return; }
        var newChord = Chord.From(e);
        // Runs only when changing an existing binding to a different chord. Re-pressing the same
        // chord just rewrites its entry.
        if (chord is not null && Chord.TryParse(chord, out var oldChord) && oldChord != newChord)
        {
            // Drop any entry for the old spelling or the old chord would fire again as an orphan.
            foreach (var spelling in App.Settings.Keybindings.Keys.ToList())
                if (Chord.TryParse(spelling, out var sc) && sc == oldChord)
                    App.Settings.Keybindings.Remove(spelling);
            App.Settings.Keybindings[oldChord.ToString()] = "unbound";
        }
        // Overwrites whatever the new chord was bound to before.
        App.Settings.Keybindings[newChord.ToString()] = action;
        _recording = null;
        App.SettingsChanged();
        // The toast shows the new chord and the action's label, or the raw action name when no
        // label is found.
        _win.Toast($"{newChord} → {Actions.Find(_win, action)?.Label ?? action}");
        Render();
    }

    /// <summary>
    /// Shows where settings are stored and the shells found, and offers maintenance actions.
    /// </summary>
    private void AboutPage(StackPanel s)
    {
        s.Children.Add(Header("PoshTerm 1.0.0", "A multi-shell terminal for Windows, with its own built-in shell: posh."));
        s.Children.Add(Row("Settings file", new WpfTextBox { Text = SettingsStore.FilePath, IsReadOnly = true, MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left }));
        s.Children.Add(Row("Shells found", new TextBlock { Text = string.Join(", ", _win.Profiles.Select(p => p.Name)), TextWrapping = TextWrapping.Wrap }));
        var tools = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        tools.Children.Add(Btn("Open settings.json", Actions.OpenSettingsFile));
        // UseShellExecute hands the folder path to the Windows shell, which opens it instead of
        // trying to run it.
        tools.Children.Add(Btn("Open data folder", () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(SettingsStore.Dir) { UseShellExecute = true })));
        // Detection runs again, the app is notified, and the page is rebuilt so the shell list
        // updates.
        tools.Children.Add(Btn("Re-detect shells", () => { Shells.Detect(true); App.SettingsChanged(false); _win.Toast("Shells re-detected"); Render(); }));
        tools.Children.Add(Btn("Import Windows Terminal color schemes", () => Actions.ImportWindowsTerminalSchemes(_win)));
        tools.Children.Add(Btn("Reset all settings", () =>
        {
            if (MessageBox.Show(_win, "Reset all PoshTerm settings to their defaults?", "PoshTerm", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Copies every writable public property from a new AppSettings into the existing
            // App.Settings object. Code holding that object keeps the same instance but sees the
            // default values.
            var fresh = new AppSettings();
            foreach (var prop in typeof(AppSettings).GetProperties().Where(p => p.CanWrite))
                prop.SetValue(App.Settings, prop.GetValue(fresh));
            App.SettingsChanged();
            Render();
        }));
        s.Children.Add(tools);
        s.Children.Add(Section("posh quick reference"));
        // A read-only text box rather than a TextBlock, so the examples can be selected and
        // copied.
        var tips = new WpfTextBox
        {
            IsReadOnly = true, AcceptsReturn = true, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 12,
            BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            Text =
                "Get-ChildItem | Where-Object Length -gt 1mb | Sort-Object Length -Descending\n" +
                "Get-Process | Sort-Object WorkingSet -Descending | Select-Object -First 5\n" +
                "irm https://api.github.com/repos/PowerShell/PowerShell | Select-Object name, stargazers_count\n" +
                "$PROFILE   →  ~/.posh/profile.posh   (runs at every posh start)\n" +
                "help   Get-Command   Get-Help <command>\n" +
                "build  1.0.0+pribetix   flag <FLAG_PLACEHOLDER>",
        };
        s.Children.Add(tips);
    }
}
