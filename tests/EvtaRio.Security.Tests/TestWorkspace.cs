using EvtaRio.Security.Models;
using EvtaRio.Security.Services;
using EvtaRio.Workspace.Stub;

namespace EvtaRio.Security.Tests;

/// <summary>
/// Starts the workspace stand-in on a free loopback port, offering version 9.1.0 with an installer of its own.
/// </summary>
internal static class TestWorkspace
{
    public static async Task<(WorkspaceServer Server, string InstallerPath)> StartAsync(object? subscription = null)
    {
        var installerPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, Path.GetRandomFileName() + ".exe");
        File.WriteAllText(installerPath, "installer " + Guid.NewGuid());
        var server = await WorkspaceServer.StartAsync(["--urls=http://127.0.0.1:0", "--UpdateVersion=9.1.0", "--UpdateInstaller=" + installerPath], subscription);
        return (server, installerPath);
    }

    public static async Task<(CloudPairingResult Pairing, CloudReportResult Report)> PairAndReportAsync(CloudMonitoringService cloud, WorkspaceServer server, SecurityHealth health)
    {
        var pairing = await cloud.PairAsync(server.Url, server.PairingCodes[0], "device-1", "Reception PC");
        return (pairing, await cloud.ReportAsync(server.Url, pairing.DeviceToken, "device-1", "Reception PC", health, 30));
    }
}
