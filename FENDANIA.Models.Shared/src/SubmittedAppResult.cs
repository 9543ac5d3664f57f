namespace FENDANIA.Models.Shared;

#pragma warning disable CS1591

/// <summary>
/// Result of the app submission to Quick Installer
/// </summary>
public class SubmittedAppResult
{
    /// <summary>
    /// Uid of the submitted app package
    /// </summary>
    public Guid SubmittedUid { get; set; }
    /// <summary>
    /// Indicates if the app is saved in Quick Installer platform.
    /// </summary>
    public bool IsSubmitted { get; set; }
    /// <summary>
    /// The app was already submitted and previously approved by Quick Installer.
    /// </summary>
    public bool AlreadySubmitted { get; set; }
    /// <summary>
    /// The package already exists in Quick Installer.
    /// </summary>
    public bool PackageAlreadyExists { get; set; }
}
