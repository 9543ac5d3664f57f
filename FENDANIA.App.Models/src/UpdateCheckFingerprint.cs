/*
 * Holds twelve fields copied from an update request so that automatic checks can be compared. As a
 * record it compares by value, so two fingerprints are equal only when every field matches, with
 * strings compared case-sensitively.
 */
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1;

namespace FENDANIA.App.Models;

/// <summary>
/// Deterministic metadata that can change update outcomes between automatic checks.
/// </summary>
public sealed record UpdateCheckFingerprint(
    string AppName,
    string AppDisplayName,
    string AppDisplayVersion,
    string AppExecDisplayVersion,
    string AppExecProductVersion,
    string AppExecDescriptionVersion,
    string DisplayNameVersion,
    string Publisher,
    InstallPlatformType Platform,
    int Lcid,
    DisplayPackageType PackageType,
    bool IsCurrentUser)
{
    /// <summary>
    /// Creates a fingerprint from a first-generation update request.
    /// </summary>
    public static UpdateCheckFingerprint FromRequest(AppSoftwareRequest request)
    {
        // Fields are copied one-to-one without trimming or case folding, so a change in case or
        // whitespace makes a different fingerprint.
        return new UpdateCheckFingerprint(
            request.AppName,
            request.AppDisplayName,
            request.AppDisplayVersion,
            request.AppExecDisplayVersion,
            request.AppExecProductVersion,
            request.AppExecDescriptionVersion,
            request.DisplayNameVersion,
            request.Publisher,
            request.Platform,
            request.Lcid,
            request.PackageType,
            request.IsCurrentUser);
    }
}
