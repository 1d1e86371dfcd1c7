/*
 * Describes a selectable region whose display name follows the current language of
 * LocalizationService.Instance.
 */
using System.ComponentModel;
using GallaVan.Services;

namespace GallaVan.Models;

public sealed class Region : INotifyPropertyChanged
{
    public Region(string id, string displayKey, bool isAvailable)
    {
        Id = id;
        DisplayKey = displayKey;
        IsAvailable = isAvailable;

        // Any change the localization service raises, whatever property it names, refreshes
        // LocalizedDisplayName so bound views re-read the translated text.
        LocalizationService.Instance.PropertyChanged += (_, _) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LocalizedDisplayName)));
    }

    public string Id { get; }
    public string DisplayKey { get; }
    public bool IsAvailable { get; }

    /// <summary>
    /// The name is looked up again on every read, never cached.
    /// </summary>
    public string LocalizedDisplayName => LocalizationService.Instance[DisplayKey];

    public bool IsComingSoon => !IsAvailable;

    public event PropertyChangedEventHandler? PropertyChanged;
}
