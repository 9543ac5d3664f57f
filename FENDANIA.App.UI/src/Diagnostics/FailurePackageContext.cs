namespace FENDANIA.App.UI.Diagnostics;

using System.Collections.Generic;

/// <summary>Descriptive package-set context passed separately from an operation's authoritative failure model.</summary>
/// <param name="Identity">Stable package identity used only to join authoritative package evidence.</param>
/// <param name="Name">Package name intentionally displayed to the user and included in feedback.</param>
/// <param name="InstalledVersion">Optional installed version descriptor.</param>
/// <param name="AvailableVersion">Optional available version descriptor.</param>
/// <param name="InstallerType">Optional public installer-type descriptor; no package payload is carried here.</param>
/// <param name="OptionNames">Optional user-selected package option names requiring redaction-aware UI handling.</param>
public sealed record FailurePackageContext(
    string Identity,
    string Name,
    string? InstalledVersion,
    string? AvailableVersion,
    string? InstallerType,
    IReadOnlyList<string>? OptionNames);
