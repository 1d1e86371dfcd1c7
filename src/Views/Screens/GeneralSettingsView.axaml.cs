/*
 * Code-behind whose constructor only loads the screen's XAML markup.
 */
using Avalonia.Controls;

namespace GallaVan.Views.Screens;

public partial class GeneralSettingsView : UserControl
{
    public GeneralSettingsView() => InitializeComponent();
}
