using Microsoft.Extensions.Logging;

namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// The outcome of an owned ambient failure scope.
/// </summary>
/// <param name="Failure">The specific context meant for retrospective diagnostics, or <see langword="null"/> if new context should be built from the exception.</param>
/// <param name="SuppressionReason">If not <see cref="FailureSuppressionReason.None"/>, an exception raised in this scope is never reported.</param>
/// <param name="DeferToOwner">If <see langword="true"/>, intentionally yields to the nearest enclosing scope.</param>
public sealed record DiagnosticLogScope(
    FailureContext? Failure,
    FailureSuppressionReason SuppressionReason,
    bool DeferToOwner = false)
{
    /// <summary>
    /// A null failure throws, so Owned always carries context and never suppression.
    /// </summary>
    public static DiagnosticLogScope Owned(FailureContext failure) =>
        new(failure ?? throw new ArgumentNullException(nameof(failure)), FailureSuppressionReason.None);

    /// <summary>
    /// None is rejected because a suppression scope with reason None would not suppress anything.
    /// </summary>
    public static DiagnosticLogScope Suppress(FailureSuppressionReason reason)
    {
        if (reason == FailureSuppressionReason.None)
        {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }

        return new DiagnosticLogScope(null, reason);
    }

    /// <summary>
    /// Carries neither context nor reason; the logger returns early on DeferToOwner alone.
    /// </summary>
    public static DiagnosticLogScope Defer() => new(null, FailureSuppressionReason.None, true);
}

/// <summary>
/// Marks background report-delivery work that must not contribute to its own clean-exit evidence; classified delivery
/// failures are aggregated instead. Nested uploads in that work must not require the health store's same-process lock.
/// </summary>
public static class DiagnosticWorkScope
{
    /// <summary>
    /// AsyncLocal makes the depth flow with the async context, so awaited continuations stay inside
    /// the scope while unrelated work sees zero.
    /// </summary>
    private static readonly AsyncLocal<int> Depth = new();
    public static bool IsActive => Depth.Value > 0;

    public static IDisposable Enter()
    {
        // Depth counts nesting: two Enter calls need two disposals before IsActive turns false.
        Depth.Value++;
        return new Scope();
    }

    private sealed class Scope : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // A second Dispose of the same scope is ignored, so one scope can lower the depth only
            // once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                // Clamped at zero so an unbalanced disposal cannot drive the depth negative and
                // hide a later Enter.
                Depth.Value = Math.Max(0, Depth.Value - 1);
            }
        }
    }
}
