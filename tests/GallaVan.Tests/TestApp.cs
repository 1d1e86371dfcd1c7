using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(GallaVan.Tests.TestAppBuilder))]
// Tests point XDG_DATA_HOME at their own folders, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GallaVan.Tests;

/// <summary>Runs the program's own App under the headless platform.</summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // Nothing listens on this loopback port: view models built by tests never reach the hosts
        // named in the code. Tests that serve answers set their own roots.
        Environment.SetEnvironmentVariable("GALLAVAN_API_ROOT", "http://127.0.0.1:9");
        Environment.SetEnvironmentVariable("GALLAVAN_RELEASES_ROOT", "http://127.0.0.1:9");
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
