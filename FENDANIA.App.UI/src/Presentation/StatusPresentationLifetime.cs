using System;
using System.Diagnostics.CodeAnalysis;

namespace FENDANIA.App.UI.Presentation;

/// <summary>
/// Equality compares Kind and Duration, so two timed lifetimes are equal only when their durations
/// match exactly.
/// </summary>
public readonly record struct StatusPresentationLifetime
{
    private StatusPresentationLifetime(
        StatusPresentationLifetimeKind kind,
        TimeSpan duration)
    {
        Kind = kind;
        Duration = duration;
    }

    public StatusPresentationLifetimeKind Kind { get; }

    /// <summary>
    /// Holds TimeSpan.Zero for UntilReplaced, since that is the default value.
    /// </summary>
    public TimeSpan Duration { get; }

    /// <summary>
    /// Default lifecycle for ordinary session/progress state.
    /// The state remains visible until it is replaced, cleared, or
    /// the host/session ends.
    /// </summary>
    public static StatusPresentationLifetime UntilReplaced
        => default;

    /// <summary>
    /// Lifecycle for transient events that should naturally expire.
    /// </summary>
    public static StatusPresentationLifetime After(TimeSpan duration)
    {
        // Zero and negative durations throw, so a Timed lifetime always has a positive Duration
        // and never matches the default's zero.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(duration, TimeSpan.Zero);

        return new StatusPresentationLifetime(
            StatusPresentationLifetimeKind.Timed,
            duration);
    }
}
