/*
 * Carries a run's item results and, separately, its newly reported failures.
 */
namespace FENDANIA.App.UI.Services;

public sealed record AutomaticUpdateRunOutcome(
    IReadOnlyList<AutomaticUpdateRunItem> Items,
    IReadOnlyList<AutomaticUpdateRunItem> NewFailures);
