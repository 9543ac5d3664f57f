/*
 * Immutable description of one status update, carrying separate changes and lifetimes for the
 * primary and detailed fields.
 */
namespace FENDANIA.App.UI.Presentation;

public sealed record StatusPresentationEvent(
    Diagnostics.OccurrenceId OccurrenceId,
    string Source,
    StatusFieldChange Primary,
    StatusFieldChange Detailed,
    StatusPresentationTone Tone,
    StatusPresentationLifetime PrimaryLifetime = default,
    StatusPresentationLifetime DetailedLifetime = default);
