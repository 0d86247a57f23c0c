using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using EvtaRio.Security.Models;

namespace EvtaRio.Security.Services;

/// <summary>
/// Talks to the EvtaRio workspace: pairing, status reports and unpairing.
/// </summary>
public sealed class CloudMonitoringService : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static string AgentVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    public static string NormaliseServerUrl(string text)
    {
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            throw new ArgumentException("Enter the workspace server address, starting with https:// or http://.");
        }

        return uri.AbsoluteUri.TrimEnd('/');
    }

    public async Task<CloudPairingResult> PairAsync(string serverUrl, string pairingCode, string deviceId, string deviceName)
    {
        using var response = await PostAsync(serverUrl, "pair", null, new { pairingCode, deviceId, deviceName, agentVersion = AgentVersion });
        return (await response.Content.ReadFromJsonAsync<CloudPairingResult>(JsonOptions))!;
    }

    /// <summary>
    /// Sends the privacy-minimal status: SecurityHealth leaves threat names out of its JSON.
    /// </summary>
    public async Task<CloudReportResult> ReportAsync(string serverUrl, string deviceToken, string deviceId, string deviceName, SecurityHealth health, int checkIntervalMinutes)
    {
        using var response = await PostAsync(serverUrl, "report", deviceToken, new { deviceId, deviceName, agentVersion = AgentVersion, checkIntervalMinutes, health });
        return (await response.Content.ReadFromJsonAsync<CloudReportResult>(JsonOptions))!;
    }

    public async Task UnpairAsync(string serverUrl, string deviceToken, string deviceId)
    {
        using var response = await PostAsync(serverUrl, "unpair", deviceToken, new { deviceId });
    }

    private async Task<HttpResponseMessage> PostAsync(string serverUrl, string action, string? deviceToken, object body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{NormaliseServerUrl(serverUrl)}/api/agent/{action}")
        {
            Content = JsonContent.Create(body, options: JsonOptions)
        };
        if (deviceToken is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        }

        var response = await _httpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            // The workspace explains a refusal as {"error": "..."}; anything else falls back to the status.
            string? reason = null;
            try
            {
                reason = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString();
            }
            catch (Exception)
            {
            }

            var message = reason ?? $"The workspace answered {(int)response.StatusCode} {response.ReasonPhrase}.";
            response.Dispose();
            throw new InvalidOperationException(message);
        }

        return response;
    }

    public void Dispose() => _httpClient.Dispose();
}
