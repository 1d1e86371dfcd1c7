/*
 * Holds the state of the settings dialog. The constructor reads the current game settings from the
 * service and matches each value to a preset option. Apply writes the chosen values through the
 * service, saves ReduceMotion separately, and closes with true. VerifyFiles and Cancel both close
 * with false, and VerifyFiles also sets VerifyRequested. Apply is disabled while the game is
 * running.
 */
using GallaVan.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace GallaVan.ViewModels;

public sealed record DisplayModeOption(Models.DisplayMode Mode, string Label);
public sealed record Resolution(int Width, int Height)
{
    public override string ToString() => $"{Width}×{Height}";
}
public sealed record FpsOption(int Value, string Label);

public partial class SettingsWindowViewModel : ObservableObject
{
    private readonly GameSettingsService _service;
    private readonly string _installDir;
    private readonly Action<bool>? _close;
    private readonly bool _isGameRunning;

    /// <summary>
    /// Uses the persisted install directory and a new service, with no running game and no close
    /// callback, so the commands that close do nothing here.
    /// </summary>
    public SettingsWindowViewModel()
        : this(InstallService.GetPersistedInstallDir(), new GameSettingsService(), isGameRunning: false, close: null)
    { }

    public SettingsWindowViewModel(string installDir, GameSettingsService service, bool isGameRunning, Action<bool>? close)
    {
        _installDir = installDir ?? throw new ArgumentNullException(nameof(installDir));
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _close = close;
        _isGameRunning = isGameRunning;
        // Apply starts blocked exactly when the game was running at construction.
        IsApplyBlockedByRunningGame = isGameRunning;

        var loc = LocalizationService.Instance;

        DisplayModes = new ObservableCollection<DisplayModeOption>
        {
            new(Models.DisplayMode.Fullscreen,         loc["settings.mode.fullscreen"]),
            new(Models.DisplayMode.WindowedFullscreen, loc["settings.mode.borderless"]),
            new(Models.DisplayMode.Windowed,           loc["settings.mode.windowed"]),
        };

        // The entry with value 0 is the unlimited option, and Apply writes 0 as FrameRateLimit for
        // it.
        FpsOptions = new ObservableCollection<FpsOption>
        {
            new(30,  "30 FPS"),
            new(60,  "60 FPS"),
            new(120, "120 FPS"),
            new(144, "144 FPS"),
            new(240, "240 FPS"),
            new(0,   loc["settings.fps.unlimited"]),
        };

        var current = service.Read();

        // Example: a stored 2560×1080 matches no preset, so it is inserted at index 0 and
        // selected, which keeps the saved value instead of snapping to a preset.
        var res = Resolutions.FirstOrDefault(r => r.Width == current.ResolutionWidth && r.Height == current.ResolutionHeight);
        if (res is null)
        {
            res = new Resolution(current.ResolutionWidth, current.ResolutionHeight);
            Resolutions.Insert(0, res);
        }
        // Backing fields are assigned directly, so no change notifications fire during
        // construction.
        _selectedResolution = res;
        // An unmatched display mode falls back to the borderless (WindowedFullscreen) entry.
        _selectedDisplayMode = DisplayModes.FirstOrDefault(m => m.Mode == current.DisplayMode)
                                  ?? DisplayModes.First(m => m.Mode == Models.DisplayMode.WindowedFullscreen);
        _vSync = current.VSync;
        // An unmatched limit, such as 75, falls back to the unlimited entry.
        _selectedFps = FpsOptions.FirstOrDefault(f => f.Value == current.FrameRateLimit)
                            ?? FpsOptions.First(f => f.Value == 0);
    }

    public string InstallDirDisplay => _installDir;
    public string Subtitle => InstallDirDisplay;
    public bool IsGameRunning => _isGameRunning;

    public ObservableCollection<DisplayModeOption> DisplayModes { get; }
    /// <summary>
    /// This field initializer runs before the constructor body, so the list is already filled when
    /// the constructor searches it and inserts into it.
    /// </summary>
    public ObservableCollection<Resolution>        Resolutions { get; } = new()
    {
        new Resolution(1280,  720),
        new Resolution(1600,  900),
        new Resolution(1920, 1080),
        new Resolution(2560, 1440),
        new Resolution(3440, 1440),
        new Resolution(3840, 2160),
    };
    public ObservableCollection<FpsOption>            FpsOptions  { get; }

    [ObservableProperty] private DisplayModeOption _selectedDisplayMode;
    [ObservableProperty] private Resolution        _selectedResolution;
    [ObservableProperty] private bool              _vSync;
    [ObservableProperty] private FpsOption         _selectedFps;
    [ObservableProperty] private bool              _isApplyBlockedByRunningGame;
    /// <summary>
    /// Loaded from the launcher's own persisted value, not from the game settings service.
    /// </summary>
    [ObservableProperty] private bool              _reduceMotion = InstallService.GetPersistedReduceMotion();

    /// <summary>
    /// Set only by VerifyFiles, so after the dialog closes the caller can tell a verify request
    /// from a plain cancel.
    /// </summary>
    public bool VerifyRequested { get; private set; }

    [RelayCommand(CanExecute = nameof(CanApply))]
    private void Apply()
    {
        var settings = new Models.GameSettings(
            ResolutionWidth:  SelectedResolution.Width,
            ResolutionHeight: SelectedResolution.Height,
            DisplayMode:      SelectedDisplayMode.Mode,
            VSync:            VSync,
            FrameRateLimit:   SelectedFps.Value);

        _service.Write(settings);
        InstallService.PersistReduceMotion(ReduceMotion);

        // Passing true tells the caller that the settings were applied.
        _close?.Invoke(true);
    }

    [RelayCommand]
    private void VerifyFiles()
    {
        // ReduceMotion is launcher-local — persist it before closing so it
        // survives a verify-then-cancel flow that wouldn't otherwise hit the
        // Apply path's _service.Write/PersistReduceMotion.
        InstallService.PersistReduceMotion(ReduceMotion);
        VerifyRequested = true;
        _close?.Invoke(false);
    }

    [RelayCommand]
    private void Cancel() => _close?.Invoke(false);

    private bool CanApply() => !IsApplyBlockedByRunningGame;

    /// <summary>
    /// Without this hook, the Apply command would not re-check CanApply when the flag changes.
    /// </summary>
    partial void OnIsApplyBlockedByRunningGameChanged(bool value) =>
        ApplyCommand.NotifyCanExecuteChanged();
}
