using System.IO.Compression;
using System.Security.Cryptography;
using Avalonia.Headless.XUnit;
using GallaVan.Services;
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

    private sealed class Recorder : IProgress<int>
    {
        public List<int> Values { get; } = [];
        public void Report(int value) => Values.Add(value);
    }

    // Velopack's test locator stands in for a launcher 1.0.0 installed on the "test" channel.
    private UpdateService Service(bool steamMode = false) => new(steamMode, new UpdateManager(
        new SimpleFileSource(new DirectoryInfo(Feed)), null,
        new TestVelopackLocator("GallaVan", "1.0.0", Packages, null, null, null, "test")));

    [Fact]
    public async Task FindsAndDownloadsNewerRelease()
    {
        var service = Service();
        var info = await service.CheckForUpdatesAsync();
        Assert.Equal("2.0.0", info!.TargetFullRelease.Version.ToString());

        var progress = new Recorder();
        Assert.True(await service.DownloadUpdatesAsync(info, progress));
        Assert.Equal(100, progress.Values.Last());
        Assert.True(File.Exists(Path.Combine(Packages, Package)));
    }

    [Fact]
    public void DisabledInSteamModeOrWhenNotInstalled()
    {
        Assert.False(Service().IsDisabled);
        Assert.True(Service(steamMode: true).IsDisabled);
        // VelopackApp never ran in the test host, so the default feed's manager has no install.
        Assert.True(new UpdateService(false, null).IsDisabled);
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
            Assert.False(await service.DownloadUpdatesAsync(info!, new Recorder()));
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
