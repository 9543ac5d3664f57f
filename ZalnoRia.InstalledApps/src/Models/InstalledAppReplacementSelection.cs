/*
 * Result of picking a replacement app: disposition, chosen app, plausible candidates.
 */
namespace ZalnoRia.InstalledApps.Models;

public sealed record InstalledAppReplacementSelection(
    InstalledAppReplacementDisposition Disposition,
    IInstalledApp? SelectedApp,
    IReadOnlyList<IInstalledApp> PlausibleApps);
