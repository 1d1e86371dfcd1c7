using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GallaVan.Services;
using GallaVan.ViewModels;

namespace GallaVan.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        UpdateService.UpdateFailed += OnUpdateFailed;
        // UpdateService is static, so its event would keep this window alive and keep posting to
        // it after it closes unless it is unhooked here.
        Closed += (_, _) => UpdateService.UpdateFailed -= OnUpdateFailed;
        DataContextChanged += OnDataContextChanged;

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

        ApplyReduceMotion(vm.ReduceMotion);
        // Keeps the noMotion class following later changes, including the one made after the
        // Settings dialog closes.
        vm.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(MainWindowViewModel.ReduceMotion))
            {
                ApplyReduceMotion(vm.ReduceMotion);
            }
        };
    }

    private void ApplyReduceMotion(bool reduceMotion)
    {
        if (reduceMotion)
        {
            Classes.Add("noMotion");
        }
        else
        {
            Classes.Remove("noMotion");
        }
    }

    private void OnUpdateFailed(string message)
    {
        // UpdateFailed may be raised off the UI thread; DataContext is read when the posted work
        // runs, not when the event fires.
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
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

    private void OnTitleBarPointerPressed(object? sender, global::Avalonia.Input.PointerPressedEventArgs e)
    {
        // Pointer presses on the caption buttons bubble up to the title bar too;
        // only start a drag when the press landed on the title bar itself.
        if (e.Source != sender)
        {
            return;
        }

        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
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
            global::System.Diagnostics.Trace.TraceError("Settings dialog failed: {0}", ex.GetType().Name);
            vm.StatusLine = GallaVan.Services.LocalizationService.Instance["status.error_settings"];
        }
    }
}
