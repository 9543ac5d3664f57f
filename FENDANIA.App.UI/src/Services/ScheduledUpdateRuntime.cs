namespace FENDANIA.App.UI.Services;

/// <summary>
/// One scheduled run through the installed and portable lists: each checked list is prepared,
/// the lists the selection allows are updated, the outcome is compared with the last run's
/// record and presented. Disposing ends the run and resumes the client startup that a scheduled
/// start held back.
/// </summary>
public sealed class ScheduledUpdateRuntime : IScheduledUpdateRuntime
{
    private readonly IAutomaticUpdateRunTarget _installed;
    private readonly IAutomaticUpdateRunTarget _portable;
    private readonly AutomaticUpdateBatchOptions _options;
    private readonly IAutomaticUpdateRunRecordStore _records;
    private readonly IAutomaticUpdateRunPresenter _presenter;
    private Action? _resumeClientStartup;

    public ScheduledUpdateRuntime(
        IAutomaticUpdateRunTarget installed,
        IAutomaticUpdateRunTarget portable,
        AutomaticUpdateBatchOptions options,
        IAutomaticUpdateRunRecordStore records,
        IAutomaticUpdateRunPresenter presenter,
        Action resumeClientStartup)
    {
        _installed = installed ?? throw new ArgumentNullException(nameof(installed));
        _portable = portable ?? throw new ArgumentNullException(nameof(portable));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _records = records ?? throw new ArgumentNullException(nameof(records));
        _presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));
        _resumeClientStartup = resumeClientStartup
            ?? throw new ArgumentNullException(nameof(resumeClientStartup));
    }

    /// <summary>
    /// A list that is only checked announces its available updates; a list that is updated does
    /// not. A failure is new when the last run did not already fail for the same package and
    /// version.
    /// </summary>
    public async Task<ScheduledUpdateResult> RunAsync(
        ScheduledUpdateSelection selection,
        CancellationToken cancellationToken)
    {
        ScheduledUpdateSelection checkScopes = ScheduledUpdateSelectionContract.GetCheckScopes(selection);
        ScheduledUpdateSelection automaticScopes = ScheduledUpdateSelectionContract.GetAutomaticUpdateScopes(selection);
        var items = new List<AutomaticUpdateRunItem>();
        foreach ((ScheduledUpdateSelection scope, IAutomaticUpdateRunTarget target) in new[]
                 {
                     (ScheduledUpdateSelection.Installed, _installed),
                     (ScheduledUpdateSelection.Portable, _portable),
                 })
        {
            if (!checkScopes.HasFlag(scope))
            {
                continue;
            }

            bool applies = automaticScopes.HasFlag(scope);
            await target.PrepareAutomaticUpdateRunAsync(!applies, cancellationToken).ConfigureAwait(false);
            if (applies)
            {
                items.AddRange(await target.ApplyAutomaticUpdatesAsync(_options, cancellationToken)
                    .ConfigureAwait(false));
            }
        }

        AutomaticUpdateRunRecord previous = await _records.ReadAsync(cancellationToken).ConfigureAwait(false);
        AutomaticUpdateRunItem[] failures = items
            .Where(item => item.Outcome == AutomaticUpdateRunItemOutcome.Failed)
            .ToArray();
        AutomaticUpdateRunItem[] newFailures = failures
            .Where(failure => !previous.Failures.Any(earlier =>
                earlier.PackageUid == failure.PackageUid
                && string.Equals(earlier.ToVersion, failure.ToVersion, StringComparison.Ordinal)))
            .ToArray();
        await _records.SaveAsync(new AutomaticUpdateRunRecord(failures), cancellationToken).ConfigureAwait(false);

        _presenter.PresentAutomaticUpdateRun(new AutomaticUpdateRunOutcome(items, newFailures));
        return new ScheduledUpdateResult(
            items.Count(item => item.Outcome == AutomaticUpdateRunItemOutcome.Updated),
            failures.Length);
    }

    /// <summary>
    /// The startup is resumed once, whether the run completed, failed or was cancelled.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _resumeClientStartup, null)?.Invoke();
}
