namespace EvtaRio.Security.Models;

public sealed class AgentSettings
{
    public bool StartWithWindows { get; set; }
    public bool FirstRunCompleted { get; set; }
    public bool MonitoringEnabled { get; set; } = true;
    public int CheckIntervalMinutes { get; set; } = 30;
    public string CloudServerUrl { get; set; } = "";
    public string CloudDeviceId { get; set; } = "";
    public string CloudDeviceName { get; set; } = "";
    public string CloudTokenProtected { get; set; } = "";
    public bool CloudMonitoringEnabled { get; set; }
    public DateTime? LastCloudReportAt { get; set; }
    public string SubscriptionLicenceId { get; set; } = "";
    public string SubscriptionStatus { get; set; } = "unknown";
    public string SubscriptionPlan { get; set; } = "";
    public string SubscriptionRenewalDate { get; set; } = "";
    public string UpdateLatestVersion { get; set; } = "";
    public string UpdateDownloadUrl { get; set; } = "";
    public string UpdateSha256 { get; set; } = "";
}
