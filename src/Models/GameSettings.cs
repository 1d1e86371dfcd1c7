/*
 * Holds the game's display settings as an immutable record.
 */
namespace GallaVan.Models;

public sealed record GameSettings(
    int ResolutionWidth,
    int ResolutionHeight,
    DisplayMode DisplayMode,
    bool VSync,
    int FrameRateLimit)
{
    /// <summary>
    /// Each read builds a new instance: 1920x1080, windowed fullscreen, VSync off, limit 0.
    /// </summary>
    public static GameSettings Default => new(1920, 1080, DisplayMode.WindowedFullscreen, false, 0);
}
