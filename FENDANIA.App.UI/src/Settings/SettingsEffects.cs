/*
 * Runs the requested settings effects in the given order and collects their outcomes instead of
 * stopping at the first error. Effects that report their own cancellation are also listed
 * separately. Only cancellation of the caller's token aborts the whole run.
 */
namespace FENDANIA.App.UI.Settings;

internal sealed record SettingsEffectDispatchResult(
    IReadOnlyList<SettingsEffectFailure> Failures,
    IReadOnlyList<SettingsEffectId> CancelledEffects);

/// <summary>
/// Executes caller-supplied settings side effects and preserves their individual outcomes.
/// </summary>
internal sealed class SettingsEffectDispatcher<TSnapshot>
{
    private readonly IReadOnlyDictionary<SettingsEffectId, ISettingsEffect<TSnapshot>> _effects;

    public SettingsEffectDispatcher(IEnumerable<ISettingsEffect<TSnapshot>> effects)
    {
        ArgumentNullException.ThrowIfNull(effects);
        // Effect identifiers must be unique, because ToDictionary throws on a duplicate.
        _effects = effects.ToDictionary(effect => effect.Id);
    }

    public async ValueTask<SettingsEffectDispatchResult> ApplyAsync(
        IReadOnlyCollection<SettingsEffectId> effectIds,
        TSnapshot previous,
        TSnapshot current,
        CancellationToken cancellationToken)
    {
        var failures = new List<SettingsEffectFailure>();
        var cancelledEffects = new List<SettingsEffectId>();

        foreach (var effectId in effectIds)
        {
            try
            {
                // An unknown identifier throws KeyNotFoundException, which the general handler
                // records as a failure for that identifier.
                var effect = _effects[effectId];
                await effect.ApplyAsync(previous, current, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (
                cancellationToken.IsCancellationRequested)
            {
                // Caller cancellation ends the loop and discards the results collected so far. A
                // cancellation exception while the token is not cancelled falls through to the
                // general handler.
                throw;
            }
            catch (SettingsEffectCancelledException error)
            {
                // A self-cancelled effect appears in both lists and is always classed as an
                // expected environment outcome.
                cancelledEffects.Add(effectId);
                failures.Add(new SettingsEffectFailure(
                    effectId,
                    error,
                    SettingsFailureOrigin.ExpectedEnvironment));
            }
            catch (Exception error)
            {
                failures.Add(new SettingsEffectFailure(
                    effectId,
                    error,
                    SettingsFailureOriginClassifier.Classify(error)));
            }
        }

        return new SettingsEffectDispatchResult(failures, cancelledEffects);
    }
}
