/*
 * Builds a tab header as a Border that holds a three-column grid (icon, trimmed title, close
 * button), with a thin progress rectangle layered over its bottom edge. Mouse handlers turn
 * gestures into the Activate, CloseRequested, RenameRequested, ContextRequested and Moved(from,
 * to) events, and the owner does the actual switching, closing, renaming and reordering.
 * Refresh(active) stores the active flag that the hover handlers read, so hover restyles only
 * inactive tabs. SetProgress stores a percentage, and UpdateProgressWidth turns it into a width
 * again whenever the header resizes. Resource lookups expect the application to define the named
 * brushes, the IconFont family and the FlatButton style.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Shapes;

namespace PoshTerm.UI;

/// <summary>Chrome-style tab header: draggable (reorder), close button, rename on double-click,
/// progress bar, bell flash.</summary>
public sealed class TabHeader : Border
{
    private readonly TextBlock _icon, _title;
    private readonly Button _close;
    private readonly Rectangle _progress;
    /// <summary>
    /// _active is written only by Refresh; _dragging is true from a single left press until the
    /// button is released.
    /// </summary>
    private bool _active, _dragging;
    private Point _dragStart;
    /// <summary>
    /// Holds 0–100, or 35 in the pulsing state, so the bar width can be recomputed on resize.
    /// </summary>
    private double _progressPct;
    private readonly Grid _grid;

    public event Action? Activate;
    public event Action? CloseRequested;
    public event Action? RenameRequested;
    public event Action? ContextRequested;
    /// <summary>
    /// Carries the header's current index in its parent panel and the target index; this class
    /// never reorders the panel itself.
    /// </summary>
    public event Action<int, int>? Moved;

    /// <summary>
    /// Setting Title also sets the tooltip, so a title cut by the ellipsis can still be read on
    /// hover.
    /// </summary>
    public string Title { get => _title.Text; set { _title.Text = value; ToolTip = value; } }
    public string? IconGlyph { set => _icon.Text = string.IsNullOrEmpty(value) ? "\uE756" : value; }

    public TabHeader()
    {
        _icon = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 13, Width = 16, TextAlignment = TextAlignment.Center };
        _title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(8, 0, 4, 0) };
        // Starts at Opacity 0, so it still takes space and receives clicks; hover or the active
        // state raises it to 0.8.
        _close = new Button { Content = "\uE711", FontSize = 9.0, Width = 22, Height = 22, Opacity = 0, Style = (Style)Application.Current.Resources["FlatButton"], ToolTip = "Close tab" };
        // Shares the root grid's single cell with the content grid and aligns to the bottom, so it
        // overlays the tab's lower 2 pixels.
        _progress = new Rectangle { Height = 2, VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed, RadiusX = 1, RadiusY = 1 };
        _grid = new Grid();

        Height = 32; MinWidth = 96; MaxWidth = 210;
        Margin = new Thickness(0, 6, 2, 0);
        CornerRadius = new CornerRadius(8, 8, 0, 0);
        Background = Brushes.Transparent;
        Padding = new Thickness(11, 0, 4, 0);
        _icon.FontFamily = (FontFamily)Application.Current.Resources["IconFont"];
        _close.FontFamily = (FontFamily)Application.Current.Resources["IconFont"];
        _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_title, 1); Grid.SetColumn(_close, 2);
        _grid.Children.Add(_icon); _grid.Children.Add(_title); _grid.Children.Add(_close);
        var root = new Grid();
        root.Children.Add(_grid); root.Children.Add(_progress);
        Child = root;
        _icon.Text = "\uE756";

        // Hover always reveals the close button but changes the background only for inactive tabs,
        // which keeps the active fill.
        MouseEnter += (_, _) => { _close.Opacity = 0.8; if (!_active) Background = (Brush)Application.Current.Resources["RaisedBrush"]; };
        MouseLeave += (_, _) => { if (!_active) { _close.Opacity = 0; Background = Brushes.Transparent; } };
        _close.Click += (_, _) => CloseRequested?.Invoke();
        MouseLeftButtonDown += OnDown;
        MouseMove += OnMove;
        // Release ends any drag and capture, even when no drag started.
        MouseLeftButtonUp += (_, _) => { _dragging = false; ReleaseMouseCapture(); };
        MouseDown += (_, e) => { if (e.ChangedButton == MouseButton.Middle) CloseRequested?.Invoke(); };
        // Marked handled so the right-click stops here once the context event is raised.
        MouseRightButtonUp += (_, e) => { ContextRequested?.Invoke(); e.Handled = true; };
        SizeChanged += (_, _) => UpdateProgressWidth();
        // Lets the header receive mouse input when it sits in the window chrome's caption area.
        WindowChrome.SetIsHitTestVisibleInChrome(this, true);
    }

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        // ignore when originating in the close button
        if (e.OriginalSource is DependencyObject d && IsInside(d, _close)) return;
        // Activation comes first, so a double-click activates the tab and then asks for a rename;
        // the second click returns early and starts no drag.
        Activate?.Invoke();
        if (e.ClickCount == 2) { RenameRequested?.Invoke(); return; }
        // Measured against the parent so it is in the same coordinates as OnMove's panel position.
        _dragStart = e.GetPosition(Parent as IInputElement);
        _dragging = true;
        // Capture keeps move and release events arriving after the pointer leaves the header.
        CaptureMouse();
    }

    private static bool IsInside(DependencyObject d, DependencyObject ancestor)
    {
        // Walks visual parents up from the clicked element and returns true for the close button
        // or anything inside it.
        for (var p = d; p != null; p = VisualTreeHelper.GetParent(p))
            if (p == ancestor) return true;
        return false;
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        if (!_dragging || e.LeftButton != MouseButtonState.Pressed || Parent is not Panel panel) return;
        var pos = e.GetPosition(panel);
        // Horizontal movement under 6 pixels from the press is ignored, so a plain click never
        // reorders.
        if (Math.Abs(pos.X - _dragStart.X) < 6) return;
        int from = panel.Children.IndexOf(this), to = from;
        // Against siblings to the left, the target is the first one whose midpoint lies right of
        // the pointer; against siblings to the right, it is the last midpoint passed. Example:
        // from = 2, pointer past the midpoints of 3 and 4 gives to = 4.
        for (int i = 0; i < panel.Children.Count; i++)
        {
            if (panel.Children[i] is not FrameworkElement el || el == this) continue;
            double mid = el.TranslatePoint(new Point(el.ActualWidth / 2, 0), panel).X;
            if (i < from && pos.X < mid) { to = i; break; }
            if (i > from && pos.X > mid) to = i;
        }
        // Can fire on every move event while the pointer stays past a neighbour's midpoint; from
        // is read from the panel again each time.
        if (to != from) Moved?.Invoke(from, to);
    }

    public void Refresh(bool active)
    {
        _active = active;
        var app = Application.Current.Resources;
        Background = active ? (Brush)app["ChromeSolidBrush"] : Brushes.Transparent;
        _title.Foreground = active ? (Brush)app["FgBrush"] : (Brush)app["MutedBrush"];
        _icon.Foreground = active ? (Brush)app["AccentBrush"] : (Brush)app["MutedBrush"];
        _close.Opacity = active ? 0.8 : 0;
        _progress.Fill = (Brush)app["AccentBrush"];
        // Passing null removes any animation running on the header's own Opacity.
        if (active) BeginAnimation(OpacityProperty, null);
    }

    public void ScrollIntoView(ScrollViewer sv)
    {
        // Deferred to Loaded priority so the header has been laid out and its position and
        // ActualWidth are current.
        Dispatcher.BeginInvoke(() =>
        {
            if (!IsLoaded) return; // header was removed (closed) before the layout pass — stale object, bail out
            // find offset of this header inside scroll content and bring visible
            var pos = TranslatePoint(new Point(0, 0), sv);
            // A negative X means the header starts left of the viewport, so scroll left by that
            // amount; otherwise scroll right by any overflow. Example: X 500, width 150, viewport
            // 600 scrolls right by 50.
            if (pos.X < 0) sv.ScrollToHorizontalOffset(sv.HorizontalOffset + pos.X);
            else if (pos.X + ActualWidth > sv.ViewportWidth) sv.ScrollToHorizontalOffset(sv.HorizontalOffset + pos.X + ActualWidth - sv.ViewportWidth);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// State 0 hides the bar, 2 uses the danger brush, and 3 pulses at a fixed 35%; other states
    /// use pct clamped to 0–100.
    /// </summary>
    public void SetProgress(int state, int pct)
    {
        // Clears any earlier pulse before the new state is applied.
        _progress.BeginAnimation(OpacityProperty, null);
        _progress.Visibility = state == 0 ? Visibility.Collapsed : Visibility.Visible;
        _progress.Fill = state == 2 ? (Brush)Application.Current.Resources["DangerBrush"] : (Brush)Application.Current.Resources["AccentBrush"];
        if (state == 3)
        {
            _progressPct = 35;
            _progress.BeginAnimation(OpacityProperty, new DoubleAnimation(0.25, 1.0, TimeSpan.FromMilliseconds(700)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        }
        else _progressPct = Math.Clamp(pct, 0, 100);
        UpdateProgressWidth();
    }

    /// <summary>
    /// Width is (ActualWidth − 20) × pct / 100, floored at 0, plus 2 while visible so 0% still
    /// shows a sliver. Example: width 200 at 50% gives 90 + 2 = 92.
    /// </summary>
    private void UpdateProgressWidth() => _progress.Width = Math.Max(0, (ActualWidth - 20) * _progressPct / 100d) + (_progress.Visibility == Visibility.Visible ? 2 : 0);

    /// <summary>
    /// Fades the icon from 1 to 0.2 and back, 250 ms each way, three times.
    /// </summary>
    public void Bell() => _icon.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0.2, TimeSpan.FromMilliseconds(250)) { AutoReverse = true, RepeatBehavior = new RepeatBehavior(3) });

    /// <summary>Inline rename without a dialog: swaps title for a TextBox; done(null) on cancel.</summary>
    public void BeginRename(string initial, Action<string?> done)
    {
        // Placed in the title's column so it takes the title's space while the title is collapsed.
        var box = new TextBox { Text = initial, Margin = new Thickness(6, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(2, 0, 2, 0), MinHeight = 22 };
        Grid.SetColumn(box, 1);
        _title.Visibility = Visibility.Collapsed;
        _grid.Children.Add(box);
        // Enter, Escape and focus loss can each reach Finish; the flag makes done run at most once
        // and removes the box only once.
        bool finished = false;
        void Finish(bool ok)
        {
            if (finished) return; finished = true;
            _grid.Children.Remove(box);
            _title.Visibility = Visibility.Visible;
            done(ok ? box.Text : null);
        }
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Finish(true); e.Handled = true; } else if (e.Key == Key.Escape) { Finish(false); e.Handled = true; } };
        // Losing focus counts as confirming, so clicking away keeps the edited text.
        box.LostKeyboardFocus += (_, _) => Finish(true);
        // Focus and selection wait for Loaded, once the box is in the visual tree, and then for
        // Input priority, so they run after a terminal focus that activating the tab queued there.
        box.Loaded += (_, _) => box.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () => { box.Focus(); box.SelectAll(); });
    }
}
