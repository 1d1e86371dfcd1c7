/*
 * Empty abstract base that gives view models ObservableObject change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GallaVan.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
