using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GallaVan.Models;
using GallaVan.Services;
using GallaVan.ViewModels;
using GallaVan.ViewModels.Screens;
using GallaVan.Views;
using Xunit;

namespace GallaVan.Tests;

public sealed class WindowTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("gv-window-").FullName;
    private readonly ReleaseServer _server = new();
    private readonly Queue<string> _picked = new();

    public WindowTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "data"));

    public void Dispose()
    {
        foreach (var name in new[] { "GALLAVAN_API_ROOT", "GALLAVAN_RELEASES_ROOT" })
            Environment.SetEnvironmentVariable(name, "http://127.0.0.1:9");
        _server.Dispose();
    }

    private static string L(string key) => LocalizationService.Instance[key];

    private string Client => Path.Combine(_dir, "games", "ProjectObbetec", "Client");

    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 500 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }

    /// <summary>
    /// The window against the tests' own platform, signed in after its first latest-build check; the folder
    /// picker answers with the next folder in _picked.
    /// </summary>
    private async Task<MainWindowViewModel> OpenOnPlatformAsync()
    {
        Environment.SetEnvironmentVariable("GALLAVAN_API_ROOT", _server.Root);
        Environment.SetEnvironmentVariable("GALLAVAN_RELEASES_ROOT", _server.Root);
        var (_, vm) = Open();
        vm.PickInstallFolderAsync = _ => Task.FromResult<string?>(_picked.Dequeue());
        await Until(() => vm.PlatformAnswered || vm.HasError);
        (vm.Auth.Email, vm.Auth.Password) = ("ann@x.io", "secret123");
        await vm.Auth.SignInCommand.ExecuteAsync(null);
        return vm;
    }

    private async Task<MainWindowViewModel> InstalledAsync(params (string Path, string Text)[] files)
    {
        _server.Publish("1.0.0", files);
        _picked.Enqueue(Path.Combine(_dir, "games"));
        var vm = await OpenOnPlatformAsync();
        await vm.PrimaryActionCommand.ExecuteAsync(null);
        Assert.Equal(LauncherState.ReadyToPlay, vm.State);
        return vm;
    }

    /// <summary>Opens the window the way App does, with the shared settings back at their defaults.</summary>
    private static (MainWindow Window, MainWindowViewModel Vm) Open()
    {
        App.Settings.ThemeStyle = ThemeStyle.Modern;
        App.Settings.UiDetailLevel = UiDetailLevel.Full;
        App.Settings.ContentVisibility = ContentVisibility.Dashboard;
        App.ApplyThemeResources(ThemeStyle.Modern);
        var window = App.CreateMainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, (MainWindowViewModel)window.DataContext!);
    }

    private static T Find<T>(Visual root, string name) where T : Control =>
        root.GetVisualDescendants().OfType<T>().Single(c => c.Name == name);

    [AvaloniaFact]
    public void Start_OpensWindowWithItsViewModelAndBoundLabels()
    {
        var (window, vm) = Open();

        Assert.True(window.IsVisible);
        Assert.Equal(vm.PrimaryActionLabel, Find<TextBlock>(window, "QuickStatusText").Text);
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text == vm.LauncherVersionLabel);
        // The status line is bound and stays visible after the reduce-motion brush reset.
        vm.StatusLine = "status under test";
        vm.ReduceMotion = !vm.ReduceMotion;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("status under test", Find<TextBlock>(window, "StatusMessage").Text);
        Assert.NotNull(Find<TextBlock>(window, "StatusMessage").Foreground);
        window.Close();
    }

    [AvaloniaFact]
    public void Screens_SwitchBetweenDashboardOptionsAndVersion()
    {
        var (window, vm) = Open();
        var dashboard = Find<Grid>(window, "DashboardRoot");
        var options = Find<Grid>(window, "OptionsRoot");
        var versions = window.GetVisualDescendants().OfType<VersionsView>().Single();

        void Shows(Control shown)
        {
            foreach (var screen in new Control[] { dashboard, options, versions })
                Assert.Equal(screen == shown, screen.IsVisible);
        }

        Shows(dashboard);
        vm.OpenUrlCommand.Execute("options");
        Shows(options);
        vm.Settings.ApplyCommand.Execute(null);
        Shows(dashboard);
        vm.Settings.ShowVersionCommand.Execute(null);
        Shows(versions);
        window.Close();
    }

    [AvaloniaFact]
    public void ClassicStyleCheckBox_TogglesOnceAndSwapsThePalette()
    {
        var (window, vm) = Open();
        vm.OpenUrlCommand.Execute("options");
        Dispatcher.UIThread.RunJobs();
        var modernBack = ((ISolidColorBrush)window.Background!).Color;
        var box = Find<CheckBox>(window, "ClassicStyleBox");
        var point = box.TranslatePoint(new Point(6, box.Bounds.Height / 2), window)!.Value;

        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(ThemeStyle.Classic, vm.Settings.ThemeStyle);
        Assert.True(box.IsChecked);
        // The window background follows the merged palette through its DynamicResource.
        var classicBack = ((ISolidColorBrush)window.Background!).Color;
        Assert.NotEqual(modernBack, classicBack);
        Assert.Equal(((ISolidColorBrush)App.PaletteBrush(ThemeStyle.Classic, "WindowBackBrush")).Color, classicBack);

        vm.Settings.IsClassicStyle = false;
        Assert.Equal(modernBack, ((ISolidColorBrush)window.Background!).Color);
        window.Close();
    }

    [AvaloniaFact]
    public void NewsTabs_ShowOnlyTheirRows()
    {
        var (window, vm) = Open();
        var list = Find<ItemsControl>(window, "NewsList");
        var tabs = new Dictionary<string, string[]>
        {
            ["notice"] = ["notice", "dev"],
            ["update"] = ["update", "patch"],
            ["event"] = ["event"],
        };

        foreach (var (tab, kinds) in tabs)
        {
            vm.SelectedNewsCategory = tab;
            window.UpdateLayout();
            var rows = list.GetRealizedContainers().ToList();
            Assert.Equal(vm.NewsItems.Count(n => kinds.Contains(n.BadgeKind)), rows.Count);
            Assert.NotEmpty(rows);
            Assert.All(rows, row =>
            {
                var item = Assert.IsType<NewsItem>(row.DataContext);
                Assert.Contains(item.BadgeKind, kinds);
                // Each row is the code-built news button, showing the item's title.
                var button = row.GetVisualDescendants().OfType<Button>().First();
                Assert.Contains(button.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == item.Title);
            });
        }

        // A row with a body opens the overlay, its blocks built by the code template.
        vm.OpenNewsCommand.Execute(new NewsItem("news.cat.patch", "Notes", "2026-05-01", null, "# Title\n- one"));
        window.UpdateLayout();
        var blocks = Find<ItemsControl>(window, "PatchNotesList").GetRealizedContainers()
            .Select(c => c.GetVisualDescendants().OfType<TextBlock>().First()).ToList();
        Assert.Equal(2, blocks.Count);
        Assert.Contains("h1", blocks[0].Classes);
        Assert.Contains("bullet", blocks[1].Classes);
        window.Close();
    }

    // ── The jobs, from the command a user presses to what the user sees ──

    [AvaloniaFact]
    public async Task LatestBuildCheck_ShowsNoBuildWithRetry_ThenRetryOffersInstall()
    {
        var vm = await OpenOnPlatformAsync();
        Assert.Equal(L("status.no_build_published"), vm.ErrorMessage);
        Assert.False(vm.CurrentServerOnline);
        Assert.False(vm.PrimaryActionCommand.CanExecute(null));

        _server.Publish("1.0.0", ("Data/base.pak", "base"));
        Assert.True(vm.RetryCommand.CanExecute(null));
        await vm.RetryCommand.ExecuteAsync(null);
        Assert.Equal((LauncherState.NotInstalled, "", true), (vm.State, vm.ErrorMessage, vm.CurrentServerOnline));
        Assert.Equal(L("primary.install"), vm.PrimaryActionLabel);
        Assert.True(vm.PrimaryActionCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task Install_IntoPickedFolder_WritesFilesMarkerAndEntry_ThenOffersPlay()
    {
        _server.Publish("1.0.0", ("Data/base.pak", "base"), ("Data/my maps.pak", "maps"));
        var blocker = Path.Combine(_dir, "file");
        File.WriteAllText(blocker, "");
        _picked.Enqueue(blocker);
        _picked.Enqueue(Path.Combine(_dir, "games"));
        var vm = await OpenOnPlatformAsync();

        await vm.PrimaryActionCommand.ExecuteAsync(null);
        Assert.Equal(L("install.location.not_writable"), vm.StatusLine);
        Assert.Equal(LauncherState.NotInstalled, vm.State);

        await vm.PrimaryActionCommand.ExecuteAsync(null);
        Assert.Equal(Client, vm.InstallDir);
        Assert.Equal("maps", File.ReadAllText(Path.Combine(Client, "Data", "my maps.pak")));
        Assert.Contains("1.0.0", File.ReadAllText(Path.Combine(Client, ".installed")));
        Assert.True(File.Exists(Path.Combine(_dir, "data", "applications", "project-obbetec-uninstall.desktop")));
        Assert.Equal((LauncherState.ReadyToPlay, L("primary.start_game")), (vm.State, vm.PrimaryActionLabel));
        Assert.Equal($"{L("footer.installed.prefix")} 1.0.0", vm.InstalledVersionLabel);
    }

    [AvaloniaFact]
    public async Task Install_WithoutTheFileList_ShowsTheErrorWithRetry()
    {
        _server.Publish("1.0.0", ("a.pak", "a"));
        _server.Files.TryRemove($"game/{ReleaseServer.Channel}/files.json", out _);
        _picked.Enqueue(Path.Combine(_dir, "games"));
        var vm = await OpenOnPlatformAsync();

        await vm.PrimaryActionCommand.ExecuteAsync(null);
        Assert.Equal(L("status.error_unreachable"), vm.ErrorMessage);
        Assert.Equal((LauncherState.NotInstalled, true, true), (vm.State, vm.IsDownloadPanelVisible, vm.RetryCommand.CanExecute(null)));
    }

    [AvaloniaFact]
    public async Task Patch_FetchesOnlyWhatChanged_AndShowsTheNewVersion()
    {
        var vm = await InstalledAsync(("same.pak", "same"), ("changed.pak", "old"));
        var leftover = Path.Combine(Client, "stale.pak" + PatchService.TempSuffix);
        File.WriteAllText(leftover, "x");
        _server.Publish("1.0.1", ("same.pak", "same"), ("changed.pak", "new!"), ("added.pak", "added"));
        await vm.RefreshStateAsync();
        Assert.Equal(L("primary.start_patch"), vm.PrimaryActionLabel);

        _server.Requests.Clear();
        await vm.PrimaryActionCommand.ExecuteAsync(null);
        Assert.Equal(["added.pak", "changed.pak"], _server.Requests.Where(r => r.EndsWith(".pak")).Select(Path.GetFileName).Order());
        Assert.Equal("new!", File.ReadAllText(Path.Combine(Client, "changed.pak")));
        Assert.False(File.Exists(leftover));
        Assert.Equal((LauncherState.ReadyToPlay, $"{L("footer.installed.prefix")} 1.0.1"), (vm.State, vm.InstalledVersionLabel));
    }

    [AvaloniaFact]
    public async Task VerifyFiles_RestoresADamagedFile()
    {
        var vm = await InstalledAsync(("ok.pak", "fine"), ("base.pak", "abcd"));
        File.WriteAllText(Path.Combine(Client, "base.pak"), "abce");
        var statuses = new List<string>();
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.StatusLine)) statuses.Add(vm.StatusLine); };

        await vm.VerifyFilesCommand.ExecuteAsync(null);
        Assert.Equal("abcd", File.ReadAllText(Path.Combine(Client, "base.pak")));
        Assert.Contains(string.Format(L("status.verify_repaired"), 2, 1), statuses);
        Assert.Equal("", vm.ErrorMessage);
    }

    [AvaloniaFact]
    public async Task Transfer_PauseHolds_ResumeGoesOn_CancelKeepsTheOldVersion()
    {
        var vm = await InstalledAsync(("a.pak", "a"));
        _server.Publish("1.0.1", ("a.pak", "a"), ("big.pak", new string('x', 4_000_000)));
        _server.PieceDelayMs = 10;
        await vm.RefreshStateAsync();
        var partial = Path.Combine(Client, "big.pak" + PatchService.TempSuffix);
        long Held() => File.Exists(partial) ? new FileInfo(partial).Length : 0;

        var job = vm.PrimaryActionCommand.ExecuteAsync(null);
        await Until(() => Held() > 0 && vm.PauseTransferCommand.CanExecute(null));
        vm.PauseTransferCommand.Execute(null);
        Assert.Equal(L("status.paused"), vm.StatusLine);
        await Task.Delay(300);
        var held = Held();
        await Task.Delay(300);
        Assert.Equal(held, Held());

        vm.ResumeTransferCommand.Execute(null);
        await Until(() => Held() > held);
        vm.CancelTransferCommand.Execute(null);
        await job;
        Assert.Equal(L("status.cancelled"), vm.StatusLine);
        Assert.False(File.Exists(partial));
        Assert.Equal((LauncherState.PatchAvailable, $"{L("footer.installed.prefix")} 1.0.0"), (vm.State, vm.InstalledVersionLabel));
    }

    [AvaloniaFact]
    public async Task Play_StartsTheGameWithTicketRegionAndChannel_AndClosesTheWindow()
    {
        if (!OperatingSystem.IsLinux()) return;
        var vm = await InstalledAsync(("ProjectObbetec.sh",
            "#!/bin/sh\n{ echo \"$@\"; env | grep ^OBBETEC_; } > r.tmp && mv r.tmp launch-record.txt\n"));
        var closed = false;
        vm.RequestClose = () => closed = true;

        await vm.PrimaryActionCommand.ExecuteAsync(null);
        var record = Path.Combine(Client, "launch-record.txt");
        await Until(() => File.Exists(record));
        Assert.Equal(["--region eu --channel pre-alpha", "OBBETEC_ACCOUNT_ID=acc-1", "OBBETEC_LAUNCH_TICKET=tk-9"],
            File.ReadAllLines(record).Order());
        Assert.True(closed);
    }

    [AvaloniaFact]
    public async Task Banner_DotSelectsItsSlide_AndTheTimerAdvancesIt()
    {
        var (window, vm) = Open();
        var dot = window.GetVisualDescendants().OfType<Button>().Single(b => b.Tag is 2);
        dot.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(2, vm.CurrentBannerIndex);
        Assert.Equal([false, false, true], vm.BannerSlides.Select(s => s.IsActive));

        await Until(() => vm.BannerProgress > 0);
        for (var i = 0; i < 120 && vm.CurrentBannerIndex == 2; i++) await Task.Delay(100);
        Assert.Equal(0, vm.CurrentBannerIndex);
        Assert.Same(vm.BannerSlides[0].Image, vm.CurrentBannerImage);
        window.Close();
    }

    [AvaloniaFact]
    public void Region_ComingSoonCannotBeSelected()
    {
        var (window, vm) = Open();
        var list = window.GetVisualDescendants().OfType<ListBox>().Single(l => l.ItemsSource == vm.Regions);
        var comingSoon = list.ContainerFromIndex(1)!;
        var point = comingSoon.TranslatePoint(new Point(10, comingSoon.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Assert.Equal(0, vm.SelectedRegionIndex);
        window.Close();
    }

    [AvaloniaFact]
    public void ReduceMotion_IsSavedAndGivesTheWindowItsLook()
    {
        var (window, vm) = Open();
        vm.ReduceMotion = true;
        Dispatcher.UIThread.RunJobs();
        Assert.True(InstallService.GetPersistedReduceMotion());
        Assert.Contains("reduce-motion", window.Classes);
        vm.ReduceMotion = false;
        Dispatcher.UIThread.RunJobs();
        Assert.DoesNotContain("reduce-motion", window.Classes);
        window.Close();
    }

    [AvaloniaFact]
    public void OpenInstallFolder_WithoutTheFolder_SaysSo()
    {
        var (window, vm) = Open();
        vm.OpenInstallFolderCommand.Execute(null);
        Assert.Equal(L("status.install_dir_missing"), vm.StatusLine);
        window.Close();
    }
}
