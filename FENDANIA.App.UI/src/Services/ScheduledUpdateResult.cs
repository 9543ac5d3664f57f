namespace FENDANIA.App.UI.Services;

/// <summary>
/// Reports the outcome of a scheduled update check.
/// </summary>
/// <param name="UpdatedCount">Is the number of programs that were updated.</param>
/// <param name="FailedCount">Is the number of programs that could not be updated.</param>
public sealed record ScheduledUpdateResult(int UpdatedCount, int FailedCount);
