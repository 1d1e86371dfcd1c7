using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GallaVan.Models;
using System.Globalization;
using GallaVan.Services;
using GallaVan.ViewModels.Screens;
using Velopack;

namespace GallaVan.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Service instances are owned by this view model for its whole lifetime; none of them is
    /// shared with the launcher self-update path.
    /// </summary>
    private readonly ManifestService _manifestService = new();
    private readonly InstallService _installService = new();
    private readonly PatchService _patchService = new();
    private readonly GameLaunchService _launchService = new();
    private readonly VerifyService _verifyService = new();

    /// <summary>
    /// Both sources exist only while RunJobAsync is running a job; they are created at its start
    /// and nulled in its finally, so a null here means no job is active.
    /// </summary>
    private CancellationTokenSource? _jobCts;
    private PauseTokenSource? _jobPause;
    /// <summary>
    /// Reset at the start of every job, before repair, and on pause, so the speed and ETA never mix
    /// samples from different phases.
    /// </summary>
    private readonly TransferRateTracker _rate = new();

    public AuthViewModel Auth { get; } = new();

    [ObservableProperty]
    private string _latestVersion = "—";

    [ObservableProperty]
    private string _installDir = InstallService.GetPersistedInstallDir();

    [ObservableProperty]
    private RemoteManifest? _latestManifest;

    // Launcher self-update state. _pendingLauncherUpdate holds the UpdateInfo
    // found for the current run; the flags drive the update row in the view.
    private readonly UpdateService _updateService =
        new(Program.IsSteamMode, null);

    /// <summary>
    /// Set only by CheckForLauncherUpdateAsync; ApplyLauncherUpdateAsync returns early while it is
    /// null.
    /// </summary>
    private UpdateInfo? _pendingLauncherUpdate;

    [ObservableProperty]
    private bool _isLauncherUpdateAvailable;

    [ObservableProperty]
    private string _launcherUpdateVersion = string.Empty;

    [ObservableProperty]
    private bool _isLauncherUpdateDownloading;

    [ObservableProperty]
    private int _launcherUpdateDownloadProgress;

    public string LauncherUpdateDownloadingLabel
    {
        get
        {
            // The localized template may lack a valid placeholder, and string.Format throws
            // FormatException then; the raw template is shown instead of crashing the binding.
            var template = Loc["launcher_update.downloading"];
            try
            {
                return string.Format(template, LauncherUpdateDownloadProgress);
            }
            catch
            {
                return template;
            }
        }
    }

    [ObservableProperty]
    private LocalInstallInfo? _localInstall;

    [ObservableProperty]
    private string _statusLine = string.Empty;

    public bool HasStatus => !string.IsNullOrEmpty(StatusLine);

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private LauncherState _state;

    [ObservableProperty]
    private double _downloadProgress;

    [ObservableProperty]
    private string _downloadProgressLabel = "0%";

    /// <summary>
    /// Starts as "0KB / 0KB", the same text ResetTransferLabels writes, so the panel looks
    /// identical before the first job and after a reset.
    /// </summary>
    [ObservableProperty]
    private string _downloadedSizeLabel = $"{FormatBytes(0)} / {FormatBytes(0)}";

    [ObservableProperty]
    private string _timeRemainingLabel = EtaUnknown;

    /// <summary>ETA shown while no valid estimate is available.</summary>
    public const string EtaUnknown = "--:--:--";

    [ObservableProperty]
    private string _downloadSpeedLabel = FormatSpeed(0);

    [ObservableProperty]
    private bool _autoStartAfterPatching;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _isDownloadPanelVisible;

    [ObservableProperty]
    private bool _reduceMotion = InstallService.GetPersistedReduceMotion();

    [ObservableProperty]
    private bool _isPaused;

    [ObservableProperty]
    private bool _isVerifying;

    // Retry target captured from the last failed RunJobAsync job. Cleared when
    // the job completes successfully so a stale closure cannot re-run against a
    // different install state.
    private Func<Task>? _retryAction;

    /// <summary>
    /// True when the visible error row corresponds to a failed manifest fetch on startup —
    /// Retry should re-run RefreshStateAsync rather than a transfer job.
    /// </summary>
    private bool _retryIsManifestCheck;

    [ObservableProperty]
    private bool _isExtracting;

    // Banner carousel — three banners (banner1.png, banner2.png, banner3.png).
    // The timer ticks every BannerTickMs; after BannerIntervalMs it advances to
    // the next slide and the progress restarts.
    private const int BannerIntervalMs = 10000;
    private const int BannerTickMs = 100;
    private readonly DispatcherTimer _bannerTimer;
    private double _bannerElapsedMs;

    [ObservableProperty]
    private int _currentBannerIndex;

    [ObservableProperty]
    private double _bannerProgress;

    public ObservableCollection<BannerSlide> BannerSlides { get; } = new();

    /// <summary>
    /// Image for the current carousel slide; bound by the center
    /// <c>&lt;Image&gt;</c> in the view.
    /// </summary>
    public Bitmap? CurrentBannerImage =>
        BannerSlides.Count > 0 ? BannerSlides[CurrentBannerIndex].Image : null;

    [ObservableProperty]
    private NewsItem? _selectedNews;

    /// <summary>True while a patch-notes overlay is shown (a body-carrying row was opened).</summary>
    public bool IsPatchNotesOpen => SelectedNews is not null;

    /// <summary>True when the open overlay has a URL to open in the browser.</summary>
    public bool SelectedNewsHasUrl => SelectedNews?.HasUrl == true;

    [RelayCommand]
    private void OpenNews(NewsItem? item)
    {
        // A null parameter comes from a binding with no item; nothing opens.
        if (item is null) return;
        // Rows with a body open in the in-app overlay; rows without one go straight to their URL.
        if (item.HasBody)
        {
            SelectedNews = item;
            return;
        }
        UrlOpener.TryOpen(item.Url);
    }

    [RelayCommand]
    private void ClosePatchNotes() => SelectedNews = null;

    [RelayCommand]
    private void OpenSelectedNewsUrl() => UrlOpener.TryOpen(SelectedNews?.Url);

    private static Bitmap LoadBannerBitmap(string fileName)
    {
        // Banners are embedded Avalonia resources; the stream is disposed after the Bitmap has
        // read it.
        using var stream = AssetLoader.Open(new Uri($"avares://GallaVan/Assets/Banners/{fileName}"));
        return new Bitmap(stream);
    }

    public LocalizationService Loc => LocalizationService.Instance;

    /// <summary>
    /// Set by the view; while it is null a fresh install skips the folder prompt and installs into
    /// the current InstallDir.
    /// </summary>
    public Func<string, Task<string?>>? PickInstallFolderAsync { get; set; }

    public ObservableCollection<Region> Regions { get; } = new()
    {
        new Region("eu", "region.eu", true),
        new Region("na", "region.na", false),
        new Region("as", "region.as", false),
    };

    [ObservableProperty]
    private int _selectedRegionIndex;

    // Supported launcher languages
    public ObservableCollection<AppLanguage> Languages { get; } = new()
    {
        new AppLanguage("en", "English", "🇬🇧"),
        new AppLanguage("tr", "Türkçe", "🇹🇷"),
        new AppLanguage("fr", "Français", "🇫🇷"),
        new AppLanguage("de", "Deutsch", "🇩🇪"),
        new AppLanguage("es", "Español", "🇪🇸"),
        new AppLanguage("pt-BR", "Português (Brasil)", "🇧🇷"),
        new AppLanguage("pl", "Polski", "🇵🇱"),
        new AppLanguage("ru", "Русский", "🇷🇺"),
    };

    [ObservableProperty]
    private AppLanguage _currentLanguage = null!;

    /// <summary>Localised label of the primary action button for the current state.</summary>
    public string PrimaryActionLabel
    {
        get
        {
            var loc = LocalizationService.Instance;
            // Every state other than PatchAvailable and ReadyToPlay, including NotInstalled, shows
            // the install label.
            var key = State switch
            {
                LauncherState.PatchAvailable => "primary.start_patch",
                LauncherState.ReadyToPlay => "primary.start_game",
                _ => "primary.install",
            };
            return loc[key];
        }
    }

    /// <summary>
    /// The game version already on disk (separate from <see cref="LatestVersion"/>,
    /// which tracks the manifest). Used by the footer's "Installed:" label.
    /// </summary>
    public string InstalledVersionLabel =>
        LocalInstall is null
            ? LocalizationService.Instance["footer.installed.none"]
            : $"{LocalizationService.Instance["footer.installed.prefix"]} {LocalInstall.Version}";

    /// <summary>
    /// The launcher build version, resolved once. The footer label is
    /// <see cref="LauncherVersionLabel"/>, which combines this with the
    /// installed game version.
    /// </summary>
    public string LauncherVersion { get; } = ResolveLauncherVersion();

    /// <summary>
    /// Footer version line: launcher build + game version, or
    /// <c>"… · GAME not installed"</c> while there is no local install yet.
    /// </summary>
    public string LauncherVersionLabel => ComposeVersionLabel(LauncherVersion, LocalInstall?.Version);

    /// <summary>
    /// Pure label composition from the launcher version and the (optional)
    /// installed game version.
    /// </summary>
    public static string ComposeVersionLabel(string launcherVersion, string? gameVersion) =>
        $"LAUNCHER {launcherVersion} · GAME {(string.IsNullOrWhiteSpace(gameVersion) ? "not installed" : gameVersion)}";

    /// <summary>
    /// Prefer the assembly's informational version; otherwise fall back to the
    /// assembly version (major.minor.build).
    /// </summary>
    private static string ResolveLauncherVersion()
    {
        var asm = Assembly.GetExecutingAssembly();
        var informational = asm
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // Strip the SemVer metadata part (+Abc…).
            var plus = informational.IndexOf('+');
            // For example "1.4.2+abc123" becomes "1.4.2".
            return plus >= 0 ? informational[..plus] : informational;
        }

        var v = asm.GetName().Version;
        return v is null ? string.Empty : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    /// <summary>
    /// Placeholder news seed shown until the live feed loads. Each card's text
    /// lives in the language files; this list holds only the keys + fixed date.
    /// </summary>
    public ObservableCollection<NewsItem> NewsItems { get; } = new()
    {
        new("news.cat.patch", "news.row1.title", "2026-04-25", null, null),
        new("news.cat.notice", "news.row2.title", "2026-04-25", null, null),
        new("news.cat.dev", "news.row3.title", "2026-04-24", null, null),
        new("news.cat.event", "news.row4.title", "2026-04-23", null, null),
    };

    private readonly NewsService _newsService = new();

    [ObservableProperty]
    private string _selectedNewsCategory = "notice";

    public bool IsNoticeTabChecked
    {
        get => SelectedNewsCategory == "notice";
        set { if (value) SelectedNewsCategory = "notice"; }
    }

    public bool IsUpdateTabChecked
    {
        get => SelectedNewsCategory == "update";
        set { if (value) SelectedNewsCategory = "update"; }
    }

    public bool IsEventTabChecked
    {
        get => SelectedNewsCategory == "event";
        set { if (value) SelectedNewsCategory = "event"; }
    }

    /// <summary>
    /// News rows for the currently selected tab. Cards carry category keys
    /// (e.g. <c>news.cat.notice</c>, <c>news.cat.dev</c>); this maps them onto
    /// the launcher's three tabs:
    /// Notice ⇐ notice+dev, Update ⇐ update+patch, Event ⇐ event.
    /// </summary>
    public IEnumerable<NewsItem> FilteredNewsItems =>
        NewsItems.Where(n => MatchesTab(n.CategoryKey, SelectedNewsCategory));

    private static bool MatchesTab(string categoryKey, string tab)
    {
        // Keys without a dot are compared as they stand, so bare feed categories match too.
        var c = categoryKey;

        // Reduce dotted keys (`news.cat.notice`) to their last segment.
        var dot = c.LastIndexOf('.');
        if (dot >= 0) c = c[(dot + 1)..];

        // An unknown tab value shows every row rather than none.
        return tab switch
        {
            "notice" => c is "notice" or "dev",
            "update" => c is "update" or "patch",
            "event"  => c is "event",
            _        => true,
        };
    }

    /// <summary>
    /// Sign-in actively required? Derives from
    /// <see cref="AuthViewModel.IsSignedIn"/> so it stays consistent with the
    /// PrimaryActionCommand's <c>CanRunPrimary</c> guard.
    /// </summary>
    public bool IsSignInRequired => !Auth.IsSignedIn;

    /// <summary>
    /// True when the launcher could not fetch <see cref="LatestManifest"/> —
    /// drives the "status.no_build_published" tooltip and the disabled
    /// primary action.
    /// </summary>
    public bool IsManifestUnavailable => LatestManifest is null;

    /// <summary>
    /// Localised hover tooltip for the primary action. Returns null when
    /// no tooltip should be shown. Priority: sign-in hint first, then
    /// "no build published".
    /// </summary>
    public string? PrimaryActionTooltip =>
        IsSignInRequired
            ? Loc["auth.tooltip.sign_in_required"]
            : IsManifestUnavailable
                ? Loc["status.no_build_published"]
                : null;

    /// <summary>Regular progress fill vs the work fill during extract / verify.</summary>
    public IBrush ProgressBarBrush
    {
        get
        {
            // Extract and verify use the work fill; a missing resource falls back to Goldenrod so
            // the bar is never left without a brush.
            var key = IsExtracting || IsVerifying ? "ProgressFillWorkBrush" : "ProgressFillBrush";
            if (Application.Current?.Resources is { } resources
                && resources.TryGetResource(key, null, out var value)
                && value is IBrush brush)
            {
                return brush;
            }
            return Brushes.Goldenrod;
        }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>Request closing the launcher window (set by the view; invoked after the game starts).</summary>
    public Action? RequestClose { get; set; }

    // ── Window screens and header (the layout reads these) ──
    public SettingsViewModel Settings => App.Settings;

    private const string CommunityUrl = "https://community.game-updates.example/";

    /// <summary>Localized name of the selected region.</summary>
    public string CurrentServerStatus => Regions.ElementAtOrDefault(SelectedRegionIndex)?.LocalizedDisplayName ?? string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentServerOnline))]
    private bool _platformAnswered;

    /// <summary>The region is open and the platform answered the latest-build check.</summary>
    public bool CurrentServerOnline => PlatformAnswered && Regions.ElementAtOrDefault(SelectedRegionIndex)?.IsAvailable == true;

    /// <summary>The short latest-build line of the left rail; "no build" while the manifest is missing.</summary>
    public string NtpStatusText =>
        LatestManifest is null ? Loc["status.build_none"] : $"{Loc["status.latest_build"]} {LatestManifest.Version}";

    public Color NtpStatusColor => LatestManifest is null ? Colors.IndianRed : Colors.MediumSeaGreen;

    /// <summary>"fetching" until the feed answers, then "live" or "placeholder" (the seed rows stay).</summary>
    [ObservableProperty]
    private string _newsSourceLabel = "fetching";

    [RelayCommand]
    private void OpenUrl(string? key)
    {
        switch (key)
        {
            case "options":
                Settings.ShowOptionsCommand.Execute(null);
                break;
            case "discord":
                UrlOpener.TryOpen(CommunityUrl);
                break;
        }
    }

    partial void OnSelectedRegionIndexChanged(int value)
    {
        OnPropertyChanged(nameof(CurrentServerStatus));
        OnPropertyChanged(nameof(CurrentServerOnline));
    }

    public ObservableCollection<MarkdownBlock> PatchNoteBlocks { get; } = new();

    public string? LatestPatchNotes => LatestManifest?.PatchNotes;

    public bool HasPatchNotes => !string.IsNullOrWhiteSpace(LatestPatchNotes);

    public MainWindowViewModel()
    {
        // Apply the UI language first so RefreshStateAsync emits a translated
        // initial status line. The persisted choice wins; otherwise the host
        // OS language, then English.
        _currentLanguage = ResolveStartupLanguage();
        // Must run before RefreshStateAsync below, which reads localized strings for the first
        // status line.
        LocalizationService.Instance.ChangeLanguage(_currentLanguage.Code);

        // Re-raise the language-dependent labels whenever the localization
        // service changes.
        LocalizationService.Instance.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(PrimaryActionLabel));
            OnPropertyChanged(nameof(InstalledVersionLabel));
            OnPropertyChanged(nameof(LauncherUpdateDownloadingLabel));
            OnPropertyChanged(nameof(PrimaryActionTooltip));
            OnPropertyChanged(nameof(CurrentServerStatus));
            OnPropertyChanged(nameof(NtpStatusText));
            // The news title converter localizes the tab key, so the key is re-read.
            OnPropertyChanged(nameof(SelectedNewsCategory));
            OnPropertyChanged(nameof(NewsSourceLabel));
        };

        // Banner carousel — three slides; advances once per BannerIntervalMs.
        BannerSlides.Add(new BannerSlide(0, LoadBannerBitmap("banner1.png"), isActive: true));
        BannerSlides.Add(new BannerSlide(1, LoadBannerBitmap("banner2.png"), isActive: false));
        BannerSlides.Add(new BannerSlide(2, LoadBannerBitmap("banner3.png"), isActive: false));
        _bannerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(BannerTickMs) };
        // Each 100 ms tick adds to the elapsed time; at 10000 ms, that is after 100 ticks, the
        // index advances, and OnCurrentBannerIndexChanged resets elapsed time and progress to 0.
        _bannerTimer.Tick += (_, _) =>
        {
            _bannerElapsedMs += BannerTickMs;
            if (_bannerElapsedMs >= BannerIntervalMs)
            {
                // With three slides the index cycles 0, 1, 2, 0.
                CurrentBannerIndex = (CurrentBannerIndex + 1) % BannerSlides.Count;
            }
            else
            {
                // Progress runs from 0 to just under 1; for example 2500 ms elapsed gives 0.25.
                BannerProgress = _bannerElapsedMs / BannerIntervalMs;
            }
        };
        _bannerTimer.Start();
        // Both the session event and the IsSignedIn change refresh the gate, so the primary button
        // updates whichever one the auth model raises.
        Auth.SessionChanged += () =>
        {
            PrimaryActionCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(IsSignInRequired));
            OnPropertyChanged(nameof(PrimaryActionTooltip));
        };
        Auth.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AuthViewModel.IsSignedIn))
            {
                PrimaryActionCommand.NotifyCanExecuteChanged();
                OnPropertyChanged(nameof(IsSignInRequired));
                OnPropertyChanged(nameof(PrimaryActionTooltip));
            }
        };
        // These calls are not awaited, so the constructor returns before sign-in, manifest, news
        // and update checks finish; each one updates bound properties when it completes.
        Auth.TryRestoreSessionAsync();
        RefreshStateAsync();
        // Fetch the live news feed: replaces the local placeholder seed on
        // success, keeps the seed otherwise.
        RefreshNewsAsync();
        // Probe for a launcher self-update in the background.
        _ = CheckForLauncherUpdateAsync();
    }

    // The launcher's own version and the game client's version are independent.
    // This checks the LAUNCHER side: a found update is kept in
    // _pendingLauncherUpdate and surfaced through IsLauncherUpdateAvailable.
    public async Task CheckForLauncherUpdateAsync()
    {
        // A disabled update service leaves the update row hidden.
        if (_updateService.IsDisabled)
        {
            return;
        }

        try
        {
            var info = await _updateService.CheckForUpdatesAsync().ConfigureAwait(false);
            // A null result means no newer launcher release; the row stays hidden.
            if (info is null)
            {
                return;
            }

            // Stored before the UI hop so the Download command can read it as soon as the row
            // appears.
            _pendingLauncherUpdate = info;
            // The await above may resume on a pool thread, so hop back to the
            // UI thread before touching bound properties.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                LauncherUpdateVersion = info.TargetFullRelease.Version.ToString();
                IsLauncherUpdateAvailable = true;
            });
        }
        catch
        {
            // Failure is safe to ignore — the game install lifecycle never
            // depends on the launcher's self-update path.
        }
    }

    // Command for the launcher-update row's Download button. Bypasses
    // RunJobAsync so it does not share the game-patching _jobCts/_jobPause
    // state; it uses the separate _updateService instance.
    [RelayCommand]
    private async Task ApplyLauncherUpdateAsync()
    {
        var info = _pendingLauncherUpdate;
        // Rechecked here because the command can run after the service is disabled or with no
        // update found.
        if (info is null || _updateService.IsDisabled)
        {
            return;
        }

        IsLauncherUpdateDownloading = true;
        LauncherUpdateDownloadProgress = 0;

        var progress = new Progress<int>(p =>
        {
            // Marshal back to the UI thread before assigning the observable
            // property — IProgress<T>.Report may fire on a pool thread.
            Dispatcher.UIThread.Post(() => LauncherUpdateDownloadProgress = p);
        });

        // Awaited on the UI thread, because the lines after this set bound properties.
        var success = await _updateService.DownloadUpdatesAsync(info, progress);

        IsLauncherUpdateDownloading = false;

        // On failure the row stays visible with the flag cleared, so the player can press Download
        // again.
        if (!success)
        {
            return;
        }

        // Apply the downloaded update and restart the launcher.
        _updateService.ApplyUpdatesAndRestart(info);
    }

    /// <summary>
    /// Loads news from the remote feed. Falls back silently to the local
    /// placeholder seed when the endpoint is unreachable or has nothing to show.
    /// </summary>
    public async Task RefreshNewsAsync()
    {
        try
        {
            var items = await _newsService.FetchAsync();
            // An empty feed keeps the placeholder seed instead of showing an empty list.
            if (items.Count == 0) return;

            // The seed is cleared only after a non-empty fetch, so a failure before this point
            // leaves it untouched.
            NewsItems.Clear();
            foreach (var n in items)
            {
                // The feed stores a bare category ("notice"/"update"/...) while
                // the launcher's I18n keys are namespaced (news.cat.notice) —
                // normalize once here so the card badge AND the tab filter
                // (which keys on CategoryKey) stay correct for remote rows.
                var key = "news.cat." + n.Category;
                // For example a feed category "patch" becomes "news.cat.patch", which MatchesTab
                // puts under the Update tab.
                NewsItems.Add(new NewsItem(key, n.Title, n.Date, n.Url, n.Body));
            }
            // FilteredNewsItems is computed, so the view must be told that the source list
            // changed.
            OnPropertyChanged(nameof(FilteredNewsItems));
            NewsSourceLabel = "live";
        }
        catch (Exception)
        {
            // Expected when the feed is unreachable — the local placeholder
            // seed stays intact.
        }
        finally
        {
            // Rows that came from the feed earlier stay live; otherwise the seed is showing.
            if (NewsSourceLabel != "live") NewsSourceLabel = "placeholder";
        }
    }

    private AppLanguage ResolveStartupLanguage()
    {
        var persisted = FindLanguage(InstallService.GetPersistedLanguage());
        if (persisted != null)
        {
            return persisted;
        }

        var os = CultureInfo.CurrentUICulture;
        // The full culture name is tried first ("pt-BR"), then the two-letter code ("pt"), then
        // English as the first entry.
        return FindLanguage(os.Name)
               ?? FindLanguage(os.TwoLetterISOLanguageName)
               ?? Languages[0];
    }

    /// <summary>Matches a culture code ("tr", "pt-BR") to a supported launcher language, or null.</summary>
    private AppLanguage? FindLanguage(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        // Comparison ignores case, so "PT-br" matches "pt-BR".
        var exact = Languages.FirstOrDefault(l => l.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
        if (exact != null)
        {
            return exact;
        }

        // Bare OS language still matches a regional variant ("pt-BR" for "pt").
        var bare = code.Split('-')[0];
        // For example "pt" and "pt-PT" both resolve to "pt-BR" because the bases match.
        return Languages.FirstOrDefault(l => l.Code.Split('-')[0].Equals(bare, StringComparison.OrdinalIgnoreCase));
    }

    [RelayCommand(CanExecute = nameof(CanRunPrimary))]
    private async Task PrimaryActionAsync()
    {
        // Rechecked here because CanExecute can be stale between a state change and its
        // notification.
        if (IsBusy)
        {
            return;
        }

        // Auth gate — block launching the game / starting a patch job while the player hasn't signed in.
        if (!Auth.IsSignedIn)
        {
            return;
        }

        // Launching runs outside RunJobAsync, so it never shows the download panel or sets IsBusy.
        if (State == LauncherState.ReadyToPlay)
        {
            await LaunchGameAsync();
            return;
        }

        await RunJobAsync(PrimaryActionCoreAsync);
    }

    private async Task PrimaryActionCoreAsync()
    {
        // Only a fresh install asks for a folder; patching reuses the stored InstallDir.
        if (State == LauncherState.NotInstalled && PickInstallFolderAsync != null)
        {
            var selectedDir = await PickInstallFolderAsync(InstallDir);
            // A null result means the picker was cancelled; the job ends quietly with no error.
            if (selectedDir == null)
            {
                StatusLine = string.Empty;
                return;
            }

            // The fixed subfolder is appended, so choosing "D:\Games" installs into
            // "D:\Games\ProjectObbetec\Client".
            var targetClientDir = Path.Combine(selectedDir, InstallService.AppDirName, InstallService.ClientSubdir);

            // Check the target location before installing into it.
            var location = InstallLocationGuard.Validate(targetClientDir, LatestManifest?.Client?.Size);
            if (location != InstallLocationError.Ok)
            {
                StatusLine = Loc[InstallLocationGuard.LocaleKey(location)];
                return;
            }

            InstallDir = targetClientDir;
            // Persisted before the refresh so ReadLocalInstall reads the chosen folder.
            InstallService.PersistInstallDir(targetClientDir);
            await RefreshStateAsync();

            // The chosen folder may already hold the current build; then nothing is downloaded.
            if (State == LauncherState.ReadyToPlay)
            {
                if (AutoStartAfterPatching) await LaunchGameAsync();
                return;
            }
        }

        switch (State)
        {
            case LauncherState.NotInstalled:
            case LauncherState.PatchAvailable:
                await DownloadAndInstallAsync();
                // An error the install left stays shown. Otherwise the state is read again from disk,
                // so auto-start runs only when the install really reached ReadyToPlay.
                if (HasError) break;
                await RefreshStateAsync();
                if (AutoStartAfterPatching && State == LauncherState.ReadyToPlay) await LaunchGameAsync();
                break;
            case LauncherState.ReadyToPlay:
                await LaunchGameAsync();
                break;
        }
    }

    /// <summary>
    /// Gates <see cref="PrimaryActionCommand"/>: blocks while busy, while the
    /// player is not signed in, and when <see cref="LatestManifest"/> is
    /// unavailable.
    /// </summary>
    private bool CanRunPrimary() =>
        CanRunPrimaryCore(IsBusy, Auth.IsSignedIn, LatestManifest is not null);

    /// <summary>
    /// Pure guard evaluation over the three runtime predicates.
    /// </summary>
    public static bool CanRunPrimaryCore(bool isBusy, bool isSignedIn, bool hasManifest)
        => !isBusy && isSignedIn && hasManifest;

    [RelayCommand(CanExecute = nameof(CanRunPrimary))]
    private Task VerifyFilesAsync() => RunJobAsync(VerifyFilesCoreAsync);

    private async Task VerifyFilesCoreAsync()
    {
        // Read when the job starts; outside RunJobAsync these fall back to tokens that never
        // cancel or pause.
        var ct = _jobCts?.Token ?? CancellationToken.None;
        var pause = _jobPause?.Token ?? PauseToken.None;

        // A missing manifest is fetched once more before giving up, which lets verify recover from
        // a failed startup check.
        if (LatestManifest is null)
        {
            await RefreshStateAsync();
        }

        if (LatestManifest is null)
        {
            ErrorMessage = Loc["status.no_build_published"];
            return;
        }

        var channel = LatestManifest.Channel;
        // The channel is placed into the download URL path, so it must pass ChannelGuard first.
        if (!ChannelGuard.IsValid(channel))
        {
            ErrorMessage = Loc["status.error_unsafe_update"];
            return;
        }

        var baseUrl = $"{ServerSettings.ReleasesRoot}/game/{channel}";
        var filesJsonUrl = $"{baseUrl}/files.json";

        FileManifest fileManifest;
        try
        {
            fileManifest = await _patchService.FetchManifestAsync(filesJsonUrl, ct);
        }
        catch (ManifestSignatureException)
        {
            ErrorMessage = Loc["status.error_signature"];
            return;
        }

        // Set before the verify call and cleared in finally, so the work-fill brush never stays on
        // after a failure or cancel.
        IsVerifying = true;
        StatusLine = Loc["status.verifying"];
        _rate.Reset();

        var verifyProgress = new Progress<VerifyProgress>(p => ApplyTransferSample(p.BytesChecked, p.BytesTotal));

        VerifyResult result;
        try
        {
            // Exceptions other than a signature failure propagate to RunJobAsync, which classifies
            // them and offers Retry.
            result = await _verifyService.VerifyAsync(InstallDir, fileManifest, verifyProgress, pause, ct);
        }
        finally
        {
            IsVerifying = false;
        }

        if (result.IsHealthy)
        {
            // A healthy result skips the repair and refresh entirely.
            StatusLine = Format(Loc["status.verify_ok"], result.FilesChecked);
            return;
        }

        StatusLine = Loc["status.repairing"];
        // Verify and repair measure different byte totals, so the rate tracker starts fresh for
        // repair.
        _rate.Reset();

        var damaged = result.Issues.Select(i => i.Entry).ToList();
        var repairProgress = new Progress<PatchProgress>(p =>
        {
            // Only download samples move the bar; other repair phases leave the last values shown.
            if (p.Phase == PatchPhase.Downloading)
            {
                ApplyTransferSample(p.BytesDone, p.BytesTotal);
            }
        });

        var repaired = await _patchService.RepairAsync(baseUrl, fileManifest, InstallDir, damaged, repairProgress, pause, ct);

        // Set after the refresh, whose "checking" text would replace it. The message shows the
        // checked file count and the count RepairAsync returned.
        await RefreshStateAsync();
        StatusLine = Format(Loc["status.verify_repaired"], result.FilesChecked, repaired);
    }

    [RelayCommand(CanExecute = nameof(CanPauseTransfer))]
    private void PauseTransfer()
    {
        // Pausing only works inside RunJobAsync; the update download has no pause source.
        _jobPause?.Pause();
        IsPaused = true;
        StatusLine = Loc["status.paused"];
    }

    private bool CanPauseTransfer() => IsBusy && !IsPaused && _jobPause is not null;

    [RelayCommand(CanExecute = nameof(CanResumeTransfer))]
    private void ResumeTransfer()
    {
        _jobPause?.Resume();
        IsPaused = false;
        StatusLine = Loc["status.downloading"];
    }

    private bool CanResumeTransfer() => IsBusy && IsPaused && _jobPause is not null;

    [RelayCommand(CanExecute = nameof(CanCancelTransfer))]
    private void CancelTransfer()
    {
        // Resumed first so a job waiting on the pause token can wake up and see the cancellation.
        _jobPause?.Resume();
        IsPaused = false;
        try
        {
            // The source may already be disposed by RunJobAsync's finally if the job ends at the
            // same moment; that race is ignored.
            _jobCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private bool CanCancelTransfer() => IsBusy && _jobCts is not null;

    // Re-run the captured failed job. Triggered by the error row's Retry button.
    [RelayCommand(CanExecute = nameof(CanRetry))]
    private async Task RetryAsync()
    {
        // A startup manifest failure is retried by refreshing state, not by re-running a transfer
        // job.
        if (_retryIsManifestCheck)
        {
            // IsBusy is set by hand because this path does not go through RunJobAsync.
            if (IsBusy) return;
            IsBusy = true;
            ErrorMessage = string.Empty;
            try { await RefreshStateAsync(); }
            finally { IsBusy = false; }
            return;
        }

        var job = _retryAction;
        if (job is null) return;
        ErrorMessage = string.Empty;
        await RunJobAsync(job);
    }

    private bool CanRetry() => !IsBusy && (_retryAction is not null || _retryIsManifestCheck);

    private async Task RunJobAsync(Func<Task> job)
    {
        // Only one job runs at a time; a second call while busy does nothing.
        if (IsBusy) return;
        IsBusy = true;
        IsPaused = false;
        ErrorMessage = string.Empty;
        IsDownloadPanelVisible = true;

        // Fresh sources per job, so a cancel or pause from an earlier job cannot reach this one.
        _jobCts = new CancellationTokenSource();
        _jobPause = new PauseTokenSource();
        _rate.Reset();
        ResetTransferLabels();
        NotifyTransferCommands();

        try
        {
            await job();
            // Cleared on success so Retry cannot re-run an old closure against a newer install
            // state.
            _retryAction = null;
        }
        catch (OperationCanceledException)
        {
            StatusLine = Loc["status.cancelled"];
            // A cancelled job is kept for Retry as well, but without an error row Retry is not
            // visible.
            _retryAction = job;
        }
        catch (Exception ex)
        {
            // Surface the error AND capture the job so RetryCommand can re-run it.
            ErrorMessage = ClassifyJobErrorMessage(ex);
            StatusLine = string.Empty;
            _retryAction = job;
        }
        finally
        {
            // Fields are nulled before Dispose so the CanExecute checks stop seeing a live source.
            var cts = _jobCts;
            _jobCts = null;
            _jobPause = null;
            cts?.Dispose();

            IsBusy = false;
            IsPaused = false;
            // The panel stays open only when there is an error row to show.
            IsDownloadPanelVisible = HasError;
            NotifyTransferCommands();
            RetryCommand.NotifyCanExecuteChanged();
        }
    }

    private void NotifyTransferCommands()
    {
        PauseTransferCommand.NotifyCanExecuteChanged();
        ResumeTransferCommand.NotifyCanExecuteChanged();
        CancelTransferCommand.NotifyCanExecuteChanged();
    }

    private void ResetTransferLabels()
    {
        DownloadProgress = 0;
        DownloadProgressLabel = "0%";
        DownloadedSizeLabel = $"{FormatBytes(0)} / {FormatBytes(0)}";
        DownloadSpeedLabel = FormatSpeed(0);
        TimeRemainingLabel = EtaUnknown;
    }

    private void ApplyTransferSample(long bytesDone, long bytesTotal)
    {
        _rate.Report(bytesDone);

        // A zero or unknown total shows 0% rather than dividing by zero; 512 of 2048 bytes gives
        // 25%.
        DownloadProgress = bytesTotal > 0 ? (double)bytesDone / bytesTotal * 100.0 : 0;
        DownloadProgressLabel = $"{(int)DownloadProgress}%";
        DownloadedSizeLabel = $"{FormatBytes(bytesDone)} / {FormatBytes(bytesTotal)}";
        DownloadSpeedLabel = FormatSpeed(_rate.BytesPerSecond);

        // A null estimate from the tracker shows "--:--:--".
        var eta = _rate.EtaSeconds(bytesTotal - bytesDone);
        TimeRemainingLabel = !eta.HasValue
            ? EtaUnknown
            : FormatEta(eta.Value);
    }

    // Map a job exception to a user-safe message. Technical details go to the log.
    private string ClassifyJobErrorMessage(Exception ex)
    {
        LogTechnicalError("job", ex);
        // Only the localized key reaches the UI; the exception detail goes only to the log.
        return Loc[ClassifyJobErrorKey(ex)];
    }

    /// <summary>
    /// Pure exception → <c>status.error_*</c> key mapping behind
    /// <see cref="ClassifyJobErrorMessage"/>. Technical detail is logged by
    /// the caller and is deliberately absent from the returned key.
    /// </summary>
    public static string ClassifyJobErrorKey(Exception ex) => ex switch
    {
        HttpRequestException or TaskCanceledException or SocketException
            => "status.error_unreachable",
        InvalidDataException or UriFormatException or JsonException or FormatException or InvalidOperationException or ArgumentException
            => "status.error_manifest_invalid",
        _ => "status.error_download_failed",
    };

    // Technical exception detail is logged but never shown to the player;
    // only the localized user-facing key reaches the UI.
    private static void LogTechnicalError(string context, Exception ex)
        => Console.Error.WriteLine($"[{context}] {ex.GetType().Name}: {ex.Message}");

    private static string Format(string template, params object[] args)
    {
        try
        {
            // A template whose placeholders do not match the arguments is shown as it stands
            // instead of throwing.
            return string.Format(CultureInfo.CurrentCulture, template, args);
        }
        catch (FormatException)
        {
            return template;
        }
    }

    public async Task RefreshStateAsync()
    {
        var offerRetry = false;
        try
        {
            StatusLine = Loc["status.checking_updates"];
            // On failure LatestManifest keeps its previous value, so an earlier successful fetch
            // still drives State below.
            LatestManifest = await _manifestService.FetchLatestAsync();
            LatestVersion = LatestManifest.Version;
            PlatformAnswered = true;
        }
        catch (ManifestSignatureException)
        {
            // A signature failure is not offered for Retry; only the status line reports it.
            StatusLine = Loc["status.error_signature"];
        }
        catch (Exception ex)
        {
            // Backend unreachable or returned an unexpected payload — log the
            // raw exception for diagnosis, show a localized user-safe message
            // and expose Retry so the player can recover from a transient
            // outage without restarting the launcher.
            LogTechnicalError("manifest", ex);
            PlatformAnswered = false;
            StatusLine = Loc["status.no_build_published"];
            offerRetry = true;
        }

        // The local install is read even when the fetch failed, so the footer's installed version
        // stays current.
        LocalInstall = _manifestService.ReadLocalInstall(InstallDir);
        if (LatestManifest is not null)
        {
            State = ManifestService.DetermineState(LatestManifest, LocalInstall);

            // Clears only the "checking" text, keeping any other message set meanwhile.
            if (StatusLine == Loc["status.checking_updates"])
            {
                StatusLine = string.Empty;
            }
            ErrorMessage = string.Empty;
            IsDownloadPanelVisible = false;
            _retryIsManifestCheck = false;
        }
        else if (offerRetry)
        {
            // The retry row reuses the localized status text as its error message.
            ErrorMessage = StatusLine;
            IsDownloadPanelVisible = true;
            _retryIsManifestCheck = true;
        }

        RetryCommand.NotifyCanExecuteChanged();
    }

    private async Task DownloadAndInstallAsync()
    {
        // Taken from the running job; cancelling it throws OperationCanceledException out to
        // RunJobAsync.
        var ct = _jobCts?.Token ?? CancellationToken.None;
        var pause = _jobPause?.Token ?? PauseToken.None;

        if (LatestManifest is null)
        {
            ErrorMessage = Loc["status.no_build_published"];
            return;
        }

        var channel = LatestManifest.Channel;
        if (!ChannelGuard.IsValid(channel))
        {
            ErrorMessage = Loc["status.error_unsafe_update"];
            return;
        }

        var baseUrl = $"{ServerSettings.ReleasesRoot}/game/{channel}";
        var filesJsonUrl = $"{baseUrl}/files.json";

        StatusLine = Loc["status.downloading"];
        FileManifest fileManifest;
        try
        {
            fileManifest = await _patchService.FetchManifestAsync(filesJsonUrl, ct);
        }
        catch (ManifestSignatureException)
        {
            ErrorMessage = Loc["status.error_signature"];
            return;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so RunJobAsync reports a cancel instead of an error; other fetch failures
            // reach RunJobAsync too, which shows them in the error row and keeps the job for Retry.
            throw;
        }

        var progress = new Progress<PatchProgress>(p =>
        {
            switch (p.Phase)
            {
                case PatchPhase.Scanning:
                    IsExtracting = true;
                    StatusLine = Loc["status.extracting"];
                    DownloadProgressLabel = "...";
                    break;
                case PatchPhase.Downloading:
                    IsExtracting = false;
                    ApplyTransferSample(p.BytesDone, p.BytesTotal);
                    // While paused, progress samples keep arriving but must not overwrite the
                    // "paused" status.
                    if (!IsPaused)
                    {
                        StatusLine = Loc["status.downloading"];
                    }
                    break;
                case PatchPhase.Cleaning:
                    IsExtracting = true;
                    StatusLine = Loc["status.extracting"];
                    break;
                case PatchPhase.Done:
                    // Done forces 100% because the last download sample may stop below the total.
                    DownloadProgress = 100;
                    DownloadProgressLabel = "100%";
                    break;
            }
        });

        try
        {
            await _patchService.PatchAsync(baseUrl, fileManifest, InstallDir, progress, pause, ct);
        }
        catch (UnsafePathException)
        {
            ErrorMessage = Loc["status.error_unsafe_update"];
            return;
        }
        finally
        {
            IsExtracting = false;
        }

        // The marker and registration are written only after PatchAsync finished without throwing,
        // so a partial install is never recorded as complete.
        _installService.WriteInstalledMarker(InstallDir, LatestManifest);
        GameRegistrationService.Register(InstallDir, LatestManifest.Version, fileManifest.TotalSize);
        StatusLine = string.Empty;
    }

    private async Task LaunchGameAsync()
    {
        try
        {
            // A null environment means the session cannot start the game; the launch is dropped
            // with no message.
            var gameEnv = await Auth.BuildGameEnvironmentAsync();
            if (gameEnv is null)
            {
                StatusLine = string.Empty;
                return;
            }

            // SelectedRegionIndex indexes Regions directly; it must stay within the three entries.
            var regionId = Regions[SelectedRegionIndex].Id;
            // The manifest channel wins; the local install's channel covers offline starts, then
            // the fixed default.
            var channel = LatestManifest?.Channel ?? LocalInstall?.Channel ?? "pre-alpha";
            _launchService.Launch(InstallDir, regionId, channel, null, gameEnv);
            StatusLine = string.Empty;
            // The window closes only after Launch returns without throwing.
            RequestClose?.Invoke();
        }
        catch (InvalidChannelException)
        {
            StatusLine = Loc["status.error_unsafe_update"];
        }
        catch (Exception ex)
        {
            StatusLine = Loc["status.error_launch"] + ": " + ex.Message;
        }
    }

    [RelayCommand]
    private void OpenInstallFolder()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(InstallDir) || !Directory.Exists(InstallDir))
            {
                StatusLine = Loc["status.install_dir_missing"];
                return;
            }

            var psi = new ProcessStartInfo
            {
                FileName = OperatingSystem.IsWindows()
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe")
                    : OperatingSystem.IsMacOS() ? "/usr/bin/open" : "/usr/bin/xdg-open",
                UseShellExecute = false,
            };
            psi.ArgumentList.Add(Path.GetFullPath(InstallDir));
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            StatusLine = Loc["status.install_dir_missing"] + " — " + ex.Message;
        }
    }

    partial void OnCurrentLanguageChanged(AppLanguage value)
    {
        // Null is ignored so a cleared selection keeps the current language.
        if (value is null) return;
        LocalizationService.Instance.ChangeLanguage(value.Code);
        InstallService.PersistLanguage(value.Code);
    }

    partial void OnLatestManifestChanged(RemoteManifest? value)
    {
        OnPropertyChanged(nameof(LatestPatchNotes));
        OnPropertyChanged(nameof(HasPatchNotes));
        OnPropertyChanged(nameof(IsManifestUnavailable));
        OnPropertyChanged(nameof(PrimaryActionTooltip));
        OnPropertyChanged(nameof(NtpStatusText));
        OnPropertyChanged(nameof(NtpStatusColor));
        // The manifest feeds CanRunPrimary, so both commands that use it must re-query.
        PrimaryActionCommand.NotifyCanExecuteChanged();
        VerifyFilesCommand.NotifyCanExecuteChanged();
    }

    partial void OnLauncherUpdateDownloadProgressChanged(int value)
    {
        OnPropertyChanged(nameof(LauncherUpdateDownloadingLabel));
    }

    partial void OnLocalInstallChanged(LocalInstallInfo? value)
    {
        OnPropertyChanged(nameof(InstalledVersionLabel));
        OnPropertyChanged(nameof(LauncherVersionLabel));
    }

    partial void OnStatusLineChanged(string value)
    {
        OnPropertyChanged(nameof(HasStatus));
    }

    /// <summary>
    /// Busy feeds every command gate, so all of them are told to re-query.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        PrimaryActionCommand.NotifyCanExecuteChanged();
        VerifyFilesCommand.NotifyCanExecuteChanged();
        RetryCommand.NotifyCanExecuteChanged();
        NotifyTransferCommands();
    }

    partial void OnStateChanged(LauncherState value)
    {
        OnPropertyChanged(nameof(PrimaryActionLabel));
    }

    partial void OnIsPausedChanged(bool value)
    {
        PauseTransferCommand.NotifyCanExecuteChanged();
        ResumeTransferCommand.NotifyCanExecuteChanged();
        // Pausing drops rate samples, so after resume speed and ETA start from new samples instead
        // of averaging across the pause.
        if (value)
        {
            _rate.Reset();
            DownloadSpeedLabel = FormatSpeed(0);
            TimeRemainingLabel = EtaUnknown;
        }
    }

    partial void OnIsVerifyingChanged(bool value)
    {
        OnPropertyChanged(nameof(ProgressBarBrush));
    }

    partial void OnErrorMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasError));
    }

    partial void OnReduceMotionChanged(bool value)
    {
        InstallService.PersistReduceMotion(value);
    }

    partial void OnIsExtractingChanged(bool value)
    {
        OnPropertyChanged(nameof(ProgressBarBrush));
    }

    partial void OnCurrentBannerIndexChanged(int value)
    {
        for (var i = 0; i < BannerSlides.Count; i++)
        {
            // Exactly one slide is active: the one at the new index.
            BannerSlides[i].IsActive = i == value;
        }
        OnPropertyChanged(nameof(CurrentBannerImage));
        // Elapsed time is reset here, not in the timer, so any index change starts a full
        // interval.
        _bannerElapsedMs = 0;
        BannerProgress = 0;
    }

    partial void OnSelectedNewsCategoryChanged(string value)
    {
        OnPropertyChanged(nameof(IsNoticeTabChecked));
        OnPropertyChanged(nameof(IsUpdateTabChecked));
        OnPropertyChanged(nameof(IsEventTabChecked));
        OnPropertyChanged(nameof(FilteredNewsItems));
    }

    partial void OnSelectedNewsChanged(NewsItem? value)
    {
        // Blocks are rebuilt on every selection; closing the overlay leaves the list empty.
        PatchNoteBlocks.Clear();
        var body = value?.Body;
        if (body != null)
        {
            foreach (var block in PatchNotesMarkdown.Parse(body))
            {
                PatchNoteBlocks.Add(block);
            }
        }
        OnPropertyChanged(nameof(IsPatchNotesOpen));
        OnPropertyChanged(nameof(SelectedNewsHasUrl));
    }

    private static string FormatBytes(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024 * 1024):F2}GB",
        >= 1024L * 1024 => $"{bytes / (1024.0 * 1024):F1}MB",
        _ => $"{bytes / 1024.0:F0}KB"
    };

    private static string FormatEta(double seconds)
    {
        // Zero, negative, NaN and infinite estimates all show "00:00:00".
        if (!double.IsFinite(seconds) || seconds <= 0)
        {
            return "00:00:00";
        }

        var t = TimeSpan.FromSeconds(seconds);
        // Hours come from TotalHours so estimates over a day are not wrapped; 90061 seconds gives
        // "25:01:01".
        return $"{(int)t.TotalHours:D2}:{t.Minutes:D2}:{t.Seconds:D2}";
    }

    private static string FormatSpeed(double bps)
    {
        if (bps <= 0)
        {
            return "0.00 MB/s";
        }

        // Binary megabytes: 2097152 bytes per second shows "2.00 MB/s".
        var mbps = bps / (1024.0 * 1024.0);
        return $"{mbps:F2} MB/s";
    }
}
