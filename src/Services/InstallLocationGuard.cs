namespace GallaVan.Services;

public enum InstallLocationError { Ok, InvalidPath, NotWritable, InsufficientSpace }

/// <summary>Checks a chosen install folder before anything is downloaded into it.</summary>
public static class InstallLocationGuard
{
    /// <summary>
    /// Creates <paramref name="dir"/> and writes and deletes a probe file in it; with
    /// <paramref name="requiredBytes"/> set, the free space of its drive must cover it.
    /// </summary>
    public static InstallLocationError Validate(string dir, long? requiredBytes)
    {
        string full;
        try
        {
            if (string.IsNullOrWhiteSpace(dir) || !Path.IsPathFullyQualified(dir))
                return InstallLocationError.InvalidPath;
            full = Path.GetFullPath(dir);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return InstallLocationError.InvalidPath;
        }

        try
        {
            Directory.CreateDirectory(full);
            var probe = Path.Combine(full, $".write-probe-{Guid.NewGuid():N}");
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return InstallLocationError.NotWritable;
        }

        // On Windows DriveInfo takes the path's drive root; elsewhere it reads the file system holding the folder.
        if (requiredBytes is long required && new DriveInfo(full).AvailableFreeSpace < required)
            return InstallLocationError.InsufficientSpace;
        return InstallLocationError.Ok;
    }

    public static string LocaleKey(InstallLocationError error) => error switch
    {
        InstallLocationError.InvalidPath => "install.location.invalid_path",
        InstallLocationError.NotWritable => "install.location.not_writable",
        InstallLocationError.InsufficientSpace => "install.location.insufficient_space",
        _ => "install.location.ok",
    };
}
