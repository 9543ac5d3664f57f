namespace FENDANIA.App.UI.Diagnostics;

/// <summary>Bounded outcome class used by the diagnostic capture contract.</summary>
public enum FailureClassification
{
    /// <summary>The person intentionally asked that operation to stop.</summary>
    UserRequestedCancellation,

    /// <summary>The product/runtime stopped work during shutdown or fail-fast handling.</summary>
    InternalCancellation,

    /// <summary>A known external condition ended the instance without implicating the product.</summary>
    ExpectedExternalOutcome,

    /// <summary>The product, remote service, or host behavior failed unexpectedly.</summary>
    UnexpectedProductFailure,

    /// <summary>The process must stop before continuing because integrity can no longer be established.</summary>
    UnrecoverableUnsafeState,
}

public enum CancellationClassification
{
    NotCancellation = 0,
    UserRequested = 1,
    Internal = 2,
}

public enum CancellationOrigin
{
    User = 0,
    Internal = 1,
}

public enum FailureExpectation
{
    /// <summary>
    /// Infer leaves the classification to the reporter instead of forcing one.
    /// </summary>
    Infer = 0,
    ExpectedExternalOutcome = 1,
    UnexpectedProductFailure = 2,
    UnrecoverableUnsafeState = 3,
}

/// <summary>
/// Zero is Unspecified; explicit values keep the stored codes stable if members are reordered.
/// </summary>
public enum FailureOperationOutcomeCode
{
    Unspecified = 0,
    UnexpectedProductFailure = 1,
    UnrecoverableUnsafeState = 2,
    ExpectedExternalOutcome = 3,
    UserRequestedCancellation = 4,
    InternalCancellation = 5,
}

public enum FailureOwnership
{
    Unknown = 0,
    QuickInstallerProduct = 1,
    ExternalDependency = 2,
    DocumentedInstallerOutcome = 3,
}

/// <summary>
/// Any value other than None stops a failure from producing a diagnostic report.
/// </summary>
public enum FailureSuppressionReason
{
    None = 0,
    IntermediateRetry = 1,
    DiagnosticWork = 2,
    ExplicitUserOutcome = 3,
    DocumentedInstallerOutcome = 4,
}
