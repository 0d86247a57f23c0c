/*
 * Holds one snapshot of the PC's Defender and firewall state and derives from it whether the PC
 * counts as protected. Tamper protection and scan times are reported but don't affect that
 * verdict.
 */
using System.Text.Json.Serialization;

namespace EvtaRio.Security.Models;

public sealed class SecurityHealth
{
    /// <summary>
    /// Defaults to local time when the snapshot is built.
    /// </summary>
    public DateTime CheckedAt { get; init; } = DateTime.Now;
    public string? Error { get; init; }
    public bool DefenderAvailable { get; init; }
    public bool AntivirusEnabled { get; init; }
    public bool RealTimeProtectionEnabled { get; init; }
    public bool TamperProtectionEnabled { get; init; }
    public string SignatureVersion { get; init; } = "";
    public DateTime? SignatureUpdatedAt { get; init; }
    public bool SignaturesOutOfDate { get; init; }
    public DateTime? QuickScanStartedAt { get; init; }
    public DateTime? FullScanStartedAt { get; init; }
    public IReadOnlyList<FirewallProfile> FirewallProfiles { get; init; } = [];
    public int UnresolvedThreatCount { get; init; }

    // Threat names stay on this PC: the workspace report carries only the counts.
    [JsonIgnore]
    public IReadOnlyList<ThreatDetection> RecentThreats { get; init; } = [];

    /// <summary>
    /// This computed count is still serialized even though the list it counts is ignored.
    /// </summary>
    public int ThreatCount => RecentThreats.Count;
    /// <summary>
    /// An empty profile list yields false, so no firewall data makes IsProtected false.
    /// </summary>
    public bool FirewallEnabled => FirewallProfiles.Count > 0 && FirewallProfiles.All(profile => profile.Enabled);

    public bool IsProtected =>
        DefenderAvailable && AntivirusEnabled && RealTimeProtectionEnabled && FirewallEnabled &&
        !SignaturesOutOfDate && UnresolvedThreatCount == 0;
}

public sealed record FirewallProfile(string Name, bool Enabled);

/// <summary>
/// One row of the Recent detections grid, which generates a column for each property.
/// </summary>
public sealed record ThreatDetection(string Threat, string Severity, DateTime? Detected, string Status);
