using System.IO;
using System.Text.Json;
using EvtaRio.Security.Models;

namespace EvtaRio.Security.Services;

public sealed class SettingsService(string settingsPath)
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public SettingsService()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaRio Security", "settings.json"))
    {
    }

    /// <summary>
    /// Never throws: a missing or unreadable file gives the default settings.
    /// </summary>
    public AgentSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AgentSettings>(File.ReadAllText(settingsPath), JsonOptions) ?? new();
        }
        catch (Exception)
        {
            return new();
        }
    }

    public void Save(AgentSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        File.WriteAllText(settingsPath, JsonSerializer.Serialize(settings, JsonOptions));
    }
}
