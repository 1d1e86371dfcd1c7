using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(GallaVan.Tests.TestAppBuilder))]
// Tests point XDG_DATA_HOME at their own folders, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GallaVan.Tests;

/// <summary>Runs the program's own App under the headless platform.</summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
