/*
 * Persists the signed-in session for the next launch as one per-user file whose bytes pass through
 * DpapiProtector. Save serializes a StoredSession to JSON, protects it and writes it, while Load
 * reverses those steps. Load deletes the file when it cannot be unprotected or lacks a refresh
 * token, and Clear deletes it outright. When DpapiProtector.IsSupported is false, Save writes
 * nothing and Load returns null. Failures come back as return values, not exceptions, except for a
 * null session passed to Save.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GallaVan.Services;

/// <summary>
/// The snake_case JSON names fix the on-disk format. A saved file stays readable after a property
/// is renamed only while its attribute name is unchanged.
/// </summary>
public sealed record StoredSession(
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("account_id")] string AccountId,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("email")] string Email
);

public sealed class CredentialStore
{
    public const string DirName = "Obbetec";

    public const string FileName = "auth.bin";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _path;

    public CredentialStore()
        : this(DefaultPath()) { }

    public CredentialStore(string path)
    {
        _path = path;
    }

    public string Path => _path;

    public static bool IsPersistenceAvailable => DpapiProtector.IsSupported;

    /// <summary>
    /// The data root depends on the OS. Windows uses LocalApplicationData, and macOS uses
    /// Library/Application Support under the home folder. Elsewhere XDG_DATA_HOME is used when set
    /// and non-blank, else .local/share under the home folder. DirName and FileName are then
    /// appended to that root.
    /// </summary>
    public static string DefaultPath()
    {
        string baseDir;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            baseDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support"
            );
        }
        else
        {
            var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

            baseDir = !string.IsNullOrWhiteSpace(xdg)
                ? xdg
                : System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".local",
                    "share"
                );
        }

        return System.IO.Path.Combine(baseDir, DirName, FileName);
    }

    public bool Save(StoredSession session, bool remember)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Declining to remember also deletes any earlier saved session, so the next Load finds
        // nothing; false tells the caller nothing was stored.
        if (!remember || !IsPersistenceAvailable)
        {
            Clear();
            return false;
        }

        try
        {
            // Creates the parent folder on first save; a bare file name has no directory part and
            // skips this step.
            var dir = System.IO.Path.GetDirectoryName(_path);

            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(session, Json));

            try
            {
                var cipher = DpapiProtector.Protect(plain);
                File.WriteAllBytes(_path, cipher);
            }
            finally
            {
                // The plaintext JSON is zeroed whether protection and the write succeed or throw.
                // An exception then reaches the outer catch, and Save returns false.
                Array.Clear(plain);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    public StoredSession? Load()
    {
        if (!IsPersistenceAvailable)
        {
            return null;
        }

        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            var cipher = File.ReadAllBytes(_path);

            byte[] plain;

            try
            {
                plain = DpapiProtector.Unprotect(cipher);
            }
            catch
            {
                // A file that cannot be unprotected is deleted, so later loads do not keep failing
                // on it.
                Clear();
                return null;
            }

            try
            {
                var session = JsonSerializer.Deserialize<StoredSession>(plain, Json);

                // A session without a refresh token cannot be resumed, so its file is removed.
                if (session == null || string.IsNullOrWhiteSpace(session.RefreshToken))
                {
                    Clear();
                    return null;
                }

                return session;
            }
            finally
            {
                Array.Clear(plain);
            }
        }
        catch
        {
            // Read errors and malformed JSON end up here and return null. Unlike an unprotect
            // failure, a JSON error leaves the file in place.
            return null;
        }
    }

    /// <summary>
    /// Deletion is best effort: a missing file or a failed delete is silently ignored.
    /// </summary>
    public void Clear()
    {
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch { }
    }
}
