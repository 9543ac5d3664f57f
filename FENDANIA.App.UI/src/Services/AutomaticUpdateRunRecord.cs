namespace FENDANIA.App.UI.Services;

/// <summary>
/// What the last automatic-update run left behind: its failed items, so the next run reports
/// only failures that are new.
/// </summary>
public sealed record AutomaticUpdateRunRecord(IReadOnlyList<AutomaticUpdateRunItem> Failures)
{
    public static AutomaticUpdateRunRecord Empty { get; } = new(Array.Empty<AutomaticUpdateRunItem>());
}
