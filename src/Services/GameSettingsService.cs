/*
 * Reads and writes one GameSettings object as indented JSON at a single fixed path, storing enums
 * by name rather than number. Read never throws: a missing file, bad JSON, an I/O error or a null
 * result all give GameSettings.Default. Write creates the parent folder first and lets any write
 * error reach the caller.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GallaVan.Models;

namespace GallaVan.Services;

/// <summary>
/// The game settings file: <c>settings.json</c> in the install folder, read by the game client.
/// </summary>
public sealed class GameSettingsService
{
    public const string FileName = "settings.json";

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;

    /// <summary>
    /// The install folder is resolved once, here, so if the persisted folder changes later a new
    /// instance is needed to follow it.
    /// </summary>
    public GameSettingsService() : this(Path.Combine(InstallService.GetPersistedInstallDir(), FileName)) { }

    public GameSettingsService(string path) =>
        _path = path ?? throw new ArgumentNullException(nameof(path));

    /// <summary>A missing or unreadable file gives <see cref="GameSettings.Default"/>.</summary>
    public GameSettings Read()
    {
        try
        {
            if (!File.Exists(_path))
                return GameSettings.Default;
            return JsonSerializer.Deserialize<GameSettings>(File.ReadAllText(_path), Options) ?? GameSettings.Default;
        }
        catch
        {
            return GameSettings.Default;
        }
    }

    public void Write(GameSettings settings)
    {
        // GetFullPath comes first so that a bare file name still yields a real directory (the
        // current one) instead of an empty one.
        string? dir = Path.GetDirectoryName(Path.GetFullPath(_path));
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, Options));
    }
}
