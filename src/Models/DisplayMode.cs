/*
 * Enumerates three display modes: fullscreen, windowed fullscreen and windowed.
 */
namespace GallaVan.Models;

public enum DisplayMode
{
    Fullscreen,
    WindowedFullscreen,
    Windowed,
}
