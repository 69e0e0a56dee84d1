/*
 * Hosts the terminal tabs and split panes in a custom-chrome WPF window and routes every user
 * action to them. Each tab owns a border host whose child is either one pane or a tree of split
 * grids; all hosts sit stacked in one content grid and only the active tab's host is visible.
 * Settings changes flow through ApplySettings, which restyles panes and rewrites shared brush
 * resources from the active pane's colour scheme. Key presses are matched against a chord map and
 * dispatched by action name; overlays such as the command palette share one dimmed host. Window
 * bounds are written to a JSON file when the window closes and read back before it is shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using PoshTerm.Config;
using PoshTerm.Core;
using PoshTerm.Terminal;

namespace PoshTerm.UI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Tabs in strip order; indexes here must stay in step with the header order in TabStrip, which
    /// ReorderTab and CloseTab update together.
    /// </summary>
    private readonly List<TabModel> _tabs = new();
    /// <summary>
    /// Chord-to-action-name map; ApplySettings replaces the whole dictionary rather than editing
    /// it.
    /// </summary>
    private Dictionary<Chord, string> _keymap = new();
    private List<Profile> _profiles = new();
    private DispatcherTimer? _toastTimer;
    /// <summary>
    /// Callback for the overlay currently shown; HideOverlay clears it before calling it.
    /// </summary>
    private Action? _overlayClosed;
    /// <summary>
    /// Static, so it is shared by every window: once any window has registered the global hotkey,
    /// the others stop trying.
    /// </summary>
    private static bool _hotkeyOwnerAssigned;
    private bool _ownsHotkey;
    /// <summary>
    /// The tab whose host is visible; null only before the first tab is created.
    /// </summary>
    private TabModel? _active;
    private bool _backdropActive;
    /// <summary>
    /// Set once the close has been confirmed, so a later Closing event skips the prompt and the
    /// bounds save.
    /// </summary>
    private bool _closing;

    /// <summary>
    /// Points at the most recently constructed or activated window.
    /// </summary>
    public static MainWindow? Current { get; private set; }

    public MainWindow()
    {
        InitializeComponent();
        // Set before anything else so code reached during construction already sees this window as
        // current.
        Current = this;
        // Seeds the shared brush keys so DynamicResource lookups in the XAML resolve before a
        // scheme is applied.
        InstallBrushes();
        _profiles = App.Profiles;
        // Runs before the window is shown, so Left, Top and WindowStartupLocation still take
        // effect.
        LoadBounds();

        SourceInitialized += OnSourceInitialized;
        Loaded += (_, _) =>
        {
            // Runs after Loaded because the native handle is needed for the backdrop, title bar
            // and hotkey calls inside ApplySettings.
            ApplySettings();
            if (App.SettingsError is not null) Toast(App.SettingsError, 6000);
            // Every window opens with one tab of the default profile.
            NewTab(App.Settings.DefaultProfile);
            App.TrimMemorySoon(4000);
        };
        // Reassigns the static so palette and menu actions reach whichever window was focused
        // last.
        Activated += (_, _) => Current = this;
        PreviewKeyDown += OnWindowKey;
        StateChanged += (_, _) => OnStateChanged();
        Closing += OnClosing;
        Closed += (_, _) =>
        {
            // Works on snapshots of the tab and pane lists, so closing panes cannot disturb the
            // enumeration.
            foreach (var t in _tabs.ToList())
                foreach (var pane in t.AllPanes.ToList()) pane.Close();
            // Only the window that registered the hotkey unregisters it, and then hands it to another
            // open window.
            if (_ownsHotkey)
            {
                Win32.UnregisterGlobalHotkey(this);
                _hotkeyOwnerAssigned = false;
                foreach (var w in Application.Current.Windows.OfType<MainWindow>()) if (w != this) w.TryRegisterHotkey();
            }
        };

        MinButton.Click += (_, _) => WindowState = WindowState.Minimized;
        // Toggles between Maximized and Normal; OnStateChanged swaps the button glyph to match.
        MaxButton.Click += (_, _) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        CloseButton.Click += (_, _) => Close();
        NewTabButton.Click += (_, _) => NewTab();
        TabMenuButton.Click += (_, _) => ShowProfileMenu(TabMenuButton);

        TitleBar.MouseDown += (_, e) =>
        {
            // A left double-click on empty title bar space toggles maximize by raising the same
            // Click the max button raises; clicks that start on a button are left alone.
            if (e.ClickCount == 2 && e.ChangedButton == MouseButton.Left && e.OriginalSource is not Button)
                MaxButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        };

        // Wires the find bar and overlay host events that do not depend on tabs.
        InitOverlays();
    }

    // ---------- theming ----------
    private void InstallBrushes()
    {
        // Frozen brushes are written straight into application resources, so every window shares
        // them; ApplySettings later overwrites the same keys.
        var r = Application.Current.Resources;
        SolidColorBrush B(Color c)
        {
            var b = new SolidColorBrush(c); b.Freeze(); return b;
        }
        r["FgBrush"] = B((Color)ColorConverter.ConvertFromString("#D4D8E0"));
        r["MutedBrush"] = B((Color)ColorConverter.ConvertFromString("#A0D4D8E0"));
        r["AccentBrush"] = B((Color)ColorConverter.ConvertFromString("#6CA8F7"));
        r["ChromeBrush"] = B((Color)ColorConverter.ConvertFromString("#A0101218"));
        r["ChromeSolidBrush"] = B((Color)ColorConverter.ConvertFromString("#181B23"));
        r["RaisedBrush"] = B((Color)ColorConverter.ConvertFromString("#12FFFFFF"));
        r["Raised2Brush"] = B((Color)ColorConverter.ConvertFromString("#22FFFFFF"));
        r["BorderBrush2"] = B((Color)ColorConverter.ConvertFromString("#28FFFFFF"));
        r["DangerBrush"] = B((Color)ColorConverter.ConvertFromString("#F0717A"));
    }

    private static Color Parse(string hex)
    {
        // Any string the converter rejects becomes black instead of throwing.
        try { return (Color)ColorConverter.ConvertFromString(hex); } catch { return Colors.Black; }
    }

    /// <summary>
    /// Weighted sum of the channels scaled to 0..1; for RGB (30,30,30) it gives 30/255 ≈ 0.12.
    /// </summary>
    private static double Luma(Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;

    /// <summary>
    /// Linear blend from a towards b by t; mixing black towards white at 0.04 gives 255 × 0.04 =
    /// 10.2, stored as 10 per channel.
    /// </summary>
    private static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    /// <summary>
    /// Reapplies settings to every pane, then recolours the window chrome and the shared brushes
    /// from the active pane's colour scheme. ApplyChromeForActive calls it again whenever the
    /// active scheme name changes.
    /// </summary>
    public void ApplySettings()
    {
        SolidColorBrush B(Color c)
        {
            var brush = new SolidColorBrush(c); brush.Freeze(); return brush;
        }
        var s = App.Settings;
        _profiles = App.Profiles;
        // Rebuilt on every call so edited keybindings take effect without reopening the window.
        _keymap = DefaultKeys.Resolve(s.Keybindings);

        // Each pane gets the current copy of its profile by id; a pane whose profile was deleted
        // keeps the profile object it already holds.
        foreach (var t in _tabs)
            foreach (var pane in t.AllPanes)
                pane.ApplyAppearance(s, _profiles.FirstOrDefault(x => x.Id == pane.Profile.Id) ?? pane.Profile);

        // window chrome tracks the active pane's scheme
        var scheme = App.Scheme(_active?.Active?.Profile.ColorScheme ?? s.Defaults.ColorScheme);
        // With an active pane, the scheme comes from its profile layered over the defaults,
        // replacing the first lookup.
        if (_active?.Active is not null)
            scheme = App.Scheme(_active.Active.Profile.Over(s.Defaults).ColorScheme);
        var bgc = Parse(scheme.Background);
        // Schemes with background luma under 0.55 count as dark: the RGB (30,30,30) example gives
        // about 0.12, so dark controls and a dark title bar are chosen.
        bool dark = Luma(bgc) < 0.55;
        App.ApplyControlTheme(dark);
        var fg = Parse(scheme.Foreground);
        var r = Application.Current.Resources;
        void Set(string key, Color c)
        {
            // Only swaps in a new brush when the colour actually differs, so unchanged keys do not
            // refresh every DynamicResource consumer.
            if (r[key] is not SolidColorBrush b || b.Color != c) r[key] = B(c);
        }
        // Overlay colour used for tints: white lightens dark schemes, black darkens light ones.
        var over = dark ? Colors.White : Colors.Black;
        var wantBackdrop = s.Window.Material != "none";
        // Native calls need a window handle; calls made before the handle exists skip this block
        // and leave _backdropActive unchanged.
        if (IsLoaded || new WindowInteropHelper(this).Handle != IntPtr.Zero)
        {
            // Stays false when the material is "none" or the backdrop call fails, which makes the
            // window paint the scheme background instead.
            _backdropActive = wantBackdrop && Win32.SetBackdrop(this, s.Window.Material);
            if (!wantBackdrop) Win32.SetBackdrop(this, "none");
            Win32.SetDarkTitle(this, dark);
            Win32.SetWindowOpacity(this, s.Window.Opacity);
        }
        // With a working backdrop the window background is transparent so the system material
        // shows; otherwise it is the opaque scheme background.
        var windowBg = _backdropActive ? Colors.Transparent : bgc;
        if (Background is not SolidColorBrush wb || wb.Color != windowBg)
            Background = _backdropActive ? Brushes.Transparent : B(bgc);
        Set("FgBrush", fg);
        Set("MutedBrush", Color.FromArgb(165, fg.R, fg.G, fg.B));
        Set("AccentBrush", Parse(scheme.BrightBlue));
        var chrome = Mix(bgc, over, 0.04);
        // The title bar is semi-transparent (alpha 150) over a backdrop and fully opaque
        // otherwise.
        Set("ChromeBrush", Color.FromArgb((byte)(_backdropActive ? 150 : 255), chrome.R, chrome.G, chrome.B));
        Set("ChromeSolidBrush", Mix(bgc, over, 0.06));
        // Raised and border tints are low-alpha versions of the overlay colour, slightly stronger
        // on dark schemes.
        Set("RaisedBrush", Color.FromArgb(dark ? (byte)18 : (byte)14, over.R, over.G, over.B));
        Set("Raised2Brush", Color.FromArgb(dark ? (byte)36 : (byte)26, over.R, over.G, over.B));
        Set("BorderBrush2", Color.FromArgb(dark ? (byte)46 : (byte)40, over.R, over.G, over.B));
        Set("DangerBrush", Parse(scheme.BrightRed));

        foreach (var t in _tabs) t.Header.Refresh(t == _active);
        // Re-registers when this window owns the hotkey or nobody does, so a changed hotkey
        // setting is picked up.
        if (_ownsHotkey || !_hotkeyOwnerAssigned)
            TryRegisterHotkey();
        UpdateTitle();
    }

    // ---------- interop ----------
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        var src = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        // The composition target must be transparent for a system backdrop to show behind WPF
        // content.
        src.CompositionTarget.BackgroundColor = Colors.Transparent;   // let DWM backdrop show through
        src.AddHook(WndProc);
        // The first point where a handle exists, so the hotkey can be registered here.
        TryRegisterHotkey();
    }

    /// <summary>
    /// Registers the hotkey from settings for this window unless another window already owns it. A
    /// failed attempt leaves an earlier successful ownership in place.
    /// </summary>
    private void TryRegisterHotkey()
    {
        if (_hotkeyOwnerAssigned && !_ownsHotkey) return;
        if (new WindowInteropHelper(this).Handle == IntPtr.Zero) return;
        var ok = Win32.RegisterGlobalHotkey(this, App.Settings.Window.QuakeHotkey);
        _ownsHotkey = ok || _ownsHotkey;
        if (ok) _hotkeyOwnerAssigned = true;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // The global hotkey message toggles the window.
        if (msg == 0x0312 /* WM_HOTKEY */)
        {
            ToggleVisibility();
            handled = true;
        }
        else if (msg == 0x0024 /* WM_GETMINMAXINFO */)
        {
            // Passes the fullscreen flag so maximized bounds can differ between normal and
            // fullscreen modes; the message is left unhandled.
            Win32.FitMaximized(hwnd, lParam, _fullscreen);
        }
        return IntPtr.Zero;
    }

    private void ToggleVisibility()
    {
        // A visible, focused, non-minimized window is hidden; in every other case it is brought
        // forward.
        if (IsVisible && IsActive && WindowState != WindowState.Minimized) { Hide(); return; }
        Win32.Activate(this);
    }

    private void OnStateChanged()
    {
        // When the user restores a fullscreen window to Normal, fullscreen is left without another
        // resize; the switching flag keeps SetFullscreen's own intermediate Normal from triggering
        // this.
        if (_fullscreen && !_fullscreenSwitching && WindowState == WindowState.Normal) SetFullscreen(false, false);
        MaxButton.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
    }

    /// <summary>
    /// Stored beside the settings files.
    /// </summary>
    private static string StateFile => Path.Combine(SettingsStore.Dir, "window-state.json");

    /// <summary>
    /// Reads the saved size and position and applies them only when they still fit the current work
    /// area. A missing file, bad JSON or a missing key throws and the catch keeps the XAML
    /// defaults; the StartMaximized setting applies either way.
    /// </summary>
    private void LoadBounds()
    {
        try
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(StateFile));
            if (dict is null) return;
            var wa = SystemParameters.WorkArea;
            // Size is accepted from the XAML minimum of 420×240 up to the work area plus 20
            // pixels.
            if (dict["w"] >= 420 && dict["h"] >= 240 && dict["w"] <= wa.Width + 20 && dict["h"] <= wa.Height + 20)
            {
                Width = dict["w"]; Height = dict["h"];
                // Position is accepted only when the window would stay reachable: with a work area
                // from 0 to 1920 wide, x must lie between -50 and 1820.
                if (dict["x"] > wa.Left - 50 && dict["x"] < wa.Right - 100 && dict["y"] > wa.Top - 20 && dict["y"] < wa.Bottom - 100)
                { WindowStartupLocation = WindowStartupLocation.Manual; Left = dict["x"]; Top = dict["y"]; }
            }
            // Maximizing waits for Loaded so the window first appears with the restored normal
            // bounds.
            if (dict.TryGetValue("max", out var mx) && mx > 0) Loaded += (_, _) => WindowState = WindowState.Maximized;
        }
        catch { /* first run */ }
        if (App.Settings.Window.StartMaximized) Loaded += (_, _) => WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// Writes x, y, w, h and a max flag of 1 or 0; failures are ignored.
    /// </summary>
    private void SaveBounds()
    {
        try
        {
            // When maximized or minimized, RestoreBounds supplies the normal-state rectangle so
            // the saved size is not the maximized one.
            var b = WindowState == WindowState.Normal
                ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            Directory.CreateDirectory(SettingsStore.Dir);
            File.WriteAllText(StateFile, JsonSerializer.Serialize(new Dictionary<string, double>
            {
                ["x"] = b.X, ["y"] = b.Y, ["w"] = b.Width, ["h"] = b.Height,
                ["max"] = WindowState == WindowState.Maximized ? 1 : 0,
            }));
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Asks before closing when more than one shell is running and the setting asks for it. With
    /// two tabs holding one and two panes the prompt reads "Close 2 tab(s) with 3 running shells?";
    /// any answer but Yes cancels the close.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_closing) return;
        var total = _tabs.Sum(t => t.AllPanes.Count);
        if (total > 1 && App.Settings.Window.ConfirmCloseMultiple)
        {
            var r = MessageBox.Show(this, $"Close {_tabs.Count} tab(s) with {total} running shells?",
                "PoshTerm", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes) { e.Cancel = true; return; }
        }
        _closing = true;
        SaveBounds();
    }

    // ---------- tabs & panes ----------
    public Profile ProfileById(string? id) =>
        _profiles.FirstOrDefault(p => p.Id == id) ?? _profiles.FirstOrDefault(p => p.Id == App.Settings.DefaultProfile) ?? _profiles[0];

    /// <summary>
    /// Builds a tab with one pane, wires its header events back to this window, appends it to both
    /// the strip and the content grid, and makes it active.
    /// </summary>
    public TabModel NewTab(string? profileId = null, string? cwd = null)
    {
        var header = new TabHeader();
        var tab = new TabModel(header);
        header.Activate += () => ActivateTab(tab);
        header.CloseRequested += () => CloseTab(tab);
        header.RenameRequested += () => RenameTab(tab);
        // Only the target index is used; ReorderTab finds the tab's current position itself.
        header.Moved += (from, to) => ReorderTab(tab, to);
        header.ContextRequested += () => ShowTabMenu(tab, header);

        var pane = CreatePane(tab, ProfileById(profileId), cwd);
        // The tab host is the root of the pane tree; Split and ToggleZoom later replace this
        // child.
        tab.Host.Child = pane;
        tab.Active = pane;
        _tabs.Add(tab);
        TabStrip.Children.Add(header);
        ContentHost.Children.Add(tab.Host);
        ActivateTab(tab);
        return tab;
    }

    /// <summary>
    /// Creates a pane, styles it and subscribes its events. Each handler captures the tab, so
    /// events from panes in background tabs update that tab's header without touching the window
    /// title.
    /// </summary>
    private PaneView CreatePane(TabModel tab, Profile profile, string? cwd)
    {
        var pv = new PaneView(profile, cwd, false);
        pv.ApplyAppearance(App.Settings, profile);
        tab.Track(pv);
        pv.Focused += p =>
        {
            tab.Active = p;
            // The second argument tells panes whether the tab has splits, so an active-pane marker
            // is only needed with more than one pane.
            foreach (var x in tab.AllPanes) x.SetActive(x == p, tab.AllPanes.Count > 1);
            if (_active == tab) UpdateTitle();
            tab.Header.Refresh(_active == tab);
        };
        pv.TitleChanged += _ =>
        {
            // A user-set tab name always wins over the shell title.
            tab.Header.Title = tab.CustomTitle ?? DisplayTitle(tab);
            if (_active == tab) UpdateTitle();
        };
        pv.ExitedAndClose += p => ClosePane(p);
        pv.ProgressChanged += (p, st, pct) =>
        {
            // Only the tab's active pane drives the progress shown in the header.
            if (tab.Active == p) tab.Header.SetProgress(st, pct);
        };
        pv.BellRang += p =>
        {
            // The bell is shown on the header only for tabs in the background.
            if (_active != tab) tab.Header.Bell();
        };
        return pv;
    }

    private string DisplayTitle(TabModel t)
    {
        var pane = t.Active;
        if (pane is null) return "PoshTerm";
        // A blank shell title falls back to the profile name.
        return string.IsNullOrWhiteSpace(pane.Title) ? pane.Profile.Name : pane.Title;
    }

    /// <summary>
    /// Shows one tab's host and collapses the rest, refreshes every header, restyles the chrome
    /// when the scheme changed, then focuses the tab's active pane.
    /// </summary>
    public void ActivateTab(TabModel tab)
    {
        _active = tab;
        foreach (var t in _tabs)
        {
            t.Host.Visibility = t == tab ? Visibility.Visible : Visibility.Collapsed;
            t.Header.Refresh(t == tab);
        }
        foreach (var p in tab.AllPanes) p.SetActive(p == tab.Active, tab.AllPanes.Count > 1);
        tab.Header.ScrollIntoView(TabScroller);
        UpdateTitle();
        ApplyChromeForActive();
        // Focus is deferred to Input priority so it runs after the dispatcher has processed the
        // visibility change.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => tab.Active?.Term.Focus());
    }

    /// <summary>
    /// Name of the last scheme the chrome was built for; it keeps tab switches between same-scheme
    /// tabs from rerunning ApplySettings.
    /// </summary>
    private string? _lastChromeScheme;
    private void ApplyChromeForActive()
    {
        var scheme = _active?.Active is null ? null : App.Scheme(_active.Active.Profile.Over(App.Settings.Defaults).ColorScheme);
        if (scheme is null || _lastChromeScheme == scheme.Name) return;
        _lastChromeScheme = scheme.Name;
        ApplySettings();
    }

    private void UpdateTitle()
    {
        if (_active is null) return;
        var title = _active.CustomTitle ?? DisplayTitle(_active);
        _active.Header.Title = title;
        _active.Header.IconGlyph = _active.Active?.Profile.Icon;
        Title = title + " — PoshTerm";
    }

    /// <summary>
    /// Closes every pane of the tab and removes its header and host. Closing the last tab closes
    /// the window; otherwise the tab at the same index takes over, so closing index 2 of 3 picks
    /// the new last tab at index 1, and closing index 0 picks the tab to its right.
    /// </summary>
    public void CloseTab(TabModel tab)
    {
        foreach (var t in tab.AllPanes.ToList()) t.Close();
        int idx = _tabs.IndexOf(tab);
        _tabs.Remove(tab);
        TabStrip.Children.Remove(tab.Header);
        ContentHost.Children.Remove(tab.Host);
        // Detaches the pane tree from the removed host.
        tab.Host.Child = null;
        if (_tabs.Count == 0) { Close(); return; }
        App.TrimMemorySoon(1500);
        if (_active == tab) ActivateTab(_tabs[Math.Min(idx, _tabs.Count - 1)]);
    }

    /// <summary>
    /// Moves a tab to a new position in both the list and the strip. With three tabs, a drop index
    /// of 5 clamps to 2, the last slot.
    /// </summary>
    private void ReorderTab(TabModel tab, int newIndex)
    {
        newIndex = Math.Clamp(newIndex, 0, _tabs.Count - 1);
        _tabs.Remove(tab);
        _tabs.Insert(newIndex, tab);
        TabStrip.Children.Remove(tab.Header);
        TabStrip.Children.Insert(newIndex, tab.Header);
    }

    /// <summary>
    /// Starts inline rename on the header; a blank result clears the custom name, so the shell
    /// title shows again.
    /// </summary>
    private void RenameTab(TabModel tab)
    {
        tab.Header.BeginRename(tab.CustomTitle ?? tab.Header.Title, name =>
        {
            tab.CustomTitle = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            UpdateTitle();
            tab.Header.Title = tab.CustomTitle ?? DisplayTitle(tab);
            tab.Active?.Term.Focus();
        });
    }

    private static Panel? ParentPanel(UIElement? e) => (e as FrameworkElement)?.Parent as Panel;

    /// <summary>
    /// Puts a new element in old's place, whether old sits in a split grid slot or is a border's
    /// child; under any other parent nothing changes.
    /// </summary>
    private void Replace(TabModel tab, UIElement old, UIElement @new)
    {
        var parent = (old as FrameworkElement)?.Parent;
        if (parent is SplitGrid g) g.Slot(old, @new);
        else if (parent is Border b) { b.Child = null; b.Child = @new; }
    }

    /// <summary>
    /// Splits the active pane in two, inheriting its profile and working directory unless a profile
    /// id is given. Zoom is undone first so the pane sits in its real place in the tree.
    /// </summary>
    public void Split(Orientation dir, string? profileId = null)
    {
        var tab = _active;
        var pane = tab?.Active;
        if (tab is null || pane is null) return;
        if (tab.Zoomed is not null) ToggleZoom(null);
        var np = CreatePane(tab, profileId is null ? pane.Profile : ProfileById(profileId), pane.Cwd);
        // WPF lets an element have only one parent, so the pane is first moved out by putting this
        // placeholder in its slot; the new grid can then adopt the pane and take the placeholder's
        // place.
        var wrapper = new Border();
        Replace(tab, pane, wrapper);
        var grid = new SplitGrid(dir, pane, np);
        Replace(tab, wrapper, grid);
        tab.Active = np;
        foreach (var x in tab.AllPanes) x.SetActive(x == np, multiple: true);
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => np.Term.Focus());
    }

    /// <summary>
    /// Chooses the split direction from the pane's shape: 960×500 has 960 ≥ 500 × 1.6 = 800 and
    /// splits side by side, while 600×500 splits top and bottom.
    /// </summary>
    public void SplitAuto(string? profileId = null)
    {
        var pane = _active?.Active;
        if (pane is null) return;
        Split(pane.ActualWidth >= pane.ActualHeight * 1.6 ? Orientation.Horizontal : Orientation.Vertical, profileId);
    }

    /// <summary>
    /// Removes one pane and lets its sibling, which may be a whole subtree, take the parent grid's
    /// place. A tab's only pane, or a pane not inside a split grid, closes the whole tab instead.
    /// </summary>
    public void ClosePane(PaneView pane)
    {
        var tab = _tabs.FirstOrDefault(t => t.AllPanes.Contains(pane));
        if (tab is null) return;
        // Unzooming first restores the real tree so the pane's parent grid can be found.
        if (tab.Zoomed is not null) ToggleZoom(tab);
        if (tab.AllPanes.Count == 1) { CloseTab(tab); return; }
        if (pane.Parent is not SplitGrid g) { CloseTab(tab); return; }
        var sibling = g.A == pane ? g.B : g.A;
        // Both children leave the grid before the sibling is placed elsewhere, since an element
        // cannot be added under a second parent.
        g.Children.Remove(sibling);
        g.Children.Remove(pane);
        Replace(tab, g, sibling);
        pane.Close();
        tab.Untrack(pane);
        App.TrimMemorySoon(1500);
        // Focus passes to the first pane of the sibling subtree.
        var next = FirstPane(sibling);
        tab.Active = next;
        foreach (var x in tab.AllPanes) x.SetActive(x == next, multiple: tab.AllPanes.Count > 1);
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => next?.Term.Focus());
    }

    /// <summary>
    /// Descends through A children to the first leaf pane; anything else yields null.
    /// </summary>
    private static PaneView? FirstPane(UIElement? e)
    {
        return e switch
        {
            PaneView p => p,
            SplitGrid g => FirstPane(g.A),
            _ => null,
        };
    }

    /// <summary>
    /// Zooming shows the active pane alone by parking the tab's whole tree and hosting the pane
    /// directly, with a border holding its slot; unzooming returns the pane to that slot and
    /// restores the parked tree. Zoom needs more than one pane.
    /// </summary>
    public void ToggleZoom(TabModel? t = null)
    {
        var tab = t ?? _active;
        if (tab is null) return;
        if (tab.Zoomed is not null)
        {
            var pane = tab.Zoomed;
            // The host is cleared first so the pane is free before it goes back into its holder's
            // slot.
            tab.Host.Child = null;
            Replace(tab, tab.ZoomHolder!, pane);
            tab.Host.Child = tab.ParkedRoot;
            tab.Zoomed = null; tab.ZoomHolder = null; tab.ParkedRoot = null;
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () => pane.Term.Focus());
        }
        else if (tab.AllPanes.Count > 1 && tab.Active is not null)
        {
            var pane = tab.Active;
            var holder = new Border();
            Replace(tab, pane, holder);
            // The tree without the pane is parked so unzooming can put it back unchanged.
            var parked = tab.Host.Child;
            tab.Host.Child = null;
            tab.Host.Child = pane;
            tab.Zoomed = pane;
            tab.ZoomHolder = holder;
            tab.ParkedRoot = parked;
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () => pane.Term.Focus());
        }
    }

    /// <summary>
    /// Moves focus to the nearest pane in a direction, using on-screen rectangles relative to the
    /// content grid. Any direction other than left, right or up is treated as down; nothing happens
    /// while zoomed.
    /// </summary>
    public void FocusDirection(string dir)
    {
        var tab = _active;
        var cur = tab?.Active;
        if (tab is null || cur is null || tab.Zoomed is not null) return;
        Rect R(PaneView p) => new(p.TranslatePoint(new Point(0, 0), ContentHost), new System.Windows.Size(p.ActualWidth, p.ActualHeight));
        var cr = R(cur);
        var cc = new Point(cr.X + cr.Width / 2, cr.Y + cr.Height / 2);
        PaneView? best = null;
        double bd = double.MaxValue;
        foreach (var p in tab.AllPanes)
        {
            if (p == cur) continue;
            var r = R(p);
            var rc = new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
            // A candidate must lie entirely on the requested side, with 4 pixels of slack for
            // splitter gaps.
            bool ok = dir switch
            {
                "left" => r.Right <= cr.Left + 4,
                "right" => r.Left >= cr.Right - 4,
                "up" => r.Bottom <= cr.Top + 4,
                _ => r.Top >= cr.Bottom - 4,
            };
            if (!ok) continue;
            bool axisH = dir is "left" or "right";
            // Distance along the move axis plus twice the cross-axis offset. From a centre at
            // (500,300) moving right, a pane centred at (800,300) scores 300 and one at (700,600)
            // scores 200 + 600 = 800, so the first wins.
            double d = (axisH ? Math.Abs(rc.X - cc.X) : Math.Abs(rc.Y - cc.Y)) + 2 * (axisH ? Math.Abs(rc.Y - cc.Y) : Math.Abs(rc.X - cc.X));
            if (d < bd) { bd = d; best = p; }
        }
        best?.Term.Focus();
    }

    /// <summary>
    /// Walks up from the active pane to the nearest split grid on the matching axis and nudges its
    /// divider by 0.05 toward the direction given; without such a grid nothing happens.
    /// </summary>
    public void ResizeDirection(string dir)
    {
        var tab = _active;
        if (tab?.Active is null) return;
        var axis = dir is "left" or "right" ? Orientation.Horizontal : Orientation.Vertical;
        FrameworkElement node = tab.Active;
        while (node.Parent is SplitGrid g)
        {
            if (g.Dir == axis)
            {
                g.Nudge(dir is "right" or "down" ? 0.05 : -0.05);
                return;
            }
            node = g;
        }
    }

    // ---------- chords ----------
    private void OnWindowKey(object sender, KeyEventArgs e)
    {
        // While an overlay is open no chords run; Escape closes it unless the settings panel is
        // recording a key.
        if (OverlayHost.Visibility == Visibility.Visible)
        {
            if (e.Key == Key.Escape && !SettingsPanel.RecordingKeys)
            {
                HideOverlay();
                e.Handled = true;
            }
            return;
        }
        // Presses of a modifier key alone never form a chord.
        if (e.Key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift
            or Key.LWin or Key.RWin) return;
        // Any focused text box, including the find box, keeps its keys.
        if (Keyboard.FocusedElement is TextBox) return;     // let settings inputs behave
        var chord = Chord.From(e);
        // The key is only marked handled when the action reports that it ran.
        if (_keymap.TryGetValue(chord, out var action) && Run(action))
            e.Handled = true;
    }

    public bool Run(string action) => Actions.Run(this, action);

    public IReadOnlyList<TabModel> Tabs => _tabs;
    public TabModel? ActiveTab => _active;
    public PaneView? ActivePane => _active?.Active;
    public IReadOnlyList<Profile> Profiles => _profiles;
    /// <summary>
    /// Returns the live map, which ApplySettings swaps for a new instance.
    /// </summary>
    public Dictionary<Chord, string> Keymap => _keymap;
    public void RenameActiveTab() { if (_active != null) RenameTab(_active); }

    // ---------- fullscreen ----------
    private bool _fullscreen;
    private bool _fullscreenSwitching;
    private WindowState _prevState;
    /// <summary>
    /// Toggles fullscreen and resizes the window to match.
    /// </summary>
    public void ToggleFullscreen() => SetFullscreen(!_fullscreen, resize: true);

    /// <summary>
    /// Hides the title bar and removes the caption and resize borders in fullscreen, restoring them
    /// on exit. The state before entering is remembered, with Minimized treated as Normal, so
    /// leaving fullscreen goes back to maximized only if the window was maximized before.
    /// </summary>
    private void SetFullscreen(bool on, bool resize)
    {
        if (on == _fullscreen) return;
        if (on) _prevState = WindowState == WindowState.Minimized ? WindowState.Normal : WindowState;
        _fullscreen = on;
        TitleBar.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = on ? 0 : 38,
            ResizeBorderThickness = new Thickness(on ? 0 : 6),
            GlassFrameThickness = new Thickness(-1),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false,
            NonClientFrameEdges = NonClientFrameEdges.None,
        });
        // Callers that pass false only want the chrome reset, as when the user already restored
        // the window.
        if (!resize) return;
        _fullscreenSwitching = true;
        try
        {
            // Going through Normal first makes the final assignment a real state change even when
            // the window was already maximized.
            WindowState = WindowState.Normal;
            WindowState = on || _prevState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
        }
        finally { _fullscreenSwitching = false; }
    }


    // ============================ Overlays ============================
    void InitOverlays()
    {
        // Only a click on the dimmed backdrop itself closes the overlay, not clicks inside its
        // content.
        OverlayHost.MouseDown += (_, e) => { if (ReferenceEquals(e.OriginalSource, OverlayHost)) HideOverlay(); };
        OverlayHost.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && !SettingsPanel.RecordingKeys) { HideOverlay(); e.Handled = true; }
        };
        FindBox.TextChanged += (_, _) => RunFind();
        FindBox.PreviewKeyDown += (_, e) =>
        {
            // Enter moves to the next match and Shift+Enter to the previous one.
            if (e.Key == Key.Enter) { FindStep(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1); e.Handled = true; }
            else if (e.Key == Key.Escape) { CloseFind(); e.Handled = true; }
        };
        FindNext.Click += (_, _) => FindStep(1);
        FindPrev.Click += (_, _) => FindStep(-1);
        FindClose.Click += (_, _) => CloseFind();
        FindCase.Click += (_, _) => RunFind();
        FindRegex.Click += (_, _) => RunFind();
    }

    /// <summary>
    /// Shows a message for the given milliseconds. Each call stops the previous timer so an earlier
    /// toast cannot hide a newer one early.
    /// </summary>
    public void Toast(string text, int ms = 2200)
    {
        ToastText.Text = text;
        ToastHost.Visibility = Visibility.Visible;
        _toastTimer?.Stop();
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); ToastHost.Visibility = Visibility.Collapsed; };
        _toastTimer.Start();
    }

    /// <summary>
    /// Replaces any overlay content with one centred element and remembers the callback to run on
    /// close. Tab navigation cycles inside the content, and focus is only forced onto it if nothing
    /// inside has taken focus by then.
    /// </summary>
    public void ShowOverlay(UIElement content, Action? onClosed = null, VerticalAlignment v = VerticalAlignment.Top)
    {
        OverlayHost.Children.Clear();
        if (content is FrameworkElement fe)
        {
            fe.HorizontalAlignment = HorizontalAlignment.Center;
            fe.VerticalAlignment = v;
        }
        OverlayHost.Children.Add(content);
        _overlayClosed = onClosed;
        OverlayHost.Visibility = Visibility.Visible;
        if (content is FrameworkElement cf)
        {
            cf.Focusable = true;
            KeyboardNavigation.SetTabNavigation(cf, KeyboardNavigationMode.Cycle);
            KeyboardNavigation.SetControlTabNavigation(cf, KeyboardNavigationMode.Cycle);
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (!cf.IsKeyboardFocusWithin) cf.Focus();
            });
        }
    }

    /// <summary>
    /// Does nothing when no overlay is showing, so the callback runs at most once per overlay.
    /// </summary>
    public void HideOverlay()
    {
        if (OverlayHost.Visibility != Visibility.Visible) return;
        OverlayHost.Visibility = Visibility.Collapsed;
        OverlayHost.Children.Clear();
        // Cleared before invoking, so a callback that opens another overlay keeps that overlay's
        // callback.
        var cb = _overlayClosed; _overlayClosed = null;
        cb?.Invoke();
        ActivePane?.Term.Focus();
        App.TrimMemorySoon(1500);
    }

    /// <summary>
    /// A single-line selection in the active terminal prefills the search; multi-line selections
    /// are ignored.
    /// </summary>
    public void OpenFind()
    {
        FindBar.Visibility = Visibility.Visible;
        var sel = ActivePane?.Term.GetSelectedText();
        if (!string.IsNullOrEmpty(sel) && !sel.Contains('\n')) FindBox.Text = sel;
        FindBox.Focus();
        FindBox.SelectAll();
        RunFind();
    }

    public void CloseFind()
    {
        FindBar.Visibility = Visibility.Collapsed;
        // Highlights are cleared in every pane of every tab, not only the active one.
        foreach (var t in _tabs) foreach (var p in t.AllPanes) p.Term.ClearFind();
        ActivePane?.Term.Focus();
    }

    /// <summary>
    /// Searches the active terminal with the case and regex toggles. The count shows blank for an
    /// empty query, "No results" for zero, else the one-based current match, such as "3 of 7".
    /// </summary>
    private void RunFind()
    {
        var term = ActivePane?.Term;
        if (term is null) return;
        var n = term.Find(FindBox.Text, FindCase.IsChecked == true, FindRegex.IsChecked == true);
        FindCount.Text = string.IsNullOrEmpty(FindBox.Text) ? "" : n == 0 ? "No results" : $"{term.CurrentMatch + 1} of {n}";
    }

    /// <summary>
    /// Moves through matches from the last search, forward for 1 and back for -1.
    /// </summary>
    private void FindStep(int dir)
    {
        var term = ActivePane?.Term;
        if (term is null) return;
        term.FindStep(dir);
        FindCount.Text = term.MatchCount == 0 ? "No results" : $"{term.CurrentMatch + 1} of {term.MatchCount}";
    }

    // ---------- palette ----------
    private sealed record PaletteItem(string Label, string Hint, Func<bool> Run);

    /// <summary>
    /// Ranks a palette label against the query; 0 means the label is dropped. An empty query scores
    /// 1 so everything is listed. A contiguous hit scores 1000 minus its position, so "tab" in "new
    /// tab: x" gives 996. Otherwise the query letters must appear in order, earning 5 when a letter
    /// directly follows the previous match and 1 otherwise: "nt" against "new tab" gives 5 + 1 = 6.
    /// </summary>
    private static double Fuzzy(string q, string text)
    {
        if (q.Length == 0) return 1;
        q = q.ToLowerInvariant(); text = text.ToLowerInvariant();
        int idx = text.IndexOf(q, StringComparison.Ordinal);
        if (idx >= 0) return 1000 - idx;
        int ti = 0; double score = 0;
        foreach (var c in q)
        {
            int found = text.IndexOf(c, ti);
            if (found < 0) return 0;
            score += found == ti ? 5 : 1;
            ti = found + 1;
        }
        return score;
    }

    /// <summary>
    /// Builds one flat list of actions, per-profile new-tab and split entries, colour schemes and
    /// open tabs, then shows a filter box over a ranked list of them in an overlay card.
    /// </summary>
    public void OpenPalette()
    {
        var items = new List<PaletteItem>();
        foreach (var (id, def) in Actions.Table)
            items.Add(new(def.Label, _keymap.FirstOrDefault(k => k.Value == id).Key is { Key: not Key.None } kb ? kb.ToString() : "",
                () => def.Run(this)));
        foreach (var p in _profiles)
        {
            items.Add(new($"New tab: {p.Name}", "profile", () => { NewTab(p.Id); return true; }));
            items.Add(new($"Split with: {p.Name}", "profile", () => { SplitAuto(p.Id); return true; }));
        }
        foreach (var s in App.AllSchemes())
            items.Add(new("Color scheme: " + s.Name, "scheme", () =>
            {
                // Picking a scheme writes the default scheme into settings and signals the change.
                App.Settings.Defaults.ColorScheme = s.Name;
                App.SettingsChanged(true);
                return true;
            }));
        for (int i = 0; i < _tabs.Count; i++)
        {
            var t = _tabs[i];
            items.Add(new($"Switch to tab {i + 1}: {t.Header.Title}", "tab", () => { ActivateTab(t); return true; }));
        }

        var input = new TextBox
        {
            FontSize = 15,
            Padding = new Thickness(14, 12, 14, 12),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
        };
        var list = new ListBox
        {
            MaxHeight = 380,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Margin = new Thickness(4),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // The items currently listed, in the same order as the list rows, so a selected index maps
        // straight back to its item.
        List<PaletteItem> shown = new();

        void Refilter()
        {
            var q = input.Text.Trim();
            // Keeps the 80 highest-scoring matches, best first.
            shown = items.Select(i => (i, score: Fuzzy(q, i.Label))).Where(x => x.score > 0)
                .OrderByDescending(x => x.score).Take(80).Select(x => x.i).ToList();
            list.Items.Clear();
            foreach (var it in shown)
            {
                var g = new Grid { Margin = new Thickness(6, 3, 6, 3) };
                g.ColumnDefinitions.Add(new ColumnDefinition());
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.Children.Add(new TextBlock { Text = it.Label, TextTrimming = TextTrimming.CharacterEllipsis });
                var hint = new TextBlock { Text = it.Hint, Foreground = (Brush)Application.Current.Resources["MutedBrush"], FontSize = 12, Margin = new Thickness(16, 0, 0, 0) };
                Grid.SetColumn(hint, 1);
                g.Children.Add(hint);
                list.Items.Add(g);
            }
            // The top match is preselected so Enter runs it.
            if (shown.Count > 0) list.SelectedIndex = 0;
        }

        void Choose()
        {
            if (list.SelectedIndex < 0 || list.SelectedIndex >= shown.Count) return;
            var item = shown[list.SelectedIndex];
            // The overlay closes before the item runs, so the action sees the normal window state.
            HideOverlay();
            item.Run();
        }

        input.TextChanged += (_, _) => Refilter();
        input.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Down) { list.SelectedIndex = Math.Min(shown.Count - 1, list.SelectedIndex + 1); list.ScrollIntoView(list.SelectedItem); e.Handled = true; }
            else if (e.Key == Key.Up) { list.SelectedIndex = Math.Max(0, list.SelectedIndex - 1); list.ScrollIntoView(list.SelectedItem); e.Handled = true; }
            else if (e.Key == Key.Enter) { Choose(); e.Handled = true; }
        };
        list.MouseDoubleClick += (_, _) => Choose();
        // Walks up from the clicked element and runs the choice only when the click landed inside
        // a list row.
        list.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // single-click on item
            for (DependencyObject? d = e.OriginalSource as DependencyObject; d != null && d != list; d = VisualTreeHelper.GetParent(d))
                if (d is ListBoxItem) { Choose(); break; }
        };
        var panel = new StackPanel();
        panel.Children.Add(input);
        panel.Children.Add(new Border { Height = 1, Background = (Brush)Application.Current.Resources["BorderBrush2"] });
        panel.Children.Add(list);
        var card = Card(panel, 640);
        card.Margin = new Thickness(0, 70, 0, 0);
        ShowOverlay(card);
        Refilter();
        input.Focus();
    }

    /// <summary>
    /// Rounded card with a drop shadow in the current chrome colours, used for overlay content.
    /// </summary>
    public static Border Card(UIElement child, double width) => new()
    {
        Width = width,
        MaxWidth = 2000,
        Child = child,
        CornerRadius = new CornerRadius(12),
        BorderThickness = new Thickness(1),
        Background = (Brush)Application.Current.Resources["ChromeSolidBrush"],
        BorderBrush = (Brush)Application.Current.Resources["BorderBrush2"],
        Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 30, ShadowDepth = 6, Opacity = 0.45, Direction = 270 },
    };

    // ---------- menus ----------
    private void ShowProfileMenu(FrameworkElement anchor)
    {
        var menu = TextMenu();
        menu.PlacementTarget = anchor;
        menu.Placement = PlacementMode.Bottom;
        for (int i = 0; i < _profiles.Count; i++)
        {
            var p = _profiles[i];
            var mi = new MenuItem
            {
                Header = p.Name,
                Icon = new TextBlock { Text = p.Icon ?? "\uE756", FontFamily = (FontFamily)Application.Current.Resources["IconFont"] },
            };
            var chord = _keymap.FirstOrDefault(k => k.Value == $"newTabProfile:{i + 1}").Key;
            if (chord.Key != Key.None) mi.InputGestureText = chord.ToString();
            mi.Click += (_, _) => NewTab(p.Id);
            menu.Items.Add(mi);
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Settings", "\uE713", new(OpenSettings), "Ctrl+,"));
        menu.Items.Add(Item("Command palette", "\uE721", new(OpenPalette), "Ctrl+Shift+P"));
        menu.Items.Add(Item("New window", "\uE8A7", new(() => new MainWindow().Show()), "Ctrl+Shift+N"));
        menu.IsOpen = true;
    }

    private void ShowTabMenu(TabModel tab, FrameworkElement anchor)
    {
        // Activating first matters because the split entries act on the active tab.
        ActivateTab(tab);
        static MenuItem Item(string h, Action a)
        {
            var mi = new MenuItem { Header = h };
            mi.Click += (_, _) => a();
            return mi;
        }
        var menu = TextMenu();
        menu.Items.Add(Item("Rename tab", () => RenameTab(tab)));
        menu.Items.Add(Item("Duplicate tab", () => NewTab(tab.Active?.Profile.Id, tab.Active?.Cwd)));
        menu.Items.Add(Item("Split right", () => Split(Orientation.Horizontal)));
        menu.Items.Add(Item("Split down", () => Split(Orientation.Vertical)));
        menu.Items.Add(new Separator());
        // Iterates a copy because CloseTab removes entries from the tab list.
        menu.Items.Add(Item("Close other tabs", () => { foreach (var t in _tabs.Where(t => t != tab).ToList()) CloseTab(t); }));
        menu.Items.Add(Item("Close tab", () => CloseTab(tab)));
        menu.PlacementTarget = anchor;
        menu.IsOpen = true;
    }

    public static ContextMenu TextMenu() => new()
    {
        FontFamily = SystemFonts.MessageFontFamily,
        FontSize = 13,
        FontWeight = FontWeights.Normal,
        FontStyle = FontStyles.Normal,
    };

    /// <summary>
    /// The gesture text is only shown in the menu; the shortcut itself comes from the keymap.
    /// </summary>
    internal static MenuItem Item(string h, string glyph, Action a, string? gesture = null)
    {
        var mi = new MenuItem
        {
            Header = h,
            Icon = new TextBlock { Text = glyph, FontFamily = (FontFamily)Application.Current.Resources["IconFont"] },
            InputGestureText = gesture ?? "",
        };
        mi.Click += (_, _) => a();
        return mi;
    }

    public void OpenSettings() => SettingsPanel.Show(this);
}
