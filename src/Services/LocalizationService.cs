using System.ComponentModel;
using System.Text.Json;
using Avalonia.Platform;

namespace GallaVan.Services;

/// <summary>
/// UI strings from <c>Assets/I18n/&lt;code&gt;.json</c>. A key missing from the current language
/// falls back to English, then to the key itself.
/// </summary>
public sealed class LocalizationService : INotifyPropertyChanged
{
    private const string Fallback = "en";

    public static LocalizationService Instance { get; } = new();

    private readonly Dictionary<string, string> _english;
    private Dictionary<string, string> _current;

    private LocalizationService()
    {
        _english = Load(Fallback) ?? new();
        _current = _english;
    }

    public string CurrentCode { get; private set; } = Fallback;

    public string this[string key] =>
        _current.TryGetValue(key, out var value) || _english.TryGetValue(key, out value) ? value : key;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Switches the language; a code without a language file switches to English.</summary>
    public void ChangeLanguage(string code)
    {
        var table = code == Fallback ? _english : Load(code);
        if (table is null)
        {
            table = _english;
            code = Fallback;
        }
        _current = table;
        CurrentCode = code;
        // Avalonia's indexer bindings ({svc:Tr key}, Loc[key]) refresh on "Item"; "Item[]" is the
        // name other .NET listeners use for indexers.
        foreach (var name in new[] { "Item", "Item[]", nameof(CurrentCode) })
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    private static Dictionary<string, string>? Load(string code)
    {
        try
        {
            var uri = new Uri($"avares://GallaVan/Assets/I18n/{code}.json");
            Stream stream;
            try
            {
                stream = AssetLoader.Open(uri);
            }
            catch (InvalidOperationException)
            {
                // No Avalonia platform registered (unit tests): a standalone loader reads the
                // same embedded resources.
                stream = new StandardAssetLoader().Open(uri);
            }
            using (stream) return JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
        }
        catch (Exception)
        {
            // A missing or unreadable file: the caller falls back to English.
            return null;
        }
    }
}
