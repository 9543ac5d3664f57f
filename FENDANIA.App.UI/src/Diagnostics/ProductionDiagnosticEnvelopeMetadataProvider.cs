/*
 * Builds envelope metadata from the consent version, the running process's product, OS, runtime,
 * culture, architecture and elevation state, and a snapshot of the recent event trail.
 */
using System.Runtime.InteropServices;
using ZalnoRia.Core.Windows.Helpers;
using FENDANIA.App.UI.Logging;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1.Diagnostics;

namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// Production metadata for the v1 envelope, including a snapshot of the bounded recent
/// structured-event trail; its fixed metadata schema carries no incident content.
/// </summary>
public sealed class ProductionDiagnosticEnvelopeMetadataProvider(IRecentStructuredEventTrail trail) : IDiagnosticEnvelopeMetadataProvider
{
    private readonly IRecentStructuredEventTrail _trail = trail ?? throw new ArgumentNullException(nameof(trail));

    public DiagnosticEnvelopeMetadata Capture(int consentVersion, DateTimeOffset occurredUtc)
    {
        // Consent versions below 1 are rejected, so an envelope is never stamped with version 0 or
        // a negative version.
        ArgumentOutOfRangeException.ThrowIfLessThan(consentVersion, 1);
        // The time is converted once and used for both the occurred and collected fields, so they
        // always match; for example, 10:00 +02:00 becomes 08:00 +00:00 in both.
        DateTimeOffset now = occurredUtc.ToUniversalTime();
        return new DiagnosticEnvelopeMetadata(
            consentVersion,
            new DiagnosticProductContext("QuickInstaller", AppVariables.AppDisplayVersion, ReleaseChannel, AppVariables.AppVersion),
            new DiagnosticEnvironmentContext(
                RuntimeInformation.OSDescription,
                RuntimeInformation.FrameworkDescription,
                System.Globalization.CultureInfo.CurrentCulture.Name,
                RuntimeInformation.ProcessArchitecture.ToString(),
                RuntimeInformation.OSArchitecture.ToString(),
                ElevationHelper.IsRunningAsAdmin),
            _trail.Snapshot(),
            occurredUtc: now,
            collectedUtc: now);
    }

    /// <summary>
    /// A constant, so every envelope reports the same release channel.
    /// </summary>
    private static string ReleaseChannel => "beta";
}
