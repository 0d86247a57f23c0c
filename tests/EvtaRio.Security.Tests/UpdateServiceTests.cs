using EvtaRio.Security.Services;

namespace EvtaRio.Security.Tests;

public class UpdateServiceTests
{
    private readonly CloudMonitoringService _cloud = new();
    private readonly UpdateService _updates = new();

    [Theory]
    [InlineData("1.1.0", "1.0.0", true)]
    [InlineData("1.10.0", "1.9.0", true)]
    [InlineData("1.0.0", "1.0.0", false)]
    [InlineData("1.0.0.0", "1.0.0", false)]
    [InlineData("0.9.9", "1.0.0", false)]
    [InlineData("", "1.0.0", false)]
    [InlineData("latest", "1.0.0", false)]
    public void IsNewerVersionOnlyForAGreaterParsedVersion(string latest, string current, bool expected)
    {
        Assert.Equal(expected, UpdateService.IsNewerVersion(latest, current));
    }

    [Fact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task OfferedUpdateIsDownloadedVerifiedAndStartedThroughTheShell()
    {
        var (server, installerPath) = await TestWorkspace.StartAsync();
        await using var _ = server;
        var (_, report) = await TestWorkspace.PairAndReportAsync(_cloud, server, new());
        // On Linux the shell opens a non-executable file with xdg-open; this one copies what it is given.
        var shell = Directory.CreateTempSubdirectory().FullName;
        var opened = Path.Combine(shell, "opened");
        File.WriteAllText(Path.Combine(shell, "xdg-open"), $"#!/bin/sh\ncp \"$1\" '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(shell, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", shell + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

        await _updates.DownloadAndLaunchAsync(report.Update!.DownloadUrl!, report.Update.Sha256!.ToLowerInvariant());

        for (var wait = 0; wait < 100 && !File.Exists(opened); wait++)
        {
            await Task.Delay(100);
        }
        Assert.Equal(File.ReadAllText(installerPath), File.ReadAllText(opened));
    }

    [Fact]
    public async Task MismatchedHashThrowsAndLeavesNoDownloadedFile()
    {
        var (server, installerPath) = await TestWorkspace.StartAsync();
        await using var _ = server;
        var (_, report) = await TestWorkspace.PairAndReportAsync(_cloud, server, new());

        await Assert.ThrowsAsync<InvalidOperationException>(() => _updates.DownloadAndLaunchAsync(report.Update!.DownloadUrl!, new string('0', 64)));

        var downloads = Path.Combine(Path.GetTempPath(), "EvtaRio Security update");
        Assert.Empty(Directory.GetFiles(downloads, Path.GetFileName(installerPath), SearchOption.AllDirectories));
    }
}
