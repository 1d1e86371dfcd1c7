/*
 * Shows the settings dialog over an owner window and returns its view model through a task that
 * completes on the view model's callback or on window close, whichever comes first.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using GallaVan.Services;
using GallaVan.ViewModels;

namespace GallaVan.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
    }

    public static Task<SettingsWindowViewModel> ShowFor(Window owner, string installDir, GameSettingsService service, bool isGameRunning)
    {
        var window = new SettingsWindow();
        var tcs = new TaskCompletionSource<SettingsWindowViewModel>();

        // The callback can't reference vm during its own construction, so it reads this variable,
        // which is assigned right after.
        SettingsWindowViewModel? created = null;
        var vm = new SettingsWindowViewModel(
            installDir,
            service,
            isGameRunning,
            _ =>
            {
                tcs.TrySetResult(created!);
                window.Close();
            });
        created = vm;

        window.DataContext = vm;
        // TrySetResult ignores the second completion, so closing after the callback doesn't throw.
        window.Closed += (_, _) => tcs.TrySetResult(vm);
        window.ShowDialog(owner);
        return tcs.Task;
    }
}
