using FENDANIA.PrivilegedOperations;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// The administrator access settled for an operation: whether it was cancelled, whether the elevated host is kept
/// until QuickInstaller closes, how the foreground host stands (null when unknown) and whether it serves a batch.
/// </summary>
public sealed record AdministratorAccessResolution(
    bool Cancelled,
    bool KeepUntilQuickInstallerCloses,
    PrivilegedHostAvailabilityResult? HostAvailability,
    bool IsBatch)
{
    /// <summary>
    /// For work that needs no elevation: nothing was asked and no host is held.
    /// </summary>
    public static AdministratorAccessResolution NotRequired { get; } = new(false, false, null, false);

    /// <summary>
    /// A host kept until QuickInstaller closes outlives every batch; otherwise a batch keeps it for the batch and a
    /// single operation for its request.
    /// </summary>
    public PrivilegedHostLifetime HostLifetime => KeepUntilQuickInstallerCloses
        ? PrivilegedHostLifetime.InteractiveSession
        : IsBatch
            ? PrivilegedHostLifetime.Batch
            : PrivilegedHostLifetime.Request;
}
