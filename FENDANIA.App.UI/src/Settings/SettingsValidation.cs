/*
 * Defines immutable records for settings work: a pass/fail validation result with an optional
 * message, a commit status tracking requested and committed revisions with validation, save and
 * effect states, and a generic commit result pairing an outcome with the committed snapshot.
 */
using System;
using System.Collections.Generic;

namespace FENDANIA.App.UI.Settings;

public sealed record SettingsValidationResult(
    bool IsValid,
    string? Message = null)
{
    public static SettingsValidationResult Valid { get; } = new(true);

    public static SettingsValidationResult Invalid(string message)
    {
        // A null, empty or whitespace message throws, so every invalid result carries readable
        // text.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        return new SettingsValidationResult(false, message);
    }
}

public sealed record SettingsCommitStatus(
    long RequestedRevision,
    long CommittedRevision,
    SettingsValidationState Validation,
    SettingsSaveState Save,
    SettingsEffectState Effects,
    string? ValidationMessage = null,
    Exception? StorageError = null,
    IReadOnlyList<SettingsEffectFailure>? EffectFailures = null,
    SettingsFailureOrigin StorageFailureOrigin = SettingsFailureOrigin.ExpectedEnvironment)
{
    /// <summary>
    /// Starting status before any request: both revisions are zero, nothing is validated, saving is
    /// idle and no effects are required.
    /// </summary>
    public static SettingsCommitStatus Initial { get; } = new(
        RequestedRevision: 0,
        CommittedRevision: 0,
        Validation: SettingsValidationState.NotValidated,
        Save: SettingsSaveState.Idle,
        Effects: SettingsEffectState.NotRequired);
}

/// <summary>DispatchedEffects: the effects that ran in this commit or retry, null when none ran.</summary>
public sealed record SettingsCommitResult<TSnapshot>(
    SettingsCommitOutcome Outcome,
    TSnapshot CommittedSnapshot,
    SettingsCommitStatus Status,
    IReadOnlyCollection<SettingsEffectId>? DispatchedEffects = null);
