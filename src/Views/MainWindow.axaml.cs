using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GallaVan.Models;
using GallaVan.Services;
using GallaVan.ViewModels;
using GallaVan.ViewModels.Screens;

namespace GallaVan.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // The news rows and the patch-note blocks are built in code (MainWindow.NewsTemplates.cs).
        DataTemplates.Add(new FuncDataTemplate<NewsItem>((_, _) => NewsTemplates.BuildNewsRow(), supportsRecycling: false));
        DataTemplates.Add(new FuncDataTemplate<MarkdownBlock>((_, _) => NewsTemplates.BuildMarkdownBlock(), supportsRecycling: false));
        UpdateService.UpdateFailed += OnUpdateFailed;
        // UpdateService is static, so its event would keep this window alive and keep posting to
        // it after it closes unless it is unhooked here.
        Closed += (_, _) => UpdateService.UpdateFailed -= OnUpdateFailed;
        DataContextChanged += OnDataContextChanged;
        // Runs on every DataContext change. Only a MainWindowViewModel context gets its Settings
        // hooked; any other context attaches nothing.
        DataContextChanged += (_, _) => AttachSettingsHandler();

        // A DataContext set during InitializeComponent raises no later change, so attach here as
        // well as in the handler.
        if (DataContext is MainWindowViewModel vm)
        {
            AttachInstallFolderPicker(vm);
        }
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
        {
            AttachInstallFolderPicker(vm);
        }
    }

    /// <summary>
    /// Wire the install-folder picker and window close callbacks onto the view-model,
    /// apply the reduced motion class, and sync any pending update failure.
    /// </summary>
    private void AttachInstallFolderPicker(MainWindowViewModel vm)
    {
        // Assign only when unset, so attaching the same view-model again keeps the callback it
        // already has.
        if (vm.PickInstallFolderAsync is null)
        {
            vm.PickInstallFolderAsync = ShowInstallFolderPickerAsync;
        }

        if (vm.RequestClose is null)
        {
            // Posted so the close runs on the UI thread, whichever thread asks for it.
            vm.RequestClose = () => Dispatcher.UIThread.Post(Close);
        }

        // Apply an update failure that was recorded before this view-model was attached.
        string? pendingFailure = UpdateService.LastFailure;
        if (pendingFailure is not null)
        {
            vm.StatusLine = pendingFailure;
        }

        // Applies the current value at once, since PropertyChanged only reports later
        // changes.
        ApplyReduceMotion(vm.ReduceMotion);
        // Keeps the reduce-motion class following later changes, including the one made after the
        // Settings dialog closes.
        vm.PropertyChanged += (_, e) =>
        {
            // Also posted to the UI thread, because window classes and brushes must be
            // changed there.
            if (e.PropertyName == nameof(MainWindowViewModel.ReduceMotion))
                Dispatcher.UIThread.Post(() => ApplyReduceMotion(vm.ReduceMotion));
        };
    }

    // ── Reduce motion ─────────────────────────────────────────────────────
    // A global class on the window root lets AXAML selectors disable specific
    // transitions without any per-element code.
    // Additionally clears animated text brushes so no residual transition state lingers.

    private void ApplyReduceMotion(bool enable)
    {
        if (enable)
            Classes.Add("reduce-motion");
        else
            Classes.Remove("reduce-motion");

        // Drop any stale transition state on animated brushes when toggling.
        ClearStatusBrush(StatusMessage);
        ClearStatusBrush(QuickStatusText);
    }

    private static void ClearStatusBrush(TextBlock? tb)
    {
        if (tb == null) return;
        tb.Transitions?.Clear();
        // Clearing (not nulling) the local brush hands the text back to its style or parent.
        tb.ClearValue(TextBlock.ForegroundProperty);
    }

    private void AttachSettingsHandler()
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

    private void OnUpdateFailed(string message)
    {
        // UpdateFailed may be raised off the UI thread; DataContext is read when the posted work
        // runs, not when the event fires.
        Dispatcher.UIThread.Post(() =>
        {
            if (DataContext is MainWindowViewModel vm)
            {
                vm.StatusLine = message;
            }
        });
    }

    private async Task<string?> ShowInstallFolderPickerAsync(string suggested)
    {
        TopLevel? topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return null;
        }

        // Start from the grandparent of the suggested path and walk up until we
        // land on a folder that actually exists.
        IStorageFolder? start = null;
        try
        {
            // Example: "C:\Games\Obbetec\Game" starts at "C:\Games". If a GetDirectoryName step
            // returns null, the previous path is used instead.
            string? dir = Path.GetDirectoryName(Path.GetDirectoryName(suggested) ?? suggested)
                          ?? suggested;
            while (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                string? parent = Path.GetDirectoryName(dir);
                // At a root the parent is empty or equal to the child, so stop rather than loop
                // forever.
                if (string.IsNullOrEmpty(parent) || parent == dir)
                {
                    break;
                }

                dir = parent;
            }

            // The loop can stop on a folder that doesn't exist, so check again.
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                start = await topLevel.StorageProvider.TryGetFolderFromPathAsync(dir);
            }
        }
        catch
        {
            // Best-effort: if resolving the start location fails, let the platform
            // pick a default rather than blocking the user.
        }

        FolderPickerOpenOptions options = new()
        {
            Title = "Choose where to install Project Obbetec",
            AllowMultiple = false,
            SuggestedStartLocation = start
        };

        IReadOnlyList<IStorageFolder> result = await topLevel.StorageProvider.OpenFolderPickerAsync(options);
        // A cancelled picker returns an empty list.
        if (result.Count == 0)
        {
            return null;
        }

        string? picked = result[0].Path.LocalPath;
        return string.IsNullOrWhiteSpace(picked) ? null : picked;
    }

    private void OnMinimizeClick(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnBannerDotClick(object? sender, RoutedEventArgs e)
    {
        // Each dot Button carries its slide index in its Tag, so one handler
        // serves every dot and drives CurrentBannerIndex.
        if (sender is Button dot &&
            dot.Tag is int index &&
            DataContext is MainWindowViewModel vm)
        {
            vm.CurrentBannerIndex = index;
        }
    }

    private async void OnSettingsClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        // Open Settings over the main window. A faulting modal must not crash the
        // launcher — contain it and leave the window unchanged.
        try
        {
            // Checked once before the dialog opens and passed to it as a fixed value.
            bool running = new GameLaunchService().IsAlreadyRunning(vm.InstallDir);
            SettingsWindowViewModel settingsVm = await SettingsWindow.ShowFor(
                this, vm.InstallDir, new GameSettingsService(), running);

            vm.ReduceMotion = settingsVm.ReduceMotion;

            // Verify Files is a main-window command; run it if the dialog asked for it.
            if (settingsVm.VerifyRequested && vm.VerifyFilesCommand.CanExecute(null))
            {
                vm.VerifyFilesCommand.Execute(null);
            }
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged.
            System.Diagnostics.Trace.TraceError("Settings dialog failed: {0}", ex.GetType().Name);
            vm.StatusLine = LocalizationService.Instance["status.error_settings"];
        }
    }
}
