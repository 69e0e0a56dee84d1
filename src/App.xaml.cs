/*
 * Serves as the application's startup point and a static hub of shared services. OnStartup
 * installs a crash handler, loads settings, starts watching the settings file and only then shows
 * the main window. The static Settings are read by Scheme, AllSchemes and Profiles.
 * SettingsChanged pushes edits to every open MainWindow and schedules a delayed save. The file
 * watcher reloads hand edits on the dispatcher thread and keeps the last good settings when a
 * reload fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Collections.Generic;
using PoshTerm.Config;
using PoshTerm.Core;
using PoshTerm.UI;

namespace PoshTerm;

public partial class App : Application
{
    /// <summary>
    /// The whole object is replaced on each load or successful reload and is never patched in place
    /// here.
    /// </summary>
    public static AppSettings Settings { get; private set; } = new();
    /// <summary>
    /// Holds the error from the most recent load and is null when that load succeeded.
    /// </summary>
    public static string? SettingsError { get; private set; }
    private static FileSystemWatcher? _watcher;
    private static Timer? _debounce, _saveTimer;
    private static DispatcherTimer? _trimTimer;
    private static readonly HashSet<string> _shownErrors = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, ex) =>
        {
            LogCrash(ex.Exception);
            // The key is the exception type plus its message, so a repeating error shows its box
            // once per run but is logged every time.
            if (_shownErrors.Add(ex.Exception.GetType().FullName + ex.Exception.Message))
                MessageBox.Show(ex.Exception.Message + "\n\nDetails were written to crash.log in " + SettingsStore.Dir,
                    "PoshTerm", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking every dispatcher exception handled keeps the app running after it is logged.
            ex.Handled = true;
        };
        (Settings, SettingsError) = SettingsStore.Load();
        WatchSettings();
        // The window is created after Load, so it is built with the loaded settings.
        new MainWindow().Show();
    }

    public static void LogError(Exception e) => LogCrash(e);

    // Once the churn stops, reclaim memory deterministically instead of
    // waiting for the next gen-2 collection.
    public static void TrimMemorySoon(int delayMs = 1500)
    {
        // Each call cancels the pending timer, so the trim runs once, delayMs after the last call;
        // calls at 0 and 1000 ms with the default delay trim at 2500 ms.
        _trimTimer?.Stop();
        _trimTimer = new DispatcherTimer(DispatcherPriority.Background)
            { Interval = TimeSpan.FromMilliseconds(delayMs) };
        _trimTimer.Tick += (_, _) =>
        {
            _trimTimer?.Stop(); _trimTimer = null;
            // Settle in-flight finalizers before sweeping again so the first
            // pass's finalizer work gets reclaimed too.
            GC.Collect(); GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        };
        _trimTimer.Start();
    }

    // Crash file next to the settings.
    private static void LogCrash(Exception e)
    {
        // Write failures are swallowed because this runs inside the exception handler, where a
        // second throw would escape.
        try { File.AppendAllText(Path.Combine(SettingsStore.Dir, "crash.log"),
            $"[{DateTime.Now:s}] {e}\n\n"); } catch { }
    }

    public static List<Profile> Profiles => Shells.Resolve(Settings);

    /// <summary>
    /// The lookup is case-insensitive: a user scheme first, then a built-in, and an unknown name
    /// gets BuiltInSchemes.All[0].
    /// </summary>
    public static ColorScheme Scheme(string name) =>
        Settings.Schemes.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
        ?? BuiltInSchemes.All.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
        ?? BuiltInSchemes.All[0];

    // Scheme colors are user-authored strings; a bad one must not throw into
    // an applied binding, so fall back per field rather than propagating the
    // FormatException ColorConverter raises.
    public static System.Windows.Media.Color ParseColor(string? hex, System.Windows.Media.Color fallback = default)
    {
        try
        {
            // Null input and conversion results that are not a Color both return the fallback.
            return hex is not null && System.Windows.Media.ColorConverter.ConvertFromString(hex) is System.Windows.Media.Color c
                ? c : fallback;
        }
        catch (FormatException) { return fallback; }
    }

    // Built-ins with the same name as a user theme are shadowed by it.
    public static IEnumerable<ColorScheme> AllSchemes() =>
        Settings.Schemes.Concat(BuiltInSchemes.All
            .Where(b => Settings.Schemes.All(u => !u.Name.Equals(b.Name, StringComparison.OrdinalIgnoreCase))));

    public static void SettingsChanged(bool save = true)
    {
        foreach (var w in Current.Windows.OfType<MainWindow>()) w.ApplySettings();
        // Windows are updated before this return, so a caller passing false still refreshes the
        // UI.
        if (!save) return; // hand-edited file: applied from disk already, don't rewrite it
        // Replacing the timer restarts the 300 ms wait, so a burst of changes produces one save.
        // That save runs on the UI thread, where Settings is changed, and a failure is shown in
        // every window.
        _saveTimer?.Dispose();
        _saveTimer = new Timer(_ => Current?.Dispatcher.BeginInvoke(() =>
        {
            try { SettingsStore.Save(Settings); }
            catch (Exception e) { foreach (var w in Current.Windows.OfType<MainWindow>()) w.Toast("Settings not saved: " + e.Message, 5000); }
        }), null, 300, Timeout.Infinite);
    }

    // Hand-edited settings.json applies instantly (debounced against half-writes).
    private static void WatchSettings()
    {
        try
        {
            Directory.CreateDirectory(SettingsStore.Dir);
            _watcher = new FileSystemWatcher(SettingsStore.Dir, "settings.json")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            FileSystemEventHandler h = (_, _) =>
            {
                // The same restart pattern collapses the several events from one write into a
                // single reload 200 ms after the last event.
                _debounce?.Dispose();
                // BeginInvoke moves the reload onto the UI thread, where Settings and the windows
                // are touched.
                _debounce = new Timer(_ => Current?.Dispatcher.BeginInvoke(() =>
                {
                    if (!SettingsStore.ChangedExternally()) return;
                    var (s, err) = SettingsStore.Load();
                    // The error is recorded even on failure, while Settings keeps its previous
                    // value.
                    SettingsError = err;
                    if (err is null)
                    {
                        Settings = s;
                        foreach (var w in Current.Windows.OfType<MainWindow>())
                        { w.ApplySettings(); w.Toast("Settings reloaded", 2200); }
                    }
                    else
                    {   // keep the last good settings rather than applying nothing silently
                        foreach (var w in Current.Windows.OfType<MainWindow>()) w.Toast(err, 5000);
                    }
                }), null, 200, Timeout.Infinite);
            };
            // Renamed uses a different delegate type, so it is wrapped to reach the same handler.
            _watcher.Changed += h; _watcher.Created += h; _watcher.Renamed += (a, e) => h(a, e);
        }
        catch { }
    }

    public static void ApplyControlTheme(bool dark)
    {
        var mode = dark ? ThemeMode.Dark : ThemeMode.Light;
        // ThemeMode is assigned only when it differs, so repeated calls with the same mode do
        // nothing.
        if (Current.ThemeMode != mode) Current.ThemeMode = mode;
    }
}
