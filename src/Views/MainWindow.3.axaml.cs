using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using GallaVan.Services;
using GallaVan.ViewModels;
using GallaVan.ViewModels.Screens;
using Avalonia.Interactivity;

namespace GallaVan.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Runs on every DataContext change. Only a MainWindowViewModel context gets its Settings
        // hooked; any other context attaches nothing.
        DataContextChanged += (_, _) => DetachAndAttachSettingsVm();
    }

    private void DetachAndAttachSettingsVm()
    {
        if (DataContext is MainWindowViewModel vm)
            vm.Settings.PropertyChanged += OnSettingsPropertyChanged;
    }

    private void OnSettingsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Style / theme flags live as StaticResources baked into the visual
        // tree, so a pure binding-driven swap doesn't propagate to already-
        // rendered elements. Re-application goes through App.ApplyThemeResources
        // which clears MergedDictionaries and the Classic sub-dict values before
        // re-merging — forcing every {DynamicResource} consumer in the window to
        // re-resolve and overwrite any inline Set() the VM did on them.
        if (e.PropertyName is nameof(SettingsViewModel.ThemeStyle)
                           or nameof(SettingsViewModel.UiDetailLevel))
        {
            // Only ThemeStyle and UiDetailLevel rebuild the theme. The style is read from
            // App.Settings, not from the sender.
            App.ApplyThemeResources(App.Settings.ThemeStyle);
        }
    }

    //─────── titlebar drag / button wiring ───────

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            // Any failure to start the drag is swallowed, so a press never throws out of the
            // handler.
            try { BeginMoveDrag(e); } catch { }
        }
    }

    private void OnTitleMinimize(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnTitleClose(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Marking the press handled keeps it from the default checkbox handling; the toggle happens on
    /// release instead.
    /// </summary>
    private void OnClassicCheckBoxPressed(object? sender, PointerPressedEventArgs e)
        => e.Handled = true;

    private void OnClassicCheckBoxReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A null or unchecked state flips to checked.
        if (sender is CheckBox cb) cb.IsChecked = !(cb.IsChecked == true);
        e.Handled = true;
    }
}
