using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using GallaVan.Models;
using GallaVan.Services;
using GallaVan.ViewModels.Screens;

namespace GallaVan.Converters;

/// <summary>Negates a bool, both ways.</summary>
public sealed class InverseBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool b ? !b : value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool b ? !b : value;
}

/// <summary>
/// The header tab underline: the accent brush when the bound value equals the parameter
/// (ordinal, ignoring case), otherwise transparent.
/// </summary>
public static class EqualsConverter
{
    public static readonly IValueConverter Instance = new FuncValueConverter<object?, object?, IBrush>((value, parameter) =>
        string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.OrdinalIgnoreCase)
            ? App.Settings.AccentBrush
            : Brushes.Transparent);
}

public static class GameLocaleConverter
{
    public static readonly IValueConverter Flag = new FuncValueConverter<AppLanguage?, string?>(l => l?.Flag);
}

public static class LocaleTooltipConverter
{
    public static readonly IValueConverter Instance = new FuncValueConverter<AppLanguage?, string?>(l => l?.Name);
}

/// <summary>A <see cref="Color"/> to a solid brush.</summary>
public static class ColorConverter
{
    public static readonly IValueConverter Instance = new FuncValueConverter<Color, IBrush>(c => new SolidColorBrush(c));
}

/// <summary>Patch notes text to the blocks the window's MarkdownBlock template draws.</summary>
public static class PatchNotesBlocksConverter
{
    public static readonly IValueConverter Instance = new FuncValueConverter<string?, IReadOnlyList<MarkdownBlock>>(n => PatchNotesMarkdown.Parse(n ?? ""));
}

/// <summary>True only for the one screen each instance names.</summary>
public static class ContentVisibilityConverter
{
    public static readonly IValueConverter DashboardOnly = Only(ContentVisibility.Dashboard);
    public static readonly IValueConverter VersionOnly = Only(ContentVisibility.Version);
    public static readonly IValueConverter OptionsOnly = Only(ContentVisibility.Options);

    /// <summary>The header's name of the screen, in the chosen language.</summary>
    public static readonly IValueConverter Title = new FuncValueConverter<ContentVisibility, string>(v =>
        LocalizationService.Instance[v == ContentVisibility.Dashboard ? "header.dashboard" : "footer." + v.ToString().ToLowerInvariant()]);

    private static FuncValueConverter<ContentVisibility, bool> Only(ContentVisibility screen) => new(v => v == screen);
}

/// <summary>News tab key ("notice", "update", "event") to its localized title.</summary>
public static class NewsCategoryConverter
{
    public static readonly IValueConverter Title =
        new FuncValueConverter<string?, string?>(tab => tab is null ? null : LocalizationService.Instance["news.tab." + tab]);
}

/// <summary>Where the news rows came from ("live", "placeholder", "fetching") as badge text.</summary>
public static class NewsSourceBadgeConverter
{
    public static readonly IValueConverter ToDisplay =
        new FuncValueConverter<string?, string?>(label => label is null ? null : LocalizationService.Instance["news.source." + label]);
}

/// <summary>IsFullDashboard to the Options screen's detail label.</summary>
public static class UiDetailLevelLabelConverter
{
    public static readonly IValueConverter Settings = new FuncValueConverter<bool, string>(full =>
        LocalizationService.Instance[full ? "options.detail.full" : "options.detail.compact"]);
}
