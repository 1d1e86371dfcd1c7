using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GallaVan.Services;

namespace GallaVan.ViewModels.Screens;

public enum ThemeStyle { Modern, Classic }

public enum UiDetailLevel { Full, Compact }

public enum ContentVisibility { Dashboard, Version, Options }

/// <summary>
/// Window look and screen state: style, detail level, header tab and the right-hand screen.
/// One instance lives in <see cref="App.Settings"/>.
/// </summary>
public partial class SettingsViewModel : ViewModelBase
{
    public SettingsViewModel()
    {
        // The detail label and the screen name are localized in their converters, so they are re-read on a language switch.
        LocalizationService.Instance.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsFullDashboard));
            OnPropertyChanged(nameof(ContentVisibility));
        };
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsClassicStyle), nameof(AccentBrush), nameof(RetailTabForeground), nameof(FreedomTabForeground))]
    private ThemeStyle _themeStyle = ThemeStyle.Modern;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFullDashboard))]
    private UiDetailLevel _uiDetailLevel = UiDetailLevel.Full;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RetailTabForeground), nameof(FreedomTabForeground))]
    private string _activeUiTab = "retail";

    [ObservableProperty]
    private ContentVisibility _contentVisibility = ContentVisibility.Dashboard;

    public bool IsClassicStyle
    {
        get => ThemeStyle == ThemeStyle.Classic;
        set => ThemeStyle = value ? ThemeStyle.Classic : ThemeStyle.Modern;
    }

    public bool IsFullDashboard
    {
        get => UiDetailLevel == UiDetailLevel.Full;
        set => UiDetailLevel = value ? UiDetailLevel.Full : UiDetailLevel.Compact;
    }

    // Read from the palette of this style, not from the merged one, so the value is right
    // whichever order the window re-applies the theme in.
    public IBrush AccentBrush => App.PaletteBrush(ThemeStyle, "AccentBrush");

    public IBrush RetailTabForeground => TabForeground("retail");

    public IBrush FreedomTabForeground => TabForeground("freedom");

    private IBrush TabForeground(string tab) =>
        App.PaletteBrush(ThemeStyle, ActiveUiTab == tab ? "TextPrimaryBrush" : "TextMutedBrush");

    [RelayCommand]
    private void SelectRetailTab() => ActiveUiTab = "retail";

    [RelayCommand]
    private void SelectFreedomTab() => ActiveUiTab = "freedom";

    [RelayCommand]
    private void ShowDashboard() => ContentVisibility = ContentVisibility.Dashboard;

    [RelayCommand]
    private void ShowVersion() => ContentVisibility = ContentVisibility.Version;

    [RelayCommand]
    private void ShowOptions() => ContentVisibility = ContentVisibility.Options;

    // Options take effect as they change; both buttons only leave the screen.
    [RelayCommand]
    private void Cancel() => ShowDashboard();

    [RelayCommand]
    private void Apply() => ShowDashboard();
}
