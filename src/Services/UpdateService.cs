using Velopack;
using Velopack.Sources;

namespace GallaVan.Services;

/// <summary>
/// Launcher self-update through Velopack, from the launcher feed under the releases root.
/// Disabled in steam mode and when the launcher was not installed by Velopack.
/// </summary>
public sealed class UpdateService
{
    private readonly bool _isSteamMode;
    private readonly UpdateManager? _manager;

    public UpdateService(bool isSteamMode, UpdateManager? manager)
    {
        _isSteamMode = isSteamMode;
        _manager = manager ?? CreateDefaultManager();
    }

    /// <summary>Raised with the localized message when a download fails; may fire off the UI thread.</summary>
    public static event Action<string>? UpdateFailed;

    /// <summary>The latest failure, for a window attached after the event was raised.</summary>
    public static string? LastFailure { get; private set; }

    public bool IsDisabled => _isSteamMode || _manager?.IsInstalled != true;

    /// <summary>Null when the feed has no newer launcher release.</summary>
    public Task<UpdateInfo?> CheckForUpdatesAsync() => _manager!.CheckForUpdatesAsync();

    /// <summary>Downloads and verifies the release; false (never a throw) on failure.</summary>
    public async Task<bool> DownloadUpdatesAsync(UpdateInfo info, IProgress<int> progress)
    {
        try
        {
            await _manager!.DownloadUpdatesAsync(info, p => progress.Report(p)).ConfigureAwait(false);
            return true;
        }
        catch (Exception)
        {
            ReportFailure();
            return false;
        }
    }

    /// <summary>
    /// Starts Velopack's updater on the downloaded release and exits; the updater restarts the
    /// launcher. A failure to start it shows in the status line like a failed download.
    /// </summary>
    public void ApplyUpdatesAndRestart(UpdateInfo info)
    {
        try
        {
            _manager!.ApplyUpdatesAndRestart(info);
        }
        catch (Exception)
        {
            ReportFailure();
        }
    }

    private static void ReportFailure()
    {
        LastFailure = LocalizationService.Instance["launcher_update.failed"];
        UpdateFailed?.Invoke(LastFailure);
    }

    private static UpdateManager? CreateDefaultManager()
    {
        try
        {
            return new UpdateManager(new SimpleWebSource($"{ServerSettings.ReleasesRoot}/launcher"));
        }
        catch (Exception)
        {
            // Without VelopackApp's locator (not started through Program.Main) Velopack throws; that
            // counts as not installed.
            return null;
        }
    }
}
