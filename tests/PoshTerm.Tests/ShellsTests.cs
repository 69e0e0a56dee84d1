/*
 * The constructor points SystemRoot, ProgramFiles and PATH at a temporary tree holding empty cmd,
 * Git bash and pwsh executables, so shell detection sees only those. Dispose restores the
 * variables, calls Shells.Detect(true) again and deletes the tree. The tests check that user
 * profiles merge over detected shells, how each shell kind types in a startup script, and how a
 * launch gets its command line, folder, environment and commands.
 */
using PoshTerm.Config;
using PoshTerm.Core;
using Xunit;

namespace PoshTerm.Tests;

/// <summary>Shell detection over a fake Windows folder tree, and launch building.</summary>
public class ShellsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("poshterm").FullName;
    /// <summary>
    /// A null value on restore removes the variable again.
    /// </summary>
    private readonly Dictionary<string, string?> _old = new();

    public ShellsTests()
    {
        foreach (var v in new[] { "SystemRoot", "ProgramFiles", "PATH" }) _old[v] = Environment.GetEnvironmentVariable(v);
        Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(_root, "Windows"));
        Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(_root, "Programs"));
        Environment.SetEnvironmentVariable("PATH", Path.Combine(_root, "bin"));
        // The files are empty; the tests only need their paths to exist.
        Touch("Windows", "System32", "cmd.exe");
        Touch("Programs", "Git", "bin", "bash.exe");
        Touch("bin", "pwsh.exe");
    }

    public void Dispose()
    {
        foreach (var (k, v) in _old) Environment.SetEnvironmentVariable(k, v);
        Shells.Detect(true);
        Directory.Delete(_root, true);
    }

    private string Touch(params string[] parts)
    {
        // The collection expression puts _root in front of the given parts.
        var path = Path.Combine([_root, .. parts]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        return path;
    }

    [Fact]
    public void ResolveMergesUserEntriesOverDetectedShells()
    {
        Assert.Equal(["pwsh", "cmd", "git-bash"], Shells.Detect(true).Select(p => p.Id));
        // Hiding git-bash drops it; the cmd entry with an empty name and command keeps the
        // detected ones but applies its font size; custom-1 comes after the detected shells.
        var s = new AppSettings { HiddenProfiles = ["git-bash"] };
        s.Profiles.Add(new Profile { Id = "cmd", Name = "", Command = "", FontSize = 20 });
        s.Profiles.Add(new Profile { Id = "custom-1", Name = "Mine", Command = "posh" });
        var list = Shells.Resolve(s);
        Assert.Equal(["pwsh", "cmd", "custom-1"], list.Select(p => p.Id));
        var cmd = list[1];
        Assert.Equal(("Command Prompt", Path.Combine(_root, "Windows", "System32", "cmd.exe"), "detected", 20.0),
            (cmd.Name, cmd.Command, cmd.Source, cmd.FontSize));
        Assert.Equal(ShellKind.Cmd, Shells.KindOf(cmd));
        Assert.Equal(ShellKind.PowerShell, Shells.KindOf(list[0]));
    }

    [Fact]
    public void LaunchTypesTheStartupScriptTheWayEachShellRunsIt()
    {
        // The startup script's ~ becomes the user profile folder, and TypeIn is the text typed
        // into the shell.
        string Type(string command) => Shells.BuildLaunch(new Profile { Command = command, StartupScript = "~/init.sh" }, null).TypeIn!;
        var script = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "init.sh");
        // PowerShell dot-sources the script in single quotes, and "posh" gets the same form; cmd
        // uses call with double quotes, and WSL uses source; each line ends with \r as Enter.
        Assert.Equal($". '{script}'\r", Type("pwsh.exe"));
        Assert.Equal($". '{script}'\r", Type("posh"));
        Assert.Equal($"call \"{script}\"\r", Type("cmd.exe"));
        Assert.Equal($"source '{script}'\r", Type("wsl.exe"));
        Assert.Null(Shells.BuildLaunch(new Profile { Command = "x.exe" }, null).TypeIn);
    }

    [Fact]
    public void LaunchBuildsCommandLineFolderEnvironmentAndCommands()
    {
        // A path with spaces, so CommandLine must quote it.
        var exe = Touch("Program Files", "My Shell", "sh.exe");
        Environment.SetEnvironmentVariable("POSHTERM_TEST_DIR", _root);
        // %VAR% references expand in both the working folder and environment values.
        var p = new Profile
        {
            Command = exe, Args = "-l", Cwd = "%POSHTERM_TEST_DIR%", Env = new() { ["WHERE"] = "%POSHTERM_TEST_DIR%/x" },
            StartupCommands = "echo one\r\n\r\necho two",
        };
        var l = Shells.BuildLaunch(p, null);
        Assert.Equal($"\"{exe}\" -l", l.CommandLine);
        Assert.Equal(_root, l.WorkingDirectory);
        Assert.Equal(_root + "/x", l.Env!["WHERE"]);
        // The blank line between the two commands is dropped, and each command ends with \r.
        Assert.Equal("echo one\recho two\r", l.TypeIn);
        // The pane's own folder wins; a folder that is gone falls back to the user's folder.
        Assert.Equal(Path.Combine(_root, "bin"), Shells.BuildLaunch(p, Path.Combine(_root, "bin")).WorkingDirectory);
        Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Shells.BuildLaunch(p, "/no/such/dir").WorkingDirectory);
    }
}
