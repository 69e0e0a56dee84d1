/*
 * Hosts two panes in a three-cell Grid with a thin GridSplitter in the middle cell, side by side
 * for Horizontal and stacked for Vertical. The constructor fixes the layout: first child, 3-pixel
 * splitter, second child, with both outer cells star-sized and given a minimum size. Slot replaces
 * one child in its cell and keeps A and B current. Nudge moves the divider by a fraction of the
 * space the two panes share.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PoshTerm.UI;

/// <summary>
/// A 2-child split container with a GridSplitter between; Slot swaps a child in place.
/// </summary>
public sealed class SplitGrid : Grid
{
    public Orientation Dir { get; }
    public UIElement A { get; set; }
    public UIElement B { get; set; }

    public SplitGrid(Orientation dir, UIElement a, UIElement b)
    {
        Dir = dir;
        A = a;
        B = b;
        bool horiz = dir == Orientation.Horizontal;

        var splitter = new GridSplitter
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
            ResizeDirection = horiz ? GridResizeDirection.Columns : GridResizeDirection.Rows,
            Background = (Brush)Application.Current.Resources["BorderBrush2"],
            Focusable = false,
            Cursor = horiz ? Cursors.SizeWE : Cursors.SizeNS,
        };
        // a may come from the second cell of another split, so it is put back in the first cell
        // (column and row 0) before the splitter and b get theirs.
        Grid.SetColumn(a, 0);
        Grid.SetRow(a, 0);
        if (horiz)
        {
            // The 60-pixel minimums here match the clamp bounds in Nudge, so the splitter and
            // keyboard resizing stop at the same limit.
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 60 });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 60 });
            Grid.SetColumn(splitter, 1);
            Grid.SetColumn(b, 2);
        }
        else
        {
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 40 });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(3) });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 40 });
            Grid.SetRow(splitter, 1);
            Grid.SetRow(b, 2);
        }
        Children.Add(a);
        Children.Add(splitter);
        Children.Add(b);
    }

    /// <summary>Swap a child for a replacement at the same cell, keeping references current.</summary>
    public void Slot(UIElement old, UIElement @new)
    {
        // Both column and row are read and copied, so the same code works for either orientation
        // without checking Dir.
        int c = Grid.GetColumn(old), r = Grid.GetRow(old);
        Children.Remove(old);
        Grid.SetColumn(@new, c);
        Grid.SetRow(@new, r);
        Children.Add(@new);
        // When old is not A, B is assigned, so old is expected to be one of the two children.
        if (ReferenceEquals(A, old)) A = @new; else B = @new;
    }

    public void Nudge(double delta)
    {
        if (Dir == Orientation.Horizontal)
        {
            // t is the combined pixel size of both panes, at least 1; delta is a fraction of t,
            // e.g. wa=300, wb=500, delta=0.1 gives na=380 and the other pane 420.
            double wa = ColumnDefinitions[0].ActualWidth, wb = ColumnDefinitions[2].ActualWidth, t = Math.Max(1, wa + wb);
            double na = Math.Clamp(wa + delta * t, 60, t - 60);
            // Pixel sizes are written back as star weights, so the 380:420 split keeps its
            // proportion when the window is resized later.
            ColumnDefinitions[0].Width = new GridLength(na, GridUnitType.Star);
            ColumnDefinitions[2].Width = new GridLength(t - na, GridUnitType.Star);
        }
        else
        {
            // Same as the horizontal case, with heights and a 40-pixel minimum per pane.
            double wa = RowDefinitions[0].ActualHeight, wb = RowDefinitions[2].ActualHeight, t = Math.Max(1, wa + wb);
            double na = Math.Clamp(wa + delta * t, 40, t - 40);
            RowDefinitions[0].Height = new GridLength(na, GridUnitType.Star);
            RowDefinitions[2].Height = new GridLength(t - na, GridUnitType.Star);
        }
    }
}
