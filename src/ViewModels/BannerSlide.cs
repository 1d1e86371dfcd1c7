/*
 * Holds one banner slide's image and index, plus an active flag whose generated IsActive property
 * raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media.Imaging;

namespace GallaVan.ViewModels
{
    public partial class BannerSlide : ObservableObject
    {
        [ObservableProperty] private bool _isActive;
        public int Index { get; }
        public Bitmap Image { get; }

        public BannerSlide(int index, Bitmap image, bool isActive)
        {
            Index = index;
            Image = image;
            // Setting the backing field directly gives the initial state without raising a change
            // notification.
            _isActive = isActive;
        }
    }
}
