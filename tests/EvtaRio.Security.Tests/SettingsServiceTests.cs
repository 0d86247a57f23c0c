using System.Text.Json;
using EvtaRio.Security.Models;
using EvtaRio.Security.Services;

namespace EvtaRio.Security.Tests;

public class SettingsServiceTests
{
    private readonly string _settingsPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "settings.json");

    [Fact]
    public void SavedSettingsLoadBackTheSame()
    {
        var settings = new AgentSettings
        {
            FirstRunCompleted = true,
            MonitoringEnabled = false,
            CheckIntervalMinutes = 120,
            CloudServerUrl = "https://workspace.example",
            CloudTokenProtected = "AQIDBA==",
            LastCloudReportAt = new DateTime(2026, 12, 1, 9, 30, 0),
            SubscriptionStatus = "past_due",
            UpdateSha256 = "0A1B"
        };
        var service = new SettingsService(_settingsPath);

        service.Save(settings);

        Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(service.Load()));
    }

    [Fact]
    public void UnreadableFileLoadsTheDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        File.WriteAllText(_settingsPath, "{ \"MonitoringEnabled\": fal");

        var settings = new SettingsService(_settingsPath).Load();

        Assert.Equal(JsonSerializer.Serialize(new AgentSettings()), JsonSerializer.Serialize(settings));
    }
}
