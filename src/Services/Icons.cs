using Avalonia.Controls;
using Avalonia.Media;

namespace GallaVan.Services;

// Placeholder art: simple vector shapes standing in for the final icons.

/// <summary>A path scaled into its box and filled with the secondary text brush.</summary>
public abstract class PlaceholderIcon : Avalonia.Controls.Shapes.Path
{
    protected PlaceholderIcon(string data)
    {
        Data = Geometry.Parse(data);
        Stretch = Stretch.Uniform;
        Width = Height = 16;
        Bind(FillProperty, this.GetResourceObservable("TextSecondaryBrush"));
    }
}

/// <summary>Status mark: a ring around a dot.</summary>
public sealed class PolOnReactiveIcon() : PlaceholderIcon(
    "F0 M12,0 A12,12 0 1 1 11.99,0 Z M12,4 A8,8 0 1 1 11.99,4 Z M12,8 A4,4 0 1 1 11.99,8 Z");

/// <summary>Options mark: three sliders.</summary>
public sealed class OptionsIcon() : PlaceholderIcon(
    "M2,5 H22 V7 H2 Z M2,11 H22 V13 H2 Z M2,17 H22 V19 H2 Z M6,3 H9 V9 H6 Z M14,9 H17 V15 H14 Z M8,15 H11 V21 H8 Z");

/// <summary>Community mark: a speech bubble.</summary>
public sealed class DiscordIcon() : PlaceholderIcon(
    "F0 M3,4 H21 V16 H10 L5,20 V16 H3 Z M8,9 H10 V11 H8 Z M14,9 H16 V11 H14 Z");
