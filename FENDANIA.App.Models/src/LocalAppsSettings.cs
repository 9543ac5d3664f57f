namespace FENDANIA.App.Models;

/// <summary>The document of LocalAppSettings.json: the last boot time seen and each app's local settings.</summary>
public class LocalAppsSettings
{
    public DateTime? SystemBootTime { get; set; }

    public List<LocalAppSettings> Apps { get; set; } = [];
}
