namespace EvtaRio.Security.Models;

public sealed record CloudPairingResult(string DeviceToken, string SiteName);

public sealed record CloudReportResult(CloudSubscription? Subscription, CloudUpdate? Update);

public sealed record CloudSubscription(string? LicenceId, string? Status, string? Plan, string? RenewalDate);

public sealed record CloudUpdate(string? LatestVersion, string? DownloadUrl, string? Sha256);
