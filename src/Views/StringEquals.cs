using Avalonia.Data.Converters;

namespace GallaVan.Views;

/// <summary>Converters that test a bound string against a fixed word (ordinal, ignoring case).</summary>
public static class StringEquals
{
    public static readonly IValueConverter Update = Matching("update");
    public static readonly IValueConverter Event = Matching("event");

    private static FuncValueConverter<string?, bool> Matching(string word) =>
        new(value => string.Equals(value, word, StringComparison.OrdinalIgnoreCase));
}
