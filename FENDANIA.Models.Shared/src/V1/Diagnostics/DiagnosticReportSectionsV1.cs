using System;
using System.Collections.Generic;

namespace FENDANIA.Models.Shared.V1.Diagnostics;

/// <summary>
/// Describes the product build that produced the diagnostic report.
/// </summary>
/// <param name="Name">Product name.</param>
/// <param name="Version">Product version.</param>
/// <param name="ReleaseChannel">Release channel such as production or nightly.</param>
/// <param name="Build">Optional build suffix or identifier.</param>
public sealed record DiagnosticProductContext(
    string Name,
    string Version,
    string ReleaseChannel,
    string Build
);

/// <summary>
/// Describes the local process and operating-system environment.
/// </summary>
/// <param name="OsVersion">Operating-system version text.</param>
/// <param name="DotNetRuntime">Runtime version text.</param>
/// <param name="Culture">Current culture name.</param>
/// <param name="ProcessArchitecture">Process architecture.</param>
/// <param name="OsArchitecture">Operating-system architecture.</param>
/// <param name="IsElevated">Whether the current process appears elevated.</param>
public sealed record DiagnosticEnvironmentContext(
    string OsVersion,
    string DotNetRuntime,
    string Culture,
    string ProcessArchitecture,
    string OsArchitecture,
    bool IsElevated
);

/// <summary>
/// Describes the redacted operation state that was active when the report was captured.
/// </summary>
/// <param name="ActiveView">Active view name, if known.</param>
/// <param name="Kind">Operation kind, if any operation is active.</param>
/// <param name="Phase">Operation lifecycle phase.</param>
/// <param name="Outcome">Operation outcome.</param>
/// <param name="CancellationRequested">Whether cancellation was requested.</param>
/// <param name="OutcomeCode">Stable semantic classification for the latest operation outcome.</param>
public sealed record DiagnosticOperationContext(
    string ActiveView,
    string Kind,
    string Phase,
    string Outcome,
    bool CancellationRequested,
    DiagnosticOperationOutcomeCode OutcomeCode = DiagnosticOperationOutcomeCode.Unspecified
);

/// <summary>
/// Describes package metadata without enabling executable package actions.
/// </summary>
/// <param name="Identity">Stable package identity.</param>
/// <param name="Name">Display name.</param>
/// <param name="InstalledVersion">Installed version, when known.</param>
/// <param name="AvailableVersion">Catalog version, when known.</param>
/// <param name="InstallerType">Installer family.</param>
/// <param name="OptionNames">Installer option names without values.</param>
public sealed record DiagnosticPackageContext(
    string Identity,
    string Name,
    string InstalledVersion,
    string AvailableVersion,
    string InstallerType,
    IReadOnlyList<string> OptionNames
);

/// <summary>
/// Represents one redacted node in a bounded exception chain.
/// </summary>
/// <param name="Type">Exception type full name.</param>
/// <param name="Message">Redacted exception or outcome message.</param>
/// <param name="Source">Exception source or diagnostic-chain location.</param>
/// <param name="StackTrace">Optional redacted stack trace text.</param>
/// <param name="InnerExceptions">Nested exception nodes.</param>
/// <param name="IsTruncated">Whether this node was omitted by a diagnostic bound.</param>
public sealed record DiagnosticExceptionNode(
    string Type,
    string Message,
    string Source,
    string StackTrace,
    IReadOnlyList<DiagnosticExceptionNode> InnerExceptions,
    bool IsTruncated
);
