/*
 * Describes a page retrieval as committed, superseded, or failed with its exception.
 */
namespace FENDANIA.App.UI.ViewModels;

/// <summary>Describes how a page retrieval request completed.</summary>
internal sealed record BrowseRequestOutcome(bool IsCommitted, Exception? Failure)
{
    public static BrowseRequestOutcome Committed { get; } = new(true, null);

    public static BrowseRequestOutcome Superseded { get; } = new(false, null);

    /// <summary>
    /// Every failure is uncommitted; only Superseded also lacks an exception.
    /// </summary>
    public static BrowseRequestOutcome Failed(Exception failure) => new(false, failure);
}
