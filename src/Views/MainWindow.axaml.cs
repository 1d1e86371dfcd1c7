using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Threading;
using GallaVan.Services;
using GallaVan.ViewModels;

namespace GallaVan.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm)
            {
                // Close is posted so it runs on the UI thread even when the view model raises the
                // request from another thread.
                vm.RequestAppForceClose += () =>
                    Avalonia.Threading.Dispatcher.UIThread.Post(Close);

                // Applies the current value at once, since PropertyChanged only reports later
                // changes.
                ApplyReduceMotion(vm.ReduceMotion);
                vm.PropertyChanged += (_, e) =>
                {
                    // Also posted to the UI thread, because window classes and brushes must be
                    // changed there.
                    if (e.PropertyName == nameof(MainWindowViewModel.ReduceMotion))
                        Avalonia.Threading.Dispatcher.UIThread.Post(() => ApplyReduceMotion(vm.ReduceMotion));
                };
            }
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
        tb.Foreground = null;
    }

}
