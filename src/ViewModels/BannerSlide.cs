using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velopack;
using GallaVan.Services;
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using GallaVan.Models;
using System.Buffers.Binary;

namespace GallaVan.ViewModels
{
    public partial class BannerSlide : ObservableObject
    {
        /// <summary>
        /// The toolkit generates an IsActive property from this field that raises change
        /// notifications, letting the indicator update when slides rotate.
        /// </summary>
        [ObservableProperty] private bool _isActive;
        public int Index { get; }
        public Bitmap Image { get; }

        public BannerSlide(int index, Bitmap image, bool isActive)
        {
            Index = index;
            Image = image;
            // Assigns the backing field directly, so the initial active state raises no
            // property-changed notification during construction.
            _isActive = isActive;
        }
    }
}
