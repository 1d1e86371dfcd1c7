using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace GallaVan.Services;

/// <summary>
/// <c>{svc:Tr some.key}</c>: a binding to the localization indexer, so the text follows a
/// language switch.
/// </summary>
public sealed class TrExtension : MarkupExtension
{
    public TrExtension(string key) => Key = key;

    public string Key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding($"[{Key}]") { Source = LocalizationService.Instance, Mode = BindingMode.OneWay };
}
