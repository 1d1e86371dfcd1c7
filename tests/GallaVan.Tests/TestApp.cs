using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(GallaVan.Tests.TestAppBuilder))]

namespace GallaVan.Tests;

/// <summary>Runs the program's own App under the headless platform.</summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
