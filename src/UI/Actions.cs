/*
 * Maps action names to window commands and runs them against a main window. Each entry pairs a
 * display label with a delegate that returns whether it acted. Find looks a name up in the fixed
 * table first, then parses "prefix:argument" forms into new definitions. Run adds a check that a
 * tab is active, and font-size, opacity and scheme changes go through the shared App.Settings. The
 * color-scheme import reads an installed terminal's settings.json and merges its schemes into the
 * same settings.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows.Controls;
using PoshTerm.Config;

namespace PoshTerm.UI;

/// <summary>Table of window actions.</summary>
public static class Actions
{
    /// <summary>
    /// Run returns true when the action was carried out and false when it could not apply, such as
    /// no active pane or nothing selected.
    /// </summary>
    public sealed record Def(string Label, Func<MainWindow, bool> Run);

    /// <summary>
    /// Keys use the default case-sensitive string comparison, so "NewTab" does not match "newTab".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Def> Table = new Dictionary<string, Def>
    {
        ["newTab"] = new("New tab", w => Ok(() => w.NewTab())),
        ["duplicateTab"] = new("Duplicate tab", w => Ok(() => w.NewTab(w.ActivePane?.Profile.Id, w.ActivePane?.Cwd))),
        ["closePane"] = new("Close pane", w => { if (w.ActivePane == null) return false; w.ClosePane(w.ActivePane); return true; }),
        ["closeTab"] = new("Close tab", w => { if (w.ActiveTab == null) return false; w.CloseTab(w.ActiveTab); return true; }),
        ["closeOtherTabs"] = new("Close other tabs", w => Ok(() => { foreach (var t in w.Tabs.Where(t => t != w.ActiveTab).ToList()) w.CloseTab(t); })),
        ["nextTab"] = new("Next tab", w => Ok(() => Cycle(w, 1))),
        ["prevTab"] = new("Previous tab", w => Ok(() => Cycle(w, -1))),
        ["splitRight"] = new("Split pane right", w => Ok(() => w.Split(Orientation.Horizontal))),
        ["splitDown"] = new("Split pane down", w => Ok(() => w.Split(Orientation.Vertical))),
        ["splitAuto"] = new("Split pane (auto direction)", w => Ok(() => w.SplitAuto())),
        ["togglePaneZoom"] = new("Maximize / restore pane", w => Ok(() => w.ToggleZoom())),
        ["focusLeft"] = new("Focus pane left", w => Ok(() => w.FocusDirection("left"))),
        ["focusRight"] = new("Focus pane right", w => Ok(() => w.FocusDirection("right"))),
        ["focusUp"] = new("Focus pane above", w => Ok(() => w.FocusDirection("up"))),
        ["focusDown"] = new("Focus pane below", w => Ok(() => w.FocusDirection("down"))),
        ["resizeLeft"] = new("Move divider left", w => Ok(() => w.ResizeDirection("left"))),
        ["resizeRight"] = new("Move divider right", w => Ok(() => w.ResizeDirection("right"))),
        ["resizeUp"] = new("Move divider up", w => Ok(() => w.ResizeDirection("up"))),
        ["resizeDown"] = new("Move divider down", w => Ok(() => w.ResizeDirection("down"))),
        ["copy"] = new("Copy selection", w =>
        {
            // This returns false rather than going through Ok, so the caller can tell when there
            // was nothing to copy.
            var pane = w.ActivePane;
            if (pane == null || !pane.Term.HasSelection) return false;
            pane.CopySelection();
            // Clearing after the copy drops the highlight once the text is on the clipboard.
            pane.Term.ClearSelection();
            return true;
        }),
        ["paste"] = new("Paste", w => { if (w.ActivePane == null) return false; w.ActivePane.PasteClipboard(); return true; }),
        ["selectAll"] = new("Select all", w => Ok(() => w.ActivePane?.Term.SelectAll())),
        ["find"] = new("Find", w => Ok(w.OpenFind)),
        ["zoomIn"] = new("Increase font size", w => Ok(() => { w.ActivePane?.Zoom(1); w.Toast($"Font size {w.ActivePane?.CurrentFontSize:0.#}", 900); })),
        ["zoomOut"] = new("Decrease font size", w => Ok(() => { w.ActivePane?.Zoom(-1); w.Toast($"Font size {w.ActivePane?.CurrentFontSize:0.#}", 900); })),
        ["zoomReset"] = new("Reset font size", w => Ok(() => w.ActivePane?.Zoom(0, reset: true))),
        ["increaseOpacity"] = new("Increase background opacity", w => Ok(() => Opacity(w, 0.05))),
        ["decreaseOpacity"] = new("Decrease background opacity", w => Ok(() => Opacity(w, -0.05))),
        ["toggleBackgroundImage"] = new("Toggle background image", w => Ok(() =>
        {
            // Per-pane: for the current pane only.
            var pv = w.ActivePane;
            if (pv == null) return;
            // The hidden flag lives on the pane, and ApplyAppearance is called again so the change
            // shows at once.
            pv.BackgroundImageHidden = !pv.BackgroundImageHidden;
            pv.ApplyAppearance(App.Settings, pv.Profile);
        })),
        ["toggleFullscreen"] = new("Toggle full screen", w => Ok(w.ToggleFullscreen)),
        ["openSettings"] = new("Open settings", w => Ok(() => w.OpenSettings())),
        ["openSettingsFile"] = new("Open settings.json", _ => Ok(OpenSettingsFile)),
        ["commandPalette"] = new("Command palette", w => Ok(w.OpenPalette)),
        ["newWindow"] = new("New window", _ => Ok(() => new MainWindow().Show())),
        ["clearBuffer"] = new("Clear buffer", w => Ok(() => w.ActivePane?.Term.ClearBuffer())),
        ["scrollToTop"] = new("Scroll to top", w => Ok(() => w.ActivePane?.Term.ScrollToTop())),
        ["scrollToBottom"] = new("Scroll to bottom", w => Ok(() => w.ActivePane?.Term.ScrollToBottom())),
        ["scrollPageUp"] = new("Scroll page up", w => Ok(() => w.ActivePane?.Term.ScrollPages(1))),
        ["scrollPageDown"] = new("Scroll page down", w => Ok(() => w.ActivePane?.Term.ScrollPages(-1))),
        ["scrollUp"] = new("Scroll up", w => Ok(() => w.ActivePane?.Term.ScrollLines(3))),
        ["scrollDown"] = new("Scroll down", w => Ok(() => w.ActivePane?.Term.ScrollLines(-3))),
        ["renameTab"] = new("Rename tab", w => Ok(w.RenameActiveTab)),
        ["restartPane"] = new("Restart shell in pane", w => Ok(() => w.ActivePane?.Restart())),
        ["importWtSchemes"] = new("Import Windows Terminal color schemes", w => Ok(() => ImportWindowsTerminalSchemes(w))),
    };

    /// <summary>Resolves an action string — a named action, <c>goToTab:N</c>,
    /// <c>newTabProfile:&lt;name&gt;</c>, <c>splitProfile:&lt;name&gt;</c> or
    /// <c>setScheme:&lt;name&gt;</c> — to a runnable definition, or null if unknown.</summary>
    public static Def? Find(MainWindow w, string action)
    {
        // Exact table names are checked before any colon parsing.
        if (Table.TryGetValue(action, out var def)) return def;
        // Only the first colon splits the string, so "setScheme:a:b" gives the argument "a:b".
        var colon = action.IndexOf(':');
        if (colon < 0) return null;
        var name = action[..colon];
        var arg = action[(colon + 1)..];
        switch (name)
        {
            case "goToTab":
                return new Def("Go to tab " + arg, win =>
                {
                    // The argument is parsed when the action runs, so the bound checks against the
                    // tab count at that moment. With 3 tabs, "goToTab:2" activates Tabs[1], and
                    // "goToTab:0" or "goToTab:4" returns false.
                    if (!int.TryParse(arg, out var n) || n < 1 || n > win.Tabs.Count) return false;
                    win.ActivateTab(win.Tabs[n - 1]);
                    return true;
                });
            case "newTabProfile":
                // The profile is looked up now, so an unknown profile makes Find return null
                // instead of a definition that fails later.
                if (Resolve(w, arg) is { } np) return new Def($"New tab: {np.Name}", win => Ok(() => win.NewTab(np.Id)));
                break;
            case "splitProfile":
                if (Resolve(w, arg) is { } sp) return new Def($"Split with: {sp.Name}", win => Ok(() => win.SplitAuto(sp.Id)));
                break;
            case "setScheme":
                // The scheme name is stored as given, without checking that such a scheme exists.
                return new Def("Color scheme: " + arg, win => Ok(() => { App.Settings.Defaults.ColorScheme = arg; App.SettingsChanged(true); }));
        }
        return null;
    }

    /// <summary>Finds a profile by 1-based index or by id.</summary>
    private static Profile? Resolve(MainWindow w, string arg)
    {
        // Any argument that parses as an integer is treated only as an index and is never compared
        // with profile ids.
        if (!int.TryParse(arg, out var n)) return w.Profiles.FirstOrDefault(p => p.Id == arg);
        // The index is 1-based: "2" selects Profiles[1], and "0" or a value past the count gives
        // null.
        return n < 1 || n > w.Profiles.Count ? null : w.Profiles[n - 1];
    }

    /// <summary>Runs an action via <see cref="Find"/>; returns false if unknown or not
    /// runnable right now.</summary>
    public static bool Run(MainWindow w, string action)
    {
        var def = Find(w, action);
        // No action runs while no tab is active, including ones such as newTab that do not use it.
        return def != null && w.ActiveTab != null && def.Run(w);
    }

    /// <summary>
    /// This reports success whatever the action did, so pane actions wrapped in it return true even
    /// when there is no active pane.
    /// </summary>
    private static bool Ok(Action a) { a(); return true; }

    private static void Cycle(MainWindow w, int d)
    {
        if (w.Tabs.Count < 2 || w.ActiveTab == null) return;
        // Adding the count before the modulo keeps the index non-negative when moving back. With 3
        // tabs and the first active, d = -1 gives (0 - 1 + 3) % 3 = 2, the last tab.
        var i = (w.Tabs.ToList().IndexOf(w.ActiveTab) + d + w.Tabs.Count) % w.Tabs.Count;
        w.ActivateTab(w.Tabs[i]);
    }

    private static void Opacity(MainWindow w, double delta)
    {
        // When no opacity is set, 0.88 is the base. For example, 0.88 + 0.05 = 0.93, which is
        // clamped to 0..1 and rounded to two places. Rounding keeps repeated 0.05 steps from
        // building up floating-point drift.
        var o = Math.Round(Math.Clamp((App.Settings.Defaults.BackgroundOpacity ?? 0.88) + delta, 0, 1), 2);
        App.Settings.Defaults.BackgroundOpacity = o;
        App.SettingsChanged(true);
        // Continuing the example, 0.93 is shown as "93%".
        w.Toast($"Background opacity {o * 100:0}%", 900);
    }

    public static void OpenSettingsFile()
    {
        try
        {
            // Saving first makes the opened file match the settings currently in memory.
            SettingsStore.Save(App.Settings);
            // UseShellExecute opens the file with whatever program the shell associates with
            // .json.
            Process.Start(new ProcessStartInfo(SettingsStore.FilePath) { UseShellExecute = true });
        }
        catch
        {
            // Any failure above, including in the save, falls back to the plain text editor, and a
            // failure there is ignored.
            try { Process.Start("notepad.exe", SettingsStore.FilePath); } catch { }
        }
    }

    /// <summary>Imports color schemes from the first Windows Terminal settings.json found,
    /// adding/overwriting by name.</summary>
    public static void ImportWindowsTerminalSchemes(MainWindow w)
    {
        var la = Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? "";
        // The candidates are tried in this order, and the first one that parses and has a
        // "schemes" property ends the search.
        string[] candidates =
        [
            Path.Combine(la, "Packages", "Microsoft.WindowsTerminal_8wekyb3d8bbwe", "LocalState", "settings.json"),
            Path.Combine(la, "Packages", "Microsoft.WindowsTerminalPreview_8wekyb3d8bbwe", "LocalState", "settings.json"),
            Path.Combine(la, "Microsoft", "Windows Terminal", "settings.json"),
        ];
        foreach (var path in candidates.Where(File.Exists))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
                });
                // A file without "schemes" is skipped and the next candidate is tried.
                if (!doc.RootElement.TryGetProperty("schemes", out var schemes)) continue;
                var count = 0;
                foreach (var s in schemes.EnumerateArray())
                {
                    // Each element is deserialized with the app's own JSON options, so field names
                    // must match the ColorScheme mapping.
                    // An element that does not read as a scheme is skipped.
                    ColorScheme? sc;
                    try { sc = JsonSerializer.Deserialize<ColorScheme>(s.GetRawText(), SettingsStore.Json); }
                    catch (JsonException) { continue; }
                    if (sc is null || string.IsNullOrEmpty(sc.Name)) continue;
                    // Matching by name ignores case, so an imported scheme replaces any existing
                    // one with that name and is appended at the end of the list.
                    App.Settings.Schemes.RemoveAll(x => x.Name.Equals(sc.Name, StringComparison.OrdinalIgnoreCase));
                    App.Settings.Schemes.Add(sc);
                    count++;
                }
                App.SettingsChanged(true);
                w.Toast($"Imported {count} color schemes from Windows Terminal");
                return;
            }
            catch { }
        }
        // This is reached only when no candidate produced an import.
        w.Toast("No Windows Terminal color schemes were found");
    }
}
