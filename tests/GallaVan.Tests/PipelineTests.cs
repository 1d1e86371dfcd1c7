using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GallaVan.Models;
using GallaVan.Services;
using Xunit;

namespace GallaVan.Tests;

public sealed class PipelineTests : IDisposable
{
    // The stand-in server's signing key (stubs/GamePlatform/Releases.cs); the launcher holds only the public half.
    const string PrivateKeyPem = """
        -----BEGIN PRIVATE KEY-----
        MIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQgrynI1XBJL7iVngDG
        8GRDUMqnVSQ+uRgt64STEzRVheihRANCAARJveGGTzNz/4fGxV762IIzXY8LyShy
        N5/tfGBEKQK33MaNBQOSggb6VED3ty0AAj5Ghy+whKRCB7mIcAprqtPl
        -----END PRIVATE KEY-----
        """;
    const string Channel = "pre-alpha";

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

    FileManifest Publish(string version, params (string Path, string Text)[] files)
    {
        var entries = files.Select(f => new FileEntry(f.Path, Convert.ToHexString(SHA256.HashData(Utf8(f.Text))), f.Text.Length)).ToList();
        foreach (var f in files) _server.Files[$"game/{Channel}/{f.Path}"] = Utf8(f.Text);
        var manifest = new FileManifest(version, "", entries.Count, entries.Sum(e => e.Size), entries);
        _server.Signed($"game/{Channel}/files.json", JsonSerializer.SerializeToUtf8Bytes(manifest));
        _server.Signed("game/latest.json", Utf8($$$"""{"version":"{{{version}}}","channel":"{{{Channel}}}","patchNotes":"# Notes","client":{"size":{{{manifest.TotalSize}}}}}"""));
        return manifest;
    }

    async Task<FileManifest> InstallAsync(IProgress<PatchProgress>? progress = null)
    {
        var manifest = await Patcher.FetchManifestAsync($"{BaseUrl}/files.json");
        await Patcher.PatchAsync(BaseUrl, manifest, Client, progress, PauseToken.None, default);
        return manifest;
    }

