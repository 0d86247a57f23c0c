using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace EvtaRio.Security.Services;

/// <summary>
/// Downloads an offered installer, checks it against the workspace's SHA-256 and starts it.
/// </summary>
public sealed class UpdateService : IDisposable
{
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromMinutes(10) };

    public static bool IsNewerVersion(string latest, string current)
    {
        return Version.TryParse(latest, out var latestVersion) && Version.TryParse(current, out var currentVersion)
            && Normalise(latestVersion) > Normalise(currentVersion);

        // "1.2" and "1.2.0" are the same release, though Version ranks the missing parts below zero.
        static Version Normalise(Version version) => new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
    }

    public async Task DownloadAndLaunchAsync(string downloadUrl, string sha256)
    {
        if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            throw new InvalidOperationException("The update download address is not a web address.");
        }

        var folder = Path.Combine(Path.GetTempPath(), "EvtaRio Security update", Guid.NewGuid().ToString("N"));
        var fileName = Path.GetFileName(uri.LocalPath);
        var installerPath = Path.Combine(folder, string.IsNullOrWhiteSpace(fileName) ? "EvtaRioSecuritySetup.exe" : fileName);
        Directory.CreateDirectory(folder);
        try
        {
            using (var response = await _httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                await using var file = File.Create(installerPath);
                await response.Content.CopyToAsync(file);
            }

            await using (var file = File.OpenRead(installerPath))
            {
                var actual = Convert.ToHexString(await SHA256.HashDataAsync(file));
                if (!actual.Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("The downloaded installer does not match the expected SHA-256 checksum, so it was deleted.");
                }
            }
        }
        catch
        {
            Directory.Delete(folder, recursive: true);
            throw;
        }

        Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
    }

    public void Dispose() => _httpClient.Dispose();
}
