/*
 * Holds the state of one tab: its header, a Border that hosts the tab's pane layout and starts
 * collapsed, the active pane, an optional custom title, and the objects used while a pane is
 * zoomed. Panes are registered through Track and Untrack and read through AllPanes, which exposes
 * the list without letting callers change it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace PoshTerm.UI;

/// <summary>One visible tab: its header button, its pane tree host, and per-tab state.</summary>
public sealed class TabModel
{
    private readonly List<PaneView> _all;

    public Border Host { get; }
    public TabHeader Header { get; }
    public PaneView? Active { get; set; }
    public string? CustomTitle { get; set; }
    public PaneView? Zoomed { get; set; }     // the pane swapped into the host
    public Border? ZoomHolder { get; set; }   // its original cell holder
    public UIElement? ParkedRoot { get; set; } // the real layout root during zoom

    public IReadOnlyList<PaneView> AllPanes => _all;
    /// <summary>
    /// List.Add allows the same pane twice, and Untrack then removes only the first entry.
    /// </summary>
    public void Track(PaneView p) => _all.Add(p);
    public void Untrack(PaneView p) => _all.Remove(p);

    public TabModel(TabHeader header)
    {
        Host = new Border { Visibility = Visibility.Collapsed };
        _all = [];
        Header = header;
    }
}
