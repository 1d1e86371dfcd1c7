/*
 * Starts the program from its command-line arguments: it records whether a steam-mode flag was
 * given, then either performs a game uninstall and exits with a status code, or lets Velopack
 * handle startup and launches the Avalonia desktop app. The uninstall path reads the persisted
 * install folder and accepts it only if its shape and marker match and no link is found on its
 * path or inside it. It then deletes the folder, and only after that removes the game
 * registration.
 */
using System;
using System.Diagnostics;
using System.IO;
using GallaVan.Services;
using Avalonia;

namespace GallaVan;

internal sealed class Program
{
    public static bool IsSteamMode { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        IsSteamMode = ParseSteamMode(args);

        // The uninstall request is handled before Velopack and the UI start; ExitCode is 0 on
        // success and 1 on any refusal or exception.
        if (HasFlag(args, "uninstall-game"))
        {
            Environment.ExitCode = UninstallGame();
            return;
        }

        Velopack.VelopackApp.Build().Run();

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    private static int UninstallGame()
    {
        try
        {
            if (!TryDeleteGameDirectory(InstallService.GetPersistedInstallDir()))
            {
                return 1;
            }

            // Registration is removed only after the folder was deleted, so a declined deletion
            // leaves it intact.
            GameRegistrationService.Unregister();
            return 0;
        }
        catch (Exception ex)
        {
            Trace.TraceError("Game uninstall failed: {0}", ex.GetType().Name);
            return 1;
        }
    }

    internal static bool TryDeleteGameDirectory(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory))
        {
            return false;
        }

        // Normalizes to an absolute path without a trailing separator before the name checks.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        var info = new DirectoryInfo(root);
        // The folder is deleted only if it exists, is named Client, sits directly under
        // ProjectObbetec and holds a .installed marker file. Otherwise nothing on disk is touched.
        if (!info.Exists ||
            !info.Name.Equals(InstallService.ClientSubdir, StringComparison.OrdinalIgnoreCase) ||
            info.Parent?.Name.Equals(InstallService.AppDirName, StringComparison.OrdinalIgnoreCase) != true ||
            !File.Exists(Path.Combine(root, ".installed")))
        {
            return false;
        }

        // Walks from the folder up to its root; a link at any level would send the deletion
        // somewhere else, so any reparse point aborts.
        for (var current = info; current != null; current = current.Parent)
        {
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }
        }

        // Nothing is deleted if a link appears anywhere inside the tree.
        if (!HasOnlyRegularEntries(info))
        {
            return false;
        }

        Directory.Delete(root, recursive: true);
        return true;
    }

    private static bool HasOnlyRegularEntries(DirectoryInfo directory)
    {
        foreach (var entry in directory.EnumerateFileSystemInfos())
        {
            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }

            if (entry is DirectoryInfo childDirectory && !HasOnlyRegularEntries(childDirectory))
            {
                return false;
            }
        }

        return true;
    }

    private static bool HasFlag(string[] args, string name)
    {
        foreach (var arg in args)
        {
            if (string.IsNullOrWhiteSpace(arg))
            {
                continue;
            }

            // Any run of leading dashes or slashes is dropped, so --uninstall-game,
            // /uninstall-game and UNINSTALL-GAME all match, while uninstall-game=1 does not.
            if (string.Equals(arg.TrimStart('-', '/'), name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static bool ParseSteamMode(string[] args)
    {
        foreach (var arg in args)
        {
            if (string.IsNullOrWhiteSpace(arg))
            {
                continue;
            }

            if (string.Equals(
                arg.TrimStart('-', '/'),
                "steam-mode",
                StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
