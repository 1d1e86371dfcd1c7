using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using GallaVan.ViewModels;
using GallaVan.ViewModels.Screens;
using GallaVan.Views;

namespace GallaVan;

public partial class App : Application
{
    /// <summary>The window's look and screen state; MainWindowViewModel.Settings returns it.</summary>
    public static SettingsViewModel Settings { get; } = new();

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        ApplyThemeResources(Settings.ThemeStyle);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = CreateMainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }

    public static MainWindow CreateMainWindow() => new() { DataContext = new MainWindowViewModel() };

    /// <summary>
    /// Swaps the colour palette: the merged dictionaries are cleared and the chosen palette merged
    /// alone, so every {DynamicResource} colour and brush re-resolves.
    /// </summary>
    public static void ApplyThemeResources(ThemeStyle style)
    {
        if (Current is null) return;
        var merged = Current.Resources.MergedDictionaries;
        merged.Clear();
        merged.Add(Palette(style));
    }

    private static ResourceDictionary Palette(ThemeStyle style) =>
        (ResourceDictionary)Current!.Resources[style == ThemeStyle.Classic ? "ClassicPalette" : "ModernPalette"]!;

    /// <summary>A brush of the given style's palette, whichever palette is merged now.</summary>
    public static IBrush PaletteBrush(ThemeStyle style, string key) =>
        Current is not null && Palette(style).TryGetValue(key, out var value) && value is IBrush brush
            ? brush
            : Brushes.Transparent;
}
