namespace FENDANIA.Models.Shared;

/// <summary>
/// Response from the client settings endpoint
/// </summary>
public class SWClientSettingsResponse
{
    /// <summary>
    /// Available settings and values for configuring the client
    /// </summary>
    public ClientSettings ClientSettings { get; init; }
    /// <summary>
    /// Possible classifications that can be used when assessing the app
    /// </summary>
    public List<SWCategory> Categories { get; init; }
    /// <summary>
    /// Classification of how the app is licensed upon acquisition
    /// </summary>
    public List<SWLicenseType> LicenseTypes { get; init; }
}
