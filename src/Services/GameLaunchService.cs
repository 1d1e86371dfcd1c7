using System.Diagnostics;

namespace GallaVan.Services;

/// <summary>Finds, starts and detects the game client in an install folder.</summary>
public sealed class GameLaunchService
{
    private readonly IProcessStarter _starter;

    public GameLaunchService() : this(new ProcessStarter()) { }

    public GameLaunchService(IProcessStarter starter) =>
        _starter = starter ?? throw new ArgumentNullException(nameof(starter));

    /// <summary>
    /// Runs the client with <c>--region &lt;id&gt; --channel &lt;channel&gt;</c>, then
    /// <paramref name="extraArgs"/>, with <paramref name="environment"/> added to its environment.
    /// </summary>
    public void Launch(string installDir, string regionId, string channel,
        IReadOnlyList<string>? extraArgs, IReadOnlyDictionary<string, string> environment)
    {
        // The channel goes onto the command line, so it is checked before anything is touched.
        ChannelGuard.Validate(channel);
        string exe = TryFindExecutable(installDir)
            ?? throw new FileNotFoundException("Game executable not found", installDir);

        // Downloaded files carry no run bit, so the owner's execute bit is added when missing.
        if (!OperatingSystem.IsWindows())
        {
            UnixFileMode mode = File.GetUnixFileMode(exe);
            if ((mode & UnixFileMode.UserExecute) == 0)
                File.SetUnixFileMode(exe, mode | UnixFileMode.UserExecute);
        }

        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = installDir };
        psi.ArgumentList.Add("--region");
        psi.ArgumentList.Add(regionId);
        psi.ArgumentList.Add("--channel");
        psi.ArgumentList.Add(channel);
        foreach (string arg in extraArgs ?? [])
            psi.ArgumentList.Add(arg);
        foreach (var (key, value) in environment)
            psi.Environment[key] = value;

        using Process process = _starter.Start(psi)
            ?? throw new InvalidOperationException("The game process did not start.");
    }

    /// <summary>ProjectObbetec.exe on Windows, ProjectObbetec.sh elsewhere; null when absent.</summary>
    public static string? TryFindExecutable(string installDir)
    {
        if (string.IsNullOrWhiteSpace(installDir))
            return null;
        string exe = Path.Combine(installDir, OperatingSystem.IsWindows() ? "ProjectObbetec.exe" : "ProjectObbetec.sh");
        return File.Exists(exe) ? exe : null;
    }

    /// <summary>
    /// True when a running process's executable lies in <paramref name="installDir"/>. On Linux a
    /// .sh client runs as /bin/sh, so its command line is searched for the script path too.
    /// </summary>
    public bool IsAlreadyRunning(string installDir)
    {
        if (string.IsNullOrWhiteSpace(installDir))
            return false;
        string dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDir));
        string prefix = dir + Path.DirectorySeparatorChar;
        string script = Path.Combine(dir, "ProjectObbetec.sh");
        var cmp = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        foreach (Process p in Process.GetProcesses())
        {
            using (p)
            {
                // Processes that exited or belong to others throw; they are skipped.
                try
                {
                    if (p.MainModule?.FileName?.StartsWith(prefix, cmp) == true)
                        return true;
                }
                catch { }
                try
                {
                    if (OperatingSystem.IsLinux() &&
                        File.ReadAllText($"/proc/{p.Id}/cmdline").Split('\0').Contains(script))
                        return true;
                }
                catch { }
            }
        }
        return false;
    }
}
