using System.IO.Compression;
using GallaVan.Models;
using GallaVan.Services;
using Xunit;

namespace GallaVan.Tests;

public sealed class PipelineTests : IDisposable
{
    const string Channel = ReleaseServer.Channel;

    readonly string _dir = Directory.CreateTempSubdirectory("gv-pipeline-").FullName;
    readonly ReleaseServer _server = new();
    readonly HttpClient _http = new();

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_dir, true);
    }

    string Client => Path.Combine(_dir, "ProjectObbetec", "Client");
    string BaseUrl => $"{_server.Root}/game/{Channel}";
    PatchService Patcher => new(_http);

    async Task<FileManifest> InstallAsync()
    {
        var manifest = await Patcher.FetchManifestAsync($"{BaseUrl}/files.json");
        await Patcher.PatchAsync(BaseUrl, manifest, Client, null, PauseToken.None, default);
        return manifest;
    }

    [Fact]
    public async Task StateCheck_ReadsSignedLatestAndInstalledMarker()
    {
        _server.Publish("1.0.1", ("a.pak", "a"));
        var service = new ManifestService(_http, _server.Root + "/");
        var latest = await service.FetchLatestAsync();
        Assert.Equal(("1.0.1", Channel, "# Notes", 1L), (latest.Version, latest.Channel, latest.PatchNotes, latest.Client?.Size));
        Assert.Null(service.ReadLocalInstall(Client));
        new InstallService().WriteInstalledMarker(Client, latest);
        Assert.Equal(LauncherState.ReadyToPlay, ManifestService.DetermineState(latest, service.ReadLocalInstall(Client)));
    }

    [Theory]
    [InlineData(null, Channel, LauncherState.NotInstalled)]
    [InlineData("1.0.0", Channel, LauncherState.PatchAvailable)]
    [InlineData("1.0.1", "beta", LauncherState.PatchAvailable)]
    public void DetermineState_ComparesVersionAndChannel(string? version, string channel, LauncherState expected)
    {
        var local = version is null ? null : new LocalInstallInfo(version, channel, "");
        Assert.Equal(expected, ManifestService.DetermineState(new RemoteManifest("1.0.1", Channel, null, null), local));
    }

    [Fact]
    public async Task Verify_FindsDamagedFiles_RepairFixesThem()
    {
        _server.Publish("1.0.0", ("ok.pak", "fine"), ("hash.pak", "abcd"), ("size.pak", "abcd"), ("gone.pak", "gone"));
        var manifest = await InstallAsync();
        File.WriteAllText(Path.Combine(Client, "hash.pak"), "abce");
        File.WriteAllText(Path.Combine(Client, "size.pak"), "abcdef");
        File.Delete(Path.Combine(Client, "gone.pak"));
        var verifier = new VerifyService();
        var result = await verifier.VerifyAsync(Client, manifest, null, PauseToken.None, default);
        Assert.Equal(4, result.FilesChecked);
        Assert.Equal(["gone.pak", "hash.pak", "size.pak"], result.Issues.Select(i => i.Entry.Path).Order());
        Assert.Equal(3, await Patcher.RepairAsync(BaseUrl, manifest, Client, [.. result.Issues.Select(i => i.Entry)], null, PauseToken.None, default));
        Assert.True((await verifier.VerifyAsync(Client, manifest, null, PauseToken.None, default)).IsHealthy);
    }

    [Fact]
    public void UninstallGame_DeletesOnlyMarkedClientFolder_AndUnregisters()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "xdg"));
        var wrong = Path.Combine(_dir, "ProjectObbetec", "Other");
        foreach (var d in new[] { Client, wrong })
        {
            Directory.CreateDirectory(Path.Combine(d, "Data"));
            File.WriteAllText(Path.Combine(d, ".installed"), "{}");
        }
        GameRegistrationService.Register(Client, "1.0.1", 4096);
        var entry = Path.Combine(_dir, "xdg", "applications", "project-obbetec-uninstall.desktop");
        try
        {
            InstallService.PersistInstallDir(wrong);
            Program.Main(["--uninstall-game"]);
            Assert.Equal(1, Environment.ExitCode);
            Assert.True(Directory.Exists(wrong) && File.Exists(entry));

            InstallService.PersistInstallDir(Client);
            Program.Main(["--uninstall-game"]);
            Assert.Equal(0, Environment.ExitCode);
            Assert.False(Directory.Exists(Client) || File.Exists(entry));
        }
        finally
        {
            Environment.ExitCode = 0;
        }
    }

    [Fact]
    public async Task ExtractAsync_UnpacksZip_AndRefusesEscapingEntry()
    {
        var zip = MakeZip("client.zip", "Data/", "Data/base.pak");
        var reports = new List<InstallService.ExtractProgress>();
        await new InstallService().ExtractAsync(zip, Client, new Sink<InstallService.ExtractProgress>(reports.Add));
        Assert.Equal("Data/base.pak", File.ReadAllText(Path.Combine(Client, "Data", "base.pak")));
        Assert.Equal(new(13, 13), reports[^1]);
        var evil = MakeZip("evil.zip", "../evil");
        await Assert.ThrowsAsync<UnsafePathException>(() => new InstallService().ExtractAsync(evil, Client));
        Assert.False(File.Exists(Path.Combine(_dir, "ProjectObbetec", "evil")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Signature_TamperedOrMissing_IsRefused(bool tamper)
    {
        _server.Publish("1.0.1", ("a.pak", "a"));
        if (tamper)
            _server.Files["game/latest.json"] = ReleaseServer.Utf8($$"""{"version":"9.9.9","channel":"{{Channel}}"}""");
        else
            _server.Files.TryRemove($"game/{Channel}/files.json.sig", out _);
        await Assert.ThrowsAsync<ManifestSignatureException>(tamper
            ? () => new ManifestService(_http, _server.Root).FetchLatestAsync()
            : () => Patcher.FetchManifestAsync($"{BaseUrl}/files.json"));
    }

    [Theory]
    [InlineData("../evil.pak")]
    [InlineData("/evil.pak")]
    public async Task Patch_RefusesPathOutsideInstallDir_BeforeAnyDownload(string path)
    {
        var manifest = new FileManifest("1.0.0", "", 2, 3, [new FileEntry("ok.pak", "00", 2), new FileEntry(path, "00", 1)]);
        await Assert.ThrowsAsync<UnsafePathException>(() => Patcher.PatchAsync(BaseUrl, manifest, Client, null, PauseToken.None, default));
        Assert.DoesNotContain(_server.Requests, r => r.EndsWith(".pak"));
        Assert.False(File.Exists(Path.Combine(_dir, "ProjectObbetec", "evil.pak")));
    }

    [Fact]
    public async Task Patch_RejectsFileWithWrongHash()
    {
        var manifest = _server.Publish("1.0.0", ("a.pak", "real"));
        _server.Files[$"game/{Channel}/a.pak"] = ReleaseServer.Utf8("fake");
        await Assert.ThrowsAsync<InvalidDataException>(() => Patcher.PatchAsync(BaseUrl, manifest, Client, null, PauseToken.None, default));
        Assert.Empty(Directory.GetFiles(Client));
    }

    [Fact]
    public void LocationGuard_RefusesBadFolders()
    {
        var blocker = Path.Combine(_dir, "file");
        File.WriteAllText(blocker, "");
        Assert.Equal(InstallLocationError.InvalidPath, InstallLocationGuard.Validate("relative/Client", null));
        Assert.Equal(InstallLocationError.NotWritable, InstallLocationGuard.Validate(Path.Combine(blocker, "Client"), null));
        Assert.Equal(InstallLocationError.InsufficientSpace, InstallLocationGuard.Validate(Client, long.MaxValue));
        Assert.Equal(InstallLocationError.Ok, InstallLocationGuard.Validate(Client, 1));
        Assert.Empty(Directory.GetFiles(Client));
    }

    string MakeZip(string name, params string[] entries)
    {
        var path = Path.Combine(_dir, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var e in entries.Select(zip.CreateEntry).Where(e => e.Name != ""))
        {
            using var w = new StreamWriter(e.Open());
            w.Write(e.FullName);
        }
        return path;
    }

    sealed class Sink<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
