using Microsoft.Win32;

namespace GallaVan.Services;

/// <summary>
/// Lists the installed game with the system: the per-user uninstall entry on Windows, a desktop entry under
/// the XDG data folder elsewhere. Both run the launcher with <c>--uninstall-game</c>.
/// </summary>
public static class GameRegistrationService
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ProjectObbetec";
    private const string DisplayName = "Project Obbetec";

    public static void Register(string installDir, string version, long sizeBytes)
    {
        var launcher = Environment.ProcessPath ?? "GallaVan";
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
            key.SetValue("DisplayName", DisplayName);
            key.SetValue("DisplayVersion", version);
            key.SetValue("InstallLocation", installDir);
            key.SetValue("EstimatedSize", (int)Math.Min(sizeBytes / 1024, int.MaxValue), RegistryValueKind.DWord);
            key.SetValue("UninstallString", $"\"{launcher}\" --uninstall-game");
            return;
        }

        var path = DesktopEntryPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, $"""
            [Desktop Entry]
            Type=Application
            Name=Uninstall {DisplayName}
            Exec="{launcher}" --uninstall-game
            Terminal=false
            X-DisplayVersion={version}
            X-InstallLocation={installDir}
            X-EstimatedSize={sizeBytes / 1024}

            """);
    }

    /// <summary>Removes the entry; nothing happens when there is none.</summary>
    public static void Unregister()
    {
        if (OperatingSystem.IsWindows())
            Registry.CurrentUser.DeleteSubKey(UninstallKey, throwOnMissingSubKey: false);
        else
            File.Delete(DesktopEntryPath());
    }

    private static string DesktopEntryPath()
    {
        // Blank XDG_DATA_HOME counts as unset, as in InstallService.
        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var dataHome = string.IsNullOrWhiteSpace(xdg)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share")
            : xdg;
        return Path.Combine(dataHome, "applications", "project-obbetec-uninstall.desktop");
    }
}
