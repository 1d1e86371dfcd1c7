using System.Diagnostics;
using Avalonia.Headless.XUnit;
using GallaVan.Models;
using GallaVan.Services;
using GallaVan.ViewModels;
using Xunit;

namespace GallaVan.Tests;

public sealed class LaunchTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("gv-launch-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private sealed class FakeStarter(Func<ProcessStartInfo, Process?> start) : IProcessStarter
    {
        public List<ProcessStartInfo> Started { get; } = [];
        public Process? Start(ProcessStartInfo startInfo) { Started.Add(startInfo); return start(startInfo); }
    }

    private void WriteClient(string body) =>
        File.WriteAllText(Path.Combine(_dir, OperatingSystem.IsWindows() ? "ProjectObbetec.exe" : "ProjectObbetec.sh"), body);

    [Fact]
    public void Launch_SeesTheGameRunningUntilItEnds()
    {
        if (!OperatingSystem.IsLinux()) return;
        // Marks that it started, then waits for a stop file.
        WriteClient("#!/bin/sh\ntouch started\nwhile [ ! -f stop ]; do sleep 0.1; done\n");
        string record = Path.Combine(_dir, "started");
        Process? game = null;
        var launcher = new GameLaunchService(new FakeStarter(psi =>
        {
            game = new ProcessStarter().Start(psi);
            return Process.GetProcessById(game!.Id); // Launch disposes this one; the test keeps its own
        }));
        try
        {
            launcher.Launch(_dir, "eu", "pre-alpha", null, new Dictionary<string, string>());
            for (int i = 0; i < 200 && !File.Exists(record); i++) Thread.Sleep(50);
            Assert.True(launcher.IsAlreadyRunning(_dir));
        }
        finally
        {
            File.WriteAllText(Path.Combine(_dir, "stop"), "");
            if (game is { } g && !g.WaitForExit(10000)) g.Kill();
        }

        Assert.False(launcher.IsAlreadyRunning(_dir));
    }

    [Theory]
    [InlineData("Pre Alpha", true, typeof(InvalidChannelException))]     // refused before the client starts
    [InlineData("pre-alpha", false, typeof(FileNotFoundException))]      // no client in the folder
    [InlineData("pre-alpha", true, typeof(InvalidOperationException))]   // the starter gave no process
    public void Launch_Fails(string channel, bool withClient, Type expected)
    {
        if (withClient) WriteClient("");
        var starter = new FakeStarter(_ => null);
        Assert.Throws(expected, () => new GameLaunchService(starter).Launch(_dir, "eu", channel, null, new Dictionary<string, string>()));
        Assert.Equal(expected == typeof(InvalidOperationException) ? 1 : 0, starter.Started.Count);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{not json")]
    public void GameSettings_MissingOrCorruptFile_ReadsDefault(string? content)
    {
        string path = Path.Combine(_dir, "settings.json");
        if (content is not null) File.WriteAllText(path, content);
        Assert.Equal(GameSettings.Default, new GameSettingsService(path).Read());
    }

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public void SettingsDialog_ApplyWritesSettings_UnlessGameRunning(bool running)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir); // reduce motion is persisted on Apply
        string path = Path.Combine(_dir, "Client", "settings.json");
        bool? closed = null;
        var vm = new SettingsWindowViewModel(_dir, new GameSettingsService(path), running, ok => closed = ok);
        Assert.Equal(!running, vm.ApplyCommand.CanExecute(null));
        if (running) return;

        vm.SelectedDisplayMode = vm.DisplayModes.First(m => m.Mode == DisplayMode.Fullscreen);
        vm.SelectedResolution = new Resolution(2560, 1440);
        vm.VSync = true;
        vm.SelectedFps = vm.FpsOptions.First(f => f.Value == 144);
        vm.ApplyCommand.Execute(null);

        Assert.True(closed);
        Assert.Contains("\"Fullscreen\"", File.ReadAllText(path));
        Assert.Equal(new GameSettings(2560, 1440, DisplayMode.Fullscreen, true, 144), new GameSettingsService(path).Read());
    }
}
