/*
 * Resolves per-OS default paths for the game install and for a per-user launcher settings JSON,
 * reads and writes that settings record, extracts a downloaded ZIP into the install folder, writes
 * a .installed marker and hashes every installed file. Each static Get/Persist pair goes through
 * LoadSettings and SaveSettings, so every Persist call re-reads the file and rewrites the whole
 * record with one field replaced. The instance methods follow an install's order: ExtractAsync
 * fills the folder, WriteInstalledMarker records the manifest's version and channel, and
 * ScanFilesAsync later returns SHA-256 hashes keyed by forward-slash relative paths.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using GallaVan.Models;

namespace GallaVan.Services;

/// <summary>
/// Owns fresh-install, install marker and file scan: ZIP download is extracted into the install folder,
/// and every installed file can be hashed for verification.
/// </summary>
public sealed class InstallService
{
    /// <summary>
    /// Top-level folder name under the platform data root; GetDefaultInstallDir appends
    /// ClientSubdir, so the default install dir ends in ProjectObbetec/Client.
    /// </summary>
    public const string AppDirName = "ProjectObbetec";
    public const string ClientSubdir = "Client";

    /// <summary>Per-user launcher settings folder name (language, reduce motion, persisted install dir).</summary>
    public const string LauncherSettingsDirName = "GallaVan";

    /// <summary>JSON filename under the per-user data folder for launcher settings.</summary>
    public const string LauncherSettingsFileName = "settings.json";

    /// <summary>
    /// Nullable fields let a file lacking a key deserialize that value as null, and callers apply
    /// their own defaults. Keys are serialized with these exact names and matched case-sensitively,
    /// so renaming a parameter makes older files read as null for it.
    /// </summary>
    private sealed record LauncherSettings(string? InstallDir, string? Language, bool? ReduceMotion);

    /// <summary>
    /// Default install root: parent that contains the <c>Client</c> folder.
    /// </summary>
    public static string GetDefaultInstallDir()
    {
        string root;
        // The Windows branch returns at once; root is only assigned and used by the macOS and
        // other branches.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Windows installs go to the system drive root, not the user profile, e.g.
            // C:\Games\ProjectObbetec\Client; "C:\" is used only if no root can be read.
            string drive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\";
            return Path.Combine(drive, "Games", AppDirName, ClientSubdir);
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support");
        }
        else
        {
            // An unset or whitespace-only XDG_DATA_HOME falls back to ~/.local/share, giving
            // ~/.local/share/{AppDirName}/Client.
            string? xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            root = string.IsNullOrWhiteSpace(xdg)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share")
                : xdg;
        }

        // {ProductName}/Client
        return Path.Combine(root, AppDirName, ClientSubdir);
    }

    public static string GetLauncherSettingsPath()
    {
        string baseDir;
        // Unlike the install dir, Windows settings go under LocalApplicationData; on other systems
        // both use the same data root, so the GallaVan folder sits beside the AppDirName folder.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            baseDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support");
        }
        else
        {
            string? xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            baseDir = string.IsNullOrWhiteSpace(xdg)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share")
                : xdg;
        }

        return Path.Combine(baseDir, LauncherSettingsDirName, LauncherSettingsFileName);
    }

    /// <summary>Install folder from settings; if missing, <see cref="GetDefaultInstallDir"/>.</summary>
    public static string GetPersistedInstallDir()
    {
        LauncherSettings s = LoadSettings();
        // A whitespace-only stored value counts as missing and yields the default dir.
        if (!string.IsNullOrWhiteSpace(s.InstallDir))
            return s.InstallDir!;
        return GetDefaultInstallDir();
    }

    public static void PersistInstallDir(string installDir)
    {
        // Blank input is ignored, so it can never overwrite a stored install dir.
        if (string.IsNullOrWhiteSpace(installDir))
            return;
        // The with-expression replaces only InstallDir; language and reduce-motion keep the values
        // just read.
        SaveSettings(LoadSettings() with { InstallDir = installDir });
    }

    /// <summary>Language code saved in settings; <c>null</c> when missing.</summary>
    public static string? GetPersistedLanguage()
    {
        return LoadSettings().Language;
    }

    public static void PersistLanguage(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return;
        SaveSettings(LoadSettings() with { Language = code });
    }

    public static bool GetPersistedReduceMotion()
    {
        // A value never saved reads as false.
        return LoadSettings().ReduceMotion ?? false;
    }

    public static void PersistReduceMotion(bool reduceMotion)
    {
        SaveSettings(LoadSettings() with { ReduceMotion = reduceMotion });
    }

    private static LauncherSettings LoadSettings()
    {
        try
        {
            string path = GetLauncherSettingsPath();
            if (!File.Exists(path))
                return new LauncherSettings(null, null, null);
            string json = File.ReadAllText(path);
            // Deserialize returns null for a file holding the JSON literal null. Any exception,
            // such as malformed JSON, is caught and yields an empty record, so the next Persist
            // call writes only its own field over the old file.
            return JsonSerializer.Deserialize<LauncherSettings>(json) ?? new LauncherSettings(null, null, null);
        }
        catch
        {
            return new LauncherSettings(null, null, null);
        }
    }

    private static void SaveSettings(LauncherSettings settings)
    {
        try
        {
            string path = GetLauncherSettingsPath();
            string? dir = Path.GetDirectoryName(path);
            // On first run the settings folder may not exist, and File.WriteAllText does not
            // create it.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            // Failures are swallowed: the setting is not saved and the next load returns whatever
            // the file held before.
            File.WriteAllText(path, json);
        }
        catch
        {
            // Best-effort.
        }
    }

    /// <summary>
    /// Fresh install: extract ZIP into <paramref name="installDir"/>.
    /// </summary>
    public async Task ExtractAsync(
        string zipPath,
        string installDir,
        IProgress<ExtractProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Arguments are checked before installDir is created, so bad input leaves no folder
        // behind.
        if (string.IsNullOrWhiteSpace(zipPath))
            throw new ArgumentException("zipPath required", nameof(zipPath));
        if (string.IsNullOrWhiteSpace(installDir))
            throw new ArgumentException("installDir required", nameof(installDir));
        if (!File.Exists(zipPath))
            throw new FileNotFoundException("ZIP missing", zipPath);

        Directory.CreateDirectory(installDir);

        using (ZipArchive archive = ZipFile.OpenRead(zipPath))
        {
            // The denominator is the sum of uncompressed entry lengths; entries of 100, 200 and 0
            // bytes give 300.
            long total = 0;
            foreach (ZipArchiveEntry e in archive.Entries)
                total += e.Length;

            long written = 0;
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                ct.ThrowIfCancellationRequested();
                // An entry with an empty Name is a directory entry; it is created and skipped
                // without adding to written.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(PathGuard.ResolveInsideInstallDir(installDir, entry.FullName));
                    continue;
                }

                // Every entry path goes through PathGuard.ResolveInsideInstallDir before any
                // directory or file is created.
                string dest = PathGuard.ResolveInsideInstallDir(installDir, entry.FullName);
                string? destDir = Path.GetDirectoryName(dest);
                if (!string.IsNullOrEmpty(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                // FileMode.Create truncates existing files, so extracting over an earlier install
                // overwrites them. Both streams are disposed at the end of each iteration, before
                // the next entry opens.
                await using Stream src = entry.Open();
                await using var dst = new FileStream(
                    dest,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 65536,
                    useAsync: true);
                await src.CopyToAsync(dst, 65536, ct).ConfigureAwait(false);
                // Progress advances only per finished file: with the entries above it reports
                // 100/300 and then 300/300, never a partial file.
                written += entry.Length;
                progress?.Report(new ExtractProgress(written, total));
            }

            // The closing report guarantees listeners see total/total even when the last entry was
            // a directory.
            progress?.Report(new ExtractProgress(total, total));
        }
    }

    /// <summary>Writes the <c>.installed</c> sidecar with a round-trip UTC timestamp.</summary>
    public LocalInstallInfo WriteInstalledMarker(string installDir, RemoteManifest manifest)
    {
        if (manifest is null)
            throw new ArgumentNullException(nameof(manifest));

        Directory.CreateDirectory(installDir);

        // The "O" format writes a round-trip ISO 8601 timestamp with its offset.
        var info = new LocalInstallInfo(
            manifest.Version,
            manifest.Channel,
            DateTimeOffset.UtcNow.ToString("O"));
        // Any existing marker is overwritten, and unlike settings writes, I/O exceptions propagate
        // to the caller.
        File.WriteAllText(
            Path.Combine(installDir, ".installed"),
            JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true }));
        return info;
    }

    /// <summary>Walks every file, computing SHA-256. Used by verify and repair.</summary>
    public async Task<ScanResult> ScanFilesAsync(
        string installDir,
        IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default)
    {
        if (!Directory.Exists(installDir))
        {
            // A missing folder yields an all-false, all-zero result with no hashes rather than an
            // exception.
            return new ScanResult(false, false, 0, 0, new Dictionary<string, string>());
        }

        // The file list is taken once, marker included, and the byte total comes from that same
        // list.
        string[] allFiles = Directory.GetFiles(installDir, "*", SearchOption.AllDirectories);
        long totalBytes = 0;
        foreach (string f in allFiles)
            totalBytes += new FileInfo(f).Length;

        var hashes = new Dictionary<string, string>(StringComparer.Ordinal);   // ordinal — keys are manifest paths
        long filesDone = 0, bytesDone = 0;

        foreach (string file in allFiles)
        {
            ct.ThrowIfCancellationRequested();
            // Backslashes become slashes so "bin\game.dll" on Windows keys as "bin/game.dll"; only
            // a marker at the top level matches the check below.
            string rel = Path.GetRelativePath(installDir, file).Replace('\\', '/');
            
            // Skip the marker — launcher derives InstalledVersion from it, can't be in manifest.
            if (rel == ".installed")
            {
                // The marker still counts toward filesDone and bytesDone so the counts reach
                // allFiles.Length, but it gets no hash and no progress report.
                filesDone++;
                bytesDone += new FileInfo(file).Length;
                continue;
            }
            
            // Report we're starting on this file.
            progress?.Report(new ScanProgress(rel, filesDone, allFiles.Length, bytesDone, totalBytes, null));
            
            await using var stream = File.OpenRead(file);
            using (var sha = SHA256.Create())
            {
                byte[] hash = await sha.ComputeHashAsync(stream, ct).ConfigureAwait(false);
                // Convert.ToHexString yields 64 uppercase hex characters for a SHA-256 digest, so
                // comparisons against these values must agree on case.
                hashes[rel] = Convert.ToHexString(hash);
            }
            
            filesDone++;
            // The length is read again after hashing rather than reused from the earlier total.
            bytesDone += new FileInfo(file).Length;
            
            // Report this file is done, include the actual hash for result aggregation.
            progress?.Report(new ScanProgress(rel, filesDone, allFiles.Length, bytesDone, totalBytes, hashes[rel]));
        }

        string markerPath = Path.Combine(installDir, ".installed");
        bool markerPresent = File.Exists(markerPath);
        // A non-null path from GameLaunchService.TryFindExecutable counts as an executable being
        // present.
        string? exe = GameLaunchService.TryFindExecutable(installDir);

        return new ScanResult(markerPresent, exe is not null, filesDone, bytesDone, hashes);
    }

    /// <summary>
    /// BytesWritten counts uncompressed bytes of fully written entries only.
    /// </summary>
    public readonly record struct ExtractProgress(long BytesWritten, long TotalBytes);

    public readonly record struct ScanProgress(
        string CurrentFile,
        long FilesScanned,
        long FilesTotal,
        long BytesScanned,
        long BytesTotal,
        string? HashHex);     // non-null only on completion (FilesScanned increments)

    /// <summary>
    /// FilesScanned includes the marker when present, so it can exceed Hashes.Count by one.
    /// </summary>
    public sealed record ScanResult(
        bool MarkerPresent,
        bool ExecutablePresent,
        long FilesScanned,
        long BytesScanned,
        IReadOnlyDictionary<string, string> Hashes);
}
