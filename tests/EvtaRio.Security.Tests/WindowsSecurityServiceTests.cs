using System.Text.Json;
using EvtaRio.Security.Services;

// The tests change PATH and the stand-ins' environment, which the whole process shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvtaRio.Security.Tests;

public class WindowsSecurityServiceTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own random state path.
    /// </summary>
    private readonly string _statePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".json");
    private readonly WindowsSecurityService _service = new();

    static WindowsSecurityServiceTests()
    {
        // The Defender stand-in answers as powershell.exe, so its folder goes first on PATH.
        var folder = AppContext.BaseDirectory;
        // Climbs from the test output folder through its parents until one holds the stubs
        // directory.
        while (!Directory.Exists(Path.Combine(folder, "stubs")))
        {
            folder = Path.GetDirectoryName(folder)!;
        }

        Environment.SetEnvironmentVariable("PATH", Path.Combine(folder, "stubs", "defender") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public WindowsSecurityServiceTests() => Environment.SetEnvironmentVariable("EVTARIO_DEFENDER_STATE", _statePath);

    [Fact]
    public async Task FullyProtectedStateReadsAsProtected()
    {
        WriteState();

        var health = await _service.GetHealthAsync();

        Assert.Null(health.Error);
        Assert.True(health.IsProtected);
        Assert.True(health.DefenderAvailable && health.TamperProtectionEnabled && health.FirewallEnabled);
        Assert.Equal("1.421.7.0", health.SignatureVersion);
        // The state holds 10:00 with a +00:00 offset, and the service must report it in local
        // time.
        Assert.Equal(new DateTimeOffset(2025, 3, 2, 10, 0, 0, TimeSpan.Zero).LocalDateTime, health.QuickScanStartedAt);
        Assert.Null(health.FullScanStartedAt);
        Assert.Equal(0, health.ThreatCount);
    }

    [Fact]
    public async Task UnprotectedStateGivesEachFlagAndCount()
    {
        WriteState(realTimeProtection: false, publicFirewall: false, detections: [(7, "Trojan:Win32/Unresolved", 1), (8, "PUA:Win32/Handled", 3)]);

        var health = await _service.GetHealthAsync();

        Assert.False(health.IsProtected);
        Assert.True(health.AntivirusEnabled);
        Assert.False(health.RealTimeProtectionEnabled);
        Assert.False(health.FirewallEnabled);
        // Exactly one profile may be disabled, and it must be Public.
        Assert.Equal("Public", Assert.Single(health.FirewallProfiles, profile => !profile.Enabled).Name);
        // Both detections count as threats, but only the one with status 1 counts as unresolved,
        // while status 3 reads as Quarantined.
        Assert.Equal(2, health.ThreatCount);
        Assert.Equal(1, health.UnresolvedThreatCount);
        Assert.Contains(health.RecentThreats, threat => threat is { Threat: "Trojan:Win32/Unresolved", Severity: "Severe", Status: "Detected" });
        Assert.Contains(health.RecentThreats, threat => threat is { Threat: "PUA:Win32/Handled", Status: "Quarantined" });
    }

    /// <summary>
    /// Each row adds exactly one problem to an otherwise healthy state: real-time protection off,
    /// the Public firewall off, signatures out of date, or a detection with status 103 instead of
    /// 3.
    /// </summary>
    [Theory]
    [InlineData(false, true, false, 3)]
    [InlineData(true, false, false, 3)]
    [InlineData(true, true, true, 3)]
    [InlineData(true, true, false, 103)]
    public async Task EachProblemAloneLeavesThePcUnprotected(bool realTimeProtection, bool publicFirewall, bool signaturesOutOfDate, int threatStatus)
    {
        WriteState(realTimeProtection, publicFirewall, signaturesOutOfDate, [(1, "Test", threatStatus)]);

        var health = await _service.GetHealthAsync();

        Assert.Null(health.Error);
        Assert.False(health.IsProtected);
    }

    [Fact]
    public async Task FailingPowerShellGivesAnErrorNotAnException()
    {
        // No state was written, so there is no file to read, and the failure must come back in
        // Error rather than as an exception.
        var health = await _service.GetHealthAsync();

        Assert.Contains("Get-MpComputerStatus", health.Error);
        Assert.False(health.IsProtected);
    }

    [Fact]
    public async Task ScanAndDefinitionUpdateShowInTheNextCheck()
    {
        WriteState(signaturesOutOfDate: true);
        // Backdated five seconds so the later-than checks tolerate small clock differences.
        var started = DateTime.Now.AddSeconds(-5);

        await _service.StartQuickScanAsync();
        await _service.UpdateSignaturesAsync();
        var health = await _service.GetHealthAsync();

        Assert.True(health.QuickScanStartedAt > started);
        Assert.True(health.SignatureUpdatedAt > started);
        Assert.False(health.SignaturesOutOfDate);
        // The update must also move the version away from the one written in the state.
        Assert.NotEqual("1.421.7.0", health.SignatureVersion);
    }

    [Fact]
    public async Task FailingActionThrowsWithTheToolsMessage()
    {
        // With no state file the full scan fails, and the service must throw with the tool's own
        // message.
        var exception = await Assert.ThrowsAsync<InvalidOperationException>(_service.StartFullScanAsync);

        Assert.StartsWith("Start-MpScan :", exception.Message);
    }

    /// <summary>
    /// Values not set by a parameter are fixed literals that the tests compare against. Each
    /// detection becomes an MpThreat entry with severity id 5 and an MpThreatDetection entry with
    /// its status, linked by ThreatID.
    /// </summary>
    private void WriteState(bool realTimeProtection = true, bool publicFirewall = true, bool signaturesOutOfDate = false, (long Id, string Name, int Status)[]? detections = null)
    {
        detections ??= [];
        File.WriteAllText(_statePath, JsonSerializer.Serialize(new
        {
            MpComputerStatus = new
            {
                AMServiceEnabled = true,
                AntivirusEnabled = true,
                RealTimeProtectionEnabled = realTimeProtection,
                IsTamperProtected = true,
                AntivirusSignatureVersion = "1.421.7.0",
                DefenderSignaturesOutOfDate = signaturesOutOfDate,
                AntivirusSignatureLastUpdated = "2025-03-01T08:00:00+00:00",
                QuickScanStartTime = "2025-03-02T10:00:00+00:00",
                FullScanStartTime = (string?)null
            },
            NetFirewallProfile = new[] { new { Name = "Domain", Enabled = true }, new { Name = "Private", Enabled = true }, new { Name = "Public", Enabled = publicFirewall } },
            MpThreat = detections.Select(detection => new { ThreatID = detection.Id, ThreatName = detection.Name, SeverityID = 5 }),
            MpThreatDetection = detections.Select(detection => new { ThreatID = detection.Id, ThreatStatusID = detection.Status, InitialDetectionTime = "2025-03-03T12:00:00+00:00" })
        }));
    }
}
