using Microsoft.Extensions.Logging;
using FENDANIA.App.UI.Diagnostics;

namespace FENDANIA.App.UI.Operations;

/// <summary>User- and diagnostics-facing text for a long-running foreground operation.</summary>
public sealed record ForegroundOperationDefinition
{
    /// <summary>Initializes a foreground operation definition.</summary>
    public ForegroundOperationDefinition(
        string owner,
        ForegroundOperationIntent intent,
        string activeStatus,
        string completedStatus,
        string cancelledStatus,
        string failedStatus,
        FailureExpectation terminalFailureExpectation,
        string? mixedStatus = null,
        IEnumerable<string>? itemIds = null,
        Func<ForegroundOperationResult, string>? terminalStatusFactory = null,
        FailurePackageContext? package = null,
        bool presentsFailureAttention = true)
    {
        // Every status shown to the user must contain visible text, so empty or whitespace-only
        // strings are rejected before any field is assigned.
        ArgumentException.ThrowIfNullOrWhiteSpace(owner);
        ArgumentException.ThrowIfNullOrWhiteSpace(activeStatus);
        ArgumentException.ThrowIfNullOrWhiteSpace(completedStatus);
        ArgumentException.ThrowIfNullOrWhiteSpace(cancelledStatus);
        ArgumentException.ThrowIfNullOrWhiteSpace(failedStatus);

        Owner = owner;
        Intent = intent;
        ActiveStatus = activeStatus;
        CompletedStatus = completedStatus;
        CancelledStatus = cancelledStatus;
        FailedStatus = failedStatus;
        TerminalFailureExpectation = terminalFailureExpectation;
        // An omitted mixed status falls back to the failed text, so a partial success reads as a
        // failure unless a distinct mixed text is supplied.
        MixedStatus = mixedStatus ?? failedStatus;
        TerminalStatusFactory = terminalStatusFactory;
        Package = package;
        PresentsFailureAttention = presentsFailureAttention;

        // Batch mode depends on whether an item list was passed, not on its length, so an empty
        // list still makes a batch with zero items.
        IsBatch = itemIds is not null;
        // The sequence is copied into an array once, so later changes to the caller's collection
        // cannot alter the fixed items or total, and a lazy sequence is enumerated only here.
        var items = itemIds?.ToArray() ?? [];
        ItemIds = Array.AsReadOnly(items);
        // Three ids give a total of three, and it never changes after construction; a non-batch
        // operation has zero.
        TotalItems = items.Length;
    }

    /// <summary>Subsystem-owned owner display string.</summary>
    public string Owner { get; }

    /// <summary>Role of the operation.</summary>
    public ForegroundOperationIntent Intent { get; }

    /// <summary>Status while work is active and cancellation is available.</summary>
    public string ActiveStatus { get; }

    /// <summary>Status for a completed operation.</summary>
    public string CompletedStatus { get; }

    /// <summary>Status for a cancellation; it is not also a failure.</summary>
    public string CancelledStatus { get; }

    /// <summary>Status for a failed operation.</summary>
    public string FailedStatus { get; }

    /// <summary>Repeated-occurrence policy for the terminal failure record.</summary>
    public FailureExpectation TerminalFailureExpectation { get; }

    /// <summary>Status for success plus recoverable failure.</summary>
    public string MixedStatus { get; }

    /// <summary>Whether this operation owns retained item results.</summary>
    public bool IsBatch { get; }

    /// <summary>Retained ordered item identities. Empty for a non-batch operation.</summary>
    public IReadOnlyList<string> ItemIds { get; }

    /// <summary>Total retained item count, fixed at start.</summary>
    public int TotalItems { get; }

    /// <summary>Optional structured terminal-status factory. A null result uses the outcome status.</summary>
    public Func<ForegroundOperationResult, string>? TerminalStatusFactory { get; }

    /// <summary>Bounded diagnostic-package context produced locally at terminal time, if any.</summary>
    public FailurePackageContext? Package { get; }

    /// <summary>Whether failure or terminal success should use the same bounded richer fallback attention.</summary>
    public bool PresentsFailureAttention { get; }

    /// <summary>Returns the initial terminal user status for one result/outcome.</summary>
    public string GetTerminalStatus(ForegroundOperationResult result)
    {
        // A null result would otherwise reach the factory or fail later when the outcome is read.
        ArgumentNullException.ThrowIfNull(result);
        // A factory result takes precedence over the outcome text; only a null from the factory
        // falls back to the status matching the outcome.
        return TerminalStatusFactory?.Invoke(result) ?? result.Outcome switch
        {
            ForegroundOperationOutcome.Completed => CompletedStatus,
            ForegroundOperationOutcome.Mixed => MixedStatus,
            ForegroundOperationOutcome.Failed => FailedStatus,
            ForegroundOperationOutcome.Cancelled => CancelledStatus,
            _ => throw new ArgumentOutOfRangeException(nameof(result)),
        };
    }
}

/// <summary>One item or foundation-phase progress snapshot.</summary>
public sealed record ForegroundOperationPhase
{
    /// <summary>Initializes a non-sensitive phase message and selected log level.</summary>
    public ForegroundOperationPhase(
        string detailedStatus,
        string logMessage,
        LogLevel logLevel = LogLevel.Debug)
    {
        // The user-facing text and the log text are both required and cannot be blank, so every
        // phase has text to show and to log.
        ArgumentException.ThrowIfNullOrWhiteSpace(detailedStatus);
        ArgumentException.ThrowIfNullOrWhiteSpace(logMessage);
        // A numerically cast level outside the enum would otherwise reach the logger unchecked, so
        // it is rejected when the phase is built.
        if (!Enum.IsDefined(logLevel))
        {
            throw new ArgumentOutOfRangeException(nameof(logLevel));
        }

        DetailedStatus = detailedStatus;
        LogMessage = logMessage;
        LogLevel = logLevel;
    }

    /// <summary>Concise user-facing text.</summary>
    public string DetailedStatus { get; }

    /// <summary>Bounded non-sensitive log text.</summary>
    public string LogMessage { get; }

    /// <summary>Selected log level.</summary>
    public LogLevel LogLevel { get; }
}

/// <summary>Stable operation/item result counts.</summary>
/// <param name="Total">Fixed total item count for batches; zero for a non-batch operation.</param>
/// <param name="Completed">Number completed.</param>
/// <param name="Failed">Number failed.</param>
/// <param name="Cancelled">Number cancelled.</param>
/// <param name="Unprocessed">Number never selected.</param>
public readonly record struct ForegroundOperationCounts(
    int Total,
    int Completed,
    int Failed,
    int Cancelled,
    int Unprocessed);

/// <summary>Terminal foreground operation, or a batch's retained ordered item results.</summary>
/// <param name="OperationId">Started operation identifier.</param>
/// <param name="Outcome">Terminal outcome.</param>
/// <param name="CancellationKind">Exactly one cancellation reason for cancelled; otherwise none.</param>
/// <param name="Counts">Counts snapshot.</param>
/// <param name="Items">Batch identities and results, in selection order; empty for a non-batch operation.</param>
public sealed record ForegroundOperationResult(
    Guid OperationId,
    ForegroundOperationOutcome Outcome,
    ForegroundOperationCancellationKind CancellationKind,
    ForegroundOperationCounts Counts,
    IReadOnlyList<ForegroundOperationItemResult> Items);