    [Fact]
    public async Task StateCheck_ReadsSignedLatestAndInstalledMarker()
    {
        Publish("1.0.1", ("a.pak", "a"));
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
    [InlineData("1.0.1", Channel, LauncherState.ReadyToPlay)]
    public void DetermineState_ComparesVersionAndChannel(string? version, string channel, LauncherState expected)
    {
        var local = version is null ? null : new LocalInstallInfo(version, channel, "");
        Assert.Equal(expected, ManifestService.DetermineState(new RemoteManifest("1.0.1", Channel, null, null), local));
    }

    [Fact]
    public async Task Install_FetchesEveryFileIntoEmptyFolder()
    {
        Publish("1.0.0", ("Data/base.pak", "base"), ("Data/my maps.pak", "maps"));
        var reports = new List<PatchProgress>();
        var manifest = await InstallAsync(new Sink<PatchProgress>(reports.Add));
        Assert.Equal("base", File.ReadAllText(Path.Combine(Client, "Data", "base.pak")));
        Assert.Equal("maps", File.ReadAllText(Path.Combine(Client, "Data", "my maps.pak")));
        Assert.Equal([PatchPhase.Scanning, PatchPhase.Downloading, PatchPhase.Cleaning, PatchPhase.Done], reports.Select(p => p.Phase).Distinct());
        Assert.Contains(reports, p => p.BytesDone == manifest.TotalSize && p.FilesDone == 2);
    }

    [Fact]
    public async Task Patch_FetchesOnlyChangedAndMissingFiles()
    {
        Publish("1.0.0", ("same.pak", "same"), ("changed.pak", "old"));
        await InstallAsync();
        var leftover = Path.Combine(Client, "stale.pak" + PatchService.TempSuffix);
        File.WriteAllText(leftover, "x");
        Publish("1.0.1", ("same.pak", "same"), ("changed.pak", "new!"), ("added.pak", "added"));
        _server.Requests.Clear();
        await InstallAsync();
        Assert.Equal(["added.pak", "changed.pak"], _server.Requests.Where(r => r.EndsWith(".pak")).Select(Path.GetFileName).Order());
        Assert.Equal("new!", File.ReadAllText(Path.Combine(Client, "changed.pak")));
        Assert.False(File.Exists(leftover));
    }

    [Fact]
    public async Task Verify_FindsDamagedFiles_RepairFixesThem()
    {
        Publish("1.0.0", ("ok.pak", "fine"), ("hash.pak", "abcd"), ("size.pak", "abcd"), ("gone.pak", "gone"));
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

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Pause_HoldsTransfer_ThenResumeFinishesOrCancelThrows(bool cancel)
    {
        var big = new string('x', 2_000_000);
        var manifest = Publish("1.0.0", ("big.pak", big));
        var pause = new PauseTokenSource();
        using var cts = new CancellationTokenSource();
        long done = 0;
        var progress = new Sink<PatchProgress>(p =>
        {
            if (p.BytesDone > 0 && Interlocked.Exchange(ref done, p.BytesDone) == 0) pause.Pause();
        });
        var task = Patcher.PatchAsync(BaseUrl, manifest, Client, progress, pause.Token, cts.Token);
        for (var i = 0; i < 100 && Interlocked.Read(ref done) == 0; i++) await Task.Delay(50);
        var held = Interlocked.Read(ref done);
        await Task.Delay(300);
        Assert.False(task.IsCompleted);
        Assert.InRange(Interlocked.Read(ref done), 1, held);
        if (cancel)
        {
            cts.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => task);
            Assert.Empty(Directory.GetFiles(Client));
        }
        else
        {
            pause.Resume();
            await task;
            Assert.Equal(big, File.ReadAllText(Path.Combine(Client, "big.pak")));
        }
    }

    [Fact]
    public void UninstallFlag_DeletesOnlyMarkedClientFolder_AndUnregisters()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "xdg"));
        var wrong = Path.Combine(_dir, "ProjectObbetec", "Other");
        foreach (var d in new[] { Client, wrong })
        {
            Directory.CreateDirectory(Path.Combine(d, "Data"));
            File.WriteAllText(Path.Combine(d, ".installed"), "{}");
        }
        Assert.False(Program.TryDeleteGameDirectory(wrong));
        Assert.True(Directory.Exists(wrong));
        Assert.True(Program.TryDeleteGameDirectory(Client));
        Assert.False(Directory.Exists(Client));
        if (OperatingSystem.IsWindows()) return;
        GameRegistrationService.Register(Client, "1.0.1", 4096);
        var entry = Path.Combine(_dir, "xdg", "applications", "project-obbetec-uninstall.desktop");
        Assert.Contains("--uninstall-game", File.ReadAllText(entry));
        GameRegistrationService.Unregister();
        GameRegistrationService.Unregister();
        Assert.False(File.Exists(entry));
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
        Publish("1.0.1", ("a.pak", "a"));
        if (tamper)
            _server.Files["game/latest.json"] = Utf8($$"""{"version":"9.9.9","channel":"{{Channel}}"}""");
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
        var manifest = Publish("1.0.0", ("a.pak", "real"));
        _server.Files[$"game/{Channel}/a.pak"] = Utf8("fake");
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

    [Fact]
    public async Task RateTracker_MeasuresSpeedAndEta()
    {
        var rate = new TransferRateTracker();
        rate.Report(0);
        Assert.Null(rate.EtaSeconds(1000));
        await Task.Delay(200);
        rate.Report(100_000);
        Assert.InRange(rate.BytesPerSecond, 1, 1_000_000);
        Assert.Equal(300_000 / rate.BytesPerSecond, rate.EtaSeconds(300_000));
    }

    static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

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

    // Serves signed release files from memory on a free loopback port and logs the request paths.
    sealed class ReleaseServer : IDisposable
    {
        readonly HttpListener _listener = new();
        public readonly ConcurrentDictionary<string, byte[]> Files = new();
        public readonly ConcurrentQueue<string> Requests = new();
        public string Root { get; }

        public ReleaseServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Root = $"http://{IPAddress.Loopback}:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _listener.Prefixes.Add(Root + "/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening) _ = ServeAsync(await _listener.GetContextAsync());
            });
        }

        async Task ServeAsync(HttpListenerContext ctx)
        {
            await Task.Yield();
            var path = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath.TrimStart('/'));
            Requests.Enqueue(path);
            try
            {
                if (Files.TryGetValue(path, out var body))
                {
                    ctx.Response.ContentLength64 = body.Length;
                    await ctx.Response.OutputStream.WriteAsync(body);
                }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
            catch (Exception) { } // client gone (cancel)
        }

        public void Signed(string path, byte[] body)
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(PrivateKeyPem);
            Files[path] = body;
            Files[path + ".sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(key.SignData(body, HashAlgorithmName.SHA256)));
        }

        public void Dispose() => _listener.Close();
    }
}
