using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GallaVan.Models;
using GallaVan.ViewModels;
using GallaVan.ViewModels.Screens;
using GallaVan.Views;
using Xunit;

namespace GallaVan.Tests;

public sealed class WindowTests
{
    /// <summary>Opens the window the way App does, with the shared settings back at their defaults.</summary>
    private static (MainWindow Window, MainWindowViewModel Vm) Open()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("gv-window-").FullName);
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
        Assert.Same(App.Settings, vm.Settings);
        Assert.Equal(vm.PrimaryActionLabel, Find<TextBlock>(window, "QuickStatusText").Text);
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text == vm.LauncherVersionLabel);
        // The status line is bound and stays visible after the reduce-motion brush reset.
        vm.StatusLine = "status under test";
        vm.ReduceMotion = !vm.ReduceMotion;
        Dispatcher.UIThread.RunJobs();
        var status = Find<TextBlock>(window, "StatusMessage");
        Assert.Equal("status under test", status.Text);
        Assert.NotNull(status.Foreground);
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
        vm.Settings.ShowOptionsCommand.Execute(null);
        vm.Settings.CancelCommand.Execute(null);
        Shows(dashboard);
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
}
