/*
 * Analytics contract for reporting an active installation. It holds release channel, activity and
 * architecture enums, which JsonStringEnumConverter writes to JSON as their names rather than
 * numbers, plus size limits for the identifier, the product version and the request.
 */
using System.Text.Json.Serialization;

namespace FENDANIA.Models.Shared.V1.Analytics;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AnalyticsReleaseChannel
{
    Stable,
    Beta,
    Development
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AnalyticsActivity
{
    Active
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AnalyticsArchitecture
{
    Unknown,
    X86,
    X64,
    Arm64,
    X86OnX64,
    X86OnArm64,
    X64OnArm64,
}

public static class ActiveInstallationAnalyticsContract
{
    public const int IdentifierBytes = 32;
    /// <summary>
    /// 43 is the character count of 32 bytes as unpadded Base64: 32 × 4 / 3 = 42.67, rounded up.
    /// </summary>
    public const int IdentifierLength = 43;
    public const int MaxProductVersionLength = 64;
    public const int MaxRequestBytes = 2048;
}
