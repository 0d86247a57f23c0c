using System.Security.Cryptography;
using EvtaRio.Security.Models;
using EvtaRio.Security.Services;

namespace EvtaRio.Security.Tests;

public class CloudMonitoringServiceTests
{
    private readonly CloudMonitoringService _cloud = new();

    [Fact]
    public async Task PairThenReportReturnsTheWorkspaceState()
    {
        var (server, installerPath) = await TestWorkspace.StartAsync(new { licenceId = "EVR-1001", status = "active", plan = "annual", renewalDate = "2027-06-30" });
        await using var _ = server;
        var health = new SecurityHealth { UnresolvedThreatCount = 1, RecentThreats = [new("Trojan:Win32/PrivateName", "Severe", DateTime.Now, "Detected")] };
        var printed = new StringWriter();
        var console = Console.Out;
        Console.SetOut(printed);

        var (pairing, report) = await TestWorkspace.PairAndReportAsync(_cloud, server, health);
        Console.SetOut(console);

        Assert.Equal("Harbourline Tech test workspace", pairing.SiteName);
        Assert.Equal(new CloudSubscription("EVR-1001", "active", "annual", "2027-06-30"), report.Subscription);
        Assert.Equal("9.1.0", report.Update!.LatestVersion);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(installerPath))), report.Update.Sha256);
        // The workspace gets the counts but never the threat's name.
        Assert.Contains("\"unresolvedThreatCount\":1", printed.ToString());
        Assert.DoesNotContain("PrivateName", printed.ToString());
    }

    [Fact]
    public async Task WrongOrUsedPairingCodeIsRefusedWithTheServersReason()
    {
        var (server, _) = await TestWorkspace.StartAsync();
        await using var _ = server;
        await _cloud.PairAsync(server.Url, server.PairingCodes[0], "device-1", "Reception PC");

        foreach (var code in new[] { "WRONG123", server.PairingCodes[0] })
        {
            var exception = await Assert.ThrowsAsync<InvalidOperationException>(() => _cloud.PairAsync(server.Url, code, "device-2", "Office PC"));
            Assert.Equal("That pairing code is not valid or has already been used.", exception.Message);
        }
    }

    [Fact]
    public async Task ReportAfterUnpairingIsRefused()
    {
        var (server, _) = await TestWorkspace.StartAsync();
        await using var _ = server;
        var (pairing, _) = await TestWorkspace.PairAndReportAsync(_cloud, server, new());

        await _cloud.UnpairAsync(server.Url, pairing.DeviceToken, "device-1");

        var exception = await Assert.ThrowsAsync<InvalidOperationException>(() => _cloud.ReportAsync(server.Url, pairing.DeviceToken, "device-1", "Reception PC", new(), 30));
        Assert.Equal("This device is not paired with the workspace.", exception.Message);
    }

    [Theory]
    [InlineData(" https://workspace.example/ ", "https://workspace.example")]
    [InlineData("http://127.0.0.1:5080", "http://127.0.0.1:5080")]
    [InlineData("", null)]
    [InlineData("workspace.example", null)]
    [InlineData("ftp://workspace.example", null)]
    public void NormaliseServerUrlAcceptsOnlyWebAddresses(string text, string? expected)
    {
        if (expected is null)
        {
            Assert.Throws<ArgumentException>(() => CloudMonitoringService.NormaliseServerUrl(text));
        }
        else
        {
            Assert.Equal(expected, CloudMonitoringService.NormaliseServerUrl(text));
        }
    }
}
