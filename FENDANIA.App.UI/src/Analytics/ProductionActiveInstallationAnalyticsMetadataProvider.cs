using System;
using System.Runtime.InteropServices;
using FENDANIA.Models.Shared;
using FENDANIA.Models.Shared.V1.Analytics;

namespace FENDANIA.App.UI.Analytics;

/// <summary>
/// Production metadata for the activity request: product version, channel, OS major version and
/// architecture only.
/// </summary>
public sealed class ProductionActiveInstallationAnalyticsMetadataProvider : IActiveInstallationAnalyticsMetadataProvider
{
    public ActiveInstallationActivityRequest Create(string identifier)
    {
        AnalyticsIdentifierManager.ValidateIdentifier(identifier);
        return new ActiveInstallationActivityRequest(
            identifier,
            AppVariables.AppVersion,
            ReleaseChannel,
            Environment.OSVersion.Version.Major,
            ProcessArchitecture,
            AnalyticsActivity.Active);
    }

    /// <summary>
    /// The channel the diagnostic envelope reports as well.
    /// </summary>
    private static AnalyticsReleaseChannel ReleaseChannel => AnalyticsReleaseChannel.Beta;

    /// <summary>
    /// The process architecture, and the OS one beneath it when the process runs emulated.
    /// </summary>
    private static AnalyticsArchitecture ProcessArchitecture =>
        (RuntimeInformation.ProcessArchitecture, RuntimeInformation.OSArchitecture) switch
        {
            (Architecture.X86, Architecture.X86) => AnalyticsArchitecture.X86,
            (Architecture.X64, Architecture.X64) => AnalyticsArchitecture.X64,
            (Architecture.Arm64, Architecture.Arm64) => AnalyticsArchitecture.Arm64,
            (Architecture.X86, Architecture.X64) => AnalyticsArchitecture.X86OnX64,
            (Architecture.X86, Architecture.Arm64) => AnalyticsArchitecture.X86OnArm64,
            (Architecture.X64, Architecture.Arm64) => AnalyticsArchitecture.X64OnArm64,
            _ => AnalyticsArchitecture.Unknown,
        };
}
