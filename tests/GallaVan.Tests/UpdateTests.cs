using System.IO.Compression;
using System.Security.Cryptography;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using GallaVan.Services;
using GallaVan.ViewModels;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;
using Xunit;

namespace GallaVan.Tests;

public sealed class UpdateTests : IDisposable
{
    private const string Package = "GallaVan-2.0.0-full.nupkg";
    private readonly string _dir = Directory.CreateTempSubdirectory("gv-update-").FullName;
    private string Feed => Path.Combine(_dir, "feed");
    private string Packages => Path.Combine(_dir, "packages");

    /// <summary>A local feed in Velopack's format: releases.test.json naming a 2.0.0 full nupkg.</summary>
    public UpdateTests()
    {
        string nupkg = Path.Combine(Directory.CreateDirectory(Feed).FullName, Package);
        using (var zip = ZipFile.Open(nupkg, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("GallaVan.nuspec").Open()))
            writer.Write("<package><metadata><id>GallaVan</id><version>2.0.0</version><channel>test</channel></metadata></package>");
        byte[] bytes = File.ReadAllBytes(nupkg);
        File.WriteAllText(Path.Combine(Feed, "releases.test.json"), $$"""
            {"Assets":[{"PackageId":"GallaVan","Version":"2.0.0","Type":"Full","FileName":"{{Package}}","Size":{{bytes.Length}},
              "SHA1":"{{Convert.ToHexString(SHA1.HashData(bytes))}}","SHA256":"{{Convert.ToHexString(SHA256.HashData(bytes))}}"}]}
            """);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    // Velopack's test locator stands in for a launcher 1.0.0 installed on the "test" channel.
    private TestVelopackLocator Locator => new("GallaVan", "1.0.0", Packages, null, null, null, "test");

    private UpdateService Service() => new(false, new UpdateManager(new SimpleFileSource(new DirectoryInfo(Feed)), null, Locator));

    [AvaloniaFact]
    public async Task Window_OffersAndDownloadsNewerRelease_UnlessInSteamMode()
    {
        VelopackApp.Build().SetArgs([]).SetAutoApplyOnStartup(false)
            .SetLocator(Locator).Run();
        using var server = new ReleaseServer();
        foreach (var file in Directory.GetFiles(Feed)) server.Files["launcher/" + Path.GetFileName(file)] = File.ReadAllBytes(file);
        Environment.SetEnvironmentVariable("GALLAVAN_RELEASES_ROOT", server.Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
        try
        {
            var vm = new MainWindowViewModel();
            for (var i = 0; i < 250 && !vm.IsLauncherUpdateAvailable; i++) await Task.Delay(20);
            Assert.Equal((true, "2.0.0"), (vm.IsLauncherUpdateAvailable, vm.LauncherUpdateVersion));

            // The row's bound flag changes on the UI thread only.
            var offUiThread = false;
            vm.PropertyChanged += (_, e) => offUiThread |= e.PropertyName == nameof(vm.IsLauncherUpdateDownloading) && !Dispatcher.UIThread.CheckAccess();
            await vm.ApplyLauncherUpdateCommand.ExecuteAsync(null);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal((false, 100, false), (vm.IsLauncherUpdateDownloading, vm.LauncherUpdateDownloadProgress, offUiThread));
            Assert.True(File.Exists(Path.Combine(Packages, Package)));

            // The next launcher runs in steam mode.
            Program.Main(["--steam-mode", "--uninstall-game"]);
            var steam = new MainWindowViewModel();
            await steam.CheckForLauncherUpdateAsync();
            Assert.False(steam.IsLauncherUpdateAvailable);
        }
        finally
        {
            Program.Main(["--uninstall-game"]);
            Environment.ExitCode = 0;
            Environment.SetEnvironmentVariable("GALLAVAN_RELEASES_ROOT", "http://127.0.0.1:9");
        }
    }

    // AvaloniaFact: the failure text comes from LocalizationService, which reads the app's assets.
    [AvaloniaFact]
    public async Task TamperedPackage_FailsAndReportsIt()
    {
        var service = Service();
        var info = await service.CheckForUpdatesAsync();
        File.AppendAllText(Path.Combine(Feed, Package), "tampered");

        string? raised = null;
        Action<string> onFailed = message => raised = message;
        UpdateService.UpdateFailed += onFailed;
        try
        {
            Assert.False(await service.DownloadUpdatesAsync(info!, new Progress<int>()));
        }
        finally
        {
            UpdateService.UpdateFailed -= onFailed;
        }

        Assert.Equal(LocalizationService.Instance["launcher_update.failed"], raised);
        Assert.Equal(raised, UpdateService.LastFailure);
        Assert.False(File.Exists(Path.Combine(Packages, Package)));
    }
}
