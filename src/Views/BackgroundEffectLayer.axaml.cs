/*
 * Code-behind whose constructor only loads the control's XAML markup.
 */
using Avalonia.Controls;

namespace GallaVan.Views;

public partial class BackgroundEffectLayer : UserControl
{
    public BackgroundEffectLayer() => InitializeComponent();
}
