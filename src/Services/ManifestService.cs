using System.Text.Json;
using GallaVan.Models;

namespace GallaVan.Services;

/// <summary>Reads the latest published build (signed) and the local <c>.installed</c> marker.</summary>
public sealed class ManifestService
{
    private readonly HttpClient _http;
    private readonly string _releasesRoot;

    public ManifestService() : this(new HttpClient(), ServerSettings.ReleasesRoot)
    {
    }

    public ManifestService(HttpClient http, string releasesRoot)
    {
        _http = http;
        _releasesRoot = releasesRoot.TrimEnd('/');
    }

    public async Task<RemoteManifest> FetchLatestAsync(CancellationToken ct = default)
    {
        var bytes = await ManifestSignature.FetchVerifiedAsync(_http, $"{_releasesRoot}/game/latest.json", ct).ConfigureAwait(false);
        var manifest = JsonSerializer.Deserialize<RemoteManifest>(bytes);
        // Version and channel drive the state and the download URLs, so a manifest without them is refused.
        if (manifest?.Version is null || manifest.Channel is null)
            throw new InvalidDataException("latest.json lacks version or channel");
        return manifest;
    }

    /// <summary>The marker InstallService.WriteInstalledMarker wrote; null when absent or unreadable.</summary>
    public LocalInstallInfo? ReadLocalInstall(string installDir)
    {
        try
        {
            var info = JsonSerializer.Deserialize<LocalInstallInfo>(File.ReadAllText(Path.Combine(installDir, ".installed")));
            return info?.Version is null ? null : info;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Any difference from the published version or channel means the install must be patched.</summary>
    public static LauncherState DetermineState(RemoteManifest latest, LocalInstallInfo? local)
    {
        if (local is null)
            return LauncherState.NotInstalled;
        return local.Version == latest.Version && local.Channel == latest.Channel
            ? LauncherState.ReadyToPlay
            : LauncherState.PatchAvailable;
    }
}
