/*
 * Finds the shells installed on this machine and turns a profile into what ConPty needs. Detect
 * looks for the built-in posh beside the app, PowerShell 7, Windows PowerShell, cmd, Git Bash and
 * the WSL distributions, and caches the result until asked to look again. Resolve merges the
 * user's entries over the detected shells, leaves out hidden ones and appends custom profiles.
 * BuildLaunch gives the command line, the starting folder, the extra environment and the text
 * typed into the shell once it is up (startup script, then startup commands).
 */
using System.IO;
using Microsoft.Win32;
using PoshTerm.Config;

namespace PoshTerm.Core;

public enum ShellKind { Posh, PowerShell, Cmd, Bash, Wsl, Other }

public sealed record Launch(string CommandLine, string WorkingDirectory, Dictionary<string, string>? Env, string? TypeIn);

public static class Shells
{
    private static List<Profile>? _detected;

    private static string PoshPath => Path.Combine(AppContext.BaseDirectory, "posh.exe");

    public static List<Profile> Detect(bool force = false)
    {
        if (_detected is not null && !force) return _detected;
        var found = new List<Profile>();
        void Add(string id, string name, string exe, string? args = null)
        {
            if (File.Exists(exe))
                found.Add(new Profile { Id = id, Name = name, Command = id == "posh" ? "posh" : exe, Args = args, Source = id == "posh" ? "built-in" : "detected" });
        }
        var sys = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows", "System32");
        var programs = Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files";
        Add("posh", "posh", PoshPath);
        Add("pwsh", "PowerShell", OnPath("pwsh.exe") ?? Path.Combine(programs, "PowerShell", "7", "pwsh.exe"), "-NoLogo");
        Add("powershell", "Windows PowerShell", Path.Combine(sys, "WindowsPowerShell", "v1.0", "powershell.exe"), "-NoLogo");
        Add("cmd", "Command Prompt", Path.Combine(sys, "cmd.exe"));
        Add("git-bash", "Git Bash", Path.Combine(programs, "Git", "bin", "bash.exe"), "--login -i");
        if (OperatingSystem.IsWindows())
        {
            // Each registered WSL distribution is a subkey of Lxss holding its name.
            using var lxss = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Lxss");
            foreach (var sub in lxss?.GetSubKeyNames() ?? [])
            {
                using var k = lxss!.OpenSubKey(sub);
                if (k?.GetValue("DistributionName") is string distro)
                    Add("wsl-" + distro.ToLowerInvariant(), distro, Path.Combine(sys, "wsl.exe"), "-d " + distro);
            }
        }
        return _detected = found;
    }

    private static string? OnPath(string exe) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => Path.Combine(d.Trim(), exe)).FirstOrDefault(File.Exists);

    /// <summary>
    /// Detected shells in detection order, each with the user's stored entry of the same id laid
    /// over it (non-empty fields win), hidden ones left out; then the user's own profiles.
    /// </summary>
    public static List<Profile> Resolve(AppSettings settings)
    {
        var detected = Detect();
        var list = new List<Profile>();
        foreach (var d in detected.Where(d => !settings.HiddenProfiles.Contains(d.Id)))
        {
            var user = settings.Profiles.FirstOrDefault(p => p.Id == d.Id);
            if (user is null) { list.Add(d); continue; }
            var merged = new Profile();
            foreach (var prop in typeof(Profile).GetProperties().Where(p => p.CanWrite))
                prop.SetValue(merged, prop.GetValue(user) is { } v && !"".Equals(v) ? v : prop.GetValue(d));
            list.Add(merged);
        }
        list.AddRange(settings.Profiles.Where(p => detected.All(d => d.Id != p.Id) && list.All(x => x.Id != p.Id)));
        return list;
    }

    public static ShellKind KindOf(Profile profile) =>
        Path.GetFileNameWithoutExtension(profile.Command.Trim('"')).ToLowerInvariant() switch
        {
            "posh" => ShellKind.Posh,
            "pwsh" or "powershell" => ShellKind.PowerShell,
            "cmd" => ShellKind.Cmd,
            "wsl" => ShellKind.Wsl,
            "bash" or "sh" or "zsh" => ShellKind.Bash,
            _ => ShellKind.Other,
        };

    /// <summary>Expands a leading ~ to the user's folder and %VAR% references.</summary>
    public static string Expand(string path)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (path == "~") path = home;
        else if (path.StartsWith("~/") || path.StartsWith("~\\")) path = Path.Combine(home, path[2..]);
        return Environment.ExpandEnvironmentVariables(path);
    }

    /// <summary>
    /// The pane's own folder wins over the profile's; a folder that does not exist falls back to
    /// the user's folder.
    /// </summary>
    public static Launch BuildLaunch(Profile profile, string? cwd)
    {
        var exe = profile.Command == "posh" ? PoshPath : Expand(profile.Command.Trim('"'));
        var line = (exe.Contains(' ') ? $"\"{exe}\"" : exe) + (string.IsNullOrWhiteSpace(profile.Args) ? "" : " " + profile.Args);
        var dir = cwd ?? (string.IsNullOrWhiteSpace(profile.Cwd) ? null : Expand(profile.Cwd));
        if (dir is null || !Directory.Exists(dir)) dir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var env = profile.Env?.ToDictionary(kv => kv.Key, kv => Environment.ExpandEnvironmentVariables(kv.Value));

        var typeIn = "";
        if (!string.IsNullOrWhiteSpace(profile.StartupScript))
        {
            var script = Expand(profile.StartupScript);
            typeIn = KindOf(profile) switch
            {
                ShellKind.Posh or ShellKind.PowerShell => $". '{script}'\r",
                ShellKind.Cmd => $"call \"{script}\"\r",
                ShellKind.Bash or ShellKind.Wsl => $"source '{script}'\r",
                _ => "",
            };
        }
        foreach (var cmd in (profile.StartupCommands ?? "").Split('\n').Select(c => c.TrimEnd('\r')).Where(c => c.Trim().Length > 0))
            typeIn += cmd + "\r";
        return new Launch(line, dir, env, typeIn.Length > 0 ? typeIn : null);
    }
}
