using System.ComponentModel;
using GallaVan.Services;

namespace GallaVan.Models;

public sealed class NewsItem : INotifyPropertyChanged
{
    public NewsItem(string categoryKey, string titleKey, string publishedAt, string? url = null, string? body = null)
    {
        CategoryKey = categoryKey;
        TitleKey = titleKey;
        PublishedAt = publishedAt;
        Url = url;
        Body = body;

        // Any property change on the shared localization service raises Category and Title
        // changes, so bound text follows a language switch; the service keeps a reference to this
        // item for as long as the handler stays attached.
        LocalizationService.Instance.PropertyChanged += (_, _) =>
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Category)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
        };
    }

    public string CategoryKey { get; }
    public string TitleKey { get; }
    public string PublishedAt { get; }
    public string? Url { get; }

    public bool HasUrl => !string.IsNullOrWhiteSpace(Url);

    /// <summary>
    /// The entry's body markup; <c>null</c> when the entry has no stored body.
    /// </summary>
    public string? Body { get; }

    public bool HasBody => !string.IsNullOrWhiteSpace(Body);

    /// <summary>
    /// True when the entry has something to show: a <see cref="Body"/> or a
    /// <see cref="Url"/>.
    /// </summary>
    public bool IsReadable => HasBody || HasUrl;

    /// <summary>
    /// The last dot-separated segment of <see cref="CategoryKey"/>, lower-cased,
    /// for the category badge.
    /// </summary>
    public string BadgeKind
    {
        get
        {
            var kind = CategoryKey;
            var dot = kind.LastIndexOf('.');
            // A key without a dot is used whole; a trailing dot leaves an empty kind, since the
            // slice starts past the last character.
            if (dot >= 0) kind = kind[(dot + 1)..];
            return kind.ToLowerInvariant();
        }
    }

    public string Category => LocalizationService.Instance[CategoryKey];
    public string Title => LocalizationService.Instance[TitleKey];

    public event PropertyChangedEventHandler? PropertyChanged;
}
