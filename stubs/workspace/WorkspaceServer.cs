using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace EvtaRio.Workspace.Stub;

/// <summary>
/// Stand-in for the EvtaRio workspace server, which can't be had here. It listens on 127.0.0.1,
/// gives one-time pairing codes when it starts, pairs devices with a random token each, prints the
/// reports that paired devices send, and answers them with the update offer from its settings
/// (UpdateVersion and UpdateInstaller, a file that it serves itself). It answers with no
/// subscription unless the code that starts it passes one.
/// </summary>
public sealed class WorkspaceServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly HashSet<string> _unusedCodes;
    private readonly ConcurrentDictionary<string, string> _deviceIdsByToken = new();

    private WorkspaceServer(WebApplication app, int codeCount)
    {
        _app = app;
        _unusedCodes = Enumerable.Range(0, codeCount)
            .Select(_ => RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8))
            .ToHashSet();
        PairingCodes = [.. _unusedCodes];
    }

    public IReadOnlyList<string> PairingCodes { get; }

    public string Url => _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    public static async Task<WorkspaceServer> StartAsync(string[] args, object? subscription = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var settings = builder.Configuration;
        builder.WebHost.UseUrls(settings["urls"] ?? "http://127.0.0.1:5080");
        var app = builder.Build();
        var server = new WorkspaceServer(app, settings.GetValue("PairingCodes", 3));
        var siteName = settings["SiteName"] ?? "Harbourline Tech test workspace";
        var installer = settings["UpdateInstaller"];
        var installerName = Path.GetFileName(installer);
        var installerSha256 = string.IsNullOrEmpty(installer) ? null : Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(installer)));
        var updateVersion = settings["UpdateVersion"];
        var offersUpdate = installerSha256 is not null && !string.IsNullOrEmpty(updateVersion);

        app.MapPost("/api/agent/pair", (JsonElement request) =>
        {
            lock (server._unusedCodes)
            {
                if (!server._unusedCodes.Remove(Text(request, "pairingCode").ToUpperInvariant()))
                {
                    return Results.BadRequest(new { error = "That pairing code is not valid or has already been used." });
                }
            }

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            server._deviceIdsByToken[token] = Text(request, "deviceId");
            Console.WriteLine($"Paired {Text(request, "deviceName")} ({Text(request, "deviceId")}), agent {Text(request, "agentVersion")}");
            return Results.Ok(new { deviceToken = token, siteName });
        });

        app.MapPost("/api/agent/report", (HttpContext context, JsonElement report) =>
        {
            if (server.PairedToken(context, report) is null)
            {
                return NotPaired();
            }

            Console.WriteLine($"Report from {Text(report, "deviceName")}: {report.GetProperty("health")}");
            return Results.Ok(new
            {
                subscription,
                update = offersUpdate
                    ? new
                    {
                        latestVersion = updateVersion,
                        downloadUrl = $"{context.Request.Scheme}://{context.Request.Host}/downloads/{Uri.EscapeDataString(installerName!)}",
                        sha256 = installerSha256
                    }
                    : null
            });
        });

        app.MapPost("/api/agent/unpair", (HttpContext context, JsonElement request) =>
        {
            if (server.PairedToken(context, request) is not { } token)
            {
                return NotPaired();
            }

            server._deviceIdsByToken.TryRemove(token, out _);
            Console.WriteLine($"Unpaired {Text(request, "deviceId")}");
            return Results.Ok(new { });
        });

        app.MapGet("/downloads/{name}", (string name) =>
            installer is not null && name == installerName ? Results.File(installer, "application/octet-stream", name) : Results.NotFound());

        await app.StartAsync();
        Console.WriteLine($"Workspace stand-in listening on {server.Url}");
        Console.WriteLine("One-time pairing codes: " + string.Join(", ", server.PairingCodes));
        return server;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    private string? PairedToken(HttpContext context, JsonElement request)
    {
        var token = context.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
        return _deviceIdsByToken.TryGetValue(token, out var deviceId) && deviceId == Text(request, "deviceId") ? token : null;
    }

    private static IResult NotPaired() =>
        Results.Json(new { error = "This device is not paired with the workspace." }, statusCode: StatusCodes.Status401Unauthorized);

    private static string Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";
}
