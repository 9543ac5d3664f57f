using FENDANIA.Models.Shared.V1;

namespace FENDANIA.Models.Shared;

/// <summary>
/// Cache envelope containing client configuration, categories, supported installer and license types.
/// </summary>
public class SWCacheContainer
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
    /// <summary>
    /// Application packages that can be used to install software
    /// </summary>
    public List<SWInstaller> SoftwareInstalls { get; init; }
}
